/*
 * Holds the constants and static helpers that the streaming tests share: result message texts,
 * codec names, connection-type strings, audio format and analytic keys. The methods tear down a
 * decoding graph and report any failure as a warning. Others convert codec names, encoding types
 * and connection types into the SDP media formats and strings used elsewhere. Others check a
 * connection type against a comma-separated support list or sort it into UDP, TCP or multicast.
 * The last one builds the port and multicast address providers from configuration.
 */
using System;
using System.Linq;
using System.Text;
using ExtensionInterop;
using ExtensionTests.Decoding.Video;
using Genetec.Media.Common;
using Genetec.UnitCertificationTool.CertificationTestEngine;
using Genetec.UnitCertificationTool.Utils;
using Genetec.UnitCertificationTool.Utils.Configurable;
using Genetec.UnitCertificationTool.Utils.Logging;

namespace ExtensionTests.Streaming;

public class StreamingHelpers
{
    /// <summary>
    /// These arrays are shared by every caller and only the reference is readonly, so writing to an
    /// element would change the codec list for all tests. HEVC comes first in both; the second
    /// array is the same list without MXPEG.
    /// </summary>
    public static readonly string[] VideoCodecs = {VideoH265, VideoH264, VideoMjpeg, VideoMpeg4, VideoMxpeg};
    public static readonly string[] VideoCodecsWithoutMxpeg = { VideoH265, VideoH264, VideoMjpeg, VideoMpeg4 };

    /// <summary>
    /// Message texts for test results. Some are built to be joined to more text:
    /// MSG_ERROR_FAILED_TO_DISPOSE_GRAPH ends in "Reason: " and the disposal helpers follow it with
    /// a newline and the details, and MSG_SELECTED_MULTICAST_ADDRESS ends in ": " so an address can
    /// be appended.
    /// </summary>
    public const string MSG_DATA_RECEIVED = "Data received";
    public const string MSG_RTSP_STATE_MACHINE_STATES_OK = "RTSP state machine states are OK\n\n";
    public const string MSG_SDP_RECEIVED = "SDP received";
    public const string MSG_STREAMING_URI_OK = "Streaming URI is correct";
    public const string MSG_NO_DATA_RECEIVED = "No data received";
    public const string MSG_GET_STREAM_URI_FAILED = "GetStreamURI failed";
    public const string MSG_NO_SDP_RECEIVED = "No SDP received";
    public const string MSG_ERROR_TO_VALIDATE_IN_TELNET = "Error occured, validate telnet output for more details";
    public const string MSG_ERROR_MISSING_RTSP_STATE = "A RTSP response is missing. Please validate telnet output for more details";
    public const string MSG_UNABLE_TO_REKEY_STREAM = "Unit failed to re-key the stream";
    public const string MSG_UNABLE_TO_PARSE_SDP_OR_URI = "Unable to parse SDP or streaming uri";
    public const string MSG_NO_RESPONSE_TO_PLAY = "Did not receive a response to play command";
    public const string MSG_EMPTY_VIDEO_ENCODER_LIST = "Video encoder list is empty";
    public const string MSG_UNSUPPORTED_AUDIO_INPUTS = "Audio inputs are not supported";
    public const string MSG_ERROR_FAILED_TO_DISPOSE_GRAPH = "Failed to dispose correctly the rendering pipeline. Reason: ";
    public const string MSG_NONE_OF_THE_STREAMS_ARE_SUPPORTED = "None of the streams are supported";
    public const string MSG_NOT_ENOUGH_VIDEO_STREAMS = "Not enough video streams";
    public const string MSG_SELECTED_MULTICAST_ADDRESS = "Selected Multicast Address : ";

    public const int WAIT_FOR_SDP_DELAY = 10000;

    /// <summary>
    /// These must stay upper case, because CodecToMediaFormat upper-cases its input before matching
    /// it against them.
    /// </summary>
    public const string VideoH265 = "HEVC";
    public const string VideoH264 = "H264";
    public const string VideoMjpeg = "MJPEG";
    public const string VideoMpeg4 = "MPEG4";
    public const string VideoMxpeg = "MXPEG";

