/*
 * Renders decoded video frames into the back buffer of a DoubleBuffer and raises FrameRendered
 * after each frame. At most once per TimeBetweenSavedFrames milliseconds, it deep-copies the frame
 * and saves it as a PNG on a background task. Render failures clear the shared IsRendering flag,
 * and an AccessViolationException also marks the renderer as corrupted. Save failures are counted,
 * and ContainsErrors reports either kind of error.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Text;
using Genetec.Codec.Video;
using Genetec.Media;
using Genetec.Media.Common;
using Genetec.UnitCertificationTool.CertificationTestEngine;
using Genetec.UnitCertificationTool.Utils;
using Genetec.UnitCertificationTool.Utils.Logging;
using System.Threading.Tasks;
using System.IO;

namespace ExtensionTests.Rendering.Video.Dependencies
{
    public class Renderer : IDisposable
    {
        public delegate void FrameRenderedHandler();

        public int AttemptsOfSavingAFrame { get; private set; }

        public int FailedAttemptsOfSavingAFrame { get; private set; } = 0;

        public long RenderedFramesCount { get; private set; }

        public event FrameRenderedHandler FrameRendered;

        public void OnFrameRendered()
        {
            var eventHandler = FrameRendered;
            eventHandler?.Invoke();
        }

        private Stopwatch FrameSaverStopwatch { get; set; }

        /// <summary>
        /// Defines the amount of time waited between the two saves of the last frame
        /// </summary>
        public int TimeBetweenSavedFrames { get; set; }

        public DoubleBuffer FrameBuffer { get; private set; }

        public bool IsCorrupted { get; private set; }

        /// <summary>
        /// This flag is shared with the sink and the window by RenderingEngine.Init. It must be
        /// assigned before a render failure occurs, because the finally block calls Unset on it.
        /// </summary>
        public VolatileBoolWrapper IsRendering { get; set; }

        protected readonly int BytesPerPixel = 4;

        private readonly string SessionName;

        public Renderer(string sessionName)
        {
            FrameSaverStopwatch = new Stopwatch();
            FrameSaverStopwatch.Start();
            IsCorrupted = false;
            RenderedFramesCount = 0;
            FrameBuffer = new DoubleBuffer();
            SessionName = sessionName;
        }

        private bool m_RendererHasEncounteredAnException = false;

        /// <summary>
        /// OnFrameRendered runs inside this try block, so an exception from a FrameRendered
        /// subscriber, such as a cancellation, is handled like a render failure.
        /// </summary>
        public void RenderFrame(IVideoFrame videoFrame, string streamName)
        {
            try
            {
                var standAloneFrame = videoFrame.AsStandAloneFrame() as StandAloneFrame;

                var resolution = standAloneFrame.GetInternalFrameData().Resolution;
                var drawingSize = resolution.ToDrawingSize();
                // For example, a 1920x1080 frame needs 1920*1080*4 = 8,294,400 bytes at 4 bytes
                // per pixel.
                int imageDataLength = drawingSize.Height * drawingSize.Width * BytesPerPixel;

                // The back buffer is reallocated only when the frame size changes, so frames of
                // the same size reuse the same unmanaged memory.
                FrameBuffer.InitBuffers(drawingSize, imageDataLength);
                lock (FrameBuffer.BuffersLock)
                {
                    standAloneFrame.RenderToBitmap(FrameBuffer.BackBuffer.BitmapData, imageDataLength);
                }


                SaveLastFrameIfNeeded(FrameBuffer.BackBuffer.Bitmap, streamName);

                RenderedFramesCount++;
                OnFrameRendered();
            }
            catch (Exception e)
            {
                // Only an access violation, direct or wrapped one level deep, sets IsCorrupted;
                // other exceptions just end rendering.
                if ((e is AccessViolationException) || (e.InnerException is AccessViolationException))
                {
                    IsCorrupted = true;
                }
                m_RendererHasEncounteredAnException = true;
            }
            finally
            {
                if (m_RendererHasEncounteredAnException)
                {
                    m_RendererHasEncounteredAnException = false;
                    IsRendering.Unset();
                }
            }
        }

        private static Bitmap BitmapDeepCopy(Bitmap src)
        {
            var dest = new Bitmap(src);
            // new Bitmap(src) copies the pixels into a separate bitmap. The check rejects a null
            // result or one that is the source itself.
            if (dest == null || ReferenceEquals(dest, src))
                throw new Exception("Bitmap duplication failed");

            return dest;
        }

        protected void SaveLastFrameIfNeeded(Bitmap frame, string streamName)
        {
            // With TimeBetweenSavedFrames set to 5000, a frame is saved at most about once every 5
            // seconds. The stopwatch restarts only after a copy has been handed off.
            if (FrameSaverStopwatch.ElapsedMilliseconds > TimeBetweenSavedFrames)
            {
                AttemptsOfSavingAFrame++;
                Bitmap frameToSave = null;
                try
                {
                    lock (FrameBuffer.BuffersLock)
                    {
                        // The copy is made under the buffer lock, so a concurrent swap or
                        // reallocation cannot change the pixels while they are being copied.
                        frameToSave = BitmapDeepCopy(frame);
                    }
                    // The attempt number is captured in a local now, so the background save uses
                    // this attempt's value even if the counter moves on. The save task owns
                    // frameToSave and disposes it.
                    int attemptsOfSavingAFrame = AttemptsOfSavingAFrame;
                    Task.Factory.StartNew(() => { SaveLastFrame(frameToSave, streamName, attemptsOfSavingAFrame); });
                }
                catch (Exception)
                {
                    if (frameToSave != null)
                    {
                        frameToSave.Dispose();
                    }
                    FailedAttemptsOfSavingAFrame++;
                    // After counting the failure, the exception is rethrown into RenderFrame's
                    // catch, which ends rendering.
                    throw;
                }
                FrameSaverStopwatch.Restart();
            }
        }

        protected void SaveLastFrame(Bitmap frameToSave, string streamName, int attemptsOfSavingAFrame)
        {
            try
            {
                // Create a directory named after the session inside the log directory
                var stringBuilder = new StringBuilder();
                stringBuilder.Append(TestOptions.Instance.TestLogSaveLocation);
                stringBuilder.Append(Path.DirectorySeparatorChar);
                // With session S1, stream Cam and attempt 3, the path is the log folder, then S1,
                // then Cam_3_ plus a timestamp and .png. If the folder cannot be created, the file
                // goes straight into the log folder.
                var folderName = SessionName ?? "";
                if (folderName != "")
                {
                    try
                    {
                        Directory.CreateDirectory(stringBuilder?.ToString() + folderName);
                        stringBuilder.Append(folderName + Path.DirectorySeparatorChar);
                    }
                    catch (Exception) { }
                }
                // The stream name is cut to 30 characters and made valid for a file name before it
                // is used.
                stringBuilder.Append(LoggerHelpers.MakeValidFileName(streamName.Truncate(30)));
                stringBuilder.Append("_");
                stringBuilder.Append(attemptsOfSavingAFrame);
                stringBuilder.Append("_");
                stringBuilder.Append(GlobalLogger.GetDateTime().ToFileFriendlyWithMs());
                stringBuilder.Append(".png");

                frameToSave.Save(stringBuilder.ToString());
            }
            catch (Exception)
            {
                FailedAttemptsOfSavingAFrame++;
            }
            finally
            {
                if (frameToSave != null)
                {
                    frameToSave.Dispose();
                }
            }
        }

        public void Dispose()
        {
            if (FrameBuffer != null)
            {
                FrameBuffer.Dispose();
            }
        }

        public bool ContainsErrors()
        {
            // This covers both save failures and the corrupted state set by an access violation.
            return FailedAttemptsOfSavingAFrame > 0 || IsCorrupted;
        }

        public bool HasFailedAttemptsOfSavingAFrame()
        {
            return FailedAttemptsOfSavingAFrame > 0;
        }
    }
}
