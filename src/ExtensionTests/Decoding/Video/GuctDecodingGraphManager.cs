/*
 * Wraps a decoding graph built from an XML definition chosen by transport, and feeds it for a
 * certification test session. The constructor builds the graph with a packet pool, a frame pool
 * and a RenderingFrameSink. Setup then prepares the RTSP session context, and StartGraph parses
 * the SDP into that context and starts the graph. After that, RTP packets, SRTP key updates and
 * SDP updates can be posted. StopGraph detaches the exception handler and stops the graph, and
 * DisposeGraph releases the graph and then all three buffer pools.
 */
using System;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using ExtensionTests.Rendering.Video.Dependencies;
using Genetec.Media;
using Genetec.Media.Activities;
using Genetec.Media.Common;
using Genetec.Media.Core.Session.Rtsp;
using Genetec.Media.Graph;
using Genetec.Memory;
using Genetec.Net.Streaming.Rtp;
using Genetec.Net.Streaming.Sdp;
using Genetec.Sentinel.Common.Config.Enumerations;
using Genetec.UnitCertificationTool.CertificationTestEngine;
using Genetec.UnitCertificationTool.CertificationTestEngine.Decoding;
using Genetec.UnitCertificationTool.Utils;
using Genetec.UnitCertificationTool.Utils.Logging;

namespace ExtensionTests.Decoding.Video
{
    /// <summary>
    /// Setup must run before StartGraph or PostSdp, because both read m_rtspSessionContext, which
    /// only Setup assigns.
    /// </summary>
    public class GuctDecodingGraphManager
    {
        public GenetecUnitCertificationGraph Graph { get; protected set; }

        private RtspSessionContext m_rtspSessionContext;

        /// <summary>
        /// This pool backs the buffers built in PostRtpData; the other two pools are handed to the
        /// graph in the constructor.
        /// </summary>
        private readonly IBufferPool m_bufferPool = new MemoryBufferPool("InternalBufferPool");
        private readonly IBufferPool m_frameBufferPool = new MemoryBufferPool("FrameBufferPool");
        private readonly IBufferPool m_packetBufferPool = new MemoryBufferPool("RTPBufferPool");
        public string StrSDP;

        public GuctDecodingGraphManager(bool isUdp,
                                        int expectedFrameRate,
                                        TimeSpan testDuration,
                                        string sessionName,
                                        string streamName = "NoStreamName")
        {
            var xmlGraphPath = DecodingHelpers.GetXmlGraphPath(isUdp);

            Graph = new GenetecUnitCertificationGraph(xmlGraphPath, m_packetBufferPool, m_frameBufferPool, new RenderingFrameSink(streamName, expectedFrameRate, testDuration, sessionName), "GUCT Decoding graph");
        }

        public void Setup(
            NetworkTransports transport,
            int receivingPort,
            Uri rtspUri,
            IPAddress endPoint,
            IPAddress deviceIp)
        {
            // The session is bound to the MAC address of the first adapter that DecodingHelpers
            // lists.
            var firstAdapter = DecodingHelpers.GetNetworkInterfaceList().FirstOrDefault();

            m_rtspSessionContext = new RtspSessionContext
            {
                Transport = transport,
                ReceivePort = receivingPort,
                StreamingEndPoint = new IPEndPoint(endPoint, receivingPort),
                // This value is filled on reception of RtspStatusCode.ContactAddressAck status.
                MulticastSourceIp = deviceIp,
                NetworkAdapterBinding = firstAdapter.MACAddress,
                PipelineConfiguration = new DecodingPipelineConfiguration()
                                        {
                                        }
            };
            // Keeps the uri scheme, host and port and replaces the path
            try
            {
                m_rtspSessionContext.Uri = new Uri(rtspUri.GetLeftPart(UriPartial.Authority) + "/live/live");
            }
            catch (Exception e)
            {
                GlobalLogger.LogToFile(e.GetPrettyPrintedException("Encountered unexpected exception: GUCT setup URI"));
            }
        }

        public void StartGraph(string sdpString)
        {
            if (m_rtspSessionContext == null)
            {
                // Without Setup there is no session context to start the graph with.
                throw new NullReferenceException("m_rtspSessionContext is null");
            }

            var parsedSdp = SessionDescriptor.Parse(sdpString);

            if (parsedSdp == null)
            {
                throw new TestCaseException(ResultStatus.Failed, "Unable to parse SDP.");
            }

            // Audio media entries are stripped before the descriptor is stored, so the graph only
            // sees video media.
            m_rtspSessionContext.Descriptor = RemoveAudioDescriptors(parsedSdp);

            GenetecUnitCertificationGraph.InjectVideoCompressionType(m_rtspSessionContext.Descriptor);

            Graph.Start(m_rtspSessionContext);
            // The handler is attached after Start, and StopGraph detaches it before Stop.
            Graph.UnhandledException += OnGraphException;
        }

