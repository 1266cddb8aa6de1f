/*
 * Registers a suite of RTSP and RTSPS video streaming tests with the certification test engine by
 * reusing the rendering suite it derives from. Every test method here overrides a base method and
 * simply awaits it with the same cancellation token, so the streaming, decoding and validation
 * work happens in the base class. What this class adds is the TestDescription metadata on each
 * override, the suite-level attribute, and a constructor that turns the rendering window flag off.
 * The constant strings supply the attribute descriptions and composed not-supported messages for
 * the secure and non-secure transport variants.
 */
using System;
using System.Threading.Tasks;

using Genetec.UnitCertificationTool.CertificationTestEngine;
using ExtensionTests.Rendering.Video;
using System.Threading;

namespace ExtensionTests.Streaming.Video
{
    /// <summary>
    /// The suite sits under the Streaming.Video path with Order 6, which ranks it against the Order
    /// values of other suites. Its test bodies all come from VideoRenderingTestSuite.
    /// </summary>
    [TestSuiteDescription(Name = "Extension Video Streaming Tests Suite", Path = "Streaming.Video", Order = 6)]
    public class VideoStreamingTestSuite : VideoRenderingTestSuite
    {
        /// <summary>
        /// The engine goes straight to the base constructor, which runs before this body does.
        /// </summary>
        public VideoStreamingTestSuite(TestEngine engine) : base(engine)
        {
            // Because the base constructor has already run, this false replaces whatever value it
            // left in the inherited field for this instance.
            m_showRenderingWindow = false;
        }

        #region Test Descriptions

        /// <summary>
        /// Begin ends with "supporting " and End starts with a comma, so Begin + transport name +
        /// End builds a full description. For example, Begin + "Unicast UDP" + End gives exactly
        /// the text of TestDescription_RtspUnicastUdp below.
        /// </summary>
        public const string TestDescription_RtspStreaming_Begin =
            "For all streams supporting ";
        /// <summary>
        /// The leading comma and space are what join this half to the transport name. Its closing
        /// note about the rendering window matches the flag set in the constructor.
        /// </summary>
        public const string TestDescription_RtspStreaming_End =
            ", the test changes the compression, starts an RTSP video stream and does it again for a different compression.\n" +
            "The test validates codec, resolution and frame rate. It will also validate the bit rate and gop size when it is supported by the unit under test. " +
            "It also checks for decoding errors. Note: sdp retrieved in first RTSP session is reused for stream analysis.\n" +
            "The chosen compressions will include the 2 highest resolutions and 2 highest framerates.\n" +
            "\nThis test will not show the rendering window.";

        /// <summary>
        /// Referenced as the Description of the RtspUnicastUdp test. C# attribute arguments must be
        /// compile-time constants, which is why each per-transport text is a const with the shared
        /// sentences written out in full.
        /// </summary>
        public const string TestDescription_RtspUnicastUdp =
            "For all streams supporting Unicast UDP, the test changes the compression, starts an RTSP video stream and does it again for a different compression.\n" +
            "The test validates codec, resolution and frame rate. It will also validate the bit rate and gop size when it is supported by the unit under test. " +
            "It also checks for decoding errors. Note: sdp retrieved in first RTSP session is reused for stream analysis.\n" +
            "The chosen compressions will include the 2 highest resolutions and 2 highest framerates.\n" +
            "\nThis test will not show the rendering window.";
        /// <summary>
        /// Same text as the other per-transport descriptions except for the transport name and a
        /// trailing note that the multicast address range is configurable. Referenced by the
        /// RtspMulticastUdp attribute.
        /// </summary>
        public const string TestDescription_RtspMulticastUdp =
            "For all streams supporting Multicast UDP, the test changes the compression, starts an RTSP video stream and does it again for a different compression.\n" +
            "The test validates codec, resolution and frame rate. It will also validate the bit rate and gop size when it is supported by the unit under test. " +
            "It also checks for decoding errors. Note: sdp retrieved in first RTSP session is reused for stream analysis.\n" +
            "The chosen compressions will include the 2 highest resolutions and 2 highest framerates.\n" +
            "\nThis test will not show the rendering window. Multicast address range can be configured in Configurable parameters window.";
        /// <summary>
        /// Description for the RtspOverTcp test; only the transport name differs from the
        /// neighbouring texts.
        /// </summary>
        public const string TestDescription_RtspOverTcp =
            "For all streams supporting RTSP over TCP, the test changes the compression, starts an RTSP video stream and does it again for a different compression.\n" +
            "The test validates codec, resolution and frame rate. It will also validate the bit rate and gop size when it is supported by the unit under test. " +
            "It also checks for decoding errors. Note: sdp retrieved in first RTSP session is reused for stream analysis.\n" +
            "The chosen compressions will include the 2 highest resolutions and 2 highest framerates.\n" +
            "\nThis test will not show the rendering window.";

