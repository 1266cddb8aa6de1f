// Stand-in for a camera's video streams: frames at the stream's configured codec, resolution, frame rate, GOP and
// bit rate, handed in-process to the decoding graph that listens where the RTSP session sends them; encrypted
// with the stream's master key when the encoder's encryption is on.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Threading;
using System.Xml.Serialization;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.Enums;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.XmlInterface;
using Genetec.Media.Graph;

namespace Genetec.Simulation
{
    /// <summary>A stream that sends at a frame rate of its own, whatever its configuration.</summary>
    public class SentFrameRate
    {
        [XmlAttribute] public Guid Guid { get; set; }
        [XmlAttribute] public double FrameRate { get; set; }
    }

    public partial class UnitDescription
    {
        [XmlElement("SentFrameRate")] public List<SentFrameRate> SentFrameRates { get; set; } = new List<SentFrameRate>();
    }

    public partial class SimulatedUnit
    {
        private readonly Dictionary<string, VideoSender> m_senders = new Dictionary<string, VideoSender>();
        private readonly Dictionary<Guid, Tuple<byte[], uint>> m_masterKeys = new Dictionary<Guid, Tuple<byte[], uint>>();

        private class VideoSender
        {
            public EntityCaps Stream;
            public IPEndPoint Destination;
            public Action<byte[]> InterleavedReceiver;
            public readonly ManualResetEvent Stopped = new ManualResetEvent(false);
        }

        /// <summary>The key that the stream's packets are encrypted with from now on.</summary>
        public void SetMasterKey(Guid stream, byte[] key, uint mki)
        {
            lock (m_masterKeys)
                m_masterKeys[stream] = Tuple.Create(key, mki);
        }

        /// <summary>Packets of an interleaved session go to the RTSP client instead of a port.</summary>
        public void SetInterleavedReceiver(string session, Action<byte[]> receiver)
        {
            lock (m_rtspSessions)
            {
                if (m_senders.TryGetValue(session, out var sender))
                    sender.InterleavedReceiver = receiver;
            }
        }

        /// <summary>Where the SETUP's transport asks to send: the multicast group, the client's port, or interleaved.</summary>
        private void SetUpSender(string session, EntityCaps stream, string transport)
        {
            if (stream.Type != EntityType.VideoStream)
                return;
            var fields = transport.Split(';').Select(f => f.Split('=')).ToDictionary(f => f[0], f => f.Length > 1 ? f[1] : "");
            IPEndPoint destination = null;
            if (fields.TryGetValue("destination", out string group) && fields.TryGetValue("port", out string port))
                destination = new IPEndPoint(System.Net.IPAddress.Parse(group), int.Parse(port.Split('-')[0]));
            else if (fields.TryGetValue("client_port", out string clientPort))
                destination = new IPEndPoint(System.Net.IPAddress.Loopback, int.Parse(clientPort.Split('-')[0]));
            m_senders[session] = new VideoSender { Stream = stream, Destination = destination };
        }

        private void StartSending(string session)
        {
            if (m_senders.TryGetValue(session, out var sender))
                new Thread(() => Send(sender)) { IsBackground = true, Name = "Video " + sender.Stream.Name }.Start();
        }

        private void StopSending(string session)
        {
            if (m_senders.TryGetValue(session, out var sender))
                sender.Stopped.Set();
            m_senders.Remove(session);
        }

        private string StreamValue(EntityCaps stream, ParameterType type, string otherwise) => stream.Params[type]?.Value ?? otherwise;

        private bool IsEncrypted(EntityCaps stream) => Caps.SelfAndDescendants().First(e => e.SubEntities.Contains(stream)).Params[ParameterType.EncoderEncryption]?.Value == "1";

        private static string RtpmapName(string codec)
        {
            switch (codec.ToUpperInvariant())
            {
                case "HEVC": return "H265";
                case "MJPEG": return "JPEG";
                case "MPEG4": return "MP4V-ES";
                default: return codec.ToUpperInvariant();
            }
        }

        private Size StreamResolution(EntityCaps stream)
        {
            var text = StreamValue(stream, ParameterType.VideoInput_Stream_Resolution, StreamValue(stream, ParameterType.VideoInput_Stream_SupportedResolutionList, "640x480").Split(',')[0]).Split('x');
            return new Size(int.Parse(text[0]), int.Parse(text[1]));
        }

        private double StreamFrameRate(EntityCaps stream) =>
            Description.SentFrameRates.FirstOrDefault(s => s.Guid == stream.Guid)?.FrameRate ?? double.Parse(StreamValue(stream, ParameterType.VideoInput_Stream_FrameRate, "30"), CultureInfo.InvariantCulture);

        /// <summary>The SDP media description of a video stream, at its configured codec.</summary>
        private string VideoMedia(EntityCaps stream)
        {
            string name = RtpmapName(StreamValue(stream, ParameterType.VideoInput_Stream_Codec, "H264"));
            string payloadType = name == "JPEG" ? "26" : "96";
            var size = StreamResolution(stream);
            return $"m=video 0 {(IsEncrypted(stream) ? "RTP/SAVP" : "RTP/AVP")} {payloadType}\r\na=rtpmap:{payloadType} {name}/90000\r\n"
                + $"a=framerate:{StreamValue(stream, ParameterType.VideoInput_Stream_FrameRate, "30")}\r\na=x-dimensions:{size.Width},{size.Height}\r\n";
        }

        /// <summary>Sends the frames in real time until the session is torn down.</summary>
        private void Send(VideoSender sender)
        {
            var stream = sender.Stream;
            var encoding = FramePacket.EncodingOf(RtpmapName(StreamValue(stream, ParameterType.VideoInput_Stream_Codec, "H264"))) ?? Media.Common.EncodingType.H264;
            var size = StreamResolution(stream);
            double frameRate = StreamFrameRate(stream);
            int gop = int.Parse(StreamValue(stream, ParameterType.VideoInput_Stream_KeyFrameInterval, ((int)Math.Ceiling(frameRate)).ToString()));
            // Every frame gets the same size, the bit rate divided by the frame rate (1,000,000
            // bps at 30 fps gives 125,000 / 30 = 4,166 bytes), where a real encoder makes its key
            // frames larger than the others.
            int frameBytes = (int)(double.Parse(StreamValue(stream, ParameterType.VideoInput_Stream_BitRate, "1000000"), CultureInfo.InvariantCulture) / 8 / frameRate);
            bool encrypted = IsEncrypted(stream);
            // The SSRC comes from the stream GUID's hash, so each session of a stream gets the
            // same one, where an RTP sender picks its SSRC at random.
            uint ssrc = (uint)stream.Guid.GetHashCode();
            var clock = Stopwatch.StartNew();
            for (uint n = 0; ; n++)
            {
                int wait = (int)(n * 1000 / frameRate - clock.ElapsedMilliseconds);
                if (sender.Stopped.WaitOne(Math.Max(0, wait)))
                    return;
                Tuple<byte[], uint> key = null;
                lock (m_masterKeys)
                    m_masterKeys.TryGetValue(stream.Guid, out key);
                if (encrypted && key == null)
                    continue;
                var packet = FramePacket.Build(encoding, n % gop == 0, size, n, ssrc, frameBytes, encrypted ? key.Item1 : null, key?.Item2 ?? 0);
                if (sender.Destination != null)
                    GenetecUnitCertificationGraph.Deliver(sender.Destination, packet);
                else
                    sender.InterleavedReceiver?.Invoke(packet);
            }
        }
    }
}
