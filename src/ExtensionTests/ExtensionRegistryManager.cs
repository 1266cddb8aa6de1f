/*
 * Writes registry and driver settings that the extensions read, all under HKEY_LOCAL_MACHINE. Init
 * applies them in a fixed order: the capability extraction path, two values taken from the global
 * configurable parameters, NTP drift settings, the command port and protocol, and a driver logging
 * setting. Most values go through one private helper, which opens or creates the key at the path
 * given to the constructor. It logs any error instead of throwing, so one failed write does not
 * stop the others.
 */
using Genetec.UnitCertificationTool.Utils;
using Genetec.UnitCertificationTool.Utils.Configurable;
using Genetec.UnitCertificationTool.Utils.Logging;
using Microsoft.Win32;
using System;

namespace ExtensionTests
{
    class ExtensionRegistryManager
    {
        private const string ExtractionRegistryValue = "UnitCapabilitiesExtractionPath";
        private const string RefuseUnsecureAuthenticationRegKeyItemName = "RefuseUnsecureAuthentication";
        private const string TlsOptionsRegKeyItemName = "HttpsOptions";
        private const string NtpTimeDriftThresholdRegKeyItemName = "NtpTimeDriftThreshold";
        private const string NtpTimeDriftThrowOnStateChangeRegKeyItemName = "NtpTimeDriftOnlyThrowOnStateChange";
        private const string CommandProtocolRegKeyItemName = "CommandProtocol";
        private const string CommandProtocolRegKeyItemValue = "HTTP";
        private const string CommandPortRegKeyItemName = "CommandPort";
        private const int CommandPortRegKeyItemValue = 80;

        private string m_registryKeyPath;

        public ExtensionRegistryManager(string registryKeyPath)
        {
            m_registryKeyPath = registryKeyPath;
        }

        /// <summary>
        /// Init has to run before the extensions are loaded for these values to matter. Each step
        /// handles its own errors, so all of them are attempted.
        /// </summary>
        public void Init()
        {
            SetExtensionDllsPath();
            SetRefuseUnsecureAuthenticationFlag();
            SetHttpsOptionsFlag();
            EnableNtpTimeDrift();
            SetCommandPort();
            SetCommandProtocol();
            EnableTelnetInOnvif();
        }

        private void EnableTelnetInOnvif()
        {
            var settings = new System.Collections.Generic.Dictionary<String, String>
            {
                { "UseTelnetLoggers", "true" },
            };
            // This passes the settings to the common driver settings, not to the registry.
            Genetec.DeviceIntegration.Drivers.Common.DriversSettings.Initialize(settings);
        }

        public void SetExtensionDllsPath()
        {
            try
            {
                // Registry.SetValue creates the key if it is missing. Access-denied and security
                // errors are ignored silently here, not logged.
                Registry.SetValue("HKEY_LOCAL_MACHINE\\" + ExtensionWrapper.ExtensionWrapperBase.ExtractionRegistryKey,
                    ExtractionRegistryValue, Helpers.GetExecutablePath());
            }
            catch (UnauthorizedAccessException)
            {
            }
            catch (System.Security.SecurityException)
            {
            }
        }

        public void SetRefuseUnsecureAuthenticationFlag()
        {
            var regKeyItemName = RefuseUnsecureAuthenticationRegKeyItemName; // As a DWORD
            // The boolean setting is stored as 1 for true and 0 for false.
            var regKeyItemValue = Convert.ToInt32(GlobalConfigurableParameters.GetInstance().GetBoolean("Extension.RefuseUnsecureAuthentication"));

            SetExtensionRegistryItem(regKeyItemName, regKeyItemValue);
        }

        public void SetHttpsOptionsFlag()
        {
            var regKeyItemName = TlsOptionsRegKeyItemName; // As a DWORD
            var regKeyItemValue = GlobalConfigurableParameters.GetInstance().GetInt("Extension.HttpsOptions");

            SetExtensionRegistryItem(regKeyItemName, regKeyItemValue);
        }

        public void EnableNtpTimeDrift()
        {
            // The threshold is a fixed 1000. The second value is written as false, which is stored
            // as a DWORD.
            SetExtensionRegistryItem(NtpTimeDriftThresholdRegKeyItemName, 1000);
            SetExtensionRegistryItem(NtpTimeDriftThrowOnStateChangeRegKeyItemName, false);
        }

        public void SetCommandPort()
        {
            SetExtensionRegistryItem(CommandPortRegKeyItemName, CommandPortRegKeyItemValue);
        }

        public void SetCommandProtocol()
        {
            SetExtensionRegistryItem(CommandProtocolRegKeyItemName, CommandProtocolRegKeyItemValue);
        }

        private void SetExtensionRegistryItem(string regKeyItemName, Action<RegistryKey> setRegistryAction)
        {
            RegistryKey regKey = null;
            try
            {
                // The key is opened writable first and only created if that returns null. A null
                // result from both ends up as the logged exception below.
                regKey = Registry.LocalMachine.OpenSubKey(m_registryKeyPath, true)
                    ?? Registry.LocalMachine.CreateSubKey(m_registryKeyPath);

                if (regKey == null)
                {
                    throw new Exception("Failed to open or create the key " + m_registryKeyPath + " in the registry");
                }

                setRegistryAction(regKey);
            }
            catch (Exception ex)
            {
                // Every failure, including the action's SetValue call, is logged and swallowed, so
                // callers get no error back.
                GlobalLogger.Log(ex);
            }
            finally
            {
                // The key is closed whether the write succeeded or failed.
                if (regKey != null)
                {
                    regKey.Close();
                }
            }
        }

        private void SetExtensionRegistryItem(string regKeyItemName, int regKeyItemValue)
        {
            SetExtensionRegistryItem(regKeyItemName, (regKey) =>
            {
                regKey.SetValue(regKeyItemName, regKeyItemValue, RegistryValueKind.DWord);
            });
        }

        private void SetExtensionRegistryItem(string regKeyItemName, bool regKeyItemValue)
        {
            SetExtensionRegistryItem(regKeyItemName, (regKey) =>
            {
                regKey.SetValue(regKeyItemName, regKeyItemValue, RegistryValueKind.DWord);
            });
        }

        private void SetExtensionRegistryItem(string regKeyItemName, string regKeyItemValue)
        {
            SetExtensionRegistryItem(regKeyItemName, (regKey) =>
            {
                regKey.SetValue(regKeyItemName, regKeyItemValue, RegistryValueKind.String);
            });
        }

    }
}
