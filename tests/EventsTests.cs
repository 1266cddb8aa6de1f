using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Genetec.Archiver.Common.Enums;
using ExtensionTests.Event;
using ExtensionTests.MotionDetection;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.Enums;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.XmlInterface;
using Genetec.Simulation;
using Genetec.UnitCertificationTool.CertificationTestEngine;
using Genetec.UnitCertificationTool.Utils;
using Xunit;

namespace ExtensionTests.Tests
{
    public class EventsTests : UnitTestBase, IDisposable
    {
        /// <summary>
        /// Dispose removes only the handler held here, so each test calls OnBox at most once.
        /// </summary>
        private Action<string, string> m_person;

        /// <summary>Plays the person: acts when a message box is shown.</summary>
        private void OnBox(Action<string, string> act)
        {
            m_person = act;
            ClosableMessagebox.Shown += m_person;
        }

        /// <summary>
        /// Because this class lists IDisposable again, the interface maps to this method and not to
        /// the hidden base one. Shown is static, so a handler left subscribed would answer boxes in
        /// later tests.
        /// </summary>
        public new void Dispose()
        {
            // The handler is removed before the units stop. When OnBox was never called, removing
            // null changes nothing.
            ClosableMessagebox.Shown -= m_person;
            base.Dispose();
        }

        private static UnitDescription Describe(Action<UnitDescription> change)
        {
            var description = Harness.Describe();
            change(description);
            return description;
        }

        private static EntityCaps Encoder(UnitDescription d, int number) => d.EntityCaps.GetSubEntityCaps(EntityType.VideoEncoder, number);

        private static EntityCaps Stream11(UnitDescription d) => Encoder(d, 1).GetSubEntityCaps(EntityType.VideoStream, 1);

        [Fact]
        public void MotionDetectionSuiteRunsEveryJob()
        {
            var unit = Start(Harness.Describe());
            // Each box the suite shows is answered by raising the scene motion to 60.
            OnBox((title, message) => unit.SceneMotionLevel = 60);
            // The 2000 ms tester timeout keeps each event wait short.
            var results = Harness.Run<MotionDetectionTestSuite>(Harness.Engine("General.EventTesterTimeout", "2000"));

            Assert.All(results, r => Assert.Equal(ResultStatus.Success, r.Status));
            Assert.Contains("All motions zones (4) have been disabled.", results.Result("Disable Hardware Motion Detection").Log);
            Assert.Contains("1 Motion zone(s) enabled.", results.Result("Enable Hardware Motion Detection").Log);
            Assert.Contains("4 Motion zone(s) enabled.", results.Result("Set all motion zones").Log);
            Assert.Matches("Motion detection data packets received : [1-9]", results.Result("Motion data streaming").Log);
            // The person may act after the first packet: the average is over every packet.
            Assert.Matches("Average motion on Zone 1 : [1-9][0-9]?%", results.Result("Motion detection").Log);
        }

        [Fact]
        public void SceneWithoutMotionGivesWarning()
        {
            // Without ROI support, "Set all motion zones" is NotSupported. No box handler is set,
            // so nobody moves in the scene and the motion test only warns.
            Start(Describe(d => Stream11(d).Params.Set(ParameterType.VideoInput_IsHardwareMotionDetectionRoiSupported, false)));
            var results = Harness.Run<MotionDetectionTestSuite>(Harness.Engine("General.EventTesterTimeout", "2000"));

            Assert.Equal(ResultStatus.Warning, results.Result("Motion detection").Status);
            Assert.Contains("WARNING: No motion detected", results.Result("Motion detection").Log);
            Assert.Equal(ResultStatus.NotSupported, results.Result("Set all motion zones").Status);
        }

        [Fact]
        public void UnitWithoutHardwareMotionDetectionIsNotSupported()
        {
            // The PTZ supports the basic interface so that the suite's setup can drive it.
            var ptz = new EntityCaps { Type = EntityType.Ptz, Guid = Guid.NewGuid(), Params = { new Parameter(ParameterType.PtzSupportsBasicInterface, true), new Parameter(ParameterType.PTZPanGotoMax, 180) } };
            var unit = Start(Describe(d =>
            {
                Stream11(d).Params.RemoveAll(p => p.Param == ParameterType.VideoInput_IsHardwareMotionDetectionSupported);
                d.EntityCaps.SubEntities.Add(ptz);
            }));
            // Moving the pan to 40 first is what lets the check below prove that the setup moved
            // it.
            unit.GetPtzMotor(ptz.Guid).GotoAbsolute(40, 0);
            // The 100 ms PTZ timeout keeps the setup from waiting long on the motor.
            var results = Harness.Run<MotionDetectionTestSuite>(Harness.Engine("Ptz.ExecutePTZTimeout", "100"));

            Assert.All(results, r => Assert.Equal(ResultStatus.NotSupported, r.Status));
            Assert.Equal(0, unit.GetPtzMotor(ptz.Guid).Pan); // the setup sent the PTZ home
        }

