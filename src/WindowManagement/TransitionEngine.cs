/*
 * Switches which embedded tab window is on screen and hides the swap behind a fading snapshot of
 * the outgoing tab. When both windows are live, SwitchVisualAsync takes a cached or fresh snapshot
 * of the outgoing container and places it over that window's screen rectangle. It then hides the
 * old tab, shows the new one, waits briefly for the new tab to become ready and fades the overlay
 * out. Snapshots are cached per tab Id and expire five seconds after capture. At most four are
 * kept, and the least recently used one is dropped and disposed when a fifth arrives.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using TorteFen.Core;
using TorteFen.Embedding;

namespace TorteFen.WindowManagement;

/// <summary>
/// Switches the visible embedded window between tabs, covering the switch
/// with a fading snapshot overlay of the outgoing tab when one is available.
/// </summary>
public sealed class TransitionEngine : IDisposable
{
    private const int DefaultFadeMs = 150;
    private const int DefaultReadyWaitMs = 180;
    /// <summary>
    /// Cap on cached snapshots; EvictLruIfOverLimit trims the cache back to this after each insert.
    /// </summary>
    private const int MaxCacheEntries = 4;
    /// <summary>
    /// Age limit measured from capture time, so repeated cache hits never extend a snapshot's life.
    /// </summary>
    private const int CacheTtlSeconds = 5;
    /// <summary>
    /// First readiness check happens this long after the target is shown, out of the
    /// DefaultReadyWaitMs budget.
    /// </summary>
    private const int ReadyProbeDelayMs = 40;
    /// <summary>
    /// Standard Win32 ShowWindow commands for hiding and showing a window.
    /// </summary>
    private const int SW_HIDE = 0;
    private const int SW_SHOW = 5;

    private readonly OverlayManager _overlay;
    private readonly Func<TabItemModel, EmbedSession> _sessionLookup;
    private bool _disposed;
    /// <summary>
    /// Keyed by tab Id; the cache owns each bitmap and disposes it on expiry, eviction or Dispose.
    /// </summary>
    private readonly Dictionary<Guid, CacheEntry> _cache = new();

    public TransitionEngine(nint hostHwnd, Func<TabItemModel, EmbedSession> sessionLookup)
    {
        _overlay = new OverlayManager(hostHwnd);
        _sessionLookup = sessionLookup;
    }

    /// <summary>
    /// fromTab may be null, but toTab is dereferenced without a check. Once disposed, the call
    /// returns without touching LastActiveTime.
    /// </summary>
    public async Task SwitchVisualAsync(TabItemModel fromTab, TabItemModel toTab, CancellationToken ct)
    {
        if (_disposed)
            return;

        nint fromHwnd = fromTab?.ContainerHwnd ?? IntPtr.Zero;
        nint toHwnd = toTab.ContainerHwnd;

        // The old tab is hidden only if it is a different tab and its container window still
        // exists.
        bool canHideFrom = !ReferenceEquals(fromTab, toTab)
            && fromTab != null
            && fromHwnd != IntPtr.Zero
            && Win32Interop.IsWindow(fromHwnd);
        bool canShowTo = toHwnd != IntPtr.Zero && Win32Interop.IsWindow(toHwnd);

        // Covers the first activation, a reselection of the same tab or a destroyed outgoing
        // window: the target is shown without an overlay.
        if (!canHideFrom)
        {
            if (canShowTo)
                ShowTab(toTab);
            toTab.LastActiveTime = DateTime.UtcNow;
            return;
        }

        // If the target window is gone, the old tab is still hidden, but no snapshot or wait is
        // used.
        if (!canShowTo)
        {
            HideTabImmediate(fromTab);
            toTab.LastActiveTime = DateTime.UtcNow;
            return;
        }

        var stopwatch = Stopwatch.StartNew();
        // Taken while the outgoing container is still shown, before the hide below.
        var snapshot = GetOrCaptureSnapshot(fromTab);
        if (snapshot != null)
        {
            // If the rectangle cannot be read, the overlay stays hidden, but the fade further down
            // still runs. With Left 100 and Right 900, the width is 800.
            if (Win32Interop.GetWindowRect(fromHwnd, out var rect))
            {
                int width = rect.Right - rect.Left;
                int height = rect.Bottom - rect.Top;
                _overlay.ShowBitmap(snapshot, rect.Left, rect.Top, width, height);
                Debug.WriteLine($"[TransitionEngine] Overlay shown at ({rect.Left},{rect.Top}) {width}x{height}");
            }
        }
        else
        {
            Debug.WriteLine("[TransitionEngine] No snapshot for " + fromTab.Name + " — degraded switch (no overlay)");
        }

        HideTabImmediate(fromTab);
        ShowTab(toTab);

        // Cancellation ends this wait early without throwing, and the fade below still runs.
        await WaitForReadyAsync(toTab, DefaultReadyWaitMs, ct);

        if (snapshot != null)
            await _overlay.FadeOutAsync(DefaultFadeMs);

        stopwatch.Stop();
        toTab.LastActiveTime = DateTime.UtcNow;
        Debug.WriteLine($"[TransitionEngine] SwitchVisualAsync {fromTab.Name} -> {toTab.Name} done in {stopwatch.ElapsedMilliseconds}ms");
    }

    /// <summary>
    /// Does nothing for an Id that has no cached snapshot.
    /// </summary>
    public void EvictSnapshot(Guid tabId)
    {
        if (_cache.Remove(tabId, out var entry))
        {
            entry.Bitmap.Dispose();
            Debug.WriteLine($"[TransitionEngine] Evicted snapshot for {tabId}");
        }
    }

    public void HideTab(TabItemModel tab)
    {
        HideTabImmediate(tab);
    }

    private void HideTabImmediate(TabItemModel tab)
    {
        if (tab.ContainerHwnd != IntPtr.Zero && Win32Interop.IsWindow(tab.ContainerHwnd))
            Win32Interop.ShowWindow(tab.ContainerHwnd, SW_HIDE);

        // Session may be null. PositionSyncStrategy sessions also need their main window hidden
        // separately from the container.
        var session = _sessionLookup(tab);
        if (session?.Strategy is PositionSyncStrategy strategy)
            strategy.Hide(session.ProcessInfo.MainWindowHwnd);
    }

    private void ShowTab(TabItemModel tab)
    {
        if (tab.ContainerHwnd != IntPtr.Zero && Win32Interop.IsWindow(tab.ContainerHwnd))
            Win32Interop.ShowWindow(tab.ContainerHwnd, SW_SHOW);

        var session = _sessionLookup(tab);
        if (session?.Strategy is PositionSyncStrategy strategy)
            strategy.Show(session.ProcessInfo.MainWindowHwnd);
    }

    /// <summary>
    /// Takes at most timeoutMs in total. With no session it sleeps the full 180 ms. Otherwise it
    /// probes after 40 ms and returns if the tab is healthy, or waits the remaining 140 ms.
    /// </summary>
    private async Task WaitForReadyAsync(TabItemModel tab, int timeoutMs, CancellationToken ct)
    {
        var session = _sessionLookup(tab);
        if (session == null)
        {
            try
            {
                await Task.Delay(timeoutMs, ct);
            }
            catch (TaskCanceledException)
            {
            }
            return;
        }

        try
        {
            await Task.Delay(ReadyProbeDelayMs, ct);
        }
        catch (TaskCanceledException)
        {
            return;
        }

        if (session.Strategy.IsHealthy(session.ProcessInfo.MainWindowHwnd))
        {
            Debug.WriteLine($"[TransitionEngine] {tab.Name} healthy after {ReadyProbeDelayMs}ms");
            return;
        }

        int remaining = timeoutMs - ReadyProbeDelayMs;
        if (remaining > 0)
        {
            try
            {
                await Task.Delay(remaining, ct);
            }
            catch (TaskCanceledException)
            {
            }
        }
    }

    private GdiBitmap GetOrCaptureSnapshot(TabItemModel tab)
    {
        var now = DateTime.UtcNow;
        if (_cache.TryGetValue(tab.Id, out var entry))
        {
            // A snapshot captured 4.9 s ago is reused. At 5.0 s it is disposed and recaptured.
            double ageSeconds = (now - entry.Bitmap.CapturedAt).TotalSeconds;
            if (ageSeconds < CacheTtlSeconds)
            {
                entry.LastAccessed = now;
                Debug.WriteLine($"[TransitionEngine] Cache hit for {tab.Name}, age={ageSeconds * 1000d:F0}ms");
                return entry.Bitmap;
            }

            entry.Bitmap.Dispose();
            _cache.Remove(tab.Id);
        }

        var bitmap = ScreenCapture.CaptureContainer(tab.ContainerHwnd);
        // A failed capture leaves no entry for the tab, because any expired entry was already
        // removed.
        if (bitmap == null)
            return null;

        _cache[tab.Id] = new CacheEntry { Bitmap = bitmap, LastAccessed = now };
        // The new entry carries the newest access time, so the trim drops older tabs rather than
        // this one.
        EvictLruIfOverLimit();
        return bitmap;
    }

    private void EvictLruIfOverLimit()
    {
        while (_cache.Count > MaxCacheEntries)
        {
            // Guid.Empty marks that nothing was found, and the break below prevents an endless
            // loop in that case.
            var oldestKey = Guid.Empty;
            var oldestAccess = DateTime.MaxValue;
            foreach (var (key, entry) in _cache)
            {
                if (entry.LastAccessed < oldestAccess)
                {
                    oldestAccess = entry.LastAccessed;
                    oldestKey = key;
                }
            }

            if (oldestKey == Guid.Empty)
                break;

            if (_cache.Remove(oldestKey, out var evicted))
            {
                evicted.Bitmap.Dispose();
                Debug.WriteLine($"[TransitionEngine] LRU-evicted snapshot for {oldestKey}");
            }
        }
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        _disposed = true;
        // Releases every cached bitmap. Later SwitchVisualAsync calls return early through
        // _disposed.
        foreach (var (_, entry) in _cache)
            entry.Bitmap.Dispose();
        _cache.Clear();
        _overlay.Dispose();
        Debug.WriteLine("[TransitionEngine] Disposed");
    }

    /// <summary>
    /// LastAccessed drives the least-recently-used eviction, while the bitmap's CapturedAt drives
    /// expiry.
    /// </summary>
    private sealed class CacheEntry
    {
        public GdiBitmap Bitmap { get; init; }

        public DateTime LastAccessed { get; set; }
    }
}
