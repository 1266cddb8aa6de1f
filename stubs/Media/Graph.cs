// Stand-in for the host's media decoding graph: the graph, its frame sink, decoded frames, buffer pools, RTP
// packets and the RTSP session context it decodes for.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Genetec.Codec.Video;
using Genetec.Media.Activities;
using Genetec.Media.Core.Session.Rtsp;
using Genetec.Memory;
using Genetec.Net.Streaming;
using Genetec.Net.Streaming.Rtp;
using Genetec.Net.Streaming.Sdp;
using Genetec.Sentinel.Common.Config.Enumerations;
using Genetec.Media.Common;
using Genetec.Synergis.Common.Enumerations;
using Genetec.UnitCertificationTool.CertificationTestEngine.Decoding;

namespace Genetec.Media.Graph
{
    /// <summary>Decodes the RTP packets of one session and hands each frame to its sink.</summary>
    public partial class GenetecUnitCertificationGraph : IDisposable
    {
        private static readonly List<GenetecUnitCertificationGraph> s_listening = new List<GenetecUnitCertificationGraph>();
        private readonly Dictionary<uint, byte[]> m_keys = new Dictionary<uint, byte[]>();
        private readonly List<Tuple<DateTime, byte[]>> m_waitingForKey = new List<Tuple<DateTime, byte[]>>();
        private readonly Queue<Tuple<DateTime, int>> m_lastSecond = new Queue<Tuple<DateTime, int>>();
        private RtspSessionContext m_context;
        private int m_framesSinceKeyFrame = -1, m_gopSize, m_keyUpdates;
        private Size m_resolution;

        public GenetecUnitCertificationGraph(string xmlGraphPath, IBufferPool packetBufferPool, IBufferPool frameBufferPool, FrameSink frameSink, string name)
        {
            XmlGraphPath = xmlGraphPath;
            PacketBufferPool = packetBufferPool;
            FrameBufferPool = frameBufferPool;
            FrameSink = frameSink;
            Name = name;
        }

        public string XmlGraphPath { get; }
        public IBufferPool PacketBufferPool { get; }
        public IBufferPool FrameBufferPool { get; }
        public FrameSink FrameSink { get; }
        public string Name { get; }

        /// <summary>What went wrong while disposing, empty when nothing did.</summary>
        public string DisposeErrorsLog { get; protected set; } = "";

        /// <summary>Packets that could not be decrypted or decoded.</summary>
        public int DecodingErrors { get; private set; }

        public event UnhandledExceptionEventHandler UnhandledException;

        /// <summary>The graph listens on the context's streaming end point.</summary>
        public void Start(RtspSessionContext context)
        {
            m_context = context;
            lock (s_listening)
                s_listening.Add(this);
        }

        public void Stop()
        {
            lock (s_listening)
                s_listening.Remove(this);
        }

        /// <summary>Hands a packet to the started graph that listens on the end point; false when none does.</summary>
        public static bool Deliver(IPEndPoint destination, byte[] packet)
        {
            GenetecUnitCertificationGraph graph;
            lock (s_listening)
                graph = s_listening.LastOrDefault(g => g.m_context.StreamingEndPoint.Equals(destination));
            if (graph == null)
                return false;
            var buffer = graph.PacketBufferPool.GetBuffer(packet.Length, graph.Name);
            Array.Copy(packet, buffer.Data, packet.Length);
            buffer.DataSize = packet.Length;
            buffer.ReceivedFrom = destination;
            graph.PostData(new MediaData(new RtpPacket(buffer, true)));
            return true;
        }

        public void PostData(MediaData data)
        {
            var packet = new byte[data.Packet.Buffer.DataSize];
            Array.Copy(data.Packet.Buffer.Data, packet, packet.Length);
            try
            {
                Decode(packet, DateTime.UtcNow);
            }
            catch (Exception e)
            {
                UnhandledException?.Invoke(this, new UnhandledExceptionEventArgs(e, false));
            }
        }

        /// <summary>The session's descriptor is read again: its video codec is injected anew.</summary>
        public void PostSdp(string sdp)
        {
            if (SessionDescriptor.Parse(sdp) == null)
                throw new FormatException("The SDP cannot be parsed.");
            InjectVideoCompressionType(m_context.Descriptor);
        }

        /// <summary>Decrypts the master key with the certificate's private key; the packets that waited for it are decoded.</summary>
        public Task PostSrtpKeyUpdateAsync(X509Certificate2 certificate, DateTime time, uint trigger, byte[] masterKey, uint masterKeyId, uint rolloverCounter)
        {
            byte[] key = certificate.GetRSAPrivateKey().Decrypt(masterKey, RSAEncryptionPadding.OaepSHA1);
            List<Tuple<DateTime, byte[]>> waiting;
            lock (m_keys)
            {
                m_keys[masterKeyId] = key;
                m_keyUpdates++;
                waiting = m_waitingForKey.Where(p => FramePacket.Mki(p.Item2) == masterKeyId).ToList();
                m_waitingForKey.RemoveAll(waiting.Contains);
            }
            waiting.ForEach(p => Decode(p.Item2, p.Item1));
            return Task.CompletedTask;
        }

