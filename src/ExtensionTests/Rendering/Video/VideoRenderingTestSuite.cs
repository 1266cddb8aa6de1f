/*
 * Runs certification test cases that stream RTSP video from the unit through the extension, once
 * for each transport (unicast or multicast UDP, TCP, HTTP, HTTPS and their secure variants), and
 * checks the received codec, resolution and frame rate. Each public test method picks a connection
 * type and an encryption flag. RtspTest then builds the shared stream and framework data, starts
 * telnet trace recording and calls ForAllStreams, which walks every encoder and stream.
 * TestVideoStream applies each chosen configuration through the extension, and DoRtspTest measures
 * the stream and checks the recorded telnet trace. Results nest as per-resolution results inside
 * per-stream composites inside one suite composite.
 */
using ExtensionInterop;
using ExtensionTests.Repository;
using ExtensionTests.Streaming;
using ExtensionTests.Video;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.Enums;
using Genetec.UnitCertificationTool.CertificationTestEngine;
using Genetec.UnitCertificationTool.CertificationTestEngine.Decoding;
using Genetec.UnitCertificationTool.Utils;
using Genetec.UnitCertificationTool.Utils.Encryption;
using Genetec.UnitCertificationTool.Utils.Logging;
using Genetec.UnitCertificationTool.Utils.Telnet;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using XmlInterface = Genetec.DeviceIntegration.UnitDrivers.Interfaces.XmlInterface;

namespace ExtensionTests.Rendering.Video
{
    /// <summary>
    /// Test suite whose test methods are discovered through their TestDescription attributes; the
    /// Path value groups it under rendering and video, and Order places it among the other suites.
    /// </summary>
    [TestSuiteDescription(Name = "Extension Video Rendering Tests Suite", Path = "Rendering.Video", Order = 8)]
    public class VideoRenderingTestSuite : ExtensionTestSuite
    {
        #region Test descriptions
        #region RTSP base descriptions
        /// <summary>
        /// The Begin and End fragments are joined around a transport name to build each test
        /// description, so a wording change here reaches every RTSP test below.
        /// </summary>
        public const String TestDescription_RtspRendering_Begin = "For all streams supporting ";
        public const String TestDescription_RtspRendering_End = ", the test changes the compression, starts an RTSP video stream and does it again for a different compression.\n"
            + "The test validates codec, resolution and frame rate. It will also validate the bit rate and gop size when it is supported by the unit under test. It also checks for decoding errors. Note: sdp retrieved in first RTSP session is reused for stream analysis.\r\n"
            + "The chosen compressions will include the 2 highest resolutions and 2 highest framerates.\r\n"
            + "\r\n"
            + "This test will show the rendering window.";

        /// <summary>
        /// Built as Begin + transport + End, which gives "For all streams supporting Unicast UDP,
        /// the test changes the compression...".
        /// </summary>
        public const String TestDescription_RtspUnicastUdp      = TestDescription_RtspRendering_Begin + "Unicast UDP" + TestDescription_RtspRendering_End;

        /// <summary>
        /// Appended only to the multicast descriptions, after the shared End fragment.
        /// </summary>
        public const String TestDescription_MulticastAddressConfiguration = " Multicast address range can be configured in Configurable parameters window.";

        public const String TestDescription_RtspMulticastUdp    = TestDescription_RtspRendering_Begin + "Multicast UDP" + TestDescription_RtspRendering_End + TestDescription_MulticastAddressConfiguration;
        #endregion

        #region All Resolutions test description
        /// <summary>
        /// Ending for the all-resolutions variants, which run every configuration the unit
        /// advertises rather than at most two.
        /// </summary>
        public const string TestDescription_RtspRendering_AllResolutions_End = " and supported resolutions, start a RTSP video stream with the highest supported framerate then validate codec, resolution and framerate received. The test also checks for decoding errors. Note: sdp retrieved in first RTSP session is reused for stream analysis.";

        public const string TestDescription_RtspUnicastUdpAllResolutions = TestDescription_RtspRendering_Begin + "Unicast UDP" + TestDescription_RtspRendering_AllResolutions_End;

        public const string TestDescription_RtspMulticastUdpAllResolutions = TestDescription_RtspRendering_Begin + "Multicast UDP" + TestDescription_RtspRendering_AllResolutions_End + TestDescription_MulticastAddressConfiguration;
        #endregion

        /// <summary>
        /// The TCP variant adds its own note about the configurable port after the shared ending.
        /// </summary>
        public const String TestDescription_RtspOverTcp     = TestDescription_RtspRendering_Begin + "RTSP over TCP" + TestDescription_RtspRendering_End + " TCP port can be configured in Configurable parameters window.";

        public const String TestDescription_RtspOverHttp    = TestDescription_RtspRendering_Begin + "RTSP over HTTP" + TestDescription_RtspRendering_End;

        public const String TestDescription_RtspOverHttps   = TestDescription_RtspRendering_Begin + "RTSP over HTTPS" + TestDescription_RtspRendering_End;

        public const String TestDescription_RtspsOverTcp    = TestDescription_RtspRendering_Begin + "RTSPS over TCP" + TestDescription_RtspRendering_End;

        public const String TestDescription_RtspsUnicast    = TestDescription_RtspRendering_Begin + "RTSPS Unicast" + TestDescription_RtspRendering_End;

        public const String TestDescription_RtspsMulticast  = TestDescription_RtspRendering_Begin + "RTSPS Multicast" + TestDescription_RtspRendering_End;

