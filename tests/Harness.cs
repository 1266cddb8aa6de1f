using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Genetec.Simulation;
using Genetec.UnitCertificationTool.CertificationTestEngine;
using Genetec.UnitCertificationTool.Utils.Configurable;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ExtensionTests.Tests
{
    /// <summary>Runs suites through the engine stand-in over simulated units that each test describes.</summary>
    public static class Harness
    {
        /// <summary>
        /// Data files are read from the Data folder beside the test assembly.
        /// </summary>
        public static string DataPath(string name) => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", name);

        /// <summary>Loads a unit description from tests' data, for the test to change before starting it.</summary>
        public static UnitDescription Describe(string file = "DefaultUnit.xml")
        {
            using (var stream = File.OpenRead(DataPath(file)))
                return (UnitDescription)new XmlSerializer(typeof(UnitDescription)).Deserialize(stream);
        }

        /// <summary>An engine over the default parameters, with these changed, and no unit started by it.</summary>
        public static TestEngine Engine(params string[] nameValuePairs)
        {
            // The DefaultUnit.xml value is blanked so that the engine starts no unit of its own.
            // The unit is the one each test starts.
            string text = File.ReadAllText(DataPath("parameters.xml")).Replace("Value=\"DefaultUnit.xml\"", "Value=\"\"");
            // Each engine gets its own copy of the parameters, so changes made by one test never
            // reach another.
            string path = Path.Combine(Path.GetTempPath(), $"parameters_{Guid.NewGuid():N}.xml");
            File.WriteAllText(path, text);
            var engine = new TestEngine(path);
            // Names and values alternate. A trailing name without a value is ignored.
            for (int i = 0; i + 1 < nameValuePairs.Length; i += 2)
                ((ConfigurableParameters)engine.Config).Set(nameValuePairs[i], nameValuePairs[i + 1]);
            return engine;
        }

        public static List<AbsTestResult> Run<TSuite>(TestEngine engine) where TSuite : AbsTestSuite
            => engine.RunSuiteAsync(typeof(TSuite)).GetAwaiter().GetResult();

        /// <summary>
        /// Single throws when no result, or more than one, has this test name.
        /// </summary>
        public static AbsTestResult Result(this List<AbsTestResult> results, string testName) => results.Single(r => r.TestName == testName);
    }

    /// <summary>Stops every simulated unit that a test started.</summary>
    public abstract class UnitTestBase : IDisposable
    {
        private readonly List<SimulatedUnit> m_units = new List<SimulatedUnit>();

        protected SimulatedUnit Start(UnitDescription description)
        {
            var unit = new SimulatedUnit(description);
            m_units.Add(unit);
            return unit;
        }

        /// <summary>
        /// Every unit started through Start is stopped here, in start order.
        /// </summary>
        public void Dispose() => m_units.ForEach(u => u.Dispose());
    }
}
