// The host's part: loads the parameters, creates the engine stand-in, runs the named suites and prints results.
using System;
using System.Linq;
using Genetec.UnitCertificationTool.CertificationTestEngine;

namespace RunSuites
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            // The program needs the parameters file and at least one suite name, and exits with
            // code 2 otherwise, which keeps a usage error apart from the code 1 used for failures.
            if (args.Length < 2)
            {
                Console.Error.WriteLine("Usage: RunSuites <parameters.xml> <suite>...");
                return 2;
            }

            var engine = new TestEngine(args[0]);
            // Suites are found by reflection in the assembly that defines ExtensionTestSuite: each
            // non-abstract type there that derives from AbsTestSuite is a candidate.
            var suites = typeof(ExtensionTests.ExtensionTestSuite).Assembly.GetTypes()
                .Where(t => !t.IsAbstract && typeof(AbsTestSuite).IsAssignableFrom(t)).ToList();
            int failures = 0;
            foreach (string name in args.Skip(1))
            {
                // A name matches a suite's simple type name or the Path of its
                // TestSuiteDescriptionAttribute, so several suites can match one name, and all of
                // them run.
                var matching = suites.Where(t => t.Name == name || (Attribute.GetCustomAttribute(t, typeof(TestSuiteDescriptionAttribute)) as TestSuiteDescriptionAttribute)?.Path == name).ToList();
                // An unknown name counts as one failure, so the exit code becomes 1, but the
                // remaining names still run.
                if (!matching.Any())
                {
                    Console.Error.WriteLine($"No suite named {name}.");
                    failures++;
                }
                foreach (var suite in matching)
                {
                    Console.WriteLine($"=== {suite.Name}");
                    // Blocking on each run makes the suites run one after another, and
                    // GetAwaiter().GetResult() rethrows an exception as it is rather than wrapped
                    // in an AggregateException.
                    foreach (var result in engine.RunSuiteAsync(suite).GetAwaiter().GetResult())
                    {
                        Console.WriteLine($"--- {result.TestName}: {result.Status}");
                        // A result counts as a failure when its status has the Failed flag set.
                        if (result.Status.HasFlag(ResultStatus.Failed))
                            failures++;
                        Console.Write(result.Log);
                    }
                }
            }
            // Returns 0 only when every name matched a suite and no result failed.
            return failures == 0 ? 0 : 1;
        }
    }
}
