/*
 * Reads Cursor agent transcripts and turns them into TurnRecords. GetSessionPaths and
 * GetWatchRoots map the workspace to a folder under the user profile's .cursor/projects and list
 * its agent-transcripts JSONL files. ReadNewEntries feeds raw lines from a byte offset into a
 * buffer that the caller owns. TryCompleteTurn cuts a finished turn off the front of that buffer,
 * FlushPendingTurn empties what is left, and BuildPendingSnapshot builds an in-progress view
 * without changing the buffer. All three build through BuildTurn, which takes the prompt, the
 * reply and the edit operations from role-tagged message content.
 */
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using TorteFen.Replay.Core;

namespace TorteFen.Replay.Adapters;

/// <summary>
/// Parses Cursor agent session JSONL: <c>~/.cursor/projects/&lt;hashed-workspace&gt;/agent-transcripts/*.jsonl</c>,
/// including nested subagents under <c>.../subagents/*.jsonl</c>.
/// </summary>
public sealed class CursorDetailParser : IIdeDetailParser
{
    /// <summary>
    /// Strips each timestamp element and the whitespace after it, so CleanUserQuery sees the
    /// user_query wrapper at the start of the text.
    /// </summary>
    private static readonly Regex TimestampWrapperRegex = new(
        @"<timestamp>[^<]*</timestamp>\s*",
        RegexOptions.Compiled);

