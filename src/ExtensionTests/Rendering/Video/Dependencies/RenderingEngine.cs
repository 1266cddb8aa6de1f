/*
 * Links a RenderingFrameSink's Renderer to a rendering window. Init sets the renderer's save
 * interval and subscribes a handler that forwards each rendered frame to the window manager. It
 * then starts the window and waits for its ready signal. After that, it shares one rendering flag
 * among the sink, the renderer and the window, and gives the window the renderer's DoubleBuffer to
 * read from. Dispose unsubscribes the handler, closes the window, and disposes the renderer and
 * the ready event.
 */
using System;
using System.Threading;
using Genetec.UnitCertificationTool.CertificationTestEngine;
using Genetec.UnitCertificationTool.Utils;

namespace ExtensionTests.Rendering.Video.Dependencies
{
    public sealed class RenderingEngine : IDisposable
    {
        public class InitParams
        {
            public int MaxWindowWidth;
            public int MaxWindowHeight;
            public int TimeBetweenSavedFrames;
        } // InitParams

        public Renderer Renderer { get; private set; }

        private readonly RenderingWindowManager m_renderingWindowManager = new RenderingWindowManager();

        private readonly VolatileBoolWrapper m_isRendering = new VolatileBoolWrapper();

        public RenderingEngine()
        {
            // The flag starts unset, and nothing here sets it.
            m_isRendering.Unset();
        }

        private Renderer.FrameRenderedHandler m_renderingWindowHandler;

        private AutoResetEvent m_renderingWindowReady;

        public void Init(RenderingFrameSink renderingFrameSink, InitParams initParams, string windowTitle, CancellationToken cancellationToken)
        {
            Renderer = renderingFrameSink.Renderer;
            Renderer.TimeBetweenSavedFrames = initParams.TimeBetweenSavedFrames;

            m_renderingWindowHandler = () =>
            {
                // If cancellation is requested, this throws inside Renderer.RenderFrame, whose
                // catch then unsets the shared rendering flag.
                cancellationToken.ThrowIfCancellationRequested();
               m_renderingWindowManager.FrameRenderedHandler();
            };
            Renderer.FrameRendered += m_renderingWindowHandler;

            m_renderingWindowReady = new AutoResetEvent(false);
            // WaitOne runs only if CreateAndStart succeeded. It waits at most 3000 ms for the
            // window thread to signal that the window is ready.
            if (!m_renderingWindowManager.CreateAndStart($"Rendering {windowTitle}", m_renderingWindowReady, initParams.MaxWindowWidth, initParams.MaxWindowHeight) || !m_renderingWindowReady.WaitOne(3000))
            {
                throw new TestCaseException(ResultStatus.Failed, "Cannot create a rendering window");
            }

            renderingFrameSink.IsRendering = m_isRendering;
            Renderer.IsRendering = m_isRendering;
            // The window is assigned on the window task, so this check catches the case where that
            // task has not produced it.
            if (m_renderingWindowManager.CurrentRenderingWindow == null)
            {
                throw new TestCaseException(ResultStatus.Failed, "Cannot create a rendering window");
            }

            m_renderingWindowManager.CurrentRenderingWindow.IsRendering = m_isRendering;
            m_renderingWindowManager.CurrentRenderingWindow.FrameBuffer = Renderer.FrameBuffer;
        }

        public void Dispose()
        {
            if (Renderer != null)
            {
                // The stored delegate is the one that was subscribed, so this removes exactly that
                // handler.
                Renderer.FrameRendered -= m_renderingWindowHandler;
            }
            m_renderingWindowManager.Close();
            if (Renderer != null)
            {
                Renderer.Dispose();
            }
            if (m_renderingWindowReady != null)
            {
                m_renderingWindowReady.Dispose();
            }
        }
    } // RenderingEngine
}
