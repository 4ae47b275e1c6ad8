using System;
using System.Diagnostics;

namespace TorteFen.WindowManagement
{
    public static class StyleStripper
    {
        // WS_CAPTION = 0xC00000, WS_THICKFRAME = 0x40000, WS_MINIMIZEBOX = 0x20000, WS_MAXIMIZEBOX = 0x10000, WS_SYSMENU = 0x80000
        private const long StripStyleMask = 0x00C00000L | 0x00040000L | 0x00020000L | 0x00010000L | 0x00080000L;

        // WS_EX_APPWINDOW = 0x00040000, WS_EX_CLIENTEDGE = 0x00000200, WS_EX_WINDOWEDGE = 0x00000100
        private const long StripExStyleMask = 0x00040000L | 0x00000200L | 0x00000100L;

        private const int SM_CYSIZEFRAME = 33;
        private const int SM_CXPADDEDBORDER = 92;

        /// <summary>
        /// Calculates the title bar offset compensation for an embedded window.
        /// When a window is maximized and has WS_THICKFRAME, its client area top
        /// extends above the visible working area (to compensate for the invisible
        /// resize border). This method computes how many pixels to shift down via
        /// SetWindowPos to align the content below the visible title bar.
        /// </summary>
        /// <param name="hwnd">The top-level window handle to measure.</param>
        /// <returns>Pixels to shift down (positive = shift). 0 if not needed.</returns>
        public static int MeasureTitleBarOffset(IntPtr hwnd)
        {
            // Offset = client origin in screen coordinates minus the window rect top,
            // less the resize frame when the window is maximized.
            var point = new Win32Interop.POINT { X = 0, Y = 0 };
            if (!Win32Interop.ClientToScreen(hwnd, ref point))
            {
                Win32Interop.CheckLastError("ClientToScreen");
                Debug.WriteLine($"[StyleStripper] ClientToScreen failed for HWND 0x{hwnd:X}");
                return 0;
            }

            if (!Win32Interop.GetWindowRect(hwnd, out var windowRect))
            {
                Win32Interop.CheckLastError("GetWindowRect");
                Debug.WriteLine($"[StyleStripper] GetWindowRect failed for HWND 0x{hwnd:X}");
                return 0;
            }

            // Raw offset = distance from the outer window top to the client area top.
            var rawOffset = point.Y - windowRect.Top;

            var isMaximized = Win32Interop.IsZoomed(hwnd);
            var hasThickFrame = (Win32Interop.GetWindowLongPtr(hwnd, Win32Interop.GWL_STYLE)
                                 & Win32Interop.WS_THICKFRAME) != 0;

            // A maximized thick-frame window extends its frame (SM_CYSIZEFRAME +
            // SM_CXPADDEDBORDER at the window's DPI) beyond the work area; subtract it.
            int borderAdjust = 0;
            if (isMaximized && hasThickFrame)
            {
                var dpi = Win32Interop.GetDpiForWindow(hwnd);
                // A zero DPI means the call failed; 96 keeps the metric lookup at 100% scale.
                if (dpi == 0) dpi = 96;
                var frame = Win32Interop.GetSystemMetricsForDpi(SM_CYSIZEFRAME, dpi);
                var border = Win32Interop.GetSystemMetricsForDpi(SM_CXPADDEDBORDER, dpi);
                // At 96 DPI with typical metrics (frame 4, padded border 4) the adjustment is 8,
                // so rawOffset 31 becomes 23.
                borderAdjust = frame + border;
            }

            // Clamped so a window whose client starts at or above its frame never yields a
            // negative shift.
            var offset = Math.Max(0, rawOffset - borderAdjust);
            Debug.WriteLine($"[StyleStripper] TitleBar offset for HWND 0x{hwnd:X}: {offset}px " +
                $"(ClientY={point.Y}, WindowTop={windowRect.Top}, rawOffset={rawOffset}, " +
                $"zoomed={isMaximized}, thickFrame={hasThickFrame}, borderAdjust={borderAdjust})");
            return offset;
        }

        /// <summary>
        /// Strips title bar and border styles from the target window.
        /// </summary>
        /// <param name="hwnd">Target window handle.</param>
        /// <returns>Original GWL_STYLE and GWL_EXSTYLE values for later restoration.</returns>
        public static (long origStyle, long origExStyle) StripTitleBar(IntPtr hwnd)
        {
            // Both values are read before any change so the caller can pass them to RestoreStyles
            // unchanged.
            var origStyle = Win32Interop.GetWindowLongPtr(hwnd, Win32Interop.GWL_STYLE);
            var origExStyle = Win32Interop.GetWindowLongPtr(hwnd, Win32Interop.GWL_EXSTYLE);

            // Clearing the masks leaves all other style bits untouched.
            var newStyle = origStyle & ~StripStyleMask;
            var newExStyle = origExStyle & ~StripExStyleMask;

            Win32Interop.SetWindowLongPtr(hwnd, Win32Interop.GWL_STYLE, (IntPtr)newStyle);
            Win32Interop.SetWindowLongPtr(hwnd, Win32Interop.GWL_EXSTYLE, (IntPtr)newExStyle);

            // Recalculate window frame after style changes
            Win32Interop.SetWindowPos(hwnd, IntPtr.Zero, 0, 0, 0, 0,
                Win32Interop.SWP_FRAMECHANGED | Win32Interop.SWP_NOMOVE |
                Win32Interop.SWP_NOSIZE | Win32Interop.SWP_NOZORDER);

            Debug.WriteLine($"[StyleStripper] Stripped styles on HWND 0x{hwnd:X}. " +
                $"Original: 0x{origStyle:X}, New: 0x{newStyle:X}");
            Debug.WriteLine($"[StyleStripper] Stripped ex-styles on HWND 0x{hwnd:X}. " +
                $"Original: 0x{origExStyle:X}, New: 0x{newExStyle:X}");

            return (origStyle, origExStyle);
        }

        /// <summary>
        /// Restores original window styles.
        /// </summary>
        public static void RestoreStyles(IntPtr hwnd, long origStyle, long origExStyle)
        {
            // Writes the saved values back whole, so style changes made since stripping are
            // overwritten.
            Win32Interop.SetWindowLongPtr(hwnd, Win32Interop.GWL_STYLE, (IntPtr)origStyle);
            Win32Interop.SetWindowLongPtr(hwnd, Win32Interop.GWL_EXSTYLE, (IntPtr)origExStyle);
            Win32Interop.SetWindowPos(hwnd, IntPtr.Zero, 0, 0, 0, 0,
                Win32Interop.SWP_FRAMECHANGED | Win32Interop.SWP_NOMOVE |
                Win32Interop.SWP_NOSIZE | Win32Interop.SWP_NOZORDER);
            Debug.WriteLine($"[StyleStripper] Restored styles on HWND 0x{hwnd:X}. " +
                $"Style: 0x{origStyle:X}, ExStyle: 0x{origExStyle:X}");
        }
    }
}
