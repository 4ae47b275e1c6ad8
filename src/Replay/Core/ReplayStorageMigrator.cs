/*
 * Moves a workspace's legacy replay folder into the centralized replay root once, with a
 * cross-process file lock guarding the work. EnsureMigrated checks for completion before and after
 * taking the lock. It then copies into a sibling staging folder and checks the copy by file count
 * and total bytes. Next it writes a completion sentinel, renames staging onto the new root and
 * finally deletes the legacy tree. IsMigrationComplete is the shared test that lets concurrent
 * instances skip work another already finished. Nothing touches the legacy tree before the final
 * delete, so any earlier failure leaves it for a later call to retry.
 */
using System.Diagnostics;
using System.IO;
using TorteFen.Core;

namespace TorteFen.Replay.Core;
public static class ReplayStorageMigrator
{
    private const string StagingSuffix = ".migrating";
    private const string CompletionSentinel = ".migration-complete";
    /// <summary>
    /// The lock is polled every 100 ms, so 120 s allows roughly 1200 open attempts before giving
    /// up.
    /// </summary>
    private static readonly TimeSpan LockTimeout = TimeSpan.FromSeconds(120);
    public static void EnsureMigrated(string workspacePath)
    {
        // This returns before GetReplayRoot is called, because that method throws on a blank path.
        if (string.IsNullOrWhiteSpace(workspacePath)) return;
        try
        {
            string legacyRoot = ReplayPaths.GetLegacyReplayRoot(workspacePath);
            string newRoot    = ReplayPaths.GetReplayRoot(workspacePath);
            if (!Directory.Exists(legacyRoot)) return;
            // This is an unlocked fast path and is checked again after the lock is held, since
            // another process may finish while this one waits.
            if (IsMigrationComplete(newRoot)) return;
            // The open stream is the lock itself; it stays held through copy and promotion and is
            // released when disposed.
            using (var lockStream = AcquireMigrationLock(workspacePath))
            {
                if (lockStream == null)
                {
                    Debug.WriteLine(
                        $"[ReplayMigrator] Could not acquire migration lock for {workspacePath}; deferring");
                    return;
                }
                if (IsMigrationComplete(newRoot))
                {
                    Debug.WriteLine("[ReplayMigrator] Migration completed by another instance while waiting for lock");
                    return;
                }
                string staging = newRoot + StagingSuffix;
                // A staging folder left by an interrupted run is removed so the counts compare
                // only this run's copy.
                CleanDirIfExists(staging);
                Debug.WriteLine($"[ReplayMigrator] Migrating {legacyRoot} → {newRoot}");
                var (srcFiles, srcBytes) = CopyTree(legacyRoot, staging);
                var (stagedFiles, stagedBytes) = MeasureTree(staging);

                // The check covers totals only, not content; for example, 10 files/5000 B copied
                // against 9 files/4800 B staged discards staging.
                if (srcFiles != stagedFiles || srcBytes != stagedBytes)
                {
                    Debug.WriteLine(
                        $"[ReplayMigrator] Verify FAILED (src {srcFiles} files/{srcBytes} B vs " +
                        $"staging {stagedFiles} files/{stagedBytes} B) — leaving legacy data in place");
                    CleanDirIfExists(staging);
                    return;
                }
                // The sentinel is written after measuring, so it is not counted, and before the
                // rename, so the new root appears complete the moment it exists.
                File.WriteAllText(Path.Combine(staging, CompletionSentinel), "ok");
                if (Directory.Exists(newRoot))
                {
                    if (IsMigrationComplete(newRoot))
                    {
                        Debug.WriteLine("[ReplayMigrator] New root completed during copy; discarding staging");
                        CleanDirIfExists(staging);
                        return;
                    }
                    // A partial, incomplete root is removed because Directory.Move fails when the
                    // destination already exists.
                    CleanDirIfExists(newRoot);
                }
                // The storage base may not exist yet on the first migration.
                Directory.CreateDirectory(Path.GetDirectoryName(newRoot)!);
                Directory.Move(staging, newRoot);
                Debug.WriteLine($"[ReplayMigrator] Promoted staging → {newRoot} ({stagedFiles} files, {stagedBytes} B)");
                // The legacy tree is deleted only after promotion succeeds; later calls then
                // return early because the new root is complete.
                TryDeleteLegacy(legacyRoot);
            }
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[ReplayMigrator] Migration failed (non-fatal): {ex.Message}");
        }
    }

