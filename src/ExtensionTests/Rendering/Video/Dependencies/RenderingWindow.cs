using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace ExtensionTests.Rendering.Video.Dependencies
{
    /// <summary>
    /// The window that shows the frames of the renderer's double buffer, at most at its maximum size.
    /// </summary>
    public class RenderingWindow : Form
    {
        private readonly Size m_maximumClientSize;
        private Bitmap m_shownFrame;

        public VolatileBoolWrapper IsRendering { get; set; }

        public DoubleBuffer FrameBuffer { get; set; }

        public RenderingWindow(string title, int maxWidth, int maxHeight)
        {
            Text = title;
            m_maximumClientSize = new Size(maxWidth, maxHeight);
            ClientSize = m_maximumClientSize;
            DoubleBuffered = true;
            BackColor = Color.Black;
        }

        /// <summary>
        /// Runs the window's message loop on the calling thread; the event is set once the window is shown.
        /// </summary>
        public void Run(AutoResetEvent renderingWindowReady)
        {
            Shown += (sender, args) => renderingWindowReady.Set();
            Application.Run(this);
        }

        /// <summary>
        /// Shows the frame that the renderer has just drawn, then lets it draw the next one.
        /// </summary>
        public void UpdateFrame()
        {
            lock (FrameBuffer.BuffersLock)
            {
                m_shownFrame = FrameBuffer.SwapBuffers();
                double scale = Math.Min(1.0, Math.Min((double)m_maximumClientSize.Width / m_shownFrame.Width, (double)m_maximumClientSize.Height / m_shownFrame.Height));
                ClientSize = new Size((int)(m_shownFrame.Width * scale), (int)(m_shownFrame.Height * scale));
            }
            Refresh();
            IsRendering?.Unset();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (m_shownFrame == null)
            {
                return;
            }
            lock (FrameBuffer.BuffersLock)
            {
                e.Graphics.DrawImage(m_shownFrame, ClientRectangle);
            }
        }
    }
}
