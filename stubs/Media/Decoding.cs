// Stand-in for the host's SDP session descriptor, stream information and decoding helpers.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using Genetec.Media.Common;
using Genetec.Synergis.Common.Enumerations;

namespace Genetec.Synergis.Common.Enumerations
{
    public enum MediaType { Video, Audio, Application }
}

namespace Genetec.Net.Streaming.Sdp
{
    public partial class SessionDescriptor
    {
        public Dictionary<string, string> Attributes { get; } = new Dictionary<string, string>();

        public List<MediaDescriptor> Media { get; } = new List<MediaDescriptor>();

        /// <summary>The session of an SDP text (RFC 4566), or null when it does not start with a version line.</summary>
        public static SessionDescriptor Parse(string sdp)
        {
            var lines = (sdp ?? "").Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries).Select(l => l.Trim()).Where(l => l.Length > 1 && l[1] == '=').ToList();
            if (lines.Count == 0 || !lines[0].StartsWith("v="))
                return null;
            var session = new SessionDescriptor();
            MediaDescriptor media = null;
            foreach (var line in lines)
            {
                string value = line.Substring(2);
                if (line[0] == 'm')
                {
                    var fields = value.Split(' ');
                    if (fields.Length < 4 || !Enum.TryParse(fields[0], true, out MediaType type))
                        return null;
                    media = new MediaDescriptor { Media = type, Port = int.Parse(fields[1], CultureInfo.InvariantCulture), Protocol = fields[2], PayloadType = fields[3] };
                    session.Media.Add(media);
                }
                else if (line[0] == 'a')
                {
                    var attribute = value.Split(new[] { ':' }, 2);
                    (media?.Attributes ?? session.Attributes)[attribute[0]] = attribute.Length > 1 ? attribute[1] : "";
                }
            }
            return session;
        }
    }

    public partial class MediaDescriptor
    {
        public MediaType Media { get; set; }
        public int Port { get; set; }
        public string Protocol { get; set; }
        public string PayloadType { get; set; }
        public Dictionary<string, string> Attributes { get; } = new Dictionary<string, string>();

        /// <summary>The encoding name of the rtpmap attribute ("H264" of "96 H264/90000").</summary>
        public string EncodingName => Attributes.TryGetValue("rtpmap", out string rtpmap) ? rtpmap.Split(' ').Last().Split('/')[0] : null;

        /// <summary>The video codec, once injected by the graph.</summary>
        public EncodingType? EncodingType { get; set; }
    }
}

namespace Genetec.UnitCertificationTool.CertificationTestEngine.Decoding
{
    public class NetworkInterfaceInfo
    {
        public string MACAddress { get; set; }
    }

    /// <summary>Codec, resolution, frame rate, bit rate and GOP size of a stream: configured, or measured by a graph.</summary>
    public class StreamInformation
    {
        private static readonly string[] VideoCodecs = { "HEVC", "H264", "MJPEG", "MPEG4", "MXPEG" };

        public StreamInformation(string codec, Size resolution, double frameRate, double bitRate, int gopSize)
        {
            Codec = (codec ?? "").ToUpperInvariant();
            Resolution = resolution;
            FrameRate = frameRate;
            BitRate = bitRate;
            GopSize = gopSize;
            SupportsBitRate = bitRate > 0;
            SupportsGopSize = gopSize > 0;
        }

        /// <summary>A graph's measure, with what the recorder knows of it.</summary>
        public StreamInformation(StreamInformation measured, bool supportsBitRate, bool supportsGopSize, bool isEncrypted, int rekeyCount, int mkiCount, bool isAudio)
            : this(measured.Codec, measured.Resolution, measured.FrameRate, measured.BitRate, measured.GopSize)
        {
            SupportsBitRate = supportsBitRate;
            SupportsGopSize = supportsGopSize;
            IsEncrypted = isEncrypted;
            RekeyCount = rekeyCount;
            MkiCount = mkiCount;
            IsAudio = isAudio;
        }

        public string Codec { get; }
        public Size Resolution { get; }
        public double FrameRate { get; }
        public double BitRate { get; }
        public int GopSize { get; }
        public bool SupportsBitRate { get; }
        public bool SupportsGopSize { get; }
        public bool IsEncrypted { get; }
        public int RekeyCount { get; }
        public int MkiCount { get; }
        public bool IsAudio { get; }

        public bool IsValid => GetInvalidationDetails().Length == 0;

        public double GetFrameRate() => FrameRate;
        public double GetGopSize() => GopSize;
        public double GetBitRate() => BitRate;
        public string GetEncodingTypeString() => Codec;
        public string GetResolutionString() => $"{Resolution.Width}x{Resolution.Height}";

        public string GetInvalidationDetails()
        {
            var details = new List<string>();
            if (!VideoCodecs.Contains(Codec))
                details.Add($"unknown codec '{Codec}'");
            if (Resolution.Width <= 0 || Resolution.Height <= 0)
                details.Add($"invalid resolution {GetResolutionString()}");
            if (FrameRate <= 0)
                details.Add($"invalid frame rate {FrameRate}");
            return string.Join(", ", details);
        }
    }

    public static partial class DecodingHelpers
    {
        private static readonly Regex SdpTrace = new Regex(@"SDP received from (\S+):\r?\n((?:[a-z]=.*\r?\n?)+)");

        public static string GetXmlGraphPath(bool isUdp) => System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, isUdp ? "UdpDecodingGraph.xml" : "TcpDecodingGraph.xml");

        public static IEnumerable<NetworkInterfaceInfo> GetNetworkInterfaceList() =>
            NetworkInterface.GetAllNetworkInterfaces().Select(n => new NetworkInterfaceInfo { MACAddress = n.GetPhysicalAddress().ToString() }).ToList();

        /// <summary>The last SDP that the extension traced as received from the unit at this address, and its URI.</summary>
        public static bool ExtractSdpAndStreamUri(string trace, IPAddress unitIpAddress, ref string rawSdp, ref Uri streamUri)
        {
            var match = SdpTrace.Matches(trace ?? "").Cast<Match>()
                .LastOrDefault(m => Uri.TryCreate(m.Groups[1].Value, UriKind.Absolute, out var uri) && IPAddress.TryParse(uri.Host.Trim('[', ']'), out var host) && host.Equals(unitIpAddress));
            if (match == null)
                return false;
            rawSdp = string.Join("\r\n", match.Groups[2].Value.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries)) + "\r\n";
            streamUri = new Uri(match.Groups[1].Value);
            return true;
        }
    }
}