        /// <summary>Key updates after the first key.</summary>
        public int GetRekeyCount()
        {
            lock (m_keys)
                return Math.Max(0, m_keyUpdates - 1);
        }

        public int GetMkisCount()
        {
            lock (m_keys)
                return m_keys.Count;
        }

        /// <summary>Codec, resolution, frame rate, bit rate and GOP of the frames decoded in the last second.</summary>
        public StreamInformation GetStreamInformation()
        {
            lock (m_lastSecond)
            {
                DropOlderThanOneSecond();
                var frames = m_lastSecond.OrderBy(f => f.Item1).ToList();
                double seconds = frames.Count < 2 ? 0 : (frames.Last().Item1 - frames.First().Item1).TotalSeconds;
                return new StreamInformation(FramePacket.CodecName(VideoEncoding()), m_resolution,
                    seconds > 0 ? (frames.Count - 1) / seconds : 0, seconds > 0 ? frames.Skip(1).Sum(f => f.Item2) * 8 / seconds : 0, m_gopSize);
            }
        }

        private EncodingType? VideoEncoding() => m_context?.Descriptor?.Media.FirstOrDefault(m => m.Media == MediaType.Video)?.EncodingType;

        private void DropOlderThanOneSecond()
        {
            while (m_lastSecond.Count > 0 && DateTime.UtcNow - m_lastSecond.Peek().Item1 > TimeSpan.FromSeconds(1))
                m_lastSecond.Dequeue();
        }

        private void Decode(byte[] packet, DateTime arrived)
        {
            bool encrypted = m_context.Descriptor.Attributes.TryGetValue("X-EncryptedStream", out string value) && value == "true";
            byte[] key = null;
            if (encrypted)
            {
                lock (m_keys)
                {
                    if (!m_keys.TryGetValue(FramePacket.Mki(packet), out key))
                    {
                        if (m_waitingForKey.Count < 100)
                            m_waitingForKey.Add(Tuple.Create(arrived, packet));
                        return;
                    }
                }
            }
            var frame = FramePacket.Read(packet, key);
            if (frame == null || frame.Encoding != VideoEncoding())
            {
                DecodingErrors++;
                return;
            }
            lock (m_lastSecond)
            {
                m_lastSecond.Enqueue(Tuple.Create(arrived, frame.PayloadSize));
                DropOlderThanOneSecond();
                if (frame.IsKeyFrame && m_framesSinceKeyFrame >= 0)
                    m_gopSize = m_framesSinceKeyFrame + 1;
                m_framesSinceKeyFrame = frame.IsKeyFrame ? 0 : m_framesSinceKeyFrame < 0 ? -1 : m_framesSinceKeyFrame + 1;
                m_resolution = frame.Size;
            }
            FrameSink.FrameDecodedHandler(frame);
        }

        public static void InjectVideoCompressionType(SessionDescriptor descriptor)
        {
            foreach (var media in descriptor.Media.Where(m => m.Media == MediaType.Video))
                media.EncodingType = FramePacket.EncodingOf(media.EncodingName);
        }

        public static void InjectIsEncrypted(SessionDescriptor descriptor, bool isEncrypted) => descriptor.Attributes["X-EncryptedStream"] = isEncrypted ? "true" : "false";

        public void Dispose()
        {
            Stop();
            lock (m_keys)
                m_waitingForKey.Clear();
        }
    }

    /// <summary>The packets that the simulated units send: an RTP header, then the frame (AES-encrypted, followed
    /// by its key identifier, when the stream is encrypted).</summary>
    public static class FramePacket
    {
        private const uint Magic = 0x47554354;

        public static byte[] Build(EncodingType encoding, bool isKeyFrame, Size size, uint frameNumber, uint ssrc, int payloadSize, byte[] key, uint mki)
        {
            var payload = new byte[Math.Max(16, payloadSize)];
            BitConverter.GetBytes(Magic).CopyTo(payload, 0);
            payload[4] = (byte)encoding;
            payload[5] = (byte)(isKeyFrame ? 1 : 0);
            BitConverter.GetBytes((ushort)size.Width).CopyTo(payload, 6);
            BitConverter.GetBytes((ushort)size.Height).CopyTo(payload, 8);
            BitConverter.GetBytes(frameNumber).CopyTo(payload, 10);
            if (key != null)
                payload = Cipher(key, ssrc, frameNumber, true, payload).Concat(BitConverter.GetBytes(mki)).ToArray();
            var header = new byte[12];
            header[0] = 0x80;
            header[1] = 0xE0;
            BitConverter.GetBytes((ushort)frameNumber).CopyTo(header, 2);
            BitConverter.GetBytes(frameNumber * 3000).CopyTo(header, 4);
            BitConverter.GetBytes(ssrc).CopyTo(header, 8);
            return header.Concat(payload).ToArray();
        }

