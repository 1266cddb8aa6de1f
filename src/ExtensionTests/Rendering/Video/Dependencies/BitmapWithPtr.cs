using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace ExtensionTests.Rendering.Video.Dependencies
{
    /// <summary>
    /// Owns both a bitmap and the unmanaged block its pixels live in, so both are released
    /// together.
    /// </summary>
    public class BitmapWithPtr : IDisposable
    {
        public Bitmap Bitmap { get; private set; }

        public IntPtr BitmapData { get; private set; }

        /// <summary>
        /// Constructor for bitmap with pointer data
        /// </summary>
        /// <param name="bitmap"></param>
        /// <param name="bitmapData"></param>
        public BitmapWithPtr(Bitmap bitmap, IntPtr bitmapData)
        {
            Bitmap = bitmap;
            BitmapData = bitmapData;
        }

        /// <summary>
        /// Dispose bitmap and pointer memory allocation.
        /// </summary>
        public void Dispose()
        {
            // The bitmap wraps BitmapData, so it is disposed before that memory is freed.
            Bitmap.Dispose();
            Marshal.FreeHGlobal(BitmapData);
        }
    }
}
