// Stand-in for a camera: the simulated unit's network settings, applied on reboot, and its firmware upload.
using System;
using System.Text;
using System.Text.RegularExpressions;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.Enums;

namespace Genetec.Simulation
{
    public partial class SimulatedUnit
    {
        /// <summary>Without DHCP, the stored IP address, subnet mask and gateway become current, and the unit answers at that address.</summary>
        partial void OnNetworkReset()
        {
            if (Caps.Params.TryGetValue(ParameterType.DHCP, out bool dhcp) && dhcp)
                return;
            ApplyNetworkSetting(ParameterType.IPAddress, ParameterType.CurrentIPAddress);
            ApplyNetworkSetting(ParameterType.SubnetMask, ParameterType.CurrentSubnetMask);
            ApplyNetworkSetting(ParameterType.Gateway, ParameterType.CurrentGateway);
            Description.IPAddress = Caps.Params[ParameterType.CurrentIPAddress]?.Value ?? Description.IPAddress;
        }

        private void ApplyNetworkSetting(ParameterType setting, ParameterType current)
        {
            string value = Caps.Params[setting]?.Value;
            if (value != null)
                Caps.Params.Set(current, value);
        }

        /// <summary>Installs the image (a text that holds "FirmwareVersion=...") and reboots, or says why it refuses it.</summary>
        public string UploadFirmware(byte[] image, bool allowDowngrade, bool reinstallSameVersion)
        {
            var match = Regex.Match(Encoding.UTF8.GetString(image), @"FirmwareVersion=(\S+)");
            if (!match.Success)
                return "The file is not a firmware image of this unit: it names no FirmwareVersion.";
            string current = Caps.Params[ParameterType.FirmwareVersion]?.Value, next = match.Groups[1].Value;
            int order = Version.TryParse(next, out var nextVersion) && Version.TryParse(current, out var currentVersion)
                ? nextVersion.CompareTo(currentVersion) : string.CompareOrdinal(next, current);
            if (order == 0 && !reinstallSameVersion)
                return $"The unit already runs firmware {current}.";
            if (order < 0 && !allowDowngrade)
                return $"Firmware {next} is older than the unit's firmware {current}.";
            Caps.Params.Set(ParameterType.FirmwareVersion, next);
            Reset();
            return null;
        }
    }
}
