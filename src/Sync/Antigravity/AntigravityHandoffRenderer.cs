using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace TorteFen.Sync.Antigravity
{
    /// <summary>
    /// Renders an Antigravity trajectory to markdown for cross-agent handoff.
    /// Builds a TL;DR digest from <see cref="AntigravityTldrSummary"/> first,
    /// then concatenates the per-step blocks produced by
    /// <see cref="AntigravityStepProcessor.Process"/>.
    ///
    /// This is a pure function with no LanguageServerClient dependency —
    /// the caller fetches the trajectory and info up front and passes them in.
    /// </summary>
    internal static class AntigravityHandoffRenderer
    {
        /// <summary>
        /// Every user-turn test in this class is an ordinal StartsWith on this prefix, so slicing,
        /// skipping and the header turn count all change together if it changes.
        /// </summary>
        private const string UserBlockPrefix = "[Antigravity - user]";

        /// <summary>
        /// Render a trajectory slice to a markdown handoff document. The header
        /// reads like Claude's: <c>[CONTINUITY CONTEXT from Antigravity — 2h 14m, 4 turns]</c>,
        /// with the duration taken from <see cref="RenderOptions.Duration"/>.
        /// </summary>
        public static string Render(
            Trajectory traj,
            ConversationInfo info,
            string? workspacePath,
            RenderOptions options)
        {
            ArgumentNullException.ThrowIfNull(traj);
            ArgumentNullException.ThrowIfNull(info);
            // A null options falls back to continuity defaults instead of throwing, unlike traj
            // and info.
            if (options is null) options = RenderOptions.Continuity();

            var stepsToRender = traj.Steps;
            if (options.SinceUtc.HasValue)
                stepsToRender = SliceStepsSinceUtc(traj.Steps, options.SinceUtc.Value);

            // The summary comes from the steps before turn slicing, so the TL;DR and "Ended on"
            // cover every processed step even when the blocks below are windowed.
            var (blocks, summary) = AntigravityStepProcessor.Process(stepsToRender, options);

            // Skipping turns only applies on the baseline (SinceUtc == null) export path; the
            // incremental path is already filtered through SliceStepsSinceUtc above. The
            // SliceLastNTurns cap then applies to every export.
            if (!options.SinceUtc.HasValue && options.SkipFirstNUserTurns > 0)
                blocks = SkipFirstNUserTurns(blocks, options.SkipFirstNUserTurns);
            if (options.SliceLastNTurns is > 0)
                blocks = SliceLastNUserTurns(blocks, options.SliceLastNTurns.Value);
            // Counted after slicing so the header's turn count matches the blocks actually
            // rendered.
            var turnCount = CountUserTurns(blocks);

            // No blocks yields an empty string with no header, as when an incremental cutoff finds
            // no new user input.
            if (blocks.Count == 0)
                return string.Empty;

            var sb = new StringBuilder();
            sb.Append(RenderHeader(info, workspacePath, turnCount, summary, options.Duration));
            sb.AppendLine();

            if (options.IncludeTldr)
            {
                sb.Append(RenderTldr(summary));
                sb.AppendLine();
            }

            sb.AppendLine("---");
            sb.AppendLine();

            foreach (var block in blocks)
            {
                sb.AppendLine(block);
            }

            // TrimEnd drops the blank lines left by the last block and AppendLine, so the document
            // always ends in exactly one newline.
            return sb.ToString().TrimEnd() + Environment.NewLine;
        }

        private static string RenderHeader(
            ConversationInfo info,
            string? workspacePath,
            int turnCount,
            AntigravityTldrSummary summary,
            TimeSpan duration)
        {
            // Prefer the folder name of the workspace path. Fall back to the
            // unescaped workspace label ("file:///c%3A/Code/TorteFen"), or the
            // raw label if it can't be unescaped.
            string? projectName = Path.GetFileName(workspacePath?.TrimEnd('\\', '/'));
            // A null workspace path, or one that is only a root such as "C:\", leaves no folder
            // name, so the label from the search result is used.
            if (string.IsNullOrEmpty(projectName))
            {
                try
                {
                    projectName = Uri.UnescapeDataString(info.WorkspaceName);
                }
                catch (UriFormatException)
                {
                    projectName = info.WorkspaceName;
                }
            }

            // IDs shorter than 8 characters are kept whole, so the range never throws.
            var shortId = info.CascadeId.Length >= 8 ? info.CascadeId[..8] : info.CascadeId;
            var turnNoun = turnCount == 1 ? "turn" : "turns";
            var durationText = FormatDuration(duration);

            var hb = new StringBuilder();
            // Lead with the per-session duration + turn count, matching Claude's
            // existing format. Lets the receiving agent budget how much raw
            // context will follow this summary.
            hb.Append("[CONTINUITY CONTEXT from Antigravity — ");
            // A zero or negative duration formats as empty, giving a header like "[CONTINUITY
            // CONTEXT from Antigravity — 4 turns]".
            if (!string.IsNullOrEmpty(durationText)) hb.Append(durationText).Append(", ");
            hb.Append(turnCount).Append(' ').Append(turnNoun).AppendLine("]");
            hb.Append("Cascade: `").Append(shortId).Append("` \"").Append(info.Title).AppendLine("\"");
            hb.Append("Workspace: ").AppendLine(projectName);
            if (!string.IsNullOrEmpty(info.LastModifiedTime))
                hb.Append("Last activity: ").AppendLine(info.LastModifiedTime);
            // Any other Final value, including null, prints "unknown".
            hb.Append("Ended on: ").AppendLine(summary.Final switch
            {
                "assistant" => "assistant turn",
                "user" => "user turn",
                _ => "unknown",
            });
            return hb.ToString();
        }

        private static string RenderTldr(AntigravityTldrSummary s)
        {
            var sb = new StringBuilder();
            sb.AppendLine("## TL;DR");
            sb.AppendLine();
            // User's original request.
            sb.Append("- **Request**: ").AppendLine(string.IsNullOrEmpty(s.UserRequest) ? "—" : s.UserRequest);
            sb.Append("- **Files written**: ").AppendLine(FormatList(s.FilesWritten));
            sb.Append("- **Files edited**: ").AppendLine(FormatList(s.FilesEdited));
            sb.Append("- **Artifacts**: ").AppendLine(FormatList(s.Artifacts));
            sb.Append("- **Commands**: ").AppendLine(FormatList(s.Commands));
            // Invariant culture keeps the count independent of the machine's locale settings.
            sb.Append("- **Errors**: ").AppendLine(s.Errors.ToString(CultureInfo.InvariantCulture));
            return sb.ToString();
        }

        /// <summary>
        /// Format a list of paths/commands for the TL;DR bullet points.
        /// Empty list returns the em-dash placeholder so the model
        /// + the user know the session genuinely didn't write/edit
        /// anything there (vs. silent omission, which would read as
        /// "I forgot to write this"). Dedupes preserving first-occurrence
        /// order. Each path is wrapped in backticks so the receiving
        /// agent treats it as code rather than prose.
        /// </summary>
        private static string FormatList(IReadOnlyList<string> items)
        {
            // Only a list that is empty on arrival returns here; a list of empty strings or
            // duplicates is handled below, e.g. ["a", "a", ""] gives "`a`".
            if (items.Count == 0) return "—";
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var deduped = new List<string>();
            foreach (var it in items)
            {
                if (string.IsNullOrEmpty(it)) continue;
                // Ordinal comparison, so paths that differ only in letter case are both kept.
                if (!seen.Add(it)) continue;
                deduped.Add($"`{it}`");
            }
            // A list made only of empty entries still yields the dash.
            return deduped.Count == 0 ? "—" : string.Join(", ", deduped);
        }

        /// <summary>
        /// Slices contiguous user/agent blocks from the END of the conversation.
        /// Counts only user blocks (each "user turn" = one user input + its
        /// verbal summary + following tool calls, which arrive merged into
        /// the user block by <see cref="AntigravityStepProcessor"/>).
        ///
        /// Returns the original list unchanged if N ≤ 0 or the conversation
        /// has no more user turns than requested.
        /// </summary>
        private static List<string> SliceLastNUserTurns(List<string> blocks, int n)
        {
            // Find every starting index of a user block, in order.
            var userStarts = new List<int>();
            for (int i = 0; i < blocks.Count; i++)
            {
                if (blocks[i].StartsWith(UserBlockPrefix, StringComparison.Ordinal))
                    userStarts.Add(i);
            }
            // With no user blocks the list comes back unchanged, including any non-user blocks.
            if (userStarts.Count == 0 || n <= 0) return blocks;
            if (userStarts.Count <= n) return blocks; // fewer turns than requested → keep all
            // The nth user start from the end: with user blocks at 0, 3 and 7 and n = 2, the slice
            // begins at 3, dropping blocks 0 to 2.
            int sliceFrom = userStarts[^n];
            return blocks.GetRange(sliceFrom, blocks.Count - sliceFrom);
        }

        /// <summary>
        /// Drops the first <paramref name="skipN"/> user blocks and everything
        /// before them.
        /// </summary>
        private static List<string> SkipFirstNUserTurns(List<string> blocks, int skipN)
        {
            if (skipN <= 0) return blocks;
            var userStarts = new List<int>();
            for (int i = 0; i < blocks.Count; i++)
            {
                if (blocks[i].StartsWith(UserBlockPrefix, StringComparison.Ordinal))
                    userStarts.Add(i);
            }
            // No user blocks means nothing to skip, so every block is kept.
            if (userStarts.Count == 0) return blocks;
            // Skipping all turns yields an empty list, which makes Render return an empty string.
            if (skipN >= userStarts.Count) return new List<string>(); // dropped everything
            // With user blocks at 0, 3 and 7 and skipN = 1, rendering starts at block 3.
            int startFrom = userStarts[skipN];
            return blocks.GetRange(startFrom, blocks.Count - startFrom);
        }

        /// <summary>
        /// Returns the steps starting at the first USER_INPUT step whose
        /// timestamp is at or after <paramref name="cutoff"/>. If no such
        /// step exists, returns an empty list. Used to feed only new
        /// content to the model on incremental exports.
        /// </summary>
        private static List<TrajectoryStep> SliceStepsSinceUtc(List<TrajectoryStep> all, DateTime cutoff)
        {
            int start = -1;
            for (int i = 0; i < all.Count; i++)
            {
                var step = all[i];
                if (!string.Equals(step.Type, "CORTEX_STEP_TYPE_USER_INPUT", StringComparison.Ordinal))
                    continue;
                var ts = AntigravityTimestamp.Parse(step.Metadata?.CreatedAt);
                // Steps whose timestamp can't be parsed come back as MinValue and are never chosen
                // as the start.
                if (ts == DateTimeOffset.MinValue) continue;
                // The step time is compared in UTC, so the cutoff passed in must also be UTC.
                if (ts.UtcDateTime >= cutoff)
                {
                    start = i;
                    break;
                }
            }
            // The slice always begins at a user input; non-user steps after the cutoff but before
            // that input are left out.
            if (start < 0) return new List<TrajectoryStep>();
            return all.GetRange(start, all.Count - start);
        }

        /// <summary>
        /// Short, agent-friendly duration label like "2h 14m" / "38m" / "12s".
        /// Mirrors the format Claude's handoff header already uses, so the
        /// receiving agent reads both header shapes the same way.
        /// </summary>
        internal static string FormatDuration(TimeSpan d)
        {
            if (d <= TimeSpan.Zero) return string.Empty;
            // Parts are truncated, not rounded: 59.9 s gives "59s" and 90 minutes gives "1h 30m".
            if (d.TotalMinutes < 1) return $"{(int)d.TotalSeconds}s";
            if (d.TotalHours < 1) return $"{(int)d.TotalMinutes}m";
            // Days fold into the hour count, so 26 h 5 m gives "26h 5m"; an exact 2 h gives "2h".
            var hpart = (int)d.TotalHours;
            var mpart = d.Minutes;
            return mpart == 0 ? $"{hpart}h" : $"{hpart}h {mpart}m";
        }

        private static int CountUserTurns(IReadOnlyList<string> blocks)
        {
            int n = 0;
            foreach (var b in blocks)
                if (b.StartsWith(UserBlockPrefix, StringComparison.Ordinal))
                    n++;
            return n;
        }
    }
}