        /// <summary>
        /// Description for the RtspOverHttps test, which is paired with the RtspOverHttp text in
        /// the not-supported messages below.
        /// </summary>
        public const string TestDescription_RtspOverHttps =
            "For all streams supporting RTSP over HTTPS, the test changes the compression, starts an RTSP video stream and does it again for a different compression.\n" +
            "The test validates codec, resolution and frame rate. It will also validate the bit rate and gop size when it is supported by the unit under test. " +
            "It also checks for decoding errors. Note: sdp retrieved in first RTSP session is reused for stream analysis.\n" +
            "The chosen compressions will include the 2 highest resolutions and 2 highest framerates.\n" +
            "\nThis test will not show the rendering window.";
        /// <summary>
        /// Description for the RtspOverHttp test, the non-secure counterpart of the HTTPS text
        /// above.
        /// </summary>
        public const string TestDescription_RtspOverHttp =
            "For all streams supporting RTSP over HTTP, the test changes the compression, starts an RTSP video stream and does it again for a different compression.\n" +
            "The test validates codec, resolution and frame rate. It will also validate the bit rate and gop size when it is supported by the unit under test. " +
            "It also checks for decoding errors. Note: sdp retrieved in first RTSP session is reused for stream analysis.\n" +
            "The chosen compressions will include the 2 highest resolutions and 2 highest framerates.\n" +
            "\nThis test will not show the rendering window.";

        /// <summary>
        /// Description for the RtspsOverTcp test, the secure counterpart of the RtspOverTcp text.
        /// </summary>
        public const string TestDescription_RtspsOverTcp =
            "For all streams supporting RTSPS over TCP, the test changes the compression, starts an RTSP video stream and does it again for a different compression.\n" +
            "The test validates codec, resolution and frame rate. It will also validate the bit rate and gop size when it is supported by the unit under test. " +
            "It also checks for decoding errors. Note: sdp retrieved in first RTSP session is reused for stream analysis.\n" +
            "The chosen compressions will include the 2 highest resolutions and 2 highest framerates.\n" +
            "\nThis test will not show the rendering window.";
        /// <summary>
        /// Referenced by the test named RtspsUnicastUdp, even though the constant and its wording
        /// say only "RTSPS Unicast".
        /// </summary>
        public const string TestDescription_RtspsUnicast =
            "For all streams supporting RTSPS Unicast, the test changes the compression, starts an RTSP video stream and does it again for a different compression.\n" +
            "The test validates codec, resolution and frame rate. It will also validate the bit rate and gop size when it is supported by the unit under test. " +
            "It also checks for decoding errors. Note: sdp retrieved in first RTSP session is reused for stream analysis.\n" +
            "The chosen compressions will include the 2 highest resolutions and 2 highest framerates.\n" +
            "\nThis test will not show the rendering window.";
        /// <summary>
        /// Referenced by the test named RtspsMulticastUdp. Unlike the plain multicast text, it
        /// carries no note about the configurable address range.
        /// </summary>
        public const string TestDescription_RtspsMulticast =
            "For all streams supporting RTSPS Multicast, the test changes the compression, starts an RTSP video stream and does it again for a different compression.\n" +
            "The test validates codec, resolution and frame rate. It will also validate the bit rate and gop size when it is supported by the unit under test. " +
            "It also checks for decoding errors. Note: sdp retrieved in first RTSP session is reused for stream analysis.\n" +
            "The chosen compressions will include the 2 highest resolutions and 2 highest framerates.\n" +
            "\nThis test will not show the rendering window.";
        #endregion

