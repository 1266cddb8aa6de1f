// Stand-in for the device-integration extension and its managed wrapper. It drives the simulated units
// (Genetec.Simulation) and writes telnet trace lines as the extension would.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;
using Genetec.DeviceIntegration.Extensions.Interop.Interfaces;
using Genetec.DeviceIntegration.Extensions.Interop.Interfaces.EntityConfig;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.Enums;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.XmlInterface;
using Genetec.Simulation;
using Genetec.UnitCertificationTool.Utils.Configurable;
using Genetec.UnitCertificationTool.Utils.Telnet;
using Microsoft.Win32;

namespace ExtensionWrapper
{
    public enum ExtensionNameEnum { ONVIF, AXIS, BOSCH, ARECONT }

    public enum EncryptionType { NoEncryption = 0, FullEncryption = 1 }

    /// <summary>The host's engine as the extension sees it.</summary>
    public interface ITestEngine
    {
        IImmutableConfigurableParameters Config { get; set; }
        int ProgressPercentage { get; set; }
        string ProgressStepName { get; set; }
        int ProgressStep { get; set; }
        void SetProgress(string name, int percentage);
        void Progress();
    }

    public interface IEventObserver
    {
        void OnEventReceived(Genetec.UnitCertificationTool.Utils.ExtensionEvent receivedEvent);
    }

    public class ExtensionWrapperResult
    {
        private readonly string m_details;

        public ExtensionWrapperResult(bool succeeded, string details = "")
        {
            Succeeded = succeeded;
            m_details = details;
        }

        public bool Succeeded { get; }

        public string GetDetails() => m_details;
    }

    public class AddUnitExtensionWrapperResult : ExtensionWrapperResult
    {
        public AddUnitExtensionWrapperResult(bool succeeded, Guid unitGuid, string details = "") : base(succeeded, details)
        {
            UnitGuid = unitGuid;
        }

        public Guid UnitGuid { get; }
    }

    public class GetCapsExtensionWrapperResult : ExtensionWrapperResult
    {
        public GetCapsExtensionWrapperResult(bool succeeded, EntityCaps unitCaps = null, string details = "") : base(succeeded, details)
        {
            UnitCaps = unitCaps;
        }

        public EntityCaps UnitCaps { get; }
    }

    public partial class ExtensionWrapperBase : IEntityManager
    {
        public const string ExtractionRegistryKey = @"SOFTWARE\Genetec\ExtensionTests\Extraction";
        private const string UnitLocation = "TUnit";

        private readonly ExtensionNameEnum m_name;
        private readonly ITestEngine m_engine;
        private readonly Dictionary<Guid, SimulatedUnit> m_units = new Dictionary<Guid, SimulatedUnit>();
        private int m_extractionCount;

        public ExtensionWrapperBase(string certificationName, ITestEngine engine)
        {
            m_engine = engine;
            if (!Enum.TryParse(certificationName, true, out m_name))
                m_name = ExtensionNameEnum.ONVIF;
        }

        public ExtensionNameEnum ExtensionName() => m_name;

        public string GetBaseRegistry() => @"SOFTWARE\Genetec\ExtensionTests\" + m_name;

        /// <summary>Writes a telnet trace line, when the drivers' telnet loggers are enabled.</summary>
        protected void Trace(Guid unitGuid, string codeLocation, TraceLevel level, string message)
        {
            if (Genetec.DeviceIntegration.Drivers.Common.DriversSettings.GetBoolean("UseTelnetLoggers"))
                TelnetTraceRecorder.Write(unitGuid, codeLocation, level, message);
        }

        protected SimulatedUnit GetUnit(Guid unitGuid)
        {
            lock (m_units)
                return m_units.TryGetValue(unitGuid, out var unit) ? unit : null;
        }

        /// <summary>The added unit that holds this entity.</summary>
        protected SimulatedUnit GetUnitOfEntity(Guid entityGuid)
        {
            lock (m_units)
                return m_units.Values.FirstOrDefault(u => u.FindEntity(entityGuid) != null);
        }

