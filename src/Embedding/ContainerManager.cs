using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;
using TorteFen.WindowManagement;
using static TorteFen.WindowManagement.Win32Interop;

namespace TorteFen.Embedding;

/// <summary>
/// Manages Win32 container HWNDs that hold embedded app windows.
/// Each app gets its own container — a WS_CHILD window parented to the host.
/// When the app has its own title bar, the container shifts upward by
/// titleBarOffset so the title bar is clipped outside the container's
/// top edge, and only the client area is visible.
/// </summary>
public sealed class ContainerManager : IDisposable
{
    private const string ContainerClassName = "TorteFenContainer";
    /// <summary>
    /// Registration runs once per process; the flag is not locked, so the first construction should
    /// happen on one thread.
    /// </summary>
    private static bool _classRegistered;
    /// <summary>
    /// Kept in a static field so the delegate passed to native code is not garbage-collected while
    /// the class is registered.
    /// </summary>
    private static WndProc? _wndProcDelegate;

    // Title bar offset per container; the child HWND lives in the container's window extra bytes.
    private static readonly ConcurrentDictionary<nint, int> _titleBarOffsets = new();

    private readonly nint _parentHwnd;
    private readonly List<nint> _containers = new();

    public ContainerManager(nint parentHwnd)
    {
        _parentHwnd = parentHwnd;
        EnsureClassRegistered();
        Debug.WriteLine($"[ContainerManager] Initialized with parent HWND 0x{parentHwnd:X}");
    }

    private static void EnsureClassRegistered()
    {
        if (_classRegistered) return;

        _wndProcDelegate = ContainerWndProc;
        var wndClass = new WNDCLASS
        {
            style = CS_HREDRAW | CS_VREDRAW,
            lpfnWndProc = _wndProcDelegate,
            cbWndExtra = nint.Size,
            hInstance = System.Runtime.InteropServices.Marshal.GetHINSTANCE(typeof(ContainerManager).Module),
            lpszClassName = ContainerClassName,
        };
        if (RegisterClass(ref wndClass) == 0)
        {
            // A second RegisterClass of the same name fails, so the static flag must stay
            // accurate.
            CheckLastError("RegisterClass");
            throw new InvalidOperationException("Failed to register container window class");
        }
        _classRegistered = true;
        Debug.WriteLine("[ContainerManager] Window class registered");
    }

    public nint CreateContainer(Rect bounds)
    {
        Debug.Assert(Dispatcher.CurrentDispatcher.CheckAccess(), "CreateContainer must be called on the UI thread");

        var hwnd = CreateWindowEx(
            0,
            ContainerClassName,
            "",
            WS_CHILD | WS_CLIPCHILDREN | WS_CLIPSIBLINGS | WS_VISIBLE,
            (int)bounds.X, (int)bounds.Y, (int)bounds.Width, (int)bounds.Height,
            _parentHwnd,
            nint.Zero,
            System.Runtime.InteropServices.Marshal.GetHINSTANCE(typeof(ContainerManager).Module),
            nint.Zero);

        if (hwnd == nint.Zero)
        {
            CheckLastError("CreateWindowEx");
            throw new InvalidOperationException("Failed to create container window");
        }

        // Tracked only so Dispose can destroy containers this instance created.
        _containers.Add(hwnd);
        Debug.WriteLine($"[ContainerManager] Created container HWND 0x{hwnd:X} at ({bounds.X},{bounds.Y}) {bounds.Width}x{bounds.Height}");
        return hwnd;
    }

    public void DestroyContainer(nint containerHwnd)
    {
        Debug.Assert(Dispatcher.CurrentDispatcher.CheckAccess(), "DestroyContainer must be called on the UI thread");

        // If the HWND is already dead, skip the Win32 teardown and just forget it. DestroyContainer
        // runs async on UI Dispatcher teardown, after the app window may have already gone away
        // (process exit, external destroy, slot reuse) — then DestroyWindow fails and logs a benign
        // 0x800706BA ("The RPC server is unavailable") noise per occurrence.
        if (!IsWindow(containerHwnd))
        {
            Debug.WriteLine($"[ContainerManager] DestroyContainer: HWND 0x{containerHwnd:X} is not a valid window");
            // The handle is still dropped from the list so Dispose does not try it again.
            _containers.Remove(containerHwnd);
            return;
        }

        if (!DestroyWindow(containerHwnd))
        {
            CheckLastError("DestroyWindow");
        }
        _containers.Remove(containerHwnd);
        Debug.WriteLine($"[ContainerManager] Destroyed container HWND 0x{containerHwnd:X}");
    }

