using System;
using System.Diagnostics;

namespace TorteFen.WindowManagement
{
    /// <summary>
    /// Wraps a GDI HBITMAP handle captured from a window. Auto-deletes via DeleteObject on Dispose.
    /// </summary>
    public sealed class GdiBitmap : IDisposable
    {
        private bool _disposed;

        /// <summary>Gets the GDI HBITMAP handle.</summary>
        public IntPtr Handle { get; private set; }

        /// <summary>Gets the capture width in pixels.</summary>
        public int Width { get; }

        /// <summary>Gets the capture height in pixels.</summary>
        public int Height { get; }

        /// <summary>Gets the UTC timestamp of when the bitmap was captured.</summary>
        public DateTime CapturedAt { get; }

        public GdiBitmap(IntPtr handle, int width, int height)
        {
            Handle = handle;
            Width = width;
            Height = height;
            CapturedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Safe to call more than once; the handle is deleted at most once and then cleared.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;

            if (Handle != IntPtr.Zero)
            {
                // The bitmap must not still be selected into a DC, or DeleteObject fails; the
                // capture code deselects it before wrapping.
                if (!Win32Interop.DeleteObject(Handle))
                    Debug.WriteLine($"[GdiBitmap] DeleteObject failed for 0x{Handle:X}");
                Handle = IntPtr.Zero;
            }
        }
    }
}
