// Stand-in for the host's media decoding graph: the graph, its frame sink, decoded frames, buffer pools, RTP
// packets and the RTSP session context it decodes for.
using System;
using System.Drawing;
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

namespace Genetec.Media.Graph
{
    /// <summary>Decodes the RTP packets of one session and hands each frame to its sink.</summary>
    public partial class GenetecUnitCertificationGraph : IDisposable
    {
        private const string NotYet = "Video streaming and video rendering suites";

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

        public event UnhandledExceptionEventHandler UnhandledException;

        public void Start(RtspSessionContext context) => throw new NotImplementedException(NotYet);

        public void Stop() => throw new NotImplementedException(NotYet);

        public void PostData(MediaData data) => throw new NotImplementedException(NotYet);

        public void PostSdp(string sdp) => throw new NotImplementedException(NotYet);

        public Task PostSrtpKeyUpdateAsync(X509Certificate2 certificate, DateTime time, uint trigger, byte[] masterKey, uint masterKeyId, uint rolloverCounter) => throw new NotImplementedException(NotYet);

        public static void InjectVideoCompressionType(SessionDescriptor descriptor) => throw new NotImplementedException(NotYet);

        public static void InjectIsEncrypted(SessionDescriptor descriptor, bool isEncrypted) => throw new NotImplementedException(NotYet);

        public void Dispose() => throw new NotImplementedException(NotYet);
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
        public bool IsKeyFrame { get; protected set; }
        public Size Size { get; protected set; }

        public IVideoFrame AsStandAloneFrame() => this;

        public void Release()
        {
        }

        public FrameData GetInternalFrameData() => new FrameData(new VideoResolution(Size.Width, Size.Height));

        /// <summary>Draws the frame's picture as 32-bit RGB pixels at the given address.</summary>
        public void RenderToBitmap(IntPtr bitmapData, int length) => throw new NotImplementedException("Video streaming and video rendering suites");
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
        private readonly System.Collections.Generic.Queue<DateTime> m_frameTimes = new System.Collections.Generic.Queue<DateTime>();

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
