/*
 * Checks that the unit reports NTP time drift and then resynchronises. Setup pushes the configured
 * NTP server, port and a one-minute poll interval to the unit. NtpTimeDriftEventTest deletes and
 * re-adds the unit while observing its sync events. If the first event is out-of-sync with a DRIFT
 * attribute, WaitForTimeSync clears the observer queue, listens for a fixed window of two poll
 * intervals, and passes only if an in-sync event arrived.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ExtensionWrapper;
using Genetec.UnitCertificationTool.CertificationTestEngine;
using Genetec.UnitCertificationTool.Utils;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.Enums;
using Genetec.Archiver.Common.Enums;
using Genetec.UnitCertificationTool.Utils.Configurable;

namespace ExtensionTests.Event
{
    /// <summary>
    /// Runs unattended, since no step prompts an operator.
    /// </summary>
    [TestSuiteDescription(
        Name = "Extension Event Without User Interaction Test Suite",
        Path = "Event",
        Order = 11,
        RequiresHumanInteraction = false)]
    public class EventWithoutUserTestSuite : ExtensionTestSuite
    {
        /// <summary>
        /// Sent to the unit in SetupAsync; WaitForTimeSync waits for twice this interval.
        /// </summary>
        const int NtpPollInterval = 1; // minutes

        protected const string TEST_DESCRIPTION_NTP_TIME_DRIFT_EVENT = "Determine if the unit supports CurrentUTCDateTime for NTP time drift check and validate the unit syncs its time inside the poll interval." +
            "Make sure Extension.NtpServer is configured in Global Configurable Parameters";
        
        public EventWithoutUserTestSuite(TestEngine engine) : base(engine)
        {

        }

        /// <summary>
        /// NTP settings are applied before base setup; GetStringOrThrowIfEmpty makes an unset
        /// server fail setup rather than the test.
        /// </summary>
        public override async Task SetupAsync(CancellationToken cancellationToken)
        {
            string url = GlobalConfigurableParameters.GetInstance().GetStringOrThrowIfEmpty("Extension.NtpServer");
            int port = GlobalConfigurableParameters.GetInstance().GetInt("Extension.NtpPort");
            await m_extensionWrapper.SetNtpConfigAsync(url, port, NtpPollInterval);
            await base.SetupAsync(cancellationToken);
        }

        protected enum TestOrder
        {
            NtpTimeDrift,
            Last
        }

        [TestDescription(
            Name = "NtpTimeDrift",
            Description = TEST_DESCRIPTION_NTP_TIME_DRIFT_EVENT,
            Order = (int)TestOrder.NtpTimeDrift)]
        public virtual async Task<AbsTestResult> NtpTimeDriftEventTest(CancellationToken cancellationToken)
        {
            var finalTestResult = BuildTestResult(ResultStatus.Success);

            bool supported = false;
            // An absent parameter lets the test proceed; only an explicit false yields
            // NotSupported.
            if (m_unitCaps.Params.TryGetValue(ParameterType.CurrentUTCDateTime, out supported))
            {
                if (!supported)
                {
                    LogNotSupported("Unit doesn't support ntp server configuration");
                    return finalTestResult.SetStatus(ResultStatus.NotSupported);
                }
            }

            // The observer accepts either sync event, but only for the unit itself.
            var eventList = new List<ExtensionEvent>()
            {
                new ExtensionEvent(OmnicastEvent.CameraTimeOutOfSync, m_unitGuid),
                new ExtensionEvent(OmnicastEvent.CameraTimeInSync, m_unitGuid)
            };

            ExtensionEventObserver eventObserver = new ExtensionEventObserver(eventList);

            // Step 0: Readd the unit to clear the current time sync status
            m_engine.ProgressStepName = "Readding the unit";

            ExtensionEvent evnt;
            try
            {
                // Deleting and re-adding resets the unit's sync state, and subscribing between the
                // two captures the first sync event raised by the add.
                await m_extensionWrapper.DeleteUnitAsync(m_unitGuid);
                m_extension.ExtensionEventSink.Subscribe(eventObserver);

                // A failed re-add returns Failed; the finally still unsubscribes.
                if (!await AddUnitAndGetCaps(cancellationToken, true))
                {
                    LogFailure("Unit could not be readded during test");
                    return finalTestResult.SetStatus(ResultStatus.Failed);
                }

                // Validation being done: if out of sync is received first and then after in sync
                evnt = await eventObserver.WaitForAnySubscribedEvent(cancellationToken, 500);
            }
            finally
            {
                // Between here and the resubscription in WaitForTimeSync the observer receives
                // nothing.
                m_extension.ExtensionEventSink.Unsubscribe(eventObserver);
            }

            // Step 1: Validate time is out of sync OR already in sync
            if (evnt == null)
            {
                LogInternalFailure("No 'Camera time out of sync' event received when adding the unit.");
                return finalTestResult.SetStatus(ResultStatus.Failed);
            }

            // Out-of-sync counts only with a DRIFT attribute; without it the unit is treated as
            // lacking CurrentUtcDateTime.
            if (evnt.Type == OmnicastEvent.CameraTimeOutOfSync)
            {
                if (evnt.Attributes.ContainsKey("DRIFT"))
                {
                    LogSuccess("Camera time out of sync received");
                    return await WaitForTimeSync(finalTestResult, eventObserver, cancellationToken);
                }
                else
                {
                    LogFailure("Unit doesn't support CurrentUtcDateTime");
                    return finalTestResult.SetStatus(ResultStatus.Failed);
                }
            }
            else if (evnt.Type == OmnicastEvent.CameraTimeInSync)
            {
                // Already in sync after the re-add passes at once, with no waiting period.
                LogSuccess("Camera time in sync received");
            }
            else
            {
                // Any other type fails, though the observer only lists the two sync events.
                LogInternalFailure($"Unexpected event (type:{evnt.Type})");
                return finalTestResult.SetStatus(ResultStatus.Failed);
            }

            return finalTestResult;
        }

        /// <summary>
        /// Returns the passed-in result unchanged on success, or set to Failed if no in-sync event
        /// arrived within the window.
        /// </summary>
        async Task<AbsTestResult> WaitForTimeSync(AbsTestResult testResult, ExtensionEventObserver eventObserver, CancellationToken cancellationToken)
        {
            // 1 minute × 60 × 2 = 120 seconds, so the unit gets two full poll intervals to resync.
            int delay = NtpPollInterval * 60 * 2; // 120 seconds
            m_engine.ProgressStepName = String.Format("Waiting for time sync ({0}s)", delay);

            // Clear the out of sync event to avoid detecting it as the in sync event later on
            eventObserver.ClearQueue();

            try
            {
                m_extension.ExtensionEventSink.Subscribe(eventObserver);
                // The wait is fixed, not ended by the first event; cancellation throws out of the
                // method after the finally unsubscribes.
                await Task.Delay(delay * 1000, cancellationToken);
            }
            finally
            {
                m_extension.ExtensionEventSink.Unsubscribe(eventObserver);
            }

            // Filtering is needed because the window may also queue further out-of-sync events.
            var inSyncEvent = eventObserver.EventQueue.Where(e => e.Type == OmnicastEvent.CameraTimeInSync);
            if (!inSyncEvent.Any())
            {
                LogFailure(String.Format("Unit didn't sync after {0}s. Make sure you configure the same NTP server " +
                                  "in Global Configurable Parameters that your machine", delay));

                // Failure means no in-sync event arrived during the whole window.
                return testResult.SetStatus(ResultStatus.Failed);
            }
            else
            {
                LogSuccess("Camera time in sync received");
            }

            return testResult;
        }
    }
}
