using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using TorteFen.Replay.Core;
using TorteFen.Replay.UI;

namespace TorteFen.Shell
{
    /// <summary>
    /// Focused single-turn read-only view. Shows user prompt, assistant text,
    /// files touched, and the edit operations (with old/new string previews).
    /// Nothing here writes back to the turn record.
    /// </summary>
    public partial class TurnDetailWindow : Window
    {
        /// <summary>
        /// Cap per pane for old and new text; longer strings are cut by Truncate and marked.
        /// </summary>
        private const int PreviewMaxChars = 5000;

        private sealed record EditOpRow(
            string OpTypeLabel,
            string FilePath,
            string SizeSummary,
            bool HasContentPreview,
            string OldPreview,
            string NewPreview)
        {
            public static EditOpRow From(EditOp op)
            {
                var path = op.FilePath ?? "(unknown)";
                var label = op.OpType switch
                {
                    EditOpType.StrReplace => "REPLACE",
                    EditOpType.Patch => "PATCH",
                    EditOpType.Write => "WRITE",
                    EditOpType.Create => "CREATE",
                    EditOpType.Delete => "DELETE",
                    _ => op.OpType.ToString().ToUpperInvariant()
                };
                // Write reports only the new length and Delete only the old; every other type,
                // including unknown ones, shows old→new, for example "120→95 chars".
                var size = op.OpType switch
                {
                    EditOpType.Write => $"+{op.NewString?.Length ?? 0} chars",
                    EditOpType.Create => $"new file · {op.NewString?.Length ?? 0} chars",
                    EditOpType.Delete => $"deleted · {op.OldString?.Length ?? 0} chars",
                    _ => $"{op.OldString?.Length ?? 0}→{op.NewString?.Length ?? 0} chars"
                };
                // Rows with neither string are shown without the preview grid, so a bare path-only
                // op takes up a single line.
                var hasContent = !string.IsNullOrEmpty(op.OldString) || !string.IsNullOrEmpty(op.NewString);
                var oldPreview = Truncate(op.OldString ?? string.Empty, PreviewMaxChars);
                var newPreview = Truncate(op.NewString ?? string.Empty, PreviewMaxChars);

                // A write without an old string: surface a clear note instead
                // of an empty pane.
                if (op.OpType == EditOpType.Write && string.IsNullOrEmpty(op.OldString))
                {
                    // Set after truncation, so the note replaces the empty pane but never counts
                    // toward hasContent; a write with only a new string still shows the grid.
                    oldPreview = "(not captured — write_to_file is full-overwrite)";
                }

                return new EditOpRow(label, path, size, hasContent, oldPreview, newPreview);
            }

            private static string Truncate(string s, int max)
            {
                if (string.IsNullOrEmpty(s)) return string.Empty;
                if (s.Length <= max) return s;
                // The cut keeps exactly max characters and then appends the marker, so a 7000-char
                // string becomes 5000 chars plus the suffix.
                return s.Substring(0, max) + "…\n[truncated for preview — full content in checkpoint zip]";
            }
        }

        public TurnDetailWindow(TurnRecord record)
        {
            InitializeComponent();
            // Checked after InitializeComponent, so a null record still builds the XAML tree
            // before throwing.
            if (record == null) throw new ArgumentNullException(nameof(record));
            Populate(record);
        }

