using System.Diagnostics;
using System.IO;
using System.Text;
using TorteFen.Replay.Core;

namespace TorteFen.Replay.Services;

/// <summary>
/// Outcome of a restore operation. Immutable record returned to the UI layer
/// so the caller can decide how to present the result (toast / dialog / etc.).
/// </summary>
/// <param name="Success">True when every requested file landed where intended.</param>
/// <param name="Mode">The restore mode that was applied.</param>
/// <param name="Direction">Whether we restored the pre- or post-turn state.</param>
/// <param name="BackupPath">Path to the auto-backup zip, or null for non-destructive modes.</param>
/// <param name="FilesRestored">Number of files successfully written (-1 when a rollback succeeded and the count is unknown).</param>
/// <param name="FilesSkipped">Relative paths of files left as-is (usually because they were locked).</param>
/// <param name="Error">Human-readable error when <paramref name="Success"/> is false; null otherwise.</param>
/// <param name="CompletedAtUtc">Timestamp the operation finished.</param>
public sealed record RestoreOperationResult(
    bool Success,
    RestoreMode Mode,
    RestoreDirection Direction,
    string? BackupPath,
    int FilesRestored,
    IReadOnlyList<string> FilesSkipped,
    string? Error,
    DateTime CompletedAtUtc);

/// <summary>
/// Restores workspace files to the state recorded at a specific turn.
/// </summary>
/// <remarks>
/// Depends on <see cref="CheckpointStore"/> being populated for the turn.
/// Three modes, picked by the caller via <see cref="RestoreMode"/>:
/// <list type="bullet">
/// <item><description><b>ViewOnly:</b> materialize the snapshot under the replay root's <c>preview\{turnId}\{pre|post}\</c> folder
/// and open Windows Explorer. No source files are changed — zero risk, good for "just show me what it was".</description></item>
/// <item><description><b>HardReplace:</b> the headliner. Auto-creates a rollback zip first, then atomically
/// replaces every workspace file with the snapshot content using per-file retry for lock contention.
/// Up to 3 retries with 500 ms intervals; after exhaustion we skip the file but preserve the original.</description></item>
/// <item><description><b>NewFolder:</b> materialize into <c>{WORKSPACE}_replay_{YYYYMMDD_HHmmss}/</c> next to
/// the workspace and open Explorer. No source files changed — pure safe preview.</description></item>
/// </list>
/// </remarks>
public sealed class RestoreService
{
    private const int ParallelDegree = 4;

    private readonly string _workspacePath;
    private readonly CheckpointStore _checkpoints;
    private readonly BackupService _backups;

    /// <summary>
    /// Wires up the restore flow. <paramref name="workspacePath"/> must be the absolute
    /// workspace root whose relative paths the checkpoint references.
    /// </summary>
    public RestoreService(string workspacePath, CheckpointStore checkpoints, BackupService backups)
    {
        // A whitespace-only root is rejected because every output path and the prefix filter are
        // built from it.
        if (string.IsNullOrWhiteSpace(workspacePath))
            throw new ArgumentException("Workspace path is required.", nameof(workspacePath));
        _workspacePath = workspacePath;
        _checkpoints = checkpoints ?? throw new ArgumentNullException(nameof(checkpoints));
        _backups = backups ?? throw new ArgumentNullException(nameof(backups));
    }

