// Stand-in for the host's SDP session descriptor and decoding helpers.
using System;
using System.Collections.Generic;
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

        public static SessionDescriptor Parse(string sdp) => throw new NotImplementedException("Video streaming and video rendering suites");
    }

    public partial class MediaDescriptor
    {
        public MediaType Media { get; set; }
    }
}

namespace Genetec.UnitCertificationTool.CertificationTestEngine.Decoding
{
    public class NetworkInterfaceInfo
    {
        public string MACAddress { get; set; }
    }

    public static partial class DecodingHelpers
    {
        public static string GetXmlGraphPath(bool isUdp) => throw new NotImplementedException("Video streaming and video rendering suites");

        public static IEnumerable<NetworkInterfaceInfo> GetNetworkInterfaceList() => throw new NotImplementedException("Video streaming and video rendering suites");
    }
}
