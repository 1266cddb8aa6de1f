namespace ExtensionTests
{
    using ExtensionTests;
    using ExtensionWrapper;
    using Genetec.UnitCertificationTool.CertificationTestEngine;
    using Genetec.UnitCertificationTool.Utils;
    using Genetec.DeviceIntegration.UnitDrivers.Interfaces.Enums;
    using Genetec.DeviceIntegration.UnitDrivers.Interfaces.XmlInterface;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// A test suite that tests replying to a config command.
    /// </summary>
    public class SetConfigTestSuite : ExtensionTestSuite
    {
        /// <summary>
        /// List of capabilities of every entity of the tested types in the DeviceUnit.
        /// </summary>
        /// <value>List of EntityCaps</value>
        protected List<EntityCaps> m_entityCaps;

        /// <summary>
        /// List of entity types to be tested
        /// </summary>
        protected List<EntityType> m_entityTypes;

        /// <summary>
        /// Initializes a new instance of the <see cref="SetConfigTestSuite"/> class.
        /// </summary>
        /// <param name="engine">The engine.</param>
        public SetConfigTestSuite(TestEngine engine): base(engine)
        {   
        }

        /// <summary>
        /// The benefit of the SetConfigTestSuite is that it can take the time to parse the caps to ease the child test suites.
        /// </summary>
        public override async System.Threading.Tasks.Task SetupAsync(CancellationToken cancellationToken)
        {
            // m_entityTypes must be non-null when this runs. SelectMany throws on a null source,
            // after the base setup has already completed.
            await base.SetupAsync(cancellationToken);

            // Verify cancellation token.
            cancellationToken.ThrowIfCancellationRequested();

            // Populate m_entityCaps with the list of every capabilities of any entityTypes specified in this.entityTypes and concatenate that list.
            this.m_entityCaps = this.m_entityTypes.SelectMany(entityType => m_unitCaps.GetSubEntityCapsList(entityType)).ToList();
        }

        /// <summary>
        /// Runs the given config test on every entity of the given type.
        /// </summary>
        protected virtual async Task<AbsTestResult> SetConfigTest(EntityType entityType, CancellationToken cancellationToken, Func<EntityCaps, StringBuilder, Task<AbsTestResult>> test)
        {
            // Declare tests results
            var testResult = this.BuildCompositeTestResult();

            // Make sure telnet traces are setup.
            this.SetTelnetTraces(this.GetTestDescription().Order, cancellationToken);

            StringBuilder telnetTrace = new StringBuilder();
            try
            {
                // There are three outcomes. When entities of this type exist, each is tested. A
                // non-null list with none of this type reports NotSupported. A null list reports
                // Failed.
                if (this.m_entityCaps != null && this.m_entityCaps.Any(caps => caps.Type == entityType))
                {
                    await this.m_telnetTraceRecorder.Start();

                    // Integer division. With 3 entities the step is 33, so the steps add up to 99,
                    // not 100. The Any check above guarantees a count of at least 1, so this never
                    // divides by zero.
                    m_engine.ProgressStep = 100 / this.m_entityCaps.Count(caps => caps.Type == entityType);

                    foreach (var entityCap in this.m_entityCaps.Where(caps => caps.Type == entityType))
                    {
                        // Verify cancellation token.
                        cancellationToken.ThrowIfCancellationRequested();

                        this.LogAppend(string.Format("Testing {0} {1}", entityType, entityCap.Name));
                        // One StringBuilder is shared by every entity test, so all of them append
                        // to the same trace.
                        testResult.AddIntermediateResult(await test(entityCap, telnetTrace));

                        // No need to test others entity caps of the same type if there's no support to get config
                        if (this.MustBeInterrupted(testResult))
                        {
                            // The finally block still stops the recorder on this early return.
                            // PrintTelnetTracesAsync below is skipped on this path.
                            return testResult;
                        }
                    }
                }
                else if (this.m_entityCaps != null)
                {
                    this.LogNotSupported(string.Format("{0} capabilities list is empty.", entityType), 1);
                    testResult.AddIntermediateResult(this.BuildTestResult(ResultStatus.NotSupported));
                }
                else
                {
                    this.LogFailure(string.Format("{0} capabilities list is null.", entityType), 1);
                    testResult.AddIntermediateResult(this.BuildTestResult(ResultStatus.Failed));
                }
            }
            catch (Exception e)
            {
                // Any exception, cancellation included, is passed to GenericHandler together with
                // the composite result.
                TestCaseException.GenericHandler(this, e, testResult);
            }
            finally
            {
                // Stop runs on every exit path: normal completion, the early return and
                // exceptions.
                if (this.m_telnetTraceRecorder != null)
                {
                    await this.m_telnetTraceRecorder.Stop();
                }
            }

            // Failed and Warning are combined into one flag set for this call.
            await this.PrintTelnetTracesAsync(ResultStatus.Failed | ResultStatus.Warning);

            // Return results
            return testResult;
        }
    }
}
