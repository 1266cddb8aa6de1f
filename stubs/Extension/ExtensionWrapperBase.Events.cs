// Stand-in for the extension: motion zones and motion data, people counting and time drift events, NTP config.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Genetec.Archiver.Common.Enums;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.Enums;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.XmlInterface;
using Genetec.Simulation;
using Genetec.UnitCertificationTool.Utils;
using Genetec.UnitCertificationTool.Utils.Telnet;
using Microsoft.Win32;

namespace ExtensionWrapper
{
    /// <summary>Hands the extension's events to the observers that subscribed.</summary>
    public class ExtensionEventSink
    {
        private readonly List<IEventObserver> m_observers = new List<IEventObserver>();

        public void Subscribe(IEventObserver observer)
        {
            lock (m_observers)
            {
                if (!m_observers.Contains(observer))
                    m_observers.Add(observer);
            }
        }

        public void Unsubscribe(IEventObserver observer)
        {
            lock (m_observers)
                m_observers.Remove(observer);
        }

        public void Send(ExtensionEvent extensionEvent)
        {
            IEventObserver[] observers;
            lock (m_observers)
                observers = m_observers.ToArray();
            foreach (var observer in observers)
                observer.OnEventReceived(extensionEvent);
        }
    }

    public partial class ExtensionWrapperBase
    {
        private const string EventsLocation = "TEvents";
        private const int MotionDataPeriod = 1000; // ms
        private readonly HashSet<SimulatedUnit> m_listenedUnits = new HashSet<SimulatedUnit>();
        private readonly Dictionary<Guid, CancellationTokenSource> m_analytics = new Dictionary<Guid, CancellationTokenSource>();
        private string m_ntpServer;
        private int m_ntpPort;
        private int m_ntpInterval;
        private int m_sequenceNumber;

        public ExtensionEventSink ExtensionEventSink { get; } = new ExtensionEventSink();

        public void SetDefaultConfig(Guid guid, CancellationToken cancellationToken)
        {
            var unit = GetUnitOfEntity(guid) ?? throw new InvalidOperationException($"No added unit has the entity {guid}.");
            unit.SetDefaultConfig(guid);
            Trace(unit.Guid, EventsLocation, TraceLevel.Info70, $"Default configuration set on {guid}");
        }

        /// <summary>The NTP server that the extension gives the units that it adds.</summary>
        public void SetNtpConfig(string ntpServer, int ntpPort, int ntpInterval)
        {
            m_ntpServer = ntpServer;
            m_ntpPort = ntpPort;
            m_ntpInterval = ntpInterval;
            Trace(Guid.Empty, EventsLocation, TraceLevel.Info70, $"NTP server {ntpServer}:{ntpPort}, poll interval {ntpInterval} min");
        }

        partial void OnEventsUnitAdded(SimulatedUnit unit)
        {
            lock (m_listenedUnits)
            {
                if (m_listenedUnits.Add(unit))
                {
                    unit.PeopleCounted += (encoder, updateType) => SendUnitEvent(unit, OmnicastEvent.PeopleCounting, encoder, "UPDATE", updateType);
                    unit.PeopleCountAlarm += encoder => SendUnitEvent(unit, OmnicastEvent.PeopleCountAlarm, encoder);
                    unit.ClockSynchronized += CheckTimeDrift;
                }
            }
            unit.SetNtpServer(m_ntpServer, m_ntpPort, m_ntpInterval);
            CheckTimeDrift(unit);
        }

        private void SendUnitEvent(SimulatedUnit unit, OmnicastEvent type, Guid entityGuid, string attribute = null, string value = null)
        {
            if (GetUnit(unit.Guid) != unit)
                return;
            var extensionEvent = new ExtensionEvent(type, entityGuid);
            if (attribute != null)
                extensionEvent.Attributes[attribute] = value;
            Trace(unit.Guid, EventsLocation, TraceLevel.Info70, $"Event {type} on {entityGuid} {string.Join(" ", extensionEvent.Attributes.Select(a => a.Key + "=" + a.Value))}");
            ExtensionEventSink.Send(extensionEvent);
        }

