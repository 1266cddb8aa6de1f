/*
 * Checks that a unit's capabilities include metadata streams and that each stream is tied, through
 * its OwnerInterfaceId parameter, to an entity present in the same unit caps. The per-stream
 * checks run on a worker task, which logs success or failure for each stream. The outcomes fold
 * into one result: NotSupported when there are no streams, Failed if any stream fails, Aborted on
 * cancellation, and Success otherwise. Concrete suites derive from this abstract class and pass
 * the engine through.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.Enums;
using Genetec.UnitCertificationTool.CertificationTestEngine;
using Genetec.UnitCertificationTool.Utils;

namespace ExtensionTests.Metadata
{
    [TestSuiteDescription(
        Name = "Metadata Suite",
        Description = "Test metadata stream.",
        Path = "Metadata",
        Order = 10)]
    public abstract class MetadataTestSuite : ExtensionTestSuite
    {
        protected MetadataTestSuite(TestEngine engine) : base(engine)
        {
        }

        /// <summary>
        /// These values feed the Order of the test descriptions, and Undefined is 0.
        /// </summary>
        protected enum TestOrder
        {
            Undefined = 0,
            MetadataCaps = 1
        }

        [TestDescription(
            Name = "MetadataCaps",
            Description = "This test case simply verifies that the unit supports metadata and does so for every encoder.\n\n",
            RequirementLevel = TestRequirementLevel.Mandatory,
            Order = (int)TestOrder.MetadataCaps,
            RequiredCaps = "Always",
            ExtensionOrDriverBased = true)]
        public async Task<AbsTestResult> MetadataCaps(CancellationToken cancellationToken)
        {
            TestResult result = new TestResult(GetTestSuiteNameAttribute(), GetTestDescription());
            result.Status = ResultStatus.Success;
            try
            {
                var metadataStreamCaps = m_unitCaps.GetSubEntityCapsList(EntityType.MetadataStream);
                if (metadataStreamCaps == null || !metadataStreamCaps.Any())
                {
                    LogNotSupported("No metadata stream found in the unit capabilities.");
                    result.Status = ResultStatus.NotSupported;
                    return result;
                }

                // The lambda captures and changes both locals, and they are read only after the
                // await, once the task has finished.
                bool success = true;
                int index = 0;
                await Task.Run(() =>
                {
                    foreach (var entityCaps in metadataStreamCaps)
                    {
                        // Incremented before the null check so that the 1-based number in messages
                        // matches the stream's position in the list.
                        ++index;
                        if (entityCaps?.Params == null)
                        {
                            success = false;
                            LogFailure(string.Format("Metadata stream {0} has no configuration parameters.", index));
                            continue;
                        }

                        Log(string.Format("Testing metadata stream {0}", index));
                        string guid = null;
                        // A missing or empty OwnerInterfaceId fails this stream. A present value
                        // goes to Guid.Parse, which throws on malformed text; that exception comes
                        // out of the await, and the catch below turns it into the result.
                        if (entityCaps.Params.TryGetValue(ParameterType.OwnerInterfaceId, out guid) && !string.IsNullOrEmpty(guid))
                        {
                            // The lookup is by Guid alone and does not check the entity type, so
                            // any sub-entity with that Guid counts as the linked encoder.
                            var captureDeviceCaps = m_unitCaps.GetSubEntityCapsFromGuid(Guid.Parse(guid));
                            if (captureDeviceCaps != null)
                            {
                                LogSuccess(string.Format(
                                    "Successfully found metadata stream '{0}'.{1}This metadata stream is linked to video encoder '{2}'",
                                    entityCaps.Guid,
                                    Environment.NewLine,
                                    captureDeviceCaps.Guid));
                            }
                            else
                            {
                                success = false;
                                LogFailure(string.Format(
                                    "Could not link metadata stream '{0}' with video encoder '{1}', the video encoder was not found.",
                                    entityCaps.Guid,
                                    guid));
                            }
                        }
                        else
                        {
                            success = false;
                            LogFailure(string.Format(
                                "Could not get the video encoder attached to the metadata stream '{0}'.",
                                entityCaps.Guid));
                        }
                    }
                }, cancellationToken);

                // The loop never reads the token, so a cancellation during the run still lets
                // every stream be checked, and the run is marked Aborted only afterwards. A token
                // already cancelled before the task starts makes the await throw instead, and that
                // goes to the catch.
                if (cancellationToken.IsCancellationRequested)
                {
                    result.Status = ResultStatus.Aborted;
                    return result;
                }

                result.Status = success ? ResultStatus.Success : ResultStatus.Failed;
            }
            catch (Exception ex)
            {
                TestCaseException.GenericHandler(this, ex, result);
            }

            return result;
        }
    }
}
