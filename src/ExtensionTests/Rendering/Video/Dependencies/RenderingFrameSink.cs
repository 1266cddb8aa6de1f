using System;
using System.Threading.Tasks;
using Genetec.Media;
using Genetec.Media.Common;
using Genetec.Media.Graph;
using Genetec.Net.Streaming;

namespace ExtensionTests.Rendering.Video.Dependencies
{
    /// <summary>
    /// Uses the GUCT's Renderer class to render constantly frames received
    /// </summary>
    public class RenderingFrameSink : FrameSink
    {
        public Renderer Renderer { get; }

        public string StreamName { get; }

        public VolatileBoolWrapper IsRendering { get; set; }

        /// <summary>
        /// Compute is followed by Reset, so each call reports the rate since the previous call.
        /// </summary>
        public double GetFrameRate()
        {
            m_frameRateComputer.Compute();
            var ret = m_frameRateComputer.FrameRate;
            m_frameRateComputer.Reset();
            return ret;
        }

        public override void FrameDecodedHandler(IVideoFrame videoFrame)
        {
            lock (this)
            {
                // Null frames are counted too, before the null check.
                ReceivedFramesAmount++;

                if (videoFrame == null)
                {
                    return;
                }

                if (videoFrame.IsKeyFrame)
                {
                    // The interval counts frames from the previous key frame up to and including
                    // this one, e.g. key, 29 frames, key gives 30.
                    KeyFrameInterval = ++m_nbFrameSinceLastKeyFrame;
                    m_nbFrameSinceLastKeyFrame = 0;
                }
                else
                {
                    m_nbFrameSinceLastKeyFrame++;
                }

                m_frameRateComputer.AddFrame();

                FrameResolution = videoFrame.Size;

                // While a render is in progress, new frames are released without being rendered.
                if (IsRendering != null && !IsRendering.IsSet())
                {
                    IsRendering.Set();
                    try
                    {
                        // The frame is released in the continuation, which runs whether rendering
                        // succeeded or failed.
                        Task.Factory.StartNew(() => Renderer.RenderFrame(videoFrame, StreamName)).ContinueWith((Task _) => videoFrame.Release());
                    }
                    catch (Exception)
                    {
                        // We swallow exceptions because we are dedicated to the certification
                        // We have a renderer to do our job
                    }
                }
                else
                {
                    videoFrame.Release();
                }
            }
        }


        public RenderingFrameSink(string streamName, int expectedFramerate, TimeSpan testDuration, string sessionName)
            : base()
        {
            Renderer = new Renderer(sessionName);
            StreamName = streamName;
            // Capacity is expected fps times whole seconds, e.g. 30 fps over 60.5 s gives 1800.
            m_frameRateComputer = new FrameRateComputation(expectedFramerate * (int)testDuration.TotalSeconds);
            m_nbFrameSinceLastKeyFrame = 0;
            KeyFrameInterval = 0;
        }
    }

}
