/*
 * Embeds an app window without reparenting it: the window stays top-level, loses its title bar and
 * taskbar button, is owned by the host window, and is moved and sized to cover the container
 * window's screen rectangle. EmbedAsync saves the original styles and the container handle, which
 * Detach and the repositioning helper use later, so it must run first. Until it has run, Resize
 * and Show cannot place the window because the container handle is still zero. EmbedAsync runs
 * synchronously, ignores the title bar offset and the cancellation token, and returns true once
 * its steps have run.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using TorteFen.WindowManagement;

namespace TorteFen.Embedding;

public sealed class PositionSyncStrategy : IEmbedStrategy
{
    private readonly IntPtr _hostHwnd;
    private IntPtr _containerHwnd;
    /// <summary>
    /// Captured in EmbedAsync before any style change, and written back unchanged by Detach.
    /// </summary>
    private long _originalStyle;
    private long _originalExStyle;

    public EmbedStrategyType Type => EmbedStrategyType.PositionSync;

    public PositionSyncStrategy(IntPtr hostHwnd)
    {
        _hostHwnd = hostHwnd;
    }

    public async Task<bool> EmbedAsync(IntPtr appHwnd, IntPtr containerHwnd, int titleBarOffset, System.Threading.CancellationToken ct)
    {
        _containerHwnd = containerHwnd;
        Debug.WriteLine($"[PositionSyncStrategy] === EmbedAsync START: app=0x{appHwnd:X}, container=0x{containerHwnd:X}, host=0x{_hostHwnd:X} ===");

        var margins = new Win32Interop.MARGINS { Left = 0, Right = 0, Top = 0, Bottom = 0 };
        int dwmResult = Win32Interop.DwmExtendFrameIntoClientArea(appHwnd, ref margins);
        Debug.WriteLine($"[PositionSyncStrategy] DwmExtend result: 0x{dwmResult:X}");

        (_originalStyle, _originalExStyle) = StyleStripper.StripTitleBar(appHwnd);
        Debug.WriteLine($"[PositionSyncStrategy] Style stripped. Before: 0x{_originalStyle:X}");

        // The window is taken out of the maximized state before it is resized to the container.
        if (Win32Interop.IsZoomed(appHwnd))
        {
            Debug.WriteLine("[PositionSyncStrategy] Window is maximized — restoring before reposition");
            Win32Interop.ShowWindow(appHwnd, Win32Interop.SW_RESTORE);
        }

        // Pull the app window out of the taskbar by setting WS_EX_TOOLWINDOW.
        long newExStyle = Win32Interop.GetWindowLongPtr(appHwnd, Win32Interop.GWL_EXSTYLE);
        // WS_EX_APPWINDOW is cleared as well, because a window that has it keeps a taskbar button
        // even when WS_EX_TOOLWINDOW is set.
        newExStyle |= Win32Interop.WS_EX_TOOLWINDOW;
        newExStyle &= ~Win32Interop.WS_EX_APPWINDOW;
        nint exResult = Win32Interop.SetWindowLongPtr(appHwnd, Win32Interop.GWL_EXSTYLE, (nint)newExStyle);
        if (exResult == IntPtr.Zero)
        {
            // Zero can mean success with oldValue=0, or failure with GetLastError set
            Win32Interop.CheckLastError("SetWindowLongPtr(TOOLWINDOW)");
        }
        Debug.WriteLine($"[PositionSyncStrategy] ExStyle set: 0x{newExStyle:X} (TOOLWINDOW added, APPWINDOW removed)");

        // Set owner so the window stays with the host.
        Win32Interop.SetWindowLongPtr(appHwnd, Win32Interop.GWL_HWNDPARENT, _hostHwnd);
        Debug.WriteLine($"[PositionSyncStrategy] Owner set to host 0x{_hostHwnd:X}");

        // Runs after the style changes and the restore, so the container rectangle is the last
        // geometry applied before the frame refresh.
        RepositionOverContainer(appHwnd);

        // Force a frame refresh after all style changes and show the window.
        Win32Interop.SetWindowPos(appHwnd, IntPtr.Zero, 0, 0, 0, 0,
            Win32Interop.SWP_NOSIZE | Win32Interop.SWP_NOMOVE |
            Win32Interop.SWP_NOACTIVATE | Win32Interop.SWP_FRAMECHANGED | Win32Interop.SWP_SHOWWINDOW);
        Debug.WriteLine("[PositionSyncStrategy] === EmbedAsync COMPLETE ===");

        await Task.CompletedTask;
        return true;
    }

    public void Detach(IntPtr appHwnd)
    {
        Debug.WriteLine($"[PositionSyncStrategy] Detach: app=0x{appHwnd:X}");

        // A destroyed window is left alone, so the saved styles and owner are never applied to a
        // handle that no longer names a window.
        if (!Win32Interop.IsWindow(appHwnd))
        {
            Debug.WriteLine("[PositionSyncStrategy] Detach: HWND no longer valid, skipping");
            return;
        }

        // SetWindowLongPtr returns old value; zero can mean success with oldValue=0.
        // Only check last error when result is zero.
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
        Debug.WriteLine($"[PositionSyncStrategy] Detach: styles restored to 0x{_originalStyle:X} / 0x{_originalExStyle:X}");

        // Clear owner cleanly
        Win32Interop.SetWindowLongPtr(appHwnd, Win32Interop.GWL_HWNDPARENT, IntPtr.Zero);
        Debug.WriteLine("[PositionSyncStrategy] Detach: owner cleared");

        // SWP_FRAMECHANGED makes the restored caption and borders take effect, while position,
        // size and z-order stay as the embed left them.
        Win32Interop.SetWindowPos(appHwnd, IntPtr.Zero, 0, 0, 0, 0,
            Win32Interop.SWP_FRAMECHANGED | Win32Interop.SWP_NOMOVE |
            Win32Interop.SWP_NOSIZE | Win32Interop.SWP_NOZORDER);
    }

    /// <summary>
    /// The width, height and offset arguments are not used; the container's current screen
    /// rectangle is read again instead.
    /// </summary>
    public void Resize(IntPtr appHwnd, int width, int height, int titleBarOffset)
    {
        RepositionOverContainer(appHwnd);
    }

    public bool IsHealthy(IntPtr appHwnd)
    {
        // Position-sync keeps the app window visible over the container — always healthy.
        return true;
    }

    /// <summary>
    /// SW_SHOWNOACTIVATE shows the window without taking focus, and the reposition catches any move
    /// of the container while the window was hidden.
    /// </summary>
    public void Show(IntPtr appHwnd)
    {
        Win32Interop.ShowWindow(appHwnd, Win32Interop.SW_SHOWNOACTIVATE);
        RepositionOverContainer(appHwnd);
        Debug.WriteLine($"[PositionSyncStrategy] Show: 0x{appHwnd:X}");
    }

    public void Hide(IntPtr appHwnd)
    {
        Win32Interop.ShowWindow(appHwnd, Win32Interop.SW_HIDE);
        Debug.WriteLine($"[PositionSyncStrategy] Hide: 0x{appHwnd:X}");
    }

    private void RepositionOverContainer(IntPtr appHwnd)
    {
        // Before EmbedAsync has stored a container, this does nothing.
        if (_containerHwnd == IntPtr.Zero) return;

        // GetWindowRect gives screen coordinates, which is what a top-level owned window is placed
        // in. Example: a container at (100,200)-(900,700) puts the app at x=100, y=200 with a size
        // of 800x500.
        Win32Interop.GetWindowRect(_containerHwnd, out Win32Interop.RECT containerRect);
        int width = containerRect.Right - containerRect.Left;
        int height = containerRect.Bottom - containerRect.Top;

        Win32Interop.SetWindowPos(appHwnd, IntPtr.Zero,
            containerRect.Left, containerRect.Top, width, height,
            Win32Interop.SWP_NOZORDER | Win32Interop.SWP_NOACTIVATE);

        Debug.WriteLine($"[PositionSyncStrategy] Repositioned: ({containerRect.Left},{containerRect.Top}) {width}x{height}");
    }
}