        /// <summary>Compares the unit's clock with the threshold (ms) that the registry holds; a unit that cannot tell its time is out of sync.</summary>
        private void CheckTimeDrift(SimulatedUnit unit)
        {
            if (!(Registry.GetValue(@"HKEY_LOCAL_MACHINE\" + GetBaseRegistry(), "NtpTimeDriftThreshold", null) is int threshold))
                return;
            if (!unit.Caps.Params.TryGetValue(ParameterType.CurrentUTCDateTime, out bool hasTime) || !hasTime)
            {
                SendUnitEvent(unit, OmnicastEvent.CameraTimeOutOfSync, unit.Guid);
                return;
            }
            long drift = (long)Math.Abs((unit.UtcNow - DateTime.UtcNow).TotalMilliseconds);
            if (drift > threshold)
                SendUnitEvent(unit, OmnicastEvent.CameraTimeOutOfSync, unit.Guid, "DRIFT", drift.ToString());
            else
                SendUnitEvent(unit, OmnicastEvent.CameraTimeInSync, unit.Guid);
        }

        partial void OnEventsCommand(SimulatedUnit unit, Command command, ref bool handled)
        {
            switch (command.CommandType)
            {
                case CommandType.ConfigRefreshRequest:
                    SendMotionZones(unit, command.EntityGuid);
                    break;
                case CommandType.StartEventAnalytics:
                    StartMotionData(unit, command.EntityGuid);
                    break;
                case CommandType.StopEventAnalytics:
                    StopMotionData(command.EntityGuid);
                    break;
                case CommandType.PreparePlayback:
                    unit.GoToPtzHome(command.EntityGuid);
                    break;
                default:
                    return;
            }
            handled = true;
        }

        private static bool HasMotionDetection(SimulatedUnit unit, Guid encoderGuid)
        {
            return unit.FindEntity(encoderGuid)?.GetSubEntityCapsList(EntityType.VideoStream)
                .Any(s => s.Params.TryGetValue(ParameterType.VideoInput_IsHardwareMotionDetectionSupported, out bool supported) && supported) == true;
        }

        /// <summary>Sends each motion zone of the encoder to the unit, as one request that the unit answers.</summary>
        private void SendMotionZones(SimulatedUnit unit, Guid encoderGuid)
        {
            if (!HasMotionDetection(unit, encoderGuid))
                return;
            var zones = unit.MotionZones(encoderGuid);
            for (int zone = 1; zone <= zones.Length; zone++)
            {
                int sequence = Interlocked.Increment(ref m_sequenceNumber);
                Trace(unit.Guid, EventsLocation, TraceLevel.Info70, $"Debug5:\t{(zones[zone - 1] ? "Set" : "Disable")} Motion Zone {zone} of {encoderGuid}");
                Trace(unit.Guid, EventsLocation, TraceLevel.Info70, $"Debug5:\tSend Set Config Request (transaction id : {sequence})");
                Trace(unit.Guid, EventsLocation, TraceLevel.Info70, $"Info:\tSending TCP message [class MotionZoneRequest] (seq: {sequence})");
                Trace(unit.Guid, EventsLocation, TraceLevel.Info70, $"Info:\tReceived Success message (seq:{sequence})");
            }
        }

        /// <summary>While analytics run, reports the scene's motion level on each enabled zone.</summary>
        private void StartMotionData(SimulatedUnit unit, Guid encoderGuid)
        {
            var cancellation = new CancellationTokenSource();
            lock (m_analytics)
            {
                StopMotionData(encoderGuid);
                m_analytics[encoderGuid] = cancellation;
            }
            Task.Run(async () =>
            {
                while (!cancellation.IsCancellationRequested)
                {
                    var zones = HasMotionDetection(unit, encoderGuid) ? unit.MotionZones(encoderGuid) : new bool[0];
                    for (int zone = 1; zone <= zones.Length; zone++)
                    {
                        if (zones[zone - 1])
                            Trace(unit.Guid, EventsLocation, TraceLevel.Info70, $"Debug5:\t{m_name}EventAnalytics::OnMotionData, nOmnicastMotionZone({zone}), MotionLevel ({unit.SceneMotionLevel})");
                    }
                    await Task.Delay(MotionDataPeriod).ConfigureAwait(false);
                }
            });
        }

        private void StopMotionData(Guid encoderGuid)
        {
            lock (m_analytics)
            {
                if (m_analytics.TryGetValue(encoderGuid, out var cancellation))
                    cancellation.Cancel();
                m_analytics.Remove(encoderGuid);
            }
        }
    }
}