    /// <summary>
    /// The lazy capture with outer \s* leaves leading and trailing whitespace outside the group,
    /// and [\s\S] lets the query span newlines; only the first wrapper is matched.
    /// </summary>
    private static readonly Regex UserQueryWrapperRegex = new(
        @"<user_query>\s*([\s\S]*?)\s*</user_query>",
        RegexOptions.Compiled);
    /// <summary>
    /// Maps a workspace path to the Cursor project folder name under
    /// <c>~/.cursor/projects/</c>: the drive colon is dropped, separators, spaces,
    /// dots and underscores become <c>-</c>, and a leading drive letter is lowercased.
    /// </summary>
    private static string HashCursorWorkspacePath(string path)
    {
        // Null or empty input comes back unchanged; the public callers have already rejected blank
        // paths.
        if (string.IsNullOrEmpty(path)) return path;
        // Normalising and trimming trailing separators makes "C:\a\" and "C:\a" map to the same
        // folder name; on failure the raw string is mapped instead.
        try { path = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar); }
        catch { /* keep the path as given */ }
        var sb = new System.Text.StringBuilder(path.Length);
        foreach (var c in path)
        {
            // Trace "C:\Users\dev\my_app.v2": 'C' is the first character emitted, so it becomes
            // 'c'; the colon is dropped; each separator, '_' and '.' becomes '-', giving
            // "c-Users-dev-my-app-v2". For "/home/x" the leading '/' becomes '-', so no letter is
            // lowercased.
            if (c == ':') continue;                    // drop drive-letter colon
            if (c == '\\' || c == '/' || c == ' ' || c == '.' || c == '_')
            {
                sb.Append('-');
                continue;
            }
            // Cursor lowercases the drive letter; everything else is verbatim
            if (sb.Length == 0 && char.IsLetter(c)) sb.Append(char.ToLowerInvariant(c));
            else sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Exact tool names matched case-insensitively; any other name can still count as a write
    /// through LooksLikeWriteIntent.
    /// </summary>
    private static readonly HashSet<string> WriteTools = new(StringComparer.OrdinalIgnoreCase)
    {
        "Edit",
        "Write",
        "Create",
        "MultiEdit",
        "ReplaceFile",
        "WriteFile",
        "EditFile",
        "Patch",
        "ApplyPatch",
        "StrReplace",
    };

    /// <summary>
    /// Stamped on every TurnRecord and passed to JsonlLineReader; as a single token it matches any
    /// display name containing "cursor" in ParserRegistry.
    /// </summary>
    public string IdeName => "cursor";

    /// <summary>
    /// The stored path is only copied onto built TurnRecords; the session and watch-root lookups
    /// take their own workspace argument.
    /// </summary>
    public CursorDetailParser(string? workspacePath = null)
    {
        _workspacePath = workspacePath;
    }

    /// <summary>
    /// Returns an empty array for a blank workspace, any missing folder level, or any exception,
    /// which is logged, so callers never see a throw from this lookup.
    /// </summary>
    public IEnumerable<string> GetSessionPaths(string workspacePath)
    {
        if (string.IsNullOrWhiteSpace(workspacePath))
            return Array.Empty<string>();

        try
        {
            var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".cursor", "projects");
            if (!Directory.Exists(root))
                return Array.Empty<string>();

            var hashName = HashCursorWorkspacePath(workspacePath);
            var projectDir = Path.Combine(root, hashName);
            if (!Directory.Exists(projectDir))
                return Array.Empty<string>();

            var transcripts = Path.Combine(projectDir, "agent-transcripts");
            if (!Directory.Exists(transcripts))
                return Array.Empty<string>();

            // Recursive so subagents/*.jsonl are enumerated too
            return Directory.GetFiles(transcripts, "*.jsonl", SearchOption.AllDirectories);
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine("[CursorDetailParser] GetSessionPaths failed: " + ex.Message);
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Runs lazily when enumerated, yields at most one folder, and has no exception handling of its
    /// own.
    /// </summary>
    public IEnumerable<string> GetWatchRoots(string workspacePath)
    {
        if (string.IsNullOrWhiteSpace(workspacePath))
            yield break;

        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".cursor", "projects");
        if (!Directory.Exists(root))
            yield break;

        var hashName = HashCursorWorkspacePath(workspacePath);
        var projectDir = Path.Combine(root, hashName);
        if (!Directory.Exists(projectDir))
            yield break;

        // The transcripts folder is the single watch root.
        var transcripts = Path.Combine(projectDir, "agent-transcripts");
        if (Directory.Exists(transcripts))
            yield return transcripts;
    }

    public bool IsSubagentPath(string sessionPath)
    {
        if (string.IsNullOrEmpty(sessionPath))
            return false;
        // Needs a full "subagents" directory segment with either separator; a file merely named
        // subagents.jsonl does not count.
        return sessionPath.IndexOf("\\subagents\\", StringComparison.OrdinalIgnoreCase) >= 0
               || sessionPath.IndexOf("/subagents/", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// The returned newOffset is where the next read should start, so repeated calls only see lines
    /// appended since the last one.
    /// </summary>
    public IEnumerable<RawEntry> ReadNewEntries(string path, long fromOffset, out long newOffset)
        => JsonlLineReader.ReadLines(path, fromOffset, out newOffset, IdeName);

    /// <summary>
    /// Trace [user "fix", assistant, assistant, user "next"]: the first user is index 0, index 1
    /// sets the assistant flag, and index 3 is a user with text, so completeEnd is 3. User entries
    /// without text blocks, and users seen before any assistant reply, never end a turn.
    /// </summary>
    public TurnRecord? TryCompleteTurn(List<RawEntry> buffer)
    {
        if (buffer.Count == 0)
            return null;

        var firstUser = FindFirstUserWithText(buffer, 0);
        if (firstUser < 0)
            return null;

        int completeEnd = -1;
        var sawAssistantAfterFirstUser = false;

        for (var i = firstUser + 1; i < buffer.Count; i++)
        {
            var root = buffer[i].Json;
            if (root.ValueKind != JsonValueKind.Object)
                continue;

            var role = ReadStringProp(root, "role");
            if (role == "assistant")
            {
                sawAssistantAfterFirstUser = true;
                continue;
            }

            if (role != "user")
                continue;
            if (!sawAssistantAfterFirstUser)
                continue;
            if (!HasNonEmptyUserText(root))
                continue;

            completeEnd = i;
            break;
        }

        if (completeEnd < 0)
            return null;

        // The range starts at 0, so any entries before the first user with text are folded into
        // this turn too.
        var record = BuildTurn(buffer, 0, completeEnd, isPending: false);
        // Removes only entries before the boundary, so the "next" user entry stays at index 0 and
        // starts the following turn.
        buffer.RemoveRange(0, completeEnd);
        return record;
    }

    private static int FindFirstUserWithText(List<RawEntry> buffer, int startFrom)
    {
        for (var i = startFrom; i < buffer.Count; i++)
        {
            var root = buffer[i].Json;
            if (root.ValueKind != JsonValueKind.Object)
                continue;
            if (ReadStringProp(root, "role") != "user")
                continue;
            if (!HasNonEmptyUserText(root))
                continue;
            return i;
        }

        return -1;
    }

    /// <summary>
    /// Emits whatever remains as a final turn. It needs both a user with text and an assistant
    /// entry, and it keeps the buffer intact while the turn is mid tool call.
    /// </summary>
    public TurnRecord? FlushPendingTurn(List<RawEntry> buffer)
    {
        if (buffer.Count == 0)
            return null;

        // Gate on actual dialogue, not file edits: chat-only turns (no write/patch)
        // still need to become TurnRecords.
        var hasDialogueUser = false;
        var hasAssistant = false;
        foreach (var e in buffer)
        {
            if (e.Json.ValueKind != JsonValueKind.Object)
                continue;
            var role = ReadStringProp(e.Json, "role");
            if (role == "user")
            {
                if (HasNonEmptyUserText(e.Json))
                    hasDialogueUser = true;
            }
            else if (role == "assistant")
                hasAssistant = true;
        }

        if (!hasDialogueUser)
            return null;

        if (!hasAssistant)
            return null;

        // A turn ENDING on a tool_use block is mid-flight: the assistant is
        // awaiting the tool result that will be written in a later JSONL
        // append. Don't emit until the tool result and final response land.
        if (IsLastAssistantBlockToolUse(buffer))
            return null;

        var record = BuildTurn(buffer, 0, buffer.Count, isPending: false);
        // The buffer is cleared before the emptiness check, so a turn that yields no prompt,
        // summary or edits is dropped together with its entries.
        buffer.Clear();
        if (string.IsNullOrEmpty(record.UserPrompt) && string.IsNullOrEmpty(record.AssistantSummary)
            && record.EditOps.Count == 0)
            return null;

        return record;
    }

    /// <summary>
    /// Inspect the last assistant entry's content array — if its trailing block
    /// is <c>tool_use</c>, the assistant is awaiting a tool result and the turn
    /// is mid-flight. Returns false when the buffer ends with a completed
    /// (text / thinking) response.
    /// </summary>
    private static bool IsLastAssistantBlockToolUse(List<RawEntry> buffer)
    {
        // Only the last assistant entry decides; user entries after it are skipped, and a
        // malformed last assistant entry counts as not awaiting a tool.
        for (var i = buffer.Count - 1; i >= 0; i--)
        {
            var entry = buffer[i];
            if (entry.Json.ValueKind != JsonValueKind.Object) continue;
            if (ReadStringProp(entry.Json, "role") != "assistant") continue;

            if (!entry.Json.TryGetProperty("message", out var msg)) return false;
            if (msg.ValueKind != JsonValueKind.Object) return false;
            if (!msg.TryGetProperty("content", out var content)) return false;
            if (content.ValueKind != JsonValueKind.Array) return false;

            var len = content.GetArrayLength();
            if (len == 0) return false;

            var tail = content[len - 1];
            if (tail.ValueKind != JsonValueKind.Object) return false;
            var tailType = ReadStringProp(tail, "type");
            return string.Equals(tailType, "tool_use", StringComparison.Ordinal);
        }
        return false;
    }

    private static bool HasNonEmptyUserText(JsonElement root)
    {
        if (!root.TryGetProperty("message", out var msg) || msg.ValueKind != JsonValueKind.Object)
            return false;
        if (!msg.TryGetProperty("content", out var content) || content.ValueKind != JsonValueKind.Array)
            return false;
        // Only text blocks count, and whitespace-only text is empty, so user entries that carry
        // only other block types are not treated as dialogue.
        var raw = ExtractAllText(content);
        return !string.IsNullOrWhiteSpace(raw);
    }

    /// <summary>
    /// Gives a view of the turn in progress without mutating the buffer. A lone user prompt is
    /// enough; no assistant reply is required, unlike FlushPendingTurn.
    /// </summary>
    public TurnRecord? BuildPendingSnapshot(List<RawEntry> buffer)
    {
        if (buffer.Count == 0)
            return null;

        var sawUser = false;
        var sawAssistantAfterUser = false;
        var hasCompleteBoundary = false;
        foreach (var e in buffer)
        {
            var root = e.Json;
            if (root.ValueKind != JsonValueKind.Object)
                continue;
            var role = ReadStringProp(root, "role");
            if (role == "user")
            {
                if (!HasNonEmptyUserText(root))
                    continue;
                // A user, then an assistant, then another user with text is a finished turn that
                // TryCompleteTurn should consume, so no snapshot is built for it.
                if (sawAssistantAfterUser)
                {
                    hasCompleteBoundary = true;
                    break;
                }
                sawUser = true;
            }
            else if (role == "assistant" && sawUser)
            {
                // Assistant entries before the first user with text are ignored when looking for a
                // boundary.
                sawAssistantAfterUser = true;
            }
        }

        if (hasCompleteBoundary)
            return null;

        if (!sawUser)
            return null;

        var record = BuildTurn(buffer, 0, buffer.Count, isPending: true);
        if (string.IsNullOrEmpty(record.UserPrompt) && string.IsNullOrEmpty(record.AssistantSummary)
            && record.EditOps.Count == 0)
            return null;

        return record;
    }

    /// <summary>
    /// Later user text overwrites earlier text, so the prompt is the last non-empty cleaned user
    /// message in the range, and the summary is the last assistant text part.
    /// </summary>
    private TurnRecord BuildTurn(List<RawEntry> buffer, int startInclusive, int endExclusive, bool isPending)
    {
        var userQuery = string.Empty;
        var assistantParts = new List<string>();
        var ops = new List<EditOp>();
        var allFiles = new List<string>();
        var seenFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Offsets come from the first and last entries, and the id is derived from the session
        // path and start offset, so rebuilding the same turn yields the same id; an empty range
        // yields zero offsets and an empty path.
        long offStart = endExclusive > startInclusive ? buffer[startInclusive].OffsetStart : 0;
        long offEnd = endExclusive > startInclusive ? buffer[endExclusive - 1].OffsetEnd : 0;
        var sessionPath = endExclusive > startInclusive ? buffer[startInclusive].SessionPath : string.Empty;
        // The timestamp is the file's last-write time, not a per-entry time, so all turns built
        // from the same file state share it.
        var sessionMtimeUtc = TryReadSessionFileMtimeUtc(sessionPath);

        for (var i = startInclusive; i < endExclusive; i++)
        {
            var root = buffer[i].Json;
            if (root.ValueKind != JsonValueKind.Object)
                continue;

            var role = ReadStringProp(root, "role");
            if (!root.TryGetProperty("message", out var message))
                continue;
            if (message.ValueKind != JsonValueKind.Object)
                continue;
            if (!message.TryGetProperty("content", out var content))
                continue;
            if (content.ValueKind != JsonValueKind.Array)
                continue;

            if (role == "user")
            {
                var raw = ExtractAllText(content);
                var cleaned = CleanUserQuery(raw);
                if (!string.IsNullOrWhiteSpace(cleaned))
                    userQuery = cleaned;
            }
            else if (role == "assistant")
            {
                foreach (var block in content.EnumerateArray())
                {
                    if (block.ValueKind != JsonValueKind.Object)
                        continue;
                    var t = ReadStringProp(block, "type");
                    if (t == "text")
                    {
                        var txt = ReadStringProp(block, "text");
                        if (!string.IsNullOrWhiteSpace(txt))
                            assistantParts.Add(txt);
                    }
                    else if (t == "tool_use")
                    {
                        HandleToolUse(block, ops, allFiles, seenFiles);
                    }
                }
            }
        }

        var summary = SummarizeAssistant(assistantParts);
        // True when there are no ops or every op is one of the four listed types; a single Write
        // op, from full-content input, makes it false.
        var reconstructable = ops.Count == 0 || ops.All(op => op.OpType is EditOpType.StrReplace or EditOpType.Patch or EditOpType.Create or EditOpType.Delete);

        return new TurnRecord(
            TurnRecord.StableIdFromOffset(sessionPath, offStart),
            IdeName,
            !string.IsNullOrEmpty(sessionPath) && IsSubagentPath(sessionPath),
            sessionPath,
            offStart,
            offEnd,
            sessionMtimeUtc,
            userQuery,
            summary,
            ops,
            allFiles,
            reconstructable,
            _workspacePath,
            isPending);
    }

    private static int FindFirstUser(List<RawEntry> buffer, int from = 0)
    {
        for (var i = from; i < buffer.Count; i++)
        {
            var r = buffer[i].Json;
            if (r.ValueKind == JsonValueKind.Object && ReadStringProp(r, "role") == "user")
                return i;
        }

        return -1;
    }

    /// <summary>
    /// Last-write time of the session JSONL, used as the turn's timestamp.
    /// </summary>
    private static DateTime? TryReadSessionFileMtimeUtc(string sessionPath)
    {
        // Null when there is no path or the read fails; the failure is logged and never thrown.
        if (string.IsNullOrEmpty(sessionPath))
            return null;
        try
        {
            return File.GetLastWriteTimeUtc(sessionPath);
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine(
                "[CursorDetailParser] mtime read failed for " + sessionPath + ": " + ex.Message);
            return null;
        }
    }

    private void HandleToolUse(JsonElement block, List<EditOp> ops, List<string> allFiles, HashSet<string> seenFiles)
    {
        var name = ReadStringProp(block, "name");
        if (string.IsNullOrEmpty(name))
            return;
        if (!WriteTools.Contains(name) && !LooksLikeWriteIntent(name))
            return;

        if (!block.TryGetProperty("input", out var input))
            return;

        // A string input is treated as whole patch text and split into ops by ApplyPatchParser.
        if (input.ValueKind == JsonValueKind.String)
        {
            var patch = input.GetString() ?? string.Empty;
            foreach (var op in ApplyPatchParser.ParseFullPatch(patch))
            {
                ops.Add(op);
                AddFile(op.FilePath, allFiles, seenFiles);
            }
            return;
        }

        if (input.ValueKind != JsonValueKind.Object)
            return;

        var path = ReadStringProp(input, "path");
        if (string.IsNullOrEmpty(path))
            path = ReadStringProp(input, "file_path");

        if (string.IsNullOrEmpty(path))
            return;

        var oldStr = ReadStringProp(input, "old_string");
        var newStr = ReadStringProp(input, "new_string");
        // Either string is enough: {"path":"a.cs","old_string":"","new_string":"x"} yields a
        // StrReplace with an empty old text.
        if (!string.IsNullOrEmpty(oldStr) || !string.IsNullOrEmpty(newStr))
        {
            ops.Add(new EditOp(path, oldStr, newStr, EditOpType.StrReplace));
            AddFile(path, allFiles, seenFiles);
            return;
        }

        var content = ReadStringProp(input, "content");
        if (!string.IsNullOrEmpty(content))
        {
            ops.Add(new EditOp(path, string.Empty, content, EditOpType.Write));
            AddFile(path, allFiles, seenFiles);
            return;
        }

        // With no replacement strings or content, the file is still listed among touched files,
        // just without an op.
        AddFile(path, allFiles, seenFiles);
    }

    private static void AddFile(string path, List<string> allFiles, HashSet<string> seen)
    {
        if (string.IsNullOrEmpty(path))
            return;
        // Trimmed before de-duplication, and the set ignores case, so " A.cs" and "a.cs" keep only
        // the first spelling seen.
        var p = path.Trim();
        if (seen.Add(p))
            allFiles.Add(p);
    }

    /// <summary>Heuristic for write tools not in the known list.</summary>
    private static bool LooksLikeWriteIntent(string toolName)
    {
        // Plain substring tests on the lowercased name, so for example "search_replace" qualifies
        // through "replace".
        var n = toolName.ToLowerInvariant();
        return n.Contains("edit")
               || n.Contains("write")
               || n.Contains("create")
               || n.Contains("patch")
               || n.Contains("apply")
               || n.Contains("modify")
               || n.Contains("replace");
    }

    private static string ExtractAllText(JsonElement contentArray)
    {
        var sb = new System.Text.StringBuilder();
        foreach (var block in contentArray.EnumerateArray())
        {
            if (block.ValueKind != JsonValueKind.Object)
                continue;
            if (ReadStringProp(block, "type") != "text")
                continue;
            var t = ReadStringProp(block, "text");
            if (string.IsNullOrEmpty(t))
                continue;
            // Text blocks are joined with single newlines; non-text and empty blocks add nothing,
            // not even a separator.
            if (sb.Length > 0)
                sb.Append('\n');
            sb.Append(t);
        }

        return sb.ToString();
    }

    private static string CleanUserQuery(string text)
    {
        // Null becomes empty, while whitespace-only text is returned unchanged; callers discard it
        // with IsNullOrWhiteSpace.
        if (string.IsNullOrWhiteSpace(text))
            return text ?? string.Empty;

        text = TimestampWrapperRegex.Replace(text, string.Empty);
        var m = UserQueryWrapperRegex.Match(text);
        // "<timestamp>t</timestamp>\n<user_query>\n fix bug \n</user_query>" becomes "fix bug";
        // text without the wrapper is returned whole, trimmed.
        if (m.Success)
            return m.Groups[1].Value.Trim();

        return text.Trim();
    }

    private static string SummarizeAssistant(List<string> parts)
    {
        if (parts.Count == 0)
            return string.Empty;
        // Only the final text part is kept. A 20000-character part keeps its first 16384
        // characters plus the marker.
        var last = parts[^1].Trim();
        if (last.Length > 16384)
            return last[..16384] + "…[truncated for storage]";
        return last;
    }

    private static string ReadStringProp(JsonElement obj, string name)
    {
        // Missing, non-object or non-string values all read as empty, so role and type checks
        // compare against exact, case-sensitive strings without null checks.
        if (obj.ValueKind != JsonValueKind.Object)
            return string.Empty;
        if (!obj.TryGetProperty(name, out var el))
            return string.Empty;
        if (el.ValueKind != JsonValueKind.String)
            return string.Empty;
        return el.GetString() ?? string.Empty;
    }

    /// <summary>
    /// Null when the parser was built without a workspace; it is passed through as-is.
    /// </summary>
    private readonly string? _workspacePath;
}
