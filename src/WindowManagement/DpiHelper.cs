using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace TorteFen.WindowManagement
{
    /// <summary>
    /// Per-monitor DPI awareness helpers for multi-monitor support.
    /// Uses Windows 10+ PerMonitorV2 (DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2)
    /// which gives correct DPI per monitor — text stays crisp when the embedded
    /// window moves between monitors with different scaling.
    /// </summary>
    public static class DpiHelper
    {
        private const uint DefaultDpi = 96;
        private const uint MONITORINFOF_PRIMARY = 0x00000001;

        private static bool _initialized = false;

        /// <summary>
        /// True iff the process runs in DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2,
        /// whether set via the API call or already declared by the manifest.
        /// </summary>
        public static bool IsPerMonitorV2 { get; private set; }

        /// <summary>
        /// Registers the process as DPI-aware (PerMonitorV2) and logs the result.
        /// Must be called early (e.g., in the App constructor) before any window creation.
        /// Also logs all detected monitors and their DPIs at startup.
        /// </summary>
        public static void Init()
        {
            // Guard makes Init idempotent; the process awareness can be set only once anyway.
            if (_initialized)
                return;

            _initialized = true;

            var ok = Win32Interop.SetProcessDpiAwarenessContext(
                Win32Interop.DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2);

            // When the manifest already declares PerMonitorV2, the call fails
            // but the process is in the desired state. Probe the actual awareness.
            var current = Win32Interop.GetThreadDpiAwarenessContext();
            // Reads the thread context rather than trusting the call result, because the call
            // fails when the manifest already set PerMonitorV2.
            IsPerMonitorV2 = Win32Interop.AreDpiAwarenessContextsEqual(
                current, Win32Interop.DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2);

            if (IsPerMonitorV2)
            {
                Debug.WriteLine(ok
                    ? "[DPI] Process awareness: PerMonitorV2 (set via API)"
                    : "[DPI] Process awareness: PerMonitorV2 (app.manifest — API call redundant, as designed)");
            }
            else
            {
                // The process is neither API-set nor manifest-set to PerMonitorV2.
                if (!ok)
                    Win32Interop.CheckLastError("SetProcessDpiAwarenessContext");
                Debug.WriteLine(
                    "[DPI] WARNING: process is NOT PerMonitorV2 (mode=" + DescribeAwareness(current) + "). " +
                    "Mixed-DPI multi-monitor coordinates will be virtualized; drag/maximize across monitors " +
                    "WILL misbehave. Check that app.manifest declares dpiAwareness=PerMonitorV2.");
            }

            LogAllMonitors();
        }

        /// <summary>
        /// Human-readable DPI awareness mode for diagnostics. Compares the
        /// thread awareness context against the other canonical values.
        /// </summary>
        private static string DescribeAwareness(IntPtr ctx)
        {
            if (Win32Interop.AreDpiAwarenessContextsEqual(ctx, Win32Interop.DPI_AWARENESS_CONTEXT_UNAWARE))
                return "Unaware";
            if (Win32Interop.AreDpiAwarenessContextsEqual(ctx, Win32Interop.DPI_AWARENESS_CONTEXT_SYSTEM_AWARE))
                return "SystemAware";
            if (Win32Interop.AreDpiAwarenessContextsEqual(ctx, Win32Interop.DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE))
                return "PerMonitorV1";
            return $"unknown(0x{ctx.ToInt64():X})";
        }

        /// <summary>
        /// Enumerates all connected monitors and logs their DPI + geometry.
        /// Useful for debugging multi-monitor coordinate issues.
        /// </summary>
        public static void LogAllMonitors()
        {
            try
            {
                var monitors = new List<IntPtr>();
                Win32Interop.EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero,
                    (IntPtr hMonitor, IntPtr hdc, ref Win32Interop.RECT rect, IntPtr data) =>
                    {
                        // The callback only collects handles; info and DPI are queried afterwards,
                        // outside enumeration.
                        monitors.Add(hMonitor);
                        return true;
                    }, IntPtr.Zero);

                var systemDpi = Win32Interop.GetDpiForSystem();
                // Integer division truncates the percentage: 120 DPI gives 120*100/96 = 125%, 144
                // gives 150%.
                Debug.WriteLine($"[DPI] System DPI: {systemDpi} (scale={systemDpi * 100 / DefaultDpi}%). Monitor count: {monitors.Count}");

                for (int i = 0; i < monitors.Count; i++)
                {
                    var info = new Win32Interop.MONITORINFO { cbSize = Marshal.SizeOf<Win32Interop.MONITORINFO>() };
                    if (Win32Interop.GetMonitorInfo(monitors[i], ref info))
                    {
                        // Get per-monitor DPI
                        Win32Interop.GetDpiForMonitor(monitors[i], 0 /* MDT_EFFECTIVE_DPI */, out var dpiX, out var dpiY);
                        var isPrimary = (info.dwFlags & MONITORINFOF_PRIMARY) != 0;

                        Debug.WriteLine(
                            $"[DPI] Monitor {i + 1}: dpi={dpiX}x{dpiY} (scale={dpiX * 100 / DefaultDpi}%) " +
                            $"rect=({info.rcMonitor.Left},{info.rcMonitor.Top},{info.rcMonitor.Right},{info.rcMonitor.Bottom}) " +
                            $"work=({info.rcWork.Left},{info.rcWork.Top},{info.rcWork.Right},{info.rcWork.Bottom})" +
                            (isPrimary ? " PRIMARY" : ""));
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[DPI] LogAllMonitors failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns the DPI for the specified window's monitor.
        /// </summary>
        /// <param name="hwnd">Window handle to query.</param>
        /// <returns>DPI value (e.g., 96 at 100%, 144 at 150%).</returns>
        public static uint GetDpi(IntPtr hwnd)
        {
            if (hwnd == IntPtr.Zero)
            {
                Debug.WriteLine("[DPI] GetDpi called with IntPtr.Zero, returning default 96");
                return DefaultDpi;
            }

            var dpi = Win32Interop.GetDpiForWindow(hwnd);
            // GetDpiForWindow returns 0 for a handle that is no longer a valid window; 96 is used
            // so callers never divide by zero.
            if (dpi == 0)
            {
                Debug.WriteLine($"[DPI] GetDpiForWindow returned 0 for HWND 0x{hwnd:X}, returning default 96");
                return DefaultDpi;
            }

            return dpi;
        }

        /// <summary>
        /// Returns true if both windows report the same DPI.
        /// </summary>
        public static bool AreDpiCompatible(IntPtr hwnd1, IntPtr hwnd2)
        {
            var dpi1 = GetDpi(hwnd1);
            var dpi2 = GetDpi(hwnd2);
            var compatible = dpi1 == dpi2;

            Debug.WriteLine($"[DPI] AreDpiCompatible: HWND1=0x{hwnd1:X} ({dpi1}), HWND2=0x{hwnd2:X} ({dpi2}) -> {compatible}");
            return compatible;
        }
    }
}
