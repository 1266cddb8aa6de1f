using Genetec.UnitCertificationTool.CertificationTestEngine;

namespace ExtensionTests.General
{
    /// <summary>
    /// General suite run through the extension.
    /// </summary>
    public class ExtensionGeneralTestSuite : GeneralTestSuite
    {
        /// <summary>
        /// Uses the engine-only base constructor. No encoder command tester is built, so
        /// SendEncoderCommand reports NotSupported.
        /// </summary>
        public ExtensionGeneralTestSuite(TestEngine engine)
            : base(engine)
        {
        }
    }
}
