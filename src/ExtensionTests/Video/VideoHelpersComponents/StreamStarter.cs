/*
 * Asks the extension wrapper to start and stop an RTSP stream identified by the stream's GUID. The
 * constructor builds the network connection from the stream data: connection type, receive port,
 * and a compression type. The compression type comes from converting the encoding string to an SDP
 * media format and then mapping it for the wrapper's extension. StartAsync reports the wrapper's
 * success or failure and logs the configuration. StopAsync stops the stream using the same GUID
 * and token.
 */
using ExtensionTests.Repository;
using ExtensionTests.Streaming;
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace ExtensionTests.Video.VideoHelpersComponents
{
    /// <summary>
    /// Used to control a stream.
    /// </summary>
    internal sealed class StreamStarter
    {
        // Fields
        private AsyncExtensionWrapper m_extensionWrapper;
        private CancellationToken m_cancellationToken;
        private ExtensionInterop.NetworkConnection m_networkConnection;
        /// <summary>
        /// This GUID identifies the stream in both the start and stop calls.
        /// </summary>
        private Guid m_streamGuid;

        // Properties
        public string OperationLogBook { get; private set; } = string.Empty;

        /// <summary>
        /// The compression type can be UNSPECIFIED when the format or extension has no mapping in
        /// RtspExtensionHelpers.
        /// </summary>
        public StreamStarter(IStreamUnderTestData streamUnderTestData, AsyncExtensionWrapper extensionWrapper, CancellationToken cancellationToken)
        {
            m_extensionWrapper = extensionWrapper;
            m_streamGuid = streamUnderTestData.StreamCapabilities.Guid;
            m_networkConnection = new ExtensionInterop.NetworkConnection
            {
                ConnectionType = streamUnderTestData.ConnectionType,
                CompressionType =
                    RtspExtensionHelpers.GetCompressionTypeForMediaFormat(
                        StreamingHelpers.CodecToMediaFormat(streamUnderTestData.StreamInformation.GetEncodingTypeString()),
                        m_extensionWrapper.ExtensionName),
                RxPort = streamUnderTestData.Port
            };

            // Only multicast sets TxAddr, and the multicast address must parse or IPAddress.Parse
            // throws. For unicast, TxAddr is left at its default.
            if (streamUnderTestData.IsMulticastConnectionType())
            {
                m_networkConnection.TxAddr = IPAddress.Parse(streamUnderTestData.MulticastAddress);
            }
            m_cancellationToken = cancellationToken;
        }

        public async Task<bool> StartAsync()
        {
            ExtensionWrapper.ExtensionWrapperResult result = await m_extensionWrapper.StartRtspStreamAsync(
                m_streamGuid, m_networkConnection, m_cancellationToken);
            // A failure appends the wrapper's details and the configuration to the log and returns
            // false instead of throwing.
            if (!result.Succeeded)
            {
                OperationLogBook += "An error occured when configuring the stream\n" +
                    result.GetDetails() + $"It was configured with {m_streamGuid}, {m_networkConnection}, {m_cancellationToken}";
                return false;
            }
            OperationLogBook += $"Stream starter got a success from the extension wrapper. " +
                $"It was configured with {m_streamGuid}, {m_networkConnection}, {m_cancellationToken}";

            return true;
        }

        public async Task StopAsync()
        {
            // This uses the same GUID and token given to StartAsync.
            await m_extensionWrapper.StopRtspStreamAsync(m_streamGuid, m_cancellationToken);
        }
    }
}