        public const String TestDescription_RtspsOverHttps      = TestDescription_RtspRendering_Begin + "RTSPS over HTTPS with SRTP encryption" + TestDescription_RtspRendering_End;
        #endregion

        #region Streaming not supported due to HTTP/HTTPS settings
        /// <summary>
        /// Messages logged when a test cannot run with the current HTTP/HTTPS setting; each one
        /// names the test case to use instead, taken from the TestOrder member name where one
        /// exists.
        /// </summary>
        private const string TestNotSupportedWhenUsingHttpMessage = " is not supported when using HTTP. Use the alternative non-secure test case : ";
        private const string TestNotSupported_RtspsUnicast = "RTSPS Unicast" + TestNotSupportedWhenUsingHttpMessage + nameof(TestOrder.RtspUnicastUdp);
        private const string TestNotSupported_RtspsMulticast = "RTSPS Multicast" + TestNotSupportedWhenUsingHttpMessage + nameof(TestOrder.RtspMulticastUdp);
        private const string TestNotSupported_RtspsOverTcp = "RTSPS over TCP" + TestNotSupportedWhenUsingHttpMessage + nameof(TestOrder.RtspOverTcp);
        private const string TestNotSupported_RtspOverHttps = "RTSP over HTTPS" + TestNotSupportedWhenUsingHttpMessage + nameof(TestOrder.RtspOverHttp);
        private const string TestNotSupported_RtspsOverHttps = "RTSPS over HTTPS" + TestNotSupportedWhenUsingHttpMessage + "RtspsOverHttp";

        /// <summary>
        /// Used for the opposite case, a non-secure test that is skipped because HTTPS is in use.
        /// </summary>
        private const string TestNotSupportedWhenUsingHttpsMessage = " is not supported when using HTTPS. If available, use the alternative secure test case : ";
        private const string TestNotSupported_RtspOverHttp = "RTSP over HTTP" + TestNotSupportedWhenUsingHttpsMessage + nameof(TestOrder.RtspOverHttps);
        #endregion

        #region Test ordering
        /// <summary>
        /// Numeric values feed the Order field of each TestDescription attribute below and reach
        /// SetTelnetTraces through RtspTest. Undefined takes 0, so the first real test,
        /// RtspUnicastUdp, gets 1 and RtspsOverHttps gets 11.
        /// </summary>
        protected enum TestOrder
        {
            Undefined = 0,
            RtspUnicastUdp,
            RtspMulticastUdp,
            RtspOverTcp,
            RtspOverHttp,

            RtspUnicastUdpAllResolutions,
            RtspMulticastUdpAllResolution,

            RtspsUnicastUdp,
            RtspsMulticastUdp,
            RtspsOverTcp,
            RtspOverHttps,
            RtspsOverHttps,
            Last,
        }
        #endregion

        /// <summary>
        /// Rendering window limits and frame-saving interval, read once from configuration in the
        /// constructor and never reassigned.
        /// </summary>
        protected readonly Dependencies.RenderingEngine.InitParams m_renderingEngineInitParams;
        /// <summary>
        /// Video encoder capabilities loaded in SetupAsync; RtspTest passes this list to
        /// ForAllStreams for every test case.
        /// </summary>
        protected List<XmlInterface.EntityCaps> m_VideoEncoderCaps;
        /// <summary>
        /// Passed to RunStreamValueMeasurement to decide whether the rendering window is shown; the
        /// constructor turns it on.
        /// </summary>
        protected bool m_showRenderingWindow;

        protected static int m_multicastIpEnd = 1;

        public VideoRenderingTestSuite(TestEngine engine)
            : base(engine)
        {
            // Every test in this suite shows the rendering window by default, as the descriptions
            // state.
            m_showRenderingWindow = true;

            // Window size and saved-frame interval come from the Video.Rendering configuration
            // keys, so changing rendering limits needs no code change.
            m_renderingEngineInitParams = new Dependencies.RenderingEngine.InitParams
            {
                MaxWindowWidth = m_engine.Config.GetInt("Video.Rendering.RenderingWindow.MaxWindowWidth"),
                MaxWindowHeight = m_engine.Config.GetInt("Video.Rendering.RenderingWindow.MaxWindowHeight"),
                TimeBetweenSavedFrames = m_engine.Config.GetInt("Video.Rendering.TimeBetweenSavedFrames")
            };
        }

        public override async Task SetupAsync(CancellationToken cancellationToken)
        {
            // The base setup must finish first, because m_unitCaps is read right after it.
            await base.SetupAsync(cancellationToken);
            m_VideoEncoderCaps = m_unitCaps?.GetSubEntityCapsList(EntityType.VideoEncoder);
            // A unit with no video encoder capabilities, whether null or an empty list, aborts
            // suite setup with NotSupported instead of letting each test fail on its own.
            if (m_VideoEncoderCaps == null || !m_VideoEncoderCaps.Any())
                throw new TestSuiteException(ResultStatus.NotSupported, "No video encoder capabilities");
        }

        /// <summary>
        /// Handles key rotation events: the new master key bytes are turned into a hex string and
        /// sent with their MKI to the extension for the given stream. As an async void handler, the
        /// code that raises the event does not wait for the extension update to finish.
        /// </summary>
        protected async void OnEncryptionMasterKeyUpdated(object sender, Guid stream, GuctSrtpKey key)
        {
            String masterKeyHexStr = Helpers.ByteArrayToHexadecimalString(key.Key);
            await m_extensionWrapper.UpdateEncryptionMasterKeyAsync(stream, masterKeyHexStr, key.Mki);
        }