        #region Test not supported
        /// <summary>
        /// Shared middle part of every HTTP not-supported message. Each message is built as
        /// transport label + this text + the name of the non-secure test to run instead, and the
        /// const concatenation is resolved at compile time.
        /// </summary>
        private const string TestNotSupportedWhenUsingHttpMessage =
            " is not supported when using HTTP. Use the alternative non-secure test case : ";
        /// <summary>
        /// Evaluates to "RTSPS Unicast is not supported when using HTTP. Use the alternative
        /// non-secure test case : RtspUnicastUdp", which points at the Name of the unicast test
        /// below.
        /// </summary>
        private const string TestNotSupported_RtspsUnicast =
            "RTSPS Unicast" + TestNotSupportedWhenUsingHttpMessage + "RtspUnicastUdp";
        /// <summary>
        /// Points at the test named RtspMulticastUdp, the non-secure counterpart of
        /// RtspsMulticastUdp.
        /// </summary>
        private const string TestNotSupported_RtspsMulticast =
            "RTSPS Multicast" + TestNotSupportedWhenUsingHttpMessage + "RtspMulticastUdp";
        /// <summary>
        /// Points at the test named RtspOverTcp, the non-secure counterpart of RtspsOverTcp.
        /// </summary>
        private const string TestNotSupported_RtspsOverTcp =
            "RTSPS over TCP" + TestNotSupportedWhenUsingHttpMessage + "RtspOverTcp";
        /// <summary>
        /// Points at the test named RtspOverHttp. Here the secure variant is plain RTSP carried
        /// over HTTPS rather than RTSPS.
        /// </summary>
        private const string TestNotSupported_RtspOverHttps =
            "RTSP over HTTPS" + TestNotSupportedWhenUsingHttpMessage + "RtspOverHttp";

        /// <summary>
        /// Mirror of the HTTP fragment for the opposite case. Its wording points toward a secure
        /// alternative and qualifies it with "If available".
        /// </summary>
        private const string TestNotSupportedWhenUsingHttpsMessage =
            " is not supported when using HTTPS. If available, use the alternative secure test case : ";
        /// <summary>
        /// Evaluates to "RTSP over HTTP is not supported when using HTTPS. If available, use the
        /// alternative secure test case : RtspOverHttps".
        /// </summary>
        private const string TestNotSupported_RtspOverHttp =
            "RTSP over HTTP" + TestNotSupportedWhenUsingHttpsMessage + "RtspOverHttps";
        #endregion

        /// <summary>
        /// Runs first in the suite (Order 1) and is the only test here that sets RequiredUnitState,
        /// asking for the unit to be online and streaming-idle. The RequiredCaps path names the
        /// unicast UDP connection-type capability the test is tied to, and EDCPTestCaseId 4 links
        /// it to an external test case number.
        /// </summary>
        [TestDescription(Name = "RtspUnicastUdp",
            EDCPTestCaseId = 4,
            SatisfiedConstraints = new[] { TestCoverageGenerator.TestConstraintId.StreamingVideoPlayback,
                                           TestCoverageGenerator.TestConstraintId.ExtensionMode__4LS,
                                           TestCoverageGenerator.TestConstraintId.DriverMode__4LM_or_4LN,
                                           TestCoverageGenerator.TestConstraintId.UnicastRtp,
                                           TestCoverageGenerator.TestConstraintId.UdpTransport,
                                           TestCoverageGenerator.TestConstraintId.RTpTransportProtocol,
                                           TestCoverageGenerator.TestConstraintId.RtspTransportProtocol
                                         },
            Description = TestDescription_RtspUnicastUdp,
            RequirementLevel = TestRequirementLevel.MustSupportWithConstraint,
            RequiredUnitState = UnitStates.UnitStates_OnlineStreamingIdle,
            Filter = "host <ip>",
            Order = 1,
            RequiredCaps = "Video/ConnectionTypes/UnicastUdp",
            ExtensionOrDriverBased = true)]
        public override async Task<AbsTestResult> RtspUnicastUdpTest(CancellationToken cancellationToken)
        {
            // Adds no behavior of its own. The override exists so this class's attribute applies
            // to the test, and passing the token through lets cancellation reach the base
            // implementation.
            return await base.RtspUnicastUdpTest(cancellationToken);
        }

