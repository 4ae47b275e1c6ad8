/*
 * Captures a window's on-screen area into a GDI bitmap. The window's screen rectangle sets the
 * size, for example (100,50,900,650) gives 800x600. It first copies that area from the screen
 * device context and only falls back to PrintWindow when that fails. Each path returns null on
 * failure; on success the caller owns the returned GdiBitmap and must Dispose it to free the
 * handle.
 */
using System;
using System.Diagnostics;

namespace TorteFen.WindowManagement
{
    public static class ScreenCapture
    {
        public static GdiBitmap CaptureContainer(IntPtr containerHwnd)
        {
            if (containerHwnd == IntPtr.Zero || !Win32Interop.IsWindow(containerHwnd))
            {
                Debug.WriteLine($"[ScreenCapture] HWND 0x{containerHwnd:X} invalid, skipping capture");
                return null;
            }

            if (!Win32Interop.GetWindowRect(containerHwnd, out var rect))
            {
                Win32Interop.CheckLastError("GetWindowRect");
                return null;
            }

            // Window rects are screen coordinates with exclusive right and bottom edges, so these
            // subtractions give the pixel size.
            var width = rect.Right - rect.Left;
            var height = rect.Bottom - rect.Top;
            if (width <= 0 || height <= 0)
            {
                Debug.WriteLine($"[ScreenCapture] Empty rect {width}x{height} for 0x{containerHwnd:X}");
                return null;
            }

            var sw = Stopwatch.StartNew();

            // Layer 1: Screen-DC BitBlt
            var captured = TryCaptureViaScreenDc(rect, width, height, out var method);

            // Layer 2: PrintWindow fallback if screen-DC failed
            if (captured == null)
            {
                Debug.WriteLine($"[ScreenCapture] Screen-DC capture failed for 0x{containerHwnd:X}, trying PrintWindow");
                captured = TryCaptureViaPrintWindow(containerHwnd, width, height);
                // Overwrites the label from the screen-DC path so the success log names the method
                // actually used.
                method = "PrintWindow";
            }

            sw.Stop();

            if (captured != null)
            {
                Debug.WriteLine($"[ScreenCapture] Captured container 0x{containerHwnd:X}: {width}x{height}, " +
                    $"method={method}, time={sw.ElapsedMilliseconds}ms");
            }

            return captured;
        }

        /// <summary>
        /// Sets method before any failure so the out value is always assigned.
        /// </summary>
        private static GdiBitmap TryCaptureViaScreenDc(Win32Interop.RECT rect, int width, int height, out string method)
        {
            method = "BitBlt-screen";

            var screenDc = Win32Interop.GetDC(IntPtr.Zero);
            if (screenDc == IntPtr.Zero)
            {
                Win32Interop.CheckLastError("GetDC(screen)");
                return null;
            }

            var memDc = IntPtr.Zero;
            var hBitmap = IntPtr.Zero;
            var oldBitmap = IntPtr.Zero;

            try
            {
                memDc = Win32Interop.CreateCompatibleDC(screenDc);
                if (memDc == IntPtr.Zero)
                {
                    Win32Interop.CheckLastError("CreateCompatibleDC");
                    return null;
                }

                hBitmap = Win32Interop.CreateCompatibleBitmap(screenDc, width, height);
                if (hBitmap == IntPtr.Zero)
                {
                    Win32Interop.CheckLastError("CreateCompatibleBitmap");
                    return null;
                }

                // The bitmap must be selected into the memory DC before BitBlt can draw into it.
                oldBitmap = Win32Interop.SelectObject(memDc, hBitmap);
                if (!Win32Interop.BitBlt(memDc, 0, 0, width, height,
                        screenDc, rect.Left, rect.Top, Win32Interop.SRCCOPY))
                {
                    Win32Interop.CheckLastError("BitBlt");
                    return null;
                }

                // Reselects the original bitmap so hBitmap is no longer held by memDc when the DC
                // is deleted or GdiBitmap later calls DeleteObject.
                Win32Interop.SelectObject(memDc, oldBitmap);
                var result = new GdiBitmap(hBitmap, width, height);
                // Zeroing the local keeps the finally block from deleting a handle the returned
                // object now owns.
                hBitmap = IntPtr.Zero; // Ownership transferred to GdiBitmap
                return result;
            }
            finally
            {
                // Cleans up in every exit path: a bitmap not handed over is deleted, the memory DC
                // is deleted and the screen DC is released.
                if (hBitmap != IntPtr.Zero)
                    Win32Interop.DeleteObject(hBitmap);
                if (memDc != IntPtr.Zero)
                    Win32Interop.DeleteDC(memDc);
                Win32Interop.ReleaseDC(IntPtr.Zero, screenDc);
            }
        }

        /// <summary>
        /// Asks the window to render itself instead of reading screen pixels, so covered content
        /// can still be captured.
        /// </summary>
        private static GdiBitmap TryCaptureViaPrintWindow(IntPtr hwnd, int width, int height)
        {
            // A whole-window DC, matching the GetWindowRect size used for the bitmap.
            var windowDc = Win32Interop.GetWindowDC(hwnd);
            if (windowDc == IntPtr.Zero)
            {
                Win32Interop.CheckLastError("GetWindowDC");
                return null;
            }

            var memDc = IntPtr.Zero;
            var hBitmap = IntPtr.Zero;
            var oldBitmap = IntPtr.Zero;

            try
            {
                memDc = Win32Interop.CreateCompatibleDC(windowDc);
                if (memDc == IntPtr.Zero)
                {
                    Win32Interop.CheckLastError("CreateCompatibleDC");
                    return null;
                }

                hBitmap = Win32Interop.CreateCompatibleBitmap(windowDc, width, height);
                if (hBitmap == IntPtr.Zero)
                {
                    Win32Interop.CheckLastError("CreateCompatibleBitmap");
                    return null;
                }

                oldBitmap = Win32Interop.SelectObject(memDc, hBitmap);
                // PW_RENDERFULLCONTENT asks for full content rendering rather than only the
                // classic painted output.
                if (!Win32Interop.PrintWindow(hwnd, memDc, Win32Interop.PW_RENDERFULLCONTENT))
                {
                    Win32Interop.CheckLastError("PrintWindow");
                    return null;
                }

                Win32Interop.SelectObject(memDc, oldBitmap);
                var result = new GdiBitmap(hBitmap, width, height);
                hBitmap = IntPtr.Zero;
                return result;
            }
            finally
            {
                if (hBitmap != IntPtr.Zero)
                    Win32Interop.DeleteObject(hBitmap);
                if (memDc != IntPtr.Zero)
                    Win32Interop.DeleteDC(memDc);
                // Released against the same hwnd it was obtained from.
                Win32Interop.ReleaseDC(hwnd, windowDc);
            }
        }
    }
}