        /// <summary>
        /// Used to execute the same action for all streams in a unit (action must be in consumer method).
        /// Will exit at the first error if InterruptAtFirstError is set.
        /// </summary>
        /// <param name="streamUnderTestData">Data of the desired RTSP, TCP etc.</param>
        /// <param name="ongoingTestFrameworkData">Test framework data, streamUnderTestData.StreamCapabilities will be automatically populated.</param>
        /// <param name="videoEncoders">Encoders for all the test streams.</param>
        /// <param name="allResolution">If true then the test will test all Resolutions supported by the unit</param>
        /// <returns>Output of each stream test combined in one</returns>
        protected async Task<AbsTestResult> ForAllStreams(IStreamUnderTestData streamUnderTestData, IOngoingTestFrameworkData ongoingTestFrameworkData, List<XmlInterface.EntityCaps> videoEncoders, Boolean allResolution = false)
        {
            // One composite result collects the per-stream results and carries the suite name and
            // the current test description.
            CompositeTestResult result = new CompositeTestResult(GetTestSuiteNameAttribute(), GetTestDescription());

            try
            {

                // Validate video encoders
                if (videoEncoders == null)
                    throw new TestCaseException(ResultStatus.Failed, "Video encoder list is empty");

                // The certificate's friendly name and thumbprint are logged only for encrypted
                // runs.
                if (streamUnderTestData.UseEncryption)
                {
                    LogInfo($"Using certificate {m_engine.EncryptionCertificate.FriendlyName} ({m_engine.EncryptionCertificate.Thumbprint})");
                }

                // The extension's encryption mode is set once, before any stream starts: full
                // encryption for secure tests and none otherwise.
                await SetEncryption(streamUnderTestData.UseEncryption ? ExtensionWrapper.EncryptionType.FullEncryption : ExtensionWrapper.EncryptionType.NoEncryption, ongoingTestFrameworkData.CancellationToken);

                // The encoder list is read again from the unit capabilities and replaces the list
                // passed in; if it comes back null, the test case fails.
                if ((videoEncoders = m_unitCaps?.GetSubEntityCapsList(EntityType.VideoEncoder)) == null)
                    throw new TestCaseException(ResultStatus.Failed, "No video encoder capabilities");

                // Check that we want to test all streams per codec
                bool canRunOneStreamPerCodec = ExtensionTestHelpers.EXTENSIONS_SUPPORTING_ONE_STREAM_PER_CODEC.Contains(m_engine.CertificationName);
                // Testing only one stream per codec needs both conditions: the certification name
                // must appear in the supporting set and the configuration flag must be on. When
                // the name is not in the set, neither message below is logged.
                bool testOneStreamPerCodec = canRunOneStreamPerCodec && m_engine.Config.GetBoolean("Streaming.TestOneStreamPerCodec");
                if (testOneStreamPerCodec)
                {
                    Log("Running test using only one stream per available codec.");
                }
                else if (canRunOneStreamPerCodec)
                {
                    Log("Running test using all streams available.");
                }

                // For all encoders
                Int32 encoderIndex = 1;
                // encoderIndex starts at 1 and is used only in the progress text built in
                // TestVideoStream.
                foreach (XmlInterface.EntityCaps encoder in videoEncoders)
                {
                    LogAppend("Testing video encoder: " + encoder.Name);

                    // For all video streams (main, secondary and/or tertiary) of the selected encoders
                    List<XmlInterface.EntityCaps> videoStreams = testOneStreamPerCodec ? VideoHelpers.GetFirstStreamForEachCodec(encoder) : VideoHelpers.GetAllPresentVideoStreams(encoder);
                    // An encoder with no streams is logged as a warning, and the loop moves on to
                    // the next encoder.
                    if (videoStreams.Count == 0)
                        LogWarning("No streams were found in encoder capabilities.");

                    Int32 validStreamIndex = 1;
                    foreach (var stream in videoStreams)
                    {
                        // The same StreamUnderTestData object is reused for every stream, so its
                        // StreamCapabilities is overwritten before each call and later code reads
                        // the current stream from it.
                        streamUnderTestData.StreamCapabilities = stream;
                        AbsTestResult streamResult = await TestVideoStream(streamUnderTestData, ongoingTestFrameworkData, validStreamIndex, videoStreams, encoder, encoderIndex, videoEncoders, allResolution);
                        result.AddIntermediateResult(streamResult);
                        // With InterruptAtFirstError set, the first stream that makes the
                        // composite status Failed ends the whole run, and later streams and
                        // encoders are skipped.
                        if (InterruptAtFirstError && result.Status == ResultStatus.Failed)
                        {
                            //Test stopped at first error, returning the test result.
                            return result;
                        }
                        // validStreamIndex counts every stream the loop reaches, including streams
                        // that turn out to be unsupported.
                        validStreamIndex++;
                    }

                    encoderIndex++;
                }

                // If the aggregated status is still NotSupported after all streams, the run is
                // reported as "None of the streams are supported" through the catch block below.
                if (result.Status == ResultStatus.NotSupported)
                    throw new TestCaseException(ResultStatus.NotSupported, "None of the streams are supported");
            }
            catch (Exception ex)
            {
                // Any exception, including cancellation and the NotSupported case above, is turned
                // by GenericHandler into the composite result's status and log text, so
                // ForAllStreams returns a result instead of throwing.
                StringBuilder sb = new StringBuilder();
                TestCaseException.GenericHandler(ex, result, sb);
                Log(sb.ToString());
            }

            return result;
        }

