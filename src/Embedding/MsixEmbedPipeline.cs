/*
 * Chooses how to embed a packaged app's main window into a container and returns the strategy that
 * worked. A per-executable compatibility entry, keyed by a name derived from the app user model
 * ID, is tried first. On a miss or failure, reparenting is attempted, settled and health-checked,
 * with position-sync as the fallback. Detected results are written back to the cache, except when
 * host and app DPI differ: then position-sync is forced and nothing is recorded. Each success also
 * stamps the chosen strategy type onto the ProcessInfo.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using TorteFen.Persistence;
using TorteFen.Process;
using TorteFen.WindowManagement;

namespace TorteFen.Embedding;

public sealed class MsixEmbedPipeline
{
    private readonly nint _hostHwnd;
    private readonly CompatibilityDb _compatDb;

    public MsixEmbedPipeline(nint hostHwnd, CompatibilityDb compatDb)
    {
        _hostHwnd = hostHwnd;
        _compatDb = compatDb;
    }

    public async Task<IEmbedStrategy> EmbedAsync(
        ProcessInfo info, nint containerHwnd, string appUserModelId, CancellationToken ct)
    {
        var exeName = DeriveExeName(appUserModelId, info);
        Debug.WriteLine($"[MsixEmbedPipeline] === EmbedAsync START: {exeName} (aumid={appUserModelId}), " +
            $"app=0x{info.MainWindowHwnd:X} ===");

        // Differing DPI always goes to position-sync and skips the cache both ways, so a result
        // forced by DPI never becomes the app's stored strategy.
        if (!DpiHelper.AreDpiCompatible(info.MainWindowHwnd, _hostHwnd))
        {
            Debug.WriteLine("[MsixEmbedPipeline] DPI mismatch, using position-sync (not cached)");
            return await TryPositionSync(info, containerHwnd, exeName, ct, persistToCache: false);
        }

        // Only the strings "reparent" and "position-sync" are acted on; any other stored value
        // falls through to detection without being invalidated.
        var cached = _compatDb.GetEntry(exeName);
        if (cached != null)
        {
            Debug.WriteLine($"[MsixEmbedPipeline] Cache hit: {exeName} -> {cached.Strategy}");
            if (cached.Strategy == "reparent")
            {
                var reparent = new ReparentStrategy();
                // The cached reparent path returns on a successful attach alone, without the
                // settle and health check that detection runs.
                if (await reparent.EmbedAsync(info.MainWindowHwnd, containerHwnd, info.TitleBarOffset, ct))
                {
                    info.Strategy = EmbedStrategyType.Reparent;
                    return reparent;
                }
                Debug.WriteLine("[MsixEmbedPipeline] Cached reparent failed, falling through to detection");
                // Dropping the entry lets detection below re-derive the strategy and write a fresh
                // one.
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
                Debug.WriteLine("[MsixEmbedPipeline] Cached position-sync failed, falling through to detection");
                _compatDb.InvalidateEntry(exeName);
            }
        }

        Debug.WriteLine("[MsixEmbedPipeline] Trying reparent strategy...");
        var reparentStrategy = new ReparentStrategy();
        if (await reparentStrategy.EmbedAsync(info.MainWindowHwnd, containerHwnd, info.TitleBarOffset, ct))
        {
            // Lets the reparented window settle and take the container's size before measuring;
            // cancellation detaches it.
            await reparentStrategy.SettleAsync(info.MainWindowHwnd, info.TitleBarOffset, ct);

            bool healthy = reparentStrategy.IsHealthy(info.MainWindowHwnd);
            Debug.WriteLine($"[MsixEmbedPipeline] Reparent health check: {healthy}");

            if (healthy)
            {
                _compatDb.SetEntry(exeName, "reparent", info.AppDpi);
                info.Strategy = EmbedStrategyType.Reparent;
                Debug.WriteLine("[MsixEmbedPipeline] === EmbedAsync COMPLETE: reparent ===");
                return reparentStrategy;
            }

            Debug.WriteLine("[MsixEmbedPipeline] Reparent unhealthy, detaching and trying position-sync...");
            reparentStrategy.Detach(info.MainWindowHwnd);
            // Task.Delay with the token throws OperationCanceledException on cancellation, so a
            // cancelled embed ends here instead of reaching position-sync.
            await Task.Delay(100, ct);
        }
        else
        {
            Debug.WriteLine("[MsixEmbedPipeline] Reparent EmbedAsync returned false");
        }

        // Reached when reparent failed to attach, or attached but was unhealthy.
        return await TryPositionSync(info, containerHwnd, exeName, ct, persistToCache: true);
    }

    /// <summary>
    /// Throws InvalidOperationException when position-sync cannot attach, so callers of EmbedAsync
    /// get an exception rather than a null strategy on total failure.
    /// </summary>
    private async Task<IEmbedStrategy> TryPositionSync(
        ProcessInfo info, nint containerHwnd, string exeName, CancellationToken ct, bool persistToCache = true)
    {
        var posSync = new PositionSyncStrategy(_hostHwnd);
        if (await posSync.EmbedAsync(info.MainWindowHwnd, containerHwnd, info.TitleBarOffset, ct))
        {
            // A container destroyed meanwhile (its tab cleaned up) gets nothing recorded.
            if (persistToCache && Win32Interop.IsWindow(containerHwnd))
            {
                _compatDb.SetEntry(exeName, "position-sync", info.AppDpi);
            }
            info.Strategy = EmbedStrategyType.PositionSync;
            Debug.WriteLine("[MsixEmbedPipeline] === EmbedAsync COMPLETE: position-sync ===");
            return posSync;
        }
        throw new InvalidOperationException($"[MsixEmbedPipeline] Both reparent and position-sync failed for {exeName}");
    }

    /// <summary>
    /// Builds the cache key: "Pkg!App" yields "App.exe". An ID with no '!' or ending in '!' falls
    /// back to the process name. When that is empty or unreadable (reading ProcessName on an exited
    /// Process throws), every such app shares the key "msix-unknown.exe".
    /// </summary>
    private static string DeriveExeName(string appUserModelId, ProcessInfo info)
    {
        // appUserModelId is typically "PackageFamilyName!AppId"
        // extract the AppId part (after !) as the exe name
        var exclamation = appUserModelId.IndexOf('!');
        if (exclamation >= 0 && exclamation < appUserModelId.Length - 1)
        {
            return appUserModelId[(exclamation + 1)..] + ".exe";
        }

        // fallback: use ProcessName from process info
        try
        {
            var processName = info.Process.ProcessName;
            if (!string.IsNullOrEmpty(processName))
            {
                return processName + ".exe";
            }
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[MsixEmbedPipeline] ProcessName read failed: {ex.Message}");
        }

        // last resort fallback
        return "msix-unknown.exe";
    }
}
