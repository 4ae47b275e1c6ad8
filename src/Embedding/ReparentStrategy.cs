/*
 * Embeds an app window by stripping its title bar and then making it a WS_CHILD of the container
 * through SetParent. The window is placed in the container's client area and shifted up by the
 * title bar offset, so that strip is clipped. A successful embed records the pairing with
 * ContainerManager, and Detach clears that record whether or not the window still exists.
 * EmbedAsync must run before SettleAsync, IsHealthy or Detach, since they use the container handle
 * and the original styles it stores. IsHealthy judges the embed by sampling on-screen pixels over
 * the container and fails when one color dominates.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using TorteFen.WindowManagement;

namespace TorteFen.Embedding;

public sealed class ReparentStrategy : IEmbedStrategy
{
    private IntPtr _containerHwnd;
    private long _originalStyle;
    private long _originalExStyle;

    public EmbedStrategyType Type => EmbedStrategyType.Reparent;

    public async Task<bool> EmbedAsync(IntPtr appHwnd, IntPtr containerHwnd, int titleBarOffset, System.Threading.CancellationToken ct)
    {
        _containerHwnd = containerHwnd;
        Debug.WriteLine($"[ReparentStrategy] === EmbedAsync START: app=0x{appHwnd:X}, container=0x{containerHwnd:X}, offset={titleBarOffset} ===");

        // Extend DWM frame into client area
        var margins = new Win32Interop.MARGINS { Left = 0, Right = 0, Top = 0, Bottom = 0 };
        int dwmResult = Win32Interop.DwmExtendFrameIntoClientArea(appHwnd, ref margins);
        Debug.WriteLine($"[ReparentStrategy] DwmExtend result: 0x{dwmResult:X}");

        // Strip title bar/borders
        (_originalStyle, _originalExStyle) = StyleStripper.StripTitleBar(appHwnd);
        Debug.WriteLine($"[ReparentStrategy] Style stripped. Before: 0x{_originalStyle:X}, After: 0x{(long)Win32Interop.GetWindowLongPtr(appHwnd, Win32Interop.GWL_STYLE):X}");

        // If maximized, restore first (SetParent doesn't play well with maximized windows)
        if (Win32Interop.IsZoomed(appHwnd))
        {
            Debug.WriteLine("[ReparentStrategy] Window is maximized — restoring before reparent");
            Win32Interop.ShowWindow(appHwnd, Win32Interop.SW_RESTORE);
        }

        // Add WS_CHILD before reparenting
        long newStyle = Win32Interop.GetWindowLongPtr(appHwnd, Win32Interop.GWL_STYLE);
        // WS_CHILD goes on before SetParent, so once reparented the window is clipped to the
        // container and positioned in its client coordinates.
        newStyle |= Win32Interop.WS_CHILD;
        nint styleResult = Win32Interop.SetWindowLongPtr(appHwnd, Win32Interop.GWL_STYLE, (nint)newStyle);
        if (styleResult == IntPtr.Zero)
        {
            Win32Interop.CheckLastError("SetWindowLongPtr(WS_CHILD)");
        }
        Debug.WriteLine($"[ReparentStrategy] Added WS_CHILD: 0x{newStyle:X}");

        // Reparent
        nint oldParent = Win32Interop.SetParent(appHwnd, containerHwnd);
        // The last error is read straight after SetParent, before the logging and later calls can
        // replace it.
        int lastErr = Marshal.GetLastWin32Error();
        Debug.WriteLine($"[ReparentStrategy] SetParent(0x{appHwnd:X} -> 0x{containerHwnd:X}): returned 0x{oldParent:X}, GetLastError={lastErr}");

        // A zero previous parent is treated as failure. The saved styles are put back (WS_CHILD
        // and the stripped frame undone), so the fallback finds the window as it was.
        if (oldParent == IntPtr.Zero)
        {
            Debug.WriteLine("[ReparentStrategy] SetParent FAILED — returning false for fallback");
            StyleStripper.RestoreStyles(appHwnd, _originalStyle, _originalExStyle);
            return false;
        }

        // Position inside container
        Win32Interop.GetClientRect(containerHwnd, out Win32Interop.RECT rect);
        int width = rect.Right - rect.Left;
        int height = rect.Bottom - rect.Top;

        // Coordinates are relative to the container's client area. Example: an 800x600 client with
        // an offset of 30 gives y=-30 and a height of 630, so the top 30 pixels sit above the
        // container and are clipped, while the bottom edge meets the container's.
        bool posResult = Win32Interop.SetWindowPos(appHwnd, IntPtr.Zero, 0, -titleBarOffset,
            width, height + titleBarOffset,
            Win32Interop.SWP_NOZORDER | Win32Interop.SWP_FRAMECHANGED | Win32Interop.SWP_SHOWWINDOW);
        Debug.WriteLine($"[ReparentStrategy] Positioned: y={-titleBarOffset}, h={height + titleBarOffset}, result={posResult}");

        // Store embed info for this container (for cleanup on new window arrival)
        ContainerManager.SetEmbedInfo(containerHwnd, appHwnd, titleBarOffset);

        // Let the app settle after SetParent before sending resize events
        await Task.Delay(100, ct);

        // Send WM_SIZE to nudge the app to repaint at its new size.
        Win32Interop.SendMessage(appHwnd, Win32Interop.WM_SIZE_MSG, IntPtr.Zero,
            Win32Interop.MAKELPARAM(width, height));
        // The WM_SIZE sent above carries the container's client size, not the taller window height
        // passed to SetWindowPos.
        Debug.WriteLine($"[ReparentStrategy] Sent WM_SIZE: {width}x{height}");

        // Focus the embedded window so it receives input.
        FocusRouter.SetFocusCrossThread(appHwnd, "ReparentStrategy.Embed");

        Debug.WriteLine("[ReparentStrategy] === EmbedAsync COMPLETE ===");
        return true;
    }

    public void Detach(IntPtr appHwnd)
    {
        Debug.WriteLine($"[ReparentStrategy] Detach: app=0x{appHwnd:X}");

        // For a destroyed window, only the container's embed record is cleared.
        if (!Win32Interop.IsWindow(appHwnd))
        {
            Debug.WriteLine("[ReparentStrategy] Detach: HWND no longer valid, skipping");
            ContainerManager.ClearEmbedInfo(_containerHwnd);
            return;
        }

        // The window is detached first, and then the styles saved before WS_CHILD was added are
        // written back.
        Win32Interop.SetParent(appHwnd, IntPtr.Zero);
        Debug.WriteLine("[ReparentStrategy] Detach: SetParent(NULL) done");

        // Restore original styles
        nint styleResult = Win32Interop.SetWindowLongPtr(appHwnd, Win32Interop.GWL_STYLE, (nint)_originalStyle);
        if (styleResult == IntPtr.Zero)
        {
            Win32Interop.CheckLastError("SetWindowLongPtr(restore style)");
        }
        nint exResult = Win32Interop.SetWindowLongPtr(appHwnd, Win32Interop.GWL_EXSTYLE, (nint)_originalExStyle);
        if (exResult == IntPtr.Zero)
        {
            Win32Interop.CheckLastError("SetWindowLongPtr(restore exstyle)");
        }
        Debug.WriteLine($"[ReparentStrategy] Detach: styles restored to 0x{_originalStyle:X} / 0x{_originalExStyle:X}");

        // Force frame redraw
        Win32Interop.SetWindowPos(appHwnd, IntPtr.Zero, 0, 0, 0, 0,
            Win32Interop.SWP_FRAMECHANGED | Win32Interop.SWP_NOMOVE |
            Win32Interop.SWP_NOSIZE | Win32Interop.SWP_NOZORDER);

        ContainerManager.ClearEmbedInfo(_containerHwnd);
    }

    /// <summary>
    /// Uses the same geometry as the embed: client-relative, shifted up by the offset and taller by
    /// it, while SWP_NOACTIVATE keeps focus where it is.
    /// </summary>
    public void Resize(IntPtr appHwnd, int width, int height, int titleBarOffset)
    {
        Win32Interop.SetWindowPos(appHwnd, IntPtr.Zero, 0, -titleBarOffset,
            width, height + titleBarOffset,
            Win32Interop.SWP_NOZORDER | Win32Interop.SWP_NOACTIVATE);
    }

    /// <summary>
    /// After a fresh embed: waits 200 ms for the window to settle, then resizes it to the
    /// container three times, 100 ms apart, so it ends at the container's current size before a
    /// health check. Cancellation detaches the window before rethrowing.
    /// </summary>
    public async Task SettleAsync(IntPtr appHwnd, int titleBarOffset, System.Threading.CancellationToken ct)
    {
        try
        {
            await Task.Delay(200, ct);
            for (int i = 0; i < 3; i++)
            {
                // The container's client size is read on every pass, so a container resized during
                // settling is followed.
                Win32Interop.GetClientRect(_containerHwnd, out Win32Interop.RECT rect);
                Resize(appHwnd, rect.Right - rect.Left, rect.Bottom - rect.Top, titleBarOffset);
                await Task.Delay(100, ct);
            }
        }
        catch (OperationCanceledException)
        {
            Detach(appHwnd);
            throw;
        }
    }

    public bool IsHealthy(IntPtr appHwnd)
    {
        // A missing or destroyed container counts as unhealthy.
        if (_containerHwnd == IntPtr.Zero || !Win32Interop.IsWindow(_containerHwnd))
            return false;

        // The screen rectangle is the copy source from the screen DC, so the check sees whatever
        // is actually drawn there, including any window that overlaps the container.
        Win32Interop.GetWindowRect(_containerHwnd, out Win32Interop.RECT rect);
        int width = rect.Right - rect.Left;
        int height = rect.Bottom - rect.Top;
        // An empty rectangle returns before any GDI object is created.
        if (width <= 0 || height <= 0) return false;

        IntPtr screenDc = Win32Interop.GetDC(IntPtr.Zero);
        IntPtr memDc = Win32Interop.CreateCompatibleDC(screenDc);
        IntPtr bitmap = Win32Interop.CreateCompatibleBitmap(screenDc, width, height);
        var oldBitmap = Win32Interop.SelectObject(memDc, bitmap);

        try
        {
            Win32Interop.BitBlt(memDc, 0, 0, width, height, screenDc, rect.Left, rect.Top, Win32Interop.SRCCOPY);

            var colorCounts = new System.Collections.Generic.Dictionary<uint, int>();
            // The fixed seed picks the same 100 sample points for a given size on every call, so
            // results are repeatable.
            var rng = new System.Random(42);
            for (int i = 0; i < 100; i++)
            {
                int x = rng.Next(width);
                int y = rng.Next(height);
                uint pixel = Win32Interop.GetPixel(memDc, x, y);
                colorCounts.TryGetValue(pixel, out int count);
                colorCounts[pixel] = count + 1;
            }

            int max = 0;
            foreach (var kvp in colorCounts)
                if (kvp.Value > max) max = kvp.Value;

            // With 100 samples, the largest color count is itself the percentage. Example: 95
            // samples of one color give 95% and the check fails, while 90 give exactly 90% and it
            // passes.
            double dominantPercent = (max / 100.0) * 100;
            bool healthy = dominantPercent <= 90;

            Debug.WriteLine($"[ReparentStrategy] Health check: dominant color covers {dominantPercent:F1}% of pixels. Healthy={healthy}");
            return healthy;
        }
        finally
        {
            // The original bitmap is selected back before the new one is deleted; then the memory
            // DC is deleted and the screen DC released.
            Win32Interop.SelectObject(memDc, oldBitmap);
            Win32Interop.DeleteObject(bitmap);
            Win32Interop.DeleteDC(memDc);
            Win32Interop.ReleaseDC(IntPtr.Zero, screenDc);
        }
    }
}
