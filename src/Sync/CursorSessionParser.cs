using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TorteFen.Sync;

/// <summary>
/// Converts a Cursor agent-transcript JSONL into <see cref="UserTurn"/> batches.
/// Expected line shapes:
/// <code>
/// {"role":"user","message":{"content":[{"type":"text","text":"..."}]}}
/// {"role":"assistant","message":{"content":[{"type":"text","text":"..."}, {"type":"tool_use","name":"Edit","input":{...}}]}}
/// </code>
/// </summary>
public static class CursorSessionParser
{
    /// <summary>
    /// All three tool sets ignore case, so "edit" and "Edit" count as the same tool.
    /// </summary>
    private static readonly HashSet<string> FileWriteTools = new(StringComparer.OrdinalIgnoreCase)
    {
        "Edit", "Write", "Create", "MultiEdit", "ReplaceFile", "WriteFile", "EditFile", "Patch", "ApplyPatch",
    };

    private static readonly HashSet<string> ShellTools = new(StringComparer.OrdinalIgnoreCase)
    {
        "Bash", "Shell", "Terminal", "Exec", "ShellCommand", "RunCommand",
    };

    /// <summary>
    /// Read-only tools are checked first, because a name like "ReadFile" would otherwise not be
    /// blocked by the substring heuristic below.
    /// </summary>
    private static readonly HashSet<string> IgnoredReadOnlyTools = new(StringComparer.OrdinalIgnoreCase)
    {
        "ReadFile", "Read", "Glob", "rg", "Grep", "Find", "Ls", "ListDirectory", "Search", "Codebase",
    };

    /// <summary>
    /// Strips every timestamp tag plus the whitespace after it, so the query text that follows
    /// starts cleanly.
    /// </summary>
    private static readonly Regex TimestampWrapperRegex = new(
        @"<timestamp>[^<]*</timestamp>\s*",
        RegexOptions.Compiled);

    /// <summary>
    /// The lazy group takes only the first user_query block; any text outside it is dropped.
    /// </summary>
    private static readonly Regex UserQueryWrapperRegex = new(
        @"<user_query>\s*([\s\S]*?)\s*</user_query>",
        RegexOptions.Compiled);

    /// <summary>
    /// Three or more newlines collapse to two, which keeps at most one blank line between blocks.
    /// </summary>
    private static readonly Regex MultiBlankLineRegex = new(@"\n{3,}", RegexOptions.Compiled);

    private static readonly Regex RedactedMarkerRegex = new(@"\[REDACTED\]", RegexOptions.Compiled);

    /// <summary>Minimum word count for an assistant update to be treated as progress.</summary>
    private const int ProgressUpdateWordThreshold = 10;

    public static List<UserTurn> ParseTranscript(IEnumerable<string> lines)
    {
        var turns = new List<UserTurn>();
        if (lines == null) return turns;

        // Stays null until the first user line arrives; an assistant line before that opens a
        // placeholder turn.
        UserTurn? currentTurn = null;
        // Set once any assistant text arrives for the current turn, kept as a message or not.
        var answered = false;

        foreach (var line in lines)
        {
            // Blank lines are skipped before parsing so they never reach the JsonException log.
            if (string.IsNullOrWhiteSpace(line)) continue;

            try
            {
                // Each line is parsed on its own, so a bad line costs only that line and the turn
                // state carries over to the next one.
                using var doc = JsonDocument.Parse(line);
                var root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object) continue;

                var role = ReadStringProp(root, "role");
                // Other roles, and a missing role that reads as "", are ignored without changing
                // the current turn.
                if (role != "user" && role != "assistant") continue;

                if (!root.TryGetProperty("message", out var message)) continue;
                if (message.ValueKind != JsonValueKind.Object) continue;
                if (!message.TryGetProperty("content", out var content)) continue;
                if (content.ValueKind != JsonValueKind.Array) continue;

                if (role == "user")
                {
                    // May be empty when the user line holds only tool results and no text blocks.
                    var cleaned = CleanUserQuery(ExtractAllText(content));

                    // When the most recent turn is a real prompt that has not yet
                    // received any assistant text, file changes or commands, fold this
                    // user line into that same turn instead of stacking a second turn.
                    //
                    // Don't replace the existing prompt with an empty one
                    // (tool-result-only user line).
                    if (currentTurn != null &&
                        currentTurn.UserMessage != "(assistant initiative)" &&
                        !answered &&
                        currentTurn.FilesChanged.Count == 0 &&
                        currentTurn.Commands.Count == 0)
                    {
                        if (!string.IsNullOrWhiteSpace(cleaned))
                        {
                            currentTurn.UserMessage = cleaned;
                        }
                    }
                    else if (currentTurn == null || !string.IsNullOrWhiteSpace(cleaned))
                    {
                        // The timestamp is the parse time, not the time in the transcript, so
                        // reparsing the same file gives new timestamps.
                        currentTurn = new UserTurn
                        {
                            UserMessage = cleaned,
                            Timestamp = DateTime.UtcNow,
                        };
                        turns.Add(currentTurn);
                        answered = false;
                    }
                }
                else
                {
                    // Assistant content joins the latest turn even across several assistant lines;
                    // only a new user line starts a new turn.
                    currentTurn ??= OpenAssistantInitiativeTurn(turns);
                    answered |= ProcessAssistantContent(content, currentTurn);
                }
            }
            catch (JsonException ex)
            {
                // Cursor JSONL occasionally contains a partial line (e.g. truncated
                // mid-write). Skip and continue with the next line.
                System.Diagnostics.Debug.WriteLine($"[CursorSessionParser] JSON skip: {ex.Message}");
            }
            catch (Exception ex)
            {
                // Any other exception is also swallowed per line, so a single bad shape cannot
                // abort the whole transcript.
                System.Diagnostics.Debug.WriteLine($"[CursorSessionParser] Parse error: {ex.Message}");
            }
        }