        private async Task<AbsTestResult> TestVideoStream(IStreamUnderTestData streamUnderTestData, IOngoingTestFrameworkData ongoingTestFrameworkData, Int32 indexStream, List<XmlInterface.EntityCaps> videoStreams, XmlInterface.EntityCaps videoEncoder, Int32 indexEncoder, List<XmlInterface.EntityCaps> videoEncoders, Boolean allResolution)
        {
            // A cancellation check before each stream, so a cancelled run stops between streams
            // and between encoders.
            ongoingTestFrameworkData.CancellationToken.ThrowIfCancellationRequested();

            // The stream's AvailableConnectionTypes parameter must include the requested
            // transport. Otherwise the stream yields a plain NotSupported result, and no
            // encryption key or settings change is made.
            if (!StreamingHelpers.IsConnectionTypeSupported(streamUnderTestData.StreamCapabilities.Params[ParameterType.AvailableConnectionTypes].Value, streamUnderTestData.ConnectionType))
            {
                LogNotSupported(streamUnderTestData.ConnectionType.ToString());
                return new TestResult { Status = ResultStatus.NotSupported };
            }

            // Starts as NotSupported, so a stream whose configurations are all skipped, because
            // they are invalid or their settings change failed, contributes no pass or fail.
            CompositeTestResult testResult = new CompositeTestResult { Status = ResultStatus.NotSupported };

            // The try/finally pairs the key subscription with the unsubscription below, so the
            // handler and the encoder's rotation registration are removed even when a stream
            // throws or is cancelled.
            try
            {
                // Subscribe to MKI update
                if (streamUnderTestData.UseEncryption)
                    await SubscribeToEncryptionKeyUpdate(videoEncoder, streamUnderTestData.StreamCapabilities);

                // Validate stream information
                var debuggingStreamInformation = new StringBuilder();
                // Builds the list of stream configurations (resolution, frame rate, encoding) from
                // the capabilities. If the capabilities are invalid, the reasons collected in
                // debuggingStreamInformation are logged and the stream is skipped as NotSupported.
                if (!VideoHelpers.BuildStreamInformationFromCapabilities(streamUnderTestData.StreamCapabilities, out List<StreamInformation> unitStreamInformations, debuggingStreamInformation))
                {
                    LogAppend("WARNING: Skipping " + streamUnderTestData.StreamCapabilities.Name + " (" + streamUnderTestData.StreamInformation.GetEncodingTypeString() + ") because it is invalid:", 1);
                    Log(debuggingStreamInformation.ToString(), 2);
                    debuggingStreamInformation.Clear();
                    return new TestResult { Status = ResultStatus.NotSupported };
                }

                // Test video stream
                Int32 nResolutionToTest = allResolution ? unitStreamInformations.Count : Math.Min(2, unitStreamInformations.Count);
                Int32 resolutionIndex = 1;

                // A multicast address is taken once per stream and reused for all of that stream's
                // configurations.
                if (streamUnderTestData.IsMulticastConnectionType())
                {
                    streamUnderTestData.MulticastAddress = m_multicastAddressProvider.GetNext(IsIPv6Unit);
                }

                for (Int32 i = 0; i < nResolutionToTest; i++)
                {
                    // Update video encoders and stream information
                    ongoingTestFrameworkData.CancellationToken.ThrowIfCancellationRequested();
                    // The current configuration is written into the shared data object;
                    // ChangeSettings, the logging and DoRtspTest all read it from there.
                    streamUnderTestData.StreamInformation = unitStreamInformations[i];

                    // Log stream info
                    if (!streamUnderTestData.StreamInformation.IsValid)
                    {
                        LogWarning("Skipping " + streamUnderTestData.StreamCapabilities.Name + " (" + streamUnderTestData.StreamInformation.GetEncodingTypeString() + ") because it is invalid: " + streamUnderTestData.StreamInformation.GetInvalidationDetails(), 1);
                        continue;
                    }

                    // Indent levels 1 and 2 nest the per-stream log lines under the encoder line.
                    LogAppend("Testing video stream '" + streamUnderTestData.StreamCapabilities.Name + "' on video encoder '" + videoEncoder.Name + "'", 1);
                    VideoHelpers.LogStreamSettings(streamUnderTestData, this, 2);

                    // Change configs for current stream
                    Int32 waitTime = m_engine.Config.GetInt("Video.Rendering.WaitAfterChangeSettings");
                    // ChangeSettings waits Video.Rendering.WaitAfterChangeSettings milliseconds
                    // after applying the settings, so the unit can apply them before the stream is
                    // opened.
                    m_engine.ProgressStepName = String.Format("Changing settings of the stream to {0} @ {1}fps and waiting {2} ms before starting stream...", streamUnderTestData.StreamInformation.GetResolutionString(), streamUnderTestData.StreamInformation.GetFrameRate(), waitTime);
                    var changeSettingsResult = await VideoHelpers.ChangeSettings(m_extensionWrapper, waitTime, streamUnderTestData.StreamCapabilities.Guid, streamUnderTestData.StreamInformation, ongoingTestFrameworkData.CancellationToken);
                    // If the settings cannot be applied, the failure is logged and no result is
                    // added for that configuration, and the loop goes on to the next one.
                    if (!changeSettingsResult.Succeeded)
                    {
                        LogFailure("Something went wrong when trying to set the configurations: " + changeSettingsResult.GetDetails(), 2);
                        continue;
                    }

                    // Test current stream
                    m_engine.ProgressPercentage = (Int32)((float)resolutionIndex / nResolutionToTest * 100);
                    m_engine.ProgressStepName = VideoHelpers.GetVideoStreamProgressStep(videoEncoder, indexEncoder, videoEncoders.Count(), streamUnderTestData.StreamCapabilities, indexStream, videoStreams.Count(), streamUnderTestData.StreamInformation.GetResolutionString(), resolutionIndex, nResolutionToTest);
                    resolutionIndex++;
                    Log("Starting the stream...", 2);
                    // Each configuration adds one result to the stream's composite.
                    testResult.AddIntermediateResult(await DoRtspTest(streamUnderTestData, ongoingTestFrameworkData));
                }
            }
            finally
            {
                //Unsubscribe to MKI update
                if (streamUnderTestData.UseEncryption)
                    UnsubscribeToEncryptionKeyUpdate(videoEncoder);
            }

            // The composite holds one result for each configuration that reached DoRtspTest.
            return testResult;
        }

