/*
 * Shows a still image over an embedded window and removes it, either immediately or with a fade.
 * Each instance owns one hidden owned popup and a lazily created memory DC. ShowBitmap selects a
 * caller-owned bitmap into that DC, shows the popup at full opacity and forces a synchronous
 * WM_PAINT that blits it. FadeOutAsync lowers the layered alpha on UI-thread timer ticks and ends
 * in HideImmediate, which deselects the bitmap. A static map from overlay HWND to instance lets
 * the class-wide window procedure reach per-instance state.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Threading;
using TorteFen.WindowManagement;
using static TorteFen.WindowManagement.Win32Interop;

namespace TorteFen.Embedding;

/// <summary>
/// A layered, click-through popup window of class "TorteFenOverlay" that paints a captured
/// bitmap over an embedded window's region and fades it out by lowering its opacity.
/// </summary>
public sealed class OverlayManager : IDisposable
{
    private const string OverlayClassName = "TorteFenOverlay";
    private static bool _classRegistered;
    /// <summary>
    /// Held in a static field so the delegate handed to native code through RegisterClass stays
    /// reachable for the life of the process.
    /// </summary>
    private static WndProc? _wndProcDelegate;
    /// <summary>
    /// Filled only after CreateWindowEx returns, so messages sent during window creation reach
    /// DefWindowProc through OverlayWndProc.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<nint, OverlayManager> _instances = new();

    private readonly nint _ownerHwnd;
    private nint _overlayHwnd;
    private nint _memDc;
    /// <summary>
    /// The bitmap the memory DC held before the first ShowBitmap; it is selected back to release
    /// caller bitmaps, and again before DeleteDC.
    /// </summary>
    private nint _initialSelectedObj;
    private GdiBitmap? _current;

    // Cancellable animation state.
    private DispatcherTimer? _fadeTimer;
    private TaskCompletionSource<bool>? _fadeTcs;
    private DateTime _fadeStart;
    private int _fadeDurationMs;
    private bool _disposed;

    public OverlayManager(nint ownerHwnd)
    {
        _ownerHwnd = ownerHwnd;
        EnsureClassRegistered();
        CreateOverlayWindow();
        Debug.WriteLine($"[OverlayManager] Initialized. Owner=0x{_ownerHwnd:X}, overlay=0x{_overlayHwnd:X}");
    }

    private static void EnsureClassRegistered()
    {
        if (_classRegistered) return;

        _wndProcDelegate = OverlayWndProc;
        var wndClass = new WNDCLASS
        {
            style = CS_HREDRAW | CS_VREDRAW,
            lpfnWndProc = _wndProcDelegate,
            hInstance = Marshal.GetHINSTANCE(typeof(OverlayManager).Module),
            lpszClassName = OverlayClassName,
        };
        if (RegisterClass(ref wndClass) == 0)
        {
            CheckLastError("RegisterClass(Overlay)");
            throw new InvalidOperationException("Failed to register overlay window class");
        }
        _classRegistered = true;
        Debug.WriteLine("[OverlayManager] Window class registered");
    }

    private void CreateOverlayWindow()
    {
        // Layered plus transparent makes the popup ignore mouse input, tool-window keeps it off
        // the taskbar, and no-activate leaves focus where it is. The owner keeps the popup above
        // the host window and destroys it along with the host.
        const uint exStyle = WS_EX_LAYERED | WS_EX_TRANSPARENT | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE;
        _overlayHwnd = CreateWindowEx(
            exStyle,
            OverlayClassName,
            "",
            WS_POPUP, // hidden until ShowBitmap presents it
            0, 0, 0, 0,
            _ownerHwnd,
            nint.Zero,
            Marshal.GetHINSTANCE(typeof(OverlayManager).Module),
            nint.Zero);
        if (_overlayHwnd == nint.Zero)
        {
            CheckLastError("CreateWindowEx(Overlay)");
            throw new InvalidOperationException("Failed to create overlay window");
        }
        _instances[_overlayHwnd] = this;
        // Full-opacity base.
        SetLayeredWindowAttributes(_overlayHwnd, 0, 255, LWA_ALPHA);
    }

    /// <summary>Paints <paramref name="bmp"/> over the screen region and makes it fully opaque.</summary>
    public void ShowBitmap(GdiBitmap bmp, int screenX, int screenY, int width, int height)
    {
        if (_disposed) return;
        CancelFadeIfRunning();
        EnsureMemDc();

        // The caller keeps ownership of bmp; the overlay only selects it and never deletes it.
        var old = SelectObject(_memDc, bmp.Handle);
        // Only the first non-zero return is kept, because later returns are earlier caller
        // bitmaps, not the DC's own.
        if (_initialSelectedObj == nint.Zero && old != nint.Zero)
        {
            _initialSelectedObj = old;
        }
        _current = bmp;

        SetLayeredWindowAttributes(_overlayHwnd, 0, 255, LWA_ALPHA);
        SetWindowPos(_overlayHwnd, HWND_TOP, screenX, screenY, width, height,
            SWP_NOACTIVATE | SWP_SHOWWINDOW);
        InvalidateRect(_overlayHwnd, nint.Zero, false);
        // UpdateWindow sends WM_PAINT straight away, so the image is on screen before this call
        // returns.
        UpdateWindow(_overlayHwnd);
        Debug.WriteLine($"[OverlayManager] ShowBitmap: {width}x{height} at ({screenX},{screenY}), bmp=0x{bmp.Handle:X}");
    }

    /// <summary>DispatcherTimer-driven linear fade from 255 to 0, then hides the window.</summary>
    public Task FadeOutAsync(int durationMs = 150)
    {
        if (_disposed || _overlayHwnd == nint.Zero || _current == null)
        {
            return Task.CompletedTask;
        }

        CancelFadeIfRunning();
        // Continuations run asynchronously, so code awaiting the fade does not run inside the
        // timer tick or inside CancelFadeIfRunning.
        _fadeTcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        _fadeStart = DateTime.UtcNow;
        // At least 1 ms keeps the division in OnFadeTick finite.
        _fadeDurationMs = Math.Max(1, durationMs);

        _fadeTimer = new DispatcherTimer(DispatcherPriority.Render)
        {
            Interval = TimeSpan.FromMilliseconds(16),
        };
        _fadeTimer.Tick += OnFadeTick;
        _fadeTimer.Start();
        Debug.WriteLine($"[OverlayManager] FadeOut start: durationMs={_fadeDurationMs}");

        // The result is true when the fade finished, and false when it was cancelled by another
        // show or fade, or by Dispose.
        return _fadeTcs.Task;
    }

    private void OnFadeTick(object? sender, EventArgs e)
    {
        if (_disposed)
        {
            StopFadeTimer();
            _fadeTcs?.TrySetResult(false);
            return;
        }

        // Alpha follows wall-clock time, so late ticks jump ahead instead of stretching the fade.
        double elapsed = (DateTime.UtcNow - _fadeStart).TotalMilliseconds;
        if (elapsed >= _fadeDurationMs)
        {
            // Final: fully transparent, then hidden.
            SetLayeredWindowAttributes(_overlayHwnd, 0, 0, LWA_ALPHA);
            // HideImmediate clears _current, so a following FadeOutAsync without a new ShowBitmap
            // returns at once.
            HideImmediate();
            StopFadeTimer();
            Debug.WriteLine($"[OverlayManager] FadeOut done after {elapsed:F0}ms");
            _fadeTcs?.TrySetResult(true);
            return;
        }

        double t = elapsed / _fadeDurationMs;
        // Linear ramp: with 150 ms and 75 ms elapsed, t is 0.5 and 127.5 truncates to alpha 127.
        byte alpha = (byte)Math.Clamp(255 * (1.0 - t), 0, 255);
        SetLayeredWindowAttributes(_overlayHwnd, 0, alpha, LWA_ALPHA);
    }

    /// <summary>Immediate (non-animated) hide.</summary>
    public void HideImmediate()
    {
        if (_disposed || _overlayHwnd == nint.Zero) return;
        ShowWindow(_overlayHwnd, SW_HIDE);
        _current = null;
        // The bitmap leaves the memory DC too: TransitionEngine disposes cached snapshots, and
        // DeleteObject fails on a bitmap still selected into a DC.
        if (_initialSelectedObj != nint.Zero) SelectObject(_memDc, _initialSelectedObj);
    }

    // --- Window proc (WM_PAINT only; everything else falls through) ---

    private nint InstanceWndProc(nint hwnd, uint msg, nint wParam, nint lParam)
    {
        if (msg == WM_PAINT)
        {
            BeginPaint(hwnd, out var ps);
            try
            {
                if (_current != null && _memDc != nint.Zero)
                {
                    // Copies the bitmap at its own size from the top-left corner, regardless of
                    // the window size set in ShowBitmap.
                    BitBlt(ps.hdc, 0, 0, _current.Width, _current.Height,
                        _memDc, 0, 0, SRCCOPY);
                }
            }
            finally
            {
                EndPaint(hwnd, ref ps);
            }
            return nint.Zero;
        }
        return DefWindowProc(hwnd, msg, wParam, lParam);
    }

    private static nint OverlayWndProc(nint hwnd, uint msg, nint wParam, nint lParam)
    {
        if (_instances.TryGetValue(hwnd, out var inst))
        {
            return inst.InstanceWndProc(hwnd, msg, wParam, lParam);
        }
        return DefWindowProc(hwnd, msg, wParam, lParam);
    }

    // --- GDI helpers ---

    private void EnsureMemDc()
    {
        if (_memDc != nint.Zero) return;

        var screenDc = GetDC(nint.Zero);
        if (screenDc == nint.Zero)
        {
            CheckLastError("GetDC(screen)");
            throw new InvalidOperationException("Overlay: failed to get screen DC");
        }
        try
        {
            _memDc = CreateCompatibleDC(screenDc);
            if (_memDc == nint.Zero)
            {
                CheckLastError("CreateCompatibleDC(Overlay)");
                throw new InvalidOperationException("Overlay: failed to create memory DC");
            }
        }
        finally
        {
            ReleaseDC(nint.Zero, screenDc);
        }
    }

    private void CancelFadeIfRunning()
    {
        if (_fadeTimer != null)
        {
            _fadeTimer.Stop();
            _fadeTimer.Tick -= OnFadeTick;
            _fadeTimer = null;
        }
        // Pending awaiters are resolved with false, so a superseded fade never leaves a task
        // hanging.
        if (_fadeTcs != null && !_fadeTcs.Task.IsCompleted)
        {
            _fadeTcs.TrySetResult(false);
        }
        _fadeTcs = null;
    }

    private void StopFadeTimer()
    {
        if (_fadeTimer == null) return;
        _fadeTimer.Stop();
        _fadeTimer.Tick -= OnFadeTick;
        _fadeTimer = null;
    }

    public void Dispose()
    {
        if (_disposed) return;
        // Set first so later calls to ShowBitmap, FadeOutAsync and HideImmediate return without
        // touching the released handles.
        _disposed = true;

        CancelFadeIfRunning();

        if (_overlayHwnd != nint.Zero)
        {
            // Removed before DestroyWindow so messages sent during destruction fall to
            // DefWindowProc instead of this half-disposed instance.
            _instances.TryRemove(_overlayHwnd, out _);

            if (_memDc != nint.Zero)
            {
                if (_initialSelectedObj != nint.Zero)
                {
                    // Restoring the original bitmap before DeleteDC frees the DC with its own
                    // bitmap selected, not a caller's.
                    SelectObject(_memDc, _initialSelectedObj);
                }
                DeleteDC(_memDc);
                _memDc = nint.Zero;
            }

            // The popup may already be gone, since destroying the owner window also destroys it.
            if (IsWindow(_overlayHwnd))
            {
                DestroyWindow(_overlayHwnd);
            }
            _overlayHwnd = nint.Zero;
        }

        _current = null;
        Debug.WriteLine("[OverlayManager] Disposed");
    }
}
