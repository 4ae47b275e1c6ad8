using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows;
using TorteFen.Core;
using TorteFen.Replay.Core;

namespace TorteFen.Shell
{
    /// <summary>
    /// Modal dialog that confirms manual snapshot parameters before the orchestrator kicks off
    /// a background capture. Pre-populates from the user's <see cref="AppConfig"/> so users who
    /// already pinned their preferences get the same defaults but can override per-snapshot
    /// (e.g. include binaries this once because they suspect a build artifact matters).
    /// </summary>
    public partial class ManualSnapshotDialog : Window
    {
        private readonly AppConfig _config;
        private readonly string _workspacePath;

        /// <summary>
        /// The ignore rules the user finalized with — set only when
        /// <c>DialogResult == true</c>. Reading the values from the UI controls happens inside
        /// the TakeSnapshot button handler so the caller can safely access this after
        /// <c>ShowDialog()</c> returns.
        /// </summary>
        public SnapshotIgnoreRules ChosenRules { get; private set; }

        public ManualSnapshotDialog(AppConfig config, string workspacePath)
        {
            InitializeComponent();
            _config = config ?? throw new ArgumentNullException(nameof(config));
            // A null workspace path becomes an empty string rather than an exception; the rules
            // factory receives it as is.
            _workspacePath = workspacePath ?? string.Empty;

            // Initial UI state mirrors the user's AppConfig pin so re-opening the dialog reflects
            // the most-recently-saved preference.
            SkipBinariesCheck.IsChecked     = !_config.SnapshotIncludeBinaries;
            RespectGitignoreCheck.IsChecked = _config.SnapshotRespectGitignore;
            // InvariantCulture matches the parse in TakeSnapshotBtn_Click, so the pre-filled
            // number reads back without a culture mismatch.
            MaxSizeBox.Text                 = _config.SnapshotMaxFileSizeMb.ToString(CultureInfo.InvariantCulture);
        }

        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void TakeSnapshotBtn_Click(object sender, RoutedEventArgs e)
        {
            // Validate the size field — empty, non-numeric or out-of-range input shows an inline
            // warning and keeps the dialog open.
            if (!int.TryParse(MaxSizeBox.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int maxMb)
                || maxMb < 1 || maxMb > 10240)
            {
                // Rejecting here without setting DialogResult keeps the dialog open, so
                // ChosenRules stays null and the caller sees no rules until valid input arrives.
                // With InvariantCulture and NumberStyles.Integer, "1,024" or "5.5" fail parsing
                // and land here.
                StatusText.Text       = "Max file size must be an integer between 1 and 10240 (MB).";
                StatusText.Visibility = Visibility.Visible;
                return;
            }

            bool skipBinaries    = SkipBinariesCheck.IsChecked == true;
            bool respectGitignore = RespectGitignoreCheck.IsChecked == true;

            // ChosenRules is assigned only after validation passes, so a non-null value always
            // carries a max size between 1 and 10240 MB.
            ChosenRules = SnapshotIgnoreRules.Create(
                workspacePath:        _workspacePath,
                includeBinaries:      !skipBinaries,
                maxFileSizeMb:        maxMb,
                respectGitignore:     respectGitignore);

            // Persist any changes back into AppConfig so the next dialog uses the
            // same preferences. User's checkbox state is the source of truth here (if they've
            // un-checked "Skip binaries", we should remember that — not silently flip back).
            _config.SnapshotIncludeBinaries      = !skipBinaries;
            // The config is written only on confirm; Cancel leaves the saved preferences untouched
            // even if the user edited the controls.
            _config.SnapshotMaxFileSizeMb        = maxMb;
            _config.SnapshotRespectGitignore     = respectGitignore;
            // A failed save is only logged: the snapshot still proceeds with the chosen rules, and
            // the next dialog falls back to whatever was last saved successfully.
            try { _config.Save(); }
            catch (Exception ex) { Debug.WriteLine("[ManualSnapshotDialog] AppConfig.Save failed: " + ex.Message); }

            // Setting DialogResult on a modal window already closes it; Close() is harmless
            // afterwards.
            DialogResult = true;
            Close();
        }
    }
}
