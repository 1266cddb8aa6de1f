/*
 * Tests the PTZ suite. PtzRun runs it once over a default simulated unit, and PtzJobTests shares
 * that run through an xUnit class fixture; each test reads one job's log after checking that the
 * job succeeded and reached the second motor. PtzRuleTests starts an edited unit per test, either
 * removing motor capabilities or adding an extension misread that claims a capability the unit
 * lacks. It also calls two private suite methods through reflection to check how move results
 * combine and how the middle degree is computed. Every run uses a 50 ms PTZ execute timeout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using ExtensionTests.Ptz;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.Enums;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.XmlInterface;
using Genetec.Simulation;
using Genetec.UnitCertificationTool.CertificationTestEngine;
using Xunit;

namespace ExtensionTests.Tests
{
    /// <summary>One run of the PTZ suite over the default unit and its two PTZ motors.</summary>
    public class PtzRun : IDisposable
    {
        /// <summary>
        /// A field initializer runs before the constructor body, so the unit exists before the
        /// suite runs in the constructor.
        /// </summary>
        private readonly SimulatedUnit m_unit = new SimulatedUnit(Harness.Describe());

        public PtzRun()
        {
            Results = Harness.Run<PtzTestSuite>(Harness.Engine("Ptz.ExecutePTZTimeout", "50"));
        }

        public List<AbsTestResult> Results { get; }

        /// <summary>
        /// Each job test goes through this check, so every one also confirms that the job succeeded
        /// and reached the second motor.
        /// </summary>
        public string Log(string test)
        {
            Assert.Equal(ResultStatus.Success, Results.Result(test).Status);
            Assert.Contains("Testing PTZ motor: PTZ 2", Results.Result(test).Log);
            return Results.Result(test).Log;
        }

        public void Dispose() => m_unit.Dispose();
    }

    /// <summary>
    /// xUnit builds one PtzRun for all tests in this class, so the suite runs once and the tests
    /// only read its logs, in any order.
    /// </summary>
    public class PtzJobTests : IClassFixture<PtzRun>
    {
        private readonly PtzRun m_run;

        public PtzJobTests(PtzRun run)
        {
            m_run = run;
        }

        [Fact]
        public void Zoom()
        {
            string log = m_run.Log("Zoom");
            // The zoom must change from 1 to some fractional value; the log must not say no change
            // was seen.
            Assert.Matches(@"Before: 1, After: 1\.\d+", log);
            Assert.DoesNotContain("No change detected", log);
        }

        [Fact]
        public void GotoRelativePan()
        {
            string log = m_run.Log("GotoRelativePan");
            // The pan range runs from -180 to 90; the first move goes from pan 0 to the minimum.
            Assert.Contains("Testing minimum pan: -180... Success", log);
            Assert.Contains("Before: pan 0, tilt 0", log);
            Assert.Contains("After: pan -180, tilt 0", log);
            Assert.Contains("Testing maximum pan: 90... Success", log);
            Assert.DoesNotContain("No PTZ movement detected", log);
        }

        [Fact]
        public void GotoRelativeTilt()
        {
            string log = m_run.Log("GotoRelativeTilt");
            Assert.Matches(@"Before: pan 0, tilt 0, zoom [\d.]+x; After: pan 0, tilt -90", log);
            Assert.Contains("Testing maximum tilt: 45... Success", log);
            Assert.DoesNotContain("No PTZ movement detected", log);
        }

        [Fact]
        public void GotoAbsolutePan()
        {
            string log = m_run.Log("GotoAbsolutePan");
            Assert.Contains("After: pan 180, tilt 0", log);
            Assert.Matches(@"Before: pan 0, tilt 0, zoom [\d.]+x; After: pan -90, tilt 0", log);
            Assert.DoesNotContain("No PTZ movement detected", log);
        }

        [Fact]
        public void GotoAbsoluteTilt()
        {
            string log = m_run.Log("GotoAbsoluteTilt");
            // Absolute tilt starts from pan -180; the motor is first moved to pan 20 and tilt -90,
            // and then to tilt 45.
            Assert.Matches(@"Before: pan -180, tilt 0, zoom [\d.]+x; After: pan 20, tilt -90", log);
            Assert.Contains("After: pan 20, tilt 45", log);
            Assert.DoesNotContain("No PTZ movement detected", log);
        }

        [Fact]
        public void Preset()
        {
            string log = m_run.Log("Preset");
            Assert.Contains("Preset #1... Success", log);
            Assert.Contains("Preset #16... Success", log);
            // The goto of preset 16 is logged with the motor's guid and the pan it reached.
            Assert.Contains("PresetGoto(PresetId=16) on 00000000-0000-0000-0000-000000006002: pan ", log);
            Assert.DoesNotContain("not the same", log);
        }
    }

    public class PtzRuleTests : UnitTestBase
    {
        /// <summary>
        /// The unit is started before the engine is built; interruptAtFirstError is applied to the
        /// engine before the run.
        /// </summary>
        private List<AbsTestResult> Run(UnitDescription description, bool interruptAtFirstError = false)
        {
            Start(description);
            var engine = Harness.Engine("Ptz.ExecutePTZTimeout", "50");
            engine.InterruptAtFirstError = interruptAtFirstError;
            return Harness.Run<PtzTestSuite>(engine);
        }

        /// <summary>
        /// number is one-based: 1 is the first PTZ sub-entity in the description.
        /// </summary>
        private static EntityCaps Motor(UnitDescription description, int number) => description.EntityCaps.GetSubEntityCapsList(EntityType.Ptz)[number - 1];

        /// <summary>The unit lacks the capability, but the extension reads it as supported.</summary>
        private static UnitDescription Misread(ParameterType capability)
        {
            var description = Harness.Describe();
            Motor(description, 1).Params.RemoveAll(p => p.Param == capability);
            // The misread targets motor 1 by its guid and claims the removed capability with the
            // value true.
            description.ExtensionMisreads.Add(new EntityParameter { Guid = Motor(description, 1).Guid, Param = capability, Value = "true" });
            return description;
        }

        [Fact]
        public void MotorLackingCommandIsNotSupported()
        {
            var description = Harness.Describe();
            // Only motor 2 loses these capabilities; GotoRelativePan is still expected to be
            // NotSupported, so one motor without the command sets the job's status.
            Motor(description, 2).Params.RemoveAll(p => p.Param == ParameterType.PtzHardwareGotoRelativePositionSupport || p.Param == ParameterType.PtzHardwareZoomSupport
                || p.Param == ParameterType.PtzHardwareMoveSupport);
            var results = Run(description);

            Assert.Equal(ResultStatus.NotSupported, results.Result("GotoRelativePan").Status);
            Assert.Contains("NOT SUPPORTED: Command is not supported.", results.Result("GotoRelativePan").Log);
            Assert.Equal(ResultStatus.NotSupported, results.Result("Zoom").Status);
            Assert.Equal(ResultStatus.Success, results.Result("GotoAbsolutePan").Status);
            // Presets are stored after a pan-tilt move, which the stop command alone does not make.
            Assert.Equal(ResultStatus.NotSupported, results.Result("Preset").Status);
        }

        [Theory]
        [InlineData(ResultStatus.Success, ResultStatus.Failed, ResultStatus.Success, ResultStatus.Failed)]
        [InlineData(ResultStatus.Success, ResultStatus.NotSupported, ResultStatus.NotSupported, ResultStatus.NotSupported)]
        [InlineData(ResultStatus.Success, ResultStatus.Success, ResultStatus.NotSupported, ResultStatus.Warning)]
        [InlineData(ResultStatus.Failed, ResultStatus.Success, ResultStatus.Success, ResultStatus.Failed)]
        public void UpdateResultStatusTakesTheMoveResults(ResultStatus initial, ResultStatus first, ResultStatus second, ResultStatus expected)
        {
            var result = new TestResult { Status = initial };
            // The method is private and static, so it is found by binding flags and invoked with a
            // null target.
            typeof(PtzTestSuite).GetMethod("UpdateResultStatus", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { new List<ResultStatus> { first, second }, result });
            Assert.Equal(expected, result.Status);
        }

        [Theory]
        [InlineData(-90, 90, 0)]
        [InlineData(180, -180, 0)]
        [InlineData(-45, 90, 22)]
        [InlineData(10, -91, -40)]
        public void GetCorrectedPtzDegreeIsTheMiddleFromTheFirstBound(int rangeMin, int rangeMax, int expected)
        {
            var suite = new PtzTestSuite(Harness.Engine());
            var middle = typeof(PtzTestSuite).GetMethod("GetCorrectedPtzDegree", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(suite, new object[] { rangeMin, rangeMax, 2 });
            Assert.Equal(expected, middle);
        }

        [Fact]
        public void PresetPositionCheckReportsAMotorLeftAway()
        {
            var description = Harness.Describe();
            // Without goto-preset on motor 2 the motor stays where it is, so the position check
            // reports a mismatch for presets 1 and 16, and the job reports NotSupported.
            Motor(description, 2).Params.RemoveAll(p => p.Param == ParameterType.ActionGoPresetPosition);
            var preset = Run(description).Result("Preset");

            Assert.Equal(ResultStatus.NotSupported, preset.Status);
            Assert.Contains("The current position is not the same than preset #1", preset.Log);
            Assert.Contains("The current position is not the same than preset #16", preset.Log);
        }

        [Fact]
        public void MotorClaimingCoordinatesWithoutAnyFails()
        {
            var results = Run(Misread(ParameterType.GetPtzCoordinates));

            Assert.Equal(ResultStatus.Failed, results.Result("GotoRelativePan").Status);
            // The coordinate failure is logged three times, and the job still goes on to motor 2
            // because interruptAtFirstError is off.
            Assert.Equal(3, Regex.Matches(results.Result("GotoRelativePan").Log, "FAILURE: Could not retrieve PTZ coordinates.").Count);
            Assert.Contains("Testing PTZ motor: PTZ 2", results.Result("GotoRelativePan").Log);
            Assert.Equal(ResultStatus.Failed, results.Result("GotoAbsoluteTilt").Status);
        }

        [Fact]
        public void InterruptAtFirstErrorStopsAtTheFirstFailedMove()
        {
            // With interruptAtFirstError on, the job stops after the minimum tilt move and never
            // reaches the middle tilt or motor 2.
            var log = Run(Misread(ParameterType.GetPtzCoordinates), interruptAtFirstError: true).Result("GotoRelativeTilt").Log;

            Assert.Contains("Testing minimum tilt: -90... Success", log);
            Assert.DoesNotContain("Testing middle tilt", log);
            Assert.DoesNotContain("PTZ 2", log);
        }

        [Fact]
        public void UnitWithoutPtzIsNotSupported()
        {
            var description = Harness.Describe();
            description.EntityCaps.SubEntities.RemoveAll(e => e.Type == EntityType.Ptz);
            var results = Run(description);

            // The suite has six PTZ jobs, and without PTZ sub-entities each one reports
            // NotSupported with the same Details text.
            Assert.Equal(6, results.Count);
            Assert.All(results, r => Assert.Equal(ResultStatus.NotSupported, r.Status));
            Assert.All(results, r => Assert.Equal("No PTZ capabilities.", r.Details));
        }

        [Fact]
        public void ErrorInTraceFailsTheTest()
        {
            // The unit refuses GotoAbsolute on motor 1, and the error line in the trace fails
            // GotoAbsolutePan while the relative job is unaffected.
            var results = Run(Misread(ParameterType.PtzHardwareGotoAbsolutePositionSupport));

            Assert.Equal(ResultStatus.Failed, results.Result("GotoAbsolutePan").Status);
            Assert.Contains("[Error] TPtz: GotoAbsolute on 00000000-0000-0000-0000-000000006001 refused by the unit", results.Result("GotoAbsolutePan").Log);
            Assert.Equal(ResultStatus.Success, results.Result("GotoRelativePan").Status);
        }
    }
}