        /// <summary>
        /// Second in the suite's Order and tied to the multicast UDP capability. Unlike the unicast
        /// test, it sets no RequiredUnitState.
        /// </summary>
        [TestDescription(Name = "RtspMulticastUdp",
            EDCPTestCaseId = 3,
            SatisfiedConstraints = new[] { TestCoverageGenerator.TestConstraintId.StreamingVideoPlayback,
                                           TestCoverageGenerator.TestConstraintId.ExtensionMode__4LS,
                                           TestCoverageGenerator.TestConstraintId.DriverMode__4LM_or_4LN,
                                           TestCoverageGenerator.TestConstraintId.UnicastRtp,
                                           TestCoverageGenerator.TestConstraintId.UdpTransport,
                                           TestCoverageGenerator.TestConstraintId.RTpTransportProtocol,
                                           TestCoverageGenerator.TestConstraintId.RtspTransportProtocol
                                         },
            Description = TestDescription_RtspMulticastUdp,
            RequirementLevel = TestRequirementLevel.MustSupportWithConstraint,
            Filter = "host <ip>",
            Order = 2,
            RequiredCaps = "Video/ConnectionTypes/MulticastUdp",
            ExtensionOrDriverBased = true)]
        public override async Task<AbsTestResult> RtspMulticastUdpTest(CancellationToken cancellationToken)
        {
            // Delegates entirely to the base multicast test with the caller's token.
            return await base.RtspMulticastUdpTest(cancellationToken);
        }

        /// <summary>
        /// Declared third but ordered fifth, so declaration order does not decide run order. It
        /// uses MustSupport instead of MustSupportWithConstraint and carries no EDCPTestCaseId or
        /// SatisfiedConstraints. Its description is written inline instead of coming from a
        /// constant.
        /// </summary>
        [TestDescription(Name = "RtspUnicastUdpAllResolution",
            Description =
            "For all streams supporting Unicast UDP and supported resolutions, start a RTSP video stream with the highest supported framerate " +
            "then validate codec, resolution and framerate received. " +
            "The test also checks for decoding errors. Note: sdp retrieved in first RTSP session is reused for stream analysis.",
            RequirementLevel = TestRequirementLevel.MustSupport,
            Filter = "host <ip>",
            Order = 5,
            RequiredCaps = "Video/ConnectionTypes/UnicastUdp",
            ExtensionOrDriverBased = true)]
        public override async Task<AbsTestResult> RtspUnicastUdpTestAllResolution(CancellationToken cancellationToken)
        {
            // The per-resolution iteration described in the attribute is done by the base method;
            // this override only forwards the token.
            return await base.RtspUnicastUdpTestAllResolution(cancellationToken);
        }

