using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace TorteFen.Sync;

/// <summary>
/// Reads chat history directly from the IDE's own session files on disk.
///
/// IMPORTANT: This reads from the IDE's files — it never writes or shares files between IDEs.
/// Each IDE stores chat history in a location only that IDE knows about:
///   Claude Code  → %USERPROFILE%\.claude\projects\{hashed-path}\*.jsonl
///   Codex        → %USERPROFILE%\.codex\sessions\YYYY\MM\DD\rollout-*.jsonl
///   Cursor       → %USERPROFILE%\.cursor\projects\{hashed-path}\agent-transcripts\*.jsonl
///   Copilot→VSCode → %APPDATA%\Code\User\workspaceStorage\&lt;hash&gt;\GitHub.copilot-chat\transcripts\*.jsonl
///
/// Cursor's {hashed-path} is the workspace path with ':' dropped and separators, spaces,
/// dots and underscores replaced by '-' (see <see cref="HashCursorWorkspacePath"/>).
/// VS Code's workspaceStorage folders are matched through the folder URI stored in each
/// folder's <c>workspace.json</c> (see <see cref="NormalizeWorkspacePathForVsCode"/>).
/// </summary>
public static class SessionReader
{
    #region Cross-IDE constants

    private const string ClaudeIde = "Claude Code";
    private const string CodexIde = "Codex";
    private const int ReadRetryAttempts = 3;
    private const int ReadRetryDelayMs = 100;

    #endregion

    #region Path Constants — Claude

    private const int MaxClaudeLinesScanned = 20000;

    #endregion

    #region Path Constants — Codex

    private const int CodexSessionMetaScanLines = 10;

    #endregion

    #region Public interface

    /// <summary>
    /// Dispatches on substrings of ideName in a fixed order, so a name containing both "claude" and
    /// "codex" goes to Claude. Unknown names and any exceptions return null.
    /// </summary>
    public static string? FindLatestSessionFile(string? ideName, string? workspacePath)
    {
        if (string.IsNullOrWhiteSpace(ideName) || string.IsNullOrWhiteSpace(workspacePath))
            return null;

        try
        {
            if (ideName.Contains("claude", StringComparison.OrdinalIgnoreCase))
                return FindLatestClaudeFile(workspacePath);
            if (ideName.Contains("codex", StringComparison.OrdinalIgnoreCase))
                return FindLatestCodexFile(workspacePath);
            if (ideName.Contains("cursor", StringComparison.OrdinalIgnoreCase))
                return FindLatestCursorFile(workspacePath);
            if (ideName.Contains("copilot", StringComparison.OrdinalIgnoreCase))
                return FindLatestVsCodeCopilotFile(workspacePath);
        }
        catch (Exception ex)
        {
            Debug.WriteLine("[SessionReader] FindLatestSessionFile error: " + ex.Message);
        }

        return null;
    }

    public static List<string> ReadAllSessionLines(string? sessionFilePath)
    {
        if (string.IsNullOrWhiteSpace(sessionFilePath))
            return new List<string>();

        return ReadAllLinesWithRetry(sessionFilePath);
    }

    /// <summary>
    /// Enumerates every `.jsonl` Cursor transcript on disk for <paramref name="workspacePath"/>,
    /// including transcripts nested in sub-folders of <c>agent-transcripts</c>.
    ///
    /// Returns an empty list if the workspace folder isn't hashed under
    /// <c>~/.cursor/projects/</c> or the transcript root doesn't exist yet.
    /// </summary>
    public static List<string> EnumerateCursorSessionFiles(string? workspacePath)
    {
        var files = new List<string>();
        if (string.IsNullOrWhiteSpace(workspacePath))
            return files;

        try
        {
            var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".cursor", "projects");
            if (!Directory.Exists(root))
                return files;

            var projectHash = HashCursorWorkspacePath(workspacePath);
            var projectMatch = Path.Combine(root, projectHash);
            if (!Directory.Exists(projectMatch))
                return files;

            var agentTranscripts = Path.Combine(projectMatch, "agent-transcripts");
            if (!Directory.Exists(agentTranscripts))
                return files;

            files.AddRange(Directory.GetFiles(agentTranscripts, "*.jsonl", SearchOption.AllDirectories));
        }
        catch (Exception ex)
        {
            Debug.WriteLine("[SessionReader] Enumerate Cursor files failed for " + workspacePath + ": " + ex.Message);
        }

