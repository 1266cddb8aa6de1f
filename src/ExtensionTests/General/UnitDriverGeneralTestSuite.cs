using ExtensionWrapper;
using Genetec.UnitCertificationTool.CertificationTestEngine;

namespace ExtensionTests.General
{
    /// <summary>
    /// General suite run through the unit driver, which also sends the encoder commands.
    /// </summary>
    public class UnitDriverGeneralTestSuite : GeneralTestSuite
    {
        /// <summary>
        /// The base suite receives an extension built from the certification name and a wrapper
        /// around this same engine.
        /// </summary>
        public UnitDriverGeneralTestSuite(TestEngine engine)
            : base(engine, new AsyncExtension(new ExtensionWrapperBase(engine.CertificationName, new TestEngineWrapper(engine))))
        {
        }
    }
}
