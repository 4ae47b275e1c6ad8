/*
 * Restores a stored snapshot's files from the blob store in one of three modes and reports the
 * outcome as a RestoreOperationResult. RestoreAsync and RestoreFilteredAsync load the manifest
 * through SnapshotService and keep only entries whose blob is still present. They then hand that
 * list to a mode method, which reads each blob and writes it either into a preview folder, into
 * the workspace itself, or into a new sibling folder. The workspace mode first backs up every
 * target file through BackupService, writes files in parallel, and replays that backup when the
 * run is cancelled or fails unexpectedly. RollbackAsync lets a caller replay such a backup later.
 * The only shared state is the set of readonly dependencies fixed in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TorteFen.Replay.Core;

namespace TorteFen.Replay.Services;

/// <summary>
/// Restore a snapshot to one of three modes:
/// <list type="bullet">
///   <item><description><see cref="RestoreMode.ViewOnly"/> — materialize the snapshot's files
///   under <c>.replay/preview/&lt;snapshotId&gt;/</c> and open Explorer. No workspace mutation.</description></item>
///   <item><description><see cref="RestoreMode.HardReplace"/> — first backup affected files via
///   <see cref="BackupService.CreateBackupAsync(IReadOnlyCollection{string}, string?, CancellationToken)"/>,
///   then overwrite the workspace's recorded files with the snapshot's blobs. The backup path is
///   surfaced so the UI can offer a Rollback button.</description></item>
///   <item><description><see cref="RestoreMode.NewFolder"/> — materialize into a sibling folder named
///   <c>&lt;ws_basename&gt;_snapshot_&lt;yyyyMMdd_HHmmss&gt;</c>, then open Explorer.</description></item>
/// </list>
/// Files missing from <see cref="BlobStore"/> (e.g., evicted) are skipped with a warning rather
/// than failing the whole restore — partial restore > nothing.
/// </summary>
public sealed class SnapshotRestoreService
{
    /// <summary>
    /// Caps how many workspace writes HardReplaceAsync runs at once; it is used as both the initial
    /// and the maximum count of its semaphore.
    /// </summary>
    private const int ParallelDegree = 4;

    /// <summary>
    /// Root against which every manifest relative path is resolved; it also locates the preview
    /// folder and the parent of the new-folder output.
    /// </summary>
    private readonly string _workspacePath;
    private readonly SnapshotService _snapshots;
    private readonly BlobStore _blobs;
    private readonly BackupService _backups;

    public SnapshotRestoreService(
        string workspacePath,
        SnapshotService snapshots,
        BlobStore blobs,
        BackupService backups)
    {
        // Whitespace-only paths are rejected as well as null or empty ones; the three
        // collaborators must each be non-null.
        if (string.IsNullOrWhiteSpace(workspacePath))
            throw new ArgumentException("Workspace path is required.", nameof(workspacePath));
        _workspacePath = workspacePath;
        _snapshots = snapshots ?? throw new ArgumentNullException(nameof(snapshots));
        _blobs = blobs ?? throw new ArgumentNullException(nameof(blobs));
        _backups = backups ?? throw new ArgumentNullException(nameof(backups));
    }

    /// <summary>
    /// Restore <paramref name="snapshotId"/> using the requested mode. Returns a structured
    /// result; never throws on per-file failures.
    /// </summary>
    public async Task<RestoreOperationResult> RestoreAsync(
        string snapshotId,
        RestoreMode mode,
        IProgress<string>? progress = null,
        CancellationToken ct = default)
    {
        progress?.Report("Loading snapshot manifest…");
        // A null manifest becomes a failure result instead of an exception, so callers always get
        // a result object for an unknown id.
        var manifest = await _snapshots.LoadAsync(snapshotId, ct).ConfigureAwait(false);
        if (manifest is null)
            return Failure(mode, $"Snapshot manifest not found for {snapshotId}.");

        // Filter out Missing entries and entries whose blob is gone — those are noise.
        var restorable = new List<SnapshotFileEntry>(manifest.Files.Count);
        // Entries marked Missing, entries without a hash, and entries whose blob the store no
        // longer holds are dropped here, so the mode methods only see files expected to be
        // readable. They still handle a null ReadBlob, because the blob is read again later.
        foreach (var fe in manifest.Files)
        {
            if (fe.Missing) continue;
            if (string.IsNullOrEmpty(fe.BlobHash)) continue;
            if (!_blobs.HasBlob(fe.BlobHash))
            {
                Debug.WriteLine($"[SnapshotRestoreService] Blob missing for {fe.RelativePath}: {fe.BlobHash}");
                continue;
            }
            restorable.Add(fe);
        }
        // Returning here means HardReplace never starts, so no backup is created when nothing
        // could be written.
        if (restorable.Count == 0)
            return Failure(mode, "No restorable files in snapshot (all entries Missing or blobs evicted).");

        // ViewOnlyAsync and NewFolderAsync do not catch cancellation, so a cancelled token during
        // those modes surfaces as an OperationCanceledException from this call.
        switch (mode)
        {
            case RestoreMode.ViewOnly:
                return await ViewOnlyAsync(snapshotId, restorable, progress, ct).ConfigureAwait(false);
            case RestoreMode.HardReplace:
                return await HardReplaceAsync(snapshotId, restorable, progress, ct).ConfigureAwait(false);
            case RestoreMode.NewFolder:
                return await NewFolderAsync(snapshotId, restorable, progress, ct).ConfigureAwait(false);
            default:
                return Failure(mode, $"Unknown mode {mode}.");
        }
    }

    /// <summary>
    /// Same as <see cref="RestoreAsync"/> but restreamed only to entries whose
    /// <see cref="SnapshotFileEntry.RelativePath"/> appears in
    /// <paramref name="allowedRelativePaths"/>. Used by the diff-preview dialog's
    /// "Restore X selected files" flow so the user's per-file checkbox state is
    /// honored. Empty filter returns a Failure result rather than silently
    /// restoring everything (the caller should have already refused/short-circuited
    /// on empty filters; this method defends against contract drift).
    /// </summary>
    public async Task<RestoreOperationResult> RestoreFilteredAsync(
        string snapshotId,
        RestoreMode mode,
        IReadOnlyCollection<string> allowedRelativePaths,
        IProgress<string>? progress = null,
        CancellationToken ct = default)
    {
        // The empty check runs before the manifest is loaded, so an empty selection costs no I/O
        // and never widens to a full restore.
        if (allowedRelativePaths is null || allowedRelativePaths.Count == 0)
            return Failure(mode, "Restore filter empty — nothing to restore.");

        progress?.Report("Loading snapshot manifest…");
        var manifest = await _snapshots.LoadAsync(snapshotId, ct).ConfigureAwait(false);
        if (manifest is null)
            return Failure(mode, $"Snapshot manifest not found for {snapshotId}.");

        // Build a lookup keyed by relative path with separators normalized to '/',
        // so backslash and forward-slash spellings of the same path match.
        var allowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Keys are compared case-insensitively after turning backslashes into slashes, so
        // "src\App.cs" and "SRC/app.cs" collapse to one entry. Empty strings are dropped, so a
        // filter made only of empties fails at the next check.
        foreach (var path in allowedRelativePaths)
        {
            if (!string.IsNullOrEmpty(path))
                allowed.Add(path.Replace('\\', '/'));
        }
        if (allowed.Count == 0)
            return Failure(mode, "Restore filter has no usable paths after normalization.");

        var restorable = new List<SnapshotFileEntry>(manifest.Files.Count);
        foreach (var fe in manifest.Files)
        {
            // Manifest paths are normalized the same way; a null path becomes an empty key, which
            // never matches because empties were not added to the set.
            var key = (fe.RelativePath ?? string.Empty).Replace('\\', '/');
            // The filter test comes first, so entries outside the selection are excluded even if
            // they are Missing or lack a blob.
            if (!allowed.Contains(key)) continue;
            if (fe.Missing) continue;
            if (string.IsNullOrEmpty(fe.BlobHash)) continue;
            if (!_blobs.HasBlob(fe.BlobHash))
            {
                Debug.WriteLine($"[SnapshotRestoreService] Blob missing for {fe.RelativePath}: {fe.BlobHash}");
                continue;
            }
            restorable.Add(fe);
        }

        // The message gives both counts for diagnosis; for example, three requested paths against
        // a ten-entry manifest with no usable match reads "(3 path(s) requested, manifest has 10
        // entries)".
        if (restorable.Count == 0)
            return Failure(mode, $"No restorable files match the filter ({allowed.Count} path(s) requested, manifest has {manifest.Files.Count} entries).");

        Debug.WriteLine($"[SnapshotRestoreService] RestoreFilteredAsync: {restorable.Count}/{manifest.Files.Count} entries match " +
                        $"filter (snapshotId={snapshotId}, requested={allowed.Count})");

        switch (mode)
        {
            case RestoreMode.ViewOnly:
                return await ViewOnlyAsync(snapshotId, restorable, progress, ct).ConfigureAwait(false);
            case RestoreMode.HardReplace:
                return await HardReplaceAsync(snapshotId, restorable, progress, ct).ConfigureAwait(false);
            case RestoreMode.NewFolder:
                return await NewFolderAsync(snapshotId, restorable, progress, ct).ConfigureAwait(false);
            default:
                return Failure(mode, $"Unknown mode {mode}.");
        }
    }

    /// <summary>
    /// Roll back a (mostly failed) HardReplace by restoring from its backup zip via the existing
    /// BackupService.
    /// </summary>
    public async Task<RestoreOperationResult> RollbackAsync(string backupZipPath, CancellationToken ct = default)
    {
        // Success is taken directly from the bool returned by BackupService; no per-file
        // information is available here.
        var ok = await _backups.RestoreFromBackupAsync(backupZipPath, ct).ConfigureAwait(false);
        // On success FilesRestored is reported as -1 rather than a count, because the backup call
        // returns no count; on failure it is 0.
        return new RestoreOperationResult(
            Success: ok,
            Mode: RestoreMode.HardReplace,
            Direction: RestoreDirection.Pre,
            BackupPath: backupZipPath,
            FilesRestored: ok ? -1 : 0,
            FilesSkipped: Array.Empty<string>(),
            Error: ok ? null : "Rollback partially failed — check log for which files didn't restore.",
            CompletedAtUtc: DateTime.UtcNow);
    }

    // ---------- ViewOnly --------------------------------------------------

    private async Task<RestoreOperationResult> ViewOnlyAsync(
        string snapshotId,
        List<SnapshotFileEntry> files,
        IProgress<string>? progress,
        CancellationToken ct)
    {
        var replayRoot = ReplayPaths.GetReplayRoot(_workspacePath);
        // SafeId keeps the snapshot id from adding separators or other characters to the path.
        // Repeated previews of the same snapshot reuse this folder and overwrite files with the
        // same relative path.
        var previewRoot = Path.Combine(replayRoot, "preview", SafeId(snapshotId));
        Directory.CreateDirectory(previewRoot);

        int restored = 0;
        var skipped = new List<string>();

        progress?.Report("Materializing preview…");
        foreach (var fe in files)
        {
            ct.ThrowIfCancellationRequested();

            var data = _blobs.ReadBlob(fe.BlobHash);
            // A blob that vanished since the filter step is recorded as skipped instead of failing
            // the whole preview.
            if (data is null)
            {
                skipped.Add(fe.RelativePath);
                continue;
            }

            // Manifest paths use '/', which is converted to the platform separator before
            // combining.
            var outPath = Path.Combine(previewRoot, fe.RelativePath.Replace('/', Path.DirectorySeparatorChar));
            try
            {
                var dir = Path.GetDirectoryName(outPath);
                // Nested relative paths need their parent directories created before the write.
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                await File.WriteAllBytesAsync(outPath, data, ct).ConfigureAwait(false);
                restored++;
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[SnapshotRestoreService] ViewOnly write failed for {outPath}: {ex.Message}");
                skipped.Add(fe.RelativePath);
            }
        }

        // Explorer is opened even when some files were skipped. Success is true only when every
        // file was written.
        TryOpenExplorer(previewRoot);
        return new RestoreOperationResult(
            Success: skipped.Count == 0,
            Mode: RestoreMode.ViewOnly,
            Direction: RestoreDirection.Pre,
            BackupPath: null,
            FilesRestored: restored,
            FilesSkipped: skipped,
            Error: skipped.Count == 0 ? null : $"{skipped.Count} file(s) failed to materialize.",
            CompletedAtUtc: DateTime.UtcNow);
    }

    // ---------- HardReplace ----------------------------------------------

    private async Task<RestoreOperationResult> HardReplaceAsync(
        string snapshotId,
        List<SnapshotFileEntry> files,
        IProgress<string>? progress,
        CancellationToken ct)
    {
        // 1. Backup current state of every file we're about to overwrite. If this
        //    fails, abort BEFORE writing — the user must always be able to recover.
        progress?.Report("Creating backup of current state…");
        string? backupPath;
        try
        {
            // The backup covers exactly the absolute paths the write step will target, resolved
            // with the same helper, so a rollback restores every file this run can touch.
            var preApply = new List<string>(files.Count);
            foreach (var fe in files)
                preApply.Add(WorkspacePathHelper.ResolveAbsolute(_workspacePath, fe.RelativePath));

            var label = "pre_snapshot_restore_" + SafeId(snapshotId);
            backupPath = await _backups.CreateBackupAsync(preApply, label, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Any exception here, including cancellation during the backup, ends the restore
            // before a single workspace file is written.
            Debug.WriteLine($"[SnapshotRestoreService] Backup creation failed: {ex.Message}");
            return Failure(RestoreMode.HardReplace,
                "Backup failed — workspace was NOT modified. Reason: " + ex.Message);
        }

        // 2. Restore with bounded parallelism. Per-file failures are collected,
        //    not thrown — partial restore > nothing.
        progress?.Report("Restoring files from snapshot…");
        int restored = 0;
        var skipped = new List<string>();
        var skippedLock = new object();
        // Worker tasks check this flag first, so a task that starts after an abort does nothing.
        bool aborted = false;
        string? abortError = null;

        // Each loop iteration takes a slot before queueing a task, and the task returns it when
        // done. With four slots, at most four writes run at once and the loop waits for a free
        // slot.
        using var sem = new SemaphoreSlim(ParallelDegree, ParallelDegree);
        var tasks = new List<Task>(files.Count);

        try
        {
            foreach (var fe in files)
            {
                // Cancelling while tasks are being queued stops queueing and falls through to the
                // wait and rollback steps below.
                ct.ThrowIfCancellationRequested();
                // If the token is cancelled while waiting for a slot, WaitAsync throws
                // OperationCanceledException, which the catch below turns into an abort.
                await sem.WaitAsync(ct).ConfigureAwait(false);
                tasks.Add(Task.Run(() =>
                {
                    try
                    {
                        if (aborted) return;
                        // Each worker reads its own blob, so no blob data is shared between tasks.
                        var data = _blobs.ReadBlob(fe.BlobHash);
                        if (data is null)
                        {
                            lock (skippedLock) skipped.Add(fe.RelativePath);
                            return;
                        }
                        var abs = WorkspacePathHelper.ResolveAbsolute(_workspacePath, fe.RelativePath);
                        // A false return from the atomic write counts the file as skipped. The
                        // restored counter uses Interlocked, and the skipped list is guarded by
                        // skippedLock, because several workers update them concurrently.
                        if (FileWriteHelper.TryAtomicWrite(abs, data, "SnapshotRestoreService", ct))
                            Interlocked.Increment(ref restored);
                        else
                            lock (skippedLock) skipped.Add(fe.RelativePath);
                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine($"[SnapshotRestoreService] Per-file restore threw: {ex.Message}");
                        lock (skippedLock) skipped.Add(fe.RelativePath);
                    }
                    finally
                    {
                        // Releasing in finally frees the slot on every path, including the early
                        // returns for an abort or a missing blob, so the queueing loop cannot
                        // stall.
                        sem.Release();
                    }
                }, ct));
            }
        }
        catch (OperationCanceledException)
        {
            // Tasks already queued when cancellation hits are not abandoned; they are still
            // awaited below before any rollback.
            aborted = true;
            abortError = "Restore was cancelled.";
        }

        try
        {
            // Waits for every queued task so that no write is still running when the result is
            // built or a rollback starts.
            await Task.WhenAll(tasks).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            aborted = true;
            abortError = "Restore was cancelled.";
        }
        catch (Exception ex)
        {
            // Any other error escaping a task also aborts the run, which triggers the rollback.
            aborted = true;
            abortError = "Unexpected error: " + ex.Message;
            Debug.WriteLine($"[SnapshotRestoreService] WhenAll threw: {ex}");
        }

        // 3. On abort, auto-rollback with the freshly-created backup. Even a
        //    successful restore benefits from having the backup as a recovery
        //    path, so we surface its path either way.
        if (aborted)
        {
            progress?.Report("Rolling back from backup…");
            // CancellationToken.None lets the rollback run to completion even though the caller's
            // token may already be cancelled.
            var rolledBack = await _backups.RestoreFromBackupAsync(backupPath, CancellationToken.None).ConfigureAwait(false);
            return new RestoreOperationResult(
                Success: false,
                Mode: RestoreMode.HardReplace,
                Direction: RestoreDirection.Pre,
                BackupPath: backupPath,
                FilesRestored: restored,
                FilesSkipped: skipped,
                Error: rolledBack
                    ? abortError + " Workspace rolled back from backup."
                    : abortError + " ROLLBACK ALSO FAILED — manual recovery from " + backupPath + " required.",
                CompletedAtUtc: DateTime.UtcNow);
        }

        // Without an abort, skipped files do not trigger a rollback. Success is true only when
        // nothing was skipped, and the backup path is returned either way so the caller can still
        // roll back.
        return new RestoreOperationResult(
            Success: skipped.Count == 0,
            Mode: RestoreMode.HardReplace,
            Direction: RestoreDirection.Pre,
            BackupPath: backupPath,
            FilesRestored: restored,
            FilesSkipped: skipped,
            Error: skipped.Count == 0 ? null : $"{skipped.Count} file(s) were locked or unwritable; original content preserved for those.",
            CompletedAtUtc: DateTime.UtcNow);
    }

    // ---------- NewFolder ------------------------------------------------

    private async Task<RestoreOperationResult> NewFolderAsync(
        string snapshotId,
        List<SnapshotFileEntry> files,
        IProgress<string>? progress,
        CancellationToken ct)
    {
        // Sibling folder under the user's parent dir: <ws_basename>_snapshot_<yyyyMMdd_HHmmss>
        var parentDir = Path.GetDirectoryName(_workspacePath.TrimEnd(Path.DirectorySeparatorChar)) ?? _workspacePath;
        // Trimming a trailing separator first makes GetFileName return the folder name; for
        // "C:\Work\Proj\", the parent is "C:\Work" and the base name is "Proj".
        var baseName = Path.GetFileName(_workspacePath.TrimEnd(Path.DirectorySeparatorChar));
        // The stamp uses local time with second resolution, giving a folder such as
        // "Proj_snapshot_yyyyMMdd_HHmmss" beside the workspace.
        var stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
        var outRoot = Path.Combine(parentDir, $"{baseName}_snapshot_{stamp}");
        // CreateDirectory also succeeds when the folder already exists, so it does not stop the
        // restore in that case.
        Directory.CreateDirectory(outRoot);

        int restored = 0;
        var skipped = new List<string>();

        progress?.Report("Materializing snapshot to new folder…");
        foreach (var fe in files)
        {
            // Cancellation is checked once per file; files written before it stay in the new
            // folder.
            ct.ThrowIfCancellationRequested();

            var data = _blobs.ReadBlob(fe.BlobHash);
            if (data is null)
            {
                skipped.Add(fe.RelativePath);
                continue;
            }

            var outPath = Path.Combine(outRoot, fe.RelativePath.Replace('/', Path.DirectorySeparatorChar));
            try
            {
                var dir = Path.GetDirectoryName(outPath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                await File.WriteAllBytesAsync(outPath, data, ct).ConfigureAwait(false);
                restored++;
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[SnapshotRestoreService] NewFolder write failed for {outPath}: {ex.Message}");
                skipped.Add(fe.RelativePath);
            }
        }

        // Explorer is opened on the new folder regardless of skipped files; a launch failure does
        // not change the result.
        TryOpenExplorer(outRoot);
        return new RestoreOperationResult(
            Success: skipped.Count == 0,
            Mode: RestoreMode.NewFolder,
            Direction: RestoreDirection.Pre,
            BackupPath: null,
            FilesRestored: restored,
            FilesSkipped: skipped,
            Error: skipped.Count == 0 ? null : $"{skipped.Count} file(s) failed to write.",
            CompletedAtUtc: DateTime.UtcNow);
    }

    // ---------- helpers --------------------------------------------------

    /// <summary>Best-effort: launch explorer to <paramref name="folder"/>. Swallows failures.</summary>
    private static void TryOpenExplorer(string folder)
    {
        try
        {
            // The folder is wrapped in quotes so that a path containing spaces reaches Explorer as
            // a single argument.
            System.Diagnostics.Process.Start(new ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = "\"" + folder + "\"",
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            Debug.WriteLine("[SnapshotRestoreService] Failed to open Explorer: " + ex.Message);
        }
    }

    /// <summary>File-system-safe identifier: replaces invalid chars with '_'.</summary>
    private static string SafeId(string id)
    {
        // A null or empty id maps to "unknown", so path building never receives an empty segment.
        if (string.IsNullOrEmpty(id)) return "unknown";
        var sb = new StringBuilder(id.Length);
        foreach (var c in id)
            sb.Append(char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_');
        return sb.ToString();
    }

    /// <summary>Trivial failure constructor used by early bail-outs.</summary>
    private static RestoreOperationResult Failure(RestoreMode mode, string error)
        => new(false, mode, RestoreDirection.Pre, null, 0, Array.Empty<string>(), error, DateTime.UtcNow);
}
