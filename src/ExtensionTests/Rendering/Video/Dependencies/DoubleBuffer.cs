using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace ExtensionTests.Rendering.Video.Dependencies
{
    /// <summary>
    /// Manages a double buffer set of bitmaps intended to be rendered to.
    /// These bitmaps are given out as references after a swap, so when
    /// other code renders into the front buffer the back buffer is does not
    /// change. Note that it is not a waitable double buffer.
    /// </summary>
    public class DoubleBuffer : IDisposable
    {
        /// <summary>
        /// Hold the bitmaps from the front buffer.
        /// </summary>
        private BitmapWithPtr m_frontBuffer { get; set; }

        /// <summary>
        /// Hold the bitmaps of the back buffer.
        /// </summary>
        public BitmapWithPtr BackBuffer { get; set; }

        /// <summary>
        /// Init the bitmap buffers.
        /// </summary>
        /// <param name="imageSize"></param>
        /// <param name="imageDataLength"></param>
        public void InitBuffers(Size imageSize, int imageDataLength)
        {
            lock (BuffersLock)
            {
                // Reallocation happens only when the size changes; a same-size frame reuses the
                // existing back buffer.
                if (BackBuffer != null && BackBuffer.Bitmap.Size != imageSize)
                {
                    BackBuffer.Dispose();
                    BackBuffer = null;
                }

                if (BackBuffer == null)
                {
                    AllocateBackBuffer(imageSize, imageDataLength);
                }
            }
        }

        /// <summary>
        /// Allocate a bitmap and pointer(unmanaged memory allocator) to the back buffer.
        /// </summary>
        /// <param name="imageSize"></param>
        /// <param name="imageDataLength"></param>
        private void AllocateBackBuffer(Size imageSize, int imageDataLength)
        {
            // Monitor locks are reentrant, so calling this while InitBuffers already holds
            // BuffersLock does not deadlock.
            lock (BuffersLock)
            {
                if (BackBuffer != null)
                {
                    BackBuffer.Dispose();
                }

                // imageDataLength must cover Width * Height * 4 bytes because the stride is Width
                // * 4, e.g. 640x480 needs 1,228,800 bytes.
                var imagePointer = Marshal.AllocHGlobal(imageDataLength);

                var imageBitmap = new Bitmap(imageSize.Width, imageSize.Height, imageSize.Width * 4, PixelFormat.Format32bppRgb, imagePointer);
                BackBuffer = new BitmapWithPtr(imageBitmap, imagePointer);
            }
        }

        /// <summary>
        /// Lock used by DoubleBuffer to swap correctly the back/front buffers,
        /// and also can be used by other classes.
        /// </summary>
        public readonly object BuffersLock = new object();

        /// <summary>
        /// Swap the back and front buffers.
        /// </summary>
        /// <returns></returns>
        public Bitmap SwapBuffers()
        {
            lock (BuffersLock)
            {
                var backBufferTemp = BackBuffer;

                // The front buffer starts null, so after the first swap BackBuffer is null and the
                // next InitBuffers allocates a second buffer. SwapBuffers needs a non-null
                // BackBuffer.
                BackBuffer = m_frontBuffer;
                m_frontBuffer = backBufferTemp;

                // The returned bitmap stays owned by this class and is disposed by Dispose, so
                // callers must not dispose it.
                return m_frontBuffer.Bitmap;
            }
        }

        /// <summary>
        /// Dispose double buffer bitmaps.
        /// </summary>
        public void Dispose()
        {
            lock (BuffersLock)
            {
                m_frontBuffer?.Dispose();
                BackBuffer?.Dispose();
                m_frontBuffer = null;
                BackBuffer = null;
            }
        }
    }
}
