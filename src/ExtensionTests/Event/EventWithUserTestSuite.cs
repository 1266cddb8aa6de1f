/*
 * Runs an operator-driven people-counting test on each video encoder of the unit. For each encoder
 * whose caps report support, PeopleCountingEventTest calls PeopleCountTestCore three times:
 * punctual count, summary count and count alarm. Each call subscribes an observer to the extension
 * event sink, shows a Skip-able prompt and waits for the matching event. It then unsubscribes. The
 * three outcomes are folded into one result per encoder, and the per-encoder results go into a
 * composite. A telnet trace recorded across the whole loop is logged at the end.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ExtensionWrapper;
using Genetec.Archiver.Common.Enums;
using Genetec.UnitCertificationTool.CertificationTestEngine;
using Genetec.UnitCertificationTool.Utils;
using Genetec.UnitCertificationTool.Utils.Configurable;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.XmlInterface;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.Enums;

namespace ExtensionTests.Event
{
    /// <summary>
    /// RequiresHumanInteraction marks the suite as one that needs an operator, because its test
    /// prompts a person to trigger events on the unit.
    /// </summary>
    [TestSuiteDescription(
        Name = "Extension Event With User Interaction Test Suite",
        Path = "Event",
        Order = 2,
        RequiresHumanInteraction = true)]
    public class EventWithUserTestSuite : ExtensionTestSuite
    {
        /// <summary>
        /// Key of the event attribute whose value PeopleCountTestCore compares with the requested
        /// update type; the next two constants are the values it expects.
        /// </summary>
        protected const string UPDATE_ATTRIBUTE = "UPDATE";
        protected const string UPDATE_TYPE_SUMMARY = "summary";
        protected const string UPDATE_TYPE_PUNCTUAL = "punctual";
        protected const string PEOPLE_COUNTING_NOT_SUPPORTED_MESSAGE = "People counting not supported.";

        protected const string TEST_DESCRIPTION_PEOPLE_COUNTING_EVENT = "Determines and validates if the unit supports people counting events. " +
            "The unit must support at least one of the following: PeopleCount with summary or punctual update type or PeopleCountAlarm.";

        public EventWithUserTestSuite(TestEngine engine) : base(engine)
        {
        }

        /// <summary>
        /// Members supply the Order of each TestDescription through an int cast.
        /// </summary>
        protected enum TestOrder
        {
            PeopleCounting
        }

        [TestDescription(
            Name = "PeopleCounting",
            Description = TEST_DESCRIPTION_PEOPLE_COUNTING_EVENT,
            Order = (int)TestOrder.PeopleCounting)]
        public virtual async Task<AbsTestResult> PeopleCountingEventTest(CancellationToken cancellationToken)
        {
            var compositeTestResult = BuildCompositeTestResult();
            // One caps entry per video encoder; the loop index plus one is the encoder number
            // shown to the operator.
            var encoders = m_unitCaps.GetSubEntityCapsList(EntityType.VideoEncoder);

            // Tracing is configured with this test's order and started before any encoder is
            // exercised, so the trace read after the loop covers every encoder.
            SetTelnetTraces(GetTestDescription().Order, cancellationToken);
            await m_telnetTraceRecorder.Start();

            for (int i = 0; i < encoders.Count; i++)
            {
                bool peopleCountingSupported = false;
                // If the parameter is absent, TryGetValue leaves the flag false, so the encoder is
                // reported NotSupported and skipped.
                encoders[i].Params.TryGetValue(ParameterType.PeopleCountingSupported, out peopleCountingSupported);
                if (!peopleCountingSupported)
                {
                    LogNotSupported($"Encoder {i + 1} does not support people counting events.");
                    compositeTestResult.AddIntermediateResult(ResultStatus.NotSupported);
                    continue;
                }

                // Punctual and summary are prompted separately, one after the other, each with its
                // own timeout, so a supporting encoder can cost the operator three prompts.
                var punctualTestResult = await PeopleCountTestCore(cancellationToken, OmnicastEvent.PeopleCounting, encoders[i], i + 1, UPDATE_TYPE_PUNCTUAL);
                var summaryTestResult = await PeopleCountTestCore(cancellationToken, OmnicastEvent.PeopleCounting, encoders[i], i + 1, UPDATE_TYPE_SUMMARY);

                bool partialPeopleCountingSupported = false;
                // Passing either update type is enough for the counting part.
                if (punctualTestResult.Status == ResultStatus.Success || summaryTestResult.Status == ResultStatus.Success)
                    partialPeopleCountingSupported = true;

                // The alarm outcome is wrapped in a composite that needs at least one success, and
                // its Status is what the branches below test.
                var peopleCountAlarmTestResult = BuildCompositeTestResultWithAtLeastOneSuccess();
                peopleCountAlarmTestResult.AddIntermediateResult(
                    await PeopleCountTestCore(cancellationToken, OmnicastEvent.PeopleCountAlarm, encoders[i], i + 1));

                // Counting success wins over the alarm. For example, punctual Failed, summary
                // Failed and alarm Success adds Success; all three Failed adds Failed.
                compositeTestResult.AddIntermediateResult(partialPeopleCountingSupported ? ResultStatus.Success : peopleCountAlarmTestResult.Status);
                // Logging only distinguishes Success and Failed alarm statuses; any other alarm
                // status combined with failed counting logs nothing.
                if (peopleCountAlarmTestResult.Status == ResultStatus.Failed && !partialPeopleCountingSupported)
                {
                    LogFailure($"None of the people counting tests have passed for encoder {i + 1}.");
                }
                else if (peopleCountAlarmTestResult.Status == ResultStatus.Success && !partialPeopleCountingSupported
                    || peopleCountAlarmTestResult.Status == ResultStatus.Failed && partialPeopleCountingSupported)
                {
                    LogWarning($"Some but not all people counting tests have passed for encoder {i + 1}. Make sure this is expected behavior.");
                }
                else if (peopleCountAlarmTestResult.Status == ResultStatus.Success && partialPeopleCountingSupported)
                {
                    LogSuccess($"All people counting tests have passed for encoder {i + 1}.");
                }
            }

            // The full trace is read and logged before the recorder is stopped.
            string telnetTrace = await m_telnetTraceRecorder.GetFullTrace();
            LogTelnetTrace(telnetTrace);
            if (m_telnetTraceRecorder != null)
                await m_telnetTraceRecorder.Stop();

            return compositeTestResult;
        }

        /// <summary>
        /// Runs one prompted event check and returns Success, Failed or NotSupported; updateType is
        /// only meaningful for PeopleCounting and stays null for the alarm.
        /// </summary>
        private async Task<AbsTestResult> PeopleCountTestCore(CancellationToken cancellationToken, OmnicastEvent eventType, EntityCaps encoder, int encoderNumber, string updateType = null)
        {
            string message = "";
            // Starts as Failed, so any path that does not set a status reports failure.
            TestResult testResult = BuildTestResult(ResultStatus.Failed);
            // Support is checked again through the helper, separately from the caller's check.
            bool peopleCountingSupported = ExtensionTestHelpers.GetEntityParamSupported(encoder, ParameterType.PeopleCountingSupported);
            if (!peopleCountingSupported)
            {
                return testResult.SetStatus(ResultStatus.NotSupported);
            }

            var eventList = new List<ExtensionEvent>()
            {
                new ExtensionEvent(eventType, encoder.Guid),
            };

            var eventObserver = new ExtensionEventObserver(eventList);

            try
            {
                // The timeout is in milliseconds and is read on each call; the prompt shows
                // timeout / 1000, so 30000 displays as 30 seconds.
                int timeout = m_engine.Config.GetInt("General.EventTesterTimeout");

                // Subscribing before the prompt is shown ensures an event raised while the
                // operator acts is queued; the outer finally unsubscribes even on exception.
                m_extension.ExtensionEventSink.Subscribe(eventObserver);

                // For PeopleCounting with an update type other than punctual or summary, the
                // message stays empty.
                if (eventType == OmnicastEvent.PeopleCountAlarm)
                    message = $"Please create a people counting event alarm for encoder {encoderNumber}. This window will close automatically after {timeout / 1000} seconds.";
                else if (eventType == OmnicastEvent.PeopleCounting)
                {
                    if (updateType == UPDATE_TYPE_PUNCTUAL || updateType == UPDATE_TYPE_SUMMARY)
                        message = $"Please create a '{updateType}' people counting event for encoder {encoderNumber}. This window will close automatically after {timeout / 1000} seconds.";
                }

                ClosableMessagebox.Show("User Action requested", message, "Skip");

                // The wait ends on cancellation, on the box being killed (for example through
                // Skip), on timeout, or when a subscribed event arrives.
                WaitHandle[] waitHandles = { cancellationToken.WaitHandle, ClosableMessagebox.Killed };
                ExtensionEvent evnt = null;
                try
                {
                    evnt = await eventObserver.WaitForAnySubscribedEvent(waitHandles, timeout);
                }
                catch (OperationCanceledException)
                {
                    LogWarning("The operation timed out or was cancelled by the user.");
                }
                finally
                {
                    // Closing the box in finally removes the prompt whether the wait returned an
                    // event, timed out or was cancelled.
                    ClosableMessagebox.Kill();
                }

                if (evnt == null)
                {
                    LogWarning($"No event, or wrong type of event was received for encoder {encoderNumber}.");
                    testResult.SetStatus(ResultStatus.Failed);
                }
                else
                {
                    string eventUpdateType;
                    // A missing UPDATE attribute leaves null. The mismatch check applies only to
                    // PeopleCounting, so a requested "summary" answered by "punctual" fails, while
                    // alarm events skip it.
                    evnt.Attributes.TryGetValue(UPDATE_ATTRIBUTE, out eventUpdateType);
                    if (evnt.Type == OmnicastEvent.PeopleCounting && eventUpdateType != updateType)
                    {
                        LogWarning($"Expected '{updateType}' people counting event, received '{eventUpdateType}' people counting event on encoder {encoderNumber}.");
                        testResult.SetStatus(ResultStatus.Failed);
                    }
                    else
                    {
                        LogSuccess("Received people counting event successfully.");
                        testResult.SetStatus(ResultStatus.Success);
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception from the config read, subscription or prompt becomes a Failed
                // result instead of propagating.
                LogInternalFailure($"Exception raised during the test: {e}");
                testResult.SetStatus(ResultStatus.Failed);
            }
            finally
            {
                m_extension.ExtensionEventSink.Unsubscribe(eventObserver);
            }

            return testResult;
        }
    }
}
