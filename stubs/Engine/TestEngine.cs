// Stand-in for the host's test engine: it reads the parameters, constructs suites, runs their tests in order
// and collects the results.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.XmlInterface;
using Genetec.UnitCertificationTool.Utils.Configurable;

namespace Genetec.UnitCertificationTool.CertificationTestEngine
{
    public partial class TestEngine
    {
        private readonly UnitConfig m_unitConfig;

        public TestEngine(string parametersFilePath)
        {
            var parameters = ConfigurableParameters.Load(parametersFilePath);
            Config = parameters;
            GlobalConfigurableParameters.SetInstance(parameters);
            m_unitConfig = new UnitConfig
            {
                IPAddress = Config.GetString("Unit.IPAddress"),
                HttpPort = Config.GetString("Unit.HttpPort"),
                HttpsPort = Config.GetString("Unit.HttpsPort"),
                UseHttps = Config.GetBoolean("Unit.UseHttps"),
                UserName = Config.GetString("Unit.UserName"),
                Password = Config.GetString("Unit.Password")
            };
            TestOptions.Instance.TestLogSaveLocation = Path.Combine(Path.GetTempPath(), "ExtensionTestsLogs", LogPrefix);
            Directory.CreateDirectory(TestOptions.Instance.TestLogSaveLocation);

            // The simulated units that the parameters name are started with the engine.
            foreach (var unitFile in Config.GetString("Simulator.UnitFiles").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                Genetec.Simulation.SimulatedUnit.Load(Path.Combine(Path.GetDirectoryName(parameters.FilePath), unitFile.Trim()));
        }

        public IImmutableConfigurableParameters Config { get; set; }

        public string CertificationName => Config.GetString("Extension.CertificationName");

        public string LogPrefix { get; } = DateTime.Now.ToString("yyyyMMdd_HHmmss_fff");

        public int ProgressPercentage { get; set; }
        public string ProgressStepName { get; set; }
        public int ProgressStep { get; set; }

        /// <summary>The host's option that the suites read through <see cref="AbsTestSuite.InterruptAtFirstError"/>.</summary>
        public bool InterruptAtFirstError { get; set; }

        public UnitConfig GetUnitConfig() => m_unitConfig;

        public void SetProgress(string name, int percentage)
        {
            ProgressStepName = name;
            ProgressPercentage = percentage;
        }

        public void Progress()
        {
            ProgressPercentage = Math.Min(100, ProgressPercentage + ProgressStep);
        }

        /// <summary>Constructs the suite, runs its setup, then each of its tests in order.</summary>
        public async Task<List<AbsTestResult>> RunSuiteAsync(Type suiteType, CancellationToken cancellationToken = default(CancellationToken))
        {
            var suite = (AbsTestSuite)Activator.CreateInstance(suiteType, this);
            suite.InterruptAtFirstError = InterruptAtFirstError;
            var suiteAttribute = suite.GetTestSuiteNameAttribute();
            var tests = suiteType.GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .Select(m => new { Method = m, Description = m.GetCustomAttribute<TestDescriptionAttribute>() })
                .Where(t => t.Description != null)
                .OrderBy(t => t.Description.Order)
                .ToList();

            var results = new List<AbsTestResult>();
            TestSuiteException setupException = null;
            suite.BeginLog();
            try
            {
                await suite.SetupAsync(cancellationToken);
            }
            catch (TestSuiteException e)
            {
                setupException = e;
            }
            catch (Exception e)
            {
                setupException = new TestSuiteException(ResultStatus.Failed, e.Message);
            }
            string setupLog = suite.EndLog();

            foreach (var test in tests)
            {
                AbsTestResult result;
                if (setupException != null)
                {
                    result = new TestResult(suiteAttribute, test.Description) { Status = setupException.Status, Details = setupException.Message, Log = setupLog };
                    results.Add(result);
                    continue;
                }

                suite.CurrentTest = test.Description;
                suite.BeginLog();
                try
                {
                    var task = (Task<AbsTestResult>)test.Method.Invoke(suite, new object[] { cancellationToken });
                    result = await task ?? new TestResult { Status = ResultStatus.Failed };
                }
                catch (Exception e)
                {
                    result = new TestResult();
                    TestCaseException.GenericHandler(suite, e is TargetInvocationException ? e.InnerException : e, result);
                }
                suite.CurrentTest = null;
                result.TestSuiteName = suiteAttribute?.Name;
                result.TestName = test.Description.Name;
                result.Log = suite.EndLog();
                results.Add(result);
            }
            return results;
        }

        /// <summary>The extension's XML configuration file (Extension.XmlConfigFilePath, relative to the parameters file).</summary>
        public string XmlConfigFilePath => Path.Combine(Path.GetDirectoryName(((ConfigurableParameters)Config).FilePath), Config.GetString("Extension.XmlConfigFilePath"));

        public void SetProgress(string name) => ProgressStepName = name;

        /// <summary>Waits the given seconds, showing the step and its progress.</summary>
        public async Task WaitAsync(CancellationToken cancellationToken, int seconds, string stepName)
        {
            ProgressStepName = stepName;
            for (int second = 0; second < seconds; second++)
            {
                ProgressPercentage = 100 * second / seconds;
                await Task.Delay(1000, cancellationToken);
            }
            ProgressPercentage = 100;
        }
    }
}
