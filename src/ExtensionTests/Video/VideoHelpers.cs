/*
 * Helps the video tests choose streams and build the settings to try from the stream capabilities.
 * It pushes those settings to the unit and measures a live stream. The measurement starts the
 * stream and extracts its SDP and URI, then starts a decoding graph, optionally with a rendering
 * window. It waits for the frame rate, GOP size and bit rate to stabilize and returns the stream
 * information measured. Teardown happens in a finally block, so the stream, the graph and the
 * window are released, and the telnet trace is collected, even when a step throws.
 */
using ExtensionTests.Repository;
using ExtensionTests.Streaming;
using ExtensionTests.Video.VideoHelpersComponents;
using ExtensionWrapper;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.Enums;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.XmlInterface;
using Genetec.UnitCertificationTool.CertificationTestEngine;
using Genetec.UnitCertificationTool.CertificationTestEngine.Decoding;
using Genetec.UnitCertificationTool.Utils;
using Genetec.UnitCertificationTool.Utils.Logging;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ExtensionTests.Video
{
    /// <summary>
    /// Selects the video streams to test, configures them, and measures what they send.
    /// </summary>
    public static class VideoHelpers
    {
        /// <summary>
        /// All the video streams of the encoder.
        /// </summary>
        public static List<EntityCaps> GetAllPresentVideoStreams(EntityCaps encoder)
        {
            return encoder.GetSubEntityCapsList(EntityType.VideoStream);
        }

        /// <summary>
        /// The first video stream of the encoder for each codec that its streams use.
        /// </summary>
        public static List<EntityCaps> GetFirstStreamForEachCodec(EntityCaps encoder)
        {
            // Streams are grouped by codec value, with a missing codec giving one null group, and
            // the first stream of each group is kept in encoder order. For example, streams A
            // (H264), B (H264) and C (MJPEG) give A and C.
            return GetAllPresentVideoStreams(encoder)
                .GroupBy(stream => stream.Params[ParameterType.VideoInput_Stream_Codec]?.Value)
                .Select(streams => streams.First())
                .ToList();
        }

        /// <summary>
        /// The settings to test on the stream: its supported resolutions, highest first, each with the supported
        /// frame rate of the same rank (the lowest one once they run out), at the stream's codec.
        /// </summary>
        /// <returns>False, with the reasons in <paramref name="debuggingInformation"/>, when the capabilities lack them.</returns>
        public static bool BuildStreamInformationFromCapabilities(EntityCaps stream, out List<StreamInformation> streamInformations, StringBuilder debuggingInformation)
        {
            // The list is assigned before any check, so the out parameter is never null, even when
            // the method returns false.
            streamInformations = new List<StreamInformation>();
            string codec = stream.Params[ParameterType.VideoInput_Stream_Codec]?.Value;
            // The order from OrderResolutions is reversed, so index 0 is the resolution that gets
            // paired with the highest frame rate.
            List<string> resolutions = Helpers.OrderResolutions(GetList(stream, ParameterType.VideoInput_Stream_SupportedResolutionList));
            resolutions.Reverse();
            // Frame rates are parsed with the invariant culture, so "29.97" reads the same on any
            // system. An entry that is not a number throws a FormatException.
            List<double> frameRates = GetList(stream, ParameterType.VideoInput_Stream_SupportedFrameRateList)
                .Select(frameRate => double.Parse(frameRate, CultureInfo.InvariantCulture))
                .OrderByDescending(frameRate => frameRate)
                .ToList();

            // All three checks run before returning, so the builder lists every missing value.
            if (string.IsNullOrEmpty(codec))
            {
                debuggingInformation.AppendLine("The stream has no codec.");
            }
            if (!resolutions.Any())
            {
                debuggingInformation.AppendLine("The stream lists no supported resolution.");
            }
            if (!frameRates.Any())
            {
                debuggingInformation.AppendLine("The stream lists no supported frame rate.");
            }
            // The test is on the builder's length, so a caller that passes a builder that already
            // holds text also gets false.
            if (debuggingInformation.Length > 0)
            {
                return false;
            }

            // The stream's current bit rate and key frame interval are copied into every entry.
            // Only resolution and frame rate vary between entries.
            stream.Params.TryGetValue(ParameterType.VideoInput_Stream_BitRate, out double bitRate);
            stream.Params.TryGetValue(ParameterType.VideoInput_Stream_KeyFrameInterval, out int gopSize);
            for (int i = 0; i < resolutions.Count; i++)
            {
                string[] size = resolutions[i].Split('x');
                // For example, resolutions 1920x1080, 1280x720 and 640x480 with frame rates 30 and
                // 15 give 1920x1080@30, 1280x720@15 and 640x480@15. A resolution that is not in
                // "WxH" form makes int.Parse throw.
                streamInformations.Add(new StreamInformation(codec, new Size(int.Parse(size[0]), int.Parse(size[1])), frameRates[Math.Min(i, frameRates.Count - 1)], bitRate, gopSize));
            }

            return true;
        }

        /// <summary>
        /// Logs the settings that the stream is tested with.
        /// </summary>
        public static void LogStreamSettings(IStreamUnderTestData streamUnderTestData, ILogger logger, int level)
        {
            StreamInformation streamInformation = streamUnderTestData.StreamInformation;
            logger.Log($"Connection type: {streamUnderTestData.ConnectionTypeString()}" + (streamUnderTestData.UseEncryption ? " (encrypted)" : ""), level);
            logger.Log($"Codec: {streamInformation.GetEncodingTypeString()}, resolution: {streamInformation.GetResolutionString()}, frame rate: {streamInformation.GetFrameRate()} fps", level);
            // Bit rate and GOP size are logged under the same conditions that Validators uses to
            // compare them.
            if (streamInformation.SupportsBitRate)
            {
                logger.Log($"Bit rate: {streamInformation.GetBitRate()} bit/s", level);
            }
            if (streamInformation.SupportsGopSize)
            {
                logger.Log($"GOP size: {streamInformation.GetGopSize()} frames", level);
            }
        }

        /// <summary>
        /// Sets the stream's codec, resolution and frame rate, then waits for the unit to apply them.
        /// </summary>
        public static async Task<ExtensionWrapperResult> ChangeSettings(AsyncExtensionWrapper extensionWrapper, int waitTime, Guid streamGuid, StreamInformation streamInformation, CancellationToken cancellationToken)
        {
            // Only codec, resolution and frame rate are sent. The wait for the unit is left to
            // SetConfigAsync through waitTime.
            SetConfigParams newConfig = new SetConfigParams { EntityGuid = streamGuid };
            newConfig.Params.Add(new ParamValuePair(ParameterType.VideoInput_Stream_Codec, streamInformation.GetEncodingTypeString()));
            newConfig.Params.Add(new ParamValuePair(ParameterType.VideoInput_Stream_Resolution, streamInformation.GetResolutionString()));
            newConfig.Params.Add(new ParamValuePair(ParameterType.VideoInput_Stream_FrameRate, streamInformation.GetFrameRate()));
            return await extensionWrapper.SetConfigAsync(newConfig, cancellationToken, waitTime);
        }

        /// <summary>
        /// Builds a one-line progress label that prints each index as given next to its count, such
        /// as "Encoder 'E' (1/2), stream 'S' (2/3), resolution 1280x720 (1/4)".
        /// </summary>
        public static string GetVideoStreamProgressStep(EntityCaps videoEncoder, int encoderIndex, int encoderCount, EntityCaps videoStream, int streamIndex, int streamCount, string resolution, int resolutionIndex, int resolutionCount)
        {
            return $"Encoder '{videoEncoder.Name}' ({encoderIndex}/{encoderCount}), stream '{videoStream.Name}' ({streamIndex}/{streamCount}), " +
                $"resolution {resolution} ({resolutionIndex}/{resolutionCount})";
        }

        /// <summary>
        /// Starts the stream, decodes it (showing it in a rendering window if asked) until its values are stable or
        /// the streaming duration is over, then stops it.
        /// </summary>
        /// <returns>The last stream information measured.</returns>
        public static async Task<StreamInformation> RunStreamValueMeasurement(IStreamUnderTestData streamUnderTestData, IOngoingTestFrameworkData ongoingTestFrameworkData, int level, bool showRenderingWindow)
        {
            var config = ongoingTestFrameworkData.TestEngine.Config;
            var logger = ongoingTestFrameworkData.Logger;
            var streamStarter = new StreamStarter(streamUnderTestData, ongoingTestFrameworkData.ExtensionWrapper, ongoingTestFrameworkData.CancellationToken);
            StreamGraph streamGraph = null;
            RenderingWindow renderingWindow = null;
            try
            {
                // A start failure throws with the starter's log, and the finally block still runs
                // StopAsync.
                if (!await streamStarter.StartAsync())
                {
                    throw new TestCaseException(ResultStatus.Failed, streamStarter.OperationLogBook);
                }

                var sdpExtractor = new SdpExtractor(ongoingTestFrameworkData);
                (bool isSdpExtracted, string rawSdp, Uri streamUri) = await sdpExtractor.ExtractSdpAndStreamUri();
                if (!isSdpExtracted)
                {
                    throw new TestCaseException(ResultStatus.Failed, StreamingHelpers.MSG_NO_SDP_RECEIVED + ". " + sdpExtractor.OperationLogBook);
                }
                // The SDP and the stream URI are stored on the stream data before StreamGraph is
                // created from that same object.
                streamUnderTestData.RawSdp = rawSdp;
                streamUnderTestData.StreamUri = streamUri;

                streamGraph = new StreamGraph(streamUnderTestData, ongoingTestFrameworkData.TestEngine, ongoingTestFrameworkData.CancellationToken);
                // Because of short-circuit evaluation, StartAsync is called only when the graph is
                // available.
                if (!streamGraph.IsGraphAvailable() || !await streamGraph.StartAsync())
                {
                    throw new TestCaseException(ResultStatus.Failed, "The decoding graph could not start. " + streamGraph.OperationLogBook);
                }

                // A window is created only when one is asked for and the graph offers a rendering
                // frame sink. Otherwise the measurement runs without a display.
                if (showRenderingWindow && streamGraph.TryGetRenderingFrameSink(out var frameSink))
                {
                    renderingWindow = new RenderingWindow(ongoingTestFrameworkData, frameSink,
                        $"{streamUnderTestData.StreamCapabilities.Name} {streamUnderTestData.StreamInformation.GetEncodingTypeString()} {streamUnderTestData.StreamInformation.GetResolutionString()}");
                }

                var validator = new StreamStabilityValidator(new StreamInformationRecorder(streamGraph.Graph, streamUnderTestData.UseEncryption));
                // Each value that is checked for stability gets its own margin from the
                // configuration.
                var margins = new Dictionary<StreamStabilityValues, double>
                {
                    { StreamStabilityValues.FrameRate, config.GetDouble("Video.Stability.FrameRateMargin") },
                    { StreamStabilityValues.GopSize, config.GetDouble("Video.Stability.GopSizeMargin") },
                    { StreamStabilityValues.BitRate, config.GetDouble("Video.Stability.BitRateMargin") }
                };
                // The streaming duration bounds the wait, while the stability duration and the
                // sample interval shape the sampling. A false result is not an error, because the
                // unstable values are logged as warnings below and the measurement is still
                // returned.
                if (validator.WaitForStreamToStabilize(streamUnderTestData.StreamingDurationMilliseconds, config.GetInt("Video.Stability.Duration"),
                    config.GetInt("Video.Stability.SampleInterval"), margins, ongoingTestFrameworkData.CancellationToken))
                {
                    logger.Log($"The stream was stable after {validator.TimeToStabilize.TotalMilliseconds:0} ms.", level);
                }
                foreach (var unstable in validator.GetUnstableValidators())
                {
                    logger.LogWarning($"{unstable.ValueTested} was not stable within {streamUnderTestData.StreamingDurationMilliseconds} ms: from {unstable.MinValue:0.##} to {unstable.MaxValue:0.##}.", level);
                }

                // Rendering errors only produce a warning and never fail the measurement.
                if (renderingWindow != null && renderingWindow.CheckForErrors(out string errors))
                {
                    logger.LogWarning(errors, level);
                }

                // The stabilized information is returned even when some values never settled.
                return validator.StabilizedStreamInformation;
            }
            finally
            {
                // The window is disposed first, then the graph and the stream are stopped, and the
                // telnet trace is added last. Because this is a finally block, the traces of a
                // failed attempt are recorded too.
                renderingWindow?.Dispose();
                streamGraph?.Stop();
                await streamStarter.StopAsync();
                ongoingTestFrameworkData.AddRecordedTelnetTrace(await ongoingTestFrameworkData.TelnetTraceRecorder.GetTrace());
            }
        }

        private static List<string> GetList(EntityCaps stream, ParameterType type)
        {
            // A missing value gives an empty list, and entries are trimmed with empty ones
            // dropped. For example, "1920x1080, 1280x720," gives 1920x1080 and 1280x720.
            return (stream.Params[type]?.Value ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(value => value.Trim()).ToList();
        }
    }
}
