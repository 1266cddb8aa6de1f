using Genetec.UnitCertificationTool.CertificationTestEngine;

namespace ExtensionTests.Metadata
{
    /// <summary>
    /// Metadata suite run through the extension.
    /// </summary>
    public class ExtensionMetadataTestSuite : MetadataTestSuite
    {
        public ExtensionMetadataTestSuite(TestEngine engine)
            : base(engine)
        {
        }
    }
}
