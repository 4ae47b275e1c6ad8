using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using TorteFen.Persistence;
using TorteFen.Process;
using TorteFen.WindowManagement;

namespace TorteFen.Embedding;

/// <summary>
/// Picks and performs the embed strategy for a launched app. The outcome is cached per exe file
/// name in CompatibilityDb.
/// </summary>
public sealed class StrategyDetector
{
    private readonly IntPtr _hostHwnd;
    private readonly CompatibilityDb _compatDb;

    public StrategyDetector(IntPtr hostHwnd, CompatibilityDb compatDb)
    {
        _hostHwnd = hostHwnd;
        _compatDb = compatDb;
    }

    /// <summary>
    /// Order of attempts: a DPI mismatch goes straight to position-sync, then a cached strategy is
    /// tried, then reparent with a health check, then position-sync. Throws if every attempt fails.
    /// </summary>
    public async Task<IEmbedStrategy> DetectAsync(ProcessInfo info, IntPtr containerHwnd, System.Threading.CancellationToken ct)
    {
        string exeName = Path.GetFileName(info.Process.StartInfo.FileName);
        Debug.WriteLine($"[StrategyDetector] === DetectAsync START: {exeName}, app=0x{info.MainWindowHwnd:X} ===");

        // DPI compatibility check — force position-sync if DPI mismatch
        if (!DpiHelper.AreDpiCompatible(info.MainWindowHwnd, _hostHwnd))
        {
            Debug.WriteLine("[StrategyDetector] DPI mismatch, using position-sync (not cached)");
            // persistToCache is false because the mismatch belongs to this window, not the exe.
            // Caching it would force position-sync on later matching-DPI launches.
            return await TryPositionSync(info, containerHwnd, exeName, ct, persistToCache: false);
        }

        // Check compatibility cache first
        var cached = _compatDb.GetEntry(exeName);
        if (cached != null)
        {
            Debug.WriteLine($"[StrategyDetector] Cache hit: {exeName} -> {cached.Strategy}");
            if (cached.Strategy == "reparent")
            {
                var reparent = new ReparentStrategy();
                if (await reparent.EmbedAsync(info.MainWindowHwnd, containerHwnd, info.TitleBarOffset, ct))
                {
                    info.Strategy = EmbedStrategyType.Reparent;
                    return reparent;
                }
                // A stale cache entry is dropped so full detection below can write a fresh one.
                Debug.WriteLine("[StrategyDetector] Cached reparent failed, falling through to detection");
                _compatDb.InvalidateEntry(exeName);
            }
            else if (cached.Strategy == "position-sync")
            {
                var posSync = new PositionSyncStrategy(_hostHwnd);
                if (await posSync.EmbedAsync(info.MainWindowHwnd, containerHwnd, info.TitleBarOffset, ct))
                {
                    info.Strategy = EmbedStrategyType.PositionSync;
                    return posSync;
                }
                Debug.WriteLine("[StrategyDetector] Cached position-sync failed, falling through to detection");
                _compatDb.InvalidateEntry(exeName);
            }
        }

        // Step 1: Try Reparent first
        Debug.WriteLine("[StrategyDetector] Trying reparent strategy...");
        var reparentStrategy = new ReparentStrategy();
        if (await reparentStrategy.EmbedAsync(info.MainWindowHwnd, containerHwnd, info.TitleBarOffset, ct))
        {
            // The delay and the three resize passes give the app time to lay out before its pixels
            // are sampled. The health check would otherwise catch a frame that is still blank.
            // Cancellation detaches the window.
            await reparentStrategy.SettleAsync(info.MainWindowHwnd, info.TitleBarOffset, ct);

            // VS Code forks (Code, cursor) skip the health check.
            bool isVsCodeFork = IsVsCodeForkExe(exeName);
            // For these exes the pixel check is skipped and reparent is accepted as is.
            bool healthy = isVsCodeFork || reparentStrategy.IsHealthy(info.MainWindowHwnd);
            Debug.WriteLine(isVsCodeFork
                ? $"[StrategyDetector] Reparent health check SKIPPED for VS Code fork: {exeName}"
                : $"[StrategyDetector] Reparent health check: {healthy}");

            if (healthy)
            {
                // A container destroyed meanwhile (its tab cleaned up) gets nothing recorded.
                if (Win32Interop.IsWindow(containerHwnd)) _compatDb.SetEntry(exeName, "reparent", info.AppDpi);
                info.Strategy = EmbedStrategyType.Reparent;
                Debug.WriteLine("[StrategyDetector] === DetectAsync COMPLETE: reparent ===");
                return reparentStrategy;
            }

            Debug.WriteLine("[StrategyDetector] Reparent unhealthy, detaching and trying position-sync...");
            // Detach is called before the overlay attempt so the window is top-level again with
            // its original styles.
            reparentStrategy.Detach(info.MainWindowHwnd);
            await Task.Delay(100, ct);
        }
        else
        {
            Debug.WriteLine("[StrategyDetector] Reparent EmbedAsync returned false");
        }

        // Step 2: Fall back to Position-Sync (persist to cache)
        return await TryPositionSync(info, containerHwnd, exeName, ct, persistToCache: true);
    }

    /// <summary>
    /// Returns true if the executable name is a known VS Code fork.
    /// </summary>
    private static bool IsVsCodeForkExe(string exeName)
    {
        return exeName.Equals("Code.exe", StringComparison.OrdinalIgnoreCase)
            || exeName.Equals("cursor.exe", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Shared by the DPI path and the fallback path. Caching happens only when persistToCache is
    /// true.
    /// </summary>
    private async Task<IEmbedStrategy> TryPositionSync(
        ProcessInfo info, IntPtr containerHwnd, string exeName, System.Threading.CancellationToken ct,
        bool persistToCache = true)
    {
        var posSync = new PositionSyncStrategy(_hostHwnd);
        if (await posSync.EmbedAsync(info.MainWindowHwnd, containerHwnd, info.TitleBarOffset, ct))
        {
            // Only persist to compat cache for non-DPI-mismatch paths.
            // DPI mismatch forces position-sync for THIS instance only.
            // A container destroyed meanwhile (its tab cleaned up) gets nothing recorded.
            if (persistToCache && Win32Interop.IsWindow(containerHwnd))
            {
                _compatDb.SetEntry(exeName, "position-sync", info.AppDpi);
            }
            info.Strategy = EmbedStrategyType.PositionSync;
            Debug.WriteLine("[StrategyDetector] === DetectAsync COMPLETE: position-sync ===");
            return posSync;
        }

        throw new InvalidOperationException($"[StrategyDetector] Both reparent and position-sync failed for {exeName}");
    }
}
