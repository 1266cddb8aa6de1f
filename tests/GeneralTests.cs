/*
 * Runs the general test suites of the certification engine against simulated units and checks the
 * result of each job by its test name. Each suite test loads the default unit description through
 * Harness, may edit it, and starts the unit through UnitTestBase so the unit is disposed after the
 * test. It then runs a suite on a new engine, whose defaults can be overridden by name/value pairs
 * such as a shorter reconnect wait. The last two tests skip the engine: one calls the capabilities
 * merge helper on temporary XML files, and one calls the encoder command tester over a local
 * IExtension whose replies two fields control.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ExtensionTests.General;
using Genetec.DeviceIntegration.Extensions.Interop.Interfaces;
using Genetec.DeviceIntegration.Extensions.Interop.Interfaces.EntityConfig;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.Enums;
using Genetec.Simulation;
using Genetec.UnitCertificationTool.CertificationTestEngine;
using Xunit;

namespace ExtensionTests.Tests
{
    public class GeneralTests : UnitTestBase
    {
        /// <summary>
        /// Guid of the video stream that the misread and merge tests target; the misread test's
        /// expected log shows the unit's own list for it is 1920x1080,1280x720.
        /// </summary>
        private static readonly Guid Stream11 = new Guid("00000000-0000-0000-0000-000000001001");

        [Fact]
        public void UnitDriverSuiteRunsEveryJob()
        {
            var unit = Start(Harness.Describe());
            // The stopwatch starts before the run so the elapsed time covers every reconnect wait:
            // 1500 ms for each of two resets gives the 3000 ms floor checked below.
            var watch = Stopwatch.StartNew();
            var results = Harness.Run<UnitDriverGeneralTestSuite>(Harness.Engine("General.ReconnectWaitTime", "1500"));

            // The unit is given its reconnect time after the reset of each of its two capture modes.
            Assert.True(watch.ElapsedMilliseconds >= 3000, $"{watch.ElapsedMilliseconds} ms");
            Assert.All(results, r => Assert.Equal(ResultStatus.Success, r.Status));
            Assert.Contains("Successfully added unit with guid " + unit.Guid, results.Result("AddUnit").Log);
            Assert.Contains("<Params Param=\"FirmwareVersion\" Value=\"1.0.0\" />", results.Result("GetCapabilities").Log);
            Assert.Contains("<Type>VideoStream</Type>", results.Result("ExtractCapabilities").Log);
            // The resolutions must appear one per line, in exactly this order, as one contiguous
            // block of the log.
            Assert.Contains(string.Join(Environment.NewLine, "320x240", "640x480", "1280x720", "1920x1080"), results.Result("SupportedResolutions").Log);
            // The simulated unit records encoder commands in the order they arrive, so this checks
            // both which commands the suite sent and their order.
            Assert.Equal(new[] { "IrCutFilterDay", "IrCutFilterNight" }, unit.ReceivedEncoderCommands);
        }

        [Fact]
        public void ExtractedCapsAreCopiedToTheLogFolderWithTheCaptureModesMerged()
        {
            Start(Harness.Describe());
            var results = Harness.Run<ExtensionGeneralTestSuite>(Harness.Engine());
            // Without a unit driver, the suite has no encoder commands to send.
            Assert.Equal(ResultStatus.NotSupported, results.Result("SendEncoderCommand").Status);

            // The test expects two files, one for each extraction.
            var files = Directory.GetFiles(TestOptions.Instance.TestLogSaveLocation, "*.xml");
            Assert.Equal(2, files.Length);
            // The last extraction (capture mode 2) holds the resolutions of both modes.
            var merged = files.Select(File.ReadAllText).Single(f => f.Contains("2688x1520"));
            // The merged list is sorted as strings, not by size, which is why 640x480 comes after
            // 2688x1520.
            Assert.Contains("Value=\"1280x720,1920x1080,2688x1520,640x480\"", merged);
        }

        [Fact]
        public void CapabilitiesThatTheExtensionMisreadsFailValidation()
        {
            var description = Harness.Describe();
            // The extension is made to report only 1920x1080 for this stream while the simulated
            // unit keeps its own list, so ValidateCapabilities has a mismatch to find.
            description.ExtensionMisreads.Add(new EntityParameter { Guid = Stream11, Param = ParameterType.VideoInput_Stream_SupportedResolutionList, Value = "1920x1080" });
            Start(description);

            // Result picks the job with Single, so the lookup throws if the suite produced no job
            // or several jobs with this name.
            var result = Harness.Run<ExtensionGeneralTestSuite>(Harness.Engine()).Result("ValidateCapabilities");

            Assert.Equal(ResultStatus.Failed, result.Status);
            Assert.Contains("VideoInput_Stream_SupportedResolutionList: extension reports '1920x1080', unit reports '1920x1080,1280x720'", result.Log);
        }

        [Fact]
        public void AUnitWithoutEncoderCommandsDoesNotSupportThem()
        {
            var description = Harness.Describe();
            // With the list emptied the unit offers no encoder commands, so the job reports
            // NotSupported instead of Failed.
            description.EncoderCommands.Clear();
            Start(description);

            Assert.Equal(ResultStatus.NotSupported, Harness.Run<UnitDriverGeneralTestSuite>(Harness.Engine()).Result("SendEncoderCommand").Status);
        }

        /// <summary>
        /// The rows cover an IP with an out-of-range last octet, a wrong port on the unit's
        /// address, and an address where no simulated unit listens.
        /// </summary>
        [Theory]
        [InlineData("127.0.0.300", "8080", "An invalid IP address was specified")]
        [InlineData("127.0.0.1", "9999", "Connection to 127.0.0.1:9999 timed out")]
        [InlineData("127.0.0.7", "8080", "Connection to 127.0.0.7:8080 timed out")]
        public void AddUnitAndExtractCapabilitiesFailWithTheDetailsWhenNoUnitAnswers(string ipAddress, string port, string details)
        {
            Start(Harness.Describe());
            var engine = Harness.Engine();
            // The unit config is changed after the engine is built and before the run, so AddUnit
            // connects to these values and not to the started unit.
            engine.GetUnitConfig().IPAddress = ipAddress;
            engine.GetUnitConfig().HttpPort = port;

            var results = Harness.Run<ExtensionGeneralTestSuite>(engine);
            var result = results.Result("AddUnit");

            Assert.Equal(ResultStatus.Failed, result.Status);
            Assert.Contains(details, result.Log);
            // The failed AddUnit carries over: ExtractCapabilities is expected to fail as well.
            Assert.Equal(ResultStatus.Failed, results.Result("ExtractCapabilities").Status);
        }

        [Fact]
        public void MergingResolutionsSortsAndDeduplicatesPerStream()
        {
            // A fresh folder for each run keeps its XML files from clashing with those of other
            // runs.
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // Builds minimal caps XML that holds one video stream with the given resolution list.
            string Caps(string resolutions) => $"<EntityCaps><SubEntities><Type>VideoStream</Type><Guid>{Stream11}</Guid><Params Param=\"VideoInput_Stream_SupportedResolutionList\" Value=\"{resolutions}\" /></SubEntities></EntityCaps>";
            File.WriteAllText(Path.Combine(folder, "a.xml"), Caps("800x600,1920x1080"));
            File.WriteAllText(Path.Combine(folder, "b.xml"), Caps("1920x1080,1280x720"));
            var helper = new CapsExtractionTestsHelpers();

            // Both files list 1920x1080, so the merge keeps it once and adds 800x600 and 1280x720;
            // sorted as strings this gives 1280x720,1920x1080,800x600.
            Assert.True(helper.AddResolutionsFromFiles(new[] { Path.Combine(folder, "a.xml"), Path.Combine(folder, "b.xml") }));
            string merged = File.ReadAllText(helper.GetMergedExtractedCaps());

            // The merged caps are written back into the last file given, b.xml.
            Assert.EndsWith("b.xml", helper.GetMergedExtractedCaps());
            Assert.Contains("Value=\"1280x720,1920x1080,800x600\"", merged);
            // A stream without the resolution list cannot be merged.
            File.WriteAllText(Path.Combine(folder, "c.xml"), "<EntityCaps><SubEntities><Type>VideoStream</Type><Guid>x</Guid></SubEntities></EntityCaps>");
            // A new helper is used so the earlier merge has no effect on this call.
            Assert.False(new CapsExtractionTestsHelpers().AddResolutionsFromFiles(new[] { Path.Combine(folder, "c.xml") }));
        }

        /// <summary>
        /// By default Commands is null, so GetEncoderCommandsAsync completes with null. When Throws
        /// is set, the expression-bodied send throws at the call itself rather than returning a
        /// faulted task.
        /// </summary>
        private class Extension : IExtension
        {
            public IEnumerable<EncoderCommand> Commands;
            public bool Throws;

            public Task<IEnumerable<EncoderCommand>> GetEncoderCommandsAsync(Guid encoder) => Task.FromResult(Commands);

            public Task<bool> SendEncoderCommandAsync(Guid entityGuid, EncoderCommand command)
                => Throws ? throw new OperationActionFailedException("refused") : Task.FromResult(true);
        }

        [Fact]
        public async Task EncoderCommandStatusFollowsTheCommandsAndTheirReplies()
        {
            var one = new[] { new EncoderCommand { Name = "Wiper" } };
            // The four cases map the command list and its replies to a status: null gives Failed,
            // empty gives NotSupported, a send that throws gives Failed, and one accepted command
            // gives Success. The stub ignores the guid it is passed.
            Assert.Equal(ResultStatus.Failed, (await new EncoderCommandTester(new Extension()).SendEncoderCommandsAsync(Guid.Empty)).Status);
            Assert.Equal(ResultStatus.NotSupported, (await new EncoderCommandTester(new Extension { Commands = new EncoderCommand[0] }).SendEncoderCommandsAsync(Guid.Empty)).Status);
            Assert.Equal(ResultStatus.Failed, (await new EncoderCommandTester(new Extension { Commands = one, Throws = true }).SendEncoderCommandsAsync(Guid.Empty)).Status);
            Assert.Equal(ResultStatus.Success, (await new EncoderCommandTester(new Extension { Commands = one }).SendEncoderCommandsAsync(Guid.Empty)).Status);
        }
    }
}