    /// <summary>
    /// Restores the workspace to the <paramref name="direction"/> state of
    /// <paramref name="turnId"/>, applying <paramref name="mode"/> semantics.
    /// </summary>
    /// <param name="turnId">Replay turn id whose checkpoint to look up.</param>
    /// <param name="direction">Pre (state before the turn) or Post (state after).</param>
    /// <param name="mode">How to apply — ViewOnly, HardReplace, or NewFolder.</param>
    /// <param name="progress">Optional progress sink for status messages.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>
    /// A <see cref="RestoreOperationResult"/> — check <c>Success</c> and <c>Error</c>
    /// to decide how to notify the user. Never throws on expected I/O failures
    /// (failures are collected into <c>FilesSkipped</c> or <c>Error</c>).
    /// </returns>
    public async Task<RestoreOperationResult> RestoreAsync(
        string turnId,
        RestoreDirection direction,
        RestoreMode mode,
        IProgress<string>? progress = null,
        CancellationToken ct = default)
    {
        // The license check runs before the checkpoint is loaded, so a refused restore does no
        // I/O.
        if (!Licensing.LicenseGate.CanRestore())
            return Failure(mode, direction, "Restore unavailable (license limit)");

        progress?.Report("Loading checkpoint…");
        var cp = await _checkpoints.LoadAsync(turnId, ct).ConfigureAwait(false);
        // A missing checkpoint is reported as a failure result rather than thrown, in keeping with
        // the no-throw contract.
        if (cp is null)
            return Failure(mode, direction, $"Checkpoint not available for turn {turnId}.");

        // Filter to files that have the requested direction populated.
        var files = new List<LoadedCheckpointFile>(cp.Files.Count);
        foreach (var f in cp.Files)
        {
            // An empty relative path would resolve to the output root itself, so such entries are
            // dropped.
            if (string.IsNullOrEmpty(f.RelativePath)) continue;
            // For paths that fall outside our workspace, skip — defense-in-depth
            // against any future caller that wires in a different workspace root.
            if (f.AbsolutePath is not null && !f.AbsolutePath.StartsWith(_workspacePath, StringComparison.OrdinalIgnoreCase))
                continue;
            // Pre and Post are filtered differently. Pre accepts any status except
            // Unreconstructable, while Post accepts only Captured.
            if (direction == RestoreDirection.Pre)
            {
                // After this filter the chosen content is never null, which is what the later
                // `content!` uses rely on.
                if (f.PreContent is null) continue;              // pre-state not captured → can't restore
                if (f.PreStatus == ReconstructionStatus.Unreconstructable) continue;
            }
            else
            {
                if (f.PostContent is null) continue;
                if (f.PostStatus != PostStateStatus.Captured) continue;
            }
            files.Add(f);
        }

        // Returning here comes before any mode runs, so no preview folder, backup or sibling
        // folder is created when nothing can be restored.
        if (files.Count == 0)
            return Failure(mode, direction, $"No files are restorable in this direction ({direction}).");

        return mode switch
        {
            RestoreMode.ViewOnly     => await RestoreViewOnlyAsync(turnId, direction, files, progress, ct).ConfigureAwait(false),
            RestoreMode.HardReplace  => await RestoreHardReplaceAsync(turnId, direction, files, progress, ct).ConfigureAwait(false),
            RestoreMode.NewFolder    => await RestoreNewFolderAsync(turnId, direction, files, progress, ct).ConfigureAwait(false),
            _                        => Failure(mode, direction, $"Unknown restore mode {mode}.")
        };
    }

    /// <summary>
    /// Restores from a previously-created backup zip (used by the "Rollback to backup" user action).
    /// </summary>
    public async Task<RestoreOperationResult> RollbackAsync(string backupZipPath, CancellationToken ct = default)
    {
        // Restore-from-backup returns false on partial failures; propagate that to the UI.
        var success = await _backups.RestoreFromBackupAsync(backupZipPath, ct).ConfigureAwait(false);
        // FilesRestored is -1 on success because the backup restore reports only a bool and not a
        // count; 0 marks a failure.
        return new RestoreOperationResult(
            success, RestoreMode.HardReplace, RestoreDirection.Pre, backupZipPath,
            FilesRestored: success ? -1 : 0, FilesSkipped: Array.Empty<string>(),
            Error: success ? null : "Rollback partially failed — some files may not have been restored. Check log.",
            CompletedAtUtc: DateTime.UtcNow);
    }

    // ---- Mode implementations ----