        /// <param name="testDescription">Only the TestName is used to apply test specific settings</param>
        /// <returns>Output of each stream test combined in one</returns>
        private async Task<AbsTestResult> RtspTest(TestDescriptionAttribute testDescription, CancellationToken cancellationToken, ConnectionType connectionType, Boolean allResolution, Boolean useEncryption)
        {
            // Telnet trace settings are chosen from the test's Order value and must be applied
            // before the recorder starts, so the recorded trace covers every stream in this test
            // case.
            SetTelnetTraces(testDescription.Order, cancellationToken);
            await m_telnetTraceRecorder.Start();

            // Stream Capabilities portion will be filled in ForAllStreams, because it changes for every stream
            StreamUnderTestData unitStreamUnderTestData = new StreamUnderTestData
            {
                ConnectionType = connectionType,
                Port = m_portProvider.GetPort(),
                StreamingDuration = TimeSpan.FromMilliseconds(m_engine.Config.GetInt("Streaming.Duration")),
                StreamingDurationMilliseconds = m_engine.Config.GetInt("Streaming.Duration"),
                UseEncryption = useEncryption,
                EncryptionCertificate = m_engine.EncryptionCertificate,
                StreamIpAddress = m_engine.GetUnitConfig().IPAddress,
            };

            // Bundles the cancellation token, extension wrapper, logger, trace recorder and engine
            // so that the helpers and DoRtspTest share them; RecordedTelnetTrace builds up on this
            // object during the run.
            OngoingTestFrameworkData ongoingTestFrameworkData = new OngoingTestFrameworkData
            {
                CancellationToken = cancellationToken,
                ExtensionWrapper = m_extensionWrapper,
                Logger = this,
                TelnetTraceRecorder = m_telnetTraceRecorder,
                TestEngine = m_engine
            };
            // Runs over the encoder capabilities loaded during SetupAsync; the stream capabilities
            // in the data object are filled in per stream.
            AbsTestResult result = await ForAllStreams(unitStreamUnderTestData, ongoingTestFrameworkData, m_VideoEncoderCaps, allResolution);

            // The accumulated telnet trace is logged once after all streams, before the recorder
            // is stopped.
            LogTelnetTrace(ongoingTestFrameworkData.RecordedTelnetTrace);

            if (m_telnetTraceRecorder != null)
                await m_telnetTraceRecorder.Stop();

            return result;
        }

        /// <summary>
        /// Register vStream for encoder key rotation, get encryption key from engine and send it to the extension.
        /// NOTE: Should always use a try block and flow into UnsubscribeToEncryptionKeyUpdate
        /// </summary>
        /// <returns>The task.</returns>
        /// <param name="videoEncoder">Video encoder.</param>
        private async Task SubscribeToEncryptionKeyUpdate(XmlInterface.EntityCaps videoEncoder, XmlInterface.EntityCaps videoStream)
        {
            // Order matters: the stream is registered for key rotation, the current key and MKI
            // are sent to the extension, and only then does the handler start forwarding later
            // rotations.
            m_engine.RegisterEncoderForEncryptionKeyRotation(videoEncoder.Guid, videoStream.Guid);
            var currentMasterKeyAndMki = m_engine.GetEncryptionMasterKey(videoStream.Guid);
            String currentMasterKey = Helpers.ByteArrayToHexadecimalString(currentMasterKeyAndMki.Key);
            await m_extensionWrapper.UpdateEncryptionMasterKeyAsync(videoStream.Guid, currentMasterKey, currentMasterKeyAndMki.Mki);
            m_engine.EncryptionMasterKeyUpdated += OnEncryptionMasterKeyUpdated;
        }

        private void UnsubscribeToEncryptionKeyUpdate(XmlInterface.EntityCaps videoEncoder)
        {
            // The handler is removed before the encoder is unregistered, so no key update for this
            // stream reaches the extension after cleanup starts.
            m_engine.EncryptionMasterKeyUpdated -= OnEncryptionMasterKeyUpdated;
            m_engine.UnregisterEncodersForEncryptionKeyRotation(new List<Guid> { videoEncoder.Guid });
        }