    // ReSharper disable InconsistentNaming
    public const string ConnectionTypeUnicastUdp = "unicast_udp";
    /// <summary>
    /// IsConnectionTypeSupported matches these strings exactly and with case, after trimming each
    /// list entry.
    /// </summary>
    public const string ConnectionTypeUnicastTcp = "unicast_tcp";
    public const string ConnectionTypeHttp = "http";
    public const string ConnectionTypeRtspHttp = "rtsp_http";
    public const string ConnectionTypeRtspHttps = "rtsp_https";
    public const string ConnectionTypeRtspTcp = "rtsp_tcp";
    public const string ConnectionTypeMulticast = "multicast_udp";
    public const string ConnectionTypeRtspsUnicast = "rtsps_unicast_udp";
    public const string ConnectionTypeRtspsMulticast = "rtsps_multicast_udp";
    public const string ConnectionTypeRtspsTcp = "rtsps_tcp";
    public const string ConnectionTypeRtspsHttps = "rtsps_https";
    // ReSharper restore InconsistentNaming

    public const string AudioDataFormatG711 = "g711";
    public const string AudioDataFormatG721 = "g721";
    public const string AudioDataFormatG723 = "g723_24";
    public const string AudioDataFormatAac = "aac";

    public const string AnalyticAudioAlarm = "Audio_Alarm_Supported";
    public const string AnalyticPeopleCounting = "Unit_PeopleCountingSupported";
    public const string AnalyticTemperatureAlarm = "Temperature_Alarm_Supported";
    public const string AnalyticTampering = "Unit_TamperingSupported";
    public const string AnalyticTamperingImageTooDark = "Tampering_ImageTooDark";
    public const string AnalyticTamperingImageTooBlurry = "Tampering_ImageTooBlurry";
    public const string AnalyticTamperingGlobalSceneChange = "Tampering_GlobalSceneChange";
    public const string AnalyticTamperingImageTooBright = "Tampering_ImageTooBright";
    public const string AnalyticFaceDetection = "Face_Detection_Supported";
    public const string AnalyticSignalLost = "Signal_Lost_Supported";
    public const string AnalyticObjectRemoved = "Object_Removed_Supported";
    public const string AnalyticObjectLeft = "Object_Left_Supported";
    public const string AnalyticObjectEntered = "Object_Entered_Supported";
    public const string AnalyticObjectExited = "Object_Exited_Supported";
    public const string AnalyticObjectInField = "Object_InField_Supported";
    public const string AnalyticObjectLoitering = "Object_Loitering_Supported";
    public const string AnalyticObjectStopped = "Object_Stopped_Supported";
    public const string AnalyticObjectConditionChanged = "Object_ConditionChanged_Supported";
    public const string AnalyticObjectCrossedLineChanged = "Object_CrossedLine_Supported";
    public const string AnalyticObjectFollowingRouteChanged = "Object_FollowingRoute_Supported";
    public const string AnalyticOther = "Other_Video_Analytics_Supported";

    /// <summary>
    /// The inner try/finally makes DisposeGraph run even when StopGraph throws. If both throw, the
    /// DisposeGraph exception replaces the first one and is the only one reported. Any exception is
    /// caught and written to desc as a warning, so the caller's test never aborts here.
    /// </summary>
    public static void DisposeGraphManagerSafely(GuctDecodingGraphManager graphManager, StringBuilder desc, AbsTestResult result)
    {
        try
        {
            try
            {
                graphManager.StopGraph();
            }
            finally
            {
                graphManager.DisposeGraph();
            }
        }
        catch (Exception ex)
        {
            desc.AppendLine("WARNING: " + MSG_ERROR_FAILED_TO_DISPOSE_GRAPH + Environment.NewLine + Helpers.GetPrettyPrintedException(ex, null, true));

            // Lowers the status only to Warning and never overwrites Failed, so a failed test
            // stays failed after cleanup.
            if (result.Status != ResultStatus.Failed)
                result.Status = ResultStatus.Warning;
        }
        finally
        {
            // Runs whether or not an exception was caught, so errors the graph logged without
            // throwing are still reported, and both warnings can appear together. If graphManager
            // is null, the StopGraph call has already thrown and been caught; here the
            // null-conditional gives null, null > 0 is false, and the block is skipped.
            if (graphManager?.Graph.DisposeErrorsLog.Length > 0)
            {
                desc.AppendLine("WARNING: " + MSG_ERROR_FAILED_TO_DISPOSE_GRAPH + Environment.NewLine + graphManager.Graph.DisposeErrorsLog);

                if (result.Status != ResultStatus.Failed)
                    result.Status = ResultStatus.Warning;
            }
        }
    }

