using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using TorteFen.Replay.Core;

namespace TorteFen.Replay.Adapters;

/// <summary>
/// Parses Claude Code session JSONL files and reconstructs logical turns.
/// Real files live under C:\Users\&lt;user&gt;\.claude\projects\&lt;project-hash&gt;\&lt;session&gt;.jsonl (not .claude-code).
/// </summary>
public sealed class ClaudeCodeDetailParser : IIdeDetailParser
{
    private readonly string? _workspacePath;

    public string IdeName => "claude-code";

    public ClaudeCodeDetailParser(string? workspacePath = null)
    {
        _workspacePath = workspacePath;
    }

    public IEnumerable<string> GetSessionPaths(string workspacePath)
    {
        // A blank workspace yields no sessions. Any other value only gates the scan, since every
        // project folder is returned regardless of which workspace was passed.
        if (string.IsNullOrWhiteSpace(workspacePath))
        {
            return Array.Empty<string>();
        }

        try
        {
            var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            var root = Path.Combine(userProfile, ".claude", "projects");
            if (!Directory.Exists(root))
            {
                return Array.Empty<string>();
            }

            // Sessions are organized as .claude/projects/<project-hash>/<session>.jsonl.
            // Need to scan one subfolder level deeper than the other adapters so we don't
            // miss most of the real traffic.
            var result = new List<string>();
            // Only files inside project subfolders are collected; .jsonl files placed directly in
            // the projects root are not included.
            foreach (var sub in Directory.EnumerateDirectories(root))
            {
                // Each project subfolder is enumerated under its own try, so one unreadable folder
                // does not drop sessions from the rest. The search is recursive, which also picks
                // up files under nested subagents folders.
                try
                {
                    result.AddRange(Directory.EnumerateFiles(sub, "*.jsonl", SearchOption.AllDirectories));
                }
                catch (Exception ex)
                {
                    Debug.WriteLine($"[{nameof(ClaudeCodeDetailParser)}] Subfolder enumerate failed ({sub}): {ex.Message}");
                }
            }
            return result;
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[{nameof(ClaudeCodeDetailParser)}] GetSessionPaths failed: {ex.Message}");
            return Array.Empty<string>();
        }
    }

    public IEnumerable<string> GetWatchRoots(string workspacePath)
    {
        // Background watcher's job: tell me when there are new sessions/changes.
        // Watching the whole projects root is enough — OnFileChanged filters by cwd
        // so the bound tab still sees only its own work. Avoids per-project hash
        // computation (Claude names folders from cwd path but the exact rule is
        // subjective and easy to drift).
        var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var globalRoot = Path.Combine(userProfile, ".claude", "projects");
        if (Directory.Exists(globalRoot))
        {
            yield return globalRoot;
        }
    }