    private async Task<RestoreOperationResult> RestoreViewOnlyAsync(
        string turnId, RestoreDirection direction,
        List<LoadedCheckpointFile> files,
        IProgress<string>? progress, CancellationToken ct)
    {
        var replayRoot = ReplayPaths.GetReplayRoot(_workspacePath);
        // The turn id is sanitized because it becomes a directory name. Repeated previews of the
        // same turn and direction overwrite the same folder.
        var previewRoot = Path.Combine(replayRoot, "preview", SafeId(turnId));
        var leg = direction == RestoreDirection.Pre ? "pre" : "post";
        var targetRoot = Path.Combine(previewRoot, leg);

        Directory.CreateDirectory(targetRoot);

        var restored = 0;
        var skipped = new List<string>();
        progress?.Report("Writing preview files…");

        foreach (var f in files)
        {
            ct.ThrowIfCancellationRequested();
            var content = direction == RestoreDirection.Pre ? f.PreContent : f.PostContent;
            var rel = f.RelativePath.Replace('/', Path.DirectorySeparatorChar);
            var outPath = Path.Combine(targetRoot, rel);
            try
            {
                var dir = Path.GetDirectoryName(outPath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                // Per-file failures are collected instead of aborting, because nothing in the
                // workspace is touched in this mode.
                await File.WriteAllTextAsync(outPath, content!, ct).ConfigureAwait(false);
                restored++;
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[RestoreService] ViewOnly write failed for {outPath}: {ex.Message}");
                skipped.Add(f.RelativePath);
            }
        }

        // Explorer opens even when some files failed, so the user can see what did land.
        TryOpenExplorer(targetRoot);

        return new RestoreOperationResult(
            Success: skipped.Count == 0,
            Mode: RestoreMode.ViewOnly,
            Direction: direction,
            BackupPath: null,
            FilesRestored: restored,
            FilesSkipped: skipped,
            Error: skipped.Count == 0 ? null : $"{skipped.Count} file(s) failed to materialize. Check log.",
            CompletedAtUtc: DateTime.UtcNow);
    }

    private async Task<RestoreOperationResult> RestoreHardReplaceAsync(
        string turnId, RestoreDirection direction,
        List<LoadedCheckpointFile> files,
        IProgress<string>? progress, CancellationToken ct)
    {
        // Step 1 — backup FIRST. If this fails we abort without touching anything.
        progress?.Report("Creating backup…");
        // For example, turn "t/1" restored to Pre gives "pre_restore_pre_t_1".
        var backupName = "pre_restore_" + (direction == RestoreDirection.Pre ? "pre" : "post") + "_" + SafeId(turnId);
        string backupPath;
        try
        {
            // Backup failure means abort before writing a single byte.
            // Workspace must always be provably untouched if we cannot save a rollback.
            var absPaths = new List<string>(files.Count);
            foreach (var f in files) absPaths.Add(f.AbsolutePath);
            // The backup covers exactly the files about to be overwritten, so a rollback restores
            // those and touches nothing else.
            backupPath = await _backups.CreateBackupAsync(absPaths, backupName, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[RestoreService] Backup creation failed: {ex.Message}");
            return Failure(RestoreMode.HardReplace, direction,
                "Backup failed — workspace was NOT modified. Reason: " + ex.Message);
        }

        // Step 2 — atomic write each file with per-file retry for lock contention.
        progress?.Report("Restoring files…");
        var restored = 0;
        var skipped = new List<string>();
        var skippedLock = new object();
        // Track abort. On cancellation or an unexpected error we roll back so
        // the workspace is never left half-written. Files that could not be
        // written are individual per-file misses and do NOT trigger rollback.
        var aborted = false;
        string? abortError = null;

        using var sem = new SemaphoreSlim(ParallelDegree, ParallelDegree);
        var tasks = new List<Task>(files.Count);

        try
        {
            foreach (var f in files)
            {
                ct.ThrowIfCancellationRequested();
                // The semaphore allows at most ParallelDegree (4) writes at once. The loop waits
                // here before queuing the next file, so no more than four tasks are pending at any
                // time.
                await sem.WaitAsync(ct).ConfigureAwait(false);

                // Passing ct to Task.Run means a task not yet started when cancellation fires is
                // cancelled without running its body. Task.WhenAll then surfaces that as an
                // OperationCanceledException, which is caught below.
                tasks.Add(Task.Run(() =>
                {
                    try
                    {
                        // Tasks that are already queued check this before writing, so once the
                        // loop has stopped on cancellation, queued work adds nothing more that the
                        // rollback must undo.
                        if (aborted) return;   // the operation is already being aborted
                        var content = direction == RestoreDirection.Pre ? f.PreContent : f.PostContent;
                        // Atomic write: on failure after retries the original content is kept
                        // and the file is reported as skipped.
                        if (FileWriteHelper.TryAtomicWrite(f.AbsolutePath, content!, "RestoreService", ct, FileWriteHelper.DefaultLockRetryCount, FileWriteHelper.DefaultLockRetryDelayMs))
                        {
                            // Interlocked is needed because up to four tasks increment this
                            // counter at the same time.
                            Interlocked.Increment(ref restored);
                        }
                        else
                        {
                            // List<T> is not thread-safe; every add from a worker goes through
                            // skippedLock.
                            lock (skippedLock) skipped.Add(f.RelativePath);
                        }
                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine($"[RestoreService] Per-file restore threw: {ex.Message}");
                        lock (skippedLock) skipped.Add(f.RelativePath);
                    }
                    finally
                    {
                        // Releasing in finally frees the slot even when the write throws;
                        // otherwise the loop would block on WaitAsync for good after four
                        // failures.
                        sem.Release();
                    }
                }, ct));
            }
        }
        catch (OperationCanceledException)
        {
            aborted = true;
            abortError = "Restore was cancelled.";
        }

        try
        {
            await Task.WhenAll(tasks).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            aborted = true;
            abortError = "Restore was cancelled.";
        }
        catch (Exception ex)
        {
            aborted = true;
            abortError = "Unexpected error during restore: " + ex.Message;
            Debug.WriteLine($"[RestoreService] WhenAll threw: {ex}");
        }

        // Only cancellation or an unexpected error reach here. Files skipped by TryAtomicWrite
        // keep their original content and do not trigger a rollback.
        if (aborted)
        {
            // Roll back from the backup we just created so the workspace
            // is fully consistent — either every file reflects the target turn,
            // or none of them do.
            progress?.Report("Rolling back from backup…");
            // CancellationToken.None is used because ct is usually already cancelled at this
            // point, and a cancelled rollback would leave the workspace half-written.
            var rolledBack = await _backups.RestoreFromBackupAsync(backupPath, ct: CancellationToken.None).ConfigureAwait(false);
            return new RestoreOperationResult(
                Success: false,
                Mode: RestoreMode.HardReplace,
                Direction: direction,
                BackupPath: backupPath,
                FilesRestored: restored,
                FilesSkipped: skipped,
                Error: rolledBack
                    ? (abortError + " Workspace rolled back from backup.")
                    : (abortError + " ROLLBACK ALSO FAILED — workspace may be in inconsistent state. See log + manual rollback from " + backupPath + "."),
                CompletedAtUtc: DateTime.UtcNow);
        }

        // Success needs every file written. A partial result still carries BackupPath so the user
        // can roll back.
        return new RestoreOperationResult(
            Success: skipped.Count == 0,
            Mode: RestoreMode.HardReplace,
            Direction: direction,
            BackupPath: backupPath,
            FilesRestored: restored,
            FilesSkipped: skipped,
            Error: skipped.Count == 0 ? null : $"{skipped.Count} file(s) were locked or unwritable and were skipped. Original content preserved for those.",
            CompletedAtUtc: DateTime.UtcNow);
    }

    private async Task<RestoreOperationResult> RestoreNewFolderAsync(
        string turnId, RestoreDirection direction,
        List<LoadedCheckpointFile> files,
        IProgress<string>? progress, CancellationToken ct)
    {
        // Trailing separators are trimmed first, since otherwise GetDirectoryName would return the
        // workspace itself and GetFileName would return "". For example, "C:\work\proj\" gives
        // parent "C:\work" and leaf "proj", so the output is "C:\work\proj_replay_{ts}".
        var parentDir = Path.GetDirectoryName(_workspacePath.TrimEnd(Path.DirectorySeparatorChar)) ?? _workspacePath;
        var workspaceLeaf = Path.GetFileName(_workspacePath.TrimEnd(Path.DirectorySeparatorChar));
        // This uses local time at one-second resolution, so two runs within the same second write
        // into the same folder.
        var ts = DateTime.Now.ToString("yyyyMMdd_HHmmss");
        var outRoot = Path.Combine(parentDir, $"{workspaceLeaf}_replay_{ts}");

        // CreateDirectory succeeds when the folder already exists, so a reused name merges into it
        // instead of failing.
        Directory.CreateDirectory(outRoot);

        var restored = 0;
        var skipped = new List<string>();
        progress?.Report("Materializing snapshot…");

        foreach (var f in files)
        {
            ct.ThrowIfCancellationRequested();
            var content = direction == RestoreDirection.Pre ? f.PreContent : f.PostContent;
            var rel = f.RelativePath.Replace('/', Path.DirectorySeparatorChar);
            var outPath = Path.Combine(outRoot, rel);
            try
            {
                var dir = Path.GetDirectoryName(outPath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                await File.WriteAllTextAsync(outPath, content!, ct).ConfigureAwait(false);
                restored++;
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[RestoreService] NewFolder write failed for {outPath}: {ex.Message}");
                skipped.Add(f.RelativePath);
            }
        }

        TryOpenExplorer(outRoot);

        return new RestoreOperationResult(
            Success: skipped.Count == 0,
            Mode: RestoreMode.NewFolder,
            Direction: direction,
            BackupPath: null,
            FilesRestored: restored,
            FilesSkipped: skipped,
            Error: skipped.Count == 0 ? null : $"{skipped.Count} file(s) failed to write. Check log.",
            CompletedAtUtc: DateTime.UtcNow);
    }

    // ---- Shell / file helpers ----

    private static void TryOpenExplorer(string folder)
    {
        // Opening Explorer is a nicety, not a contract. Failure is logged but doesn't fail the operation.
        try
        {
            System.Diagnostics.Process.Start(new ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = $"\"{folder}\"",
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[RestoreService] Failed to open Explorer at {folder}: {ex.Message}");
        }
    }

    /// <summary>
    /// This maps every character except letters, digits, '-' and '_' to '_', so "ab:c/1" becomes
    /// "ab_c_1". Distinct ids can collide, and null or empty becomes "unknown".
    /// </summary>
    private static string SafeId(string id)
    {
        if (string.IsNullOrEmpty(id)) return "unknown";
        var sb = new StringBuilder(id.Length);
        foreach (var ch in id)
            sb.Append(char.IsLetterOrDigit(ch) || ch == '-' || ch == '_' ? ch : '_');
        return sb.ToString();
    }

    /// <summary>
    /// Failure results never carry a backup path, because every caller of this helper returns
    /// before a backup exists.
    /// </summary>
    internal static RestoreOperationResult Failure(RestoreMode mode, RestoreDirection direction, string error)
        => new(
            Success: false,
            Mode: mode,
            Direction: direction,
            BackupPath: null,
            FilesRestored: 0,
            FilesSkipped: Array.Empty<string>(),
            Error: error,
            CompletedAtUtc: DateTime.UtcNow);
}
