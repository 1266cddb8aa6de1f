/*
 * Maps an SDP media format to the compression type that a given extension expects, using a nested
 * switch: the outer switch picks the extension, the inner one picks the format. Each extension
 * branch has its own values for the same three formats, H.264, Motion JPEG and MPEG-4. Any
 * extension or format not listed yields COMPRESSION_TYPE_UNSPECIFIED. StreamStarter calls this to
 * fill the compression type of the network connection it sends to the extension wrapper.
 */
using ExtensionInterop;
using ExtensionWrapper;

namespace ExtensionTests.Streaming
{
    public static class RtspExtensionHelpers
    {
        /// <summary>
        /// Unmatched pairs return COMPRESSION_TYPE_UNSPECIFIED instead of throwing, so every input
        /// gets a value. For example, VideoH264 with an extension not listed below reaches the
        /// outer default.
        /// </summary>
        public static CompressionType GetCompressionTypeForMediaFormat(SdpMediaFormat sdpCompressionType, ExtensionNameEnum extensionName)
        {
            switch (extensionName)
            {
                case ExtensionNameEnum.ONVIF:
                    switch (sdpCompressionType)
                    {
                        // In this branch H.264 gets its own distinct value, while Motion JPEG and
                        // MPEG-4 map to the plain JPEG and MPEG4 values.
                        case (SdpMediaFormat.VideoH264):
                            return CompressionType.COMPRESSION_TYPE_DAHUA_ONVIF_H264_V3;

                        case (SdpMediaFormat.VideoMotionJpeg):
                            return CompressionType.COMPRESSION_TYPE_JPEG;

                        case (SdpMediaFormat.VideoMpeg4):
                            return CompressionType.COMPRESSION_TYPE_MPEG4;

                        default:
                            return CompressionType.COMPRESSION_TYPE_UNSPECIFIED;
                    }

                // These two extensions share one branch, so a change to any mapping here affects
                // both of them.
                case ExtensionNameEnum.ARECONT:
                case ExtensionNameEnum.AXIS:
                    switch (sdpCompressionType)
                    {
                        case SdpMediaFormat.VideoH264:
                            return CompressionType.COMPRESSION_TYPE_H264;

                        case SdpMediaFormat.VideoMotionJpeg:
                            return CompressionType.COMPRESSION_TYPE_MJPEG;

                        case SdpMediaFormat.VideoMpeg4:
                            return CompressionType.COMPRESSION_TYPE_MP4;

                        default:
                            return CompressionType.COMPRESSION_TYPE_UNSPECIFIED;
                    }

                case ExtensionNameEnum.BOSCH:
                    switch (sdpCompressionType)
                    {
                        case SdpMediaFormat.VideoH264:
                            return CompressionType.COMPRESSION_TYPE_BOSCH_CAM_H264;

                        case SdpMediaFormat.VideoMotionJpeg:
                            return CompressionType.COMPRESSION_TYPE_BOSCH_CAM_JPEG;

                        case SdpMediaFormat.VideoMpeg4:
                            return CompressionType.COMPRESSION_TYPE_BOSCH_CAM_MP4;

                        default:
                            return CompressionType.COMPRESSION_TYPE_UNSPECIFIED;
                    }

                // Extensions without a branch of their own get UNSPECIFIED whatever the format is.
                default:
                    return CompressionType.COMPRESSION_TYPE_UNSPECIFIED;
            }
        }
    }
}