        /// <summary>
        /// Multicast twin of the all-resolution unicast test, with Order 6 and the multicast
        /// capability path. Its inline description repeats the note about the configurable
        /// multicast address range.
        /// </summary>
        [TestDescription(Name = "RtspMulticastUdpAllResolution",
            Description =
            "For all streams supporting Multicast UDP and supported resolutions, start a RTSP video stream with the highest supported framerate " +
            "then validate codec, resolution and framerate received. " +
            "The test also checks for decoding errors. Note: sdp retrieved in first RTSP session is reused for stream analysis. " +
            "Multicast address range can be configured in Configurable parameters window.",
            RequirementLevel = TestRequirementLevel.MustSupport,
            Filter = "host <ip>",
            Order = 6,
            RequiredCaps = "Video/ConnectionTypes/MulticastUdp",
            ExtensionOrDriverBased = true)]
        public override async Task<AbsTestResult> RtspMulticastUdpTestAllResolution(CancellationToken cancellationToken)
        {
            // Forwards straight to the base all-resolution multicast test.
            return await base.RtspMulticastUdpTestAllResolution(cancellationToken);
        }

        /// <summary>
        /// The Filter adds "and tcp" to the host expression because this transport carries the
        /// stream over TCP. Tests that use UDP keep the plain host filter. It runs third in Order.
        /// </summary>
        [TestDescription(Name = "RtspOverTcp",
            EDCPTestCaseId = 7,
            SatisfiedConstraints = new[] { TestCoverageGenerator.TestConstraintId.StreamingVideoPlayback,
                                           TestCoverageGenerator.TestConstraintId.ExtensionMode__4LS,
                                           TestCoverageGenerator.TestConstraintId.DriverMode__4LM_or_4LN,
                                           TestCoverageGenerator.TestConstraintId.UnicastRtp,
                                           TestCoverageGenerator.TestConstraintId.UdpTransport,
                                           TestCoverageGenerator.TestConstraintId.RTpTransportProtocol,
                                           TestCoverageGenerator.TestConstraintId.RtspTransportProtocol
                                         },
            Description = TestDescription_RtspOverTcp,
            RequirementLevel = TestRequirementLevel.MustSupportWithConstraint,
            Filter = "host <ip> and tcp",
            Order = 3,
            RequiredCaps = "Video/ConnectionTypes/RtspOverTcp",
            ExtensionOrDriverBased = true)]
        public override async Task<AbsTestResult> RtspOverTcpTest(CancellationToken cancellationToken)
        {
            // Delegates to the base RTSP-over-TCP test with the same cancellation token.
            return await base.RtspOverTcpTest(cancellationToken);
        }

        /// <summary>
        /// Ordered fourth, right after RTSP over TCP, and tied to the RtspOverHttp capability. Its
        /// HTTPS counterpart is placed much later, at Order 10.
        /// </summary>
        [TestDescription(Name = "RtspOverHttp",
            EDCPTestCaseId = 6,
            SatisfiedConstraints = new[] { TestCoverageGenerator.TestConstraintId.StreamingVideoPlayback,
                                           TestCoverageGenerator.TestConstraintId.ExtensionMode__4LS,
                                           TestCoverageGenerator.TestConstraintId.DriverMode__4LM_or_4LN,
                                           TestCoverageGenerator.TestConstraintId.UnicastRtp,
                                           TestCoverageGenerator.TestConstraintId.UdpTransport,
                                           TestCoverageGenerator.TestConstraintId.RTpTransportProtocol,
                                           TestCoverageGenerator.TestConstraintId.RtspTransportProtocol
                                         },
            Description = TestDescription_RtspOverHttp,
            RequirementLevel = TestRequirementLevel.MustSupportWithConstraint,
            Filter = "host <ip> and tcp",
            Order = 4,
            RequiredCaps = "Video/ConnectionTypes/RtspOverHttp",
            ExtensionOrDriverBased = true)]
        public override async Task<AbsTestResult> RtspOverHttpTest(CancellationToken cancellationToken)
        {
            // Forwards to the base HTTP-tunnelled test without changing anything.
            return await base.RtspOverHttpTest(cancellationToken);
        }

