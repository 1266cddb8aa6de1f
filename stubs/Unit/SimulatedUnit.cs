// Stand-in for a camera: an in-process simulated unit, described by an XML file (its EntityCaps plus simulator
// settings). It answers only at its configured IP address and port, and keeps the state that commands change.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.Enums;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.XmlInterface;

namespace Genetec.Simulation
{
    /// <summary>A parameter value that names the entity it applies to.</summary>
    public class EntityParameter
    {
        [XmlAttribute] public Guid Guid { get; set; }
        [XmlAttribute] public ParameterType Param { get; set; }
        [XmlAttribute] public string Value { get; set; }
    }

    public class CaptureMode
    {
        [XmlAttribute] public string Name { get; set; }
        [XmlAttribute] public string Resolutions { get; set; }
    }

    [XmlRoot("SimulatedUnit")]
    public partial class UnitDescription
    {
        [XmlAttribute] public string IPAddress { get; set; } = "127.0.0.1";
        [XmlAttribute] public string HttpPort { get; set; } = "80";
        [XmlAttribute] public string HttpsPort { get; set; } = "";
        [XmlAttribute] public string UserName { get; set; } = "";
        [XmlAttribute] public string Password { get; set; } = "";

        public EntityCaps EntityCaps { get; set; }

        /// <summary>Encoder commands that the unit's encoders accept.</summary>
        [XmlElement("EncoderCommand")] public List<string> EncoderCommands { get; set; } = new List<string>();

        /// <summary>SetConfig values that the unit refuses.</summary>
        [XmlElement("Reject")] public List<EntityParameter> Rejects { get; set; } = new List<EntityParameter>();

        /// <summary>Values that the extension reads differently from what the unit itself reports.</summary>
        [XmlElement("ExtensionMisread")] public List<EntityParameter> ExtensionMisreads { get; set; } = new List<EntityParameter>();

        [XmlElement("CaptureMode")] public List<CaptureMode> CaptureModes { get; set; } = new List<CaptureMode>();
    }

    public partial class SimulatedUnit : IDisposable
    {
        private static readonly List<SimulatedUnit> s_units = new List<SimulatedUnit>();
        private readonly Dictionary<Guid, string> m_pendingCaptureModes = new Dictionary<Guid, string>();

        public SimulatedUnit(UnitDescription description)
        {
            Description = description;
            Caps = description.EntityCaps;
            lock (s_units)
                s_units.Add(this);
        }

        public UnitDescription Description { get; }

        /// <summary>The unit's current capabilities and configuration, as the unit itself reports them.</summary>
        public EntityCaps Caps { get; private set; }

        public Guid Guid => Caps.Guid;

        public string IPAddress => Description.IPAddress;

        public List<string> ReceivedEncoderCommands { get; } = new List<string>();

        public int ResetCount { get; private set; }

        public static SimulatedUnit Load(string path)
        {
            using (var stream = File.OpenRead(path))
                return new SimulatedUnit((UnitDescription)new XmlSerializer(typeof(UnitDescription)).Deserialize(stream));
        }

        /// <summary>The unit that answers at this address and port, or null.</summary>
        public static SimulatedUnit Find(string ipAddress, string port)
        {
            lock (s_units)
                return s_units.LastOrDefault(u => u.Answers(ipAddress, port));
        }

        public static SimulatedUnit FindByGuid(Guid guid)
        {
            lock (s_units)
                return s_units.LastOrDefault(u => u.Guid == guid);
        }

        private bool Answers(string ipAddress, string port)
        {
            return System.Net.IPAddress.TryParse(ipAddress, out var address) && address.Equals(System.Net.IPAddress.Parse(IPAddress))
                && !string.IsNullOrEmpty(port) && (port == Description.HttpPort || port == Description.HttpsPort);
        }

        public bool Authenticate(string userName, string password)
        {
            return (userName ?? "") == Description.UserName && (password ?? "") == Description.Password;
        }

        /// <summary>A copy of the capabilities as the unit itself reports them.</summary>
        public EntityCaps GetCaps() => Caps.Clone();

        public EntityCaps FindEntity(Guid guid) => Caps.GetSubEntityCapsFromGuid(guid);

        /// <summary>Applies the values to the entity, or names the first value that the unit refuses.</summary>
        public string SetConfig(SetConfigParams config)
        {
            var entity = FindEntity(config.EntityGuid);
            if (entity == null)
                return $"Entity {config.EntityGuid} not found on unit {Guid}";
            foreach (var pair in config.Params)
            {
                if (Description.Rejects.Any(r => (r.Guid == Guid.Empty || r.Guid == entity.Guid) && r.Param == pair.Param && r.Value == pair.Value))
                    return $"The unit refused {pair.Param}={pair.Value} on entity {entity.Guid} (HTTP 400 Bad Request)";
            }
            foreach (var pair in config.Params)
                OnConfigValue(entity, pair);
            return null;
        }

        // Parameters that act on the unit instead of being stored, one hook per part of the unit.
        partial void OnEventsConfigValue(EntityCaps entity, ParamValuePair pair, ref bool handled);
        partial void OnPtzConfigValue(EntityCaps entity, ParamValuePair pair, ref bool handled);
        partial void OnNetworkConfigValue(EntityCaps entity, ParamValuePair pair, ref bool handled);
        partial void OnStreamingConfigValue(EntityCaps entity, ParamValuePair pair, ref bool handled);

        /// <summary>Stores the value; some parameters act on the unit instead.</summary>
        private void OnConfigValue(EntityCaps entity, ParamValuePair pair)
        {
            bool handled = false;
            OnEventsConfigValue(entity, pair, ref handled);
            OnPtzConfigValue(entity, pair, ref handled);
            OnNetworkConfigValue(entity, pair, ref handled);
            OnStreamingConfigValue(entity, pair, ref handled);
            if (!handled && pair.Param != ParameterType.EncoderReset)
                entity.Params.Set(pair.Param, pair.Value);
        }

        public void SetCaptureMode(Guid encoderGuid, string captureMode)
        {
            lock (m_pendingCaptureModes)
                m_pendingCaptureModes[encoderGuid] = captureMode;
        }

        /// <summary>A software reset applies the pending capture modes.</summary>
        public void Reset()
        {
            ResetCount++;
            OnNetworkReset();
            lock (m_pendingCaptureModes)
            {
                foreach (var pending in m_pendingCaptureModes)
                {
                    var mode = Description.CaptureModes.FirstOrDefault(m => m.Name == pending.Value);
                    var encoder = FindEntity(pending.Key);
                    if (mode == null || encoder == null)
                        continue;
                    foreach (var stream in encoder.GetSubEntityCapsList(EntityType.VideoStream))
                        stream.Params.Set(ParameterType.VideoInput_Stream_SupportedResolutionList, mode.Resolutions);
                }
                m_pendingCaptureModes.Clear();
            }
        }

        partial void OnNetworkReset();

        public bool SendEncoderCommand(string name)
        {
            if (!Description.EncoderCommands.Contains(name))
                return false;
            lock (ReceivedEncoderCommands)
                ReceivedEncoderCommands.Add(name);
            return true;
        }

        public void Dispose()
        {
            lock (s_units)
                s_units.Remove(this);
        }
    }
}