        /// <summary>
        ///  Do common RTSP actions
        /// </summary>
        /// <returns></returns>
        protected async Task<AbsTestResult> DoRtspTest(IStreamUnderTestData streamUnderTestData, IOngoingTestFrameworkData ongoingTestFrameworkData)
        {
            //Clear telnet trace buffer before each iteration
            await m_telnetTraceRecorder.ClearBuffer();

            // Stays Inconclusive until the validator returns a result; if measurement throws
            // first, GenericHandler sets the status from the exception instead.
            TestResult partialTestResult = new TestResult
            {
                Description = String.Format("Testing Rtsp Stream for compression {0} and transport {1}", streamUnderTestData.StreamInformation.GetEncodingTypeString(), streamUnderTestData.ConnectionType),
                Status = ResultStatus.Inconclusive
            };

            // Buffer for validator and exception text; it is logged and cleared after each use so
            // that no text is printed twice.
            StringBuilder testOutput = new StringBuilder();
            try
            {
                // Get the stream values
                StreamInformation measuredStreamInformation = await VideoHelpers.RunStreamValueMeasurement(streamUnderTestData, ongoingTestFrameworkData, 2, m_showRenderingWindow);

                // Compares the measured codec, resolution and frame rate (and bit rate and GOP
                // size where checked) with the configured values, writes the details into
                // testOutput and returns the result for this configuration.
                partialTestResult = Validators.ValidateStreamValues(testOutput, measuredStreamInformation, streamUnderTestData.StreamInformation);
                LogAppend(testOutput.ToString(), 2);
                testOutput.Clear();

                // Check telnet trace for proper behavior
                //Extra cancellation token request right after RunStreamValueMeasurement method to cancel when exiting test flow
                ongoingTestFrameworkData.CancellationToken.ThrowIfCancellationRequested();

                //This Regular Expression will try to validate that the RTSP client state machine is behaving as it should by matching the set of states
                int waitForValidRTSPStateMachineDelay = 30000;
                // Polls until the trace shows RTSP state changes 0→1→2→3→4 in order followed by
                // "Teardown sent"; Singleline lets .* match across trace lines. The budget starts
                // at 30000 and loses 1000 per one-second wait, so after 30 waits it reaches 0 and
                // the next check fails the test.
                while (!Regex.IsMatch(ongoingTestFrameworkData.RecordedTelnetTrace, @"Old state 0, New State 1.*Old state 1, New State 2.*Old state 2, New State 3.*Old state 3, New State 4.*Teardown sent", RegexOptions.Singleline))
                {
                    if (waitForValidRTSPStateMachineDelay <= 0)
                        throw new TestCaseException(ResultStatus.Failed, "A RTSP response is missing. Please validate telnet output for more details");

                    waitForValidRTSPStateMachineDelay -= 1000;
                    await Task.Delay(1000, ongoingTestFrameworkData.CancellationToken);
                    // Each poll appends the latest recorder output, so the match can succeed once
                    // later states arrive.
                    ongoingTestFrameworkData.AddRecordedTelnetTrace(await m_telnetTraceRecorder.GetTrace());
                }

                // For encrypted streams, an RtspClient "Invalid parameter" line followed later by
                // "mikey" anywhere in the trace fails the test as a re-keying failure.
                if (streamUnderTestData.UseEncryption && Regex.IsMatch(ongoingTestFrameworkData.RecordedTelnetTrace, @"RtspClient.*Invalid parameter.*mikey", RegexOptions.Singleline))
                    throw new TestCaseException(ResultStatus.Failed, "Unit failed to re-key the stream");

                Log("RTSP state machine states are OK\n\n", 2);
            }
            catch (Exception ex)
            {
                // Validator output that was not yet logged is printed before the exception text,
                // so the reason for the failure stays visible.
                if (testOutput.Length > 0)
                {
                    LogFailure("Printing remaining output before handling exception: " + testOutput?.ToString(), 2);
                }
                testOutput.Clear();
                // GenericHandler maps the exception onto this configuration's result, so one
                // failed configuration does not stop the others.
                TestCaseException.GenericHandler(ex, partialTestResult, testOutput);
                Log(testOutput.ToString(), 2);
                testOutput.Clear();
            }
            finally
            {
                // The RTSP stream is stopped whether the test passed, failed or was cancelled, so
                // the next configuration starts from a stopped stream.
                if (m_extensionWrapper != null)
                    await m_extensionWrapper.StopRtspStreamAsync(streamUnderTestData.StreamCapabilities.Guid, ongoingTestFrameworkData.CancellationToken);

                // Print filtered telnetTrace
                await PrintTelnetTraces(streamUnderTestData.StreamCapabilities.Guid, m_telnetTraceRecorder, new StringBuilder(ongoingTestFrameworkData.RecordedTelnetTrace), partialTestResult, ongoingTestFrameworkData.RecordedTelnetTrace);
            }

            return partialTestResult;
        }

        /// <summary>
        /// Appends a header and the filtered trace for the stream to telnetTraces and clears the
        /// recorder buffer. Nothing happens when the recorder or builder is null or the result is
        /// still Inconclusive.
        /// </summary>
        public static async Task PrintTelnetTraces(Guid streamGuid, TelnetTraceRecorder telnetTraceRecorder, StringBuilder telnetTraces, AbsTestResult testResult, String filteredTelnetTrace)
        {
            if (telnetTraceRecorder != null && telnetTraces != null && testResult.Status != ResultStatus.Inconclusive)
            {
                telnetTraces.AppendLine(LogMsg.LONG_DASH_LINE);
                telnetTraces.AppendLine("Filtered telnetTrace of stream " + streamGuid);
                telnetTraces.AppendLine(filteredTelnetTrace);
                await telnetTraceRecorder.ClearBuffer();
            }
        }