        /// <summary>
        /// One request in the trace: a Set or Disable line, with its transaction id and seq both
        /// equal to sequence. The success reply is added only when replied.
        /// </summary>
        private static string Zone(int sequence, bool enabled, bool replied = true) =>
            $"Debug5:\t{(enabled ? "Set" : "Disable")} Motion Zone {sequence}\nDebug5:\tSend Set Config Request (transaction id : {sequence})\n" +
            $"Info:\tSending TCP message [class X] (seq: {sequence})\n" + (replied ? $"Info:\tReceived Success message (seq:{sequence})\n" : "");

        [Theory]
        [InlineData(3, 4, 0, "set/disable motion zones requests count (3) is not a multiple of the number of motion zones (4)")]
        [InlineData(8, 4, 4, "Only 2/4 motions zones have been enabled")]
        [InlineData(8, 4, 2, null)]
        public void ZoneRequestsAreCountedPerBatchOfZones(int lines, int zones, int expectedEnabled, string error)
        {
            // The first batch enables every zone; only the last batch (two zones enabled) counts.
            string trace = string.Concat(Enumerable.Range(1, lines).Select(i => Zone(i, i <= zones + 2)));
            bool valid = new MotionDetectionTelnetTraceAnalyzer(trace).ValidateAddMotionZones(zones, expectedEnabled, out string message);

            Assert.Equal(error == null, valid);
            Assert.Contains(error ?? "", message);
        }

        [Fact]
        public void UnrepliedZoneRequestFails()
        {
            // The second request has no reply line, so only 1 of 2 requests succeeded.
            string trace = Zone(1, true) + Zone(2, false, replied: false);
            Assert.False(new MotionDetectionTelnetTraceAnalyzer(trace).ValidateAddMotionZones(2, 0, out string message));
            Assert.Equal("Only 1/2 motion detection requests to the extension have succeeded", message);
        }

        [Fact]
        public void MotionDataIsAveragedPerZone()
        {
            string Data(int zone, int level) => $"Debug5:\tX::OnMotionData, nOmnicastMotionZone({zone}), MotionLevel ({level})\n";
            // The line without OnMotionData is not counted, which leaves 3 data packets.
            var analyzer = new MotionDetectionTelnetTraceAnalyzer(Data(1, 10) + Data(2, 0) + "other line\n" + Data(1, 31));

            Assert.Equal(3, analyzer.CountMotionDetectionData());
            Assert.Equal(new[] { 1, 2 }, analyzer.GetAverageMotionDetectionData().Keys.OrderBy(k => k));
            // Zone 1 gets (10 + 31) / 2 = 20.5, which is expected as 20.
            Assert.Equal(20, analyzer.GetAverageMotionDetectionData()[1]);
            Assert.Equal(0, analyzer.GetAverageMotionDetectionData()[2]);
        }

        /// <summary>The person answers each box: a people counting event of the given update type, or an alarm.</summary>
        private void AnswerPeopleCounting(SimulatedUnit unit, Func<string, string> updateTypeFor, bool raiseAlarm)
        {
            OnBox((title, message) =>
            {
                // Group 1 holds the update type and matches only for an event request. For an
                // alarm request it is unmatched. Group 2 is the encoder number in both forms.
                var match = Regex.Match(message, @"(?:'(\w+)' people counting event|people counting event alarm) for encoder (\d+)");
                // A message matching neither form leaves group 2 empty, and int.Parse then throws
                // inside the handler.
                Guid encoder = unit.Caps.GetSubEntityCaps(EntityType.VideoEncoder, int.Parse(match.Groups[2].Value)).Guid;
                if (match.Groups[1].Success)
                    unit.CountPeople(encoder, updateTypeFor(match.Groups[1].Value));
                else if (raiseAlarm)
                    unit.RaisePeopleCountAlarm(encoder);
                else
                    ClosableMessagebox.Kill(); // Skip
            });
        }