    /// <summary>
    /// Same teardown as the overload above, but it only appends warnings to procedureOutput and has
    /// no result status to change.
    /// </summary>
    public static void DisposeGraphManagerSafely(GuctDecodingGraphManager graphManager, StringBuilder procedureOutput)
    {
        try
        {
            try
            {
                graphManager.StopGraph();
            }
            finally
            {
                graphManager.DisposeGraph();
            }
        }
        catch (Exception ex)
        {
            procedureOutput.AppendLine("WARNING: " + MSG_ERROR_FAILED_TO_DISPOSE_GRAPH + Environment.NewLine + Helpers.GetPrettyPrintedException(ex, null, true));
        }
        finally
        {
            if (graphManager?.Graph.DisposeErrorsLog.Length > 0)
            {
                procedureOutput.AppendLine("WARNING: " + MSG_ERROR_FAILED_TO_DISPOSE_GRAPH + Environment.NewLine + graphManager.Graph.DisposeErrorsLog);
            }
        }

    }

    /// <summary>
    /// Converts the enum to its string and looks for it among the comma-separated, trimmed entries.
    /// For example, "rtsp_tcp, unicast_udp" with RTSP_TCP gives the entries "rtsp_tcp" and
    /// "unicast_udp", so it returns true. Matching is case-sensitive, and a null list throws at
    /// Split.
    /// </summary>
    public static bool IsConnectionTypeSupported(string connectionTypeList, ConnectionType connectionType)
    {
        var desiredType = ConnectionTypeToString(connectionType);

        return connectionTypeList.Split(',').Select(type => type.Trim()).Contains(desiredType);
    }

    /// <summary>
    /// Upper-cases the name first, so "h264" and "mjpeg" match. A name is matched only as spelled
    /// in the constants: "hevc" gives VideoH265, but "H265" falls to Unknown. The lowercase audio
    /// keys "aac" and "g711" also map here after upper-casing, while "g721" and "g723_24" give
    /// Unknown.
    /// </summary>
    public static SdpMediaFormat CodecToMediaFormat(string mediaCodec)
    {
        switch (mediaCodec.ToUpper())
        {
            case VideoH264:
                return SdpMediaFormat.VideoH264;
            case VideoMjpeg:
                return SdpMediaFormat.VideoMotionJpeg;
            case VideoMpeg4:
                return SdpMediaFormat.VideoMpeg4;
            case "AAC":
                return SdpMediaFormat.AudioAac;
            case "G711":
                return SdpMediaFormat.AudioG711;
            case VideoH265:
                return SdpMediaFormat.VideoH265;
            case VideoMxpeg:
                return SdpMediaFormat.VideoMXPeg;
            default:
                return SdpMediaFormat.Unknown;
        }
    }

    /// <summary>
    /// Covers the same seven formats as CodecToMediaFormat, but keyed by EncodingType. Any other
    /// encoding gives Unknown.
    /// </summary>
    public static SdpMediaFormat EncodingTypeToSdpMediaFormat(EncodingType encoding)
    {
        switch (encoding)
        {
            case EncodingType.H264:
                return SdpMediaFormat.VideoH264;
            case EncodingType.MJPEG:
                return SdpMediaFormat.VideoMotionJpeg;
            case EncodingType.MPEG4:
                return SdpMediaFormat.VideoMpeg4;
            case EncodingType.AAC:
                return SdpMediaFormat.AudioAac;
            case EncodingType.G711:
                return SdpMediaFormat.AudioG711;
            case EncodingType.H265:
                return SdpMediaFormat.VideoH265;
            case EncodingType.Mxpeg:
                return SdpMediaFormat.VideoMXPeg;
            default:
                return SdpMediaFormat.Unknown;
        }
    }

