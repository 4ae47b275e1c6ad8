/*
 * Turns an ordered list of trajectory steps into Markdown blocks and a summary in a single pass.
 * Each planner tool call reserves a placeholder slot in the block list and waits in a pending
 * list. A later result step claims the first pending call whose tool name its type accepts, an
 * error step claims the oldest pending call, and the claimed slot is overwritten with a rendered
 * card. A user input step, and the end of the walk, finalise whatever is still pending. Summary
 * fields are filled as steps go by, and the file lists are cross-filtered before returning.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TorteFen.Sync.Antigravity;

/// <summary>
/// Port of <c>process_steps</c> from the Python transcript sync.
/// Walks Cortex steps and produces Markdown blocks + a TLDR summary.
///
/// Notes:
///   - Result match-binding is driven by the LS step types that carry the
///     wrapping property (VIEW_FILE → `viewFile`, etc.).
///   - Pending-FIFO matching by tool-family, NOT by type: a
///     <c>LIST_DIRECTORY</c> result queued behind a stranded <c>view_file</c>
///     will correctly attach to the <c>list_dir</c>, preserving the ArgCleaner
///     stripping work on the stranded call.
///   - Timestamps are truncated to 6 fractional digits (microseconds) before
///     parsing — mirrors Python's <c>datetime.fromisoformat</c>.
/// </summary>
internal static class AntigravityStepProcessor
{
    /// <summary>
    /// Step types in this set, after prefix stripping, produce no block and touch neither the
    /// summary nor the pending list.
    /// </summary>
    private static readonly HashSet<string> Skip = new(StringComparer.Ordinal)
    {
        "EPHEMERAL_MESSAGE",
        "CONVERSATION_HISTORY",
        "KNOWLEDGE_ARTIFACTS",
        "CHECKPOINT",
        "CODE_ACTION",
        "MCP_TOOL",
        "SYSTEM_MESSAGE"
    };

    /// <summary>
    /// Tools whose calls are expected to be followed by a result step. Calls
    /// still pending when culled are flagged with a warning verdict.
    /// </summary>
    private static readonly HashSet<string> ToolsExpectingResult = new(StringComparer.Ordinal)
    {
        "list_dir", "view_file", "view_code_item",
        "run_command", "grep_search", "search", "codebase_search"
    };

    /// <summary>
    /// Maps a result step type to the JSON payload property and the set of
    /// tool names that should pair with it.
    /// </summary>
    private static readonly Dictionary<string, ResultBinding> ResultMatch = new(StringComparer.Ordinal)
    {
        ["VIEW_FILE"]      = new("ViewFile",     new(StringComparer.Ordinal) { "view_file", "view_code_item" }),
        ["LIST_DIRECTORY"] = new("ListDirectory",new(StringComparer.Ordinal) { "list_dir" }),
        ["RUN_COMMAND"]    = new("RunCommand",   new(StringComparer.Ordinal) { "run_command" }),
        ["SEARCH"]         = new("Search",       new(StringComparer.Ordinal) { "search",  "codebase_search" }),
        ["GREP_SEARCH"]    = new("GrepSearch",   new(StringComparer.Ordinal) { "grep_search" }),
        ["EDIT_FILE"]      = new("EditFile",     new(StringComparer.Ordinal) { "replace_file_content", "edit_file" }),
        ["WRITE_FILE"]     = new("WriteFile",    new(StringComparer.Ordinal) { "write_to_file" }),
        ["GENERATE_IMAGE"] = new("GenerateImage", new(StringComparer.Ordinal) { "generate_image" })
    };

    /// <summary>
    /// Assemble the Markdown block list for a full transcript. Returns both
    /// the blocks and a TLDR summary populated in a single pass — same shape
    /// the Python produced so downstream code can stay identical.
    /// </summary>
    public static (List<string> Blocks, AntigravityTldrSummary Summary) Process(
        IReadOnlyList<TrajectoryStep> steps,
        RenderOptions options)
    {
        // Blocks are only appended or overwritten in place, never removed or reordered, so an
        // index saved in a pending call stays valid for the whole walk.
        var blocks    = new List<string>();
        // Holds calls waiting for a result or an error, in issue order; matching scans from the
        // front, so an older call wins over a newer one of the same family.
        var pending   = new List<PendingToolCall>();
        var summary   = new AntigravityTldrSummary();
        // Holds normalized paths already counted as written, so each written file is added to the
        // summary only once.
        var knownFiles= new HashSet<string>(StringComparer.Ordinal);

        // MinValue means no user turn has been seen yet; FormatRelative then returns an empty
        // string, so steps before the first user input carry no [t+..] tag.
        DateTimeOffset lastUserTs = DateTimeOffset.MinValue;
        int turnCounter = 0;

        foreach (var raw in steps)
        {
            var type = StripPrefix(raw.Type);
            if (Skip.Contains(type)) continue;
            // With tool calls turned off, result and error steps are dropped before any handling,
            // so summary.Errors is not counted and no pending calls exist to match.
            if (!options.IncludeToolCalls && (ResultMatch.ContainsKey(type) || type == "ERROR_MESSAGE")) continue;

            // Parse yields MinValue for a missing or unreadable time. The delta is measured from
            // the latest user input, e.g. 12:00:00 to 12:00:42.1 gives [t+42.1s]; a negative delta
            // gives an empty string.
            var ts  = AntigravityTimestamp.Parse(raw.Metadata?.CreatedAt);
            var rel = AntigravityTimestamp.FormatRelative(ts, lastUserTs);

            if (type == "USER_INPUT")
            {
                // Closes the previous turn first: calls still waiting are rendered now, so a
                // result arriving after this input finds nothing pending and is shown as an
                // orphan.
                CullPendingUnmatchedCalls();
                lastUserTs = ts;
                turnCounter++;

                var userText = raw.UserInput?.UserResponse;
                // When there is no direct response text, the items' texts are joined with
                // newlines, and items with null text contribute empty lines.
                if (string.IsNullOrEmpty(userText) && raw.UserInput?.Items is { } items)
                    userText = string.Join('\n', System.Linq.Enumerable.Select(items, i => i.Text ?? string.Empty));
                userText = (userText ?? string.Empty).Trim();

                // Only the first non-empty user input sets the request, keeping its first line cut
                // to 120 characters.
                if (summary.UserRequest is null && userText.Length > 0)
                {
                    var firstLine = userText.Split('\n', 2)[0];
                    summary.UserRequest = firstLine.Length > 120 ? firstLine[..120] : firstLine;
                }

                blocks.Add(BuildUserAnchorBlock("Antigravity", turnCounter, userText));
                summary.Final = "user";
                continue;
            }

            if (type == "PLANNER_RESPONSE")
            {
                var pr = raw.PlannerResponse;
                if (pr is null) continue;

                var thinking = (pr.Thinking ?? string.Empty).Trim();
                // The ?? operator falls back only on null, so an empty Response still hides
                // ModifiedResponse and yields no assistant block.
                var response = (pr.Response ?? pr.ModifiedResponse ?? string.Empty).Trim();
                // For example, "9.000548000s" becomes 9.0s, and a missing value becomes "?".
                var thoughtDur = AntigravityTimestamp.FormatThinkingDuration(pr.ThinkingDuration);
                var hasTools = pr.ToolCalls is { Count: > 0 };

                if (thinking.Length > 0 && options.KeepThinking)
                {
                    // Encode the duration as an HTML <details><summary>thought for X</summary>
                    // block so the Markdown renderer can build a native disclosure widget.
                    var tSb = new StringBuilder();
                    tSb.AppendLine();
                    tSb.Append('[').Append("Antigravity").Append(" - assistant (thinking)]").AppendLine();
                    tSb.Append("<details><summary>thought for ").Append(thoughtDur).AppendLine("</summary>");
                    tSb.AppendLine();
                    tSb.AppendLine(thinking);
                    tSb.AppendLine();
                    tSb.AppendLine("</details>");
                    blocks.Add(tSb.ToString());
                }

                var emitBlock = response.Length > 0;
                // A planner step with tool calls but no text gets a bare header so its cards have
                // an assistant anchor; with tool calls turned off, nothing is written for it.
                var emitStub  = !emitBlock && options.IncludeToolCalls && hasTools;

                if (emitBlock)
                {
                    blocks.Add(BuildAssistantBlock("Antigravity", response));
                }
                else if (emitStub)
                {
                    blocks.Add(BuildAssistantStubHeader("Antigravity"));
                }
                // Records the role of the last user input or planner response, even when no block
                // was written for it.
                summary.Final = "assistant";

                if (!hasTools) continue;

                foreach (var tc in pr.ToolCalls ?? new List<ToolCall>())
                {
                    var name = tc.Name ?? "tool";
                    var cleaned = AntigravityArgCleaner.Clean(tc.ArgumentsJson, options.Aggressive);
                    // The summary is updated for every call, including when tool cards are not
                    // rendered.
                    UpdateTldrForToolCall(name, cleaned.Args, summary, knownFiles);

                    if (options.IncludeToolCalls)
                    {
                        // Rel is the planner step's delta, so the card shows when the call was
                        // issued, not when its result came.
                        var pendingCall = new PendingToolCall
                        {
                            Name                  = name,
                            Args                  = cleaned.Args,
                            Rel                   = rel,
                            StrippedCodeContent   = cleaned.StrippedCodeContent,
                            ShortenedCodeContent  = cleaned.ShortenedCodeContent,
                            BlockIndex            = blocks.Count
                        };
                        // Reserves the card's position right after its assistant block, so the
                        // card keeps transcript order even though its result arrives steps later.
                        blocks.Add(PlaceholderResultBlock);
                        pending.Add(pendingCall);
                    }
                }
                continue;
            }

            if (type == "ERROR_MESSAGE")
            {
                var errMd = AntigravityResultRenderers.RenderErrorSummary(raw.ErrorMessage);
                summary.Errors++;

                // An error is charged to the oldest pending call whatever its tool, e.g. pending
                // [view_file, run_command] marks view_file as failed.
                if (pending.Count > 0)
                {
                    var call = pending[0];
                    pending.RemoveAt(0);
                    call.Verdict  = "❌";
                    call.ErrorMsg = errMd;
                    blocks[call.BlockIndex] = RenderToolCallBlock(call, options.Aggressive);
                }
                else
                {
                    // With nothing pending, the error becomes its own block under a turn header
                    // carrying the clock time and delta.
                    var sb = new StringBuilder();
                    sb.Append(BuildTurnHeader("❌ Error", ts, rel));
                    sb.AppendLine(errMd);
                    blocks.Add(sb.ToString());
                }
                continue;
            }

            if (ResultMatch.TryGetValue(type, out var binding))
            {
                var body = GetResultBody(raw, binding.PayloadProperty);

                // Picks the first pending call whose tool this result type accepts, leaving
                // earlier calls of other families pending. For example, pending [view_file,
                // list_dir] and a LIST_DIRECTORY step binds index 1 and leaves view_file waiting.
                int matchIdx = -1;
                for (int i = 0; i < pending.Count; i++)
                {
                    if (binding.MatchingTools.Contains(pending[i].Name))
                    {
                        matchIdx = i;
                        break;
                    }
                }

                if (matchIdx >= 0)
                {
                    var call = pending[matchIdx];
                    pending.RemoveAt(matchIdx);
                    call.Verdict    = "✅";
                    call.ResultBody = body;
                    call.ResultKind = type;
                    blocks[call.BlockIndex] = RenderToolCallBlock(call, options.Aggressive);
                }
                else
                {
                    // Orphan result from a stranded tool call that was culled
                    // when USER_INPUT arrived.
                    var sb = new StringBuilder();
                    // There is no call to name, so the header shows the step type in lower case,
                    // e.g. `list_directory`.
                    sb.Append("### 📄 orphan `").Append(type.ToLowerInvariant()).Append('`');
                    if (!string.IsNullOrEmpty(rel)) sb.Append(' ').Append(rel);
                    sb.AppendLine();
                    sb.AppendLine();
                    sb.AppendLine(AntigravityResultRenderers.RenderGeneric(body, options.Aggressive));
                    blocks.Add(sb.ToString());
                }
                continue;
            }

            // Types that are neither skipped nor handled above are only traced to debug output and
            // add no block.
            System.Diagnostics.Debug.WriteLine(
                $"[AntigravityStepProcessor] Unhandled step type '{type}' — skipping");
        }

        // Every placeholder belongs to a pending call, and this final cull renders the rest, so no
        // placeholder text remains in the returned blocks.
        CullPendingUnmatchedCalls();

        // Filter files that are actually artifacts out of the TLDR lists, and
        // drop edits of files already listed as written.
        var artifactSet = new HashSet<string>(summary.Artifacts, StringComparer.OrdinalIgnoreCase);
        // These comparisons ignore case, unlike the ordinal path dedupe, so a written readme.md is
        // dropped when README.md is listed as an artifact.
        summary.FilesWritten.RemoveAll(x => artifactSet.Contains(x));
        var writtenSet = new HashSet<string>(summary.FilesWritten, StringComparer.OrdinalIgnoreCase);
        // FilesEdited is not deduplicated on insert, so a file edited twice stays listed twice
        // unless it was also written or is an artifact.
        summary.FilesEdited.RemoveAll(x => artifactSet.Contains(x) || writtenSet.Contains(x));

        return (blocks, summary);

        // Finalises all pending calls: unresolved calls to tools in ToolsExpectingResult get ⚠️
        // and a missing-result note, and the others get ✅. Each card is rendered into its reserved
        // slot, and the list is then emptied.
        void CullPendingUnmatchedCalls()
        {
            foreach (var p in pending)
            {
                if (p.Verdict == "?")
                    p.Verdict = ToolsExpectingResult.Contains(p.Name) ? "⚠️" : "✅";
                blocks[p.BlockIndex] = RenderToolCallBlock(p, options.Aggressive);
            }
            pending.Clear();
        }
    }

    /// <summary>
    /// For example, CORTEX_STEP_TYPE_USER_INPUT becomes USER_INPUT, while other strings pass
    /// through unchanged.
    /// </summary>
    private static string StripPrefix(string rawType) =>
        rawType.StartsWith("CORTEX_STEP_TYPE_", StringComparison.Ordinal)
            ? rawType["CORTEX_STEP_TYPE_".Length..]
            : rawType;

    /// <summary>
    /// Builds "## label [HH:mm&lt;tag&gt;] delta" followed by a blank line. The bracket opens only
    /// when a clock or tag exists, and the tag follows the clock with no space. For example, ❌
    /// Error at 14:05 with [t+3.2s] gives "## ❌ Error [14:05] [t+3.2s]".
    /// </summary>
    private static string BuildTurnHeader(string label, DateTimeOffset ts, string rel, string thoughtTag = "")
    {
        var sb = new StringBuilder();
        sb.Append("## ").Append(label);
        var clock = AntigravityTimestamp.FormatClock(ts);
        var openedBracket = false;
        if (!string.IsNullOrEmpty(clock))
        {
            sb.Append(" [").Append(clock);
            openedBracket = true;
        }
        if (!string.IsNullOrEmpty(thoughtTag))
        {
            if (!openedBracket) { sb.Append(" ["); openedBracket = true; }
            sb.Append(thoughtTag);
        }
        if (openedBracket) sb.Append(']');
        if (!string.IsNullOrEmpty(rel))
        {
            sb.Append(' ').Append(rel);
        }
        sb.AppendLine();
        sb.AppendLine();
        return sb.ToString();
    }

    /// <summary>
    /// For example, turn 2 with the text fix the build yields [Antigravity - user] ### Turn 2: "fix
    /// the build" on a single line.
    /// </summary>
    private static string BuildUserAnchorBlock(string speaker, int turnNumber, string userText)
    {
        var quoted = FlattenAndQuote(userText);

        var sb = new StringBuilder();
        // Fold the turn marker into the anchor headline itself
        // ([Turn N] "user text"): one anchor, one turn number, one snippet.
        sb.Append('[').Append(speaker).Append(" - user] ")
          .Append("### Turn ").Append(turnNumber).Append(": ").AppendLine(quoted);
        return sb.ToString();
    }

    /// <summary>
    /// Writes the speaker line, then the response text on the following lines.
    /// </summary>
    private static string BuildAssistantBlock(string speaker, string response)
    {
        var sb = new StringBuilder();
        sb.Append('[').Append(speaker).Append(" - assistant]").AppendLine();
        sb.AppendLine(response);
        return sb.ToString();
    }

    private static string BuildAssistantStubHeader(string speaker)
    {
        // Stub header only — tool-call cards appended later attach to it.
        return "[" + speaker + " - assistant]" + Environment.NewLine;
    }

    /// <summary>
    /// Collapses line breaks into spaces so the text fits one header line, and substitutes a fixed
    /// label when nothing remains.
    /// </summary>
    private static string FlattenAndQuote(string text)
    {
        var flattened = (text ?? string.Empty).Replace('\r', ' ').Replace('\n', ' ').Trim();
        if (flattened.Length == 0) return "(assistant initiative)";
        if (flattened.Length > UserHeaderMaxChars)
        {
            // Searches back for a space at or before index 89. A space before index 80, or none at
            // all (-1), falls back to a hard cut at 90. For example, 120 characters whose last
            // space by index 89 is at 85 keep 85 characters plus "...".
            var cut = flattened.LastIndexOf(' ', Math.Min(UserHeaderMaxChars - 1, flattened.Length - 1));
            if (cut < UserHeaderMaxChars - 10) cut = UserHeaderMaxChars;
            flattened = flattened[..cut].TrimEnd() + "...";
        }
        return "\"" + flattened + "\"";
    }

    /// <summary>
    /// The name strings must equal the PayloadProperty values in ResultMatch; an unknown name
    /// yields a null body.
    /// </summary>
    private static JsonNode? GetResultBody(TrajectoryStep step, string propertyName) => propertyName switch
    {
        "ViewFile"      => step.ViewFile,
        "ListDirectory" => step.ListDirectory,
        "RunCommand"    => step.RunCommand,
        "Search"        => step.Search,
        "GrepSearch"    => step.GrepSearch,
        "EditFile"      => step.EditFile,
        "WriteFile"     => step.WriteFile,
        "GenerateImage" => step.GenerateImage,
        _               => null
    };

    /// <summary>
    /// Only write_to_file, replace_file_content, edit_file and run_command change the summary;
    /// other tools are ignored.
    /// </summary>
    private static void UpdateTldrForToolCall(string toolName, JsonObject args, AntigravityTldrSummary summary, HashSet<string> knownFilesLower)
    {
        if (toolName == "write_to_file")
        {
            // TargetFile takes precedence over AbsolutePath, and a missing or empty target records
            // nothing.
            var target = ReadString(args, "TargetFile") ?? ReadString(args, "AbsolutePath");
            if (!string.IsNullOrEmpty(target))
            {
                var fileName = System.IO.Path.GetFileName(target);
                var cls = AntigravityPathClassifier.Classify(target);
                // Artifact names are appended on every write or edit, duplicates included, and are
                // removed from the file lists at the end of Process.
                if (cls == AntigravityPathClassifier.TargetClass.Artifact)
                    summary.Artifacts.Add(fileName);
                else
                {
                    // The dedupe uses the normalized full path but stores only the file name, so
                    // two writes to one path list its name once, while two paths that normalize
                    // differently but share a name list it twice.
                    var norm = AntigravityPathClassifier.NormalizePath(target);
                    if (knownFilesLower.Add(norm)) summary.FilesWritten.Add(fileName);
                }
            }
            return;
        }

        if (toolName == "replace_file_content"
            || toolName == "edit_file")
        {
            var target = ReadString(args, "TargetFile") ?? ReadString(args, "AbsolutePath");
            if (!string.IsNullOrEmpty(target))
            {
                var fileName = System.IO.Path.GetFileName(target);
                var cls = AntigravityPathClassifier.Classify(target);
                if (cls == AntigravityPathClassifier.TargetClass.Artifact)
                    summary.Artifacts.Add(fileName);
                else
                    summary.FilesEdited.Add(fileName);
            }
            return;
        }

        if (toolName == "run_command")
        {
            // Three key spellings are tried in order, and commands longer than 80 characters are
            // cut to their first 80.
            var cmd = ReadString(args, "Command") ?? ReadString(args, "CommandLine") ?? ReadString(args, "command");
            if (!string.IsNullOrEmpty(cmd))
                summary.Commands.Add(cmd.Length > 80 ? cmd[..80] : cmd);
        }
    }

    /// <summary>
    /// Returns a value only when the key holds a JSON string; missing keys, JSON null, numbers,
    /// objects and arrays all give null.
    /// </summary>
    private static string? ReadString(JsonObject obj, string key)
    {
        if (obj.TryGetPropertyValue(key, out var node) &&
            node is JsonValue jv &&
            jv.TryGetValue<string>(out var s))
            return s;
        return null;
    }

    /// <summary>
    /// The card is "### verdict `name` `target` delta — notes", then the cleaned args as indented
    /// JSON when they are non-empty. It ends with one trailer: the rendered result, the
    /// missing-result note for ⚠️, or the error text for ❌.
    /// </summary>
    private static string RenderToolCallBlock(PendingToolCall call, bool aggressive)
    {
        var sb = new StringBuilder();
        var shortTarget = AntigravityArgCleaner.ShortTarget(call.Args);
        shortTarget = shortTarget.Length > 0 ? " `" + shortTarget + "`" : string.Empty;

        // Flag stripped calls with a visible annotation so the user can tell
        // why the code body is elided.
        var noteParts = new List<string>();
        if (call.StrippedCodeContent) noteParts.Add("CodeContent stripped (no ArtifactMetadata)");
        if (call.ShortenedCodeContent) noteParts.Add("CodeContent shortened (head+tail)");
        var noteSuffix = noteParts.Count > 0 ? " — " + string.Join("; ", noteParts) : string.Empty;

        sb.Append("### ").Append(call.Verdict).Append(" `").Append(call.Name).Append('`').Append(shortTarget);
        if (!string.IsNullOrEmpty(call.Rel))
        {
            sb.Append(' ').Append(call.Rel);
        }
        sb.Append(noteSuffix);
        sb.AppendLine();
        sb.AppendLine();

        if (call.Args.Count > 0)
        {
            sb.AppendLine("```json");
            sb.AppendLine(call.Args.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            sb.AppendLine("```");
        }

        // A bound result wins over the verdict checks below. Result kinds without a dedicated
        // renderer, such as EDIT_FILE or SEARCH, use the generic one, and a ❌ card with empty
        // error text gets no trailer.
        if (call.ResultBody is not null)
        {
            sb.AppendLine();
            sb.AppendLine("**result:**");
            sb.AppendLine();
            sb.AppendLine(call.ResultKind switch
            {
                "LIST_DIRECTORY" => AntigravityResultRenderers.RenderListDir(call.ResultBody),
                "RUN_COMMAND"    => AntigravityResultRenderers.RenderRunCommand(call.ResultBody, aggressive),
                "VIEW_FILE"      => AntigravityResultRenderers.RenderViewFile(call.ResultBody),
                "GENERATE_IMAGE" => AntigravityResultRenderers.RenderGenerateImage(call.ResultBody),
                _                => AntigravityResultRenderers.RenderGeneric(call.ResultBody, aggressive)
            });
        }
        else if (call.Verdict == "⚠️")
        {
            sb.AppendLine();
            sb.AppendLine("> _expected a result step but none arrived_");
        }
        else if (call.Verdict == "❌" && !string.IsNullOrEmpty(call.ErrorMsg))
        {
            sb.AppendLine();
            sb.AppendLine("**error:**");
            sb.AppendLine();
            sb.AppendLine(call.ErrorMsg);
        }

        return sb.ToString();
    }

    /// <summary>
    /// Pairs a result step type with the payload property read from the step and the tool names
    /// whose pending calls it may resolve.
    /// </summary>
    private readonly record struct ResultBinding(string PayloadProperty, HashSet<string> MatchingTools);

    /// <summary>
    /// Sets the longest quoted user text in a turn anchor before it is cut and ends with "...".
    /// </summary>
    private const int UserHeaderMaxChars = 90;

    // Placeholder block written for a tool call until it is rendered in place.
    private const string PlaceholderResultBlock = "__TC_PLACEHOLDER__";

    /// <summary>
    /// Holds the mutable state of one tool call, from the planner step that issued it until a
    /// result, an error or a cull resolves it.
    /// </summary>
    private sealed class PendingToolCall
    {
        // Flags from the arg cleaner, shown as notes on the rendered card.
        public bool StrippedCodeContent { get; set; }
        public bool ShortenedCodeContent { get; set; }

        /// <summary>
        /// Set when a result step binds this call; ResultKind is the stripped step type and selects
        /// the renderer.
        /// </summary>
        public JsonNode? ResultBody { get; set; }
        public string? ResultKind { get; set; }
        public string? ErrorMsg { get; set; }
        /// <summary>
        /// Index into the block list of the reserved placeholder slot that this call's card
        /// overwrites.
        /// </summary>
        public int BlockIndex { get; set; }
        public string Name { get; set; } = string.Empty;
        public JsonObject Args { get; set; } = new();
        public string Rel { get; set; } = string.Empty;
        /// <summary>
        /// Stays "?" until resolved, then becomes ✅, ❌ or ⚠️; the value drives both the header and
        /// which trailer is rendered.
        /// </summary>
        public string Verdict { get; set; } = "?";
    }
}