        /// <summary>
        /// The attribute Name is RtspsUnicastUdp while the capability path and description constant
        /// use RtspsUnicast. It keeps the host-only filter used by the UDP tests.
        /// </summary>
        [TestDescription(Name = "RtspsUnicastUdp",
            EDCPTestCaseId = 9,
            SatisfiedConstraints = new[] { TestCoverageGenerator.TestConstraintId.StreamingVideoPlayback,
                                           TestCoverageGenerator.TestConstraintId.ExtensionMode__4LS,
                                           TestCoverageGenerator.TestConstraintId.DriverMode__4LM_or_4LN,
                                           TestCoverageGenerator.TestConstraintId.UnicastRtp,
                                           TestCoverageGenerator.TestConstraintId.UdpTransport,
                                           TestCoverageGenerator.TestConstraintId.RTpTransportProtocol,
                                           TestCoverageGenerator.TestConstraintId.RtspTransportProtocol
                                         },
            Description = TestDescription_RtspsUnicast,
            RequirementLevel = TestRequirementLevel.MustSupportWithConstraint,
            Filter = "host <ip>",
            Order = 7,
            RequiredCaps = "Video/ConnectionTypes/RtspsUnicast",
            ExtensionOrDriverBased = true)]
        public override async Task<AbsTestResult> RtspsUnicastUdpTest(CancellationToken cancellationToken)
        {
            // Delegates to the base RTSPS unicast test.
            return await base.RtspsUnicastUdpTest(cancellationToken);
        }

        /// <summary>
        /// Secure multicast variant, Order 8, tied to the RtspsMulticast capability path with
        /// EDCPTestCaseId 8.
        /// </summary>
        [TestDescription(Name = "RtspsMulticastUdp",
            EDCPTestCaseId = 8,
            SatisfiedConstraints = new[] { TestCoverageGenerator.TestConstraintId.StreamingVideoPlayback,
                                           TestCoverageGenerator.TestConstraintId.ExtensionMode__4LS,
                                           TestCoverageGenerator.TestConstraintId.DriverMode__4LM_or_4LN,
                                           TestCoverageGenerator.TestConstraintId.UnicastRtp,
                                           TestCoverageGenerator.TestConstraintId.UdpTransport,
                                           TestCoverageGenerator.TestConstraintId.RTpTransportProtocol,
                                           TestCoverageGenerator.TestConstraintId.RtspTransportProtocol
                                         },
            Description = TestDescription_RtspsMulticast,
            RequirementLevel = TestRequirementLevel.MustSupportWithConstraint,
            Filter = "host <ip>",
            Order = 8,
            RequiredCaps = "Video/ConnectionTypes/RtspsMulticast",
            ExtensionOrDriverBased = true)]
        public override async Task<AbsTestResult> RtspsMulticastUdpTest(CancellationToken cancellationToken)
        {
            // Forwards to the base RTSPS multicast test with the same token.
            return await base.RtspsMulticastUdpTest(cancellationToken);
        }

        /// <summary>
        /// Secure TCP variant. Like the other TCP-carried tests it adds "and tcp" to the filter,
        /// and it runs ninth.
        /// </summary>
        [TestDescription(Name = "RtspsOverTcp",
            EDCPTestCaseId = 11,
            SatisfiedConstraints = new[] { TestCoverageGenerator.TestConstraintId.StreamingVideoPlayback,
                                           TestCoverageGenerator.TestConstraintId.ExtensionMode__4LS,
                                           TestCoverageGenerator.TestConstraintId.DriverMode__4LM_or_4LN,
                                           TestCoverageGenerator.TestConstraintId.UnicastRtp,
                                           TestCoverageGenerator.TestConstraintId.UdpTransport,
                                           TestCoverageGenerator.TestConstraintId.RTpTransportProtocol,
                                           TestCoverageGenerator.TestConstraintId.RtspTransportProtocol
                                         },
            Description = TestDescription_RtspsOverTcp,
            RequirementLevel = TestRequirementLevel.MustSupportWithConstraint,
            Filter = "host <ip> and tcp",
            Order = 9,
            RequiredCaps = "Video/ConnectionTypes/RtspsOverTcp",
            ExtensionOrDriverBased = true)]
        public override async Task<AbsTestResult> RtspsOverTcpTest(CancellationToken cancellationToken)
        {
            // Delegates to the base RTSPS-over-TCP test.
            return await base.RtspsOverTcpTest(cancellationToken);
        }

