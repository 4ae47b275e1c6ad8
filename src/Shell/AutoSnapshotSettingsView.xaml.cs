/*
 * Edits the settings that drive the periodic automatic snapshot loop. The view reloads from the
 * shared AppConfig each time it loads or becomes visible again. A status block reports snapshot
 * counts and timing from the replay orchestrator. The host is expected to call Validate and, only
 * if it returns null, ApplyToConfig; nothing is written back until then. Turning on "keep all" may
 * pop a storage warning, depending on whether binary files are being captured.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TorteFen.Core;
using TorteFen.Replay.Services;

namespace TorteFen.Shell
{
    /// <summary>
    /// Auto Snapshot tab — lets the user tune the periodic snapshot loop.
    ///
    /// Settings (AppConfig):
    ///   AutoSnapshotEnabled
    ///   AutoSnapshotIntervalMinutes    (range 1-240)
    ///   AutoSnapshotRetentionDays      (range 1-365)
    ///   AutoSnapshotKeepAll
    /// </summary>
    public partial class AutoSnapshotSettingsView : UserControl
    {
        /// <summary>
        /// The same AppConfig instance the host later saves, so ApplyToConfig changes it in place.
        /// </summary>
        private readonly AppConfig _config;
        /// <summary>
        /// Not null-checked, unlike the config; UpdateStatus copes with it or its Snapshots being
        /// null.
        /// </summary>
        private readonly ReplayOrchestrator _orchestrator;
        /// <summary>
        /// While true, KeepAllCheck_Checked returns at once, so checkbox changes made by code don't
        /// open the warning dialog.
        /// </summary>
        private bool _suppressKeepAllPrompt;

        public AutoSnapshotSettingsView(AppConfig config,
            ReplayOrchestrator orchestrator)
        {
            InitializeComponent();
            _config  = config ?? throw new ArgumentNullException(nameof(config));
            _orchestrator = orchestrator;

            // Refresh the UI on load and whenever the view becomes visible again.
            Loaded += (_, _) => Populate();
            IsVisibleChanged += (_, _) =>
            {
                // IsVisibleChanged also fires before the first load; the IsLoaded check leaves
                // that case to the Loaded handler, so Populate isn't run twice.
                if (IsVisible && IsLoaded) Populate();
            };
        }

        private void Populate()
        {
            // Setting KeepAllCheck from config raises its Checked event, and this flag stops that
            // from looking like a user click that needs a warning.
            _suppressKeepAllPrompt = true;
            try
            {
                EnabledCheck.IsChecked  = _config.AutoSnapshotEnabled;
                IntervalTextBox.Text    = _config.AutoSnapshotIntervalMinutes
                    .ToString(System.Globalization.CultureInfo.InvariantCulture);
                RetentionTextBox.Text   = _config.AutoSnapshotRetentionDays
                    .ToString(System.Globalization.CultureInfo.InvariantCulture);
                KeepAllCheck.IsChecked  = _config.AutoSnapshotKeepAll;
            }
            finally { _suppressKeepAllPrompt = false; }
            // These run after the finally block, so the controls already show the loaded values
            // when enabled state and status are worked out.
            UpdateEnabledState();
            UpdateStatus();
        }

        private void UpdateEnabledState()
        {
            // Gray-out interval + retention boxes when the master toggle is off,
            // so it's clear the loop won't run.
            bool on = EnabledCheck.IsChecked ?? false;
            IntervalTextBox.IsEnabled  = on;
            RetentionTextBox.IsEnabled = on;
        }

        private void UpdateStatus()
        {
            // Without a snapshot service the status only shows a hint, and the counts and timing
            // below are skipped.
            if (_orchestrator?.Snapshots == null)
            {
                StatusText.Text = "Snapshot service not initialized — open a workspace first.";
                return;
            }

            var all = _orchestrator.Snapshots.ListSnapshots();
            // Only the exact reason "auto_periodic" counts as automatic; every other reason, null
            // included, is counted as manual, so the two counts always add up to the total.
            int autoCount = all.Count(s => s.Reason == "auto_periodic");
            int manualCount = all.Count(s => s.Reason != "auto_periodic");

            var sb = new StringBuilder();
            sb.AppendLine($"Total snapshots:  {all.Count} ({autoCount} auto · {manualCount} manual)");

            var lastAutoUtc = _orchestrator.LastAutoSnapTimeUtc;
            // DateTime.MinValue is the sentinel for "no automatic snapshot taken yet".
            if (lastAutoUtc == DateTime.MinValue)
            {
                sb.AppendLine("Last auto snap:   (not yet captured this session)");
            }
            else
            {
                var lastLocal = lastAutoUtc.ToLocalTime();
                var age = DateTime.Now - lastLocal;
                // The age picks the largest unit below its next threshold: 45 seconds shows "45s",
                // 90 seconds shows "1m" (truncated), 3.5 hours shows "3.5h", and 50 hours shows
                // "2.1d".
                string ageStr = age.TotalMinutes < 1 ? $"{(int)age.TotalSeconds}s"
                              : age.TotalHours < 1   ? $"{(int)age.TotalMinutes}m"
                              : age.TotalDays  < 1   ? $"{age.TotalHours:F1}h"
                              :                        $"{age.TotalDays:F1}d";
                sb.AppendLine($"Last auto snap:   {lastLocal:yyyy-MM-dd HH:mm:ss} ({ageStr} ago)");
                if (_config.AutoSnapshotEnabled && _config.AutoSnapshotIntervalMinutes > 0)
                {
                    // The projected tick is the last snapshot plus the interval, so a 10:00:00
                    // snapshot with a 15-minute interval shows 10:15:00.
                    var nextTick = lastLocal.AddMinutes(_config.AutoSnapshotIntervalMinutes);
                    sb.AppendLine($"Next tick after:  {nextTick:HH:mm:ss} (subject to AI Thinking + change check)");
                }
            }

            // This reads the saved config, not the checkbox, so unsaved edits are not shown here.
            if (!_config.AutoSnapshotEnabled)
                sb.AppendLine("Status:           DISABLED — auto loop running but work-phase short-circuits");
            else
                sb.AppendLine($"Status:           ACTIVE — interval {_config.AutoSnapshotIntervalMinutes} min");

            // TrimEnd drops the newline left by the last AppendLine.
            StatusText.Text = sb.ToString().TrimEnd();
        }

        // ---------------- Event handlers ----------------

        private void EnabledCheck_Toggled(object sender, RoutedEventArgs e) => UpdateEnabledState();

        /// <summary>
        /// This only filters typed text, so Validate still parses and range-checks the boxes before
        /// anything is saved.
        /// </summary>
        private void DigitOnly_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Block non-digit chars during typing — keeps validation cheap.
            e.Handled = !e.Text.All(char.IsDigit);
        }

        /// <summary>Validate input before Save.
        /// Returns null if OK, otherwise a human-readable error string.</summary>
        public string? Validate()
        {
            // Empty text fails TryParse and is rejected the same way as an out-of-range number;
            // the checks run in order, so only the first error is returned.
            if (!int.TryParse(IntervalTextBox.Text, out var interval)
                || interval < 1 || interval > 240)
                return "Auto Snapshot: Interval must be a number between 1 and 240 (minutes).";

            if (!int.TryParse(RetentionTextBox.Text, out var retention)
                || retention < 1 || retention > 365)
                return "Auto Snapshot: Retention must be a number between 1 and 365 (days).";

            return null;
        }

        /// <summary>Push UI values onto the AppConfig instance. Caller is
        /// responsible for running Validate() first.</summary>
        public void ApplyToConfig()
        {
            // ApplyToConfig writes the checkboxes as they stand; an unset checkbox is saved as
            // false.
            _config.AutoSnapshotEnabled = EnabledCheck.IsChecked ?? false;
            // If the text doesn't parse, the previous config value is kept rather than being
            // overwritten with zero.
            if (int.TryParse(IntervalTextBox.Text, out var interval))
                _config.AutoSnapshotIntervalMinutes = interval;
            if (int.TryParse(RetentionTextBox.Text, out var retention))
                _config.AutoSnapshotRetentionDays = retention;
            _config.AutoSnapshotKeepAll = KeepAllCheck.IsChecked ?? false;
            System.Diagnostics.Debug.WriteLine(
                $"[AutoSnapshotSettingsView] Applied: enabled={_config.AutoSnapshotEnabled}, " +
                $"interval={_config.AutoSnapshotIntervalMinutes}m, retention={_config.AutoSnapshotRetentionDays}d, " +
                $"keepAll={_config.AutoSnapshotKeepAll}");
        }

        // ---------------- Keep-all warning logic ----------------

        private void KeepAllCheck_Checked(object sender, RoutedEventArgs e)
        {
            // Set during Populate and during the programmatic uncheck below.
            if (_suppressKeepAllPrompt) return;
            // Only warn when binaries are being captured.
            // SnapshotIncludeBinaries == true means binaries are captured → pile-up risk.
            if (!_config.SnapshotIncludeBinaries) return;

            // Parenting the message box to the host window keeps it modal over that window and not
            // behind it.
            var owner = Window.GetWindow(this);
            // The default button is No, so pressing Enter declines and unchecks "keep all".
            var result = MessageBox.Show(owner,
                "⚠ Warning: 'Skip binary files' is OFF in the Snapshot tab.\n\n" +
                "Keeping every auto snapshot without skipping binaries can grow storage by " +
                "several GB/week (images, video, archives get captured repeatedly).\n\n" +
                "Recommended: switch to the Snapshot tab → check 'Skip binary files " +
                "(recommended)' → Save → come back to this tab → enable 'Keep all'.\n\n" +
                "Do you still want to enable 'Keep all snapshots' anyway?",
                "Storage warning — Keep all snapshots",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No);

            // On Yes the box simply stays checked; it reaches the config only when ApplyToConfig
            // runs.
            if (result == MessageBoxResult.Yes)
            {
                System.Diagnostics.Debug.WriteLine(
                    "[AutoSnapshotSettingsView] User accepted KeepAll despite binaries warning");
                return;
            }

            // User declined — uncheck silently.
            _suppressKeepAllPrompt = true;
            // The uncheck is wrapped in the suppress flag so that Populate and this path both
            // leave the flag false once they finish.
            try { KeepAllCheck.IsChecked = false; }
            finally { _suppressKeepAllPrompt = false; }
            System.Diagnostics.Debug.WriteLine(
                "[AutoSnapshotSettingsView] User declined KeepAll due to binaries warning");
        }

        private void KeepAllCheck_Unchecked(object sender, RoutedEventArgs e)
        {
        }
    }
}