    public void ResizeContainer(nint containerHwnd, Rect bounds)
    {
        Debug.Assert(Dispatcher.CurrentDispatcher.CheckAccess(), "ResizeContainer must be called on the UI thread");

        if (!SetWindowPos(containerHwnd, nint.Zero,
            (int)bounds.X, (int)bounds.Y, (int)bounds.Width, (int)bounds.Height,
            SWP_NOZORDER | SWP_NOACTIVATE))
        {
            CheckLastError("SetWindowPos");
        }
    }

    public Rect GetContainerBounds(nint containerHwnd)
    {
        // Client coordinates always start at (0,0), so the result is the container's size, not its
        // position.
        if (!GetClientRect(containerHwnd, out var rect))
        {
            CheckLastError("GetClientRect");
            return Rect.Empty;
        }
        return new Rect(rect.Left, rect.Top, rect.Right - rect.Left, rect.Bottom - rect.Top);
    }

    // --- Embed Info Management ---

    /// <summary>Store embed info on a container so its WndProc can handle resize.</summary>
    public static void SetEmbedInfo(nint containerHwnd, nint childHwnd, int titleBarOffset)
    {
        // Slot 0 is the one reserved by cbWndExtra; the WndProc reads the child from it.
        SetWindowLongPtr(containerHwnd, 0, childHwnd);
        _titleBarOffsets[containerHwnd] = titleBarOffset;
        Debug.WriteLine($"[ContainerManager] SetEmbedInfo: container=0x{containerHwnd:X}, child=0x{childHwnd:X}, offset={titleBarOffset}");
    }

    /// <summary>Clear embed info (on detach).</summary>
    public static void ClearEmbedInfo(nint containerHwnd)
    {
        SetWindowLongPtr(containerHwnd, 0, nint.Zero);
        _titleBarOffsets.TryRemove(containerHwnd, out _);
        Debug.WriteLine($"[ContainerManager] ClearEmbedInfo: container=0x{containerHwnd:X}");
    }

    // --- Container WndProc ---

    private static nint ContainerWndProc(nint hWnd, uint msg, nint wParam, nint lParam)
    {
        if (msg == WM_SIZE)
        {
            // WM_SIZE packs the new client width in the low word and height in the high word of
            // lParam.
            int width = LoWord(lParam);
            int height = HiWord(lParam);

            var childHwnd = GetWindowLongPtr(hWnd, 0);
            if (childHwnd != nint.Zero && IsWindow(childHwnd))
            {
                // Containers without stored info use offset 0, so the child fills the container
                // exactly.
                int offset = _titleBarOffsets.GetValueOrDefault(hWnd, 0);
                // The child is moved up by the offset and made that much taller. With offset 30
                // and a 800x600 container, the child sits at (0,-30) sized 800x630, so its title
                // bar is clipped above the top edge.
                SetWindowPos(
                    childHwnd, nint.Zero,
                    0, -offset, width, height + offset,
                    SWP_NOZORDER | SWP_NOACTIVATE);
                Debug.WriteLine($"[Container] WM_SIZE: {width}x{height} on 0x{hWnd:X}, child=0x{childHwnd:X}, offset={offset}");
            }
        }

        // Hand focus to the embedded child cross-thread so WM_SETFOCUS is processed on its real
        // owner thread, then let the click activate the host.
        if (msg == WM_MOUSEACTIVATE)
        {
            var embeddedChild = GetWindowLongPtr(hWnd, 0);
            if (embeddedChild != nint.Zero && IsWindow(embeddedChild))
            {
                FocusRouter.SetFocusCrossThread(embeddedChild, "Container.WM_MOUSEACTIVATE");
            }

            // Returned without calling DefWindowProc, so the default activation handling is
            // skipped.
            return (nint)1; // MA_ACTIVATE
        }

        return DefWindowProc(hWnd, msg, wParam, lParam);
    }

    public void Dispose()
    {
        // Iterates backward because DestroyContainer removes each entry from the same list.
        for (int i = _containers.Count - 1; i >= 0; i--)
        {
            DestroyContainer(_containers[i]);
        }
        _containers.Clear();
        Debug.WriteLine("[ContainerManager] Disposed");
    }
}