    /// <summary>
    /// True when this centralized root represents "fully migrated". Two
    /// signals are accepted, either of which marks the root as complete:
    ///   (a) Explicit sentinel: &lt;ReplayRoot&gt;/.migration-complete exists.
    ///       This is the canonical signal written by EnsureMigrated.
    ///   (b) Implicit: turns.jsonl exists and is non-empty. This catches the
    ///       normal post-migration state where at least one turn has been
    ///       written after the migrator ran.
    /// </summary>
    private static bool IsMigrationComplete(string root)
    {
        if (!Directory.Exists(root)) return false;
        if (File.Exists(Path.Combine(root, CompletionSentinel))) return true;
        string turnsPath = Path.Combine(root, "turns.jsonl");
        try
        {
            // Either the sentinel or a non-empty turns.jsonl counts as complete; an I/O error
            // reading the length counts as not complete.
            return File.Exists(turnsPath) && new FileInfo(turnsPath).Length > 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Acquires an exclusive lock on a per-workspace lock file outside the
    /// replay root. Uses GetMigrationLockPath, which is never inside the
    /// legacy or centralized root, so it cannot collide with root rename
    /// operations.
    /// </summary>
    private static FileStream? AcquireMigrationLock(string workspacePath)
    {
        try
        {
            string lockPath = ReplayPaths.GetMigrationLockPath(workspacePath);
            Directory.CreateDirectory(Path.GetDirectoryName(lockPath)!);
            DateTime deadline = DateTime.UtcNow + LockTimeout;
            while (DateTime.UtcNow < deadline)
            {
                try
                {
                    // FileShare.None makes any concurrent open throw IOException; the lock file
                    // stays on disk, and only the open handle matters.
                    return new FileStream(
                        lockPath,
                        FileMode.OpenOrCreate,
                        FileAccess.ReadWrite,
                        FileShare.None);
                }
                catch (IOException)
                {
                    // Another process holds the lock. Wait and retry.
                    try { System.Threading.Thread.Sleep(100); } catch { }
                }
            }
            // The deadline passed without the lock being acquired, so the caller defers.
            return null;
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[ReplayMigrator] Lock acquire failed: {ex.Message}");
            return null;
        }
    }
    private static (int Files, long Bytes) CopyTree(string src, string dst)
    {
        Directory.CreateDirectory(dst);
        int files = 0;
        long bytes = 0;
        // Directories are created first so that empty ones are copied too.
        foreach (string dir in Directory.EnumerateDirectories(src, "*", SearchOption.AllDirectories))
        {
            string rel = Path.GetRelativePath(src, dir);
            Directory.CreateDirectory(Path.Combine(dst, rel));
        }
        foreach (string file in Directory.EnumerateFiles(src, "*", SearchOption.AllDirectories))
        {
            string rel = Path.GetRelativePath(src, file);
            string target = Path.Combine(dst, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target, overwrite: true);
            files++;
            // Bytes are taken from the source file, so they can be compared against MeasureTree
            // over staging.
            bytes += new FileInfo(file).Length;
        }
        return (files, bytes);
    }

    private static (int Files, long Bytes) MeasureTree(string root)
    {
        int files = 0;
        long bytes = 0;
        foreach (string f in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
        {
            files++;
            bytes += new FileInfo(f).Length;
        }
        return (files, bytes);
    }
    /// <summary>
    /// Failures are only logged; if deleting the new root fails, the later Move throws and the
    /// outer handler catches it.
    /// </summary>
    private static void CleanDirIfExists(string dir)
    {
        try
        {
            if (Directory.Exists(dir))
                Directory.Delete(dir, recursive: true);
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[ReplayMigrator] Clean '{dir}' failed: {ex.Message}");
        }
    }

    private static void TryDeleteLegacy(string legacyRoot)
    {
        try
        {
            Directory.Delete(legacyRoot, recursive: true);
            Debug.WriteLine($"[ReplayMigrator] Deleted legacy {legacyRoot}");
        }
        catch (Exception ex)
        {
            // A leftover legacy folder does not cause a second migration, since the completed new
            // root makes later calls return early.
            Debug.WriteLine($"[ReplayMigrator] Legacy delete failed (harmless leftover): {ex.Message}");
        }
    }
}
