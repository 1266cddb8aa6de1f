/*
 * Checks that a unit accepts a full change of its network settings, can be reached at the new
 * address, and can be put back afterwards. ChangeAllNetworkSettingsTest checks a capability flag
 * and hands off to ChangeAllNetworkSettings. That method reads and validates alternative values
 * from configurable parameters, then applies them through ChangeAndSetNetworkSettingsWithReboot
 * and reconnects with AddUnitAndGetCapsWithRetry. It then applies the original values the same way
 * and reconnects again. Each apply sends one SetConfig request with DHCP off, reboots the unit,
 * and polls it with WaitOnUnit pings. The shared unit configuration's IPAddress is switched
 * between the alternative and original addresses as the unit moves, and DHCP is switched back on
 * at the end if it was on at the start.
 */
using ExtensionWrapper;

using Genetec.DeviceIntegration.UnitDrivers.Interfaces.Enums;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.XmlInterface;
using Genetec.UnitCertificationTool.CertificationTestEngine;
using Genetec.UnitCertificationTool.ManagedOnlyUtils.EDCP;
using Genetec.UnitCertificationTool.Utils;
using Genetec.UnitCertificationTool.Utils.Configurable;

using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

using TestCoverageGenerator;

namespace ExtensionTests.Network
{
    /// <summary>
    /// The class is abstract, so the attribute only takes effect through a concrete subclass that
    /// supplies the rest of ExtensionTestSuite.
    /// </summary>
    [TestSuiteDescription(Name = "Network Suite", Description = "Tests network settings.", Path = "Network", EDCPTestSuiteIds = new TestSuiteId[] { TestSuiteId.TestSuite_LprCameraNetwork }, Order = 12)]
    public abstract class NetworkTestSuite : ExtensionTestSuite
    {
        protected NetworkTestSuite(TestEngine engine) : base(engine)
        {
        }

        // These values feed the Order field of TestDescription; Undefined takes 0, so
        // ChangeAllNetworkSettings sorts as 1.
        protected enum TestOrder
        {
            Undefined,
            ChangeAllNetworkSettings,
        }

        // The two Network.WaitOnUnit* parameters listed here are read by
        // ChangeAndSetNetworkSettingsWithReboot to size the ping loop after each reboot.
        [TestDescription(
            Name = "ChangeAllNetworkSettings",
            Description = @"Change ip address, subnet mask, prefix length and default gateway all at once. The settings should be configured in Configurable parameters.

Here is a list of the configurable parameters:
 Network.AlternativeIPAddress
 Network.AlternativeDefaultGateway
 Network.AlternativeSubnetMask
 Network.AlternativePrefixLength 

At least one of the configurable fields must be present and valid before running this test.",
            RequirementLevel = TestRequirementLevel.Required,
            EDCPTestCaseId = 5,
            SatisfiedConstraints = new TestConstraintId[] { Constraints.DeviceHasNetworkCapability },
            Order = (int)TestOrder.ChangeAllNetworkSettings,
            RequiredCaps = "Always",
            ExtensionOrDriverBased = true,
            RequiredConfigurableParameters = new[] { "Network.AlternativeIPAddress", "Network.AlternativeDefaultGateway", "Network.AlternativeSubnetMask", "Network.WaitOnUnitNumberOfTries", "Network.WaitOnUnitTimeOut" })]
        public async Task<AbsTestResult> ChangeAllNetworkSettingsTest(CancellationToken cancellationToken)
        {
            // The result starts as Success and is only overwritten on failing or unsupported
            // paths.
            TestResult result = new TestResult(GetTestSuiteNameAttribute(), GetTestDescription());
            result.Status = ResultStatus.Success;
            // Any exception lands in GenericHandler, including a cancellation thrown between pings
            // and a bad DHCP value in the unit caps.
            try
            {
                // If a device does not emit this parameter, the driver developer is responsible for emitting ChangeAllNetworkSettingsCapability (Only in this case)
                if (!m_unitCaps.Params.TryGetValue(ParameterType.ChangeAllNetworkSettingsCapability, out bool isSupported) || !isSupported)
                {
                    // A missing key and a present-but-false value are both treated as not
                    // supported.
                    LogNotSupported("No network settings can be changed");
                    result.Status = ResultStatus.NotSupported;
                }
                else
                {
                    // The helper writes result.Status itself, so nothing is checked after the
                    // await.
                    await ChangeAllNetworkSettings(result, cancellationToken);
                }
            }
            catch (Exception e)
            {
                TestCaseException.GenericHandler(this, e, result);
            }
            return result;
        }

