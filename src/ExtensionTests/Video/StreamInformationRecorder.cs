/*
 * Throttles stream-information queries to a media graph. Callers may ask as often as they like,
 * but the graph is re-queried at most once per second, and the cached snapshot is returned in
 * between. Each snapshot combines the graph's stream information with its rekey and MKIS counts
 * and the encryption flag given at construction.
 */
namespace ExtensionTests.Video
{
    using Genetec.UnitCertificationTool.CertificationTestEngine;
    using Genetec.UnitCertificationTool.CertificationTestEngine.Decoding;
    using Genetec.Media.Graph;
    using System;

    public class StreamInformationRecorder
    {
        /// <summary>
        /// Delay between 2 query to graph for a new stream information.
        /// </summary>
        private readonly TimeSpan DELAY_BETWEEN_QUERY = TimeSpan.FromSeconds(1);
        private GenetecUnitCertificationGraph m_graph;
        private DateTime m_lastQuery;
        private bool m_useEncryption;
        public StreamInformation LastRecordedStreamInformation { get; private set; }

        public StreamInformationRecorder(GenetecUnitCertificationGraph graph, bool useEncryption)
        {
            this.m_graph = graph;
            this.LastRecordedStreamInformation = null;
            this.m_useEncryption = useEncryption;
        }

        /// <summary>
        /// Record a new stream information.
        /// </summary>
        /// <returns></returns>
        public StreamInformation RecordStreamInformation()
        {
            DateTime now = DateTime.Now;
            // The null check guarantees a query on the first call. Example: calls at 0.0 s, 0.4 s
            // and 1.1 s query the graph at 0.0 s and 1.1 s only, and the 0.4 s call returns the
            // 0.0 s snapshot.
            if ((this.LastRecordedStreamInformation == null) || now - this.m_lastQuery >= DELAY_BETWEEN_QUERY)
            {
                this.LastRecordedStreamInformation = new StreamInformation(
                    this.m_graph.GetStreamInformation(),
                    true,
                    true,
                    this.m_useEncryption,
                    this.m_graph.GetRekeyCount(),
                    this.m_graph.GetMkisCount(),
                    false);
                this.m_lastQuery = now;
            }
            
            return this.LastRecordedStreamInformation;
        }
    }
}