        /// <summary>
        /// Each test method passes its connection type to RtspTest with two flags: all resolutions,
        /// then encryption; this one uses unicast UDP with both flags off.
        /// </summary>
        [TestDescription(Name = "RtspUnicastUdp", Description = TestDescription_RtspUnicastUdp, RequirementLevel = TestRequirementLevel.Required, Filter = @"host <ip>", Order = (Int32)TestOrder.RtspUnicastUdp, RequiredCaps = "Video/ConnectionTypes/UnicastUdp", ExtensionOrDriverBased = true)]
        public virtual async Task<AbsTestResult> RtspUnicastUdpTest(CancellationToken cancellationToken)
        {
            return await RtspTest(GetTestDescription(), cancellationToken, ConnectionType.UNICAST_UDP, false, false);
        }

        /// <summary>
        /// Multicast UDP with at most two configurations per stream and no encryption.
        /// </summary>
        [TestDescription(Name = "RtspMulticastUdp", Description = TestDescription_RtspMulticastUdp, RequirementLevel = TestRequirementLevel.Required, Filter = @"host <ip> and tcp", Order = (Int32)TestOrder.RtspMulticastUdp, RequiredCaps = "Video/ConnectionTypes/MulticastUdp", ExtensionOrDriverBased = true)]
        public virtual async Task<AbsTestResult> RtspMulticastUdpTest(CancellationToken cancellationToken)
        {
            return await RtspTest(GetTestDescription(), cancellationToken, ConnectionType.MULTICAST_UDP, false, false);
        }

        /// <summary>
        /// The all-resolutions variants pass true as the fourth argument, so every valid
        /// configuration of each stream is tested.
        /// </summary>
        [TestDescription(Name = "RtspUnicastUdpAllResolution", Description = TestDescription_RtspUnicastUdpAllResolutions, RequirementLevel = TestRequirementLevel.Required, Filter = @"host <ip>", Order = (Int32)TestOrder.RtspUnicastUdpAllResolutions, RequiredCaps = "Video/ConnectionTypes/UnicastUdp", ExtensionOrDriverBased = true)]
        public virtual async Task<AbsTestResult> RtspUnicastUdpTestAllResolution(CancellationToken cancellationToken)
        {
            return await RtspTest(GetTestDescription(), cancellationToken, ConnectionType.UNICAST_UDP, true, false);
        }

        [TestDescription(Name = "RtspMulticastUdpAllResolution", Description = TestDescription_RtspMulticastUdpAllResolutions, RequirementLevel = TestRequirementLevel.Required, Filter = @"host <ip>", Order = (Int32)TestOrder.RtspMulticastUdpAllResolution, RequiredCaps = "Video/ConnectionTypes/MulticastUdp", ExtensionOrDriverBased = true)]
        public virtual async Task<AbsTestResult> RtspMulticastUdpTestAllResolution(CancellationToken cancellationToken)
        {
            return await RtspTest(GetTestDescription(), cancellationToken, ConnectionType.MULTICAST_UDP, true, false);
        }

        /// <summary>
        /// RTSP interleaved over TCP, without encryption.
        /// </summary>
        [TestDescription(Name = "RtspOverTcp", Description = TestDescription_RtspOverTcp, RequirementLevel = TestRequirementLevel.Required, Filter = @"host <ip> and tcp", Order = (Int32)TestOrder.RtspOverTcp, RequiredCaps = "Video/ConnectionTypes/RtspOverTcp", ExtensionOrDriverBased = true)]
        public virtual async Task<AbsTestResult> RtspOverTcpTest(CancellationToken cancellationToken)
        {
            return await RtspTest(GetTestDescription(), cancellationToken, ConnectionType.RTSP_TCP, false, false);
        }

        /// <summary>
        /// The HTTP-tunnelled test runs only when the suite is not using HTTPS; otherwise it
        /// reports NotSupported and logs which test to use instead.
        /// </summary>
        [TestDescription(Name = "RtspOverHttp", Description = TestDescription_RtspOverHttp, RequirementLevel = TestRequirementLevel.Required, Order = (Int32)TestOrder.RtspOverHttp, RequiredCaps = "Video/ConnectionTypes/RtspOverHttp", ExtensionOrDriverBased = true)]
        public virtual async Task<AbsTestResult> RtspOverHttpTest(CancellationToken cancellationToken)
        {
            TestDescriptionAttribute testDescription = GetTestDescription();
            // This placeholder is returned only when the test is skipped; when it runs, RtspTest's
            // result replaces it.
            AbsTestResult result = new TestResult(GetTestSuiteNameAttribute(), testDescription)
            {
                Status = ResultStatus.Inconclusive
            };

            if (!m_useHttps)
            {
                result = await RtspTest(testDescription, cancellationToken, ConnectionType.RTSP_HTTP, false, false);
            }
            else
            {
                result.Status = ResultStatus.NotSupported;
                LogNotSupported(TestNotSupported_RtspOverHttp);
            }

            return result;
        }

