/*
 * Turns agent session logs into short conversation summaries. ParseJsonl turns raw lines into
 * CodexEvent objects, and the two chat readers turn them into ChatMessage objects. Chat messages
 * are mapped onto events, so every Summarize overload ends in BuildSummaryFromTurns. BuildTurns
 * groups events into UserTurn records: it cleans assistant text by expanding directives,
 * collapsing code blocks and dropping near-duplicates, and it caps commands per turn. The summary
 * keeps a tail of turns after the skip and time filters, derives a status string from that tail,
 * and de-duplicates files and commands across it. The only shared state is the static compiled
 * regexes; everything else is local to each call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TorteFen.Sync;

public static class ConversationSummarizer
{
    /// <summary>
    /// Default number of trailing turns a summary keeps. BuildSummaryFromTurns raises any value
    /// below 1 to 1.
    /// </summary>
    public const int DefaultRecentTurns = 5;
    /// <summary>
    /// Once a turn holds this many commands, BuildTurns drops the turn's later commands instead of
    /// rotating them in.
    /// </summary>
    private const int CommandsPerTurnMax = 5;
    /// <summary>
    /// CleanAssistantMessage discards assistant text with fewer than this many whitespace-separated
    /// words after cleanup. For example, "Running the tests now." has 4 words and is dropped.
    /// </summary>
    private const int ProgressUpdateWordThreshold = 10;
    /// <summary>
    /// Word-set overlap ratio (intersection over union) at or above which two consecutive assistant
    /// messages in one turn count as the same message. Only the longer of the two is kept.
    /// </summary>
    private const double DuplicateSimilarityThreshold = 0.8;
    /// <summary>
    /// Commands longer than this are shortened by TruncateToChars, which prefers to cut at a space.
    /// </summary>
    private const int CommandMaxChars = 80;
    /// <summary>
    /// Opens an inline directive of the form ::name{attrs}. FindDirectiveStart accepts it only when
    /// a letter or underscore follows.
    /// </summary>
    private const string DirectivePrefix = "::";

    /// <summary>
    /// Matches a fenced block with an optional language tag, and group 1 is the body. The lazy body
    /// means each block ends at the nearest closing fence. A fence with a cs tag around the lines A
    /// and B becomes "[Code: 2 lines]".
    /// </summary>
    private static readonly Regex CodeBlockRegex = new(
        "```(?:[a-zA-Z0-9_+-]*)\\r?\\n?([\\s\\S]*?)```",
        RegexOptions.Compiled);

    /// <summary>
    /// Matches a Markdown link whose target is wrapped in angle brackets, and the replacement keeps
    /// only the label, so "[x](&lt;some path&gt;)" becomes "x". Links without angle brackets are
    /// left untouched.
    /// </summary>
    private static readonly Regex AngleBracketLinkRegex = new(
        @"\[([^\]]+)\]\(<[^>]+>\)",
        RegexOptions.Compiled);

    /// <summary>
    /// The executable may be quoted or carry a directory prefix, and any flags, each with an
    /// optional value, may come before -Command. Group 1 takes the rest. For example,
    /// powershell.exe -NoProfile -Command "git status" yields "git status" with quotes, which
    /// UnquoteInline then strips.
    /// </summary>
    private static readonly Regex PowerShellWrapperRegex = new(
        @"^(?:[""']?\S*?powershell(?:\.exe)?[""']?)\s+(?:-[^-\s]+(?:\s+[^-\s""][^\s""]*)?\s+)*?-Command\s+(.*)$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Matches the cmd interpreter with /c or /k in either case, and group 1 is the wrapped
    /// command. For example, cmd.exe /c dir yields dir.
    /// </summary>
    private static readonly Regex CmdWrapperRegex = new(
        @"^(?:[""']?\S*?cmd(?:\.exe)?[""']?)\s+/[CKck]\s+(.*)$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Matches a shell executable, optionally quoted or with a path such as /bin/bash, followed by
    /// exactly -c. Group 1 takes the rest, so bash -c "npm test" yields the quoted npm test.
    /// </summary>
    private static readonly Regex ShWrapperRegex = new(
        @"^(?:[""']?\S*?(?:bash|zsh|ksh|sh)[""']?)\s+-c\s+(.*)$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Without Multiline, ^ anchors to the start of the whole string, so the message itself must
    /// begin with the heading. The leading \s* can still span blank lines.
    /// </summary>
    private static readonly Regex ReviewFindingsHeaderRegex = new(
        @"^\s*#\s+Review\s+findings?",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// A paragraph counts as finding content when a Markdown heading opens the paragraph or one of
    /// its lines, or when it holds a one-digit priority tag such as [P1] or one of the change tags.
    /// </summary>
    private static readonly Regex FindingsParagraphMarkerRegex = new(
        @"(?:^|\n)\s*#+\s|\[P\d\]|\[added\]|\[removed\]|\[updated\]",
        RegexOptions.Compiled);

    /// <summary>
    /// Splits on a blank line, which may contain spaces, and accepts both LF and CRLF line endings.
    /// </summary>
    private static readonly Regex ParagraphSplitRegex = new(
        @"\r?\n\s*\r?\n",
        RegexOptions.Compiled);

    // === JSONL parsing ===

    public static List<CodexEvent> ParseJsonl(IEnumerable<string>? lines)
    {
        // Events keep input order. Null input yields an empty list, and blank lines and lines that
        // TryParseLine rejects are dropped without notice.
        var events = new List<CodexEvent>();
        if (lines == null) return events;

        foreach (var raw in lines)
        {
            if (string.IsNullOrWhiteSpace(raw)) continue;
            var evt = TryParseLine(raw);
            if (evt != null) events.Add(evt);
        }
        return events;
    }

    /// <summary>
    /// Parse VS Code chat sessions JSONL (.jsonl v3) into ChatMessages.
    /// Structure: each line has kind 0 (initial) or 2 (incremental).
    /// Kind 0: v.requests[] = array of request objects with timestamp, message.text, response[].
    /// Kind 2: k=["requests"], v=[new request objects to append].
    /// </summary>
    public static List<ChatMessage> ParseVsCodeCopilotChatSessions(IEnumerable<string>? lines, string? ideName)
    {
        var result = new List<ChatMessage>();
        if (lines == null) return result;

        // Requests are gathered first and converted afterwards. JsonElement values stay valid only
        // while their JsonDocument lives, so every parsed document is kept in documents and
        // disposed in the finally block once conversion is done.
        var allRequests = new List<JsonElement>();
        var documents = new List<JsonDocument>();
        try
        {
            foreach (var raw in lines)
            {
                if (string.IsNullOrWhiteSpace(raw)) continue;
                JsonDocument doc;
                try { doc = JsonDocument.Parse(raw); }
                catch (JsonException) { continue; }
                // The document is added before the shape checks, so lines that are later skipped
                // are still disposed.
                documents.Add(doc);
                var root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object) continue;
                if (!root.TryGetProperty("kind", out var kindProp) || kindProp.ValueKind != JsonValueKind.Number) continue;
                int kind = kindProp.GetInt32();

                // Each kind 0 line appends its requests to those gathered so far, and nothing is
                // replaced. Kinds other than 0 and 2 are ignored.
                if (kind == 0)
                {
                    // Initial snapshot: v.requests[] = all requests
                    if (root.TryGetProperty("v", out var v) && v.ValueKind == JsonValueKind.Object
                        && v.TryGetProperty("requests", out var reqs) && reqs.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var req in reqs.EnumerateArray())
                            allRequests.Add(req);
                    }
                }
                else if (kind == 2)
                {
                    // Incremental append: k=["requests"], v=[new request objects]
                    if (IsRequestsPath(root)
                        && root.TryGetProperty("v", out var arr) && arr.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var req in arr.EnumerateArray())
                            allRequests.Add(req);
                    }
                }
            }

            // Process all accumulated requests into ChatMessages
            foreach (var req in allRequests)
            {
                // Both messages of one request share that request's timestamp. The user entry is
                // added before the assistant entry, and either is left out when its text is blank.
                if (req.ValueKind != JsonValueKind.Object) continue;
                var ts = ReadEpochMsTimestamp(req);

                var userText = ReadCopilotRequestUserText(req);
                if (!string.IsNullOrWhiteSpace(userText))
                {
                    result.Add(new ChatMessage
                    {
                        Role = "user",
                        Content = userText.Trim(),
                        Timestamp = ts,
                        IdeName = ideName ?? string.Empty
                    });
                }

                var assistantText = ReadCopilotRequestAssistantText(req);
                if (!string.IsNullOrWhiteSpace(assistantText))
                {
                    result.Add(new ChatMessage
                    {
                        Role = "assistant",
                        Content = assistantText.Trim(),
                        Timestamp = ts,
                        IdeName = ideName ?? string.Empty
                    });
                }
            }
        }
        finally
        {
            foreach (var doc in documents)
                doc.Dispose();
        }
        return result;
    }

    /// <summary>
    /// Returns true only when k is an array of exactly one string equal to "requests". So
    /// ["requests"] passes, while ["requests", 3] and [] fail.
    /// </summary>
    private static bool IsRequestsPath(JsonElement root)
    {
        if (!root.TryGetProperty("k", out var keyArr) || keyArr.ValueKind != JsonValueKind.Array) return false;
        int count = 0; string? first = null;
        foreach (var el in keyArr.EnumerateArray())
        {
            if (count == 0 && el.ValueKind == JsonValueKind.String) first = el.GetString();
            count++;
        }
        return count == 1 && string.Equals(first, "requests", StringComparison.Ordinal);
    }

    private static string ReadCopilotRequestUserText(JsonElement req)
    {
        if (req.TryGetProperty("message", out var msg)
            && msg.ValueKind == JsonValueKind.Object
            && msg.TryGetProperty("text", out var txt)
            && txt.ValueKind == JsonValueKind.String)
            return txt.GetString() ?? string.Empty;
        return string.Empty;
    }

    /// <summary>
    /// Joins the string value of every response part with no separator. Parts that are not objects,
    /// or whose value is not a string, add nothing. For example, parts with values "Hel" and "lo"
    /// around a part without a value give "Hello".
    /// </summary>
    private static string ReadCopilotRequestAssistantText(JsonElement req)
    {
        if (!req.TryGetProperty("response", out var resp) || resp.ValueKind != JsonValueKind.Array)
            return string.Empty;
        var sb = new System.Text.StringBuilder();
        foreach (var el in resp.EnumerateArray())
        {
            if (el.ValueKind == JsonValueKind.Object
                && el.TryGetProperty("value", out var val)
                && val.ValueKind == JsonValueKind.String)
            {
                var t = val.GetString() ?? string.Empty;
                if (t.Length > 0) sb.Append(t);
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Only a positive Int64 is used. FromUnixTimeMilliseconds throws for values beyond its range,
    /// and that case, like a missing timestamp, yields default(DateTime). For example, 1000 becomes
    /// one second after the Unix epoch in UTC.
    /// </summary>
    private static DateTime ReadEpochMsTimestamp(JsonElement req)
    {
        if (req.TryGetProperty("timestamp", out var tsProp)
            && tsProp.ValueKind == JsonValueKind.Number
            && tsProp.TryGetInt64(out var ms)
            && ms > 0)
        {
            try
            {
                return DateTimeOffset.FromUnixTimeMilliseconds(ms).UtcDateTime;
            }
            catch (Exception) { return default; }
        }
        return default;
    }

    /// <summary>
    /// Parse VS Code chat transcript JSONL (GitHub Copilot Chat, github.copilot-chat/transcripts/&lt;sessionId&gt;.jsonl).
    /// Each line: { type, data: { content }, timestamp? }.
    /// type = "user.message" → role "user"; type = "assistant.message" → role "assistant".
    /// Other types are silently skipped.
    /// </summary>
    /// <param name="ideName">
    /// Display name to stamp on every produced ChatMessage.
    /// </param>
    public static List<ChatMessage> ParseVsCodeCopilotTranscript(IEnumerable<string>? lines, string ideName)
    {
        // Each line is parsed on its own, and its elements are used only inside the using scope.
        // Unlike the sessions parser, content here is not trimmed.
        var result = new List<ChatMessage>();
        if (lines == null) return result;

        foreach (var raw in lines)
        {
            if (string.IsNullOrWhiteSpace(raw)) continue;
            try
            {
                using var doc = JsonDocument.Parse(raw);
                var root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object) continue;

                if (!root.TryGetProperty("type", out var typeProp) || typeProp.ValueKind != JsonValueKind.String)
                    continue;
                var type = typeProp.GetString() ?? string.Empty;

                string? role = type switch
                {
                    "user.message" => "user",
                    "assistant.message" => "assistant",
                    _ => null
                };
                if (role == null) continue;

                if (!root.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Object)
                    continue;

                // Both user and assistant text are stored in `data.content`.
                string? content = null;
                if (data.TryGetProperty("content", out var contentProp) && contentProp.ValueKind == JsonValueKind.String)
                    content = contentProp.GetString();
                // Lines whose content is missing, not a string, or only whitespace produce no
                // message.
                if (string.IsNullOrWhiteSpace(content)) continue;

                DateTime ts = default;
                // The timestamp string is parsed with the invariant culture. It is assumed to be
                // UTC when it has no offset and is converted to UTC otherwise. A missing or
                // unparsable timestamp leaves default(DateTime).
                if (root.TryGetProperty("timestamp", out var tsProp) && tsProp.ValueKind == JsonValueKind.String)
                {
                    if (DateTime.TryParse(tsProp.GetString(), CultureInfo.InvariantCulture,
                        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsedTs))
                        ts = parsedTs;
                }

                result.Add(new ChatMessage
                {
                    Role = role,
                    Content = content,
                    Timestamp = ts,
                    IdeName = ideName ?? string.Empty
                });
            }
            catch (JsonException)
            {
                // Skip malformed line and continue.
            }
        }
        return result;
    }
    // === Summarization ===

    public static ConversationSummary Summarize(
        List<CodexEvent>? events,
        string ideName = "",
        TimeSpan duration = default,
        int recentTurns = DefaultRecentTurns,
        int skipCount = 0,
        DateTime? sinceUtc = null)
    {
        // Turns are built from every event, and skip, cutoff and tail are applied afterwards, so
        // skipCount counts turns and not events.
        events ??= new List<CodexEvent>();
        var allTurns = BuildTurns(events, ideName);
        return BuildSummaryFromTurns(allTurns, ideName, duration, recentTurns, skipCount, sinceUtc);
    }

    public static ConversationSummary Summarize(
        List<ChatMessage>? messages,
        string ideName,
        TimeSpan duration,
        int recentTurns = DefaultRecentTurns,
        int skipCount = 0,
        DateTime? sinceUtc = null)
    {
        // Chat messages become events first, so they pass through the same turn building and
        // cleaning as CodexEvent input.
        var events = ChatMessagesToEvents(messages ?? new List<ChatMessage>());
        return Summarize(events, ideName, duration, recentTurns, skipCount, sinceUtc);
    }

    /// <summary>
    /// Summarize already-parsed turns.
    /// </summary>
    public static ConversationSummary Summarize(
        List<UserTurn>? allTurns,
        string ideName,
        TimeSpan duration,
        int recentTurns = DefaultRecentTurns,
        int skipCount = 0,
        DateTime? sinceUtc = null)
    {
        allTurns ??= new List<UserTurn>();
        return BuildSummaryFromTurns(allTurns, ideName, duration, recentTurns, skipCount, sinceUtc);
    }

    /// <summary>
    /// Summarize all given turns (caller already pre-sliced).
    /// </summary>
    public static ConversationSummary SummarizePreSliced(
        List<UserTurn>? turns,
        string ideName,
        TimeSpan duration)
    {
        turns ??= new List<UserTurn>();
        // int.MaxValue as the tail, no skip and no cutoff keep every turn passed in. An empty list
        // yields an empty Turns and the status "In Progress".
        return BuildSummaryFromTurns(turns, ideName, duration, int.MaxValue, 0, null);
    }

    private static ConversationSummary BuildSummaryFromTurns(
        List<UserTurn> allTurns,
        string ideName,
        TimeSpan duration,
        int recentTurns,
        int skipCount,
        DateTime? sinceUtc)
    {
        // A skipCount outside 1..Count, whether zero, negative or larger than Count, skips
        // nothing. With 10 turns, skipCount 3 keeps turns 3 to 9 (7 turns), while skipCount 11
        // keeps all 10.
        var remainingTurns = skipCount > 0 && skipCount <= allTurns.Count
            ? allTurns.GetRange(skipCount, allTurns.Count - skipCount)
            : new List<UserTurn>(allTurns);

        // The cutoff is inclusive. Turns with a default timestamp fall before any real cutoff and
        // are removed.
        if (sinceUtc != null)
        {
            var cutoff = sinceUtc.Value;
            remainingTurns = remainingTurns.FindAll(t => t.Timestamp >= cutoff);
        }

        // Every summary, pull slice or not, is trimmed to the tail, and never to fewer than one turn.
        var recent = TakeTail(remainingTurns, Math.Max(1, recentTurns));

        // Status and both aggregates are computed from the trimmed tail only.
        return new ConversationSummary
        {
            IdeName = ideName,
            Duration = duration,
            Status = DeriveStatus(recent, allTurns),
            AggregateFilesTouched = CollectAggregateFiles(recent),
            AggregateCommands = CollectAggregateCommands(recent),
            Turns = recent
        };
    }

    /// <summary>Turn count for compact mode, as built by BuildTurns.</summary>
    public static int CountTurns(List<CodexEvent>? events, string ideName = "")
    {
        // Counts the turns BuildTurns produces, before any skip, cutoff or tail is applied.
        events ??= new List<CodexEvent>();
        return BuildTurns(events, ideName).Count;
    }

    private static List<CodexEvent> ChatMessagesToEvents(List<ChatMessage> messages)
    {
        // The role comparison ignores case. Any role other than "user" becomes an assistant
        // message in phase final_answer, so it passes IsRenderablePhase but still faces
        // CleanAssistantMessage's word threshold.
        var events = new List<CodexEvent>(messages.Count);
        foreach (var msg in messages)
        {
            var isUser = string.Equals(msg.Role, "user", StringComparison.OrdinalIgnoreCase);
            events.Add(new CodexEvent
            {
                Timestamp = msg.Timestamp,
                Kind = isUser ? CodexEventKind.UserMessage : CodexEventKind.AgentMessage,
                RawType = isUser ? "user_message" : "agent_message",
                Message = msg.Content,
                AgentPhase = isUser ? null : "final_answer"
            });
        }
        return events;
    }

    // === Turn Building ===

    private static List<UserTurn> BuildTurns(List<CodexEvent> events, string ideName)
    {
        // current is the turn that receives assistant text, commands and patches. Each user
        // message opens a new turn. An event before any user message opens an "(assistant
        // initiative)" turn, and later events attach to it until the next user message.
        var turns = new List<UserTurn>();
        UserTurn? current = null;

        foreach (var evt in events)
        {
            if (ShouldSkip(evt)) continue;

            switch (evt.Kind)
            {
                case CodexEventKind.UserMessage:
                    // An empty user message still opens a turn, with empty text.
                    current = new UserTurn
                    {
                        UserMessage = CleanUserMessage(evt.Message ?? string.Empty),
                        Timestamp = evt.Timestamp
                    };
                    turns.Add(current);
                    break;

                case CodexEventKind.AgentMessage:
                    // Messages with a non-empty phase other than final_answer are ignored and do
                    // not open a turn.
                    if (!IsRenderablePhase(evt.AgentPhase)) break;
                    {
                        var assistantText = CleanAssistantMessage(evt.Message, ideName);
                        // Text that cleaning rejects opens no turn.
                        if (assistantText == null) break;
                        var turn = current ?? OpenAssistantInitiativeTurn(turns, evt.Timestamp);
                        current = turn;
                        // A new message is compared only with the turn's last assistant message.
                        // When the two are similar, the longer one takes the slot. So a shorter
                        // restatement after a long answer is dropped, and a longer one replaces
                        // it.
                        if (turn.AssistantMessages.Count > 0)
                        {
                            var last = turn.AssistantMessages[^1];
                            if (AreSimilar(last, assistantText, DuplicateSimilarityThreshold))
                            {
                                if (assistantText.Length > last.Length)
                                    turn.AssistantMessages[^1] = assistantText;
                                break;
                            }
                        }
                        turn.AssistantMessages.Add(assistantText);
                    }
                    break;

                case CodexEventKind.ExecCommandEnd:
                    if (string.IsNullOrWhiteSpace(evt.Command)) break;
                    {
                        var turn = current ?? OpenAssistantInitiativeTurn(turns, evt.Timestamp);
                        current = turn;
                        // A turn is opened and made current even when the command limit then drops
                        // the command.
                        if (turn.Commands.Count >= CommandsPerTurnMax) break;
                        // Trimming and truncation happen before the duplicate check, so two
                        // commands that differ only after the 80th character compare equal.
                        var cmd = TruncateToChars(evt.Command!.Trim(), CommandMaxChars);
                        if (string.IsNullOrEmpty(cmd)) break;
                        if (turn.Commands.Count > 0)
                        {
                            var prev = turn.Commands[^1];
                            // Only back-to-back repeats collapse, and a missing exit code counts
                            // as 0. For example, "npm test" failing with exit 1 twice gives one
                            // entry, but exit 1 followed by exit 0 gives two.
                            if (string.Equals(prev.Command, cmd, StringComparison.Ordinal)
                                && prev.ExitCode == (evt.ExitCode ?? 0))
                                break;
                        }
                        turn.Commands.Add(new CommandResult
                        {
                            Command = cmd,
                            ExitCode = evt.ExitCode ?? 0
                        });
                    }
                    break;

                case CodexEventKind.PatchApplyEnd:
                    // Failed patches and patches with no files are ignored and open no turn. Paths
                    // are trimmed, and repeats are kept here because CollectAggregateFiles
                    // de-duplicates them later.
                    if (evt.ChangedFiles.Count <= 0 || !evt.PatchSuccess) break;
                    {
                        var turn = current ?? OpenAssistantInitiativeTurn(turns, evt.Timestamp);
                        current = turn;
                        foreach (var file in evt.ChangedFiles)
                        {
                            if (!string.IsNullOrWhiteSpace(file))
                                turn.FilesChanged.Add(file.Trim());
                        }
                    }
                    break;

                case CodexEventKind.TaskComplete:
                    // A TaskComplete seen before any turn exists is ignored and opens no turn.
                    if (current != null)
                        current.IsCompleted = true;
                    break;
            }
        }

        return turns;
    }

    private static UserTurn OpenAssistantInitiativeTurn(List<UserTurn> turns, DateTime ts)
    {
        var t = new UserTurn { UserMessage = "(assistant initiative)", Timestamp = ts };
        turns.Add(t);
        return t;
    }

    /// <summary>
    /// Encrypted-content and image-view events are dropped whatever their kind. Kinds not listed
    /// here and not handled by BuildTurns' switch pass through it without effect.
    /// </summary>
    private static bool ShouldSkip(CodexEvent evt)
    {
        if (evt.HasEncryptedContent) return true;
        if (evt.IsViewImage) return true;
        return evt.Kind switch
        {
            CodexEventKind.TokenCount => true,
            CodexEventKind.SessionMeta => true,
            CodexEventKind.TaskStarted => true,
            CodexEventKind.Other => true,
            CodexEventKind.UpdatePlan => true,
            _ => false
        };
    }

    private static bool IsRenderablePhase(string? phase)
    {
        // A missing or empty phase counts as renderable, so events parsed without a phase field
        // are kept.
        if (string.IsNullOrEmpty(phase)) return true;
        return phase.Equals("final_answer", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Cleans a Codex assistant message into a UI-friendly string.
    /// </summary>
    private static string? CleanAssistantMessage(string? raw, string? ideName)
    {
        // Directives are expanded first, so rendered review headers count toward the word
        // threshold. Then fenced blocks become placeholders, angle-bracket links are unwrapped,
        // and runs of three or more LF characters shrink to one blank line. A reply that is only a
        // 40-line code block becomes "[Code: 40 lines]", which is 3 words, so it is dropped.
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var text = raw;

        text = ExpandDirectives(text);
        text = CodeBlockRegex.Replace(text, match =>
        {
            var lineCount = CountLines(match.Groups[1].Value);
            return $"[Code: {lineCount} lines]";
        });
        text = AngleBracketLinkRegex.Replace(text, "$1");
        text = Regex.Replace(text, "\\n{3,}", "\n\n");
        text = text.Trim();

        if (string.IsNullOrEmpty(text)) return null;
        if (text.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Length < ProgressUpdateWordThreshold) return null;
        return text;
    }

    /// <summary>
    /// The case-insensitive substring checks run in a fixed order and the first match wins, so a
    /// name containing two of the substrings gets the earlier label. A blank name gets the first
    /// label, and an unmatched name is returned as given.
    /// </summary>
    internal static string DeriveSpeakerLabel(string? ideName)
    {
        if (string.IsNullOrWhiteSpace(ideName)) return "Codex";
        if (ideName.Contains("claude", StringComparison.OrdinalIgnoreCase)) return "Claude Code";
        if (ideName.Contains("codex", StringComparison.OrdinalIgnoreCase)) return "Codex";
        if (ideName.Contains("cursor", StringComparison.OrdinalIgnoreCase)) return "Cursor";
        if (ideName.Contains("antigravity", StringComparison.OrdinalIgnoreCase)) return "Antigravity";
        return ideName;
    }

    /// <summary>
    /// Reduces a "Review findings" message to its last non-finding paragraph.
    /// </summary>
    private static string CleanUserMessage(string raw)
    {
        // Messages without the review heading are only trimmed. For a review message, paragraphs
        // are scanned from last to first and the first one without finding markers is returned.
        // For example, "# Review findings", "[P1] Null check" and "Please fix these." as three
        // paragraphs give "Please fix these." The heading paragraph itself always matches a marker
        // and is never returned.
        if (string.IsNullOrEmpty(raw)) return raw;
        var text = raw.TrimEnd();
        if (!ReviewFindingsHeaderRegex.IsMatch(text))
            return raw.Trim();

        var paragraphs = ParagraphSplitRegex.Split(text);
        for (var i = paragraphs.Length - 1; i >= 0; i--)
        {
            var segment = paragraphs[i].Trim();
            if (segment.Length == 0) continue;
            if (FindingsParagraphMarkerRegex.IsMatch(segment)) continue;
            return segment;
        }
        return "(Apply review findings)";
    }

    /// <summary>
    /// Copies the text and replaces each directive that parses with its rendering. A "::" that does
    /// not begin a valid directive is copied as is, and scanning resumes right after it. Text
    /// without "::" is returned unchanged at once.
    /// </summary>
    private static string ExpandDirectives(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        if (!text.Contains(DirectivePrefix, StringComparison.Ordinal)) return text;

        var sb = new System.Text.StringBuilder(text.Length);
        int i = 0;
        while (i < text.Length)
        {
            int start = FindDirectiveStart(text, i);
            if (start < 0)
            {
                sb.Append(text, i, text.Length - i);
                break;
            }
            if (start > i)
                sb.Append(text, i, start - i);

            if (TryParseDirective(text, start, out var name, out var attrs, out var endPos))
            {
                sb.Append(RenderDirective(name, attrs));
                i = endPos;
            }
            else
            {
                sb.Append(DirectivePrefix);
                i = start + DirectivePrefix.Length;
            }
        }
        return sb.ToString();
    }

    private static int FindDirectiveStart(string text, int startIdx)
    {
        // The loop stops three characters from the end so that text[i + 2] stays in range.
        // Sequences such as "::1" or ":: x" are never directive starts.
        for (int i = startIdx; i <= text.Length - 3; i++)
        {
            if (text[i] == ':' && text[i + 1] == ':' && (char.IsLetter(text[i + 2]) || text[i + 2] == '_'))
                return i;
        }
        return -1;
    }

    /// <summary>
    /// The name must be followed directly by '{', with no space. Braces are counted for nesting,
    /// except inside single- or double-quoted strings, where a backslash escapes the next
    /// character. An unbalanced body returns false, which makes ExpandDirectives keep the text. On
    /// success endPos points just past the closing brace.
    /// </summary>
    private static bool TryParseDirective(string text, int start,
        out string name, out Dictionary<string, string> attrs, out int endPos)
    {
        name = string.Empty;
        attrs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        endPos = start;

        int p = start + DirectivePrefix.Length;
        int nameStart = p;
        while (p < text.Length && IsDirectiveNameChar(text[p])) p++;
        if (p == nameStart) return false;
        name = text.Substring(nameStart, p - nameStart);

        if (p >= text.Length || text[p] != '{') return false;
        p++;

        int depth = 1;
        int bodyStart = p;
        bool inString = false;
        char stringQuote = '\0';
        bool escape = false;
        while (p < text.Length && depth > 0)
        {
            char c = text[p];
            // A backslash sets escape only inside a string, and only when another character
            // follows, so a trailing backslash is read as a plain character.
            if (escape) { escape = false; p++; continue; }
            if (inString)
            {
                if (c == '\\' && p + 1 < text.Length) { escape = true; p++; continue; }
                if (c == stringQuote) inString = false;
                p++;
                continue;
            }
            if (c == '"' || c == '\'') { inString = true; stringQuote = c; p++; continue; }
            if (c == '{') { depth++; p++; continue; }
            if (c == '}')
            {
                depth--;
                if (depth == 0) { p++; break; }
                p++;
                continue;
            }
            p++;
        }
        if (depth != 0) return false;

        // p is one past the closing brace, so subtracting 1 leaves both braces out of the body.
        var body = text.Substring(bodyStart, p - bodyStart - 1);
        ParseAttributes(body, attrs);
        endPos = p;
        return true;
    }

    private static bool IsDirectiveNameChar(char c)
        => char.IsLetterOrDigit(c) || c == '-' || c == '_';

    /// <summary>
    /// Reads whitespace-separated key or key=value pairs into attrs. Its comparer ignores key case,
    /// and a later repeat of a key overwrites the earlier one. A bare key maps to the empty string.
    /// For example, title="A \"b\"" priority=1 draft gives title = A "b", priority = 1 and draft =
    /// "".
    /// </summary>
    private static void ParseAttributes(string body, Dictionary<string, string> attrs)
    {
        int p = 0;
        while (p < body.Length)
        {
            while (p < body.Length && char.IsWhiteSpace(body[p])) p++;
            if (p >= body.Length) break;

            int keyStart = p;
            while (p < body.Length && (char.IsLetterOrDigit(body[p]) || body[p] == '-' || body[p] == '_')) p++;
            // A character that cannot start a key is skipped one at a time, so stray punctuation
            // does not stall the loop.
            if (p == keyStart) { p++; continue; }
            var key = body.Substring(keyStart, p - keyStart);

            while (p < body.Length && char.IsWhiteSpace(body[p])) p++;
            if (p >= body.Length || body[p] != '=')
            {
                attrs[key] = string.Empty;
                continue;
            }
            p++;
            while (p < body.Length && char.IsWhiteSpace(body[p])) p++;
            if (p >= body.Length) { attrs[key] = string.Empty; break; }

            string value;
            // Quoted values decode \n, \t, \r, quotes and backslash. Any other escape is kept with
            // its backslash, and an unterminated quote takes the rest of the body.
            if (body[p] == '"' || body[p] == '\'')
            {
                char quote = body[p];
                p++;
                var sb = new System.Text.StringBuilder();
                while (p < body.Length && body[p] != quote)
                {
                    if (body[p] == '\\' && p + 1 < body.Length)
                    {
                        char n = body[p + 1];
                        switch (n)
                        {
                            case 'n': sb.Append('\n'); break;
                            case 't': sb.Append('\t'); break;
                            case 'r': sb.Append('\r'); break;
                            case '"': sb.Append('"'); break;
                            case '\'': sb.Append('\''); break;
                            case '\\': sb.Append('\\'); break;
                            default: sb.Append('\\'); sb.Append(n); break;
                        }
                        p += 2;
                        continue;
                    }
                    sb.Append(body[p]);
                    p++;
                }
                if (p < body.Length) p++;
                value = sb.ToString();
            }
            else
            {
                // An unquoted value runs up to the next whitespace.
                int valStart = p;
                while (p < body.Length && !char.IsWhiteSpace(body[p])) p++;
                value = body.Substring(valStart, p - valStart);
            }
            attrs[key] = value;
        }
    }

    /// <summary>
    /// Only code-comment directives produce output. Any other directive name renders as an empty
    /// string, which removes it from the message.
    /// </summary>
    private static string RenderDirective(string name, Dictionary<string, string> attrs)
    {
        if (!name.Equals("code-comment", StringComparison.OrdinalIgnoreCase))
            return string.Empty;
        return RenderCodeCommentDirective(attrs);
    }

    /// <summary>
    /// Produces a newline, then a header such as "[Review P1 | b.cs:10-12 | conf 0.8] Title", then
    /// the trimmed body on the next line. Parts that are missing are left out, so bare attributes
    /// give just "[Review]". The leading newline puts the block on its own line inside the
    /// surrounding text.
    /// </summary>
    private static string RenderCodeCommentDirective(Dictionary<string, string> attrs)
    {
        attrs.TryGetValue("title", out var title);
        attrs.TryGetValue("body", out var body);
        attrs.TryGetValue("file", out var file);
        attrs.TryGetValue("start", out var start);
        attrs.TryGetValue("end", out var end);
        attrs.TryGetValue("priority", out var priority);
        attrs.TryGetValue("confidence", out var confidence);

        var header = new System.Text.StringBuilder();
        header.Append('[');
        header.Append(string.IsNullOrWhiteSpace(priority) ? "Review" : $"Review P{priority.Trim()}");
        var location = BuildDirectiveLocation(file, start, end);
        if (location.Length > 0)
            header.Append(" | ").Append(location);
        if (!string.IsNullOrWhiteSpace(confidence))
            header.Append(" | conf ").Append(confidence.Trim());
        header.Append(']');
        if (!string.IsNullOrWhiteSpace(title))
            header.Append(' ').Append(title.Trim());

        var result = new System.Text.StringBuilder();
        result.AppendLine();
        result.AppendLine(header.ToString());
        if (!string.IsNullOrWhiteSpace(body))
            result.AppendLine(body.Trim());
        return result.ToString();
    }

    /// <summary>
    /// The path is cut down to its file name, which falls back to the full value when that name is
    /// empty or the call throws. For example, file src/a/b.cs with start 10 and end 12 gives
    /// "b.cs:10-12". With an end equal to start it gives "b.cs:10". An end without a start is
    /// ignored.
    /// </summary>
    private static string BuildDirectiveLocation(string? file, string? start, string? end)
    {
        if (string.IsNullOrWhiteSpace(file)) return string.Empty;
        string displayName;
        try { displayName = Path.GetFileName(file); }
        catch { displayName = file; }
        if (string.IsNullOrEmpty(displayName)) displayName = file;

        if (string.IsNullOrWhiteSpace(start)) return displayName;

        if (!string.IsNullOrWhiteSpace(end) && !string.Equals(end.Trim(), start.Trim(), StringComparison.Ordinal))
            return $"{displayName}:{start.Trim()}-{end.Trim()}";

        return displayName + ":" + start.Trim();
    }

    // === Helpers ===

    private static bool AreSimilar(string a, string b, double threshold)
    {
        // A leading bracketed prefix is removed from both texts first. Texts equal apart from case
        // are similar. Otherwise two 10-word sets sharing 9 words score 9/11, about 0.82, which
        // passes 0.8, while sharing 8 scores 8/12, about 0.67, which fails.
        var sa = StripSpeakerPrefix(a);
        var sb = StripSpeakerPrefix(b);
        if (sa.Length == 0 || sb.Length == 0) return false;
        if (string.Equals(sa, sb, StringComparison.OrdinalIgnoreCase)) return true;

        var wordsA = WordSet(sa);
        var wordsB = WordSet(sb);
        if (wordsA.Count == 0 || wordsB.Count == 0) return false;

        int intersection = 0;
        foreach (var w in wordsA)
            if (wordsB.Contains(w)) intersection++;
        int union = wordsA.Count + wordsB.Count - intersection;
        if (union == 0) return false;
        return ((double)intersection / union) >= threshold;
    }

    private static string StripSpeakerPrefix(string s)
    {
        // Strips only when the text starts with '[' and its first ']' is not the last character.
        // It removes everything through that ']' plus one following space, so "[Review P1] Fix"
        // becomes "Fix".
        if (s.Length < 3 || s[0] != '[') return s;
        var closeIdx = s.IndexOf(']');
        if (closeIdx < 0 || closeIdx + 1 >= s.Length) return s;
        int bodyStart = closeIdx + 1;
        if (s[bodyStart] == ' ') bodyStart++;
        return s.Substring(bodyStart);
    }

    /// <summary>
    /// Splits on whitespace and common punctuation and keeps only tokens of two or more characters,
    /// in a case-insensitive set. Single letters and digits never affect similarity.
    /// </summary>
    private static HashSet<string> WordSet(string s)
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var tokens = s.Split(new[] { ' ', '\t', '\r', '\n', '.', ',', ';', ':', '!', '?', '"', '\'', '`' },
            StringSplitOptions.RemoveEmptyEntries);
        foreach (var t in tokens)
        {
            if (t.Length >= 2) set.Add(t);
        }
        return set;
    }

    /// <summary>
    /// When no turn in the slice is completed, the last command of the newest turn that has
    /// commands decides: a non-zero exit gives "Blocked" and zero gives "In Progress". For example,
    /// a turn whose last command exited 1 followed by a turn with no commands gives "Blocked".
    /// </summary>
    private static string DeriveStatus(List<UserTurn> recent, List<UserTurn> allTurns)
    {
        // Only the handed-off turns decide: a completed turn outside the recent slice does not count.
        if (recent.Any(t => t.IsCompleted))
            return "Completed";

        for (int i = recent.Count - 1; i >= 0; i--)
        {
            var turn = recent[i];
            if (turn.Commands.Count == 0) continue;
            var latest = turn.Commands[^1];
            return latest.ExitCode != 0 ? "Blocked" : "In Progress";
        }
        return "In Progress";
    }

    private static List<string> CollectAggregateFiles(List<UserTurn> turns)
    {
        // Files are de-duplicated by path, case-insensitively, so same-named files in different
        // folders are each listed (by short name).
        var seenPaths = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var ordered = new List<string>();
        foreach (var turn in turns)
        {
            foreach (var file in turn.FilesChanged)
            {
                var name = ShortFileName(file);
                if (string.IsNullOrEmpty(name)) continue;
                // Names keep the order of first appearance. Two different paths with the same file
                // name both add that short name.
                if (seenPaths.Add(file)) ordered.Add(name);
            }
        }
        return ordered;
    }

    private static List<CommandResult> CollectAggregateCommands(List<UserTurn> turns)
    {
        // The key joins command and exit code, so the same command with different exit codes is
        // listed once per code, in order of first appearance.
        var seen = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
        var ordered = new List<CommandResult>();
        foreach (var turn in turns)
        {
            foreach (var cmd in turn.Commands)
            {
                var key = cmd.Command + "|" + cmd.ExitCode;
                if (seen.Add(key)) ordered.Add(cmd);
            }
        }
        return ordered;
    }

    private static CodexEvent? TryParseLine(string line)
    {
        try
        {
            using var doc = JsonDocument.Parse(line);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;

            // A missing or unparsable timestamp falls back to the current UTC time, unlike the
            // transcript parser, which leaves default(DateTime).
            DateTime ts = DateTime.UtcNow;
            if (root.TryGetProperty("timestamp", out var tsProp)
                && tsProp.ValueKind == JsonValueKind.String
                && DateTime.TryParse(tsProp.GetString(), CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsedTs))
                ts = parsedTs;

            // A type value that is not a string makes GetString throw InvalidOperationException.
            // The general catch below then drops the line.
            var rootType = root.TryGetProperty("type", out var rootTypeProp)
                ? rootTypeProp.GetString() ?? string.Empty
                : string.Empty;

            // session_meta is known from the root type alone, before any payload is read.
            if (rootType == "session_meta")
                return new CodexEvent { Timestamp = ts, Kind = CodexEventKind.SessionMeta, RawType = rootType };

            if (!root.TryGetProperty("payload", out var payload))
                return new CodexEvent { Timestamp = ts, Kind = CodexEventKind.Other, RawType = rootType };

            var payloadType = payload.TryGetProperty("type", out var ptProp)
                ? ptProp.GetString() ?? string.Empty
                : string.Empty;

            // The presence of encrypted_content alone sets the flag, whatever its value. Only the
            // fallback Other events carry it, and ShouldSkip drops those either way.
            bool hasEncrypted = payload.TryGetProperty("encrypted_content", out _);

            return rootType switch
            {
                "event_msg" => ParseEventMsg(payload, payloadType, ts, hasEncrypted),
                "response_item" => ParseResponseItem(payload, payloadType, ts, hasEncrypted),
                _ => new CodexEvent { Timestamp = ts, Kind = CodexEventKind.Other, RawType = rootType, HasEncryptedContent = hasEncrypted }
            };
        }
        catch (JsonException ex)
        {
            Debug.WriteLine("[ConversationSummarizer] JSON parse skip: " + ex.Message);
            return null;
        }
        catch (Exception ex)
        {
            Debug.WriteLine("[ConversationSummarizer] Parse error: " + ex.Message);
            return null;
        }
    }

    private static CodexEvent ParseEventMsg(JsonElement payload, string payloadType, DateTime timestamp, bool hasEncrypted)
    {
        // Each key under changes is a file path, and its action is the nested type string, or
        // empty when absent. success counts only when it is the JSON literal true.
        if (payloadType == "patch_apply_end")
        {
            var files = new List<string>();
            var actions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (payload.TryGetProperty("changes", out var changes) && changes.ValueKind == JsonValueKind.Object)
            {
                foreach (var kv in changes.EnumerateObject())
                {
                    files.Add(kv.Name);
                    string? actionType = null;
                    if (kv.Value.ValueKind == JsonValueKind.Object
                        && kv.Value.TryGetProperty("type", out var typeProp)
                        && typeProp.ValueKind == JsonValueKind.String)
                        actionType = typeProp.GetString();
                    actions[kv.Name] = actionType ?? string.Empty;
                }
            }

            var success = payload.TryGetProperty("success", out var s) && s.ValueKind == JsonValueKind.True;
            return new CodexEvent
            {
                Timestamp = timestamp,
                Kind = CodexEventKind.PatchApplyEnd,
                RawType = payloadType,
                ChangedFiles = files,
                FileActions = actions,
                PatchSuccess = success
            };
        }

        // Missing message fields become empty strings. The exit code is kept only when it is an
        // integral JSON number that fits Int32, and otherwise it is null, which BuildTurns treats
        // as 0. A missing phase is null, which IsRenderablePhase accepts.
        return payloadType switch
        {
            "user_message" => new CodexEvent
            {
                Timestamp = timestamp,
                Kind = CodexEventKind.UserMessage,
                RawType = payloadType,
                Message = payload.TryGetProperty("message", out var prop) ? prop.GetString() ?? string.Empty : string.Empty
            },
            "agent_message" => new CodexEvent
            {
                Timestamp = timestamp,
                Kind = CodexEventKind.AgentMessage,
                RawType = payloadType,
                Message = payload.TryGetProperty("message", out var prop) ? prop.GetString() ?? string.Empty : string.Empty,
                AgentPhase = payload.TryGetProperty("phase", out var phaseProp) ? phaseProp.GetString() : null
            },
            "exec_command_end" => new CodexEvent
            {
                Timestamp = timestamp,
                Kind = CodexEventKind.ExecCommandEnd,
                RawType = payloadType,
                Command = ReadCommand(payload),
                ExitCode = payload.TryGetProperty("exit_code", out var ec) && ec.ValueKind == JsonValueKind.Number && ec.TryGetInt32(out var ecInt) ? ecInt : (int?)null,
                Stderr = payload.TryGetProperty("stderr", out var se) ? se.GetString() : null
            },
            "task_started" => new CodexEvent { Timestamp = timestamp, Kind = CodexEventKind.TaskStarted, RawType = payloadType },
            "task_complete" => new CodexEvent
            {
                Timestamp = timestamp,
                Kind = CodexEventKind.TaskComplete,
                RawType = payloadType,
                LastAgentMessage = payload.TryGetProperty("last_agent_message", out var lam) ? lam.GetString() : null
            },
            "token_count" => new CodexEvent { Timestamp = timestamp, Kind = CodexEventKind.TokenCount, RawType = payloadType },
            _ => new CodexEvent { Timestamp = timestamp, Kind = CodexEventKind.Other, RawType = payloadType, HasEncryptedContent = hasEncrypted }
        };
    }

    private static CodexEvent ParseResponseItem(JsonElement payload, string payloadType, DateTime timestamp, bool hasEncrypted)
    {
        // Only assistant-role messages become AgentMessage events, always in phase final_answer.
        // Response items with any other role fall through to Other, so user turns come only from
        // event_msg lines.
        if (payloadType == "message")
        {
            var role = payload.TryGetProperty("role", out var roleProp) ? roleProp.GetString() ?? string.Empty : string.Empty;
            if (role.Equals("assistant", StringComparison.OrdinalIgnoreCase))
            {
                var text = ExtractResponseItemText(payload);
                return new CodexEvent
                {
                    Timestamp = timestamp,
                    Kind = CodexEventKind.AgentMessage,
                    RawType = payloadType,
                    Message = text,
                    AgentPhase = "final_answer"
                };
            }
        }

        // Of function calls, only view_image and update_plan are recognised. Calls with any other
        // name become Other events.
        if (payloadType == "function_call")
        {
            var name = payload.TryGetProperty("name", out var nameProp) ? nameProp.GetString() ?? string.Empty : string.Empty;
            if (name == "view_image")
                return new CodexEvent { Timestamp = timestamp, Kind = CodexEventKind.ViewImage, RawType = name, IsViewImage = true };
            if (name == "update_plan")
            {
                var (steps, explanation) = ReadPlanArguments(payload);
                return new CodexEvent
                {
                    Timestamp = timestamp,
                    Kind = CodexEventKind.UpdatePlan,
                    RawType = name,
                    PlanSteps = steps,
                    PlanExplanation = explanation
                };
            }
        }

        return new CodexEvent { Timestamp = timestamp, Kind = CodexEventKind.Other, RawType = payloadType, HasEncryptedContent = hasEncrypted };
    }

    private static string ExtractResponseItemText(JsonElement payload)
    {
        // Content may be a plain string, or an array whose output_text or text parts are joined
        // with LF. Parts of other types and empty texts are skipped.
        if (!payload.TryGetProperty("content", out var content)) return string.Empty;
        if (content.ValueKind == JsonValueKind.String) return content.GetString() ?? string.Empty;
        if (content.ValueKind != JsonValueKind.Array) return string.Empty;

        var sb = new System.Text.StringBuilder();
        foreach (var item in content.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object) continue;
            var itemType = item.TryGetProperty("type", out var typeProp) ? typeProp.GetString() ?? string.Empty : string.Empty;
            if (itemType != "output_text" && itemType != "text") continue;
            if (!item.TryGetProperty("text", out var text)) continue;
            var value = text.GetString();
            if (string.IsNullOrEmpty(value)) continue;
            if (sb.Length > 0) sb.Append('\n');
            sb.Append(value);
        }
        return sb.ToString();
    }

    private static string? ReadCommand(JsonElement payload)
    {
        // A string command is used as is. An array has its string items joined with single spaces,
        // and its other items are dropped. Any other kind yields null, which BuildTurns skips. For
        // example, ["bash","-c","ls -la"] becomes "bash -c ls -la", which normalizes to "ls -la".
        if (!payload.TryGetProperty("command", out var prop)) return null;
        string command;
        if (prop.ValueKind == JsonValueKind.String)
            command = prop.GetString() ?? string.Empty;
        else if (prop.ValueKind == JsonValueKind.Array)
        {
            var parts = new List<string>();
            foreach (var item in prop.EnumerateArray())
                if (item.ValueKind == JsonValueKind.String) parts.Add(item.GetString() ?? string.Empty);
            command = string.Join(" ", parts);
        }
        else return null;
        return NormalizeCommand(command);
    }

    private static string NormalizeCommand(string raw)
    {
        // The wrappers are tried in order and the first match wins, with only one layer unwrapped.
        // So cmd /c "powershell -Command x" yields powershell -Command x.
        if (string.IsNullOrWhiteSpace(raw)) return string.Empty;
        var trimmed = raw.Trim();
        var match = PowerShellWrapperRegex.Match(trimmed);
        if (match.Success) return UnquoteInline(match.Groups[1].Value.Trim());
        match = CmdWrapperRegex.Match(trimmed);
        if (match.Success) return UnquoteInline(match.Groups[1].Value.Trim());
        match = ShWrapperRegex.Match(trimmed);
        if (match.Success) return UnquoteInline(match.Groups[1].Value.Trim());
        return trimmed;
    }

    private static string UnquoteInline(string s)
    {
        // Removes one pair of matching outer quotes, so 'ls -la' becomes ls -la. Mismatched outer
        // quotes leave the string unchanged.
        if (s.Length >= 2
            && ((s[0] == '"' && s[^1] == '"') || (s[0] == '\'' && s[^1] == '\'')))
            return s[1..^1];
        return s;
    }

    private static (List<CodexPlanStep> Steps, string? Explanation) ReadPlanArguments(JsonElement payload)
    {
        var steps = new List<CodexPlanStep>();
        string? explanation = null;

        // arguments holds a JSON document encoded as a string, which is parsed a second time. A
        // missing, non-string or blank value yields no steps and a null explanation.
        if (!payload.TryGetProperty("arguments", out var argsProp)) return (steps, explanation);
        if (argsProp.ValueKind != JsonValueKind.String) return (steps, explanation);

        var raw = argsProp.GetString() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(raw)) return (steps, explanation);

        try
        {
            using var argsDoc = JsonDocument.Parse(raw);
            var argsRoot = argsDoc.RootElement;
            if (argsRoot.ValueKind != JsonValueKind.Object) return (steps, explanation);

            if (argsRoot.TryGetProperty("plan", out var planArr) && planArr.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in planArr.EnumerateArray())
                {
                    if (item.ValueKind != JsonValueKind.Object) continue;
                    var stepText = item.TryGetProperty("step", out var s) ? s.GetString() ?? string.Empty : string.Empty;
                    var status = item.TryGetProperty("status", out var st) ? st.GetString() ?? string.Empty : string.Empty;
                    // Steps with blank text are skipped. The status is kept as given and may be
                    // empty.
                    if (!string.IsNullOrWhiteSpace(stepText))
                        steps.Add(new CodexPlanStep { Step = stepText, Status = status });
                }
            }

            if (argsRoot.TryGetProperty("explanation", out var exp) && exp.ValueKind == JsonValueKind.String)
                explanation = exp.GetString();
        }
        catch (JsonException ex)
        {
            Debug.WriteLine("[ConversationSummarizer] Plan args parse skip: " + ex.Message);
        }

        return (steps, explanation);
    }

    private static string Flatten(string text)
        => text.Replace("\r\n", " ").Replace('\n', ' ').Replace('\r', ' ').Replace('\t', ' ');

    /// <summary>
    /// For example, "a\nb" and "a\nb\n" both count 2, and "a" counts 1.
    /// </summary>
    private static int CountLines(string body)
    {
        if (string.IsNullOrEmpty(body)) return 0;
        // A body with no newline counts as one line; a trailing newline adds none.
        int n = body.EndsWith('\n') ? 0 : 1;
        foreach (var c in body) if (c == '\n') n++;
        return n;
    }

    private static string TruncateToChars(string text, int maxChars)
    {
        if (string.IsNullOrEmpty(text) || maxChars <= 0) return string.Empty;
        if (text.Length <= maxChars) return text;
        // Cuts at the last space within the first maxChars characters, unless that space lies more
        // than 10 before the limit, in which case it cuts hard at maxChars. With 80, a space at
        // index 75 keeps 75 characters, while a space at 60, or no space at all, keeps 80. The
        // suffix can make the result up to maxChars + 3 characters long.
        int cut = text.LastIndexOf(' ', Math.Min(maxChars - 1, text.Length - 1));
        if (cut < maxChars - 10) cut = maxChars;
        return text.Substring(0, cut).TrimEnd() + "...";
    }

    private static string ShortFileName(string path)
    {
        if (string.IsNullOrEmpty(path)) return path;
        // Falls back to the full path when the file name is empty or GetFileName throws.
        try { var s = Path.GetFileName(path); return string.IsNullOrEmpty(s) ? path : s; }
        catch { return path; }
    }

    private static List<T> TakeTail<T>(List<T> source, int count)
    {
        // Returns the source list itself when it already fits, and a new list of the last count
        // items otherwise. Callers here always pass a count of at least 1.
        if (source.Count <= count) return source;
        return source.GetRange(source.Count - count, count);
    }
}