        return turns;
    }

    /// <summary>
    /// Walk assistant content blocks (<c>type:"text"</c> + <c>type:"tool_use"</c>).
    /// Response body = join all text blocks; file paths and write intent from
    /// tool_use blocks populate FilesChanged for the turn. Returns whether any text arrived, kept
    /// or not, which makes the turn answered.
    /// </summary>
    private static bool ProcessAssistantContent(JsonElement content, UserTurn turn)
    {
        var textBlocks = new List<string>();

        foreach (var block in content.EnumerateArray())
        {
            if (block.ValueKind != JsonValueKind.Object) continue;

            var blockType = ReadStringProp(block, "type");
            switch (blockType)
            {
                case "text":
                {
                    var text = ReadStringProp(block, "text");
                    // Inside a switch in a foreach, continue moves on to the next block, which has
                    // the same effect as break here.
                    if (string.IsNullOrWhiteSpace(text)) continue;
                    textBlocks.Add(text);
                    break;
                }
                case "tool_use":
                    HandleToolUse(block, turn);
                    break;
            }
        }

        if (textBlocks.Count == 0) return false;

        // Collapse long blanks between blocks and strip [REDACTED] markers,
        // then filter on min word count.
        var rawJoined = string.Join("\n\n", textBlocks).Trim();
        var normalized = MultiBlankLineRegex.Replace(rawJoined, "\n\n");
        var cleaned = RedactedMarkerRegex.Replace(normalized, string.Empty);
        // The second collapse is needed because removing a marker can leave a fresh run of three
        // or more newlines.
        var final = MultiBlankLineRegex.Replace(cleaned, "\n\n").Trim();
        if (string.IsNullOrEmpty(final)) return true;

        // Progress updates (<10 words) are not kept so the chat stream stays
        // readable; the turn still counts as answered.
        if (CountWords(final) < ProgressUpdateWordThreshold) return true;

        // So a turn ends with at most one assistant message: the last text of at least ten words.
        if (turn.AssistantMessages.Count > 0)
        {
            // Only the latest assistant message of a turn is kept; replace the
            // previous one with the newer text.
            turn.AssistantMessages[^1] = final;
        }
        else
        {
            turn.AssistantMessages.Add(final);
        }
        return true;
    }

    private static void HandleToolUse(JsonElement block, UserTurn turn)
    {
        var name = ReadStringProp(block, "name");
        if (string.IsNullOrEmpty(name)) return;

        // Cursor file-read tools are not changes; ignore them here so they never surface as
        // "file changed" chips in Cursor mode.
        if (IgnoredReadOnlyTools.Contains(name)) return;

        // A tool_use block with no input adds nothing, even when the tool is a known write tool.
        if (!block.TryGetProperty("input", out var input)) return;

        // Some write tools (e.g. "apply_patch") pass a <c>*** Begin Patch</c> envelope as a
        // raw string for <c>input</c>. Parse the FILE markers from that envelope.
        if (input.ValueKind == JsonValueKind.String &&
            (FileWriteTools.Contains(name) || LooksLikeWriteIntent(name)))
        {
            // Paths from the envelope are added untouched except for trimming; no deduplication
            // happens here, so whether repeats collapse depends on the FilesChanged collection.
            foreach (var path in ExtractPathsFromPatchEnvelope(input.GetString() ?? string.Empty))
            {
                turn.FilesChanged.Add(path);
            }

            return;
        }

        if (input.ValueKind != JsonValueKind.Object) return;

        // Known write tools take precedence over shell tools; the name sets do not overlap, so the
        // order only matters if they are edited.
        if (FileWriteTools.Contains(name))
        {
            AddFileFromInput(input, turn);
            return;
        }

        if (ShellTools.Contains(name))
        {
            AddCommandFromInput(input, turn);
            return;
        }

        // Unknown first-party tool name but its intent is still to write a path.
        if (LooksLikeWriteIntent(name) && input.TryGetProperty("path", out _))
        {
            AddFileFromInput(input, turn);
        }
    }

    /// <summary>
    /// Extract declared paths from an <c>apply_patch</c>-style envelope given as the
    /// raw string value of <c>input</c>. Lines look like
    /// <c>*** Update File: /abs/path</c>, <c>*** Add File: …</c>, or <c>*** Delete File: …</c>.
    /// </summary>
    private static IEnumerable<string> ExtractPathsFromPatchEnvelope(string patchText)
    {
        if (string.IsNullOrWhiteSpace(patchText)) yield break;

        // The split is on '\n'; the TrimEnd below also handles lone CRs left at line ends.
        var normalized = patchText.Replace("\r\n", "\n").Split('\n');
        foreach (var rawLine in normalized)
        {
            var line = rawLine.TrimEnd('\r');
            string? pathPart = null;

            if (line.StartsWith("*** Update File: ", StringComparison.Ordinal))
            {
                pathPart = line["*** Update File: ".Length..];
            }
            else if (line.StartsWith("*** Add File: ", StringComparison.Ordinal))
            {
                pathPart = line["*** Add File: ".Length..];
            }
            else if (line.StartsWith("*** Delete File: ", StringComparison.Ordinal))
            {
                pathPart = line["*** Delete File: ".Length..];
            }

            if (!string.IsNullOrWhiteSpace(pathPart))
            {
                // Only the part after the marker is trimmed, so a path containing spaces keeps its
                // inner spaces.
                yield return pathPart.Trim();
            }
        }
    }

    private static void AddFileFromInput(JsonElement input, UserTurn turn)
    {
        var path = ReadStringProp(input, "path");
        if (string.IsNullOrWhiteSpace(path)) return;
        turn.FilesChanged.Add(path.Trim());
    }

    private static void AddCommandFromInput(JsonElement input, UserTurn turn)
    {
        // Cursor uses several field names depending on tool version; tried in order.
        var cmd = ReadStringProp(input, "command");
        // IsNullOrEmpty is used here, so a whitespace-only "command" still blocks the fallbacks
        // and is then rejected below.
        if (string.IsNullOrEmpty(cmd)) cmd = ReadStringProp(input, "cmd");
        if (string.IsNullOrEmpty(cmd)) cmd = ReadStringProp(input, "bash_command");
        if (string.IsNullOrWhiteSpace(cmd)) return;

        turn.Commands.Add(new CommandResult
        {
            Command = cmd.Trim(),
            // Cursor does not surface exit codes in the transcript; record 0.
            ExitCode = 0,
        });
    }

    private static bool LooksLikeWriteIntent(string toolName)
    {
        // Heuristic for first-party tool names we have not yet observed in transcripts.
        // This fallback keeps the parser robust against new tools without requiring a release.
        var lower = toolName.ToLowerInvariant();
        // These are broad substring tests; for example "Appliance" contains "appl" but not
        // "apply", while "ApplyLabel" would match.
        return lower.Contains("edit") ||
               lower.Contains("write") ||
               lower.Contains("create") ||
               lower.Contains("patch") ||
               lower.Contains("apply") ||
               lower.Contains("modify") ||
               lower.Contains("replace");
    }

    private static UserTurn OpenAssistantInitiativeTurn(List<UserTurn> turns)
    {
        var turn = new UserTurn
        {
            UserMessage = "(assistant initiative)",
            Timestamp = DateTime.UtcNow,
        };
        turns.Add(turn);
        return turn;
    }

    private static string ExtractAllText(JsonElement contentArray)
    {
        var sb = new StringBuilder();
        foreach (var block in contentArray.EnumerateArray())
        {
            if (block.ValueKind != JsonValueKind.Object) continue;
            if (ReadStringProp(block, "type") != "text") continue;

            var text = ReadStringProp(block, "text");
            if (string.IsNullOrEmpty(text)) continue;

            if (sb.Length > 0) sb.Append('\n');
            sb.Append(text);
        }

        return sb.ToString();
    }

    /// <summary>
    /// Cursor wraps user query text in a &lt;timestamp&gt; header and an optional
    /// &lt;user_query&gt; envelope. Strip both wrappers and return only the inner payload.
    /// </summary>
    private static string CleanUserQuery(string text)
    {
        // Whitespace-only input is returned as it is, not trimmed, so a caller may get a non-empty
        // string of blanks.
        if (string.IsNullOrWhiteSpace(text)) return text ?? string.Empty;

        text = TimestampWrapperRegex.Replace(text, string.Empty);

        var match = UserQueryWrapperRegex.Match(text);
        if (match.Success)
        {
            return match.Groups[1].Value.Trim();
        }

        return text.Trim();
    }

    private static string ReadStringProp(JsonElement obj, string name)
    {
        if (!obj.TryGetProperty(name, out var prop)) return string.Empty;
        if (prop.ValueKind != JsonValueKind.String) return string.Empty;
        return prop.GetString() ?? string.Empty;
    }

    private static int CountWords(string s)
    {
        if (string.IsNullOrWhiteSpace(s)) return 0;
        // Words are split on ASCII whitespace only, so "a,b" counts as one word and text in
        // scripts without spaces counts very low.
        return s.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Length;
    }
}
