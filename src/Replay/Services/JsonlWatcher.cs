using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using TorteFen.Replay.Adapters;
using TorteFen.Replay.Core;

namespace TorteFen.Replay.Services
{
    /// <summary>
    /// Watches the IDE session JSONL files for appended entries and completes TurnRecords.
    /// Uses FileSystemWatcher (event-driven).
    /// Incremental byte offsets guarantee a file is only parsed once per append.
    /// </summary>
    public sealed class JsonlWatcher : IDisposable
    {
        /// <summary>
        /// Guards parsers, states and watchers; callbacks arrive on FileSystemWatcher threads while
        /// Poll, Initialize and Dispose run on callers' threads, so every touch of shared state
        /// happens under this lock.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Keys compare case-insensitively so a watcher event whose path differs only in letter
        /// case from a parser-reported path still finds the same state.
        /// </summary>
        private readonly Dictionary<string, WatchState> _states = new Dictionary<string, WatchState>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, FileSystemWatcher> _watchers = new Dictionary<string, FileSystemWatcher>(StringComparer.OrdinalIgnoreCase);
        private readonly List<IIdeDetailParser> _parsers = new List<IIdeDetailParser>();
        private string _workspacePath;
        private ResumeOffsetProvider _resumeOffset;
        private bool _disposed;

        /// <summary>
        /// Idle window before a pending turn is force-flushed into a CompletionRecord. This covers JSONL formats
        /// without a recognisable end marker, aborted turns, and IDE shutdown mid-turn.
        /// Work in progress keeps writing new JSONL lines, which keeps LastWriteTimeUtc fresh and resets the gate.
        /// </summary>
        private static readonly TimeSpan IdleThreshold = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Raised for every completed turn and for pending snapshots of the IDE's current open turn, so
        /// consumers can update by tool-call arrival instead of waiting for the turn to finish.
        /// </summary>
        public event Action<TurnRecord> TurnCompleted;

        /// <summary>
        /// (Re)point the watcher at a workspace and the provided parsers. Safe to call repeatedly;
        /// only newly discovered paths/watchers are instantiated, existing state is preserved.
        /// </summary>
        /// <param name="resumeOffset">Optional callback that returns a persisted resume offset for (ideName, sessionPath),
        /// or 0 if there is no baseline. A positive value becomes the starting read offset for a newly tracked
        /// session file. Pass null to start every new file at offset 0.</param>
        public void Initialize(string workspacePath, IEnumerable<IIdeDetailParser> parsers, ResumeOffsetProvider resumeOffset = null)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(JsonlWatcher));
            // A null parser set leaves the previous workspace, parsers and resume callback in
            // place rather than clearing them.
            if (parsers == null) return;

            // Records are collected under the lock and raised only after it is released, so a
            // subscriber that calls back into the watcher cannot deadlock.
            var emitted = new List<TurnRecord>();
            lock (_lock)
            {
                _workspacePath = workspacePath;
                _resumeOffset = resumeOffset;
                // Parsers are replaced wholesale, but existing WatchState entries keep the parser
                // they were created with and their current offsets.
                _parsers.Clear();
                _parsers.AddRange(parsers);

                // 1) Ensure directory-level watcher for each parser's watch roots (broad coverage).
                foreach (var p in _parsers)
                {
                    foreach (var dir in SafeGetWatchRoots(p, workspacePath))
                    {
                        if (string.IsNullOrEmpty(dir)) continue;
                        EnsureWatcherLocked(dir);
                    }
                }

                // 2) Ensure a state entry for each currently-known session path,
                //    and ensure the containing directory has a watcher even if it sits
                //    outside the parser's declared watch roots.
                foreach (var p in _parsers)
                {
                    foreach (var path in SafeGetPaths(p, workspacePath))
                    {
                        if (string.IsNullOrEmpty(path)) continue;
                        EnsureStateLocked(p, path);
                        var dir = Path.GetDirectoryName(path);
                        if (!string.IsNullOrEmpty(dir)) EnsureWatcherLocked(dir);
                    }
                }

                // 3) Do an initial read pass so entries already in files aren't skipped by offset.
                foreach (var st in _states.Values)
                    ProcessLocked(st, emitted);
            }