        return files;
    }

    /// <summary>
    /// Only Claude and Codex histories can be read into messages; other IDEs log and return an
    /// empty list.
    /// </summary>
    public static List<ChatMessage> ReadLastMessages(string? ideName, string? workspacePath, int count = 10)
    {
        if (count <= 0)
            return new List<ChatMessage>();

        if (string.IsNullOrWhiteSpace(ideName) || string.IsNullOrWhiteSpace(workspacePath))
        {
            Debug.WriteLine($"[SessionReader] Ignoring empty ide/workspace (ide='{ideName}', ws='{workspacePath}')");
            return new List<ChatMessage>();
        }

        try
        {
            if (ideName.Contains("claude", StringComparison.OrdinalIgnoreCase))
                return ReadClaudeCode(workspacePath, count);
            if (ideName.Contains("codex", StringComparison.OrdinalIgnoreCase))
                return ReadCodex(workspacePath, count);

            Debug.WriteLine("[SessionReader] No session format known for IDE '" + ideName + "'");
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[SessionReader] Unexpected error for {ideName}@{workspacePath}: {ex.Message}");
        }

        return new List<ChatMessage>();
    }

    #endregion

    #region Claude Code

    private static List<ChatMessage> ReadClaudeCode(string workspacePath, int count)
    {
        // Workspace-filtered scan. We enumerate every project subfolder, mtime-sort every
        // .jsonl file, and filter per line by `cwd == workspacePath OR cwd is inside
        // workspacePath`, so sessions started in a sub-folder of the workspace still surface.
        //
        // Every candidate line is gated by this cwd check before any row is emitted,
        // so sessions of other workspaces never leak into this one.
        var orderedCandidates = EnumerateAllClaudeJsonlsByMtime();
        if (orderedCandidates.Count == 0)
            return new List<ChatMessage>();

        var messages = new List<ChatMessage>();
        var crossWorkspaceLines = 0;
        string? firstNonMatchingCwd = null;
        var linesScanned = 0;
        var sawAnyParseableLine = false;

        foreach (var candidate in orderedCandidates)
        {
            if (linesScanned >= MaxClaudeLinesScanned)
                break;

            // Each file is read from its end, and only this workspace's lines count toward the cap,
            // so the cap drops the workspace's oldest messages, never its newest.
            foreach (var line in Enumerable.Reverse(ReadAllLinesWithRetry(candidate)))
            {
                if (linesScanned >= MaxClaudeLinesScanned)
                    break;

                if (string.IsNullOrWhiteSpace(line))
                    continue;

                var parsed = TryParseClaudeLineRaw(line);
                if (!parsed.HasValue)
                    continue;
                sawAnyParseableLine = true;

                // Only finished assistant turns are shown.
                if (!IsShownClaudeLine(parsed.Value))
                    continue;

                // workspace-isolation: the session must run IN `workspacePath` or inside a
                // sub-directory of it. Otherwise skip.
                if (!string.IsNullOrEmpty(parsed.Value.Cwd))
                {
                    if (!WorkspacePathMatcher.IsInside(parsed.Value.Cwd, workspacePath))
                    {
                        crossWorkspaceLines++;
                        if (firstNonMatchingCwd == null)
                            firstNonMatchingCwd = parsed.Value.Cwd;
                        continue;
                    }
                }
                linesScanned++;

                // Belt-and-braces skip for truly empty text; ExtractClaudeContentText
                // already returns the empty string for non-text content.
                if (string.IsNullOrWhiteSpace(parsed.Value.Content))
                    continue;

                messages.Add(ToClaudeMessage(parsed.Value));
            }
        }

        // Files and their lines are visited newest-first, so they are collected out of time order; the
        // sort by Timestamp restores chronology before the tail is taken. Lines without a
        // parseable timestamp get the current UTC time and sort last.
        messages.Reverse();
        messages.Sort((a, b) => a.Timestamp.CompareTo(b.Timestamp));

        // This is logged only when nothing matched but lines were parsed and at least one was
        // rejected for a different cwd. That way an empty result is distinguishable from a missing
        // or empty history.
        if (messages.Count == 0 && sawAnyParseableLine &&
            crossWorkspaceLines > 0 && firstNonMatchingCwd != null)
        {
            Debug.WriteLine($"[SessionReader] No Claude lines match workspace='{workspacePath}'; " +
                $"{crossWorkspaceLines} line(s) were for '{firstNonMatchingCwd}' instead");
        }

        // TakeTail keeps the last count items. For example, with 25 messages and count 10 it
        // returns items 15 to 24; with 8 messages it returns the same list instance, not a copy.
        return TakeTail(messages, count);
    }

    /// <summary>
    /// The messages of one Claude Code session file, with no workspace filter: the caller named
    /// the session (the Copilot proxy's external session).
    /// </summary>
    internal static List<ChatMessage> ReadClaudeSessionFile(string file)
    {
        var messages = new List<ChatMessage>();
        foreach (var line in ReadAllLinesWithRetry(file))
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            var parsed = TryParseClaudeLineRaw(line);
            if (parsed.HasValue && IsShownClaudeLine(parsed.Value) && !string.IsNullOrWhiteSpace(parsed.Value.Content))
                messages.Add(ToClaudeMessage(parsed.Value));
        }
        return messages;
    }

    private static bool IsShownClaudeLine(ClaudeLineParse p)
        => p.Role != "assistant" || string.Equals(p.StopReason, "end_turn", StringComparison.Ordinal);

    private static ChatMessage ToClaudeMessage(ClaudeLineParse p) => new()
    {
        Role = p.Role,
        Content = p.Content.Trim(),
        Timestamp = p.Timestamp,
        IdeName = ClaudeIde,
    };

    /// <summary>
    /// Enumerates every `*.jsonl` under `~/.claude/projects/` (one level deep), mtime-descending.
    /// A folder that cannot be enumerated is logged + skipped rather than poisoning
    /// the whole scan. Each line's `cwd` field still gates emission downstream.
    /// </summary>
    private static List<string> EnumerateAllClaudeJsonlsByMtime()
    {
        try
        {
            var claudeRoot = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                ".claude", "projects");
            if (!Directory.Exists(claudeRoot))
            {
                Debug.WriteLine("[SessionReader] Claude projects root missing: " + claudeRoot);
                return new List<string>();
            }
            var all = new List<string>();
            foreach (var sub in Directory.EnumerateDirectories(claudeRoot))
            {
                // Only the top level of each project folder is searched. One unreadable subfolder
                // is logged and skipped, and the rest are still collected.
                try { all.AddRange(Directory.EnumerateFiles(sub, "*.jsonl")); }
                catch (Exception ex)
                {
                    Debug.WriteLine("[SessionReader] Claude subfolder enumerate failed (" + sub + "): " + ex.Message);
                }
            }
            // The newest files come first; the sort key is the last-write time in UTC. A file
            // whose time can't be read gets DateTime.MinValue and sinks to the end.
            all.Sort((a, b) => SafeLastWrite(b).CompareTo(SafeLastWrite(a)));
            return all;
        }
        catch (Exception ex)
        {
            Debug.WriteLine("[SessionReader] Claude MRU enumeration failed: " + ex.Message);
            return new List<string>();
        }
    }

    private readonly record struct ClaudeLineParse(
        string Role,
        string Content,
        string? Cwd,
        string? StopReason,
        DateTime Timestamp);

    /// <summary>
    /// Returns null for non-objects, for a missing or non-object "message", or for a role other
    /// than user/assistant. Malformed JSON is logged and also yields null, so a single bad line
    /// never aborts the scan.
    /// </summary>
    private static ClaudeLineParse? TryParseClaudeLineRaw(string line)
    {
        try
        {
            using var doc = JsonDocument.Parse(line);
            var root = doc.RootElement;

            // Claude Code schema:
            //   {"type":"user","cwd":"...","message":{"role":"user","content":"..."}}
            //   {"type":"assistant","cwd":"...","message":{"role":"assistant","content":[...blocks...],
            //    "stop_reason":"end_turn"}}
            if (root.ValueKind != JsonValueKind.Object)
                return null;
            if (!root.TryGetProperty("message", out var msgObj) || msgObj.ValueKind != JsonValueKind.Object)
                return null;
            if (!msgObj.TryGetProperty("role", out var roleEl))
                return null;

            // GetString throws InvalidOperationException for a non-string role. Only JsonException
            // is caught here, so that exception propagates up to ReadLastMessages' catch-all and
            // ends the whole read.
            var role = roleEl.GetString() ?? string.Empty;
            if (role is not ("user" or "assistant"))
                return null;

            var content = string.Empty;
            if (msgObj.TryGetProperty("content", out var contentEl))
                content = ExtractClaudeContentText(contentEl);

            string? stopReason = null;
            if (msgObj.TryGetProperty("stop_reason", out var srEl))
                stopReason = srEl.GetString();

            string? cwd = null;
            if (root.TryGetProperty("cwd", out var cwdEl))
                cwd = cwdEl.GetString();

            var ts = TryReadTimestamp(root);

            return new ClaudeLineParse(role, content, cwd, stopReason, ts);
        }
        catch (JsonException ex)
        {
            Debug.WriteLine("[SessionReader] Claude JSON skip: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// A string content is returned as is. In an array, only blocks with type "text" are joined
    /// with '\n', so tool_use and other blocks contribute nothing. Any other kind yields the empty
    /// string.
    /// </summary>
    private static string ExtractClaudeContentText(JsonElement content)
    {
        if (content.ValueKind == JsonValueKind.String)
            return content.GetString() ?? string.Empty;

        if (content.ValueKind == JsonValueKind.Array)
        {
            var sb = new StringBuilder();
            foreach (var item in content.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object)
                    continue;
                if (!item.TryGetProperty("type", out var typeProp))
                    continue;
                if ((typeProp.GetString() ?? string.Empty) != "text")
                    continue;
                if (!item.TryGetProperty("text", out var textProp))
                    continue;

                var t = textProp.GetString();
                if (!string.IsNullOrEmpty(t))
                {
                    if (sb.Length > 0) sb.Append('\n');
                    sb.Append(t);
                }
            }
            return sb.ToString();
        }

        return string.Empty;
    }

    /// <summary>
    /// Every character that is not a letter, digit or '-' becomes '-'. For example, C:\a b becomes
    /// C--a-b.
    /// </summary>
    private static string HashWorkspacePath(string path)
    {
        var sb = new StringBuilder(path.Length);
        foreach (var ch in path)
            sb.Append(char.IsLetterOrDigit(ch) || ch == '-' ? ch : '-');
        return sb.ToString();
    }

    #endregion

    #region OpenAI Codex

    private static List<ChatMessage> ReadCodex(string workspacePath, int count)
    {
        var file = FindLatestCodexFile(workspacePath);
        if (file == null)
        {
            Debug.WriteLine("[SessionReader] No Codex session found for " + workspacePath);
            return new List<ChatMessage>();
        }

        Debug.WriteLine("[SessionReader] Codex session file: " + file);
        var lines = ReadAllLinesWithRetry(file);
        var messages = new List<ChatMessage>();

        foreach (var line in lines)
        {
            if (string.IsNullOrWhiteSpace(line))
                continue;
            var msg = TryParseCodexLine(line);
            if (msg != null)
                messages.Add(msg);
        }

        return TakeTail(messages, count);
    }

    /// <summary>
    /// Only event_msg lines whose payload.type is user_message or agent_message become messages,
    /// and only when payload.message is a non-blank string.
    /// </summary>
    private static ChatMessage? TryParseCodexLine(string line)
    {
        try
        {
            using var doc = JsonDocument.Parse(line);
            var root = doc.RootElement;

            // event_msg envelope with a payload.type of user_message / agent_message.
            // `reasoning`, `tool_call`, `tool_result`, `task_*`, `session_meta`, and
            // `response_item` envelopes are skipped by this filter.
            if (root.ValueKind != JsonValueKind.Object)
                return null;
            if (!root.TryGetProperty("type", out var typeEl))
                return null;
            // GetString throws on a non-string "type". That exception is not caught here, so it
            // propagates to ReadLastMessages' catch-all.
            if (typeEl.GetString() != "event_msg")
                return null;
            if (!root.TryGetProperty("payload", out var payload))
                return null;
            if (!payload.TryGetProperty("type", out var payloadTypeEl))
                return null;

            var payloadType = payloadTypeEl.GetString() ?? string.Empty;
            var role = payloadType switch
            {
                "user_message" => "user",
                "agent_message" => "assistant",
                _ => null,
            };
            if (role == null)
                return null;

            if (!payload.TryGetProperty("message", out var msgEl))
                return null;
            if (msgEl.ValueKind != JsonValueKind.String)
                return null;
            var content = msgEl.GetString() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(content))
                return null;

            var ts = TryReadTimestamp(root);

            return new ChatMessage
            {
                Role = role,
                Content = content.Trim(),
                Timestamp = ts,
                IdeName = CodexIde,
            };
        }
        catch (JsonException ex)
        {
            Debug.WriteLine("[SessionReader] Codex JSON skip: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Looks in every sessionsRoot/yyyy/MM/dd day folder: a resumed session keeps writing the
    /// rollout of the day it began.
    /// </summary>
    private static string? FindNewestCodexJsonl(string sessionsRoot, string workspacePath)
    {
        string[] files;
        try { files = Directory.GetFiles(sessionsRoot, "*.jsonl", SearchOption.AllDirectories); }
        catch (Exception ex)
        {
            Debug.WriteLine("[SessionReader] Enumerate " + sessionsRoot + " failed: " + ex.Message);
            return null;
        }
        if (files.Length == 0)
            return null;

        // Newest first, so the first workspace-matching session wins; each file's last write is
        // read once.
        string? crossWorkspaceCwd = null;
        foreach (var file in files.OrderByDescending(SafeLastWrite))
        {
            // A file with no readable session_meta cwd is skipped outright; it is never treated as
            // a match.
            var cwd = ReadCodexSessionCwd(file);
            if (cwd == null)
                continue;
            // Accept a session whose cwd is workspacePath or INSIDE it, so sessions started in a
            // sub-folder of the workspace still match.
            if (WorkspacePathMatcher.IsInside(cwd, workspacePath))
                return file;
            // Only the first foreign cwd is remembered, solely for the log message below.
            if (crossWorkspaceCwd == null && !string.IsNullOrEmpty(cwd))
                crossWorkspaceCwd = cwd;
        }

        if (crossWorkspaceCwd != null)
        {
            Debug.WriteLine($"[SessionReader] No Codex session matched cwd={workspacePath} in {sessionsRoot}; " +
                $"found {files.Length} session(s) for other workspaces (e.g. {crossWorkspaceCwd})");
        }
        return null;
    }

    /// <summary>
    /// Returns payload.cwd from the first session_meta line found within the first
    /// CodexSessionMetaScanLines lines, or null. The file is opened with FileShare.ReadWrite so it
    /// can be read while the IDE still has it open for writing.
    /// </summary>
    private static string? ReadCodexSessionCwd(string file)
    {
        // session_meta is at line 1 in practice; we don't trust that and scan the first
        // CodexSessionMetaScanLines lines. The line.Contains fast-path avoids a per-line
        // JsonDocument allocation.
        try
        {
            using var stream = new FileStream(file, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite);
            using var reader = new StreamReader(stream);
            for (var i = 0; i < CodexSessionMetaScanLines; i++)
            {
                var line = reader.ReadLine();
                if (line == null)
                    return null;
                if (string.IsNullOrWhiteSpace(line))
                    continue;
                // This is a cheap substring filter. A line that merely mentions the word is still
                // parsed and then checked structurally.
                if (line.IndexOf("session_meta", StringComparison.Ordinal) < 0)
                    continue;

                // If a JSON parse error occurs here, it jumps to the outer catch and gives up on
                // the file, rather than continuing to the next line.
                using var doc = JsonDocument.Parse(line);
                var root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object)
                    continue;
                if (!root.TryGetProperty("payload", out var payload))
                    continue;
                if (!payload.TryGetProperty("cwd", out var cwdEl))
                    continue;
                if (cwdEl.ValueKind != JsonValueKind.String)
                    continue;
                return cwdEl.GetString();
            }
        }
        catch (Exception ex)
        {
            Debug.WriteLine("[SessionReader] session_meta read failed for " + file + ": " + ex.Message);
        }
        return null;
    }

    /// <summary>
    /// Parses "timestamp" as UTC. If it is missing or unparseable, the current UTC time is used,
    /// which places the message as the newest when sorting.
    /// </summary>
    private static DateTime TryReadTimestamp(JsonElement root)
    {
        if (root.TryGetProperty("timestamp", out var tsEl) &&
            tsEl.ValueKind == JsonValueKind.String &&
            DateTime.TryParse(tsEl.GetString(),
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                    out var parsed))
        {
            return parsed;
        }
        return DateTime.UtcNow;
    }

    #endregion

    #region Path Helpers — Session File Discovery

    // Claude flow. Enumerate every project subfolder under `~/.claude/projects/`, assemble
    // the union of their *.jsonl files, sort by mtime descending, and return the overall
    // newest file.
    private static string? FindLatestClaudeFile(string workspacePath)
    {
        var all = EnumerateAllClaudeJsonlsByMtime();
        return all.Count == 0 ? null : all[0];
    }

    // Codex layer. `~/.codex/sessions/{YYYY}/{MM}/{DD}/rollout-*.jsonl` is keyed by date.
    // The winner is the .jsonl of any day with the newest last write whose session_meta.cwd
    // matches workspacePath (same folder or sub-folder).
    private static string? FindLatestCodexFile(string workspacePath)
    {
        var sessionRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            ".codex", "sessions");
        if (!Directory.Exists(sessionRoot))
        {
            Debug.WriteLine("[SessionReader] Codex sessions root missing: " + sessionRoot);
            return null;
        }

        return FindNewestCodexJsonl(sessionRoot, workspacePath);
    }

    // ~/.cursor/projects/{slug}/agent-transcripts/*.jsonl
    // slug = see HashCursorWorkspacePath.
    private static string? FindLatestCursorFile(string workspacePath)
    {
        var root = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            ".cursor", "projects");
        if (!Directory.Exists(root))
        {
            Debug.WriteLine("[SessionReader] Cursor projects root missing: " + root);
            return null;
        }

        var projectHash = HashCursorWorkspacePath(workspacePath);
        var projectMatch = Path.Combine(root, projectHash);
        if (!Directory.Exists(projectMatch))
        {
            Debug.WriteLine("[SessionReader] No Cursor project folder for hash '" + projectHash + "' at " + projectMatch);
            return null;
        }

        var agentTranscripts = Path.Combine(projectMatch, "agent-transcripts");
        if (!Directory.Exists(agentTranscripts))
        {
            Debug.WriteLine("[SessionReader] No agent-transcripts under " + projectMatch);
            return null;
        }

        // AllDirectories also catches transcripts nested in sub-folders of
        // `agent-transcripts`.
        string[] files;
        try { files = Directory.GetFiles(agentTranscripts, "*.jsonl", SearchOption.AllDirectories); }
        catch (Exception ex)
        {
            Debug.WriteLine("[SessionReader] Cursor enumerate failed: " + ex.Message);
            return null;
        }
        if (files.Length == 0)
        {
            Debug.WriteLine("[SessionReader] No .jsonl under " + agentTranscripts);
            return null;
        }

        // Newest first by last-write time; index 0 is the newest transcript.
        Array.Sort(files, 0, files.Length, Comparer<string>.Create(
            (a, b) => SafeLastWrite(b).CompareTo(SafeLastWrite(a))));
        return files[0];
    }

    // VS Code Copilot: %APPDATA%\Code\User\workspaceStorage\{hash}\GitHub.copilot-chat\transcripts\*.jsonl
    // The same workspace can map to multiple hash folders. Strategy: scan all
    // workspaceStorage hash subfolders, read each workspace.json, and look for the
    // normalised (drive-letter percent-encoded + lowercased) form of the target.
    // All matching folders are collected; the newest transcripts file wins.
    private static string? FindLatestVsCodeCopilotFile(string workspacePath)
    {
        return FindLatestVsCodeCopilotJsonl(workspacePath,
            new[] { "GitHub.copilot-chat", "transcripts" },
            "transcripts");
    }

    /// <summary>
    /// Finds the newest Copilot Chat <c>chatSessions/*.jsonl</c> file in the VS Code
    /// workspaceStorage folders that belong to <paramref name="workspacePath"/>.
    /// </summary>
    public static string? FindLatestVsCodeCopilotChatSessionsFile(string? workspacePath)
    {
        if (string.IsNullOrWhiteSpace(workspacePath))
            return null;
        try
        {
            return FindLatestVsCodeCopilotJsonl(workspacePath,
                new[] { "chatSessions" },
                "chatSessions");
        }
        catch (Exception ex)
        {
            Debug.WriteLine("[SessionReader] Copilot chatSessions lookup error: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Collects *.jsonl files directly under relSubPath for every storage folder whose
    /// workspace.json matches. A folder that fails to read is skipped, not fatal.
    /// </summary>
    private static string? FindLatestVsCodeCopilotJsonl(string workspacePath, string[] relSubPath, string label)
    {
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        if (string.IsNullOrEmpty(appData))
        {
            Debug.WriteLine($"[SessionReader] %APPDATA% empty, skipping VS Code Copilot lookup");
            return null;
        }

        var storageRoot = Path.Combine(appData, "Code", "User", "workspaceStorage");
        if (!Directory.Exists(storageRoot))
        {
            Debug.WriteLine($"[SessionReader] VS Code workspaceStorage missing: {storageRoot}");
            return null;
        }

        var normalizedTarget = NormalizeWorkspacePathForVsCode(workspacePath);
        if (string.IsNullOrEmpty(normalizedTarget))
        {
            Debug.WriteLine($"[SessionReader] Could not normalize workspace path '{workspacePath}'");
            return null;
        }

        string[] hashDirs;
        try { hashDirs = Directory.GetDirectories(storageRoot); }
        catch (Exception ex)
        {
            Debug.WriteLine($"[SessionReader] VS Code storage enumerate failed: {ex.Message}");
            return null;
        }

        var allMatches = new List<string>();
        foreach (var dir in hashDirs)
        {
            try
            {
                var wjson = Path.Combine(dir, "workspace.json");
                if (!File.Exists(wjson))
                    continue;

                var content = File.ReadAllText(wjson);
                if (!ContainsMatchingFolder(content, normalizedTarget))
                    continue;

                var transcripts = Path.Combine(dir, Path.Combine(relSubPath));
                if (!Directory.Exists(transcripts))
                    continue;
                allMatches.AddRange(Directory.GetFiles(transcripts, "*.jsonl", SearchOption.TopDirectoryOnly));
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[SessionReader] VS Code probe skipped {dir}: {ex.Message}");
            }
        }

        if (allMatches.Count == 0)
        {
            Debug.WriteLine(
                $"[SessionReader] No VS Code Copilot {label} for workspace='{workspacePath}' " +
                $"(scanned {hashDirs.Length} storage folder(s), normalized='{normalizedTarget}')");
            return null;
        }

        allMatches.Sort((a, b) => SafeLastWrite(b).CompareTo(SafeLastWrite(a)));

        Debug.WriteLine($"[SessionReader] VS Code Copilot newest {label}: {allMatches[0]} " +
            $"({allMatches.Count} candidate(s) total)");
        return allMatches[0];
    }

    /// <summary>
    /// Normalises a Windows path into the shape VS Code uses inside
    /// <c>workspace.json</c>: forward slashes, drive letter lowercased with its colon
    /// percent-encoded as <c>%3a</c>, spaces encoded as <c>%20</c>, then the whole thing
    /// lower-cased for comparison.
    /// </summary>
    private static string NormalizeWorkspacePathForVsCode(string workspacePath)
    {
        // For example, D:\My Repo becomes d%3a/my%20repo. Only spaces and the drive colon are
        // encoded; other characters are left as they are.
        if (string.IsNullOrEmpty(workspacePath))
            return string.Empty;

        // Backslashes → forward.
        var p = workspacePath.Replace('\\', '/');

        // Drive letter: lowercased + percent-encoded colon if present.
        if (p.Length >= 2 && p[1] == ':')
            p = char.ToLowerInvariant(p[0]) + "%3a" + p[2..];

        // Spaces → %20 (canonical VS Code shape).
        p = p.Replace(" ", "%20");

        return p.ToLowerInvariant();
    }

    /// <summary>
    /// Returns <c>true</c> when VS Code's <c>workspace.json</c> <c>folder</c> URI is exactly the
    /// target folder (already normalised by <see cref="NormalizeWorkspacePathForVsCode"/>),
    /// compared case-insensitively.
    /// </summary>
    private static bool ContainsMatchingFolder(string workspaceJsonContent, string normalizedTarget)
    {
        if (string.IsNullOrEmpty(workspaceJsonContent) || string.IsNullOrEmpty(normalizedTarget))
            return false;
        using var doc = JsonDocument.Parse(workspaceJsonContent);
        return doc.RootElement.TryGetProperty("folder", out var folder) && string.Equals(folder.GetString(),
            "file:///" + normalizedTarget.TrimStart('/'), StringComparison.OrdinalIgnoreCase);
    }

    #endregion

    #region Path Helpers — shared

    /// <summary>
    /// Hashes a workspace path into the folder name Cursor uses under
    /// <c>~/.cursor/projects/</c>: full path with trailing separators trimmed, drive colon
    /// dropped, separators, spaces, dots and underscores replaced by '-', and a leading
    /// letter lowercased.
    /// </summary>
    private static string HashCursorWorkspacePath(string path)
    {
        if (string.IsNullOrEmpty(path))
            return path;

        // If GetFullPath throws, the raw input is hashed instead, so a relative or odd path still
        // produces some slug.
        try { path = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar); }
        catch { /* GetFullPath rarely throws — defensive */ }

        var sb = new StringBuilder(path.Length);
        foreach (var ch in path)
        {
            if (ch == ':')
                continue; // drop drive colon
            if (ch == '\\' || ch == '/' || ch == ' ' || ch == '.' || ch == '_')
            {
                sb.Append('-');
                continue;
            }
            sb.Append(sb.Length == 0 && char.IsLetter(ch)
                ? char.ToLowerInvariant(ch)
                : ch);
        }
        return sb.ToString();
    }

    private static string? FindNewestJsonl(string dir)
    {
        try
        {
            var files = Directory.GetFiles(dir, "*.jsonl");
            if (files.Length == 0)
                return null;
            Array.Sort(files, 0, files.Length, Comparer<string>.Create(
                (a, b) => SafeLastWrite(b).CompareTo(SafeLastWrite(a))));
            return files[0];
        }
        catch (Exception ex)
        {
            Debug.WriteLine("[SessionReader] Enumerate " + dir + " failed: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Returns DateTime.MinValue when the time can't be read, so sorts by this key never throw and
    /// unreadable files rank as oldest.
    /// </summary>
    private static DateTime SafeLastWrite(string path)
    {
        try { return File.GetLastWriteTimeUtc(path); }
        catch { return DateTime.MinValue; }
    }

    /// <summary>
    /// Only IOException, such as a sharing violation, is retried: up to ReadRetryAttempts tries
    /// with ReadRetryDelayMs between them, which blocks the calling thread. Any other error returns
    /// an empty list immediately.
    /// </summary>
    private static List<string> ReadAllLinesWithRetry(string file)
    {
        for (var attempt = 1; attempt <= ReadRetryAttempts; attempt++)
        {
            try
            {
                var lines = new List<string>();
                using var stream = new FileStream(file, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite);
                using var reader = new StreamReader(stream);
                string? line;
                while ((line = reader.ReadLine()) != null)
                    lines.Add(line);
                return lines;
            }
            catch (IOException ex)
            {
                // Transcript file locked — common when the IDE writes continuously
                Debug.WriteLine($"[SessionReader] Read attempt {attempt} of {ReadRetryAttempts} for {file} failed: {ex.Message}");
                if (attempt < ReadRetryAttempts)
                    Thread.Sleep(ReadRetryDelayMs);
            }
            catch (Exception ex)
            {
                Debug.WriteLine("[SessionReader] Read error for " + file + ": " + ex.Message);
                return new List<string>();
            }
        }

        // Reached only after every attempt hit an IOException; the caller then sees an empty list.
        return new List<string>();
    }

    /// <summary>
    /// count is assumed to be positive; ReadLastMessages returns early when count &lt;= 0.
    /// </summary>
    private static List<T> TakeTail<T>(List<T> source, int count)
    {
        if (source.Count <= count) return source;
        return source.GetRange(source.Count - count, count);
    }

    #endregion
}