        [Theory]
        [InlineData(false, true, ResultStatus.Success, "All people counting tests have passed for encoder 1.")]
        [InlineData(true, false, ResultStatus.Failed, "Expected 'punctual' people counting event, received 'summary' people counting event on encoder 1.")]
        [InlineData(false, false, ResultStatus.Success, "Some but not all people counting tests have passed for encoder 1.")]
        public void PeopleCountingTestsEachEncoder(bool wrongUpdateType, bool raiseAlarm, ResultStatus status, string log)
        {
            var unit = Start(Describe(d => Encoder(d, 1).Params.Set(ParameterType.PeopleCountingSupported, true)));
            // With wrongUpdateType, punctual and summary are swapped. Any other asked type is sent
            // unchanged.
            AnswerPeopleCounting(unit, asked => !wrongUpdateType ? asked : asked == "punctual" ? "summary" : "punctual", raiseAlarm);
            // Only encoder 1 has people counting set, which is why the log reports encoder 2 as
            // not supported.
            var result = Harness.Run<EventWithUserTestSuite>(Harness.Engine("General.EventTesterTimeout", "3000")).Single();

            Assert.Equal(status, result.Status);
            Assert.Contains(log, result.Log);
            Assert.Contains("NOT SUPPORTED: Encoder 2 does not support people counting events.", result.Log);
        }

        [Fact]
        public async Task ClearedObserverWaitsForTheNextEvent()
        {
            var unitGuid = Guid.NewGuid();
            var observer = new ExtensionEventObserver(new List<ExtensionEvent> { new ExtensionEvent(OmnicastEvent.CameraTimeInSync, unitGuid) });
            observer.OnEventReceived(new ExtensionEvent(OmnicastEvent.CameraTimeInSync, unitGuid));
            // The event received before the clear is dropped, so the wait below must not return
            // it.
            observer.ClearQueue();

            // The wait starts before the next event arrives. 5000 ms bounds it if nothing comes.
            var wait = observer.WaitForAnySubscribedEvent(CancellationToken.None, 5000);
            var next = new ExtensionEvent(OmnicastEvent.CameraTimeInSync, unitGuid);
            observer.OnEventReceived(next);
            // Same, not Equal: this proves the wait returned the event sent after the clear.
            Assert.Same(next, await wait);
        }

        [Fact]
        public void UnitWithoutPeopleCountingIsNotSupported()
        {
            Start(Harness.Describe());
            Assert.Equal(ResultStatus.NotSupported, Harness.Run<EventWithUserTestSuite>(Harness.Engine()).Single().Status);
        }

        [Theory]
        [InlineData("true", ResultStatus.Success, "Camera time in sync received")]
        [InlineData("false", ResultStatus.NotSupported, "Unit doesn't support ntp server configuration")]
        [InlineData(null, ResultStatus.Failed, "Unit doesn't support CurrentUtcDateTime")]
        public void NtpTimeDriftOfUnitInSync(string currentUtcDateTime, ResultStatus status, string log)
        {
            Start(Describe(d =>
            {
                // The parameter is removed first, so the null row leaves the unit with no
                // CurrentUTCDateTime at all.
                d.EntityCaps.Params.RemoveAll(p => p.Param == ParameterType.CurrentUTCDateTime);
                if (currentUtcDateTime != null)
                    d.EntityCaps.Params.Set(ParameterType.CurrentUTCDateTime, currentUtcDateTime);
            }));
            var result = Harness.Run<EventWithoutUserTestSuite>(Harness.Engine()).Single();

            Assert.Equal(status, result.Status);
            Assert.Contains(log, result.Log);
        }

        [Fact]
        public void DriftingUnitPassesAfterItsResync()
        {
            // The unit's clock starts 30 s off. The suite should see it out of sync, then in sync,
            // and leave it within 1 s of the host clock.
            var unit = Start(Describe(d => d.ClockOffsetSeconds = 30));
            var result = Harness.Run<EventWithoutUserTestSuite>(Harness.Engine()).Single();

            Assert.Equal(ResultStatus.Success, result.Status);
            Assert.Contains("SUCCESS: Camera time out of sync received", result.Log);
            Assert.Contains("SUCCESS: Camera time in sync received", result.Log);
            Assert.InRange((unit.UtcNow - DateTime.UtcNow).TotalSeconds, -1, 1);
        }
    }
}