        /// <summary>
        /// The RTSPS variants run only when HTTPS is in use and pass true for encryption, which
        /// turns on full extension encryption and master key forwarding.
        /// </summary>
        [TestDescription(Name = "RtspsUnicastUdp", Description = TestDescription_RtspsUnicast, RequirementLevel = TestRequirementLevel.Required, Filter = @"host <ip>", Order = (Int32)TestOrder.RtspsUnicastUdp, RequiredCaps = "Video/ConnectionTypes/RtspsUnicast", ExtensionOrDriverBased = true)]
        public virtual async Task<AbsTestResult> RtspsUnicastUdpTest(CancellationToken cancellationToken)
        {
            TestDescriptionAttribute testDescription = GetTestDescription();
            AbsTestResult result = new TestResult(GetTestSuiteNameAttribute(), testDescription)
            {
                Status = ResultStatus.Inconclusive
            };
            if (m_useHttps)
            {
                result = await RtspTest(testDescription, cancellationToken, ConnectionType.SECURE_RTSP_UNICAST_UDP, false, true);
            }
            else
            {
                result.Status = ResultStatus.NotSupported;
                LogNotSupported(TestNotSupported_RtspsUnicast);
            }

            return result;
        }

        /// <summary>
        /// Secure multicast follows the same HTTPS gate and takes a multicast address per stream in
        /// TestVideoStream.
        /// </summary>
        [TestDescription(Name = "RtspsMulticastUdp", Description = TestDescription_RtspsMulticast, RequirementLevel = TestRequirementLevel.Required, Filter = @"host <ip>", Order = (Int32)TestOrder.RtspsMulticastUdp, RequiredCaps = "Video/ConnectionTypes/RtspsMulticast", ExtensionOrDriverBased = true)]
        public virtual async Task<AbsTestResult> RtspsMulticastUdpTest(CancellationToken cancellationToken)
        {
            TestDescriptionAttribute testDescription = GetTestDescription();
            AbsTestResult result = new TestResult(GetTestSuiteNameAttribute(), testDescription)
            {
                Status = ResultStatus.Inconclusive
            };

            if (m_useHttps)
            {
                result = await RtspTest(testDescription, cancellationToken, ConnectionType.SECURE_RTSP_MULTICAST_UDP, false, true);
            }
            else
            {
                result.Status = ResultStatus.NotSupported;
                LogNotSupported(TestNotSupported_RtspsMulticast);
            }

            return result;
        }

        /// <summary>
        /// Secure RTSP over TCP, also gated on HTTPS, with encryption.
        /// </summary>
        [TestDescription(Name = "RtspsOverTcp", Description = TestDescription_RtspsOverTcp, RequirementLevel = TestRequirementLevel.Required, Filter = @"host <ip>", Order = (Int32)TestOrder.RtspsOverTcp, RequiredCaps = "Video/ConnectionTypes/RtspsOverTcp", ExtensionOrDriverBased = true)]
        public virtual async Task<AbsTestResult> RtspsOverTcpTest(CancellationToken cancellationToken)
        {
            TestDescriptionAttribute testDescription = GetTestDescription();
            AbsTestResult result = new TestResult(GetTestSuiteNameAttribute(), testDescription)
            {
                Status = ResultStatus.Inconclusive
            };

            if (m_useHttps)
            {
                result = await RtspTest(testDescription, cancellationToken, ConnectionType.SECURE_RTSP_TCP, false, true);
            }
            else
            {
                result.Status = ResultStatus.NotSupported;
                LogNotSupported(TestNotSupported_RtspsOverTcp);
            }

            return result;
        }

        /// <summary>
        /// Requires HTTPS like the secure tests but passes false for encryption, so no key rotation
        /// registration takes place.
        /// </summary>
        [TestDescription(Name = "RtspOverHttps", Description = TestDescription_RtspOverHttps, RequirementLevel = TestRequirementLevel.Required, Filter = @"host <ip>", Order = (Int32)TestOrder.RtspOverHttps, RequiredCaps = "Video/ConnectionTypes/RtspOverHttps", ExtensionOrDriverBased = true)]
        public virtual async Task<AbsTestResult> RtspOverHttpsTest(CancellationToken cancellationToken)
        {
            TestDescriptionAttribute testDescription = GetTestDescription();
            AbsTestResult result = new TestResult(GetTestSuiteNameAttribute(), testDescription)
            {
                Status = ResultStatus.Inconclusive
            };

            if (m_useHttps)
            {
                result = await RtspTest(testDescription, cancellationToken, ConnectionType.RTSP_HTTPS, false, false);
            }
            else
            {
                result.Status = ResultStatus.NotSupported;
                LogNotSupported(TestNotSupported_RtspOverHttps);
            }

            return result;
        }

        /// <summary>
        /// RTSPS tunnelled over HTTPS: gated on HTTPS and run with encryption on.
        /// </summary>
        [TestDescription(Name = "RtspsOverHttps", Description = TestDescription_RtspsOverHttps, RequirementLevel = TestRequirementLevel.Required, Filter = @"host <ip>", Order = (Int32)TestOrder.RtspsOverHttps, RequiredCaps = "Video/ConnectionTypes/RtspsOverHttps", ExtensionOrDriverBased = true)]
        public virtual async Task<AbsTestResult> RtspsOverHttpsTest(CancellationToken cancellationToken)
        {
            TestDescriptionAttribute testDescription = GetTestDescription();
            AbsTestResult result = new TestResult(GetTestSuiteNameAttribute(), testDescription)
            {
                Status = ResultStatus.Inconclusive
            };

            if (m_useHttps)
            {
                result = await RtspTest(testDescription, cancellationToken, ConnectionType.SECURE_RTSP_HTTPS, false, true);
            }
            else
            {
                result.Status = ResultStatus.NotSupported;
                LogNotSupported(TestNotSupported_RtspsOverHttps);
            }

            return result;
        }
    }
}