        /// <summary>
        /// Plain RTSP tunnelled over HTTPS, Order 10. It is the secure partner named in the RTSP
        /// over HTTP not-supported message.
        /// </summary>
        [TestDescription(Name = "RtspOverHttps",
            EDCPTestCaseId = 10,
            SatisfiedConstraints = new[] { TestCoverageGenerator.TestConstraintId.StreamingVideoPlayback,
                                           TestCoverageGenerator.TestConstraintId.ExtensionMode__4LS,
                                           TestCoverageGenerator.TestConstraintId.DriverMode__4LM_or_4LN,
                                           TestCoverageGenerator.TestConstraintId.UnicastRtp,
                                           TestCoverageGenerator.TestConstraintId.UdpTransport,
                                           TestCoverageGenerator.TestConstraintId.RTpTransportProtocol,
                                           TestCoverageGenerator.TestConstraintId.RtspTransportProtocol
                                         },
            Description = TestDescription_RtspOverHttps,
            RequirementLevel = TestRequirementLevel.MustSupportWithConstraint,
            Filter = "host <ip> and tcp",
            Order = 10,
            RequiredCaps = "Video/ConnectionTypes/RtspOverHttps",
            ExtensionOrDriverBased = true)]
        public override async Task<AbsTestResult> RtspOverHttpsTest(CancellationToken cancellationToken)
        {
            // Forwards to the base RTSP-over-HTTPS test unchanged.
            return await base.RtspOverHttpsTest(cancellationToken);
        }

        /// <summary>
        /// Last in Order (11) and the only transport test whose description is written inline
        /// rather than taken from a constant. Its text mentions SRTP encryption and uses \r\n line
        /// breaks.
        /// </summary>
        [TestDescription(Name = "RtspsOverHttps",
            EDCPTestCaseId = 12,
            SatisfiedConstraints = new[] { TestCoverageGenerator.TestConstraintId.StreamingVideoPlayback,
                                           TestCoverageGenerator.TestConstraintId.ExtensionMode__4LS,
                                           TestCoverageGenerator.TestConstraintId.DriverMode__4LM_or_4LN,
                                           TestCoverageGenerator.TestConstraintId.UnicastRtp,
                                           TestCoverageGenerator.TestConstraintId.UdpTransport,
                                           TestCoverageGenerator.TestConstraintId.RTpTransportProtocol,
                                           TestCoverageGenerator.TestConstraintId.RtspTransportProtocol
                                         },
                Description = "For all streams supporting RTSPS over HTTPS with SRTP encryption, the test changes the compression, starts an RTSP video stream and does it again for a different compression.\n" +
                              "The test validates codec, resolution and frame rate. It will also validate the bit rate and gop size when it is supported by the unit under test. " +
                              "It also checks for decoding errors. Note: sdp retrieved in first RTSP session is reused for stream analysis.\r\n" +
                              "The chosen compressions will include the 2 highest resolutions and 2 highest framerates.\r\n" +
                              "\r\nThis test will show the rendering window.",
            RequirementLevel = TestRequirementLevel.MustSupportWithConstraint,
            Filter = "host <ip> and tcp",
            Order = 11,
            RequiredCaps = "Video/ConnectionTypes/RtspsOverHttps",
            ExtensionOrDriverBased = true)]
        public override async Task<AbsTestResult> RtspsOverHttpsTest(CancellationToken cancellationToken)
        {
            // Like every override in this suite, it only awaits the base test, so all behavior
            // changes belong in VideoRenderingTestSuite.
            return await base.RtspsOverHttpsTest(cancellationToken);
        }
    }
}
