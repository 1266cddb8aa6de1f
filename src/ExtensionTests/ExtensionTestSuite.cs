using ExtensionTests.Streaming;
using ExtensionWrapper;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.XmlInterface;
using Genetec.UnitCertificationTool.CertificationTestEngine;
using Genetec.UnitCertificationTool.Utils.Telnet;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace ExtensionTests
{
    /// <summary>
    /// Base of every extension suite: the extension, the unit under test and its telnet traces.
    /// </summary>
    public abstract class ExtensionTestSuite : AbsTestSuite
    {
        protected ExtensionWrapperBase m_extension;
        protected AsyncExtensionWrapper m_extensionWrapper;
        protected EntityCaps m_unitCaps;
        protected Guid m_unitGuid;
        protected bool m_useHttps;
        protected bool m_addUnitWithEncryption;

        protected TelnetTraceRecorder m_telnetTraceRecorder;
        protected Dictionary<int, TraceSettings> m_tracesByTest = new Dictionary<int, TraceSettings>();
        protected Regex m_traceErrorMatch = new Regex(@"\[(Error)\]");

        protected PortProvider m_portProvider;
        protected MulticastAddressProvider m_multicastAddressProvider;

        protected ExtensionTestSuite(TestEngine engine)
            : base(engine)
        {
            m_extension = new ExtensionWrapperBase(engine.CertificationName, new TestEngineWrapper(engine));
            m_extensionWrapper = new AsyncExtensionWrapper(m_extension);
            new ExtensionRegistryManager(m_extensionWrapper.GetBaseRegistry()).Init();
            InitializeTraces();
            StreamingHelpers.InitPortAndMulticastAddressProviders(engine.Config, ref m_multicastAddressProvider, ref m_portProvider);
        }

        /// <summary>
        /// True when the unit is addressed in IPv6.
        /// </summary>
        protected bool IsIPv6Unit => IPAddress.TryParse(m_engine.GetUnitConfig().IPAddress, out var address) && address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6;

        /// <summary>
        /// Adds the unit and reads its capabilities before the tests.
        /// </summary>
        public override async Task SetupAsync(CancellationToken cancellationToken)
        {
            if (!await AddUnitAndGetCaps(cancellationToken))
            {
                throw new TestSuiteException(ResultStatus.Failed, "Could not add the unit and get its capabilities.");
            }
        }

        /// <summary>
        /// Initializes the telnet traces settings of each test (code locations and severity level).
        /// </summary>
        protected virtual void InitializeTraces()
        {
            m_tracesByTest = new Dictionary<int, TraceSettings>();
        }

        /// <summary>
        /// Prepares the telnet trace recorder with the settings of the given test.
        /// </summary>
        protected void SetTelnetTraces(int testOrder, CancellationToken cancellationToken)
        {
            if (!m_tracesByTest.TryGetValue(testOrder, out var settings))
            {
                settings = new TraceSettings();
            }

            m_telnetTraceRecorder = new TelnetTraceRecorder(settings) { UnitGuid = m_unitGuid };
        }

        /// <summary>
        /// A trace that holds an error line fails.
        /// </summary>
        protected ResultStatus ParseTelnetTraces(string telnetTrace)
        {
            var errors = (telnetTrace ?? "").Split('\n').Where(line => m_traceErrorMatch.IsMatch(line)).ToList();
            foreach (var error in errors)
            {
                LogFailure("Error in telnet traces: " + error.Trim());
            }

            return errors.Any() ? ResultStatus.Failed : ResultStatus.Success;
        }

        /// <summary>
        /// Logs the recorded telnet traces, with the status of the test that they belong to.
        /// </summary>
        protected async Task PrintTelnetTracesAsync(ResultStatus status = ResultStatus.Null)
        {
            if (m_telnetTraceRecorder == null)
            {
                return;
            }

            string trace = await m_telnetTraceRecorder.GetTrace();
            if (!string.IsNullOrEmpty(trace))
            {
                LogAppend((status == ResultStatus.Null ? "Telnet traces:" : $"Telnet traces ({status}):") + Environment.NewLine + trace);
            }
        }

        /// <summary>
        /// Adds the unit and reads its capabilities into m_unitCaps.
        /// </summary>
        protected async Task<bool> AddUnitAndGetCaps(CancellationToken cancellationToken, bool extractCaps = false)
        {
            var unitConfig = m_engine.GetUnitConfig();
            m_useHttps = unitConfig.UseHttps;

            int timeout = m_engine.Config.GetInt("General.AddUnitTimeout");
            var addUnitResult = await m_extensionWrapper.AddUnitAsync(unitConfig, cancellationToken, timeout);
            cancellationToken.ThrowIfCancellationRequested();

            if (!addUnitResult.Succeeded)
            {
                IPAddress.TryParse(unitConfig.IPAddress, out var ipAddress);
                ushort.TryParse(m_useHttps ? unitConfig.HttpsPort : unitConfig.HttpPort, out var port);
                LogAddUnitFailed(ipAddress, port, addUnitResult.GetDetails(), true);
                return false;
            }

            m_unitGuid = addUnitResult.UnitGuid;
            var getCapsResult = await m_extensionWrapper.GetCapsAsync(m_unitGuid, cancellationToken);
            if (!getCapsResult.Succeeded)
            {
                LogFailure(getCapsResult.GetDetails());
                return false;
            }

            m_unitCaps = getCapsResult.UnitCaps;
            return true;
        }

        /// <summary>
        /// Sets the encryption of every video encoder, and reads the capabilities again.
        /// </summary>
        protected async Task SetEncryption(EncryptionType encryptionType, CancellationToken cancellationToken)
        {
            var response = await m_extensionWrapper.SetEncryptionAsync(m_unitCaps, encryptionType, cancellationToken);
            if (response.ErrorMessage != null)
            {
                LogInfo($"Could not set encryption {encryptionType}: {response.ErrorMessage}");
                return;
            }

            m_unitCaps = response.UnitCaps ?? m_unitCaps;
        }

        protected void LogAddUnitFailed(IPAddress ipAddress, ushort port, string details, bool isFailure)
        {
            string message = $"Could not add the unit at {ipAddress}:{port}. {details}";
            if (isFailure)
            {
                LogFailure(message);
            }
            else
            {
                LogWarning(message);
            }
        }

        /// <summary>
        /// Adds the unit and reads its capabilities, trying again while the unit does not answer (after a reboot).
        /// </summary>
        protected async Task<bool> AddUnitAndGetCapsWithRetry(CancellationToken cancellationToken, int numberOfTries = 3)
        {
            int waitTime = m_engine.Config.GetInt("General.ReconnectWaitTime");
            for (int tryCount = 1; ; tryCount++)
            {
                if (await AddUnitAndGetCaps(cancellationToken))
                {
                    return true;
                }

                if (tryCount >= numberOfTries)
                {
                    return false;
                }

                LogInfo($"Trying to add the unit again in {waitTime} ms ({numberOfTries - tryCount} tries left)");
                await Task.Delay(waitTime, cancellationToken);
            }
        }

        /// <summary>
        /// Fails the result with the exception's message, and logs it.
        /// </summary>
        protected void LogException(Exception ex, AbsTestResult result)
        {
            ExtensionExceptionHandler.HandleException(ex, result, ResultStatus.Failed);
            LogFailure(result.Details);
        }
    }
}