        // Validates all alternative values before touching the unit. Invalid or absent
        // configuration returns early with Failed and leaves the unit unchanged. Otherwise the
        // unit is changed and restored, with up to two reboots and, on the rollback path, a third.
        private async Task ChangeAllNetworkSettings(TestResult result, CancellationToken cancellationToken)
        {
            bool atLeastOneSettingChangeIsConfigured = false;
            bool success = true;
            var unitConfig = m_engine.GetUnitConfig();
            // bool.Parse accepts only "true" or "false" in any case; any other text throws and
            // ends the test through the caller's catch.
            bool originalDHCP = bool.Parse(m_unitCaps.Params[ParameterType.DHCP].Value);
            String originalIp = m_unitCaps.Params[ParameterType.CurrentIPAddress].Value;
            String originalSubnetMask = m_unitCaps.Params[ParameterType.CurrentSubnetMask].Value;
            String originalGateway = m_unitCaps.Params[ParameterType.CurrentGateway].Value;
            // -1 stands for no prefix length; the original prefix is never read from the unit, so
            // the restore step relies on the original subnet mask instead.
            int originalPrefix = -1;
            // Each alternative starts equal to the current value, so a field left unconfigured
            // keeps its value and does not count as a change in the sameness check.
            String alternativeIp = originalIp;
            string alternativeSubnetMask = originalSubnetMask;
            String alternativeGateway = originalGateway;
            int alternativePrefix = originalPrefix;

            try
            {
                // A missing or empty parameter throws ConfigurableParameterException and skips the
                // next line. A present but invalid value still counts as configured and fails
                // later through success.
                alternativeIp = m_engine.Config.GetStringOrThrowIfEmpty("Network.AlternativeIPAddress");
                atLeastOneSettingChangeIsConfigured = true;
                if (!Helpers.ValidateIpAddress(alternativeIp))
                {
                    success = false;
                    LogFailure($"The provided alternative IP Address: {alternativeIp} is invalid. Please enter a valid IP Address");
                }
            }
            catch (ConfigurableParameterException)
            {
                LogWarning($"No alternative IP has been provided in the configurable parameters. Ip address won't be changed");
            }
            try
            {
                alternativeGateway = m_engine.Config.GetStringOrThrowIfEmpty("Network.AlternativeDefaultGateway");
                atLeastOneSettingChangeIsConfigured = true;
                if (!Helpers.ValidateIpAddress(alternativeGateway))
                {
                    success = false;
                    LogFailure($"The provided alternative Gateway: {alternativeGateway} is invalid. Please enter a valid Gateway");
                }
            }
            catch (ConfigurableParameterException)
            {
                LogWarning($"No alternative Gateway has been provided in the configurable parameters. Gateway won't be changed");
            }
            // The address the engine uses to reach the unit chooses the mode. IPv4 uses a subnet
            // mask, and any other family uses a prefix length. An unparsable address fails the
            // test before anything is changed.
            if (IPAddress.TryParse(unitConfig.IPAddress, out var ipAddress))
            {
                if (ipAddress.AddressFamily == AddressFamily.InterNetwork)
                {
                    try
                    {
                        alternativeSubnetMask = m_engine.Config.GetStringOrThrowIfEmpty("Network.AlternativeSubnetMask");
                        atLeastOneSettingChangeIsConfigured = true;
                        if (!Helpers.ValidateIpAddress(alternativeSubnetMask))
                        {
                            success = false;
                            LogFailure($"The provided alternative Subnet Mask: {alternativeSubnetMask} is invalid. Please enter a valid subnet mask");
                        }
                    }
                    catch (ConfigurableParameterException)
                    {
                        LogWarning($"No alternative subnet mask has been provided in the configurable parameters. Subnet mask won't be changed");
                    }
                }
                else
                {
                    // GetInt is not wrapped in a catch here, so -1 is the value treated as not
                    // provided.
                    alternativePrefix = m_engine.Config.GetInt("Network.AlternativePrefixLength");
                    if (alternativePrefix == -1)
                    {
                        LogWarning($"No alternative Prefix length has been provided in the configurable parameters. Prefix length won't be changed");
                    }
                    else if (alternativePrefix < 0 || alternativePrefix > 128)
                    {
                        atLeastOneSettingChangeIsConfigured = true;
                        success = false;
                        LogWarning($"The provided alternative prefix is invalid. Please enter a valid prefix");
                    }
                    else
                    {
                        atLeastOneSettingChangeIsConfigured = true;
                        alternativeSubnetMask = null; // the prefix length is sent instead
                    }
                }
            }
            else
            {
                result.Status = ResultStatus.Failed;
                LogFailure("There is a problem with the unit's network configuration. Please check the unit's webpage");
                return;
            }
            // This check comes before the validity check, so having nothing configured is reported
            // on its own even though success is still true.
            if (!atLeastOneSettingChangeIsConfigured)
            {
                result.Status = ResultStatus.Failed;
                LogFailure("No alternative network configuration has been provided. Please enter an alternative configuration");
                return;
            }
            if (!success)
            {
                result.Status = ResultStatus.Failed;
                LogFailure("The alternative network configuration is invalid. Please enter a different alternative configuration");
                return;
            }
            // For example, if only the IP is configured and it equals the current IP, all four
            // pairs match and the test fails without rebooting.
            if (alternativeIp == originalIp &&
                alternativeSubnetMask == originalSubnetMask &&
                alternativeGateway == originalGateway &&
                alternativePrefix == originalPrefix)
            {
                result.Status = ResultStatus.Failed;
                LogFailure("The current and alternative network configurations are the same. Please enter an alternative configuration");
                LogInfo($"Current Network configuration: IpAddress:{originalIp}, Gateway:{originalGateway}, Subnet: {originalSubnetMask}");
                LogInfo($"Alternative Network configuration: IpAddress:{alternativeIp}, Gateway:{alternativeGateway}, Subnet: {alternativeSubnetMask}");
                return;
            }

            // DHCP is not disabled by a separate call; every apply passes enableDhcp as false.
            if (originalDHCP)
            {
                LogInfo("Dhcp is enabled on the unit. It will be disabled to run this test and enabled again when the test is completed");
            }

            // Change network settings with the alternative configuration and reboot the unit
            m_engine.SetProgress("ChangeNetworkSettings > SetConfig", 10);
            LogInfo("Changing network settings to their alternative values and rebooting the unit");
            if (await ChangeAndSetNetworkSettingsWithReboot(alternativeIp, alternativeSubnetMask, alternativeGateway, alternativePrefix, false, cancellationToken))
            {
                LogInfo("Successfully changed network configuration");
                // The reboot and the wait for the unit already happened inside the helper, so both
                // progress steps are reported together.
                m_engine.SetProgress("ChangeNetworkSettings > Rebooting unit", 20);
                m_engine.SetProgress("ChangeNetworkSettings > AddingBackUnit", 40);

                // Add back unit with the new settings
                LogInfo("Reconnecting unit with new network settings");
                // The shared unit configuration is pointed at the new address before reconnecting,
                // and is pointed back only after the restore succeeds.
                unitConfig.IPAddress = alternativeIp;
                if (await AddUnitAndGetCapsWithRetry(cancellationToken))
                {
                    // Reset Network properties on the unit
                    LogInfo("Setting network settings back to original values and rebooting the unit");
                    m_engine.ProgressStepName = "ChangeNetworkSettings > SetNetworkSettingsBack";
                    // originalPrefix is -1 here, so the original subnet mask is what gets sent
                    // back.
                    if (await ChangeAndSetNetworkSettingsWithReboot(originalIp, originalSubnetMask, originalGateway, originalPrefix, false, cancellationToken))
                    {
                        // If the restore fails, unitConfig.IPAddress is left at the alternative
                        // address.
                        unitConfig.IPAddress = originalIp;
                        LogInfo("Network settings were successfully changed back to their original values.");
                        LogInfo("Reconnecting the unit with original network configuration");
                        m_engine.SetProgress("ChangeNetworkSettings > Reconnecting Unit", 70);
                        if (await AddUnitAndGetCapsWithRetry(cancellationToken))
                        {
                            LogInfo("Unit was added back with original network configuration");
                        }
                        else
                        {
                            result.Status = ResultStatus.Failed;
                            LogFailure($"Could not add the unit back with old IP address: {unitConfig.IPAddress}");
                        }
                    }
                    else
                    {
                        result.Status = ResultStatus.Failed;
                        LogFailure("Could not set network settings back to their original values");
                    }
                }
                else
                {
                    // In this rollback path the status stays Failed whatever the rollback outcome;
                    // the outcome is only logged.
                    result.Status = ResultStatus.Failed;
                    LogFailure($"Could not add the unit back with alternative IP address: {unitConfig.IPAddress}");
                    LogInfo("Changing network settings to original values");
                    if (await ChangeAndSetNetworkSettingsWithReboot(originalIp, originalSubnetMask, originalGateway, originalPrefix, false, cancellationToken))
                    {
                        unitConfig.IPAddress = originalIp;
                        LogInfo($"Trying to add unit back with original IP address: {unitConfig.IPAddress}");
                        if (await AddUnitAndGetCapsWithRetry(cancellationToken))
                        {
                            LogInfo($"Added the unit with its original IP: {unitConfig.IPAddress}");
                        }
                        else
                        {
                            LogFailure($"Could not add the unit with its original IP address: {unitConfig.IPAddress}");
                            LogFailure("Please check the unit's webpage and validate its network configuration");
                        }
                    }
                    else
                    {
                        LogFailure("Network settings could not be set back to thier original values");
                    }
                }
            }
            else
            {
                result.Status = ResultStatus.Failed;
                LogFailure("Failed to change network settings.");
            }

            // This runs after every path that changed the unit. The early returns above happen
            // before any change, so DHCP is never touched on those paths.
            if (originalDHCP)
            {
                LogInfo("Setting DHCP back to enabled on the unit");
                SetConfigParams setConfigParams = new SetConfigParams { EntityGuid = m_unitCaps.Guid };
                // originalDHCP is always true inside this block.
                setConfigParams.Params.Add(new ParamValuePair(ParameterType.DHCP, originalDHCP));
                ExtensionWrapperResult dhcpResult = await m_extensionWrapper.SetConfigAsync(setConfigParams, cancellationToken);
                if (dhcpResult.Succeeded)
                {
                    LogInfo("DHCP is enabled on the unit");
                }
                else
                {
                    LogWarning($"Could not reset DHCP to enabled on the unit: {dhcpResult.GetDetails()}");
                }
            }
        }

