/*
 * Drives a modal restore window for one turn. The constructor fills the header text from the turn
 * right away. The Loaded event then fetches the turn's checkpoint from the orchestrator's store
 * into _checkpoint. RebuildFilesList turns that checkpoint into display rows for the chosen
 * direction and enables the Restore button to match: when the orchestrator reports a per-turn
 * snapshot every row is marked restorable, otherwise each row is graded by its reconstruction or
 * capture status. The Restore click calls RestoreTurnAsync, keeps the result in _lastResult and
 * hands it to ApplyResult; Undo and Open Backup later read the backup path from that same field.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TorteFen.Replay.Core;
using TorteFen.Replay.Services;
using TorteFen.Replay.UI;

namespace TorteFen.Shell
{
    /// <summary>
    /// Modal dialog for restoring a workspace directory to its PRE- or
    /// POST-state from a specific <see cref="TurnRecord"/>.
    ///
    /// Loads the turn's checkpoint zip on open, lists the affected files
    /// with reconstruction status, lets the user pick a restore mode
    /// (ViewOnly/NewFolder/HardReplace), runs the operation in the
    /// background, and shows progress + result. For HardReplace, surfaces
    /// an Undo button that calls <see cref="IRestoreService.RollbackAsync"/>
    /// against the auto-pre-backup so the user has a one-click sanity
    /// check after a hard replace.
    /// </summary>
    public partial class RestoreDialog : Window
    {
        /// <summary>
        /// Turn whose Id keys every checkpoint load, snapshot probe and restore call made by this
        /// dialog.
        /// </summary>
        private readonly TurnRecord          _turn;
        private readonly ReplayOrchestrator  _orchestrator;
        /// <summary>
        /// Null until LoadCheckpointAsync succeeds; RebuildFilesList and Direction_Changed do
        /// nothing while it is null, so toggling direction before the load finishes has no effect
        /// until the load calls RebuildFilesList itself.
        /// </summary>
        private LoadedCheckpoint?            _checkpoint;
        /// <summary>
        /// Result of the most recent restore attempt, success or failure; Undo and Open Backup take
        /// their backup path from here, and each new attempt overwrites it.
        /// </summary>
        private RestoreOperationResult?      _lastResult;

        public RestoreDialog(TurnRecord turn, ReplayOrchestrator orchestrator)
        {
            InitializeComponent();
            _turn         = turn   ?? throw new ArgumentNullException(nameof(turn));
            _orchestrator = orchestrator ?? throw new ArgumentNullException(nameof(orchestrator));

            // Populate static chrome BEFORE the load completes so the user
            // sees something useful immediately.
            Loaded += async (_, _) => await LoadCheckpointAsync();
            Populate();
        }

        // -----------------------------------------------------------------
        //  Static chrome
        // -----------------------------------------------------------------
        private void Populate()
        {
            // Header dot + title.
            var ideColor = IdeAccentPalette.Resolve(_turn.IdeName);
            HeaderDot.Fill   = new SolidColorBrush(ideColor);
            var ideDisplay   = IdeAccentPalette.DisplayName(_turn.IdeName);
            HeaderTitle.Text = "Restore — " + ideDisplay;
            // Timestamp is optional; without it the timestamp text keeps whatever the XAML sets.
            // When present it is shown in local time with the invariant culture, so the separators
            // do not vary with the system locale.
            if (_turn.Timestamp.HasValue)
                HeaderTimestamp.Text = " · " + _turn.Timestamp.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);

            // Prompt preview — single-line truncated.
            var prompt = (_turn.UserPrompt ?? "(no prompt)").Replace("\r", " ").Replace("\n", " ").Trim();
            // Trim and newline replacement run first, so line breaks count as spaces toward the
            // limit; a 250-character prompt keeps its first 200 characters plus an ellipsis, 201
            // in all.
            if (prompt.Length > 200) prompt = prompt.Substring(0, 200) + "…";
            PromptPreview.Text = "“" + prompt + "”";

            // Backup info — the orchestrator's BackupsDir is workspace-aware.
            var backupsDir = _orchestrator.Backups?.BackupsDir ?? "~/.tortefen/replay (per-workspace)";
            // When the orchestrator has no backup service, the fallback text is shown instead of a
            // real directory.
            BackupInfoText.Text = "Backup will be saved automatically at: " + backupsDir;
        }

        // -----------------------------------------------------------------
        //  Load checkpoint
        // -----------------------------------------------------------------
        private async Task LoadCheckpointAsync()
        {
            // The store can still be null if the orchestrator has not finished starting; the
            // dialog then shows a fatal error rather than waiting or retrying.
            var store = _orchestrator.Checkpoints;
            if (store == null)
            {
                ShowFatalError("Checkpoint store is not yet initialized. Please wait for the orchestrator to finish and try again.");
                return;
            }

            try
            {
                // No cancellation token is passed, so closing the dialog does not stop the load.
                _checkpoint = await store.LoadAsync(_turn.Id, CancellationToken.None);
            }
            catch (Exception ex)
            {
                // Any exception from the store becomes a fatal message built only from its Message
                // text.
                ShowFatalError("Failed to load checkpoint: " + ex.Message);
                return;
            }

            // A null result, unlike an exception, means the store holds no checkpoint for this
            // turn.
            if (_checkpoint == null)
            {
                ShowFatalError("This turn has no checkpoint zip — cannot restore. " +
                               "(Pending turns have no checkpoint, or the zip was evicted by the storage cap.)");
                return;
            }

            // Only reached with a non-null checkpoint, which RebuildFilesList requires before it
            // builds anything.
            RebuildFilesList();
        }

        /// <summary>
        /// Shared error state: it empties the file list, hides its header, shows the message in the
        /// status row and disables Restore. Because it also clears the rows, a later call, such as
        /// the missing-restorer check at click time, can leave the dialog with no file list even
        /// after a successful load.
        /// </summary>
        private void ShowFatalError(string message)
        {
            FilesList.ItemsSource    = null;
            FilesHeader.Visibility   = Visibility.Collapsed;
            StatusRow.Visibility     = Visibility.Visible;
            StatusText.Text          = "❌ " + message;
            StatusText.Foreground    = new SolidColorBrush(Color.FromRgb(0xF4, 0xA0, 0xA0));
            RestoreBtn.IsEnabled     = false;
        }

        // -----------------------------------------------------------------
        //  Direction toggle handler
        // -----------------------------------------------------------------
        private void Direction_Changed(object sender, RoutedEventArgs e)
        {
            // Raised by the direction radios. The loaded checkpoint already carries both pre and
            // post data, so switching direction only rebuilds the rows and reloads nothing.
            if (_checkpoint != null) RebuildFilesList();
        }

        private void RebuildFilesList()
        {
            if (_checkpoint == null) return;
            // IsChecked is a nullable bool, so an unset or indeterminate Pre radio counts as Post.
            var isPre = DirPreRadio.IsChecked == true;
            var direction = isPre ? RestoreDirection.Pre : RestoreDirection.Post;

            // Probe — does a per-turn snapshot exist for this direction? If
            // so, restore-from-snapshot becomes the primary path and we
            // overlay an "✓ Available" banner + show every file as
            // restorable (byte-accurate, no reconstruction needed).
            var hasSnapshot = false;
            try
            {
                // A thrown probe is logged and treated as no snapshot, so the list falls back to
                // per-file status instead of failing the dialog.
                hasSnapshot = _orchestrator.HasTurnSnapshot(_turn.Id, direction);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine(
                    "[RestoreDialog] HasTurnSnapshot probe threw: " + ex.Message);
            }

            var rows = new List<FileRow>(_checkpoint.Files.Count);
            // restorableCount drives the header and whether Restore is enabled. The two pre-status
            // counts feed the warning and are tallied only for Pre without a snapshot, since
            // snapshot rows replace per-file status.
            int uncertainCount = 0;
            int unreconstructableCount = 0;
            int restorableCount = 0;
            foreach (var f in _checkpoint.Files)
            {
                // Example: a checkpoint with three files and a snapshot gives three "From
                // snapshot" rows, all restorable, whatever each file's recorded status.
                var row = hasSnapshot
                    ? FileRow.SnapshotOverride(f.RelativePath)
                    : FileRow.From(f, isPre);
                rows.Add(row);
                if (row.IsRestorable) restorableCount++;
                if (!hasSnapshot && isPre && f.PreStatus == ReconstructionStatus.Uncertain) uncertainCount++;
                if (!hasSnapshot && isPre && f.PreStatus == ReconstructionStatus.Unreconstructable) unreconstructableCount++;
            }
            // A new list is assigned on every rebuild, so the list control rebinds to a fresh
            // collection rather than tracking changes to the old one.
            FilesList.ItemsSource = rows;

            if (hasSnapshot)
            {
                SnapshotBanner.Visibility  = Visibility.Visible;
                SnapshotBannerText.Text    = isPre
                    ? "✓ Per-turn snapshot available. Restore will revert the workspace to the " +
                      "byte-accurate pre-turn state captured before this turn ran — bypasses " +
                      "reconstruction entirely. Backup of the current workspace is created " +
                      "automatically before write."
                    : "✓ Per-turn snapshot available. Restore will re-apply the byte-accurate " +
                      "post-turn state captured after this turn completed — bypasses " +
                      "reconstruction entirely. Backup of the current workspace is created " +
                      "automatically before write.";
                UncertainWarning.Visibility = Visibility.Collapsed;
                FilesHeader.Text            = $"Files affected ({rows.Count} total — restored from per-turn snapshot)";
                // With a snapshot, Restore is enabled even if the checkpoint lists no files.
                RestoreBtn.IsEnabled        = true;
            }
            else
            {
                SnapshotBanner.Visibility = Visibility.Collapsed;
                FilesHeader.Text          = $"Files affected ({restorableCount} restorable / {rows.Count} total)";
                // The warning only ever appears for Pre; Post rows can be Missing but never raise
                // it.
                if (isPre && (uncertainCount > 0 || unreconstructableCount > 0))
                {
                    UncertainWarning.Visibility = Visibility.Visible;
                    // Picks one of three messages: when both counts are nonzero, for example 2
                    // Uncertain and 1 Unreconstructable, the combined sentence is used; otherwise
                    // whichever count is nonzero selects its own sentence.
                    UncertainWarningText.Text   =
                        uncertainCount > 0 && unreconstructableCount > 0
                            ? $"⚠ {uncertainCount} file(s) have Uncertain pre-state (manual edit between turns?), " +
                              $"{unreconstructableCount} Unreconstructable file(s) will be skipped."
                        : uncertainCount > 0
                            ? $"⚠ {uncertainCount} file(s) have Uncertain pre-state — the restored result may not match 100% with the actual pre-turn state."
                        : $"⚠ {unreconstructableCount} file(s) cannot reverse-derive pre-state and will be skipped during PRE restore.";
                }
                else
                {
                    UncertainWarning.Visibility = Visibility.Collapsed;
                }
                // Example: 5 rows, of which 3 are Verified with content and 2 Unreconstructable,
                // give "3 restorable / 5 total" and an enabled button; if all 5 were
                // Unreconstructable the button would be disabled.
                RestoreBtn.IsEnabled = restorableCount > 0;
            }
        }

        // -----------------------------------------------------------------
        //  Restore button — runs the operation
        // -----------------------------------------------------------------
        private async void RestoreBtn_Click(object sender, RoutedEventArgs e)
        {
            // Checked at click time because the restorer, like the checkpoint store, may not exist
            // yet; this path goes through ShowFatalError, which also clears the file list.
            if (_orchestrator.Restorer == null)
            {
                ShowFatalError("Restore service is not available yet.");
                return;
            }

            // Direction and mode are read from the radios at click time, so they match the current
            // selection; ViewOnly is used when neither of the other mode radios is checked.
            var direction = DirPreRadio.IsChecked == true ? RestoreDirection.Pre : RestoreDirection.Post;
            var mode = ModeHardReplaceRadio.IsChecked == true ? RestoreMode.HardReplace
                     : ModeNewFolderRadio.IsChecked  == true  ? RestoreMode.NewFolder
                     : RestoreMode.ViewOnly;

            // Disables every input, Cancel included, before the await, so neither the settings nor
            // the Cancel button can be used mid-run.
            SetRunningState(true);
            StatusRow.Visibility = Visibility.Visible;
            StatusText.Text      = "Starting restore…";
            StatusText.Foreground = new SolidColorBrush(Color.FromRgb(0xCC, 0xCC, 0xCC));
            StatusDetail.Visibility = Visibility.Collapsed;

            // Progress captures the UI synchronization context when it is created here, so status
            // strings reported from background work are posted back to the UI thread before they
            // set StatusText.
            var progress = new Progress<string>(s =>
            {
                StatusText.Text = s;
            });

            Debug.WriteLine($"[RestoreDialog] Starting restore turn={_turn.Id} dir={direction} mode={mode}");
            RestoreOperationResult result;
            try
            {
                // No cancellation token is passed, so a restore, once started, runs to completion.
                result = await _orchestrator.RestoreTurnAsync(
                    _turn.Id, direction, mode, progress, CancellationToken.None);
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[RestoreDialog] RestoreTurnAsync threw: {ex}");
                // Exceptions are folded into a failed result with no backup path, so ApplyResult
                // handles both kinds of failure the same way and Undo is not offered.
                result = new RestoreOperationResult(
                    Success:       false,
                    Mode:          mode,
                    Direction:     direction,
                    BackupPath:    null,
                    FilesRestored: 0,
                    FilesSkipped:  Array.Empty<string>(),
                    Error:         "Unexpected error: " + ex.Message,
                    CompletedAtUtc: DateTime.UtcNow);
            }

            // Stored before display so Undo and Open Backup see this attempt's backup path.
            _lastResult = result;
            ApplyResult(result);
        }

        private void ApplyResult(RestoreOperationResult result)
        {
            // Re-enables all inputs first; the success branch then hides Restore, so only a
            // failure leaves it usable for a retry.
            SetRunningState(false);

            if (result.Success)
            {
                StatusText.Foreground = new SolidColorBrush(Color.FromRgb(0x7D, 0xD4, 0x9C));
                var modeName = result.Mode switch
                {
                    RestoreMode.ViewOnly   => "View-only preview",
                    RestoreMode.NewFolder  => "New folder",
                    RestoreMode.HardReplace => "Hard replace",
                    _ => result.Mode.ToString()
                };
                StatusText.Text = $"✓ {modeName} complete — {result.FilesRestored} file(s) materialized.";
                // Example: 11 skipped files show the first 8 names followed by " (+3 more)".
                if (result.FilesSkipped.Count > 0)
                {
                    StatusDetail.Visibility = Visibility.Visible;
                    StatusDetail.Text       = "Skipped: " +
                        string.Join(", ", result.FilesSkipped.Take(8)) +
                        (result.FilesSkipped.Count > 8 ? $" (+{result.FilesSkipped.Count - 8} more)" : "");
                }

                // Show Undo + Open Backup only for HardReplace with a backup path.
                if (result.Mode == RestoreMode.HardReplace && !string.IsNullOrEmpty(result.BackupPath))
                {
                    // Undo needs a backup path, so a HardReplace that returned none ends like the
                    // other modes, with Close only.
                    PostSuccessActions.Visibility = Visibility.Visible;
                    UndoBtn.IsEnabled             = true;
                    OpenBackupBtn.IsEnabled       = true;
                    CancelBtn.Content             = "Close";
                    RestoreBtn.Visibility         = Visibility.Collapsed;
                }
                else
                {
                    // Restore is hidden after any success, so each dialog performs at most one
                    // successful restore.
                    CancelBtn.Content     = "Close";
                    RestoreBtn.Visibility = Visibility.Collapsed;
                }
            }
            else
            {
                StatusText.Foreground = new SolidColorBrush(Color.FromRgb(0xF4, 0xA0, 0xA0));
                StatusText.Text       = "❌ " + (result.Error ?? "Restore failed.");
                // A failure keeps the dialog open for a retry. If a backup was written before the
                // failure, its path is shown so it can be found, but Undo is not offered on this
                // path.
                RestoreBtn.IsEnabled  = true;
                if (!string.IsNullOrEmpty(result.BackupPath))
                {
                    StatusDetail.Visibility = Visibility.Visible;
                    StatusDetail.Text       = "Backup: " + result.BackupPath;
                }
            }
        }

        /// <summary>
        /// Toggles every control that sets restore inputs, plus Cancel; Undo and Open Backup are
        /// enabled and disabled by their own handlers.
        /// </summary>
        private void SetRunningState(bool running)
        {
            RestoreBtn.IsEnabled          = !running;
            CancelBtn.IsEnabled           = !running;
            DirPreRadio.IsEnabled         = !running;
            DirPostRadio.IsEnabled        = !running;
            ModeViewOnlyRadio.IsEnabled   = !running;
            ModeNewFolderRadio.IsEnabled  = !running;
            ModeHardReplaceRadio.IsEnabled= !running;
        }

        private async void UndoBtn_Click(object sender, RoutedEventArgs e)
        {
            // Needs a recorded backup path and a restorer. The buttons that lead here are enabled
            // only after a successful HardReplace that returned a backup.
            if (_lastResult?.BackupPath == null || _orchestrator.Restorer == null) return;
            // Both buttons are disabled for the duration of the rollback, so it cannot be started
            // twice at once.
            UndoBtn.IsEnabled       = false;
            OpenBackupBtn.IsEnabled = false;
            StatusText.Text         = "Rolling back from backup…";
            StatusText.Foreground   = new SolidColorBrush(Color.FromRgb(0xCC, 0xCC, 0xCC));

            RestoreOperationResult rollback;
            try
            {
                // Rolls back from the backup recorded by the last restore; no cancellation token
                // is passed.
                rollback = await _orchestrator.Restorer.RollbackAsync(
                    _lastResult.BackupPath, CancellationToken.None);
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[RestoreDialog] RollbackAsync threw: {ex}");
                StatusText.Foreground = new SolidColorBrush(Color.FromRgb(0xF4, 0xA0, 0xA0));
                StatusText.Text       = "❌ Rollback failed: " + ex.Message;
                // On an exception only Undo is re-enabled for another try; Open Backup stays
                // disabled, unlike the failed-result branch below.
                UndoBtn.IsEnabled     = true;
                return;
            }

            if (rollback.Success)
            {
                StatusText.Foreground = new SolidColorBrush(Color.FromRgb(0x7D, 0xD4, 0x9C));
                StatusText.Text       = "✓ Rollback complete — workspace returned to its pre-restore state.";
                // After a successful rollback Undo stays disabled and its label changes, so the
                // same backup is not rolled back twice from this dialog; Open Backup also stays
                // disabled.
                UndoBtn.IsEnabled     = false;
                UndoBtn.Content       = "↺ Undone";
            }
            else
            {
                StatusText.Foreground = new SolidColorBrush(Color.FromRgb(0xF4, 0xA0, 0xA0));
                StatusText.Text       = "⚠ " + (rollback.Error ?? "Rollback partially failed.");
                UndoBtn.IsEnabled     = true;
                OpenBackupBtn.IsEnabled = true;
            }
        }

        private void OpenBackupBtn_Click(object sender, RoutedEventArgs e)
        {
            if (_lastResult?.BackupPath == null) return;
            try
            {
                // Starts Explorer with /select, which opens the containing folder with the backup
                // highlighted; the quotes keep a path that contains spaces as one argument.
                System.Diagnostics.Process.Start(new ProcessStartInfo
                {
                    FileName        = "explorer.exe",
                    Arguments       = "/select,\"" + _lastResult.BackupPath + "\"",
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                // A failure to start Explorer is only logged; the dialog itself shows nothing.
                Debug.WriteLine("[RestoreDialog] OpenBackup failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Only reachable while Cancel is enabled, which excludes the time a restore is running.
        /// </summary>
        private void CancelBtn_Click(object sender, RoutedEventArgs e) => Close();

        /// <summary>Single row in the affected-files list. Status encoded
        /// by both glyph AND color — color is never the only carrier.</summary>
        private sealed record FileRow(
            string RelativePath,
            string StatusGlyph,
            string StatusLabel,
            SolidColorBrush StatusBrush,
            bool IsRestorable)
        {
            /// <summary>Override row when a per-turn snapshot is on disk —
            /// every snapshot file is byte-accurate by construction, so
            /// they all show as restorable regardless of the reconstructor's
            /// verdict (and regardless of whether the turn captured a
            /// post-state at all).</summary>
            public static FileRow SnapshotOverride(string relativePath) => new FileRow(
                RelativePath: relativePath,
                StatusGlyph:  "",
                StatusLabel:  "From snapshot",
                StatusBrush:  Brush(0x7D, 0xD4, 0x9C),
                IsRestorable: true);

            /// <summary>
            /// A file counts as restorable only if its status allows it and the matching content is
            /// present. A Verified or Uncertain file with null PreContent still shows its label but
            /// cannot be restored. Enum values not listed map to a "?" row that is never
            /// restorable.
            /// </summary>
            public static FileRow From(LoadedCheckpointFile f, bool isPre)
            {
                if (isPre)
                {
                    return f.PreStatus switch
                    {
                        ReconstructionStatus.Verified        => new FileRow(f.RelativePath, "\uE73E", "Verified",
                                                                  Brush(0x7D, 0xD4, 0x9C), f.PreContent != null),
                        ReconstructionStatus.Uncertain       => new FileRow(f.RelativePath, "\uE7BA", "Uncertain",
                                                                  Brush(0xE0, 0xB0, 0x70), f.PreContent != null),
                        ReconstructionStatus.Unreconstructable => new FileRow(f.RelativePath, "\uE711", "Unreconstructable",
                                                                  Brush(0xF4, 0xA0, 0xA0), false),
                        _ => new FileRow(f.RelativePath, "\uE73E", "?", Brush(0x88, 0x88, 0x88), false)
                    };
                }
                // Post direction: only Captured can be restorable, and only with non-null
                // PostContent; Missing and unlisted values never are.
                return f.PostStatus switch
                {
                    PostStateStatus.Captured => new FileRow(f.RelativePath, "\uE73E", "Captured",
                                                    Brush(0x7D, 0xD4, 0x9C), f.PostContent != null),
                    PostStateStatus.Missing  => new FileRow(f.RelativePath, "\uE711", "Missing",
                                                    Brush(0xF4, 0xA0, 0xA0), false),
                    _ => new FileRow(f.RelativePath, "\uE73E", "?", Brush(0x88, 0x88, 0x88), false)
                };
            }

            private static SolidColorBrush Brush(byte r, byte g, byte b)
            {
                var br = new SolidColorBrush(Color.FromRgb(r, g, b));
                // Freezing makes the brush immutable, so it can be shared and used from any
                // thread; each call still creates a fresh brush, one per row.
                br.Freeze();
                return br;
            }
        }
    }
}