            FireEmitted(emitted);
        }

        private static IEnumerable<string> SafeGetWatchRoots(IIdeDetailParser parser, string workspacePath)
        {
            // A failing parser contributes no roots instead of aborting setup for the other
            // parsers.
            try { return parser.GetWatchRoots(workspacePath); }
            catch (Exception ex)
            {
                Debug.WriteLine($"[JsonlWatcher] GetWatchRoots failed for {parser.IdeName}: {ex.Message}");
                return Array.Empty<string>();
            }
        }

        /// <summary>
        /// Caller must hold _lock. Adds a per-path WatchState if missing, seeding the offset from
        /// the resume-offset callback (if any) so the very first ProcessLocked pass picks up where
        /// the persisted baseline left off.
        /// </summary>
        private void EnsureStateLocked(IIdeDetailParser parser, string path)
        {
            // An existing state is never reseeded, so calling Initialize again cannot rewind a
            // file that has already advanced past its baseline.
            if (_states.ContainsKey(path)) return;
            var st = new WatchState(parser, path);
            if (_resumeOffset != null)
            {
                try
                {
                    long seed = _resumeOffset(parser.IdeName, path);
                    // Zero or negative seeds are ignored and the file is read from the start.
                    if (seed > 0) st.Offset = seed;
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine($"[JsonlWatcher] ResumeOffsetProvider threw for {parser.IdeName}@{path}: {ex.Message}");
                }
            }
            _states[path] = st;
        }

        /// <summary>Caller must hold _lock.</summary>
        private void EnsureWatcherLocked(string dir)
        {
            // Directories that are missing now are not retried here; they get a watcher only when
            // a later Initialize finds them present.
            if (_watchers.ContainsKey(dir)) return;
            if (!Directory.Exists(dir))
            {
                Debug.WriteLine($"[JsonlWatcher] Skip missing dir: {dir}");
                return;
            }

            try
            {
                // Subdirectories are included so session files created in nested folders after
                // startup still raise events.
                var w = new FileSystemWatcher(dir, "*.jsonl")
                {
                    IncludeSubdirectories = true,
                    NotifyFilter = NotifyFilters.FileName
                                   | NotifyFilters.Size
                                   | NotifyFilters.LastWrite,
                    InternalBufferSize = 64 * 1024,
                };
                w.Changed += OnFileEvent;
                w.Created += OnFileEvent;
                w.Renamed += OnFileRenamed;
                w.Error   += OnWatcherError;
                w.EnableRaisingEvents = true;
                _watchers[dir] = w;
                Debug.WriteLine($"[JsonlWatcher] Watching dir: {dir}");
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[JsonlWatcher] Watcher start failed for {dir}: {ex.Message}");
            }
        }

        private void OnFileEvent(object sender, FileSystemEventArgs e)   => HandlePath(e.FullPath);
        /// <summary>
        /// A rename is handled as a change at the new path, which covers tools that write to a
        /// temporary file and rename it into place.
        /// </summary>
        private void OnFileRenamed(object sender, RenamedEventArgs e)    => HandlePath(e.FullPath);
        private void OnWatcherError(object sender, ErrorEventArgs e)
            => Debug.WriteLine($"[JsonlWatcher] Watcher error: {e.GetException().Message}");

        /// <summary>Event entry point. Looks up or rebinds state under lock, processes appended bytes, and emits TurnRecords.</summary>
        private void HandlePath(string fullPath)
        {
            if (_disposed || string.IsNullOrEmpty(fullPath)) return;
            // Only JSONL files are interesting to us.
            if (!fullPath.EndsWith(".jsonl", StringComparison.OrdinalIgnoreCase)) return;

            var emitted = new List<TurnRecord>();
            lock (_lock)
            {
                // Rechecked under the lock because Dispose may have run between the first check
                // and taking the lock.
                if (_disposed) return;
                if (!_states.TryGetValue(fullPath, out var st))
                {
                    // New file that we haven't seen before (e.g. new session started after watcher init).
                    // Try to find a parser that claims this path via GetSessionPaths.
                    if (_workspacePath == null) return;
                    foreach (var p in _parsers)
                    {
                        // Session paths are re-queried on every event for an untracked file, so
                        // each such event costs one directory lookup per parser.
                        var paths = SafeGetPaths(p, _workspacePath);
                        bool claimed = false;
                        foreach (var known in paths)
                        {
                            if (!string.Equals(known, fullPath, StringComparison.OrdinalIgnoreCase)) continue;
                            EnsureStateLocked(p, fullPath);
                            claimed = true;
                            break;
                        }
                        // Only the first parser that claims the path gets to own it.
                        if (claimed && _states.TryGetValue(fullPath, out var fresh))
                        {
                            ProcessLocked(fresh, emitted);
                            break; // already handled
                        }
                    }
                }
                else
                {
                    ProcessLocked(st, emitted);
                }
            }

            FireEmitted(emitted);
        }

        private static void ProcessLocked(WatchState st, List<TurnRecord> emitted)
        {
            try
            {
                if (!File.Exists(st.Path)) return;

                // The parser reports the offset it actually consumed, which may stop short of the
                // end when a line is only half written, so that line is read again whole next
                // time.
                var newEntries = st.Parser.ReadNewEntries(st.Path, st.Offset, out var newOffset);
                foreach (var e in newEntries)
                {
                    st.Buffer.Add(e);
                }
                st.Offset = newOffset;

                // One append can finish several turns, so completion is retried until the parser
                // returns null; the parser is expected to remove consumed entries from the buffer,
                // or this loop never ends.
                while (true)
                {
                    TurnRecord turn;
                    try
                    {
                        turn = st.Parser.TryCompleteTurn(st.Buffer);
                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine($"[JsonlWatcher] TryCompleteTurn threw for {st.Parser.IdeName}: {ex.Message}");
                        // A throwing parser leaves the buffer as it is, so the same entries are
                        // retried on the next event or poll.
                        break;
                    }
                    if (turn == null) break;
                    emitted.Add(turn);
                }

                if (st.Buffer.Count == 0)
                {
                    st.LastPendingId = null;
                    return;
                }

                DateTime lastWrite;
                try { lastWrite = File.GetLastWriteTimeUtc(st.Path); }
                catch { lastWrite = DateTime.UtcNow; }
                // Example: last write at 12:00:00 and now 12:00:31 gives 31 s, at or over the 30 s
                // threshold, so the open turn is flushed as complete.
                bool isIdle = (DateTime.UtcNow - lastWrite) >= IdleThreshold;

                if (!isIdle)
                {
                    EmitPendingSnapshotLocked(st, emitted);
                    return;
                }

                TryFlushIdleTurnLocked(st, emitted);
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[JsonlWatcher] Process failed for {st.Path}: {ex.Message}");
            }
        }

        private static void EmitPendingSnapshotLocked(WatchState st, List<TurnRecord> emitted)
        {
            try
            {
                var pending = st.Parser.BuildPendingSnapshot(st.Buffer);
                if (pending == null) return;
                // A snapshot is re-emitted only when its id, end offset or edit count has changed;
                // repeated events with no new content produce nothing.
                if (st.LastPendingId == pending.Id &&
                    st.LastPendingOffsetEnd == pending.OffsetEnd &&
                    st.LastPendingEditOpCount == pending.EditOps.Count)
                {
                    return;
                }

                emitted.Add(pending);
                st.LastPendingId = pending.Id;
                st.LastPendingOffsetEnd = pending.OffsetEnd;
                st.LastPendingEditOpCount = pending.EditOps.Count;
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[JsonlWatcher] BuildPendingSnapshot threw for {st.Parser.IdeName}: {ex.Message}");
            }
        }

        private static void TryFlushIdleTurnLocked(WatchState st, List<TurnRecord> emitted)
        {
            try
            {
                var flushed = st.Parser.FlushPendingTurn(st.Buffer);
                if (flushed == null)
                {
                    // Clearing only the id is enough to force the next snapshot out, because the
                    // comparison needs all three values to match.
                    st.LastPendingId = null;
                    return;
                }

                emitted.Add(flushed);
                st.LastPendingId = null;
                st.LastPendingOffsetEnd = 0;
                st.LastPendingEditOpCount = 0;
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[JsonlWatcher] FlushPendingTurn threw for {st.Parser.IdeName}: {ex.Message}");
            }
        }

        /// <summary>
        /// Picks up session files that produced no watcher event (missed events, overflowed
        /// buffers, directories without a watcher) and advances idle timers, which only move
        /// forward when something calls ProcessLocked.
        /// </summary>
        public void Poll()
        {
            if (_disposed) return;
            var emitted = new List<TurnRecord>();
            lock (_lock)
            {
                if (_disposed || _workspacePath == null) return;
                // Register session files that appeared since the last pass so newer sessions are tracked.
                foreach (var p in _parsers)
                {
                    foreach (var path in SafeGetPaths(p, _workspacePath))
                    {
                        if (string.IsNullOrEmpty(path)) continue;
                        if (!_states.ContainsKey(path))
                        {
                            EnsureStateLocked(p, path);
                        }
                    }
                }

                foreach (var st in _states.Values)
                    ProcessLocked(st, emitted);
            }

            FireEmitted(emitted);
        }

        private void FireEmitted(List<TurnRecord> emitted)
        {
            if (emitted.Count == 0) return;
            // A snapshot of the delegate is taken so subscribers removed mid-loop do not cause a
            // null call.
            var handler = TurnCompleted;
            if (handler == null) return;
            foreach (var t in emitted)
            {
                // Each subscriber failure is contained so one throwing handler cannot stop later
                // records from being delivered.
                try { handler(t); }
                catch (Exception ex) { Debug.WriteLine($"[JsonlWatcher] TurnCompleted handler threw: {ex.Message}"); }
            }
        }

        private static IEnumerable<string> SafeGetPaths(IIdeDetailParser parser, string workspacePath)
        {
            try { return parser.GetSessionPaths(workspacePath); }
            catch (Exception ex)
            {
                Debug.WriteLine($"[JsonlWatcher] GetSessionPaths failed for {parser.IdeName}: {ex.Message}");
                return Array.Empty<string>();
            }
        }

        public void Dispose()
        {
            if (_disposed) return;
            // Set before taking the lock so in-flight event handlers bail out at their second
            // check instead of processing against states being cleared.
            _disposed = true;

            var flushed = new List<TurnRecord>();
            lock (_lock)
            {
                foreach (var st in _states.Values)
                {
                    try
                    {
                        // Whatever turn is still open is flushed regardless of idleness, so a
                        // half-finished turn is reported rather than lost at shutdown.
                        var last = st.Parser.FlushPendingTurn(st.Buffer);
                        if (last != null) flushed.Add(last);
                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine($"[JsonlWatcher] Flush failed for {st.Path}: {ex.Message}");
                    }
                }

                foreach (var w in _watchers.Values)
                {
                    try { w.EnableRaisingEvents = false; w.Dispose(); }
                    catch (Exception ex) { Debug.WriteLine($"[JsonlWatcher] Dispose watcher failed: {ex.Message}"); }
                }
                _watchers.Clear();
                _states.Clear();
                _parsers.Clear();
            }

            // Fire events outside the lock so subscribers cannot deadlock.
            FireEmitted(flushed);
        }

        // ---- Per-file state ----------------------------------------------------

        private sealed class WatchState
        {
            public IIdeDetailParser Parser { get; }
            public string Path { get; }
            /// <summary>
            /// Byte position of the next unread data; only moves forward except through a new state
            /// created via the resume seed.
            /// </summary>
            public long Offset { get; set; }
            public List<RawEntry> Buffer { get; } = new List<RawEntry>();

            /// <summary>
            /// Id of the last emitted pending snapshot in the current buffer cycle.
            /// Cleared after commit. Lets the same open turn be re-emitted only when its offset or
            /// edit count changes, without spamming repeated pending snapshots.
            /// </summary>
            public string LastPendingId { get; set; }
            public long LastPendingOffsetEnd { get; set; }
            public int LastPendingEditOpCount { get; set; }

            public WatchState(IIdeDetailParser parser, string path)
            {
                Parser = parser;
                Path = path;
            }
        }

        /// <summary>
        /// Callback used to look up the persisted resume offset for a given
        /// (ideName, sessionPath). Returns 0 if no baseline is recorded.
        /// </summary>
        public delegate long ResumeOffsetProvider(string ideName, string sessionPath);
    }
}
