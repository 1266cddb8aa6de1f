/*
 * Checks the network settings change and firmware upgrade jobs against a simulated unit.
 * Afterwards the tests read the unit's reset count, address and capability values to see what each
 * job did to it. Alternative settings and file paths are passed as engine parameter pairs, and
 * TempFile writes the file contents a test needs.
 */
using System;
using System.IO;
using ExtensionTests.General;
using ExtensionTests.Network;
using ExtensionTests.StateChanging;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.Enums;
using Genetec.UnitCertificationTool.CertificationTestEngine;
using Xunit;

namespace ExtensionTests.Tests
{
    public class NetworkTests : UnitTestBase
    {
        /// <summary>
        /// Each call writes to a new name, so no test picks up another test's file.
        /// </summary>
        private static string TempFile(string text)
        {
            string path = Path.Combine(Path.GetTempPath(), $"network_{Guid.NewGuid():N}.txt");
            File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public void ChangeAllNetworkSettingsMovesTheUnitAndBack()
        {
            var unit = Start(Harness.Describe());
            var result = Harness.Run<ExtensionNetworkTestSuite>(Harness.Engine()).Result("ChangeAllNetworkSettings");

            Assert.Equal(ResultStatus.Success, result.Status);
            Assert.Contains("Unit was added back with original network configuration", result.Log);
            Assert.Equal(2, unit.ResetCount);
            Assert.Equal("127.0.0.1", unit.IPAddress);
            Assert.Equal("true", unit.Caps.Params[ParameterType.DHCP].Value);
        }

        [Theory]
        [InlineData("", "", "", "No alternative network configuration has been provided")]
        [InlineData("127.0.0.300", "", "", "The provided alternative IP Address: 127.0.0.300 is invalid")]
        [InlineData("127.0.0.1", "255.0.0.0", "127.0.0.1", "The current and alternative network configurations are the same")]
        public void ChangeAllNetworkSettingsRefusesABadAlternative(string ip, string mask, string gateway, string failure)
        {
            var unit = Start(Harness.Describe());
            var engine = Harness.Engine("Network.AlternativeIPAddress", ip, "Network.AlternativeSubnetMask", mask, "Network.AlternativeDefaultGateway", gateway);
            var result = Harness.Run<ExtensionNetworkTestSuite>(engine).Result("ChangeAllNetworkSettings");

            Assert.Equal(ResultStatus.Failed, result.Status);
            Assert.Contains(failure, result.Log);
            // A reset count of zero shows the job refused before touching the unit.
            Assert.Equal(0, unit.ResetCount);
        }

        [Fact]
        public void FirmwareUpgradeAppliesTheFile()
        {
            var unit = Start(Harness.Describe());
            // The firmware file's text sets the version the unit reports after the upgrade.
            var engine = Harness.Engine("FirmwareUpgrade.FilePath", TempFile("FirmwareVersion=3.1.0"), "Extension.XmlConfigFilePath", TempFile("<ExtensionConfiguration />"));
            var result = Harness.Run<ExtensionStateChangingTestSuite>(engine).Result("FirmwareUpgrade");

            Assert.Equal(ResultStatus.Success, result.Status);
            Assert.Equal(1, unit.ResetCount);
            // The same engine runs the general suite afterwards, so GetCapabilities reads the
            // version the upgrade left on the unit.
            Assert.Contains("<Params Param=\"FirmwareVersion\" Value=\"3.1.0\" />", Harness.Run<ExtensionGeneralTestSuite>(engine).Result("GetCapabilities").Log);
        }

        [Theory]
        [InlineData("missing.fw", "<ExtensionConfiguration />", "Firmware file does not seem to exist")]
        [InlineData(null, "", "is empty")]
        public void FirmwareUpgradeFailsWithoutItsFiles(string firmwareFile, string extensionConfig, string failure)
        {
            var unit = Start(Harness.Describe());
            // A null firmware row uses a valid temporary firmware file, so only the empty
            // extension config can cause the failure.
            var engine = Harness.Engine("FirmwareUpgrade.FilePath", firmwareFile ?? TempFile("FirmwareVersion=3.1.0"), "Extension.XmlConfigFilePath", TempFile(extensionConfig));
            var result = Harness.Run<ExtensionStateChangingTestSuite>(engine).Result("FirmwareUpgrade");

            Assert.Equal(ResultStatus.Failed, result.Status);
            Assert.Contains(failure, result.Log);
            // After either failure the unit still reports its default firmware version.
            Assert.Equal("1.0.0", unit.Caps.Params[ParameterType.FirmwareVersion].Value);
        }

        [Fact]
        public void UnitWithoutTheCapabilitiesIsNotSupported()
        {
            var description = Harness.Describe();
            // Both capabilities are removed, and one engine then runs both suites, each reporting
            // NotSupported.
            description.EntityCaps.Params.RemoveAll(p => p.Param == ParameterType.ChangeAllNetworkSettingsCapability || p.Param == ParameterType.FirmwareUpgrade);
            Start(description);
            var engine = Harness.Engine();

            Assert.Equal(ResultStatus.NotSupported, Harness.Run<ExtensionNetworkTestSuite>(engine).Result("ChangeAllNetworkSettings").Status);
            Assert.Equal(ResultStatus.NotSupported, Harness.Run<ExtensionStateChangingTestSuite>(engine).Result("FirmwareUpgrade").Status);
        }
    }
}
