/*
 * Turns the newest cascade transcript for a workspace into TurnRecords for the Replay timeline.
 * Only TryGetLatestTurnsAsync does real work, and the streaming members return nothing.
 * TryGetLatestTurnsAsync asks the resolver for the newest transcript. BuildTurns then cuts its
 * steps at each user-input step, and BuildOneTurn folds each slice into a prompt, the last
 * assistant text, and edit ops read from the tool-call argument JSON. Record ids come from the
 * cascade id and the index of the slice's first step. The latest turn is flagged pending while the
 * file is under five minutes old and holds no assistant text yet.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TorteFen.Replay.Core;
using TorteFen.Sync.Antigravity;

namespace TorteFen.Replay.Adapters
{
    /// <summary>
    /// Reads Antigravity's per-cascade trajectories and projects each one into
    /// synthetic TurnRecords so the Replay timeline can show Antigravity
    /// activity alongside Cursor / Claude Code / Codex.
    /// </summary>
    public sealed class AntigravityDetailParser : IIdeDetailParser
    {
        public AntigravityDetailParser(
            string? workspacePath = null,
            AntigravityCredentialCache? credentialCache = null)
        {
            _workspacePath = workspacePath;
        }

        /// <summary>
        /// Copied onto every TurnRecord as WorkspacePath; when it is null, the records carry null.
        /// </summary>
        private readonly string? _workspacePath;

        /// <summary>
        /// This name is also stamped on each TurnRecord built here.
        /// </summary>
        public string IdeName => "antigravity";

        /// <summary>
        /// Returns no paths, so this parser gives nothing to watch or tail; its turns come only
        /// from TryGetLatestTurnsAsync.
        /// </summary>
        public IEnumerable<string> GetSessionPaths(string workspacePath)
            => Array.Empty<string>();

        public IEnumerable<string> GetWatchRoots(string workspacePath)
            => Array.Empty<string>();

        public bool IsSubagentPath(string sessionPath) => false;

        public IEnumerable<RawEntry> ReadNewEntries(string path, long fromOffset, out long newOffset)
        {
            // The offset is handed back unchanged and no entries are returned, so a caller that
            // polls this method never advances.
            newOffset = fromOffset;
            return Array.Empty<RawEntry>();
        }

        /// <summary>
        /// No raw entries are ever produced, so the buffer-based assembly has nothing to complete
        /// and returns null.
        /// </summary>
        public TurnRecord? TryCompleteTurn(List<RawEntry> buffer) => null;
        public TurnRecord? FlushPendingTurn(List<RawEntry> buffer) => null;
        public TurnRecord? BuildPendingSnapshot(List<RawEntry> buffer) => null;

        public Task<List<TurnRecord>> TryGetLatestTurnsAsync(
            string workspacePath,
            CancellationToken ct = default)
        {
            // This one empty list is returned for a blank workspace, a missing or empty
            // transcript, and any read failure.
            var result = new List<TurnRecord>();

            if (string.IsNullOrWhiteSpace(workspacePath))
            {
                return Task.FromResult(result);
            }

            try
            {
                // Cancellation is checked once, before the work starts; the rest runs
                // synchronously and is wrapped in a completed Task.
                ct.ThrowIfCancellationRequested();

                var transcript = AntigravityWorkspaceResolver.SelectNewestForWorkspace(
                    workspacePath, null, 8);
                // A null transcript, or one with zero steps, yields an empty list rather than an
                // error.
                if (transcript is null || transcript.Trajectory.Steps.Count == 0)
                {
                    return Task.FromResult(result);
                }

                return Task.FromResult(BuildTurns(transcript));
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so callers can tell it apart from a failed read, which
                // gives an empty list.
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure is written to debug output and swallowed.
                System.Diagnostics.Debug.WriteLine($"[AntigravityDetailParser] Transcript read failed: {ex.Message}");
                return Task.FromResult(result);
            }
        }

        // ------------------------------------------------------------------
        //  Turn building
        // ------------------------------------------------------------------

        private List<TurnRecord> BuildTurns(AntigravityTranscript transcript)
        {
            var turns = new List<TurnRecord>();
            var steps = transcript.Trajectory.Steps;
            var cascadeId = transcript.CascadeId;

            // Holds the index of each user-input step; each one opens a turn that runs to the next
            // one or to the end. For example, step types [A, U, A, A, U, A] give boundaries [1,
            // 4], which produce an initiative turn 0..1, a turn 1..4 and a turn 4..6.
            var userInputBoundaries = new List<int>();
            for (var i = 0; i < steps.Count; i++)
            {
                if (string.Equals(steps[i].Type, "CORTEX_STEP_TYPE_USER_INPUT", StringComparison.Ordinal))
                {
                    userInputBoundaries.Add(i);
                }
            }

            var firstUserIdx = userInputBoundaries.Count > 0 ? userInputBoundaries[0] : -1;
            // Steps before the first user input become a synthetic assistant-initiative turn. With
            // no user input at all, firstUserIdx is -1 and the boundary loop is empty, so no turns
            // are built even when assistant steps exist.
            if (firstUserIdx > 0)
            {
                var initiative = BuildOneTurn(
                    steps, 0, firstUserIdx,
                    isAssistantInitiative: true, cascadeId, isPending: false);
                if (initiative is not null) turns.Add(initiative);
            }

            // Pending status depends on file freshness: a last write under five minutes ago counts
            // as still being written.
            var stillBeingWritten = (DateTime.UtcNow - transcript.LastWriteUtc) < PendingFreshnessWindow;

            for (var i = 0; i < userInputBoundaries.Count; i++)
            {
                var start = userInputBoundaries[i];
                var end = i + 1 < userInputBoundaries.Count
                    ? userInputBoundaries[i + 1]
                    : steps.Count;

                var isLatest = i == userInputBoundaries.Count - 1;
                // Only the final turn can be pending, and only while the file is fresh and no
                // planner response in its range has text.
                var shouldMarkPending = isLatest
                    && stillBeingWritten
                    && !HasFinalAssistantText(steps, start, end);

                var turn = BuildOneTurn(
                    steps, start, end,
                    isAssistantInitiative: false, cascadeId, isPending: shouldMarkPending);
                if (turn is not null) turns.Add(turn);
            }

            return turns;
        }

        /// <summary>
        /// True if the step range already contains at least one PLANNER_RESPONSE
        /// with non-empty response text. Used to decide whether the latest turn
        /// is "still streaming" (no assistant text yet, so the Replay UI should
        /// flag pending) or "done" (we already have something to show).
        /// </summary>
        private static bool HasFinalAssistantText(
            List<TrajectoryStep> steps, int startInclusive, int endExclusive)
        {
            for (var i = startInclusive; i < endExclusive; i++)
            {
                var pr = steps[i].PlannerResponse;
                if (pr is null) continue;
                // ?? falls back only on null, so an empty Response does not fall through to
                // ModifiedResponse; whitespace-only text counts as no text.
                var text = pr.Response ?? pr.ModifiedResponse ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(text)) return true;
            }
            return false;
        }

        private TurnRecord? BuildOneTurn(
            List<TrajectoryStep> steps,
            int startInclusive,
            int endExclusive,
            bool isAssistantInitiative,
            string cascadeId,
            bool isPending)
        {
            // An empty or inverted range yields no turn.
            if (endExclusive <= startInclusive) return null;

            // Initiative turns start with a placeholder prompt; user turns start empty, and the
            // user-input branch fills them in.
            var userText = isAssistantInitiative ? "(assistant initiative)" : string.Empty;
            var assistantParts = new List<string>();
            var editOps = new List<EditOp>();
            var allFiles = new List<string>();
            // Deduplicates paths case-insensitively, while allFiles keeps them in first-seen
            // order.
            var seenFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            DateTime? started = null;

            for (var i = startInclusive; i < endExclusive; i++)
            {
                var step = steps[i];

                // The timestamp comes from the first step in the range with a parseable CreatedAt,
                // which need not be the range's first step.
                if (started is null && TryParseTimestamp(step.Metadata?.CreatedAt, out var ts))
                {
                    started = ts;
                }

                if (string.Equals(step.Type, "CORTEX_STEP_TYPE_USER_INPUT", StringComparison.Ordinal))
                {
                    // Only the first non-blank user input sets the prompt. A user range starts at
                    // its only user-input step, and an initiative range has none.
                    if (string.IsNullOrEmpty(userText) || userText == "(assistant initiative)")
                    {
                        var raw = step.UserInput?.UserResponse ?? string.Empty;
                        // When UserResponse is null or empty, the item texts are joined with
                        // newlines; a null item text becomes an empty line.
                        if (string.IsNullOrEmpty(raw))
                        {
                            if (step.UserInput?.Items is not null)
                            {
                                raw = string.Join('\n', step.UserInput.Items.Select(it => it.Text ?? string.Empty));
                            }
                        }
                        raw = raw.Trim();
                        // Input that is blank after trimming leaves the prompt as it was, either
                        // empty or the placeholder.
                        if (!string.IsNullOrEmpty(raw))
                        {
                            userText = raw;
                        }
                    }
                    continue;
                }

                // Apart from their timestamp, steps of any other type add nothing to the turn.
                if (string.Equals(step.Type, "CORTEX_STEP_TYPE_PLANNER_RESPONSE", StringComparison.Ordinal))
                {
                    var pr = step.PlannerResponse;
                    if (pr is null) continue;

                    var responseText = pr.Response ?? pr.ModifiedResponse ?? string.Empty;
                    if (!string.IsNullOrWhiteSpace(responseText))
                    {
                        // Every non-blank response is kept trimmed, but SummarizeAssistant stores
                        // only the last one.
                        assistantParts.Add(responseText.Trim());
                    }

                    if (pr.ToolCalls is not null)
                    {
                        foreach (var tc in pr.ToolCalls)
                        {
                            ExtractToolCallEditOps(tc, editOps, allFiles, seenFiles);
                        }
                    }
                    continue;
                }
            }

            // A turn is reconstructable with no ops or with only StrReplace ops. Any Write marks
            // it non-reconstructable, including the empty placeholder Writes left by truncated or
            // unknown tools.
            var reconstructable = editOps.Count == 0 || editOps.All(op => op.OpType != EditOpType.Write);
            // Turns with nothing to show are dropped unless pending; an initiative turn always has
            // its placeholder prompt, so it is never dropped here.
            if (!isPending && string.IsNullOrEmpty(userText) && assistantParts.Count == 0 && editOps.Count == 0)
            {
                return null;
            }

            // This prefixed id serves both as the seed for the record id and as the session path.
            var sessionId = "antigravity:" + cascadeId;
            var startOffset = StepOffset(steps, startInclusive);
            // The end offset is one past the last step's index; steps indexed 10..14 give offsets
            // 10 and 15.
            var endOffset = StepOffset(steps, endExclusive - 1) + 1;

            return new TurnRecord(
                Id: TurnRecord.StableIdFromOffset(sessionId, startOffset),
                IdeName: IdeName,
                IsSubagent: false,
                SessionPath: sessionId,
                OffsetStart: startOffset,
                OffsetEnd: endOffset,
                Timestamp: started,
                UserPrompt: userText,
                AssistantSummary: SummarizeAssistant(assistantParts),
                EditOps: editOps,
                AllFilesAffected: allFiles,
                IsReconstructable: reconstructable,
                WorkspacePath: _workspacePath,
                IsPending: isPending);
        }

        /// <summary>
        /// Uses the step's own StepIndex when set, otherwise its position in the list.
        /// </summary>
        private static long StepOffset(List<TrajectoryStep> steps, int position) =>
            steps[position].StepIndex ?? position;

        /// <summary>
        /// Pulls edits out of one tool call's argsJson.
        ///
        ///   replace_file_content {TargetFile, TargetContent, ReplacementContent}
        ///   write_to_file        {TargetFile, CodeContent}
        ///
        /// Falls back to a "touched file" record (OpType=Write with empty
        /// payloads) for unfamiliar tool names that smell file-related, so the
        /// UI can still show that the user changed something.
        /// </summary>
        private static void ExtractToolCallEditOps(
            ToolCall tc,
            List<EditOp> ops,
            List<string> allFiles,
            HashSet<string> seenFiles)
        {
            var name = tc.Name;
            if (string.IsNullOrEmpty(name)) return;
            // A call with no name or no arguments records nothing, not even its file.
            if (string.IsNullOrWhiteSpace(tc.ArgumentsJson)) return;

            System.Text.Json.Nodes.JsonNode? parsed;
            try { parsed = System.Text.Json.Nodes.JsonNode.Parse(tc.ArgumentsJson); }
            catch (System.Text.Json.JsonException ex)
            {
                System.Diagnostics.Debug.WriteLine($"[AntigravityDetailParser] Args parse failed for {name}: {ex.Message}");
                return;
            }
            // Arguments that parse to an array or a scalar are ignored.
            if (parsed is not System.Text.Json.Nodes.JsonObject obj) return;

            // TargetFile is preferred and AbsolutePath is the fallback. The file goes into
            // allFiles for any call that names a path, even one that yields no edit op below.
            var targetFile = ReadString(obj, "TargetFile")
                          ?? ReadString(obj, "AbsolutePath");
            if (string.IsNullOrEmpty(targetFile)) return;
            AddFile(targetFile, allFiles, seenFiles);

            if (name.Equals("replace_file_content", StringComparison.Ordinal)
                || name.Equals("edit_file", StringComparison.Ordinal))
            {
                var target = ReadString(obj, "TargetContent");
                var replacement = ReadString(obj, "ReplacementContent");
                // With both sides missing, the file stays listed but no op is added.
                if (target is null && replacement is null) return;

                // Antigravity intentionally truncates TargetContent /
                // ReplacementContent with [Old string omitted to save
                // tokens] / "...". Surface those rows as Write ops carrying
                // no payload — the Before/After pane shows a "content edit
                // (text omitted by IDE)" placeholder instead of the literal
                // marker char.
                if (AntigravityTranscriptParser.LooksTruncated(target)
                    || AntigravityTranscriptParser.LooksTruncated(replacement))
                {
                    ops.Add(new EditOp(targetFile, string.Empty, string.Empty, EditOpType.Write));
                    return;
                }

                // A missing side becomes an empty string; the other side is kept as-is.
                ops.Add(new EditOp(
                    FilePath:   targetFile,
                    OldString:  target ?? string.Empty,
                    NewString:  replacement ?? string.Empty,
                    OpType:     EditOpType.StrReplace));
                return;
            }

            if (name.Equals("write_to_file", StringComparison.Ordinal))
            {
                var content = ReadString(obj, "CodeContent");
                // Truncated content is dropped, so the Write carries empty content instead of the
                // marker.
                if (AntigravityTranscriptParser.LooksTruncated(content)) content = null;
                ops.Add(new EditOp(
                    FilePath:   targetFile,
                    OldString:  string.Empty,
                    NewString:  content ?? string.Empty,
                    OpType:     EditOpType.Write));
                return;
            }

            // Any tool whose name suggests a file edit but we don't know its
            // payload schema gets recorded as "touched" so the consent path
            // doesn't silently miss edits.
            if (LooksLikeFileEdit(name))
            {
                ops.Add(new EditOp(
                    FilePath:   targetFile,
                    OldString:  string.Empty,
                    NewString:  string.Empty,
                    OpType:     EditOpType.Write));
            }
        }

        private static bool LooksLikeFileEdit(string toolName)
        {
            // The name must contain "file" plus one of write, edit, replace or create, ignoring
            // case. "create_file" matches, but "read_file" and "edit_notebook" do not.
            if (toolName.IndexOf("file", StringComparison.OrdinalIgnoreCase) < 0) return false;
            return toolName.IndexOf("write", StringComparison.OrdinalIgnoreCase) >= 0
                || toolName.IndexOf("edit",  StringComparison.OrdinalIgnoreCase) >= 0
                || toolName.IndexOf("replace", StringComparison.OrdinalIgnoreCase) >= 0
                || toolName.IndexOf("create", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool TryParseTimestamp(string? input, out DateTime ts)
        {
            ts = default;
            if (string.IsNullOrWhiteSpace(input)) return false;
            // A string with no offset is taken as UTC, one with an offset is converted to UTC; an
            // unparseable value returns false, and the caller tries the next step.
            return DateTime.TryParse(
                input,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                out ts);
        }

        private static string SummarizeAssistant(List<string> parts)
        {
            if (parts.Count == 0) return string.Empty;

            // Only the last response survives. Past 16384 characters it is cut and given a suffix,
            // so the result is at most 16384 characters plus the suffix.
            var last = parts[^1];
            if (last.Length > 16384)
            {
                return last[..16384] + "…[truncated for storage]";
            }
            return last;
        }

        // ------------------------------------------------------------------
        //  JSON helpers
        // ------------------------------------------------------------------

        private static readonly TimeSpan PendingFreshnessWindow = TimeSpan.FromMinutes(5);

        private static string? ReadString(System.Text.Json.Nodes.JsonObject obj, string key)
        {
            // Only string JSON values come back; numbers, booleans, objects, arrays, JSON null and
            // missing keys all give null.
            if (obj.TryGetPropertyValue(key, out var node) && node is System.Text.Json.Nodes.JsonValue val)
            {
                if (val.TryGetValue<string>(out var s)) return s;
            }
            return null;
        }

        private static void AddFile(string path, List<string> all, HashSet<string> seen)
        {
            if (string.IsNullOrEmpty(path)) return;
            // Paths are trimmed before deduplication, so "A.cs " and "a.cs" count as one entry,
            // and the first spelling is kept.
            var normalized = path.Trim();
            if (seen.Add(normalized)) all.Add(normalized);
        }
    }
}