    /// <summary>
    /// An unlisted value is logged to file and returns string.Empty instead of throwing. Callers
    /// such as IsConnectionTypeSupported then get an empty string to compare.
    /// </summary>
    public static string ConnectionTypeToString(ConnectionType connectionType)
    {
        switch (connectionType)
        {
            case ConnectionType.RTSP_TCP:
                return ConnectionTypeRtspTcp;
            case ConnectionType.RTSP_HTTP:
                return ConnectionTypeRtspHttp;
            case ConnectionType.UNICAST_UDP:
                return ConnectionTypeUnicastUdp;
            case ConnectionType.MULTICAST_UDP:
                return ConnectionTypeMulticast;
            case ConnectionType.SECURE_RTSP_UNICAST_UDP:
                return ConnectionTypeRtspsUnicast;
            case ConnectionType.SECURE_RTSP_MULTICAST_UDP:
                return ConnectionTypeRtspsMulticast;
            case ConnectionType.SECURE_RTSP_TCP:
                return ConnectionTypeRtspsTcp;
            case ConnectionType.RTSP_HTTPS:
                return ConnectionTypeRtspHttps;
            case ConnectionType.SECURE_RTSP_HTTPS:
                return ConnectionTypeRtspsHttps;

            default:
                GlobalLogger.LogToFile("Unknown connection type " + connectionType + " in ConnectionTypeToString");

                return string.Empty;
        }
    }

    /// <summary>
    /// Counts plain and secure RTSP multicast; it is the multicast part of IsUdpConnectionType.
    /// </summary>
    public static bool IsMulticastConnectionType(ConnectionType connectionType)
    {
        return connectionType == ConnectionType.MULTICAST_UDP || connectionType == ConnectionType.SECURE_RTSP_MULTICAST_UDP;
    }

    public static bool IsUnicastUdpConnectionType(ConnectionType connectionType)
    {
        return connectionType == ConnectionType.UNICAST_UDP || connectionType == ConnectionType.SECURE_RTSP_UNICAST_UDP;
    }

    /// <summary>
    /// The union of the unicast and multicast UDP checks above. None of these four values is
    /// accepted by IsTcpConnectionType, so the two checks never both return true.
    /// </summary>
    public static bool IsUdpConnectionType(ConnectionType connectionType)
    {
        return connectionType == ConnectionType.UNICAST_UDP
               || connectionType == ConnectionType.SECURE_RTSP_UNICAST_UDP
               || connectionType == ConnectionType.MULTICAST_UDP
               || connectionType == ConnectionType.SECURE_RTSP_MULTICAST_UDP;
    }

    /// <summary>
    /// Includes the HTTP and HTTPS tunnelled RTSP variants along with plain and secure RTSP over
    /// TCP.
    /// </summary>
    public static bool IsTcpConnectionType(ConnectionType connectionType)
    {
        return connectionType == ConnectionType.RTSP_TCP
               || connectionType == ConnectionType.SECURE_RTSP_TCP
               || connectionType == ConnectionType.RTSP_HTTP
               || connectionType == ConnectionType.RTSP_HTTPS
               || connectionType == ConnectionType.SECURE_RTSP_HTTPS;
    }

    /// <summary>
    /// Replaces both ref arguments with new instances, so any provider the caller held before is
    /// dropped along with its state.
    /// </summary>
    public static void InitPortAndMulticastAddressProviders(IImmutableConfigurableParameters config,
        ref MulticastAddressProvider multicastAddressProvider, ref PortProvider portProvider)
    {
        // The configured start port is cast to ushort. In an unchecked context a value above 65535
        // wraps, so 70000 becomes 4464.
        portProvider = new PortProvider((ushort)config.GetInt("Streaming.MulticastUdp.StartPort"));
        multicastAddressProvider = new MulticastAddressProvider(config.GetIPv4Block("Streaming.MulticastRange"), config.GetIPv6MulticastRange("Streaming.MulticastIPv6Range"));
    }
}