        public static uint Mki(byte[] packet) => BitConverter.ToUInt32(packet, packet.Length - 4);

        /// <summary>The frame of the packet, or null when it cannot be decrypted or is not a frame.</summary>
        internal static StandAloneFrame Read(byte[] packet, byte[] key)
        {
            uint ssrc = BitConverter.ToUInt32(packet, 8);
            var payload = packet.Skip(12).Take(packet.Length - 12 - (key == null ? 0 : 4)).ToArray();
            try
            {
                if (key != null)
                    payload = Cipher(key, ssrc, BitConverter.ToUInt16(packet, 2), false, payload);
            }
            catch (CryptographicException)
            {
                return null;
            }
            if (payload.Length < 16 || BitConverter.ToUInt32(payload, 0) != Magic)
                return null;
            return new StandAloneFrame((EncodingType)payload[4], payload[5] == 1, new Size(BitConverter.ToUInt16(payload, 6), BitConverter.ToUInt16(payload, 8)),
                BitConverter.ToUInt32(payload, 10), ssrc, payload.Length);
        }

        private static byte[] Cipher(byte[] key, uint ssrc, uint sequence, bool encrypt, byte[] data)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = key;
                aes.IV = BitConverter.GetBytes(ssrc).Concat(BitConverter.GetBytes((ushort)sequence)).Concat(new byte[10]).ToArray();
                using (var transform = encrypt ? aes.CreateEncryptor() : aes.CreateDecryptor())
                    return transform.TransformFinalBlock(data, 0, data.Length);
            }
        }

        /// <summary>The codec of an SDP rtpmap encoding name.</summary>
        public static EncodingType? EncodingOf(string rtpmapName)
        {
            switch ((rtpmapName ?? "").ToUpperInvariant())
            {
                case "H264": return EncodingType.H264;
                case "H265": return EncodingType.H265;
                case "JPEG": return EncodingType.MJPEG;
                case "MP4V-ES": return EncodingType.MPEG4;
                case "MXPEG": return EncodingType.Mxpeg;
                default: return null;
            }
        }

        /// <summary>The codec's name as the units' capabilities write it.</summary>
        public static string CodecName(EncodingType? encoding) => encoding == EncodingType.H265 ? "HEVC" : encoding?.ToString().ToUpperInvariant() ?? "";
    }

    /// <summary>Receives the frames that the graph decodes.</summary>
    public abstract class FrameSink
    {
        protected FrameRateComputation m_frameRateComputer;
        protected int m_nbFrameSinceLastKeyFrame;

        public long ReceivedFramesAmount { get; protected set; }
        public int KeyFrameInterval { get; protected set; }
        public Size FrameResolution { get; protected set; }

        public abstract void FrameDecodedHandler(IVideoFrame videoFrame);
    }
}

namespace Genetec.Media
{
    public interface IVideoFrame
    {
        bool IsKeyFrame { get; }
        Size Size { get; }
        IVideoFrame AsStandAloneFrame();
        void Release();
    }

    /// <summary>A decoded frame that owns its pixels.</summary>
    public partial class StandAloneFrame : IVideoFrame
    {
        public StandAloneFrame(EncodingType encoding, bool isKeyFrame, Size size, uint frameNumber, uint ssrc, int payloadSize)
        {
            Encoding = encoding;
            IsKeyFrame = isKeyFrame;
            Size = size;
            FrameNumber = frameNumber;
            Ssrc = ssrc;
            PayloadSize = payloadSize;
        }

        public EncodingType Encoding { get; }
        public bool IsKeyFrame { get; protected set; }
        public Size Size { get; protected set; }
        public uint FrameNumber { get; }
        public uint Ssrc { get; }
        public int PayloadSize { get; }

        public IVideoFrame AsStandAloneFrame() => this;

        public void Release()
        {
        }

        public FrameData GetInternalFrameData() => new FrameData(new VideoResolution(Size.Width, Size.Height));

