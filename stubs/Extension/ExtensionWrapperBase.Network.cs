// Stand-in for the extension: the firmware upgrade of a unit.
using System;
using System.IO;
using System.Net;
using System.Xml;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.Enums;
using Genetec.Simulation;
using Genetec.VideoSurveillance.UnitDiscovery;

namespace ExtensionWrapper
{
    public partial class ExtensionWrapperBase : IFWUEngine
    {
        /// <summary>Reads the extension configuration, then uploads the firmware file to the unit at this address, which reboots.</summary>
        public bool UpgradeFirmware(IPAddress address, ushort port, string userName, string password, string licenseContent, string extensionConfigXml,
            string firmwareFilePath, bool allowDowngrade, bool reinstallSameVersion, Action<string, double> reportStatus, Action<string> log)
        {
            reportStatus("Connecting", 0);
            var unit = SimulatedUnit.Find(address.ToString(), port.ToString());
            if (unit == null || !unit.Authenticate(userName, password))
            {
                log($"No unit at {address}:{port} accepted user '{userName}'.");
                return false;
            }

            var config = new XmlDocument { XmlResolver = null };
            config.LoadXml(extensionConfigXml);
            log($"Extension configuration <{config.DocumentElement.Name}> read.");

            reportStatus("Uploading", 20);
            byte[] image = File.ReadAllBytes(firmwareFilePath);
            log($"Uploading {image.Length} bytes of {Path.GetFileName(firmwareFilePath)} to {address}:{port}.");
            string error = unit.UploadFirmware(image, allowDowngrade, reinstallSameVersion);
            if (error != null)
            {
                log(error);
                return false;
            }

            reportStatus("Rebooting", 90);
            log($"Unit {unit.Guid} restarted with firmware {unit.Caps.Params[ParameterType.FirmwareVersion].Value}.");
            return true;
        }
    }
}
