using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace TorteFen.Sync;

/// <summary>
/// Watches a single workspace folder (recursive) for file changes during a task
/// window. Started/stopped explicitly by the UI — never always-on.
/// Coalesces duplicate events for the same path and action within a 200ms
/// window and discards any path that touches the ignore list defined below. Thread-safe;
/// FileSystemWatcher callbacks run on a ThreadPool thread, so all shared state is guarded by <c>_lock</c>.
/// </summary>
public sealed class ContextTracker : IDisposable
{
    /// <summary>Directories whose path segments contain any of these names are ignored entirely.</summary>
    private static readonly HashSet<string> IgnoredDirectorySegments = WorkspaceFileWalker.IgnoredDirectorySegments;

    /// <summary>File extensions that are always ignored regardless of folder.</summary>
    private static readonly HashSet<string> IgnoredFileExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".suo", ".user"
    };

    /// <summary>
    /// Repeats of the same action on the same path within 200 ms count as one change.
    /// </summary>
    private static readonly TimeSpan DedupWindow = TimeSpan.FromMilliseconds(200);

    /// <summary>
    /// <c>_recentEvents</c> is swept for stale keys once it reaches this size, so it cannot
    /// grow without bound during a long session.
    /// </summary>
    private const int DedupPruneThreshold = 512;

    /// <summary>Keys older than this are dropped on a prune sweep.</summary>
    private static readonly TimeSpan DedupPruneAfter = TimeSpan.FromSeconds(5);

    private readonly object _lock = new();
    private readonly List<FileChange> _changes = new();
    /// <summary>
    /// Maps an "action|path" key to its last seen time (UTC). Comparison ignores case.
    /// </summary>
    private readonly Dictionary<string, DateTime> _recentEvents = new(StringComparer.OrdinalIgnoreCase);

    private readonly string _workspacePath;
    private FileSystemWatcher? _watcher;
    private string? _activeIde;
    private bool _disposed;

    public ContextTracker(string workspacePath)
    {
        if (string.IsNullOrWhiteSpace(workspacePath))
            throw new ArgumentException("Workspace path is required.", nameof(workspacePath));
        _workspacePath = workspacePath;
    }

    public bool IsTracking
    {
        // Reads go through the lock because watcher callbacks update the same state from
        // ThreadPool threads.
        get { lock (_lock) return _watcher is not null; }
    }

    public int ChangeCount
    {
        get { lock (_lock) return _changes.Count; }
    }

    public void StartTracking(string ideName)
    {
        // _disposed is checked outside the lock, so this guard is only advisory against a
        // concurrent Dispose.
        if (_disposed) throw new ObjectDisposedException(nameof(ContextTracker));
        if (string.IsNullOrWhiteSpace(ideName)) ideName = "unknown";

        lock (_lock)
        {
            if (_watcher is not null)
            {
                // Already watching the same workspace — just retag the active IDE.
                _activeIde = ideName;
                Debug.WriteLine("[ContextTracker] Re-tagged active IDE: " + ideName);
                return;
            }

            // The IDE is set before the directory check, so a missing workspace leaves the IDE set
            // with no watcher; Record still drops events because the watcher is null.
            _activeIde = ideName;
            if (!Directory.Exists(_workspacePath))
            {
                Debug.WriteLine("[ContextTracker] Workspace missing, skipping watch: " + _workspacePath);
                return;
            }

            try
            {
                // The 64 KB buffer lowers the chance of overflow under bursts of events; on
                // overflow the Error event fires and the lost changes are not recorded.
                var watcher = new FileSystemWatcher(_workspacePath)
                {
                    IncludeSubdirectories = true,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName
                                 | NotifyFilters.Size | NotifyFilters.LastWrite,
                    InternalBufferSize = 64 * 1024
                };
                watcher.Created += OnCreated;
                watcher.Changed += OnChanged;
                watcher.Deleted += OnDeleted;
                watcher.Renamed += OnRenamed;
                watcher.Error   += OnWatcherError;
                // Raising starts only after all handlers are attached, so no early event is
                // missed.
                watcher.EnableRaisingEvents = true;
                _watcher = watcher;
                Debug.WriteLine("[ContextTracker] Watching " + _workspacePath + " for " + ideName);
            }
            catch (Exception ex)
            {
                Debug.WriteLine("[ContextTracker] Start failed for " + _workspacePath + ": " + ex.Message);
                // Clearing the IDE on failure returns the tracker to its idle state.
                _activeIde = null;
            }
        }
    }

    /// <summary>
    /// Stops recording and returns the changes accumulated since the last
    /// StartTracking. The watcher is disposed so no further events flow in until
    /// the next StartTracking. Accumulated state is cleared after this call.
    /// </summary>
    public List<FileChange> StopTracking()
    {
        // After Dispose this returns an empty list instead of throwing, so shutdown paths can call
        // it freely.
        if (_disposed) return new List<FileChange>();

        lock (_lock)
        {
            StopWatcherLocked();
            // A copy is returned so the caller owns it after the internal list is cleared.
            var snapshot = new List<FileChange>(_changes);
            _changes.Clear();
            _recentEvents.Clear();
            _activeIde = null;
            Debug.WriteLine($"[ContextTracker] Stopped, flushing {snapshot.Count} changes");
            return snapshot;
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        // The flag is set before locking, so a second Dispose returns at once.
        _disposed = true;

        lock (_lock)
        {
            StopWatcherLocked();
            _changes.Clear();
            _recentEvents.Clear();
            _activeIde = null;
        }
    }

    /// <summary>Caller MUST hold <c>_lock</c>.</summary>
    private void StopWatcherLocked()
    {
        if (_watcher is null) return;
        try
        {
            // Events are disabled before the handlers are detached so no new callback starts
            // mid-teardown. A callback already running is still caught by the null-watcher check
            // in Record.
            _watcher.EnableRaisingEvents = false;
            _watcher.Created -= OnCreated;
            _watcher.Changed -= OnChanged;
            _watcher.Deleted -= OnDeleted;
            _watcher.Renamed -= OnRenamed;
            _watcher.Error   -= OnWatcherError;
            _watcher.Dispose();
        }
        catch (Exception ex)
        {
            Debug.WriteLine("[ContextTracker] Dispose watcher error: " + ex.Message);
        }
        // Nulled even if disposal threw, so IsTracking reports false and a later StartTracking can
        // build a fresh watcher.
        _watcher = null;
    }

    // ============================================================
    //  Watcher callbacks
    // ============================================================

    private void OnCreated(object sender, FileSystemEventArgs e)
    {
        Debug.WriteLine("[ContextTracker] RAW Created: " + e.FullPath);
        Record(e.FullPath, "created");
    }

    private void OnChanged(object sender, FileSystemEventArgs e)
    {
        Debug.WriteLine("[ContextTracker] RAW Changed: " + e.FullPath);
        Record(e.FullPath, "modified");
    }

    private void OnDeleted(object sender, FileSystemEventArgs e)
    {
        Debug.WriteLine("[ContextTracker] RAW Deleted: " + e.FullPath);
        Record(e.FullPath, "deleted");
    }

    private void OnRenamed(object sender, RenamedEventArgs e)
    {
        // Model a rename as a deletion of the old path plus a creation of the new one.
        Debug.WriteLine("[ContextTracker] RAW Renamed: " + e.OldFullPath + " -> " + e.FullPath);
        // Old path first, so in log order the delete precedes the create.
        Record(e.OldFullPath, "deleted");
        Record(e.FullPath, "created");
    }

    private void OnWatcherError(object sender, ErrorEventArgs e)
    {
        // Errors, including buffer overflow, are only logged; watching is not restarted.
        Debug.WriteLine("[ContextTracker] Watcher error: " + e.GetException().Message);
    }

    /// <summary>
    /// De-dup + ignore + record. Called from FileSystemWatcher's ThreadPool threads.
    /// </summary>
    private void Record(string fullPath, string action)
    {
        if (string.IsNullOrEmpty(fullPath))
        {
            Debug.WriteLine("[ContextTracker] DROP empty path (action=" + action + ")");
            return;
        }
        // Filtering runs before the lock to keep ignored paths (e.g. bin/obj churn) off the lock.
        if (IsIgnored(fullPath))
        {
            Debug.WriteLine($"[ContextTracker] DROP ignored path: {fullPath} ({action})");
            return;
        }

        var now = DateTime.UtcNow;
        var key = action + "|" + fullPath;

        lock (_lock)
        {
            // Catches callbacks still in flight after StopTracking has released the watcher.
            if (_watcher is null)
            {
                Debug.WriteLine($"[ContextTracker] DROP watcher=null: {fullPath} ({action})");
                return;
            }
            var ide = _activeIde;
            if (ide is null)
            {
                Debug.WriteLine($"[ContextTracker] DROP activeIde=null: {fullPath} ({action})");
                return;
            }

            // Only events closer than 200 ms to the previous one are dropped, so a steady stream
            // of saves every 150 ms stays suppressed indefinitely.
            if (_recentEvents.TryGetValue(key, out var last) && (now - last) < DedupWindow)
            {
                _recentEvents[key] = now; // refresh so a storm of saves stays suppressed
                Debug.WriteLine($"[ContextTracker] DROP dedup ({(now - last).TotalMilliseconds:F0}ms): {fullPath} ({action})");
                return;
            }
            // This key gets the current time; it is updated before pruning so it is never seen as
            // stale.
            _recentEvents[key] = now;

            // Keys are (action, path) pairs; pruning is only a leak guard, not correctness-critical.
            PruneRecentEventsLocked(now);

            _changes.Add(new FileChange
            {
                FilePath = fullPath,
                Action = action,
                Timestamp = now,
                ActiveIde = ide
            });
            Debug.WriteLine($"[ContextTracker] KEEP: {fullPath} ({action}, ide={ide}, total={_changes.Count})");
        }
    }

    /// <summary>Caller MUST hold <c>_lock</c>. No-op until the dict is over threshold.</summary>
    private void PruneRecentEventsLocked(DateTime now)
    {
        // The map is swept only once it holds 512 keys, and then only keys older than 5 s are
        // removed.
        if (_recentEvents.Count < DedupPruneThreshold) return;

        // Stale keys are collected first because removing from a Dictionary while enumerating it
        // throws.
        var stale = new List<string>();
        foreach (var kv in _recentEvents)
        {
            if (now - kv.Value > DedupPruneAfter) stale.Add(kv.Key);
        }
        foreach (var key in stale) _recentEvents.Remove(key);
    }

    private bool IsIgnored(string fullPath)
    {
        var ext = Path.GetExtension(fullPath);
        // Extension match ignores case, e.g. "Foo.SUO" is ignored too.
        if (!string.IsNullOrEmpty(ext) && IgnoredFileExtensions.Contains(ext)) return true;

        // Only the segments inside the workspace are checked, so a workspace under a folder named
        // "bin" is still watched.
        foreach (var segment in Path.GetRelativePath(_workspacePath, fullPath).Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar },
                                               StringSplitOptions.RemoveEmptyEntries))
        {
            if (IgnoredDirectorySegments.Contains(segment)) return true;
        }
        return false;
    }
}
