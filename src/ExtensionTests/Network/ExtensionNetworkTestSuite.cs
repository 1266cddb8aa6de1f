using Genetec.UnitCertificationTool.CertificationTestEngine;

namespace ExtensionTests.Network
{
    /// <summary>
    /// Network suite run through the extension.
    /// </summary>
    public class ExtensionNetworkTestSuite : NetworkTestSuite
    {
        /// <summary>
        /// Concrete form of the abstract NetworkTestSuite. It adds no tests of its own.
        /// </summary>
        public ExtensionNetworkTestSuite(TestEngine engine)
            : base(engine)
        {
        }
    }
}
