/*
 * Checks the RTSP-over-TCP metadata streaming job and the address, port and format helpers of the
 * streaming namespace. The suite tests start a default or edited simulated unit and run the
 * metadata streaming suite through one helper that shortens the streaming duration. The remaining
 * tests call MulticastAddressProvider, PortProvider and StreamingHelpers directly with fixed
 * inputs and compare exact outputs.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using ExtensionInterop;
using ExtensionTests.Streaming;
using ExtensionTests.Streaming.Metadata;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.Enums;
using Genetec.UnitCertificationTool.CertificationTestEngine;
using Genetec.UnitCertificationTool.Utils.Configurable.CustomTypes;
using Xunit;

namespace ExtensionTests.Tests
{
    public class MetadataStreamingTests : UnitTestBase
    {
        /// <summary>
        /// Guid of the stream that one test marks as unavailable on the unit.
        /// </summary>
        private static readonly Guid Metadata2 = new Guid("00000000-0000-0000-0000-000000005002");

        /// <summary>
        /// Streaming.Duration is set to 100 to keep each run short, and only the RtspOverTcp job's
        /// result is returned.
        /// </summary>
        private static AbsTestResult RunRtspOverTcp() =>
            Harness.Run<ExtensionMetadataStreamingTestSuite>(Harness.Engine("Streaming.Duration", "100")).Result("RtspOverTcp");

        [Fact]
        public void RtspOverTcpPassesForEachMetadataStream()
        {
            Start(Harness.Describe());
            var result = RunRtspOverTcp();

            Assert.Equal(ResultStatus.Success, result.Status);
            // Splitting on the success line gives one more piece than there are occurrences, so
            // subtracting one counts them: two successes for the unit's two metadata streams.
            Assert.Equal(2, result.Log.Split(new[] { "SUCCESS: RTSP state machine states are OK" }, StringSplitOptions.None).Length - 1);
            Assert.Contains("a=rtpmap:107 vnd.onvif.metadata/90000", result.Log);
            Assert.Contains("OnReceiveMessage(req=TEARDOWN resp=200)", result.Log);
        }

        [Fact]
        public void StreamThatTheUnitRefusesFails()
        {
            var description = Harness.Describe();
            // The unit refuses this stream, so no SDP comes back for it, yet the success line
            // still appears, so the state machine check still passes at least once.
            description.UnavailableStreams.Add(Metadata2);
            Start(description);
            var result = RunRtspOverTcp();

            Assert.Equal(ResultStatus.Failed, result.Status);
            Assert.Contains("No SDP received", result.Log);
            Assert.Contains("SUCCESS: RTSP state machine states are OK", result.Log);
        }

        [Fact]
        public void UnitWithoutMetadataStreamsIsNotSupported()
        {
            var description = Harness.Describe();
            // Removing every metadata stream sub-entity leaves the suite nothing to stream, and
            // the reason is reported in Details rather than in the log.
            description.EntityCaps.SubEntities.RemoveAll(e => e.Type == EntityType.MetadataStream);
            Start(description);
            var result = RunRtspOverTcp();

            Assert.Equal(ResultStatus.NotSupported, result.Status);
            Assert.Contains("No metadata stream supported", result.Details);
        }

        [Fact]
        public void MulticastAddressesStayInsideTheBlockAndSkipItsNetworkAddress()
        {
            var provider = new MulticastAddressProvider(new IPv4Block("239.1.2.6/30"), new IPv6AddressRange("ff15::1-ff15::2"));

            Assert.Equal(new[] { "239.1.2.5", "239.1.2.6", "239.1.2.5", "239.1.2.6" }, Enumerable.Range(0, 4).Select(_ => provider.GetNext()));
            Assert.Equal(new[] { "ff15::1", "ff15::2", "ff15::1" }, Enumerable.Range(0, 3).Select(_ => provider.GetNext(true)));
        }

        [Fact]
        public void PortsAreEvenAndPortsInUseAreSkipped()
        {
            // The next port is shared by every provider: it starts past the ports handed out before.
            ushort port = new PortProvider(60001).GetPort();
            // The first port is even and above the base given.
            Assert.True(port % 2 == 0 && port > 60001);

            // The next even port is taken by a TCP listener, so the provider must skip it: port +
            // 2 is busy, so port + 4 is expected.
            var listener = new TcpListener(IPAddress.Loopback, port + 2);
            listener.Start();
            try
            {
                Assert.Equal(port + 4, new PortProvider(60001).GetPort());
                // A UDP socket on port + 6 is skipped too, so port + 8 is expected; a busy port
                // counts whether it is TCP or UDP.
                using (new UdpClient(new IPEndPoint(IPAddress.Loopback, port + 6)))
                    Assert.Equal(port + 8, new PortProvider(60001).GetPort());
            }
            finally
            {
                // Stopping in finally frees the port even when an assertion fails.
                listener.Stop();
            }
        }

        [Fact]
        public void StreamingHelpersConvertCodecsAndConnectionTypes()
        {
            // Codec names match regardless of case ("mjpeg"), and a name with no mapping ("VP8")
            // gives Unknown rather than throwing.
            Assert.Equal(SdpMediaFormat.VideoMotionJpeg, StreamingHelpers.CodecToMediaFormat("mjpeg"));
            Assert.Equal(SdpMediaFormat.VideoH265, StreamingHelpers.CodecToMediaFormat(StreamingHelpers.VideoH265));
            Assert.Equal(SdpMediaFormat.Unknown, StreamingHelpers.CodecToMediaFormat("VP8"));
            Assert.Equal("rtsps_multicast_udp", StreamingHelpers.ConnectionTypeToString(ConnectionType.SECURE_RTSP_MULTICAST_UDP));
            // The support string is a comma-separated list of names. A secure name does not count
            // as its plain one: rtsps_unicast_udp does not enable UNICAST_UDP, and rtsp_https does
            // not enable RTSP_HTTP.
            Assert.True(StreamingHelpers.IsConnectionTypeSupported("unicast_udp,rtsp_tcp", ConnectionType.RTSP_TCP));
            Assert.False(StreamingHelpers.IsConnectionTypeSupported("unicast_udp,rtsp_tcp", ConnectionType.MULTICAST_UDP));
            Assert.False(StreamingHelpers.IsConnectionTypeSupported("rtsps_unicast_udp,rtsp_https", ConnectionType.UNICAST_UDP));
            Assert.False(StreamingHelpers.IsConnectionTypeSupported("rtsps_unicast_udp,rtsp_https", ConnectionType.RTSP_HTTP));
            Assert.True(StreamingHelpers.IsTcpConnectionType(ConnectionType.SECURE_RTSP_HTTPS));
            Assert.False(StreamingHelpers.IsUdpConnectionType(ConnectionType.RTSP_HTTP));
            Assert.True(StreamingHelpers.IsMulticastConnectionType(ConnectionType.SECURE_RTSP_MULTICAST_UDP));
        }
    }
}
