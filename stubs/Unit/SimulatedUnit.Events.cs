// Stand-in for a camera: its motion zones, clock and NTP, and the scene that a person acts on.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Xml.Serialization;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.Enums;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.XmlInterface;

namespace Genetec.Simulation
{
    public partial class UnitDescription
    {
        /// <summary>How far the unit's clock is ahead of the true time, in seconds.</summary>
        [XmlAttribute] public double ClockOffsetSeconds { get; set; }
    }

    public partial class SimulatedUnit
    {
        private readonly Dictionary<Guid, int> m_enabledMotionZones = new Dictionary<Guid, int>();
        private TimeSpan? m_clockOffset;

        /// <summary>How much motion there is in front of the camera, 0 to 100.</summary>
        public int SceneMotionLevel { get; set; }

        /// <summary>Raised when the unit counts people: (encoder, update type: punctual or summary).</summary>
        public event Action<Guid, string> PeopleCounted;

        /// <summary>Raised when the people count of an encoder's area goes over its alarm level.</summary>
        public event Action<Guid> PeopleCountAlarm;

        /// <summary>Raised when the unit has set its clock from its NTP server.</summary>
        public event Action<SimulatedUnit> ClockSynchronized;

        public DateTime UtcNow => DateTime.UtcNow + (m_clockOffset ?? TimeSpan.FromSeconds(Description.ClockOffsetSeconds));

        /// <summary>The number of motion zones that the encoder can hold.</summary>
        public int MaxMotionZones(Guid encoderGuid)
        {
            int max = 1;
            FindEntity(encoderGuid)?.InternalParams[ParameterType.VideoInput_HardwareMotionDetectionMaxRoiCount]?.TryGetIntValue(out max);
            return max;
        }

        /// <summary>The motion zones of the encoder, in order: true for an enabled zone. The default config enables one.</summary>
        public bool[] MotionZones(Guid encoderGuid)
        {
            int enabled;
            lock (m_enabledMotionZones)
                enabled = m_enabledMotionZones.TryGetValue(encoderGuid, out var count) ? count : 1;
            var zones = new bool[MaxMotionZones(encoderGuid)];
            for (int i = 0; i < zones.Length; i++)
                zones[i] = i < enabled;
            return zones;
        }

        public void SetDefaultConfig(Guid entityGuid)
        {
            lock (m_enabledMotionZones)
                m_enabledMotionZones.Remove(entityGuid);
        }

        partial void OnEventsConfigValue(EntityCaps entity, ParamValuePair pair, ref bool handled)
        {
            lock (m_enabledMotionZones)
            {
                int enabled = m_enabledMotionZones.TryGetValue(entity.Guid, out var count) ? count : 1;
                if (pair.Param == ParameterType.VideoInput_IsHardwareMotionDetectionEnabled && pair.TryGetBoolValue(out bool on))
                    m_enabledMotionZones[entity.Guid] = on ? Math.Max(1, enabled) : 0;
                else if (pair.Param == ParameterType.VideoInput_HardwareMotionDetectionRoiCount && pair.TryGetIntValue(out int zones))
                    m_enabledMotionZones[entity.Guid] = Math.Max(0, Math.Min(zones, MaxMotionZones(entity.Guid)));
            }
        }

        /// <summary>The person makes people cross the encoder's counting line.</summary>
        public void CountPeople(Guid encoderGuid, string updateType) => PeopleCounted?.Invoke(encoderGuid, updateType);

        /// <summary>The person makes the people count of the encoder's area go over its alarm level.</summary>
        public void RaisePeopleCountAlarm(Guid encoderGuid) => PeopleCountAlarm?.Invoke(encoderGuid);

        /// <summary>The unit polls its NTP server every interval; at its first poll it sets its clock.</summary>
        public void SetNtpServer(string server, int port, int pollIntervalMinutes)
        {
            if (string.IsNullOrEmpty(server))
                return;
            Task.Delay(TimeSpan.FromMinutes(pollIntervalMinutes)).ContinueWith(_ =>
            {
                m_clockOffset = TimeSpan.Zero;
                ClockSynchronized?.Invoke(this);
            });
        }

        /// <summary>Sends the PTZ to its home position: pan and tilt at zero.</summary>
        public void GoToPtzHome(Guid ptzGuid)
        {
            GetPtzMotor(ptzGuid)?.GotoAbsolute(0, 0);
        }
    }
}
