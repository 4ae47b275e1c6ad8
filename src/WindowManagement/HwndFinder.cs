using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace TorteFen.WindowManagement
{
    public static class HwndFinder
    {
        // After this much of the timeout has elapsed without a strict match,
        // the search falls back to a relaxed match — accept the largest visible
        // unowned top-level window with a reasonable size, even without a title.
        private static readonly TimeSpan RelaxedFallbackAfter = TimeSpan.FromSeconds(5);

        // Minimum bounds for the relaxed (fallback) phase.
        private const int RelaxedMinWidth = 800;
        private const int RelaxedMinHeight = 500;

        // Window classes that indicate a system/chrome window — never accept
        // these even in the relaxed phase.
        private static readonly HashSet<string> SystemClasses = new(StringComparer.Ordinal)
        {
            "IME",
            "MSCTFIME UI",
            "Default IME",
            "Tooltips_Class32",
            "SysShadow",
            "WorkerW",
        };

        /// <summary>
        /// Finds a visible top-level window owned by one of the given PIDs.
        /// Polls every 100ms until timeout. Fallback: if no strict match by
        /// <see cref="RelaxedFallbackAfter"/>, accepts the largest visible
        /// top-level window with non-system class.
        /// </summary>
        public static async Task<IntPtr> FindMainWindowAsync(List<int> pids, TimeSpan timeout, CancellationToken ct = default)
        {
            var sw = Stopwatch.StartNew();
            var pidSet = new HashSet<int>(pids);

            Debug.WriteLine($"[HwndFinder] Searching for HWND among PIDs: [{string.Join(", ", pids)}], " +
                $"timeout={timeout.TotalSeconds}s, relaxedAfter={RelaxedFallbackAfter.TotalSeconds}s");

            // Each pass re-enumerates from scratch, so windows created between polls are picked
            // up; the last poll may start just before the timeout.
            while (sw.Elapsed < timeout)
            {
                ct.ThrowIfCancellationRequested();

                // The phase is fixed for a whole pass: e.g. with a 10 s timeout, passes before 5 s
                // accept only strict matches.
                var relaxedPhase = sw.Elapsed >= RelaxedFallbackAfter;
                IntPtr strictMatch = IntPtr.Zero;
                IntPtr bestRelaxed = IntPtr.Zero;
                int bestRelaxedArea = 0;

                Win32Interop.EnumWindows((hwnd, _) =>
                {
                    Win32Interop.GetWindowThreadProcessId(hwnd, out var wpid);
                    if (!pidSet.Contains((int)wpid))
                        return true; // Not ours, continue enumeration

                    var visible = Win32Interop.IsWindowVisible(hwnd);
                    var titleLen = Win32Interop.GetWindowTextLength(hwnd);

                    var title = string.Empty;
                    if (titleLen > 0)
                    {
                        var sb = new StringBuilder(titleLen + 1);
                        Win32Interop.GetWindowText(hwnd, sb, sb.Capacity);
                        title = sb.ToString();
                    }

                    var classNameSb = new StringBuilder(256);
                    Win32Interop.GetClassName(hwnd, classNameSb, classNameSb.Capacity);
                    var className = classNameSb.ToString();

                    Win32Interop.GetWindowRect(hwnd, out var rect);
                    var width = rect.Right - rect.Left;
                    var height = rect.Bottom - rect.Top;

                    // Strict filter: title + size + not-system-class
                    var hasTitle = titleLen > 0;
                    // The strict size bound (over 400x300) is looser than the relaxed minimum
                    // (800x500); the strict test also does not check owner or parent.
                    var hasSize = width > 400 && height > 300;
                    var isSystemClass = SystemClasses.Contains(className);
                    var hasOwner = Win32Interop.GetWindow(hwnd, Win32Interop.GW_OWNER) != IntPtr.Zero;
                    var hasParent = Win32Interop.GetParent(hwnd) != IntPtr.Zero;

                    // Accept the classic main window shape.
                    if (visible && hasTitle && hasSize && !isSystemClass)
                    {
                        Debug.WriteLine($"[HwndFinder] ACCEPT (strict): HWND=0x{hwnd:X}, PID={wpid}, " +
                            $"class=\"{className}\", title=\"{title}\", size={width}x{height}");
                        strictMatch = hwnd;
                        // Returning false stops EnumWindows at the first strict match in z-order,
                        // not the largest one.
                        return false; // Stop enumeration — perfect match
                    }

                    // Relaxed match: used only during the fallback phase. Accept
                    // any visible top-level with a reasonable size, non-system class,
                    // no owner (top-level only), no parent (not a child control).
                    var relaxedEligible = visible
                        && width >= RelaxedMinWidth
                        && height >= RelaxedMinHeight
                        && !isSystemClass
                        && !hasOwner
                        && !hasParent;

                    if (relaxedPhase && relaxedEligible)
                    {
                        var area = width * height;
                        // Strict > keeps the first window found among equal areas.
                        if (area > bestRelaxedArea)
                        {
                            bestRelaxedArea = area;
                            bestRelaxed = hwnd;
                        }
                    }

                    Debug.WriteLine($"[HwndFinder] REJECT: HWND=0x{hwnd:X}, PID={wpid}, " +
                        $"class=\"{className}\", title=\"{title}\", size={width}x{height}, " +
                        $"visible={visible}, titleOk={hasTitle}, sizeOk={hasSize}, " +
                        $"systemClass={isSystemClass}, owned={hasOwner}, " +
                        $"childOrOwned={hasParent}, relaxedEligible={relaxedEligible}");

                    return true; // Continue enumeration
                }, IntPtr.Zero);

                if (strictMatch != IntPtr.Zero)
                {
                    Debug.WriteLine($"[HwndFinder] Found HWND 0x{strictMatch:X} in {sw.ElapsedMilliseconds}ms");
                    return strictMatch;
                }

                // A relaxed candidate is returned only when no strict match was seen in the same
                // pass.
                if (relaxedPhase && bestRelaxed != IntPtr.Zero)
                {
                    Debug.WriteLine($"[HwndFinder] ACCEPT (relaxed, no strict match in {sw.ElapsedMilliseconds}ms): " +
                        $"HWND=0x{bestRelaxed:X}, area={bestRelaxedArea}");
                    return bestRelaxed;
                }

                // The delay honours cancellation, so a cancel during the wait throws
                // TaskCanceledException.
                await Task.Delay(100, ct);
            }

            throw new TimeoutException($"[HwndFinder] No matching HWND found for PIDs [{string.Join(", ", pids)}] " +
                $"within {timeout.TotalSeconds}s");
        }
    }
}
