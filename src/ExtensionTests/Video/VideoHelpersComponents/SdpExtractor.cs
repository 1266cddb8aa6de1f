using Genetec.UnitCertificationTool.CertificationTestEngine.Decoding;
using Genetec.UnitCertificationTool.Utils.Telnet;
using ExtensionTests.Repository;
using ExtensionTests.Streaming;
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace ExtensionTests.Video.VideoHelpersComponents
{
    /// <summary>
    /// Extracts the SDP information from the telnet traces about a unit.
    /// </summary>
    internal sealed class SdpExtractor
    {
        // Fields
        private bool m_isSdpExtracted;
        private string m_rawSdp = string.Empty;
        private CancellationToken m_cancellationToken;
        private Uri m_streamUri;
        private TelnetTraceRecorder m_telnetTraceRecorder;
        private IPAddress m_unitIpAddress;

        // Properties
        public string OperationLogBook { get; private set; } = string.Empty;

        /// <summary>
        /// Construct an object to extract a Session Description Protocol (SDP) from a unit.
        /// </summary>
        /// <param name="ongoingTestFrameworkData"> Object containing the ongoing test framework data. </param>
        public SdpExtractor(IOngoingTestFrameworkData ongoingTestFrameworkData)
        {
            try
            {
                // A bad unit address is logged and rethrown, so no extractor exists without a
                // parsed IP address.
                m_unitIpAddress = IPAddress.Parse(ongoingTestFrameworkData.TestEngine.GetUnitConfig().IPAddress);
            }
            catch (Exception ex)
            {
                OperationLogBook += $"{ex}\n";
                throw;
            }
            m_telnetTraceRecorder = ongoingTestFrameworkData.TelnetTraceRecorder;
            m_cancellationToken = ongoingTestFrameworkData.CancellationToken;
        }

        /// <summary> Tries to extract the SDP from a unit. </summary>
        /// <returns>
        /// Returns whether it succeeded, the raw SDP and the stream's URI in a tuple. 
        /// The URI may be null if not found.
        /// </returns>
        public async Task<(bool, string, Uri)> ExtractSdpAndStreamUri()
        {
            uint millisecondsPassed = 0;
            // The trace is polled once a second, starting only after the first full second. A
            // WAIT_FOR_SDP_DELAY of 10000 gives 10 reads. Cancellation throws from Task.Delay
            // instead of returning false.
            while (millisecondsPassed < StreamingHelpers.WAIT_FOR_SDP_DELAY)
            {
                await Task.Delay(1000, m_cancellationToken);
                string receivedTrace = await m_telnetTraceRecorder.GetTrace();
                if (DecodingHelpers.ExtractSdpAndStreamUri(receivedTrace, m_unitIpAddress, ref m_rawSdp, ref m_streamUri))
                {
                    // The flag is never cleared, so once it is set, later calls on this instance
                    // report success.
                    m_isSdpExtracted = true;
                    break;
                }

                millisecondsPassed += 1000;
            }

            if (!m_isSdpExtracted)
            {
                OperationLogBook += "No SDP was found; either it was not sent or it was incorrectly formatted. See extension traces for more information.\n";
                return (false, m_rawSdp, m_streamUri);
            }

            OperationLogBook += "SDP extracted successfully by SdpExtractor.\n";
            return (true, m_rawSdp, m_streamUri);
        }
    }
}