        /// <summary>
        /// Sets the new network configuration to the unit and reboots it.
        /// </summary>
        private async Task<bool> ChangeAndSetNetworkSettingsWithReboot(string ipAddress, string subnetMask, string gateway, int prefixLength, bool enableDhcp, CancellationToken cancellationToken)
        {
            // Both values are read before the request is built, so a bad wait setting throws
            // before the unit is changed.
            int waitOnUnitNumberOfTries = m_engine.Config.GetInt("Network.WaitOnUnitNumberOfTries");
            int waitOnUnitTimeOut = m_engine.Config.GetInt("Network.WaitOnUnitTimeOut");
            SetConfigParams setConfigParams = new SetConfigParams { EntityGuid = m_unitCaps.Guid };
            // Null or empty values are left out of the request, so the unit keeps its current
            // setting for that field.
            if (!string.IsNullOrEmpty(ipAddress))
            {
                setConfigParams.Params.Add(new ParamValuePair(ParameterType.IPAddress, ipAddress));
            }
            if (!string.IsNullOrEmpty(gateway))
            {
                setConfigParams.Params.Add(new ParamValuePair(ParameterType.Gateway, gateway));
            }
            if (!string.IsNullOrEmpty(subnetMask))
            {
                setConfigParams.Params.Add(new ParamValuePair(ParameterType.SubnetMask, subnetMask));
            }
            else if (prefixLength >= 0)
            {
                // The prefix length is carried in the last octet of the mask text. If the mask is
                // empty and the prefix is -1, no mask or prefix is sent at all.
                setConfigParams.Params.Add(new ParamValuePair(ParameterType.SubnetMask, $"0.0.0.{prefixLength}"));
            }

            // DHCP is always sent, so every apply sets DHCP explicitly, here to the caller's
            // enableDhcp value.
            setConfigParams.Params.Add(new ParamValuePair(ParameterType.DHCP, enableDhcp));
            ExtensionWrapperResult result = await m_extensionWrapper.SetConfigAsync(setConfigParams, cancellationToken);
            if (result.Succeeded)
            {
                // Whether the unit came back is judged only by WaitOnUnit pinging the address
                // passed in, not by this call.
                await m_extensionWrapper.RebootUnitAsync(m_unitCaps.Guid);

                return await WaitOnUnit(ipAddress, waitOnUnitNumberOfTries, waitOnUnitTimeOut, cancellationToken);
            }
            else
            {
                LogFailure(result.GetDetails());
                return false;
            }
        }

        // Pings ipAddress up to numberOfTries times, each with a timeOut in milliseconds, and
        // returns true on the first successful reply.
        private async Task<bool> WaitOnUnit(string ipAddress, int numberOfTries, int timeOut, CancellationToken cancellationToken)
        {
            // Yielding first returns control to the caller before the blocking synchronous
            // Ping.Send calls begin.
            await Task.Yield();
            int tryCount = 0;
            using Ping pingSender = new Ping();
            PingReply pingReply = null;
            do
            {

                cancellationToken.ThrowIfCancellationRequested();
                // The count goes down from numberOfTries. With 3 tries it logs 3, 2 and then 1
                // tries left.
                Log($"Trying to Ping... {numberOfTries - tryCount} tries left");

                // Send a ping
                pingReply = pingSender.Send(ipAddress, timeOut);

                if (pingReply != null && pingReply.Status == IPStatus.Success)
                {
                    break;
                }

            } while (++tryCount < numberOfTries);

            // A null reply, which only happens if no ping ever set it, is logged as "failed".
            Log("Ping... " + (pingReply?.Status.ToString() ?? "failed"));
            return pingReply?.Status == IPStatus.Success;

        }
    }
}
