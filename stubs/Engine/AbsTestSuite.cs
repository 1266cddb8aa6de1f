// Stand-in for the host's generic suite base: logging, result builders and the running test's description.
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Genetec.UnitCertificationTool.Utils.Logging;

namespace Genetec.UnitCertificationTool.CertificationTestEngine
{
    public abstract class AbsTestSuite : ILogger
    {
        protected TestEngine m_engine;
        private StringBuilder m_log = new StringBuilder();

        protected AbsTestSuite(TestEngine engine)
        {
            m_engine = engine;
        }

        /// <summary>The level of the details that the extended log shows.</summary>
        protected int MinimumExtentedLogLevel => 1;

        public bool InterruptAtFirstError { get; set; }

        /// <summary>The firmware version that the suite read from the unit, for the report.</summary>
        public DeviceIntegration.UnitDrivers.Interfaces.XmlInterface.Parameter CameraFirmwareVersion { get; set; }

        internal TestDescriptionAttribute CurrentTest { get; set; }

        public virtual Task SetupAsync(CancellationToken cancellationToken) => Task.CompletedTask;

        public TestDescriptionAttribute GetTestDescription() => CurrentTest;

        public TestSuiteDescriptionAttribute GetTestSuiteNameAttribute() => GetType().GetCustomAttribute<TestSuiteDescriptionAttribute>(true);

        public bool MustBeInterrupted(AbsTestResult result) => InterruptAtFirstError && result.Status.HasFlag(ResultStatus.Failed);

        public TestResult BuildTestResult(ResultStatus status) => new TestResult(GetTestSuiteNameAttribute(), GetTestDescription()) { Status = status };

        public CompositeTestResult BuildCompositeTestResult() => new CompositeTestResult(GetTestSuiteNameAttribute(), GetTestDescription());

        public string GetTemporaryDirectory()
        {
            string path = Path.Combine(Path.GetTempPath(), "ExtensionTests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        public void OnTestEvent(object sender, TestEventInfo info) => Log($"{info.Type} ({info.Level}): {info.Message}");

        internal void BeginLog() => m_log = new StringBuilder();

        internal string EndLog() => m_log.ToString();

        public void Log(string message, int outputLevel = 0)
        {
            lock (m_log)
                m_log.AppendLine(new string(' ', 2 * outputLevel) + message);
        }

        public void LogAppend(string message, int outputLevel = 0) => Log(message, outputLevel);

        public void LogInfo(string message, int outputLevel = 0) => Log("INFO: " + message, outputLevel);

        public void LogSuccess(string message, int outputLevel = 0) => Log("SUCCESS: " + message, outputLevel);

        public void LogWarning(string message, int outputLevel = 0) => Log("WARNING: " + message, outputLevel);

        public void LogError(string message, int outputLevel = 0) => Log("ERROR: " + message, outputLevel);

        public void LogFailure(string message, int outputLevel = 0) => Log("FAILURE: " + message, outputLevel);

        public void LogInternalFailure(string message) => LogFailure(message);

        public void LogNotSupported(string message, int outputLevel = 0) => Log("NOT SUPPORTED: " + message, outputLevel);

        public void LogTelnetTrace(string trace)
        {
            if (!string.IsNullOrEmpty(trace))
                Log("Telnet traces:" + Environment.NewLine + trace);
        }

        public CompositeTestResult BuildCompositeTestResultWithAtLeastOneSuccess() => new AtLeastOneSuccessCompositeTestResult(GetTestSuiteNameAttribute(), GetTestDescription());
    }
}