        public void StopGraph()
        {
            if (Graph != null)
            {
                Graph.UnhandledException -= OnGraphException;
                Graph.Stop();
            }
        }

        public void DisposeGraph()
        {
            try
            {
                // Only ArgumentNullException is caught here; the three pools are disposed after
                // the graph that was given two of them.
                Graph.Dispose();
            }
            catch (ArgumentNullException e)
            {
                GlobalLogger.LogToFile(e.GetPrettyPrintedException("Encountered unexpected exception: GUCT failed to dispose the decoding graph"));
            }
            m_bufferPool.Dispose();
            m_frameBufferPool.Dispose();
            m_packetBufferPool.Dispose();
        }

        /// <summary>
        /// Propagate any decoding graph exception.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        public void OnGraphException(object sender, UnhandledExceptionEventArgs args)
        {
            // Checking for different impossible cases
            var exception = args.ExceptionObject as Exception ?? new Exception("OnGraphException unknown");

            // The exception is logged before it is rethrown. If the event object is not an
            // Exception, a generic one stands in for it so there is still something to log and
            // throw.
            GlobalLogger.LogToFile(exception.GetPrettyPrintedException("Encountered unexpected exception: GUCT failed OnGraphException"));
            // Getting the original exception from this cutting edge
            throw exception.InnerException ?? exception;
        }

        /// <summary>
        /// Concatenates header and payload into one pooled buffer and wraps it as an RTP packet.
        /// For example, a 12-byte header and 1000 bytes of data give DataSize 1012, with the
        /// payload starting at offset 12.
        /// </summary>
        public void PostRtpData(byte[] header, byte[] data)
        {
            // Posting the RtpPacket to the VideoDecodingGraph
            var packetBuffer = m_bufferPool.GetBuffer(header.Length + data.Length, "GUCT RTP Buffer");
            Array.Copy(header, packetBuffer.Data, header.Length);
            Array.Copy(data, 0, packetBuffer.Data, header.Length, data.Length);
            packetBuffer.DataSize = header.Length + data.Length;
            packetBuffer.ReceivedFrom = new IPEndPoint(IPAddress.Any, 80);

            var mediaData = new MediaData(new RtpPacket(packetBuffer, false));
            Graph.PostData(mediaData);
        }

        public async Task PostSrtpKeyUpdateAsync(X509Certificate2 certificate, byte[] masterKey, uint masterKeyId)
        {
            // Task.Yield hands control back to the caller before the graph call runs, so the rest
            // of the method continues asynchronously.
            await Task.Yield();
            var triggerValue = 0U;
            await Graph.PostSrtpKeyUpdateAsync(certificate,
                                               DateTime.UtcNow,
                                               triggerValue,
                                               masterKey,
                                               masterKeyId,
                                               0U);
        }

        /// <summary>
        /// Refreshes the stored descriptor without audio media, then forwards the SDP string to the
        /// graph exactly as it was passed. Any exception is appended to logDetails instead of being
        /// thrown.
        /// </summary>
        public void PostSdp(string strSdp, bool isEncrypted, StringBuilder logDetails)
        {
            try
            {
                m_rtspSessionContext.Descriptor = RemoveAudioDescriptors(SessionDescriptor.Parse(strSdp));
                // The isEncrypted flag is injected only when the SDP does not already carry an
                // X-EncryptedStream attribute, so an explicit attribute is never overridden.
                if (!m_rtspSessionContext.Descriptor.Attributes.ContainsKey("X-EncryptedStream"))
                {
                    GenetecUnitCertificationGraph.InjectIsEncrypted(m_rtspSessionContext.Descriptor, isEncrypted);
                }
                Graph.PostSdp(strSdp);
            }
            catch (Exception error)
            {
                logDetails.AppendLine(error.Message);
            }
        }

        private SessionDescriptor RemoveAudioDescriptors(SessionDescriptor sdp)
        {
            // This changes the descriptor in place and returns the same instance.
            sdp.Media.RemoveAll(m => m.Media == Genetec.Synergis.Common.Enumerations.MediaType.Audio);
            return sdp;
        }
    }
}