        private void Populate(TurnRecord r)
        {
            // Header strip — IDE accent on dot + stripe, parser-uncertainty signals.
            var brush = new SolidColorBrush(IdeAccentPalette.Resolve(r.IdeName));
            AccentStripe.Background = brush;
            HeaderDot.Fill = brush;

            var ideDisplay = IdeAccentPalette.DisplayName(r.IdeName);
            HeaderTitle.Text = r.IsSubagent ? $"{ideDisplay} (sub-agent)" : ideDisplay;

            if (r.Timestamp.HasValue)
            {
                // Rendered as local wall-clock time.
                var localTime = r.Timestamp.Value.ToLocalTime();
                HeaderTimestamp.Text = " · " + localTime.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
            }
            else HeaderTimestamp.Text = " · (no timestamp)";

            HeaderPendingBadge.Visibility = r.IsPending ? Visibility.Visible : Visibility.Collapsed;
            // Uncertain is hidden while pending, so a turn never shows both badges at once.
            HeaderUncertainBadge.Visibility =
                (!r.IsReconstructable && !r.IsPending) ? Visibility.Visible : Visibility.Collapsed;

            // Body content.
            UserPromptText.Text = string.IsNullOrEmpty(r.UserPrompt) ? "(no prompt captured)" : r.UserPrompt;

            // Pending-turn affordance for the assistant text. The detail
            // window is a one-shot snapshot at open time, so a placeholder
            // explains why the body is empty and how to refresh it.
            if (r.IsPending && string.IsNullOrEmpty(r.AssistantSummary))
            {
                AssistantText.Text =
                    "(IDE is still working — assistant response will populate " +
                    "when the turn completes; close and reopen this window to refresh)";
            }
            else
            {
                AssistantText.Text = string.IsNullOrEmpty(r.AssistantSummary)
                    ? "(no assistant text captured)"
                    : r.AssistantSummary;
            }

            // Files — Edited vs Read are distinct categories. Edited = paths
            // with at least one EditOp. Read = AllFilesAffected minus the
            // edited set. Files in both only show under Edited.
            var editedSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var edited = new List<string>();
            foreach (var op in r.EditOps)
            {
                // Ops without a path still get a row below, but add nothing to the file lists.
                if (string.IsNullOrEmpty(op.FilePath)) continue;
                // Add returns false for repeats, so the list keeps first-seen order without
                // duplicates.
                if (editedSet.Add(op.FilePath)) edited.Add(op.FilePath);
            }

            var read = new List<string>();
            foreach (var p in r.AllFilesAffected)
            {
                // Read paths are not deduplicated among themselves; repeats in AllFilesAffected
                // are shown repeatedly.
                if (!editedSet.Contains(p)) read.Add(p);
            }

            if (edited.Count > 0)
            {
                FilesEditedList.ItemsSource = edited;
                FilesEditedHeader.Text = $"Files edited ({edited.Count})";
            }
            else
            {
                // Header and box are collapsed together so an empty section leaves no stray title
                // or border.
                FilesEditedHeader.Visibility = Visibility.Collapsed;
                FilesEditedBox.Visibility = Visibility.Collapsed;
            }

            if (read.Count > 0)
            {
                FilesReadList.ItemsSource = read;
                FilesReadHeader.Text = $"Files read ({read.Count})";
            }
            else
            {
                FilesReadHeader.Visibility = Visibility.Collapsed;
                FilesReadBox.Visibility = Visibility.Collapsed;
            }

            // Edit ops with old/new previews.
            if (r.EditOps.Count > 0)
            {
                var rows = new List<EditOpRow>(r.EditOps.Count);
                foreach (var op in r.EditOps) rows.Add(EditOpRow.From(op));
                EditOpsList.ItemsSource = rows;
                // The count is all ops, including those without a path, so it can exceed the
                // edited file count.
                EditOpsHeader.Text = $"Edit operations ({r.EditOps.Count})";
            }
            else
            {
                EditOpsHeader.Visibility = Visibility.Collapsed;
                EditOpsList.Visibility = Visibility.Collapsed;
            }

            // Footer — workspace + session + turn id.
            FooterWorkspace.Text = string.IsNullOrEmpty(r.WorkspacePath)
                ? "Workspace: (legacy / unscoped)"
                : $"Workspace: {r.WorkspacePath}";
            FooterSession.Text = string.IsNullOrEmpty(r.SessionPath)
                ? "Session: (n/a)"
                : $"Session: {r.SessionPath}";
            // Id is always shown, even when workspace and session are missing, so the turn can
            // still be identified.
            FooterTurnId.Text = $"Turn id: {r.Id}";

            // Window title — IDE plus local time only; workspace and session
            // belong in the footer.
            var titleTime = r.Timestamp.HasValue
                ? " · " + r.Timestamp.Value.ToLocalTime().ToString("HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture)
                : string.Empty;
            // Only the time of day is used here; the full date is in the header timestamp.
            Title = $"Replay — {ideDisplay}{titleTime}";
        }
    }
}