        /// <summary>Draws the frame's picture as 32-bit RGB pixels at the given address: a background of the stream's
        /// colour, a white bar that moves with the frame number, and a red band on key frames.</summary>
        public void RenderToBitmap(IntPtr bitmapData, int length)
        {
            int width = Size.Width, rows = Math.Min(Size.Height, length / 4 / Math.Max(1, width));
            int background = (int)(0xFF000000 | (Ssrc * 2654435761u & 0x7F7F7F)), bar = (int)(FrameNumber * 8 % Math.Max(1, width));
            var row = new int[width];
            for (int y = 0; y < rows; y++)
            {
                bool band = IsKeyFrame && y < rows / 10;
                for (int x = 0; x < width; x++)
                    row[x] = Math.Abs(x - bar) < 8 ? -1 : band ? unchecked((int)0xFFFF0000) : background;
                Marshal.Copy(row, 0, bitmapData + y * width * 4, width);
            }
        }
    }

    /// <summary>One packet posted to a graph.</summary>
    public class MediaData
    {
        public MediaData(RtpPacket packet)
        {
            Packet = packet;
        }

        public RtpPacket Packet { get; }
    }
}

namespace Genetec.Media.Common
{
    public enum EncodingType { H264, H265, MJPEG, MPEG4, Mxpeg, AAC, G711 }
}

namespace Genetec.Codec.Video
{
    public struct VideoResolution
    {
        public VideoResolution(int width, int height)
        {
            Width = width;
            Height = height;
        }

        public int Width { get; }
        public int Height { get; }

        public Size ToDrawingSize() => new Size(Width, Height);
    }

    public class FrameData
    {
        public FrameData(VideoResolution resolution)
        {
            Resolution = resolution;
        }

        public VideoResolution Resolution { get; }
    }
}

namespace Genetec.Net.Streaming
{
    /// <summary>The frame rate of the frames added since the last reset.</summary>
    public class FrameRateComputation
    {
        private readonly int m_capacity;
        private readonly Queue<DateTime> m_frameTimes = new Queue<DateTime>();

        public FrameRateComputation(int capacity)
        {
            m_capacity = Math.Max(2, capacity);
        }

        public double FrameRate { get; private set; }

        public void AddFrame()
        {
            lock (m_frameTimes)
            {
                m_frameTimes.Enqueue(DateTime.UtcNow);
                if (m_frameTimes.Count > m_capacity)
                    m_frameTimes.Dequeue();
            }
        }

        public void Compute()
        {
            lock (m_frameTimes)
            {
                double seconds = m_frameTimes.Count < 2 ? 0 : (DateTime.UtcNow - m_frameTimes.Peek()).TotalSeconds;
                FrameRate = seconds > 0 ? (m_frameTimes.Count - 1) / seconds : 0;
            }
        }

        public void Reset()
        {
            lock (m_frameTimes)
                m_frameTimes.Clear();
        }
    }
}

namespace Genetec.Net.Streaming.Rtp
{
    public class RtpPacket
    {
        public RtpPacket(IBuffer buffer, bool ownsBuffer)
        {
            Buffer = buffer;
            OwnsBuffer = ownsBuffer;
        }

        public IBuffer Buffer { get; }
        public bool OwnsBuffer { get; }
    }
}

namespace Genetec.Memory
{
    public interface IBuffer
    {
        byte[] Data { get; }
        int DataSize { get; set; }
        IPEndPoint ReceivedFrom { get; set; }
    }

    public interface IBufferPool : IDisposable
    {
        IBuffer GetBuffer(int size, string owner);
    }

    /// <summary>Hands out buffers of managed memory.</summary>
    public class MemoryBufferPool : IBufferPool
    {
        private class Buffer : IBuffer
        {
            public byte[] Data { get; set; }
            public int DataSize { get; set; }
            public IPEndPoint ReceivedFrom { get; set; }
        }

        public MemoryBufferPool(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public bool IsDisposed { get; private set; }

        public IBuffer GetBuffer(int size, string owner)
        {
            if (IsDisposed)
                throw new ObjectDisposedException(Name);
            return new Buffer { Data = new byte[size] };
        }

        public void Dispose() => IsDisposed = true;
    }
}

namespace Genetec.Sentinel.Common.Config.Enumerations
{
    public enum NetworkTransports { UDP, TCP }
}

namespace Genetec.Media.Activities
{
    public class DecodingPipelineConfiguration
    {
    }
}

namespace Genetec.Media.Core.Session.Rtsp
{
    /// <summary>What the graph needs to know of the RTSP session it decodes.</summary>
    public class RtspSessionContext
    {
        public NetworkTransports Transport { get; set; }
        public int ReceivePort { get; set; }
        public IPEndPoint StreamingEndPoint { get; set; }
        public IPAddress MulticastSourceIp { get; set; }
        public string NetworkAdapterBinding { get; set; }
        public DecodingPipelineConfiguration PipelineConfiguration { get; set; }
        public Uri Uri { get; set; }
        public SessionDescriptor Descriptor { get; set; }
    }
}