        public AddUnitExtensionWrapperResult AddUnit(UnitConfig unitConfig, CancellationToken cancellationToken, int addUnitTimeout)
        {
            string port = unitConfig.UseHttps ? unitConfig.HttpsPort : unitConfig.HttpPort;
            var unit = SimulatedUnit.Find(unitConfig.IPAddress, port);
            if (unit == null)
            {
                Trace(Guid.Empty, UnitLocation, TraceLevel.Warning, $"Connection to {unitConfig.IPAddress}:{port} timed out after {addUnitTimeout} ms");
                return new AddUnitExtensionWrapperResult(false, Guid.Empty, $"No unit answered at {unitConfig.IPAddress}:{port} within {addUnitTimeout} ms.");
            }
            if (!unit.Authenticate(unitConfig.UserName, unitConfig.Password))
            {
                Trace(unit.Guid, UnitLocation, TraceLevel.Error, $"Authentication refused by {unitConfig.IPAddress}:{port} (HTTP 401)");
                return new AddUnitExtensionWrapperResult(false, Guid.Empty, $"The unit at {unitConfig.IPAddress}:{port} refused the credentials of user '{unitConfig.UserName}'.");
            }
            lock (m_units)
                m_units[unit.Guid] = unit;
            Trace(unit.Guid, UnitLocation, TraceLevel.Info90, $"Unit {unit.Guid} added at {unitConfig.IPAddress}:{port} ({(unitConfig.UseHttps ? "https" : "http")})");
            OnEventsUnitAdded(unit);
            OnStreamingUnitAdded(unit);
            return new AddUnitExtensionWrapperResult(true, unit.Guid);
        }

        partial void OnEventsUnitAdded(SimulatedUnit unit);
        partial void OnStreamingUnitAdded(SimulatedUnit unit);

        public void DeleteUnit(Guid unitGuid)
        {
            lock (m_units)
            {
                if (!m_units.Remove(unitGuid))
                    return;
            }
            Trace(unitGuid, UnitLocation, TraceLevel.Info70, $"Unit {unitGuid} deleted");
        }

        public void RebootUnit(Guid unitGuid)
        {
            var unit = GetUnit(unitGuid);
            unit?.Reset();
            Trace(unitGuid, UnitLocation, TraceLevel.Info70, $"Reboot sent to unit {unitGuid}");
        }

        /// <summary>The unit's capabilities as the extension reads them.</summary>
        public GetCapsExtensionWrapperResult GetCaps(Guid unitGuid, CancellationToken cancellationToken)
        {
            var unit = GetUnit(unitGuid);
            if (unit == null)
                return new GetCapsExtensionWrapperResult(false, null, $"Unit {unitGuid} is not added.");
            var caps = unit.GetCaps();
            foreach (var misread in unit.Description.ExtensionMisreads)
                caps.GetSubEntityCapsFromGuid(misread.Guid)?.Params.Set(misread.Param, misread.Value);
            Trace(unitGuid, UnitLocation, TraceLevel.Info70, $"GetCaps: {caps.SelfAndDescendants().Count()} entities");
            return new GetCapsExtensionWrapperResult(true, caps);
        }

