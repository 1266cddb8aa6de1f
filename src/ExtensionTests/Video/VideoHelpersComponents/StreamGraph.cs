/*
 * Receives and decodes a unit's stream through a decoding graph manager. The constructor derives
 * the transport, port and reception address from the stream-under-test data. It then creates the
 * manager, sized by the rounded-up frame rate and the streaming duration. StartAsync sets the
 * graph up, starts it with the raw SDP and posts that SDP. When encryption is on, it also posts an
 * initial SRTP key and subscribes to key-rotation events. Stop undoes the subscription and stops
 * and disposes the graph. The expected order is construct, StartAsync, then Stop, and every step
 * appends to OperationLogBook.
 */
using ExtensionTests.Decoding.Video;
using ExtensionTests.Rendering.Video.Dependencies;
using ExtensionTests.Repository;
using Genetec.Media.Graph;
using Genetec.Sentinel.Common.Config.Enumerations;
using Genetec.UnitCertificationTool.CertificationTestEngine;
using Genetec.UnitCertificationTool.Utils;
using Genetec.UnitCertificationTool.Utils.Encryption;
using System;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ExtensionTests.Video.VideoHelpersComponents
{
    /// <summary>
    /// Represents a stream graph with decoding capabilities that does not render the decoded frame.
    /// </summary>
    public sealed class StreamGraph
    {
        /// <summary>
        /// The operation log book which contains all the information about what has been done.
        /// </summary>
        public string OperationLogBook { get; private set; }

        /// <summary>
        /// Gets or sets the unit certification media graph.
        /// </summary>
        public GenetecUnitCertificationGraph Graph { get; set; }

        /// <summary>
        /// Read only by the key-update handler, which skips re-keying once cancellation has been
        /// requested.
        /// </summary>
        private CancellationToken m_cancellationToken;
        /// <summary>
        /// Taken from the stream data and used to encrypt each rotated key. The initial key post
        /// uses the test engine's certificate instead.
        /// </summary>
        private X509Certificate2 m_encryptionCertificate;
        private NetworkTransports m_decodingGraphNetworkTransport;
        private ushort m_decodingGraphPort;
        private IPAddress m_decodingGraphReceptionIpAddress;

        /// <summary>
        /// Owns the decoding graph. The Graph property copies its graph only when the graph exists
        /// at construction.
        /// </summary>
        private GuctDecodingGraphManager m_graphManager;

        private String m_sessionName;
        private IPAddress m_streamIpAddress;
        private Guid m_streamGuid;
        private IStreamUnderTestData m_streamUnderTestRepository;
        private TestEngine m_testEngine;
        private bool m_useEncryption;

        /// <summary>
        /// IPAddress.Parse throws if StreamIpAddress is not a valid address, so construction fails
        /// for malformed stream data. The frame rate is rounded up, so 29.97 becomes 30.
        /// </summary>
        public StreamGraph(IStreamUnderTestData streamUnderTestData, TestEngine testEngine, CancellationToken cancellationToken)
        {
            m_streamUnderTestRepository = streamUnderTestData;
            m_streamIpAddress = IPAddress.Parse(streamUnderTestData.StreamIpAddress);
            m_encryptionCertificate = streamUnderTestData.EncryptionCertificate;
            m_useEncryption = streamUnderTestData.UseEncryption;
            // TCP is chosen only for RTSP_TCP. Every other connection type, multicast included,
            // gets UDP.
            m_decodingGraphNetworkTransport = streamUnderTestData.ConnectionType == ExtensionInterop.ConnectionType.RTSP_TCP ?
               NetworkTransports.TCP : NetworkTransports.UDP;
            m_decodingGraphPort = streamUnderTestData.Port;
            m_decodingGraphReceptionIpAddress = GetGuctStreamReceptionIpAddress(streamUnderTestData);
            m_testEngine = testEngine;
            m_sessionName = m_testEngine.SessionName;
            m_cancellationToken = cancellationToken;
            m_graphManager = new GuctDecodingGraphManager(true,
                (int)Math.Ceiling(streamUnderTestData.StreamInformation.GetFrameRate()),
                streamUnderTestData.StreamingDuration, m_sessionName);
            m_streamGuid = streamUnderTestData.StreamCapabilities.Guid;

            OperationLogBook = $"Created decoding graph using: true, " +
            $"{(int)Math.Ceiling(streamUnderTestData.StreamInformation.GetFrameRate())}," +
            $" {streamUnderTestData.StreamingDuration}, {m_sessionName} \n";

            OperationLogBook += $"GraphManager graph is {m_graphManager.Graph} \n";

            // When the manager has no graph, Graph stays null and IsGraphAvailable returns false.
            if (m_graphManager.Graph != null)
            {
                Graph = m_graphManager.Graph;
            }
        }

        /// <summary>
        /// The actual rendering frame sink that allows us to render frames.
        /// </summary>
        /// <value>
        /// The actual rendering frame sink represented by a null class if we could not retrieve it
        /// , or an explict one.
        /// </value>
        /// <param name="frameSink">The resulting frame sink.</param>
        /// <returns>
        /// A value indicating whether we could retrieve the frame sink or not.
        /// </returns>
        public bool TryGetRenderingFrameSink(out RenderingFrameSink frameSink)
        {
            // The as cast yields null instead of throwing when the sink is of another type, and
            // that null becomes the false result.
            frameSink = Graph.FrameSink as RenderingFrameSink;
            bool canGetFrameSink = (frameSink != null);

            // An empty string is appended on success, so the log grows only on failure.
            OperationLogBook += canGetFrameSink ? "" : "RenderingFrameSink is not initialized\n";

            return canGetFrameSink;
        }

        /// <summary>
        /// Checks whether the media graph is available.
        /// </summary>
        /// <returns>
        /// A value indicating whether we could get the rendering Graph or not.
        /// </returns>
        public bool IsGraphAvailable()
        {
            bool canGetRenderingGraph = (Graph != null);

            OperationLogBook += canGetRenderingGraph ? "" : "Cannot retrieve the rendering Graph" +
                " from the m_graphManager.\n";

            return canGetRenderingGraph;
        }

        /// <summary>
        /// Tries to start the stream.
        /// </summary>
        /// <returns>
        /// true if it succeeds, false if it fails.
        /// </returns>
        public async Task<bool> StartAsync()
        {

            bool canGetRenderingGraph = false;
            // The same raw SDP is passed both to StartGraph and to PostSdp. PostSdp writes its
            // details into sdpPostInformation, which is copied into the log below.
            m_graphManager.Setup(m_decodingGraphNetworkTransport, m_decodingGraphPort,
                m_streamUnderTestRepository.StreamUri, m_decodingGraphReceptionIpAddress, m_streamIpAddress);
            m_graphManager.StartGraph(m_streamUnderTestRepository.RawSdp);

            StringBuilder sdpPostInformation = new StringBuilder();
            m_graphManager.PostSdp(m_streamUnderTestRepository.RawSdp, m_useEncryption,
                sdpPostInformation);
            OperationLogBook += $"GraphManager Setup using {m_decodingGraphNetworkTransport}, " +
                $"{ m_decodingGraphPort}, {m_streamUnderTestRepository.StreamUri}, " +
                $"{ m_decodingGraphReceptionIpAddress}, {m_streamIpAddress} and started using " +
                $"{ m_streamUnderTestRepository.RawSdp}. SDP also posted, details: " +
                $"{sdpPostInformation}, useEncryption: {m_useEncryption}\n";

            // With encryption, success also needs a master key. If no key is obtained, the method
            // returns false even when the graph exists.
            if (m_useEncryption)
            {
                OperationLogBook += "Started initialization of encrypted master key...\n";
                GuctSrtpKey masterKey = m_testEngine.GetEncryptionMasterKey(m_streamGuid, true);
                if (masterKey != null)
                {
                    await m_graphManager.PostSrtpKeyUpdateAsync(m_testEngine.EncryptionCertificate, masterKey.Key, masterKey.Mki);
                    // The handler is subscribed only after the initial key is posted, so rotated
                    // keys are always posted after the first one.
                    m_testEngine.EncryptionMasterKeyUpdated += EncryptionMasterKeyUpdatedHandler;
                    OperationLogBook += "Initial encryption master key obtained and posted. Callback" +
                        " for key update registered. Everything good.\n";
                    // The result checks the manager's graph directly, not the Graph property.
                    canGetRenderingGraph = (m_graphManager.Graph != null);

                }
                else
                {
                    OperationLogBook += "GUCT was not able to generate master key for SRTP packets " +
                        "encryption.\n";
                }
            }
            else if (m_graphManager.Graph != null)
            {
                canGetRenderingGraph = true;
            }
            return canGetRenderingGraph;
        }

        /// <summary>
        /// Stops the graph and disposes it.
        /// </summary>
        public void Stop()
        {
            // The unsubscription happens only when encryption is on, mirroring the subscription in
            // StartAsync. Removing a handler that was never added from a C# event does nothing.
            if (m_useEncryption)
            {
                m_testEngine.EncryptionMasterKeyUpdated -= EncryptionMasterKeyUpdatedHandler;
            }

            // Failures while stopping or disposing are logged rather than rethrown. The graph's
            // dispose error log is appended in the finally block either way.
            try
            {
                m_graphManager.StopGraph();
                m_graphManager.DisposeGraph();
            }
            catch (Exception exception)
            {
                OperationLogBook += "Failed to dispose graph " + Helpers.GetPrettyPrintedException(exception) + "\n";
            }
            finally
            {
                if (m_graphManager.Graph.DisposeErrorsLog.Length > 0)
                {
                    OperationLogBook += $"{m_graphManager.Graph.DisposeErrorsLog}";
                }
            }
        }

        /// <summary>
        /// Runs on each key rotation. It encrypts the new key with the stored certificate and posts
        /// it with its MKI. After cancellation it posts nothing and appends an empty string to the
        /// log.
        /// </summary>
        private async void EncryptionMasterKeyUpdatedHandler(object sender, Guid encoder, GuctSrtpKey key)
        {
            StringBuilder masterKeyUpdateInformation = new StringBuilder();
            if (!m_cancellationToken.IsCancellationRequested)
            {
                // The encryption call writes its own details into the same builder, so they reach
                // OperationLogBook.
                byte[] encryptedKey = EncryptionManager.EncryptKeyWithCertificate(key.Key, m_encryptionCertificate, masterKeyUpdateInformation);
                masterKeyUpdateInformation.AppendLine($"Re-keying stream (Mki {key.Mki})");

                if (m_graphManager != null)
                {
                    await m_graphManager.PostSrtpKeyUpdateAsync(m_encryptionCertificate, encryptedKey, key.Mki);
                }
                else
                {
                    masterKeyUpdateInformation.AppendLine("Key update is not possible for test session "
                        + m_sessionName + ". m_graphManager is null.");
                }
            }

            OperationLogBook += masterKeyUpdateInformation.ToString();
        }

        /// <summary>
        /// Based on the configuration of the unit, the IP address from which the GUCT will open an
        /// RTP port and expect packets should be either IPv4, IPv6 or multicast.
        /// </summary>
        private IPAddress GetGuctStreamReceptionIpAddress(IStreamUnderTestData streamUnderTestData)
        {
            IPAddress ipAddress = null;
            if (streamUnderTestData.IsMulticastConnectionType())
            {
                ipAddress = IPAddress.Parse(streamUnderTestData.MulticastAddress);
            }
            else
            {
                ipAddress = IPAddress.Parse(streamUnderTestData.StreamIpAddress).AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 ?
                IPAddress.IPv6Loopback : IPAddress.Loopback;
            }
            return ipAddress;
        }
    }
}
