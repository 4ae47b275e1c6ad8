using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using TorteFen.Replay.Core;

namespace TorteFen.Replay.Services
{
    /// <summary>
    /// Per-workspace persistent store for replay turns and highlights.
    /// Files under the workspace's replay root:
    ///   turns.jsonl       — one TurnRecord JSON per line, append-only
    ///   highlights.json   — single dictionary, replace on write
    ///   deleted.jsonl     — append-only turn-delete tombstones
    /// </summary>
    public sealed class ReplayStore
    {
        private const string ReplayFolderName = "replay";
        private const string TurnsFileName = "turns.jsonl";
        private const string HighlightsFileName = "highlights.json";
        private const string DeletedFileName = "deleted.jsonl";

        private static readonly JsonSerializerOptions TurnJsonOptions = new JsonSerializerOptions
        {
            WriteIndented = false,
        };

        private static readonly JsonSerializerOptions HighlightsJsonOptions = new JsonSerializerOptions
        {
            WriteIndented = true,
        };

        private readonly string _workspacePath;
        private readonly string _replayDir;
        private readonly string _turnsPath;
        private readonly string _highlightsPath;
        private readonly string _deletedPath;

        // Compaction tunable. When at least this many malformed/skipped/dropped
        // lines accumulate in turns.jsonl across a Load (sum of skipMalformed +
        // skipForeign + skipLegacy + dedupSame + dedupSubset + stitched), we rewrite
        // the file from the in-memory _turns list — dead rows are permanently
        // dislodged. Backup copy lands beside the live file as
        // `turns.jsonl.bak-{UTCstamp}` so a buggy compaction path is recoverable.
        // Below the threshold the lazy load-time filter still protects users
        // without spending write IO on a tiny wasted-row count.
        private const int CompactionWasteThreshold = 50;

        /// <summary>
        /// Guards _turns, _highlights, _seenTurnKeys and _deletedTurnIds. Every method that reads
        /// or writes them takes this lock, and the methods ending in Locked expect the caller to
        /// hold it already.
        /// </summary>
        private readonly object _lock = new object();
        private readonly List<TurnRecord> _turns = new List<TurnRecord>();
        private readonly Dictionary<string, Highlight> _highlights = new Dictionary<string, Highlight>(StringComparer.Ordinal);
        // Disk-dedup guard: (sessionPath, offsetStart, offsetEnd) of every turn loaded
        // or appended this session. Two rows with the same key would otherwise
        // produce two chat bubbles for one physical exchange.
        private readonly HashSet<string> _seenTurnKeys = new HashSet<string>(StringComparer.Ordinal);

        // Delete tombstones — turn-ids the user has removed from the list.
        // Populated by LoadDeletedIdsLocked at Initialize, written by
        // DeleteTurnSync (append-mode to deleted.jsonl). Filter consulted in
        // LoadTurnsLocked (drop on load) and AppendTurnSync (defense-in-depth).
        // The tombstone log is never truncated.
        private readonly HashSet<string> _deletedTurnIds = new HashSet<string>(StringComparer.Ordinal);
        // When each tombstoned turn began (Began), or, where that is not known (a pending turn, an
        // older tombstone), when it was deleted: it began no later than that.
        private readonly List<(DateTime At, bool Began)> _deletedTurnTimes = new List<(DateTime At, bool Began)>();

        public ReplayStore(string workspacePath)
        {
            if (string.IsNullOrWhiteSpace(workspacePath))
                throw new ArgumentException("Workspace path is required.", nameof(workspacePath));

            _workspacePath = workspacePath;
            _replayDir = ReplayPaths.GetReplayRoot(_workspacePath);
            _turnsPath = Path.Combine(_replayDir, TurnsFileName);
            _highlightsPath = Path.Combine(_replayDir, HighlightsFileName);
            _deletedPath = Path.Combine(_replayDir, DeletedFileName);
        }

        public string ReplayDir => _replayDir;

        public string TurnsPath => _turnsPath;

        public string HighlightsPath => _highlightsPath;

        public string DeletedPath => _deletedPath;

