/*
 * Exercises the certification test suites and their helpers against a simulated unit. The
 * end-to-end tests build a unit description, usually trimmed by OneStreamUnit and sometimes edited
 * further, pass it to Start, then call Run, which configures an engine with short timings, sets
 * the HTTPS flag and runs one suite; each job's result is then looked up by its name. The
 * remaining tests call single helpers directly: the stability validators, the stream-value
 * validators, the stream-information recorder and the double buffer.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ExtensionTests.Rendering.Video;
using ExtensionTests.Rendering.Video.Dependencies;
using ExtensionTests.Streaming.Video;
using ExtensionTests.Video;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.Enums;
using Genetec.Media.Graph;
using Genetec.Memory;
using Genetec.Simulation;
using Genetec.UnitCertificationTool.CertificationTestEngine;
using Genetec.UnitCertificationTool.CertificationTestEngine.Decoding;
using Xunit;

namespace ExtensionTests.Tests
{
    public class VideoTests : UnitTestBase
    {
        /// <summary>
        /// Jobs over plain RTSP, which AssertEachJob expects to pass whether or not HTTPS is on.
        /// </summary>
        private static readonly string[] Plain = { "RtspUnicastUdp", "RtspMulticastUdp", "RtspOverTcp", "RtspUnicastUdpAllResolution", "RtspMulticastUdpAllResolution" };
        /// <summary>
        /// Jobs that AssertEachJob expects to pass only when HTTPS is on and to report NotSupported
        /// otherwise.
        /// </summary>
        private static readonly string[] Secure = { "RtspsUnicastUdp", "RtspsMulticastUdp", "RtspsOverTcp", "RtspOverHttps", "RtspsOverHttps" };

        /// <summary>The default unit with one encoder of one stream at one resolution, to keep runs short.</summary>
        private static UnitDescription OneStreamUnit()
        {
            var description = Harness.Describe();
            var camera = description.EntityCaps.SubEntities[0];
            // Removing index 1 at two levels relies on the default description having at least two
            // entries at each level; the stream kept is the first of the first.
            camera.SubEntities.RemoveAt(1);
            camera.SubEntities[0].SubEntities.RemoveAt(1);
            var stream = camera.SubEntities[0].SubEntities[0];
            // Both the supported list and the current resolution are set, so the suites have
            // exactly one resolution to go through.
            stream.Params.Set(ParameterType.VideoInput_Stream_SupportedResolutionList, "640x480");
            stream.Params.Set(ParameterType.VideoInput_Stream_Resolution, "640x480");
            return description;
        }

        private static List<AbsTestResult> Run<TSuite>(bool useHttps) where TSuite : AbsTestSuite
        {
            // Settings are passed as alternating name and value strings. The durations are kept
            // small so each suite finishes quickly, and the certificate file is needed by the
            // encrypted jobs.
            var engine = Harness.Engine("Streaming.Duration", "2000", "Video.Stability.Duration", "200", "Video.Stability.SampleInterval", "100",
                "Video.Rendering.WaitAfterChangeSettings", "0", "Encryption.KeyRotationPeriod", "700", "Encryption.CertificateFile", Harness.DataPath("EncryptionCertificate.pfx"));
            // The flag is set after the engine is built and before the suite runs, so every job in
            // the run sees the same value.
            engine.GetUnitConfig().UseHttps = useHttps;
            return Harness.Run<TSuite>(engine);
        }

        /// <summary>RtspOverHttp runs only without HTTPS, the secure tests only with it; each test that runs passes.</summary>
        private static void AssertEachJob(List<AbsTestResult> results, bool useHttps)
        {
            foreach (var name in Plain.Concat(new[] { "RtspOverHttp" }).Concat(Secure))
            {
                // RtspOverHttp is the reverse case: it is expected only when HTTPS is off. Plain
                // jobs are always expected, and secure jobs only with HTTPS.
                bool supported = name == "RtspOverHttp" ? !useHttps : !Secure.Contains(name) || useHttps;
                // The job's log is attached to the assertion message so a failure shows why that
                // job ended as it did.
                Assert.True((supported ? ResultStatus.Success : ResultStatus.NotSupported) == results.Result(name).Status, name + ": " + results.Result(name).Log);
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void VideoStreamingJobsPassOverHttpOrHttpsAndTheOthersAreNotSupported(bool useHttps)
        {
            Start(OneStreamUnit());
            var results = Run<VideoStreamingTestSuite>(useHttps);

            AssertEachJob(results, useHttps);
            // The frame-rate check is asserted on whichever HTTP-tunnelled job runs for the given
            // flag.
            Assert.Contains("SUCCESS: Frame rate: measured", results.Result(useHttps ? "RtspsOverHttps" : "RtspOverHttp").Log);
            Assert.Contains("RTSP state machine states are OK", results.Result("RtspOverTcp").Log);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void VideoRenderingJobsShowTheFramesAndSaveThemToTheLogFolder(bool useHttps)
        {
            Start(OneStreamUnit());
            var results = Run<VideoRenderingTestSuite>(useHttps);

            AssertEachJob(results, useHttps);
            // Frames may be saved in any subfolder, so the search recurses through all directories
            // under the log location.
            Assert.NotEmpty(System.IO.Directory.GetFiles(TestOptions.Instance.TestLogSaveLocation, "*.png", System.IO.SearchOption.AllDirectories));
        }

        [Fact]
        public void StreamNotKeepingItsFrameRateFailsAndStreamWithoutTheConnectionTypeIsNotSupported()
        {
            var description = OneStreamUnit();
            var stream = description.EntityCaps.SubEntities[0].SubEntities[0].SubEntities[0];
            // Offering only rtsp_tcp leaves the UDP jobs without a connection type, so they should
            // report NotSupported rather than fail.
            stream.Params.Set(ParameterType.AvailableConnectionTypes, "rtsp_tcp");
            // The first resolution is asked 15 fps and fails; the second, asked 10 fps, passes but does not hide it.
            stream.Params.Set(ParameterType.VideoInput_Stream_SupportedResolutionList, "640x480,320x240");
            stream.Params.Set(ParameterType.VideoInput_Stream_SupportedFrameRateList, "15,10");
            stream.Params.Set(ParameterType.VideoInput_Stream_KeyFrameInterval, "5");
            // The simulated stream sends 10 fps whatever rate is asked, which is what makes the 15
            // fps request fail.
            description.SentFrameRates.Add(new SentFrameRate { Guid = stream.Guid, FrameRate = 10 });
            Start(description);
            var results = Run<VideoStreamingTestSuite>(false);

            Assert.Equal(ResultStatus.NotSupported, results.Result("RtspUnicastUdp").Status);
            Assert.Equal(ResultStatus.Failed, results.Result("RtspOverTcp").Status);
            // The pattern accepts both 9.9 and 10 because the measured rate can come out just
            // under the rate actually sent.
            Assert.Matches(@"FAILURE: Frame rate: measured (9\.9|10)", results.Result("RtspOverTcp").Log); // 10 fps, give or take the clock
        }

        [Fact]
        public void StreamThatTheUnitCannotStartFailsWithTheCompressionTypeOfItsCodec()
        {
            var description = OneStreamUnit();
            var stream = description.EntityCaps.SubEntities[0].SubEntities[0].SubEntities[0];
            stream.Params.Set(ParameterType.AvailableConnectionTypes, "rtsp_tcp");
            // Marking the stream unavailable makes the unit refuse to start it; the log must still
            // name the connection and compression types.
            description.UnavailableStreams.Add(stream.Guid);
            Start(description);
            var result = Run<VideoStreamingTestSuite>(false).Result("RtspOverTcp");

            Assert.Equal(ResultStatus.Failed, result.Status);
            Assert.Contains("RTSP_TCP COMPRESSION_TYPE_DAHUA_ONVIF_H264_V3 rx port", result.Log);
        }

        /// <summary>
        /// Builds a sample at a fixed 640x480. A bit rate or GOP size of 0 means that value is not
        /// set.
        /// </summary>
        private static StreamInformation Info(double frameRate, double bitRate = 0, int gopSize = 0, string codec = "H264") =>
            new StreamInformation(codec, new Size(640, 480), frameRate, bitRate, gopSize);

        [Fact]
        public void StabilityNeedsEnoughValidSamplesWithinTheMargin()
        {
            // Arguments: the value checked, 2 samples, a 0.1 margin, and the selector that reads
            // the frame rate from each sample.
            var validator = new StreamValueStabilityValidator(StreamStabilityValues.FrameRate, 2, 0.1, s => s.GetFrameRate());
            validator.MeasureStreamValue(Info(30));
            Assert.False(validator.IsStable());
            // 30 and 32 differ by 2, which is within 10% of either value, so two samples are now
            // enough.
            validator.MeasureStreamValue(Info(32));
            Assert.True(validator.IsStable());
            validator.MeasureStreamValue(Info(40));
            Assert.False(validator.IsStable());
            // The last two samples are 32 and 40, and (40 - 32) / 32 = 0.25.
            Assert.Equal(0.25, validator.Variation, 3);

            // A zero sample counts as invalid, so 0 followed by 40 is not stable, while 40
            // followed by 40 is.
            validator.MeasureStreamValue(Info(0));
            validator.MeasureStreamValue(Info(40));
            Assert.False(validator.IsStable());
            validator.MeasureStreamValue(Info(40));
            Assert.True(validator.IsStable());
        }

        [Fact]
        public void ValidatorsNameTheValuesOutOfToleranceAndCheckBitRateAndGopOnlyWhenConfigured()
        {
            var output = new StringBuilder();
            // The first argument is the measured sample and the second is the expected one. 28
            // against 30 is within tolerance, and with no expected bit rate or GOP size neither is
            // checked.
            Assert.Equal(ResultStatus.Success, Validators.ValidateStreamValues(output, Info(28, 5000, 7), Info(30)).Status);
            Assert.DoesNotContain("Bit rate", output.ToString());

            output.Clear();
            // The bit rate is configured and differs (5000 against 4000), so the result fails,
            // while the matching GOP size of 10 is still reported as a success.
            var result = Validators.ValidateStreamValues(output, Info(30, 5000, 10), Info(30, 4000, 10));
            Assert.Equal(ResultStatus.Failed, result.Status);
            Assert.Contains("FAILURE: Bit rate: measured 5000 bit/s", output.ToString());
            Assert.Contains("SUCCESS: GOP size", output.ToString());

            // A codec mismatch fails even when the frame rates match, and a null measured sample
            // fails outright.
            Assert.Equal(ResultStatus.Failed, Validators.ValidateStreamValues(output, Info(30, codec: "MJPEG"), Info(30)).Status);
            Assert.Equal(ResultStatus.Failed, Validators.ValidateStreamValues(output, null, Info(30)).Status);
        }

        [Fact]
        public void RecorderQueriesTheGraphAtMostOncePerSecond()
        {
            var graph = new GenetecUnitCertificationGraph("", new MemoryBufferPool("packets"), new MemoryBufferPool("frames"), null, "graph");
            var recorder = new StreamInformationRecorder(graph, false);
            var first = recorder.RecordStreamInformation();

            // A second call within a second returns the very same cached object instead of
            // querying the graph again.
            Assert.Same(first, recorder.RecordStreamInformation());
            // Sleeping slightly over a second leaves a margin so the cache has surely expired.
            Thread.Sleep(1050);
            Assert.NotSame(first, recorder.RecordStreamInformation());
        }

        [Fact]
        public void StabilityWaitWithoutSampleIntervalEndsAtItsTimeout()
        {
            var graph = new GenetecUnitCertificationGraph("", new MemoryBufferPool("packets"), new MemoryBufferPool("frames"), null, "graph");
            var validator = new StreamStabilityValidator(new StreamInformationRecorder(graph, false));
            var margins = new Dictionary<StreamStabilityValues, double> { { StreamStabilityValues.FrameRate, 0.1 }, { StreamStabilityValues.GopSize, 0.1 }, { StreamStabilityValues.BitRate, 0.1 } };
            // The token source cancels after 10 seconds, which only bounds the test; the wait is
            // expected to give up well before that.
            using (var cancellation = new CancellationTokenSource(10000))
                Assert.False(validator.WaitForStreamToStabilize(300, 200, 0, margins, cancellation.Token)); // no frame: never stable
        }

        [Fact]
        public void DoubleBufferSwapHandsTheDrawnBitmapToTheFront()
        {
            using (var buffer = new DoubleBuffer())
            {
                buffer.InitBuffers(new Size(4, 2), 32);
                var drawn = buffer.BackBuffer.Bitmap;

                // Swapping returns the bitmap that was drawn into the back buffer and leaves no
                // back buffer behind.
                Assert.Same(drawn, buffer.SwapBuffers());
                Assert.Null(buffer.BackBuffer);

                buffer.InitBuffers(new Size(4, 2), 32);
                var next = buffer.BackBuffer.Bitmap;
                Assert.Same(next, buffer.SwapBuffers());
                // After a second init and swap, the earlier front bitmap comes back as the new
                // back buffer, so the two bitmaps alternate.
                Assert.Same(drawn, buffer.BackBuffer.Bitmap);
            }
        }

        [Fact]
        public void DoubleBufferDisposeWaitsForTheDrawingAndLeavesNoFreedBuffer()
        {
            var buffer = new DoubleBuffer();
            buffer.InitBuffers(new Size(4, 2), 32);
            Task disposal;
            // Holding BuffersLock stands in for a drawing in progress, so Dispose must block until
            // the lock is released.
            lock (buffer.BuffersLock)
            {
                disposal = Task.Run(() => buffer.Dispose());
                // If the task does not finish within 200 ms, Dispose is taken to be waiting on the
                // lock; leaving the lock block lets it complete.
                Assert.False(disposal.Wait(200));
            }
            disposal.Wait();
            // Once disposal is done, no back buffer is left pointing to freed memory.
            Assert.Null(buffer.BackBuffer);
        }
    }
}
