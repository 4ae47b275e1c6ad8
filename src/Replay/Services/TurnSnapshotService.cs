using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using TorteFen.Replay.Core;

namespace TorteFen.Replay.Services;

/// <summary>
/// Per-turn snapshot capture for workspace restore.
/// </summary>
/// <remarks>
/// <para>
/// Per-turn snapshots give the user a file state for each turn. These snapshots are
/// the substrate for the "Restore workspace to this turn" feature and the per-turn
/// diff in History.
/// </para>
/// <para>
/// <b>Persistence</b>: every captured (turnId, snapshotId) pair is appended to
/// <c>.tortefen/replay/turn-snapshots.jsonl</c> so the in-memory index can be rebuilt
/// from disk on workspace open without re-walking the workspace. The underlying
/// snapshot manifests live in <c>snapshots/*.json</c> via <see cref="SnapshotService"/>;
/// this file is just a thin lookup table.
/// </para>
/// <para>
/// <b>Lock skip is OK</b>: when the cross-process <see cref="ReplayProcessLock"/> is
/// held by another TorteFen instance for this workspace, <see cref="SnapshotService.CreateAsync(string, SnapshotIgnoreRules, CancellationToken)"/>
/// returns null. We treat that as a no-op (no index entry written, no exception) and
/// the turn simply degrades gracefully.
/// </para>
/// </remarks>
public sealed class TurnSnapshotService
{
    /// <summary>
    /// This is an append-only JSONL file. The last line for a turn id wins when the index is
    /// rebuilt.
    /// </summary>
    private const string IndexFileName = "turn-snapshots.jsonl";
    private const string ReasonPrefixPre = "turn_pre_";
    private const string ReasonPrefixPost = "turn_post_";
    /// <summary>
    /// The baseline reason has no turn id suffix. Pre and post reasons end with the turn id.
    /// </summary>
    private const string ReasonBaseline = "turn_baseline";
    /// <summary>
    /// Sentinel turnId for the workspace-open baseline snapshot. Two
    /// underscores on each side keep it from colliding with any UUID-style turn id.
    /// </summary>
    internal const string BaselineTurnId = "__baseline__";
    private static readonly JsonSerializerOptions IndexJsonOptions = new()
    {
        WriteIndented = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Per-file size cap (MB) for code-only turn snapshots.
    /// </summary>
    private const int CodeOnlyMaxFileSizeMb = 2;

    /// <summary>
    /// The index lives beside the snapshots folder under the same replay root.
    /// </summary>
    private readonly string _workspacePath;
    private readonly string _indexPath;
    private readonly SnapshotService _snapshots;
    private readonly Func<bool> _enabledProvider;
    private readonly object _lock = new();
    /// <summary>
    /// The in-memory map from turn id to its pre/post snapshot ids. It is rebuilt from the JSONL
    /// index.
    /// </summary>
    private readonly Dictionary<string, TurnSnapshotEntry> _byTurnId = new(StringComparer.Ordinal);
    /// <summary>
    /// Pre and post captures are tracked in separate sets, so both can run for the same turn at
    /// once while duplicates of either kind are refused.
    /// </summary>
    private readonly HashSet<string> _preInflight = new(StringComparer.Ordinal);
    private readonly HashSet<string> _postInflight = new(StringComparer.Ordinal);

    public TurnSnapshotService(string workspacePath, SnapshotService snapshots, Func<bool>? enabledProvider)
    {
        if (string.IsNullOrWhiteSpace(workspacePath))
            throw new ArgumentException("Workspace path is required.", nameof(workspacePath));
        _workspacePath = workspacePath;
        _indexPath = Path.Combine(ReplayPaths.GetReplayRoot(_workspacePath), IndexFileName);
        _snapshots = snapshots ?? throw new ArgumentNullException(nameof(snapshots));
        // A null provider means capture is always enabled.
        _enabledProvider = enabledProvider ?? (() => true);
    }

    /// <summary>
    /// Loads the per-workspace turn-snapshot mapping from disk. Call once before
    /// any capture.
    /// </summary>
    public void Initialize()
    {
        try
        {
            if (!File.Exists(_indexPath)) return;
            // Lines replay in file order, so a later line for the same turn overrides or
            // tombstones an earlier one.
            foreach (string line in File.ReadAllLines(_indexPath))
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                TurnSnapshotEntry? entry;
                try
                {
                    entry = JsonSerializer.Deserialize<TurnSnapshotEntry>(line, IndexJsonOptions);
                }
                catch (JsonException ex)
                {
                    Debug.WriteLine($"[TurnSnapshotService] Skip malformed index line: {ex.Message}");
                    continue;
                }
                // Lines with no turn id cannot be keyed and are ignored.
                if (entry is null || string.IsNullOrEmpty(entry.TurnId)) continue;

                // A tombstone (both Pre/Post null) means the user
                // explicitly erased this turn's snapshots — drop the mapping
                // entirely so GetSnapshotsForTurn returns null.
                if (string.IsNullOrEmpty(entry.PreSnapshotId) && string.IsNullOrEmpty(entry.PostSnapshotId))
                    _byTurnId.Remove(entry.TurnId);
                else
                    _byTurnId[entry.TurnId] = entry;
            }
            Debug.WriteLine($"[TurnSnapshotService] Initialized for {_workspacePath} " +
                            $"({_byTurnId.Count} mapped turn(s))");
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[TurnSnapshotService] Initialize failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Capture the workspace baseline — a one-shot snapshot taken on
    /// workspace open with reason <c>turn_baseline</c>. The History tab uses this as
    /// a "Start" node so the user sees the workspace state at the moment TorteFen
    /// opened the folder (i.e. *before* the first agent turn ran). Subsequent calls
    /// are no-ops once a baseline exists for this workspace.
    /// </summary>
    public Task CaptureBaselineAsync(CancellationToken ct = default)
    {
        // This check only looks at the map. Two calls that both pass it are then de-duplicated by
        // the in-flight set in CaptureAsync.
        lock (_lock)
        {
            if (_byTurnId.TryGetValue(BaselineTurnId, out TurnSnapshotEntry? existing)
                && !string.IsNullOrEmpty(existing.PostSnapshotId))
                return Task.CompletedTask;
        }
        // The baseline is stored as a post snapshot, so GetBaselineSnapshotId reads
        // PostSnapshotId.
        return CaptureAsync(BaselineTurnId, isStart: false, ct, isBaseline: true);
    }

    /// <summary>
    /// Capture the post-turn snapshot once the turn has completed. No-op
    /// when the enabled provider returns false. Skips on cross-process lock
    /// contention or capture errors — the turn just won't have a restore point.
    /// </summary>
    public Task CaptureForTurnCompleteAsync(string turnId, CancellationToken ct = default)
    {
        return CaptureAsync(turnId, isStart: false, ct);
    }

    /// <summary>
    /// Workspace-baseline snapshot id, or null when CaptureBaselineAsync
    /// has not yet completed for this workspace.
    /// </summary>
    public string? GetBaselineSnapshotId()
    {
        lock (_lock)
            return _byTurnId.TryGetValue(BaselineTurnId, out TurnSnapshotEntry? e) ? e.PostSnapshotId : null;
    }

    /// <summary>
    /// isBaseline only changes the reason text. Storage follows isStart, so the baseline lands in
    /// the post slot.
    /// </summary>
    private async Task CaptureAsync(string turnId, bool isStart, CancellationToken ct, bool isBaseline = false)
    {
        if (string.IsNullOrEmpty(turnId))
            return;

        // The enabled flag is read on every call, so a settings change applies to the next capture
        // without a restart.
        if (!_enabledProvider())
        {
            Debug.WriteLine($"[TurnSnapshotService] Skip {(isBaseline ? "baseline" : isStart ? "pre" : "post")} {turnId} — disabled in AppConfig");
            return;
        }

        HashSet<string> inflight = isStart ? _preInflight : _postInflight;
        lock (_lock)
        {
            // De-dupe: already-captured or in flight → no-op. Lets callers
            // invoke us defensively without rewriting an existing entry.
            if (_byTurnId.TryGetValue(turnId, out TurnSnapshotEntry? existing))
            {
                // Only the slot being captured blocks a new capture. A turn with only a pre
                // snapshot can still get a post one.
                if (!string.IsNullOrEmpty(isStart ? existing.PreSnapshotId : existing.PostSnapshotId))
                    return;
            }
            // If Add fails, a capture of the same kind for this turn is already running, so this
            // call returns without waiting for it.
            if (!inflight.Add(turnId))
                return;
        }

        try
        {
            string reason = isBaseline
                ? ReasonBaseline
                : (isStart ? ReasonPrefixPre : ReasonPrefixPost) + turnId;

            // Code-only rules with a tighter per-file size cap.
            SnapshotIgnoreRules rules = SnapshotIgnoreRules.Create(
                _workspacePath,
                false,
                CodeOnlyMaxFileSizeMb,
                true);

            SnapshotManifest? manifest;
            try
            {
                // CreateAsync throws the licence exception synchronously. The await inside this
                // try still catches it.
                manifest = await _snapshots.CreateAsync(reason, rules, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return; // Caller cancelled — don't log at warn level.
            }
            catch (InvalidOperationException ex)
            {
                // License limit reached (see SnapshotService.CreateAsync).
                // Log and bail; the turn just won't have a snapshot.
                Debug.WriteLine($"[TurnSnapshotService] CreateAsync threw for {turnId}: {ex.Message}");
                return;
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[TurnSnapshotService] CreateAsync unexpected error for {turnId}: {ex.Message}");
                return;
            }

            // Null means lock contention or a failed manifest write. No index line is written, so
            // the turn stays without a restore point.
            if (manifest is null)
            {
                Debug.WriteLine($"[TurnSnapshotService] CreateAsync returned null for {turnId} (lock contention or no-op)");
                return;
            }

            UpdateIndex(turnId, isStart, manifest.Id);
            Debug.WriteLine($"[TurnSnapshotService] Captured {(isStart ? "pre" : "post")} {turnId} → {manifest.Id} " +
                            $"({manifest.FileCount} file(s), {manifest.TotalBytes:N0} bytes raw)");
        }
        finally
        {
            // Always released, even on early return or exception, so a failed capture never blocks
            // a later retry for the turn.
            lock (_lock) { inflight.Remove(turnId); }
        }
    }

    private void UpdateIndex(string turnId, bool isStart, string snapshotId)
    {
        TurnSnapshotEntry entry;
        lock (_lock)
        {
            _byTurnId.TryGetValue(turnId, out TurnSnapshotEntry? current);
            // Merges with the current entry so writing one slot keeps the other slot's id.
            string? preId = isStart ? snapshotId : current?.PreSnapshotId;
            string? postId = isStart ? current?.PostSnapshotId : snapshotId;
            // A full entry is written each time, not a delta, so replaying only the last line for
            // a turn restores both ids.
            entry = new TurnSnapshotEntry(turnId, preId, postId, DateTime.UtcNow);
            _byTurnId[turnId] = entry;
        }

        try
        {
            string dir = Path.GetDirectoryName(_indexPath) ?? string.Empty;
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);
            string line = JsonSerializer.Serialize(entry, IndexJsonOptions);
            // If this append fails, the memory map keeps the entry but the next workspace open
            // will not see it.
            File.AppendAllText(_indexPath, line + "\n");
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[TurnSnapshotService] Index append failed for {turnId}: {ex.Message}");
        }
    }

    public TurnSnapshotEntry? GetSnapshotsForTurn(string turnId)
    {
        if (string.IsNullOrEmpty(turnId)) return null;
        lock (_lock)
            return _byTurnId.TryGetValue(turnId, out TurnSnapshotEntry? e) ? e : null;
    }

    /// <summary>
    /// Forget the pre/post snapshots tied to a single turn. Removes
    /// both snapshot manifests (via SnapshotService.DeleteAsync) and the
    /// in-memory mapping entry, then appends a tombstone line to the index.
    /// Returns the count of snapshots actually removed.
    /// </summary>
    public async Task<int> DeleteSnapshotsForTurnAsync(string turnId, CancellationToken ct = default)
    {
        if (string.IsNullOrEmpty(turnId)) return 0;

        TurnSnapshotEntry? entry;
        // A snapshot of the entry is taken under the lock. The deletes below run without holding
        // it.
        lock (_lock) { _byTurnId.TryGetValue(turnId, out entry); }
        if (entry is null) return 0;

        int removed = 0;
        // A failed or missing delete does not stop the other slot or the tombstone. The return
        // counts only manifests actually removed.
        foreach (string? snapId in new[] { entry.PreSnapshotId, entry.PostSnapshotId })
        {
            if (string.IsNullOrEmpty(snapId)) continue;
            try
            {
                if (await _snapshots.DeleteAsync(snapId, ct).ConfigureAwait(false))
                    removed++;
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[TurnSnapshotService] Delete snapshot {snapId} for turn {turnId} failed: {ex.Message}");
            }
        }

        // Drop the in-memory entry so subsequent GetSnapshotsForTurn calls
        // return null and History knows the restore buttons should hide.
        TurnSnapshotEntry tombstone;
        lock (_lock)
        {
            // The entry is removed even if a manifest delete failed, so the turn loses its mapping
            // while that manifest may remain on disk.
            _byTurnId.Remove(turnId);
            // Persist the deletion as a tombstone JSONL line. Without
            // this, the next workspace open would replay the index and
            // resurrect the now-bogus snapshot id, and the restore button
            // would re-enable against a snapshot that was just removed
            // from disk — clicking it would fail with a confusing error.
            // Tombstone = entry with both Pre/Post null, which Initialize
            // recognises and drops on rebuild.
            tombstone = new TurnSnapshotEntry(turnId, null, null, DateTime.UtcNow);
        }

        try
        {
            string dir = Path.GetDirectoryName(_indexPath) ?? string.Empty;
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);
            string line = JsonSerializer.Serialize(tombstone, IndexJsonOptions);
            File.AppendAllText(_indexPath, line + "\n");
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[TurnSnapshotService] Index tombstone append failed for {turnId}: {ex.Message}");
        }

        // Blobs are not reclaimed here. They stay until a GarbageCollectAsync run.
        if (removed > 0)
            Debug.WriteLine($"[TurnSnapshotService] Deleted {removed} snapshot(s) for turn {turnId}");
        return removed;
    }
}