        /// <summary>
        /// Ensure the replay folder exists and load any existing records from disk.
        /// Idempotent and safe to call multiple times — subsequent calls reload state from disk.
        /// </summary>
        public void Initialize()
        {
            lock (_lock)
            {
                try
                {
                    Directory.CreateDirectory(_replayDir);
                    // Clean up orphans left behind by atomic-write attempts
                    // killed mid-flight (hard kill, power loss).
                    AtomicFileWriter.CleanupOrphans(_replayDir);
                }
                catch (Exception ex)
                {
                    Debug.WriteLine("[ReplayStore] Folder init failed: " + ex.Message);
                }

                // Tombstones FIRST — load of turns.jsonl needs them in memory so
                // already-deleted turns are dropped at load time.
                LoadDeletedIdsLocked();
                // Loading turns also runs de-duplication, stitching and possible compaction, so
                // turns.jsonl can be rewritten during Initialize.
                LoadTurnsLocked();
                LoadHighlightsLocked();
            }
        }

        // deleted.jsonl is the authoritative tombstone log. Valid rows MUST be
        // a JSON object declaring `"id"` as a non-empty string. Bare JSON scalars
        // (`42`, `"x"`, `null`), objects missing `id`, and `{"id": null|number|object|
        // array}` are treated as malformed — counted, skipped, never added to the
        // in-memory filter.
        //
        // Any read failure → no tombstones tracked this session.
        private void LoadDeletedIdsLocked()
        {
            _deletedTurnIds.Clear();
            _deletedTurnTimes.Clear();

            if (!File.Exists(_deletedPath))
            {
                return;
            }

            try
            {
                using (var fs = new FileStream(_deletedPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var reader = new StreamReader(fs))
                {
                    int loaded = 0;
                    int malformed = 0;
                    string? line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        if (string.IsNullOrWhiteSpace(line)) continue;
                        try
                        {
                            // Parse into JsonElement first instead of typed-record
                            // deserialize — gives us explicit type checks so bare
                            // scalars / arrays / null records don't slip through.
                            using (var doc = JsonDocument.Parse(line))
                            {
                                if (doc.RootElement.ValueKind != JsonValueKind.Object)
                                {
                                    malformed++;
                                    continue;
                                }
                                // A missing "id" property and a non-string "id" are both counted
                                // as malformed. Only a non-empty string id becomes a tombstone.
                                if (!doc.RootElement.TryGetProperty("id", out var idElement) ||
                                    idElement.ValueKind != JsonValueKind.String)
                                {
                                    malformed++;
                                    continue;
                                }
                                string idValue = idElement.GetString() ?? string.Empty;
                                if (string.IsNullOrEmpty(idValue))
                                {
                                    malformed++;
                                    continue;
                                }
                                // A repeated tombstone for the same id is ignored and not counted
                                // as loaded, so deleting the same turn twice does no harm.
                                if (_deletedTurnIds.Add(idValue))
                                {
                                    loaded++;
                                    var began = ReadUtc(doc.RootElement, "startedAt");
                                    _deletedTurnTimes.Add((began ?? ReadUtc(doc.RootElement, "deletedAt") ?? DateTime.MaxValue, began != null));
                                }
                            }
                        }
                        catch (JsonException ex)
                        {
                            malformed++;
                            Debug.WriteLine("[ReplayStore] deleted.jsonl line skip: " + ex.Message);
                        }
                    }
                    Debug.WriteLine($"[ReplayStore] Loaded {loaded} delete tombstone(s) from {_deletedPath} (skipped {malformed} malformed)");
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine("[ReplayStore] LoadDeletedIds failed: " + ex.Message);
            }
        }

        private void LoadTurnsLocked()
        {
            _turns.Clear();
            _seenTurnKeys.Clear();

            if (!File.Exists(_turnsPath))
            {
                return;
            }

            try
            {
                using (var fs = new FileStream(_turnsPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var reader = new StreamReader(fs))
                {
                    string? line;
                    int loaded = 0;
                    int skipMalformed = 0;
                    int skipForeign = 0;
                    int skipLegacy = 0;
                    int dedupSame = 0;
                    int dedupSubset = 0;
                    // Tombstoned prompt-bearing rows, kept aside so their continuation rows can
                    // still be folded into them and leave together with them.
                    var tombstonedHeads = new List<TurnRecord>();
                    while ((line = reader.ReadLine()) != null)
                    {
                        if (string.IsNullOrWhiteSpace(line)) { continue; }
                        try
                        {
                            // Each line is parsed on its own, so a truncated or corrupt line is
                            // skipped and the lines around it still load.
                            var turn = JsonSerializer.Deserialize<TurnRecord>(line, TurnJsonOptions);
                            if (turn == null) { skipMalformed++; continue; }
                            // Hard filter: drop legacy lines missing or carrying a different WorkspacePath.
                            if (turn.WorkspacePath == null) { skipLegacy++; continue; }
                            if (!WorkspacePathMatcher.Equivalent(turn.WorkspacePath, _workspacePath)) { skipForeign++; continue; }
                            // Re-derive the Id on the way in so the in-memory list AND the
                            // next compaction rewrite carry a stable identity for every loaded row.
                            if (!string.Equals(turn.Id, TurnRecord.StableIdFromOffset(turn.SessionPath, turn.OffsetStart), StringComparison.Ordinal))
                            {
                                // The stored Id is replaced with one derived from SessionPath and
                                // OffsetStart, so the tombstone check below and any later delete
                                // go by the offset-derived Id and not by whatever Id the row was
                                // written with.
                                turn = turn with { Id = TurnRecord.StableIdFromOffset(turn.SessionPath, turn.OffsetStart) };
                            }
                            // Belt-and-suspenders dedup against rows with the same
                            // (session, offset range) landing twice on disk.
                            string key = MakeTurnKey(turn.SessionPath, turn.OffsetStart, turn.OffsetEnd);
                            // The first row for a given key wins, and later copies count toward
                            // compaction waste. The key is claimed before the tombstone check, so
                            // a deleted row still blocks its duplicates.
                            if (!_seenTurnKeys.Add(key)) { dedupSame++; continue; }
                            // Tombstone filter — turns the user has marked
                            // as deleted never stay in _turns.
                            if (_deletedTurnIds.Contains(turn.Id))
                            {
                                // Tombstoned rows are counted under skipMalformed. That still adds
                                // them to the compaction total, so a rewrite drops them from disk
                                // for good.
                                skipMalformed++;
                                if (!string.IsNullOrEmpty(turn.UserPrompt)) { tombstonedHeads.Add(turn); }
                                continue;
                            }
                            _turns.Add(turn);
                            loaded++;
                        }
                        catch (JsonException ex)
                        {
                            skipMalformed++;
                            Debug.WriteLine("[ReplayStore] turns.jsonl line skip: " + ex.Message);
                        }
                    }
                    // Second pass: drop turns whose offset range sits fully inside the
                    // range of another turn of the same session that carries content.
                    dedupSubset = DropOverlappingTurnsLocked();
                    // Overlap removal runs before stitching. This way a chain is built only from
                    // rows that are not already covered by a wider row with content.
                    // Third pass: stitch split-pair Claude records (empty-prompt
                    // assistant turns immediately following a user-prompt turn at the
                    // adjoining offset) into one chat exchange with the union of files changed.
                    // Tombstoned heads take part in stitching only, so the continuations of a
                    // deleted exchange fold into them and are removed with them.
                    _turns.AddRange(tombstonedHeads);
                    int stitched = StitchSplitClaudeTurnsLocked();
                    _turns.RemoveAll(t => _deletedTurnIds.Contains(t.Id));
                    Debug.WriteLine($"[ReplayStore] Loaded {loaded} turns from {_turnsPath} " +
                        $"(skipped {skipMalformed} malformed, dropped {skipForeign} foreign, dropped {skipLegacy} legacy/unscoped, " +
                        $"dedup {dedupSame} disk duplicates, dropped {dedupSubset} overlapping subsets, " +
                        $"stitched {stitched} split-pair Claude turns)");

                    // Compaction decision: dead rows are skipMalformed + skipForeign + skipLegacy +
                    // dedupSame + dedupSubset + stitch. Once that count reaches a threshold
                    // we rewrite turns.jsonl from the in-memory list so the file does not
                    // grow with dead rows forever.
                    int wastedLines = skipMalformed + skipForeign + skipLegacy + dedupSame + dedupSubset + stitched;
                    // Example: 30 malformed, 15 duplicate and 5 stitched rows give 50, which
                    // reaches the threshold and triggers a rewrite. A total of 49 leaves the file
                    // as it is.
                    CompactTurnsFileIfNeededLocked(wastedLines);
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine("[ReplayStore] LoadTurns failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Split-pair stitcher. Consecutive Claude TurnRecords that represent one chat
        /// exchange with shared SessionPath and adjoining offsets:
        ///
        ///   Record A: prompt populated, offsets [S, E]
        ///   Record B: prompt empty, offsets [E, F]   (possibly followed by more such records)
        ///
        /// are folded into a single record that keeps A's prompt and identity and
        /// takes the assistant summary, edit ops and files affected of the whole chain.
        /// Returns the number of records folded away.
        /// </summary>
        private int StitchSplitClaudeTurnsLocked()
        {
            if (_turns.Count < 2) { return 0; }

            // Sort by (SessionPath, OffsetStart) ascending so the adjacency scan finds
            // split pairs cheaply.
            _turns.Sort((a, b) =>
            {
                // A null SessionPath sorts as the empty string, so records without a session group
                // together at the front.
                int bySession = string.CompareOrdinal(a.SessionPath ?? string.Empty, b.SessionPath ?? string.Empty);
                if (bySession != 0) { return bySession; }
                return a.OffsetStart.CompareTo(b.OffsetStart);
            });

            int merged = 0;
            for (int i = 0; i < _turns.Count - 1; i++)
            {
                var a = _turns[i];
                // Only consider A as the prompt-bearing half of a split pair.
                if (!string.Equals(a.IdeName, "claude-code", StringComparison.Ordinal)) { continue; }
                // A chain must begin with a prompt-bearing Claude record. An empty-prompt record
                // that has no such record just before it is left alone.
                if (string.IsNullOrEmpty(a.UserPrompt)) { continue; }
                // Support A+B+C+... chains — walk forward while the next record is a
                // compatible continuation: same IDE, same session, contiguous offset
                // and an empty prompt. Stop at the first record with a non-empty
                // UserPrompt — that's a genuine new exchange, not a continuation.
                int j = i + 1;
                string mergedAssistant = a.AssistantSummary ?? string.Empty;
                // The edit list is copied so that appending B's edits never changes the EditOps
                // list of the original record A.
                var mergedEdits = new List<EditOp>(a.EditOps ?? new List<EditOp>());
                var mergedFiles = new List<string>();
                // File paths are de-duplicated without regard to case, keeping the first spelling
                // seen in order through the chain.
                var seenPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (string fa in a.AllFilesAffected ?? new List<string>())
                {
                    if (seenPaths.Add(fa)) { mergedFiles.Add(fa); }
                }
                bool mergedReconstructable = a.IsReconstructable;
                DateTime? mergedTimestamp = a.Timestamp;
                long mergedOffsetEnd = a.OffsetEnd;

                while (j < _turns.Count)
                {
                    var b = _turns[j];
                    if (!string.Equals(b.IdeName, "claude-code", StringComparison.Ordinal)) { break; }
                    if (!string.Equals(b.SessionPath, a.SessionPath, StringComparison.Ordinal)) { break; }
                    // Offsets must meet exactly. Example: A ends at 120, so B must start at 120. A
                    // gap or an overlap ends the chain.
                    if (mergedOffsetEnd != b.OffsetStart) { break; }
                    // Only fold in TurnRecords that are themselves continuations
                    // (empty prompt). A new prompt at the next offset is a fresh
                    // exchange, not a split half.
                    if (!string.IsNullOrEmpty(b.UserPrompt)) { break; }

                    // The last non-empty assistant summary in the chain wins, because a later half
                    // carries the later reply.
                    if (!string.IsNullOrEmpty(b.AssistantSummary)) { mergedAssistant = b.AssistantSummary; }
                    if (b.EditOps != null) { mergedEdits.AddRange(b.EditOps); }
                    if (b.AllFilesAffected != null)
                    {
                        foreach (string fb in b.AllFilesAffected)
                        {
                            if (seenPaths.Add(fb)) { mergedFiles.Add(fb); }
                        }
                    }
                    // The merged record counts as reconstructable only if every record in the
                    // chain is.
                    mergedReconstructable = mergedReconstructable && b.IsReconstructable;
                    if (!mergedTimestamp.HasValue)
                    {
                        // A's timestamp is kept if it has one. Otherwise the first timestamp found
                        // in the chain is used.
                        if (b.Timestamp.HasValue) { mergedTimestamp = b.Timestamp; }
                    }
                    mergedOffsetEnd = b.OffsetEnd;
                    j++;
                }

                if (j == i + 1) { continue; }  // no continuations consumed

                _turns[i] = a with
                {
                    AssistantSummary = mergedAssistant,
                    EditOps = mergedEdits,
                    AllFilesAffected = mergedFiles,
                    OffsetEnd = mergedOffsetEnd,
                    IsReconstructable = mergedReconstructable,
                    Timestamp = mergedTimestamp,
                };
                // Example: i=3 and j=6 remove records 4 and 5, and merged goes up by 2.
                _turns.RemoveRange(i + 1, j - (i + 1));
                merged += (j - (i + 1));
                // Re-evaluate _turns[i] in its merged form against its new neighbor.
                i--;
            }

            // Register the keys of the merged records in the dedup set.
            if (merged > 0)
            {
                // The keys of the merged records now cover wider ranges. Adding them lets HasTurn
                // report the stitched span. The keys of the folded records stay in the set.
                foreach (var t in _turns)
                {
                    _seenTurnKeys.Add(MakeTurnKey(t.SessionPath, t.OffsetStart, t.OffsetEnd));
                }
            }

            // Re-sort by Timestamp (then session, then offset) so callers iterate in
            // wall-clock order.
            _turns.Sort((a, b) =>
            {
                // Records without a timestamp sort first, as DateTime.MinValue.
                int byTime = (a.Timestamp ?? DateTime.MinValue).CompareTo(b.Timestamp ?? DateTime.MinValue);
                if (byTime != 0) { return byTime; }
                int bySession = string.CompareOrdinal(a.SessionPath ?? string.Empty, b.SessionPath ?? string.Empty);
                if (bySession != 0) { return bySession; }
                return a.OffsetStart.CompareTo(b.OffsetStart);
            });

            return merged;
        }

        /// <summary>
        /// Drop turns whose offset range sits fully inside the range of another turn
        /// of the same session, provided that containing turn carries a real payload
        /// (non-empty UserPrompt, non-empty assistant summary, or at least one edit op).
        /// Returns the number of turns dropped.
        /// </summary>
        private int DropOverlappingTurnsLocked()
        {
            if (_turns.Count < 2) { return 0; }

            // Sort by SessionPath asc + OffsetStart asc + OffsetEnd DESC, so a
            // container precedes its subsets within the same session cluster.
            _turns.Sort((a, b) =>
            {
                int bySession = string.CompareOrdinal(a.SessionPath ?? string.Empty, b.SessionPath ?? string.Empty);
                if (bySession != 0) { return bySession; }
                int byOffsetStart = a.OffsetStart.CompareTo(b.OffsetStart);
                if (byOffsetStart != 0) { return byOffsetStart; }
                // Larger span (OffsetEnd) first inside a session so the container
                // precedes the subset within the same session cluster.
                return b.OffsetEnd.CompareTo(a.OffsetEnd);
            });

            int dropped = 0;
            // The loop walks backwards so RemoveAt(i) never shifts an index that has not been
            // visited yet.
            for (int i = _turns.Count - 1; i > 0; i--)
            {
                var turn = _turns[i];
                for (int j = i - 1; j >= 0; j--)
                {
                    var predecessor = _turns[j];
                    // The sort keeps each session together, so the first record from a different
                    // session ends the search for a container.
                    if (!string.Equals(predecessor.SessionPath, turn.SessionPath, StringComparison.Ordinal)) { break; }
                    // With the sort order used, a predecessor in the same session never starts
                    // after this turn, so this test does not skip a real container.
                    if (turn.OffsetStart < predecessor.OffsetStart) { continue; }
                    if (turn.OffsetEnd > predecessor.OffsetEnd) { continue; }  // not contained
                    // Containment confirmed: predecessor's range covers this turn's range.
                    // Only drop the contained turn when the container carries content.
                    bool containerHasPayload =
                        !string.IsNullOrEmpty(predecessor.UserPrompt) ||
                        !string.IsNullOrEmpty(predecessor.AssistantSummary) ||
                        (predecessor.EditOps?.Count ?? 0) > 0;
                    // A container with no content is not allowed to absorb its subset, so the only
                    // row carrying content is not lost.
                    if (!containerHasPayload) { continue; }
                    // Drop the contained turn — its content is superseded
                    // by the wider predecessor.
                    string key = MakeTurnKey(turn.SessionPath, turn.OffsetStart, turn.OffsetEnd);
                    // The removed key leaves the dedup set, so HasTurn reports the subset range as
                    // not present.
                    _seenTurnKeys.Remove(key);
                    _turns.RemoveAt(i);
                    dropped++;
                    break;
                }
            }

            // Restore chronological order.
            _turns.Sort((a, b) =>
            {
                int byTime = (a.Timestamp ?? DateTime.MinValue).CompareTo(b.Timestamp ?? DateTime.MinValue);
                if (byTime != 0) { return byTime; }
                int bySession = string.CompareOrdinal(a.SessionPath ?? string.Empty, b.SessionPath ?? string.Empty);
                if (bySession != 0) { return bySession; }
                return a.OffsetStart.CompareTo(b.OffsetStart);
            });

            return dropped;
        }

        private void LoadHighlightsLocked()
        {
            _highlights.Clear();

            if (!File.Exists(_highlightsPath))
            {
                return;
            }

            try
            {
                string json = File.ReadAllText(_highlightsPath);
                if (string.IsNullOrWhiteSpace(json)) return;

                // Any deserialize failure drops into the catch and leaves no highlights loaded,
                // not a partial set.
                var dict = JsonSerializer.Deserialize<Dictionary<string, Highlight>>(json, HighlightsJsonOptions);
                if (dict == null) return;

                foreach (var kvp in dict)
                {
                    if (string.IsNullOrEmpty(kvp.Key)) continue;
                    if (kvp.Value == null) continue;
                    // Colours are passed through HighlightColors.Normalize on load, the same as on
                    // write, so the file is read through the same normalization.
                    Highlight normalized = kvp.Value with
                    {
                        Color = HighlightColors.Normalize(kvp.Value.Color),
                    };
                    _highlights[kvp.Key] = normalized;
                }

                Debug.WriteLine($"[ReplayStore] Loaded {_highlights.Count} highlight(s) from {_highlightsPath}");
            }
            catch (Exception ex)
            {
                Debug.WriteLine("[ReplayStore] LoadHighlights failed: " + ex.Message);
            }
        }

        public Task<TurnRecord> AppendTurnAsync(TurnRecord turn)
        {
            if (turn == null) throw new ArgumentNullException(nameof(turn));

            // Pending turns are handed back as-is and not persisted.
            if (turn.IsPending)
            {
                // Pending turns skip the tombstone check, the file and the in-memory list, and are
                // returned unchanged.
                return Task.FromResult(turn);
            }
            return Task.Run(() =>
            {
                AppendTurnSync(turn);
                return turn;
            });
        }

        // Rewrite path used by the load-time compaction step. A backup is
        // copied beside the live file first; if that copy fails, no rewrite
        // happens. The rewrite itself goes through AtomicFileWriter.
        //
        // The `.bak-*` files this method creates are never deleted here.
        //
        // Caller must hold _lock. Pass the count of dead rows observed by the
        // last LoadTurnsLocked pass. Skips when below CompactionWasteThreshold.
        private void CompactTurnsFileIfNeededLocked(int wastedLines)
        {
            // Writing costs IO only once enough dead rows have built up, and the threshold is
            // checked on each load.
            if (wastedLines < CompactionWasteThreshold) { return; }

            try
            {
                if (!File.Exists(_turnsPath)) { return; }

                // The stamp has one-second resolution. A second compaction in the same second
                // makes the copy fail (overwrite: false), and the rewrite is skipped.
                string stamp = DateTime.UtcNow.ToString("yyyyMMddTHHmmssZ");
                string backupPath = _turnsPath + ".bak-" + stamp;
                try
                {
                    File.Copy(_turnsPath, backupPath, overwrite: false);
                }
                catch (Exception backupEx)
                {
                    // If we cannot pin a recoverable copy first, abort the rewrite
                    // entirely — no destructive write should happen without a backup.
                    Debug.WriteLine("[ReplayStore] Compaction backup failed, skipping rewrite: " + backupEx.Message);
                    return;
                }

                // The rewrite comes from _turns as it stands after filtering and stitching, so
                // stitched rows are saved in their merged form.
                var sb = new StringBuilder(_turns.Count * 256);
                foreach (var turn in _turns)
                {
                    sb.Append(JsonSerializer.Serialize(turn, TurnJsonOptions));
                    // A bare '\n' is used so the line format is the same as File.AppendAllText in
                    // AppendTurnSync.
                    sb.Append('\n');
                }

                if (!AtomicFileWriter.WriteAllText(_turnsPath, sb.ToString()))
                {
                    Debug.WriteLine("[ReplayStore] Compaction atomic write failed; original intact, backup retained");
                    return;
                }

                Debug.WriteLine($"[ReplayStore] Compacted turns.jsonl: {_turns.Count} live rows kept, " +
                    $"~{wastedLines} dead rows dropped (backup at {Path.GetFileName(backupPath)})");
            }
            catch (Exception ex)
            {
                // Compaction is best-effort — a partial/aborted rewrite must never
                // crash the load. The next session retries.
                Debug.WriteLine("[ReplayStore] Compaction failed (non-fatal): " + ex.Message);
            }
        }

        private void AppendTurnSync(TurnRecord turn)
        {
            // Serialize outside the lock — JsonSerializer.Serialize doesn't touch shared state,
            // so holding _lock would just block the appender behind a CPU-bound operation.
            string record = JsonSerializer.Serialize(turn, TurnJsonOptions);

            lock (_lock)
            {
                try
                {
                    // Defense-in-depth: don't append a turn that the user
                    // has tombstoned, so a re-emitted row cannot make a
                    // deleted turn reappear.
                    if (_deletedTurnIds.Contains(turn.Id))
                    {
                        Debug.WriteLine($"[ReplayStore] AppendTurn skip — turn {turn.Id} is tombstoned");
                        return;
                    }
                    Directory.CreateDirectory(_replayDir);
                    // The file is written before the in-memory state changes, so a failed write
                    // leaves the memory lists matching the disk.
                    File.AppendAllText(_turnsPath, record + "\n");
                    // Append does not check _seenTurnKeys. Callers are expected to use HasTurn
                    // first, and any duplicates that get through are removed on the next load.
                    _turns.Add(turn);
                    _seenTurnKeys.Add(MakeTurnKey(turn.SessionPath, turn.OffsetStart, turn.OffsetEnd));
                }
                catch (Exception ex)
                {
                    Debug.WriteLine("[ReplayStore] AppendTurn failed: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Per-turn delete.
        /// Append a tombstone to <c>deleted.jsonl</c> + record id in
        /// <c>_deletedTurnIds</c> + drop from in-memory <c>_turns</c>. The next
        /// load and every subsequent append will skip rows with this id.
        ///
        /// Tombstone rows are never pruned. Returns false on disk/IO failure
        /// so the UI can surface the error.
        /// </summary>
        public Task<bool> DeleteTurnAsync(string turnId)
        {
            if (string.IsNullOrEmpty(turnId))
                return Task.FromResult(false);

            return Task.Run(() => DeleteTurnSync(turnId));
        }

        private bool DeleteTurnSync(string turnId)
        {
            // The ISO 8601 round-trip format uses InvariantCulture so the tombstone timestamp
            // reads the same under any culture.
            var deletedAt = DateTime.UtcNow;
            string deletedAtText = deletedAt.ToString("O",
                System.Globalization.CultureInfo.InvariantCulture);
            DateTime? startedAt;
            lock (_lock) startedAt = _turns.Find(t => string.Equals(t.Id, turnId, StringComparison.Ordinal))?.Timestamp;
            string line = JsonSerializer.Serialize(new
            {
                id = turnId,
                deletedAt = deletedAtText,
                startedAt,
            });

            lock (_lock)
            {
                try
                {
                    Directory.CreateDirectory(_replayDir);
                    // The tombstone is written to disk before anything changes in memory. If the
                    // write fails, the turn stays visible and the method returns false.
                    File.AppendAllText(_deletedPath, line + "\n");
                    _deletedTurnIds.Add(turnId);
                    _deletedTurnTimes.Add((startedAt ?? deletedAt, startedAt != null));

                    // Mirror the in-memory drop so readers see the entry
                    // disappear without a disk re-load.
                    int idx = _turns.FindIndex(t => string.Equals(t.Id, turnId, StringComparison.Ordinal));
                    if (idx >= 0) _turns.RemoveAt(idx);

                    return true;
                }
                catch (Exception ex)
                {
                    Debug.WriteLine("[ReplayStore] DeleteTurn failed for " + turnId + ": " + ex.Message);
                    return false;
                }
            }
        }

        /// <summary>
        /// True when this turn-id has a tombstone in <c>deleted.jsonl</c>. Snapshot-safe
        /// (acquires <c>_lock</c> for the read).
        /// </summary>
        public bool IsDeleted(string turnId)
        {
            if (string.IsNullOrEmpty(turnId)) return false;
            lock (_lock)
            {
                return _deletedTurnIds.Contains(turnId);
            }
        }

        /// <summary>
        /// True when a deleted turn began between <paramref name="from"/> and <paramref name="to"/>
        /// (UTC, inclusive), or may have: one whose start is not known counts unless deleted before
        /// <paramref name="from"/>.
        /// </summary>
        public bool MayHaveDeletedTurnBetween(DateTime from, DateTime to)
        {
            lock (_lock)
            {
                return _deletedTurnTimes.Exists(d => d.At >= from && (!d.Began || d.At <= to));
            }
        }

        private static DateTime? ReadUtc(JsonElement root, string name)
            => root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String && v.TryGetDateTime(out var at)
                ? at.ToUniversalTime() : null;

        public IReadOnlyList<TurnRecord> GetTurns()
        {
            lock (_lock)
            {
                // A copy of the array is returned so callers can iterate without holding _lock
                // while other threads append or delete.
                return _turns.ToArray();
            }
        }

        /// <summary>
        /// True when <c>(sessionPath, offsetStart, offsetEnd)</c> is already loaded
        /// or appended this session.
        /// </summary>
        public bool HasTurn(string sessionPath, long offsetStart, long offsetEnd)
        {
            string key = MakeTurnKey(sessionPath, offsetStart, offsetEnd);
            lock (_lock)
            {
                return _seenTurnKeys.Contains(key);
            }
        }

        private static string MakeTurnKey(string? sessionPath, long offsetStart, long offsetEnd)
            => (sessionPath ?? string.Empty) + "|" + offsetStart + "-" + offsetEnd;

        /// <summary>
        /// Returns the highest OffsetEnd any cached turn carries for the given
        /// IDE and session path, or 0 when none. Both dimensions are matched so a
        /// session path shared by two different IDEs cannot pick up the wrong watermark.
        /// </summary>
        public long GetMaxOffsetEnd(string ideName, string sessionPath)
        {
            if (string.IsNullOrEmpty(ideName) || string.IsNullOrEmpty(sessionPath))
            {
                return 0;
            }
            lock (_lock)
            {
                // The result starts at 0, so a session with no turns reads as having no prior
                // progress.
                long max = 0;
                foreach (var t in _turns)
                {
                    if (!string.Equals(t.IdeName, ideName, StringComparison.Ordinal)) continue;
                    if (!string.Equals(t.SessionPath, sessionPath, StringComparison.Ordinal)) continue;
                    if (t.OffsetEnd > max) max = t.OffsetEnd;
                }
                return max;
            }
        }

        public Task SetHighlightAsync(string turnId, string? color, string? note)
        {
            if (string.IsNullOrEmpty(turnId)) throw new ArgumentException("turnId required", nameof(turnId));
            return Task.Run(() => SetHighlightSync(turnId, color, note));
        }

        private void SetHighlightSync(string turnId, string? color, string? note)
        {
            lock (_lock)
            {
                // A null or empty colour clears the highlight, and any note is dropped with it.
                if (string.IsNullOrEmpty(color))
                {
                    _highlights.Remove(turnId);
                }
                else
                {
                    _highlights[turnId] = new Highlight(HighlightColors.Normalize(color), string.IsNullOrEmpty(note) ? null : note, DateTime.UtcNow);
                }

                try
                {
                    string json = JsonSerializer.Serialize(_highlights, HighlightsJsonOptions);
                    // The whole dictionary is rewritten each time. If the write fails, memory
                    // keeps the change but the disk does not, until the next successful write.
                    AtomicFileWriter.WriteAllText(_highlightsPath, json);
                }
                catch (Exception ex)
                {
                    Debug.WriteLine("[ReplayStore] SetHighlight write failed: " + ex.Message);
                }
            }
        }

        // Snapshot accessor — caller gets a copy so iteration / mutation on the UI thread
        // doesn't race the store's internal Dictionary mutations on a worker thread.
        public IReadOnlyDictionary<string, Highlight> GetHighlights()
        {
            lock (_lock)
            {
                return new Dictionary<string, Highlight>(_highlights, StringComparer.Ordinal);
            }
        }
    }
}