    public bool IsSubagentPath(string sessionPath)
    {
        if (string.IsNullOrEmpty(sessionPath))
        {
            return false;
        }
        // Claude Code subagents (Task tool agents) are written under a `subagents/`
        // subfolder, not under a `*-agent-*.jsonl` filename.
        return sessionPath.IndexOf("\\subagents\\", StringComparison.OrdinalIgnoreCase) >= 0
            || sessionPath.IndexOf("/subagents/", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    public IEnumerable<RawEntry> ReadNewEntries(string path, long fromOffset, out long newOffset)
    {
        var raw = JsonlLineReader.ReadLines(path, fromOffset, out newOffset, IdeName);
        if (string.IsNullOrEmpty(_workspacePath))
        {
            return raw;
        }
        // Filtering only applies when the parser was bound to a workspace. Otherwise every entry
        // read from the file is returned.
        return FilterByWorkspaceCwd(raw);
    }

    /// <summary>
    /// Pass through every entry whose cwd is the bound workspace or lies inside it, such as a
    /// subfolder-cwd session (e.g. frontend/); a session in a parent folder is not this workspace's.
    /// Also passes through entries without a cwd field — those are continuations or
    /// service events that will inherit within-segment alignment later.
    /// </summary>
    private IEnumerable<RawEntry> FilterByWorkspaceCwd(IEnumerable<RawEntry> entries)
    {
        foreach (var entry in entries)
        {
            // Entries that are not objects, or that have no string cwd, are passed through instead
            // of dropped.
            if (entry.Json.ValueKind != JsonValueKind.Object)
            {
                yield return entry;
                continue;
            }
            var cwd = ReadCwdOrNull(entry.Json);
            if (string.IsNullOrEmpty(cwd))
            {
                yield return entry;
                continue;
            }
            // With workspace C:\ws, a cwd of C:\ws\frontend passes; a parent such as C:\ or an
            // unrelated cwd is dropped.
            if (WorkspacePathMatcher.IsInside(cwd, _workspacePath))
            {
                yield return entry;
            }
        }
    }

    /// <summary>
    /// A cwd that is missing or not a string yields null, which the filter treats as "no cwd" and
    /// passes through.
    /// </summary>
    private static string? ReadCwdOrNull(JsonElement root)
    {
        if (!root.TryGetProperty("cwd", out var v))
        {
            return null;
        }
        if (v.ValueKind != JsonValueKind.String)
        {
            return null;
        }
        return v.GetString();
    }

    public TurnRecord? TryCompleteTurn(List<RawEntry> buffer)
    {
        if (buffer.Count == 0)
        {
            return null;
        }

        // Turn can start with a user text entry, or with any non-user entry that
        // opens the conversation (common: first turn of a session begins with an
        // assistant text block). Find the first user text entry that follows any
        // prefix we've seen; if we've accumulated 2+ user-text user entries, split
        // on the second one.
        var first = -1;
        for (var i = 0; i < buffer.Count; i++)
        {
            if (HasUserText(buffer[i]))
            {
                first = i;
                break;
            }
        }
        if (first < 0)
        {
            return null;
        }

        int next = -1;
        for (var i = first + 1; i < buffer.Count; i++)
        {
            if (HasUserText(buffer[i]))
            {
                next = i;
                break;
            }
        }
        if (next < 0)
        {
            return null;
        }

        // Only build a replay turn if the segment included at least one assistant
        // message (i.e. the user prompt got an answer).
        var sawAssistantText = false;
        for (int i = first; i < next; i++)
        {
            var entry = buffer[i];
            if (entry.Json.ValueKind != JsonValueKind.Object)
            {
                continue;
            }
            if (!entry.Json.TryGetProperty("message", out var msg) || msg.ValueKind != JsonValueKind.Object)
            {
                continue;
            }
            if (ReadStringProp(msg, "role") != "assistant")
            {
                continue;
            }
            sawAssistantText = true;
            break;
        }

        // A prompt left unanswered before the next one gets no turn: it is dropped, so the next
        // prompt opens the turn instead of every later prompt piling up behind it.
        if (!sawAssistantText)
        {
            buffer.RemoveRange(first, next - first);
            return TryCompleteTurn(buffer);
        }

        // The turn spans from index 0, not from `first`, so any prefix entries before the first
        // prompt (such as an opening assistant block) fold into this turn. Only entries before
        // `next` are removed, which leaves the next prompt at buffer[0] to open the following
        // turn.
        var completed = BuildTurn(buffer, 0, next, isPending: false);
        buffer.RemoveRange(0, next);
        return completed;
    }

    /// <summary>
    /// True if this entry is a real user message with text content
    /// (typed string OR content array containing type=text).
    /// Excludes tool_result entries, permission-mode/system events, etc.
    /// </summary>
    private static bool HasUserText(RawEntry entry)
    {
        var root = entry.Json;
        if (root.ValueKind != JsonValueKind.Object)
        {
            return false;
        }
        if (!root.TryGetProperty("message", out var msg))
        {
            return false;
        }
        if (msg.ValueKind != JsonValueKind.Object)
        {
            return false;
        }
        if (ReadStringProp(msg, "role") != "user")
        {
            return false;
        }

        // Whitespace-only text, and the "[Request interrupted by user]" marker Claude Code writes on
        // Esc, do not count as a prompt, so they cannot start or split a turn.
        var text = ExtractUserContent(msg).Trim();
        return !string.IsNullOrEmpty(text) && !text.StartsWith("[Request interrupted by user", StringComparison.Ordinal);
    }

    public TurnRecord? FlushPendingTurn(List<RawEntry> buffer)
    {
        if (buffer.Count == 0)
        {
            return null;
        }

        var sawUser = false;
        var sawAssistant = false;
        var lastAssistantPendingTool = false; // last assistant message stopped on tool_use
        foreach (var entry in buffer)
        {
            if (entry.Json.ValueKind != JsonValueKind.Object)
            {
                continue;
            }
            if (!entry.Json.TryGetProperty("message", out var msg) || msg.ValueKind != JsonValueKind.Object)
            {
                continue;
            }
            var role = ReadStringProp(msg, "role");
            if (role == "user")
            {
                if (!string.IsNullOrEmpty(ExtractUserContent(msg).Trim()))
                {
                    sawUser = true;
                }
            }
            else if (role == "assistant")
            {
                sawAssistant = true;
                // This is overwritten on every assistant entry, so only the last assistant message
                // decides. An earlier tool_use that was later answered does not block the flush.
                lastAssistantPendingTool = ReadStringProp(msg, "stop_reason") == "tool_use";
            }
        }

        if (!sawUser)
        {
            return null;
        }

        if (!sawAssistant)
        {
            return null; // user sent but assistant hasn't replied yet
        }

        // Assistant is mid tool_use chain (waiting for tool_result user message) — wait
        // until the user's next real prompt to flush, otherwise the turn is incomplete.
        if (lastAssistantPendingTool)
        {
            return null;
        }

        var flushed = BuildTurn(buffer, 0, buffer.Count, isPending: false);
        // The buffer is cleared before the emptiness check, so a segment that yields nothing is
        // still dropped rather than retried.
        buffer.Clear();
        if (string.IsNullOrEmpty(flushed.UserPrompt)
            && string.IsNullOrEmpty(flushed.AssistantSummary)
            && flushed.EditOps.Count == 0)
        {
            return null;
        }
        return flushed;
    }

    public TurnRecord? BuildPendingSnapshot(List<RawEntry> buffer)
    {
        if (buffer.Count == 0)
        {
            return null;
        }

        // A snapshot is only produced for exactly one prompt segment. With two or more prompts,
        // TryCompleteTurn is expected to split the buffer first, so null is returned.
        var segmentCount = 0;
        for (var i = 0; i < buffer.Count; i++)
        {
            if (!HasUserText(buffer[i]))
            {
                continue;
            }
            segmentCount++;
            if (segmentCount >= 2)
            {
                return null;
            }
        }

        if (segmentCount == 0)
        {
            return null;
        }

        var t = BuildTurn(buffer, 0, buffer.Count, isPending: true);
        if (string.IsNullOrEmpty(t.UserPrompt)
            && string.IsNullOrEmpty(t.AssistantSummary)
            && t.EditOps.Count == 0)
        {
            return null;
        }
        return t;
    }

    /// <summary>
    /// Builds a turn from buffer[startInclusive..endExclusive). An empty range gives offsets 0 and
    /// an empty session path, so the stable id then depends only on those defaults.
    /// </summary>
    private TurnRecord BuildTurn(List<RawEntry> buffer, int startInclusive, int endExclusive, bool isPending)
    {
        var userPrompt = string.Empty;
        var assistantTextParts = new List<string>();
        var editOps = new List<EditOp>();
        var allFiles = new List<string>();
        var seenFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        var offsetStart = endExclusive > startInclusive ? buffer[startInclusive].OffsetStart : 0L;
        var offsetEnd = endExclusive > startInclusive ? buffer[endExclusive - 1].OffsetEnd : 0L;
        var sessionPath = endExclusive > startInclusive ? buffer[startInclusive].SessionPath : string.Empty;
        DateTime? timestamp = null;

        for (int i = startInclusive; i < endExclusive; i++)
        {
            var root = buffer[i].Json;
            if (root.ValueKind != JsonValueKind.Object)
            {
                continue;
            }

            // The first parseable timestamp in the range wins. A value without an offset is
            // treated as UTC, and the result is always normalized to UTC.
            if (timestamp is null && root.TryGetProperty("timestamp", out var ts) && ts.ValueKind == JsonValueKind.String && DateTime.TryParse(ts.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed))
            {
                timestamp = parsed;
            }

            if (!root.TryGetProperty("message", out var msg) || msg.ValueKind != JsonValueKind.Object)
            {
                continue;
            }

            var role = ReadStringProp(msg, "role");
            if (role == "user")
            {
                // Only the first prompt (see HasUserText) is kept. tool_result user entries carry no
                // text blocks and extract as empty, and the interruption marker is no prompt, so
                // neither claims the prompt slot.
                if (string.IsNullOrEmpty(userPrompt) && HasUserText(buffer[i]))
                {
                    userPrompt = ExtractUserContent(msg).Trim();
                }
                continue;
            }

            if (role != "assistant")
            {
                continue;
            }
            if (!msg.TryGetProperty("content", out var content) || content.ValueKind != JsonValueKind.Array)
            {
                continue;
            }

            foreach (var block in content.EnumerateArray())
            {
                if (block.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }
                var t = ReadStringProp(block, "type");
                if (t == "text")
                {
                    var text = ReadStringProp(block, "text");
                    if (!string.IsNullOrWhiteSpace(text))
                    {
                        assistantTextParts.Add(text);
                    }
                }
                else if (t == "tool_use")
                {
                    HandleToolUse(block, editOps, allFiles, seenFiles);
                }
            }
        }

        // True when the turn contains no whole-file Write, i.e. only string replacements or no
        // edits at all.
        var reconstructable = editOps.Count == 0 || editOps.All(op => op.OpType != EditOpType.Write);
        return new TurnRecord(
            TurnRecord.StableIdFromOffset(sessionPath, offsetStart),
            IdeName,
            !string.IsNullOrEmpty(sessionPath) && IsSubagentPath(sessionPath),
            sessionPath,
            offsetStart,
            offsetEnd,
            timestamp,
            userPrompt,
            SummarizeAssistant(assistantTextParts),
            editOps,
            allFiles,
            reconstructable,
            _workspacePath,
            isPending);
    }

    private static string ExtractUserContent(JsonElement msg)
    {
        if (!msg.TryGetProperty("content", out var content))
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

        var sb = new StringBuilder();
        foreach (var block in content.EnumerateArray())
        {
            if (block.ValueKind != JsonValueKind.Object)
            {
                continue;
            }
            if (ReadStringProp(block, "type") != "text")
            {
                continue;
            }
            var text = ReadStringProp(block, "text");
            if (string.IsNullOrEmpty(text))
            {
                continue;
            }
            if (sb.Length > 0)
            {
                // Multiple text blocks are joined with a single newline; empty blocks are skipped,
                // so no blank separators appear.
                sb.Append('\n');
            }
            sb.Append(text);
        }
        return sb.ToString();
    }

    private static void HandleToolUse(JsonElement block, List<EditOp> ops, List<string> allFiles, HashSet<string> seenFiles)
    {
        var name = ReadStringProp(block, "name");
        if (string.IsNullOrEmpty(name))
        {
            return;
        }
        if (!IsEditTool(name))
        {
            return;
        }
        if (!block.TryGetProperty("input", out var input))
        {
            return;
        }
        if (input.ValueKind != JsonValueKind.Object)
        {
            return;
        }

        // A MultiEdit without an "edits" array falls through to the single-edit path below and is
        // read like Edit or Write.
        if (name.Equals("MultiEdit", StringComparison.OrdinalIgnoreCase) && input.TryGetProperty("edits", out var editsEl) && editsEl.ValueKind == JsonValueKind.Array)
        {
            var path = ReadStringProp(input, "file_path");
            if (string.IsNullOrEmpty(path))
            {
                return;
            }
            AddFile(path, allFiles, seenFiles);
            foreach (var item in editsEl.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }
                var oldS = ReadStringProp(item, "old_string");
                var newS = ReadStringProp(item, "new_string");
                // A sub-edit with both strings empty carries nothing to replay and is skipped. One
                // empty side is kept, covering pure insertions and deletions.
                if (string.IsNullOrEmpty(oldS) && string.IsNullOrEmpty(newS))
                {
                    continue;
                }
                ops.Add(new EditOp(path, oldS, newS, EditOpType.StrReplace));
            }
            return;
        }

        var filePath = ReadStringProp(input, "file_path");
        if (string.IsNullOrEmpty(filePath))
        {
            return;
        }
        AddFile(filePath, allFiles, seenFiles);

        var oldString = ReadStringProp(input, "old_string");
        var newString = ReadStringProp(input, "new_string");
        // Replacement fields take precedence. "content" is only consulted when both old_string and
        // new_string are empty, and then it becomes a Write with an empty old side.
        if (!string.IsNullOrEmpty(oldString) || !string.IsNullOrEmpty(newString))
        {
            ops.Add(new EditOp(filePath, oldString, newString, EditOpType.StrReplace));
            return;
        }

        var fileContent = ReadStringProp(input, "content");
        if (!string.IsNullOrEmpty(fileContent))
        {
            ops.Add(new EditOp(filePath, string.Empty, fileContent, EditOpType.Write));
        }
    }

    private static bool IsEditTool(string name)
    {
        return name.Equals("Edit", StringComparison.OrdinalIgnoreCase)
            || name.Equals("Write", StringComparison.OrdinalIgnoreCase)
            || name.Equals("MultiEdit", StringComparison.OrdinalIgnoreCase)
            || name.Equals("NotebookEdit", StringComparison.OrdinalIgnoreCase);
    }

    private static void AddFile(string path, List<string> all, HashSet<string> seen)
    {
        if (string.IsNullOrEmpty(path))
        {
            return;
        }
        // Paths are trimmed before deduplication. The comparer ignores case, so "A.cs" and "a.cs"
        // count once, and the list keeps first-seen order.
        var t = path.Trim();
        if (seen.Add(t))
        {
            all.Add(t);
        }
    }

    private static string SummarizeAssistant(List<string> parts)
    {
        // The limit is 16 * 1024 = 16384 characters. A longer final message keeps its first 16384
        // characters followed by the truncation marker.
        const int maxStored = 16 * 1024;
        if (parts.Count == 0)
        {
            return string.Empty;
        }
        // Only keep the final assistant message; earlier paragraphs are typically tool narration
        // ("让我看看…", "现在我需要…") and drown the signal that the user actually wants to read.
        var text = parts[^1].Trim();
        if (text.Length > maxStored)
        {
            return text[..maxStored] + "…[truncated for storage]";
        }
        return text;
    }

    private static string ReadStringProp(JsonElement obj, string name)
    {
        if (obj.ValueKind != JsonValueKind.Object)
        {
            return string.Empty;
        }
        if (!obj.TryGetProperty(name, out var prop))
        {
            return string.Empty;
        }
        if (prop.ValueKind != JsonValueKind.String)
        {
            return string.Empty;
        }
        return prop.GetString() ?? string.Empty;
    }

    private static bool IsAssistantThinkingOnly(JsonElement msg)
    {
        if (msg.ValueKind != JsonValueKind.Object)
        {
            return false;
        }
        if (!msg.TryGetProperty("content", out var content))
        {
            return false;
        }
        if (content.ValueKind != JsonValueKind.Array)
        {
            return false;
        }

        var found = false;
        foreach (var block in content.EnumerateArray())
        {
            if (block.ValueKind != JsonValueKind.Object)
            {
                continue;
            }
            var t = ReadStringProp(block, "type");
            if (string.IsNullOrEmpty(t))
            {
                continue;
            }
            found = true;
            if (t != "thinking")
            {
                return false;
            }
        }

        return found;
    }
}
