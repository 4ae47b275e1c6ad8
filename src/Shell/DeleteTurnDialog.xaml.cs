using System;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using TorteFen.Replay.Core;
using TorteFen.Replay.UI;

namespace TorteFen.Shell
{
    /// <summary>
    /// Confirmation dialog for single-turn deletion with rich
    /// context. User sees the IDE accent stripe, prompt preview,
    /// timestamp, and scope metrics before committing to a destructive operation.
    ///
    /// Returns DialogResult=true on Delete, false on Cancel.
    /// </summary>
    public partial class DeleteTurnDialog : Window
    {
        public DeleteTurnDialog(TurnRecord turn)
        {
            InitializeComponent();
            // This check runs after InitializeComponent, so the XAML is loaded even when a null
            // turn throws.
            if (turn is null) throw new ArgumentNullException(nameof(turn));
            Populate(turn);
        }

        private void Populate(TurnRecord r)
        {
            // The stripe colour and the header name both come from r.IdeName through the same
            // palette, so they always match.
            var accent = IdeAccentPalette.Resolve(r.IdeName);
            AccentStripe.Background = new SolidColorBrush(accent);
            HeaderIdeText.Text = " · " + IdeAccentPalette.DisplayName(r.IdeName);

            // A null or whitespace-only prompt falls into the empty branch and shows the italic
            // grey placeholder.
            var prompt = (r.UserPrompt ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(prompt))
            {
                PromptPreview.Text = "(no prompt captured)";
                PromptPreview.FontStyle = FontStyles.Italic;
                PromptPreview.Foreground = new SolidColorBrush(
                    Color.FromRgb(0x88, 0x88, 0x88));
            }
            else
            {
                // Cap visual preview so very long prompts don't blow the dialog
                const int CAP = 400;
                // Keeps the first 400 characters and appends an ellipsis, so a 1,000-character
                // prompt shows 401 characters.
                if (prompt.Length > CAP) prompt = prompt.Substring(0, CAP) + "…";
                PromptPreview.Text = prompt;
            }

            if (r.Timestamp.HasValue)
                TimestampText.Text = r.Timestamp.Value.ToLocalTime()
                    .ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            else
                TimestampText.Text = "—";

            // Null collections count as 0, so a turn with no recorded edits shows "0 file(s) · 0
            // edit op(s)".
            int filesCount = r.AllFilesAffected?.Count ?? 0;
            int opsCount   = r.EditOps?.Count ?? 0;
            MetricsText.Text = $"{filesCount} file(s) · {opsCount} edit op(s)";
        }

        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            // Closing through the window's own close box also yields a false result. Only the
            // Delete button returns true.
            DialogResult = false;
            Close();
        }

        private void DeleteBtn_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }
    }
}
