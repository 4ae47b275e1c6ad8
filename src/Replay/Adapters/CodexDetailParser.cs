/*
 * Finds Codex rollout JSONL session files for a workspace and rebuilds conversation turns from
 * their buffered entries as TurnRecord values. Discovery walks every .jsonl under the user's
 * .codex/sessions folder and keeps the files whose session_meta cwd lies inside the workspace.
 * Entries are read by byte offset through JsonlLineReader. TryCompleteTurn, FlushPendingTurn and
 * BuildPendingSnapshot each inspect a caller-owned List<RawEntry> and all build their record
 * through BuildTurn. TryCompleteTurn removes only the entries it consumed from the front of the
 * list, FlushPendingTurn clears the list once it builds a turn, and BuildPendingSnapshot never
 * changes it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using TorteFen.Replay.Core;

namespace TorteFen.Replay.Adapters
{
    /// <summary>
    /// Codex detail parser: locates `~/.codex/sessions/YYYY/MM/DD/rollout-*.jsonl`,
    /// reassembles turns (user_message → agent_message → patch_apply_end / response_item),
    /// and emits <see cref="TurnRecord"/>.
    /// </summary>
    public sealed class CodexDetailParser : IIdeDetailParser
    {
        /// <summary>
        /// Only the first 10 lines of a file are examined, and blank lines count toward that limit,
        /// so a session_meta entry further down hides the whole file from discovery.
        /// </summary>
        private const int SessionMetaScanLines = 10;
        /// <summary>
        /// Copied into the WorkspacePath of every TurnRecord this instance builds. It stays null
        /// with the default constructor, and it is independent of the workspacePath argument passed
        /// to GetSessionPaths.
        /// </summary>
        private readonly string? _workspacePath;
        public string IdeName => "codex";

        public CodexDetailParser(string? workspacePath = null)
        {
            _workspacePath = workspacePath;
        }

        /// <summary>
        /// Fast pure-filesystem discovery — scans all Codex session JSONL files and
        /// filters by session_meta.payload.cwd matching the given workspace path.
        /// No Git, no proxy, no external process calls.
        /// </summary>
        public IEnumerable<string> GetSessionPaths(string workspacePath)
        {
            // A blank workspace never reaches WorkspacePathMatcher and yields no sessions.
            if (string.IsNullOrWhiteSpace(workspacePath))
            {
                return Array.Empty<string>();
            }

            try
            {
                string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".codex", "sessions");
                if (!Directory.Exists(root))
                {
                    return Array.Empty<string>();
                }

                List<string> matches = new();
                int totalScanned = 0;
                int matched = 0;

                // The recursive search covers the nested date folders. Every file is opened and
                // partly read, so the cost grows with the total number of sessions, not with the
                // number that match.
                foreach (string filePath in Directory.EnumerateFiles(root, "*.jsonl", SearchOption.AllDirectories))
                {
                    totalScanned++;
                    // Read or parse failures inside ReadSessionMetaCwd come back as null, so one
                    // bad file is skipped instead of ending the scan.
                    string? cwd = ReadSessionMetaCwd(filePath);
                    if (cwd == null)
                    {
                        continue; // no session_meta in the first few lines
                    }

                    // Accept sessions whose cwd is the workspace or inside it; a session started in
                    // a parent folder is not this workspace's.
                    if (WorkspacePathMatcher.IsInside(cwd, workspacePath))
                    {
                        matches.Add(filePath);
                        matched++;
                    }
                }

                // matched always equals matches.Count; the separate counter only feeds this trace
                // line.
                Debug.WriteLine($"[CodexDetailParser] GetSessionPaths: {matched}/{totalScanned} session(s) match workspace '{workspacePath}'");
                return matches;
            }
            catch (Exception ex)
            {
                // An exception thrown while enumerating the directory tree discards any matches
                // found so far, and the caller receives an empty sequence.
                Debug.WriteLine($"[CodexDetailParser] GetSessionPaths failed: {ex.Message}");
                return Array.Empty<string>();
            }
        }

        /// <summary>
        /// Opens the JSONL session file, reads the first N lines, and extracts the
        /// workspace path from the session_meta entry:
        ///   { type: "session_meta", payload: { cwd: "..." } }
        /// Returns null if not found within the scan limit.
        /// </summary>
        private static string? ReadSessionMetaCwd(string filePath)
        {
            // FileShare.ReadWrite allows opening a file that another process still holds open for
            // writing.
            try
            {
                using FileStream stream = new(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                using StreamReader reader = new(stream);

                for (int i = 0; i < SessionMetaScanLines; i++)
                {
                    string? line = reader.ReadLine();
                    if (line == null)
                    {
                        return null;
                    }

                    // The substring test avoids parsing lines that cannot be the meta entry. A
                    // malformed line that does contain the text makes JsonDocument.Parse throw,
                    // and the catch below then ends the scan of that file with null instead of
                    // moving on to the next line.
                    if (string.IsNullOrWhiteSpace(line) || line.IndexOf("session_meta", StringComparison.Ordinal) < 0)
                    {
                        continue;
                    }

                    using JsonDocument doc = JsonDocument.Parse(line);
                    JsonElement root = doc.RootElement;
                    if (root.ValueKind != JsonValueKind.Object)
                    {
                        continue;
                    }

                    if (!root.TryGetProperty("type", out JsonElement typeEl) || typeEl.ValueKind != JsonValueKind.String)
                    {
                        continue;
                    }

                    if (typeEl.GetString() != "session_meta")
                    {
                        continue;
                    }

                    if (!root.TryGetProperty("payload", out JsonElement payload))
                    {
                        continue;
                    }

                    // payload is not checked to be an object; if it is any other JSON kind,
                    // TryGetProperty throws InvalidOperationException, which the catch turns into
                    // a null result.
                    if (!payload.TryGetProperty("cwd", out JsonElement cwdEl))
                    {
                        continue;
                    }

                    if (cwdEl.ValueKind != JsonValueKind.String)
                    {
                        continue;
                    }

                    // The first qualifying line wins, and GetString on a String element does not
                    // return null here.
                    return cwdEl.GetString();
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[CodexDetailParser] session_meta read failed for {filePath}: {ex.Message}");
            }

            return null;
        }

        public IEnumerable<string> GetWatchRoots(string workspacePath)
        {
            // The workspace argument is not used: the single shared sessions root is watched.
            // Because this is an iterator, the existence check runs only when the caller
            // enumerates the result.
            string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".codex", "sessions");
            if (Directory.Exists(root))
            {
                yield return root;
            }
        }

        /// <summary>
        /// Codex does not maintain sidechain subagent files, so this always returns false.
        /// </summary>
        public bool IsSubagentPath(string sessionPath)
        {
            return false;
        }

        public IEnumerable<RawEntry> ReadNewEntries(string path, long fromOffset, out long newOffset)
        {
            // Offsets pass straight through, and IdeName tags each entry as coming from codex.
            return JsonlLineReader.ReadLines(path, fromOffset, out newOffset, IdeName);
        }

        /// <summary>
        /// Completion marker: `event_msg` with payload.type == "task_complete" (for an interrupted
        /// turn "turn_aborted", or else the next user_message).
        /// That is the end-of-turn boundary, distinct from the streaming `agent_message`
        /// deltas that may appear many times before the turn finalises.
        /// </summary>
        public TurnRecord? TryCompleteTurn(List<RawEntry> buffer)
        {
            if (buffer.Count == 0)
            {
                return null;
            }

            // The first task_complete or turn_aborted closes a turn, and so does a second
            // user_message (an interrupted turn with no abort written), just before it. Entries
            // after the end stay in the buffer for the next turn.
            int completeIdx = -1;
            bool sawUserMessage = false;
            for (int i = 0; i < buffer.Count; i++)
            {
                // End markers are tested first, so a task_complete or turn_aborted at index i
                // always ends the turn at i itself.
                if (IsTaskComplete(buffer[i].Json))
                {
                    completeIdx = i;
                    break;
                }

                JsonElement root = buffer[i].Json;
                if (ReadStringProp(root, "type") == "event_msg" && root.TryGetProperty("payload", out JsonElement p)
                    && ReadStringProp(p, "type") == "user_message")
                {
                    if (sawUserMessage)
                    {
                        // Example: [user_message A, agent_message, response_item, user_message B]
                        // reaches B at i = 3, so completeIdx = 2; entries 0 to 2 form the turn and
                        // B stays at the front of the buffer. completeIdx cannot become -1 here,
                        // because sawUserMessage is only set at an earlier index.
                        completeIdx = i - 1;
                        break;
                    }

                    sawUserMessage = true;
                }
            }

            // With no end found, the buffer is left exactly as it was.
            if (completeIdx < 0)
            {
                return null;
            }

            // Example: a task_complete at index 4 builds the turn from entries 0 to 4 and removes
            // those five, so a later call starts from whatever followed.
            TurnRecord record = BuildTurn(buffer, 0, completeIdx + 1, isPending: false);
            buffer.RemoveRange(0, completeIdx + 1);
            return record;
        }

        public TurnRecord? FlushPendingTurn(List<RawEntry> buffer)
        {
            if (buffer.Count == 0)
            {
                return null;
            }

            bool hasComplete = false;
            bool endsOnAnswer = false;
            for (int i = 0; i < buffer.Count; i++)
            {
                if (IsTaskComplete(buffer[i].Json))
                {
                    hasComplete = true;
                    break;
                }

                // The agent's last response item decides: after its message the open turn can be
                // flushed; after the prompt, reasoning, a tool call or its output it is still working.
                JsonElement root = buffer[i].Json;
                // Each response_item overwrites the flag, so only the last one before the first
                // end marker decides, and event_msg entries never change it. Example:
                // [user_message, assistant message, reasoning item] ends with endsOnAnswer false
                // and returns null.
                if (ReadStringProp(root, "type") == "response_item" && root.TryGetProperty("payload", out JsonElement p))
                {
                    endsOnAnswer = ReadStringProp(p, "type") == "message" && ReadStringProp(p, "role") == "assistant";
                }
            }

            // Unlike TryCompleteTurn, this builds the turn from the whole buffer, including
            // anything after the first task_complete. With neither a task_complete nor a closing
            // answer it returns null and leaves the buffer untouched.
            if (!hasComplete && !endsOnAnswer)
            {
                return null;
            }

            TurnRecord record = BuildTurn(buffer, 0, buffer.Count, isPending: false);
            // The buffer is cleared before the emptiness check, so a turn with no prompt, summary
            // or edits is discarded together with its entries.
            buffer.Clear();

            if (string.IsNullOrEmpty(record.UserPrompt)
                && string.IsNullOrEmpty(record.AssistantSummary)
                && record.EditOps.Count == 0)
            {
                return null;
            }

            return record;
        }

        public TurnRecord? BuildPendingSnapshot(List<RawEntry> buffer)
        {
            if (buffer.Count == 0)
            {
                return null;
            }

            // A buffer that already holds an end marker yields no snapshot; only a turn that is
            // still open is reported.
            for (int i = 0; i < buffer.Count; i++)
            {
                if (IsTaskComplete(buffer[i].Json))
                {
                    return null;
                }
            }

            // Built with isPending true and without touching the buffer, so repeated snapshots of
            // the same buffer can be made as it grows.
            TurnRecord record = BuildTurn(buffer, 0, buffer.Count, isPending: true);

            if (string.IsNullOrEmpty(record.UserPrompt)
                && string.IsNullOrEmpty(record.AssistantSummary)
                && record.EditOps.Count == 0)
            {
                return null;
            }

            return record;
        }

        /// <summary>
        /// Reads entries in the half-open range [startInclusive, endExclusive) in two passes: the
        /// first collects patch call ids, and the second gathers the prompt, answer text, edit ops,
        /// files and the first timestamp. An empty range gives zero offsets and an empty session
        /// path.
        /// </summary>
        private TurnRecord BuildTurn(List<RawEntry> buffer, int startInclusive, int endExclusive, bool isPending)
        {
            string userPrompt = string.Empty;
            string summary = string.Empty;
            List<EditOp> ops = new List<EditOp>();
            List<string> filesAll = new List<string>();
            // Paths are deduplicated without regard to case, and the first spelling seen is the
            // one kept in filesAll.
            HashSet<string> filesSeen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            DateTime? ts = null;
            // The record's Id is computed from the first entry's session path and start offset,
            // and offsetEnd comes from the last entry in the range.
            long offsetStart = endExclusive > startInclusive ? buffer[startInclusive].OffsetStart : 0;
            long offsetEnd = endExclusive > startInclusive ? buffer[endExclusive - 1].OffsetEnd : 0;
            string sessionPath = endExclusive > startInclusive ? buffer[startInclusive].SessionPath : string.Empty;

            // Replaying the same call twice would double its edits, so the call_ids of the applied
            // patch_apply_end events in the range that carry their changes are gathered first, and
            // an apply_patch custom_tool_call with one of those ids is skipped wherever it stands.
            HashSet<string> returnedCallIds = new HashSet<string>(StringComparer.Ordinal);
            for (int i = startInclusive; i < endExclusive; i++)
            {
                JsonElement r = buffer[i].Json;
                if (ReadStringProp(r, "type") == "event_msg" && r.TryGetProperty("payload", out JsonElement p)
                    && ReadStringProp(p, "type") == "patch_apply_end"
                    && p.TryGetProperty("changes", out JsonElement ch) && ch.ValueKind == JsonValueKind.Object
                    && !(p.TryGetProperty("success", out JsonElement ok) && ok.ValueKind == JsonValueKind.False))
                {
                    // A patch_apply_end without a call_id adds an empty string; that never
                    // suppresses anything, because the check below ignores empty call ids.
                    returnedCallIds.Add(ReadStringProp(p, "call_id"));
                }
            }

            // Both hold trimmed text. lastFinalAnswer is overwritten by each later qualifying
            // agent_message or assistant response message, so the latest one in the range wins.
            string? lastFinalAnswer = null;
            string? lastCompleteMessage = null;

            for (int i = startInclusive; i < endExclusive; i++)
            {
                JsonElement root = buffer[i].Json;
                if (root.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                // The timestamp comes from the first entry in the range that has a parsable one,
                // even if that entry is skipped afterwards for lacking an object payload.
                if (!ts.HasValue && TryReadTimestamp(root, out DateTime parsedTs))
                {
                    ts = parsedTs;
                }

                string topType = ReadStringProp(root, "type");
                if (!root.TryGetProperty("payload", out JsonElement payload) || payload.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                string subtype = ReadStringProp(payload, "type");

                if (topType == "event_msg")
                {
                    switch (subtype)
                    {
                        case "user_message":
                            {
                                string message = ReadStringProp(payload, "message");
                                // Only the first non-blank user_message is kept, trimmed. When
                                // FlushPendingTurn builds from a buffer holding several prompts,
                                // the later ones are ignored.
                                if (string.IsNullOrEmpty(userPrompt) && !string.IsNullOrWhiteSpace(message))
                                {
                                    userPrompt = message.Trim();
                                }

                                break;
                            }

                        case "agent_message":
                            {
                                string phase = ReadStringProp(payload, "phase");
                                // A missing or empty phase counts as an answer; any phase other
                                // than final_answer, compared without regard to case, is skipped.
                                if (!string.IsNullOrEmpty(phase) && !phase.Equals("final_answer", StringComparison.OrdinalIgnoreCase))
                                {
                                    break;
                                }

                                string message = ReadStringProp(payload, "message");
                                if (!string.IsNullOrWhiteSpace(message))
                                {
                                    lastFinalAnswer = message.Trim();
                                }

                                break;
                            }

                        case "patch_apply_end":
                            {
                                // Only an explicit false skips the event; an absent success field
                                // is treated as applied.
                                if (payload.TryGetProperty("success", out JsonElement successEl) && successEl.ValueKind == JsonValueKind.False)
                                {
                                    break;
                                }

                                if (payload.TryGetProperty("changes", out JsonElement changes) && changes.ValueKind == JsonValueKind.Object)
                                {
                                    IEnumerator<JsonProperty> dictEnum = changes.EnumerateObject();
                                    try
                                    {
                                        while (dictEnum.MoveNext())
                                        {
                                            JsonProperty kvp = dictEnum.Current;
                                            string relPath = kvp.Name;
                                            if (string.IsNullOrEmpty(relPath))
                                            {
                                                continue;
                                            }

                                            // The path is recorded as affected even when its
                                            // change value is not an object and produces no op.
                                            AddFile(relPath, filesAll, filesSeen);

                                            if (kvp.Value.ValueKind != JsonValueKind.Object)
                                            {
                                                continue;
                                            }

                                            string kind = ReadStringProp(kvp.Value, "type");
                                            string unifiedDiff = ReadStringProp(kvp.Value, "unified_diff");

                                            if (string.IsNullOrEmpty(unifiedDiff))
                                            {
                                                // With no diff text, a content-less op is
                                                // synthesized: "add" gives Create, "delete" gives
                                                // Delete, and any other or missing type gives Patch.
                                                EditOpType synthType = kind switch
                                                {
                                                    "add" => EditOpType.Create,
                                                    "delete" => EditOpType.Delete,
                                                    _ => EditOpType.Patch
                                                };
                                                ops.Add(new EditOp(relPath, string.Empty, string.Empty, synthType));
                                                continue;
                                            }

                                            // The change type string is handed to the diff parser
                                            // together with the path.
                                            ops.AddRange(ApplyPatchParser.ParseUnifiedDiff(relPath, unifiedDiff, kind));
                                        }
                                    }
                                    finally
                                    {
                                        dictEnum.Dispose();
                                    }
                                }

                                break;
                            }

                        case "task_complete":
                            {
                                // turn_aborted has no case here, so an aborted turn takes its
                                // summary only from answers seen earlier in the range.
                                string m = ReadStringProp(payload, "last_agent_message");
                                if (!string.IsNullOrWhiteSpace(m))
                                {
                                    lastCompleteMessage = m.Trim();
                                }

                                break;
                            }
                    }

                    continue;
                }

                if (topType != "response_item")
                {
                    continue;
                }

                // An apply_patch tool call adds edits only when no applied patch_apply_end in the
                // same range carries its call id; the edits are parsed from its full patch text,
                // and each op's path is also recorded as affected.
                if (subtype == "custom_tool_call")
                {
                    if (ReadStringProp(payload, "name") != "apply_patch")
                    {
                        continue;
                    }

                    string callId = ReadStringProp(payload, "call_id");
                    if (!string.IsNullOrEmpty(callId) && returnedCallIds.Contains(callId))
                    {
                        continue;
                    }

                    string patchText = ReadStringProp(payload, "input");
                    if (string.IsNullOrEmpty(patchText))
                    {
                        continue;
                    }

                    foreach (EditOp op in ApplyPatchParser.ParseFullPatch(patchText))
                    {
                        ops.Add(op);
                        AddFile(op.FilePath, filesAll, filesSeen);
                    }

                    continue;
                }

                // Assistant response messages replace the stored answer in the same way as final
                // agent_message events, taking the text from their content parts.
                if (subtype == "message" && ReadStringProp(payload, "role") == "assistant")
                {
                    string text = ExtractResponseItemText(payload);
                    if (!string.IsNullOrWhiteSpace(text))
                    {
                        lastFinalAnswer = text.Trim();
                    }
                }
            }

            // A task_complete message takes priority over any streamed answer; with neither, the
            // summary stays empty.
            string summarySource = !string.IsNullOrWhiteSpace(lastCompleteMessage)
                ? lastCompleteMessage!
                : (lastFinalAnswer ?? string.Empty);

            // The limit is 16384 characters; longer text is cut there and the marker suffix is
            // added, so a stored summary can be slightly longer than the limit.
            const int MaxStoredSummaryLength = 16 * 1024;
            summary = summarySource.Length > MaxStoredSummaryLength
                ? summarySource.Substring(0, MaxStoredSummaryLength) + "…[truncated for storage]"
                : summarySource;

            // A turn is reconstructable unless at least one op is a Write. Create, Delete and Patch
            // ops alone still leave it reconstructable.
            bool reconstructable = ops.Count == 0 || ops.All(op => op.OpType != EditOpType.Write);

            // IsSubagent is always false for this parser, matching IsSubagentPath.
            return new TurnRecord(
                Id: TurnRecord.StableIdFromOffset(sessionPath, offsetStart),
                IdeName: IdeName,
                IsSubagent: false,
                SessionPath: sessionPath,
                OffsetStart: offsetStart,
                OffsetEnd: offsetEnd,
                Timestamp: ts,
                UserPrompt: userPrompt,
                AssistantSummary: summary,
                EditOps: ops,
                AllFilesAffected: filesAll,
                IsReconstructable: reconstructable,
                WorkspacePath: _workspacePath,
                IsPending: isPending);
        }

        /// <summary>
        /// True for an event_msg whose payload type is task_complete or turn_aborted; every other
        /// shape, including a non-object entry or payload, returns false.
        /// </summary>
        private static bool IsTaskComplete(JsonElement root)
        {
            if (root.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            if (ReadStringProp(root, "type") != "event_msg")
            {
                return false;
            }

            if (!root.TryGetProperty("payload", out JsonElement payload))
            {
                return false;
            }

            if (payload.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            // An interrupted turn ends at its turn_aborted.
            return ReadStringProp(payload, "type") is "task_complete" or "turn_aborted";
        }

        /// <summary>
        /// A string without an offset is read as UTC, and one with an offset is converted to UTC,
        /// so the result is always in UTC; a missing, non-string or unparsable value returns false
        /// with ts left at its default.
        /// </summary>
        private static bool TryReadTimestamp(JsonElement root, out DateTime ts)
        {
            ts = default;
            if (!root.TryGetProperty("timestamp", out JsonElement tsEl))
            {
                return false;
            }

            if (tsEl.ValueKind != JsonValueKind.String)
            {
                return false;
            }

            return DateTime.TryParse(
                tsEl.GetString(),
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                out ts);
        }

        /// <summary>
        /// A plain string content is returned unchanged. An array keeps only the non-empty text of
        /// output_text and text parts and joins them with newlines; for example, parts "a", an
        /// image part and "b" give "a\nb".
        /// </summary>
        private static string ExtractResponseItemText(JsonElement payload)
        {
            if (!payload.TryGetProperty("content", out JsonElement content))
            {
                return string.Empty;
            }

            if (content.ValueKind == JsonValueKind.String)
            {
                return content.GetString() ?? string.Empty;
            }

            if (content.ValueKind != JsonValueKind.Array)
            {
                return string.Empty;
            }

            StringBuilder sb = new StringBuilder();
            foreach (JsonElement part in content.EnumerateArray())
            {
                if (part.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                string type = ReadStringProp(part, "type");
                if (type != "output_text" && type != "text")
                {
                    continue;
                }

                string text = ReadStringProp(part, "text");
                if (string.IsNullOrEmpty(text))
                {
                    continue;
                }

                if (sb.Length > 0)
                {
                    sb.Append('\n');
                }

                sb.Append(text);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Paths are trimmed before deduplication, so two spellings that differ only in surrounding
        /// spaces count as one file.
        /// </summary>
        private static void AddFile(string? path, List<string> all, HashSet<string> seen)
        {
            if (string.IsNullOrEmpty(path))
            {
                return;
            }

            string t = path.Trim();
            if (seen.Add(t))
            {
                all.Add(t);
            }
        }

        /// <summary>
        /// Never returns null: a non-object element, a missing property and a non-string value all
        /// give an empty string, so an absent field cannot be told apart from an empty one.
        /// </summary>
        private static string ReadStringProp(JsonElement obj, string name)
        {
            if (obj.ValueKind != JsonValueKind.Object)
            {
                return string.Empty;
            }

            return !obj.TryGetProperty(name, out JsonElement el) ? string.Empty : el.ValueKind != JsonValueKind.String ? string.Empty : el.GetString() ?? string.Empty;
        }
    }
}