        /// <summary>Writes the capabilities to the extraction folder that the registry names.</summary>
        public void ExtractCaps(Guid unitGuid)
        {
            var folder = Registry.GetValue(@"HKEY_LOCAL_MACHINE\" + ExtractionRegistryKey, "UnitCapabilitiesExtractionPath", null) as string;
            ExtractCaps(unitGuid, folder ?? Path.GetTempPath());
        }

        public void ExtractCaps(Guid unitGuid, string folderPath)
        {
            var caps = GetCaps(unitGuid, CancellationToken.None);
            if (!caps.Succeeded)
                return;
            int count = Interlocked.Increment(ref m_extractionCount);
            string path = Path.Combine(folderPath, $"{m_name}_{unitGuid:N}_{count}.xml");
            using (var stream = File.Create(path))
                new XmlSerializer(typeof(EntityCaps)).Serialize(stream, caps.UnitCaps);
            Trace(unitGuid, UnitLocation, TraceLevel.Info70, $"Capabilities extracted to {path}");
        }

        public ExtensionWrapperResult SetConfig(SetConfigParams newConfig, CancellationToken cancellationToken, int waitTime = 0)
        {
            var unit = GetUnitOfEntity(newConfig.EntityGuid);
            if (unit == null)
                return new ExtensionWrapperResult(false, $"No added unit has the entity {newConfig.EntityGuid}.");
            string error = unit.SetConfig(newConfig);
            Trace(unit.Guid, UnitLocation, error == null ? TraceLevel.Info70 : TraceLevel.Warning,
                $"SetConfig {newConfig.EntityGuid}: {string.Join(", ", newConfig.Params.Select(p => p.Param + "=" + p.Value))} -> {error ?? "OK"}");
            if (error == null && waitTime > 0)
                cancellationToken.WaitHandle.WaitOne(waitTime);
            return new ExtensionWrapperResult(error == null, error ?? "");
        }

        public void SetCaptureMode(Guid encoderGuid, string captureMode)
        {
            var unit = GetUnitOfEntity(encoderGuid);
            unit?.SetCaptureMode(encoderGuid, captureMode);
            Trace(unit?.Guid ?? Guid.Empty, UnitLocation, TraceLevel.Info70, $"Capture mode of {encoderGuid} set to {captureMode}");
        }

        public void ConvertAndSendCommand(Command command)
        {
            var unit = GetUnitOfEntity(command.EntityGuid);
            if (unit == null)
                throw new InvalidOperationException($"No added unit has the entity {command.EntityGuid}.");
            bool handled = false;
            OnEventsCommand(unit, command, ref handled);
            OnPtzCommand(unit, command, ref handled);
            OnNetworkCommand(unit, command, ref handled);
            OnStreamingCommand(unit, command, ref handled);
            if (!handled && command.CommandType == CommandType.SoftwareReset)
                unit.Reset();
            else if (!handled)
                throw new NotSupportedException($"Command {command.CommandType} is not supported by the unit.");
            Trace(unit.Guid, UnitLocation, TraceLevel.Info70, $"Command {command.CommandType} sent to {command.EntityGuid}");
        }

        // Commands of each part of the unit; a hook that handles the command sets handled.
        partial void OnEventsCommand(SimulatedUnit unit, Command command, ref bool handled);
        partial void OnPtzCommand(SimulatedUnit unit, Command command, ref bool handled);
        partial void OnNetworkCommand(SimulatedUnit unit, Command command, ref bool handled);
        partial void OnStreamingCommand(SimulatedUnit unit, Command command, ref bool handled);

        // The unit driver's view: encoder commands go straight to the unit that holds the entity.
        public Task<EntityConfiguration> GetEntityConfigAsync(Guid entityGuid)
        {
            var unit = SimulatedUnit.FindByGuid(entityGuid);
            if (unit == null)
                return Task.FromResult<EntityConfiguration>(null);
            var config = new EntityConfiguration();
            config.EncoderCommands.AddRange(unit.Description.EncoderCommands.Select(n => new EncoderCommand { Name = n }));
            return Task.FromResult(config);
        }

        public Task<bool> SendEncoderCommandAsync(Guid entityGuid, EncoderCommand command)
        {
            var unit = SimulatedUnit.FindByGuid(entityGuid);
            if (unit == null || !unit.SendEncoderCommand(command.Name))
                throw new OperationActionFailedException($"Encoder command '{command.Name}' failed on {entityGuid}.");
            Trace(unit.Guid, UnitLocation, TraceLevel.Info70, $"Encoder command '{command.Name}' sent");
            return Task.FromResult(true);
        }
    }
}
