// Stand-in for the extension interop's streaming types: the network connection of an RTSP session, its
// connection and compression types, and the SDP media formats.
namespace ExtensionInterop
{
    public class NetworkConnection
    {
        public ConnectionType ConnectionType { get; set; }
        public CompressionType CompressionType { get; set; }
        /// <summary>The port on which the receiver listens (RTP; RTCP is the next one).</summary>
        public int RxPort { get; set; }
        /// <summary>The multicast group the unit sends to.</summary>
        public System.Net.IPAddress TxAddr { get; set; }

        public override string ToString() => $"{ConnectionType} {CompressionType} rx port {RxPort}" + (TxAddr == null ? "" : $" to {TxAddr}");
    }

    public enum ConnectionType
    {
        UNICAST_UDP, MULTICAST_UDP, RTSP_TCP, RTSP_HTTP, RTSP_HTTPS, SECURE_RTSP_UNICAST_UDP,
        SECURE_RTSP_MULTICAST_UDP, SECURE_RTSP_TCP, SECURE_RTSP_HTTPS
    }

    public enum CompressionType
    {
        COMPRESSION_TYPE_UNSPECIFIED, COMPRESSION_TYPE_H264, COMPRESSION_TYPE_MJPEG, COMPRESSION_TYPE_MP4, COMPRESSION_TYPE_JPEG,
        COMPRESSION_TYPE_MPEG4, COMPRESSION_TYPE_DAHUA_ONVIF_H264_V3, COMPRESSION_TYPE_BOSCH_CAM_H264,
        COMPRESSION_TYPE_BOSCH_CAM_JPEG, COMPRESSION_TYPE_BOSCH_CAM_MP4
    }

    public enum SdpMediaFormat
    {
        Unknown, VideoH264, VideoH265, VideoMotionJpeg, VideoMpeg4, VideoMXPeg, AudioAac, AudioG711
    }
}
