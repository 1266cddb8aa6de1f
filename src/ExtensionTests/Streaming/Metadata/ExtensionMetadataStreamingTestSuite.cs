using Genetec.UnitCertificationTool.CertificationTestEngine;

namespace ExtensionTests.Streaming.Metadata
{
    /// <summary>
    /// Metadata streaming suite run through the extension.
    /// </summary>
    public class ExtensionMetadataStreamingTestSuite : MetadataStreamingTestSuite
    {
        /// <summary>
        /// Concrete suite. Every test comes from MetadataStreamingTestSuite.
        /// </summary>
        public ExtensionMetadataStreamingTestSuite(TestEngine engine)
            : base(engine)
        {
        }
    }
}
