/*
 * A WPF modal window shows how many files in a snapshot can be restored and their total size, lets
 * the user pick a restore mode, and runs the restore through the orchestrator's snapshot restorer.
 * The constructor fills the header and stats once. The restore click locks the inputs and awaits
 * RestoreAsync, whose progress messages go into the status text; ApplyResult then unlocks the
 * inputs and shows success or failure. The result is kept in _lastResult so the undo and
 * open-backup handlers can reach its backup path after a hard replace.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using TorteFen.Replay.Core;
using TorteFen.Replay.Services;

namespace TorteFen.Shell;

/// <summary>
/// Modal that lets the user pick a restore MODE and kicks off the
/// materialization of a snapshot: everything that existed at that moment,
/// into a chosen surface.
/// </summary>
public partial class SnapshotRestoreDialog : Window
{
    private readonly SnapshotManifest _snapshot;
    private readonly ReplayOrchestrator _orchestrator;
    /// <summary>
    /// Set after every restore attempt, including a thrown exception turned into a failed result; a
    /// rollback does not clear it.
    /// </summary>
    private RestoreOperationResult? _lastResult;

    public SnapshotRestoreDialog(SnapshotManifest snapshot, ReplayOrchestrator orchestrator)
    {
        InitializeComponent();
        // Assigned after InitializeComponent and before Populate, because Populate reads _snapshot
        // and writes to the named controls.
        _snapshot = snapshot ?? throw new ArgumentNullException(nameof(snapshot));
        _orchestrator = orchestrator ?? throw new ArgumentNullException(nameof(orchestrator));
        Populate();
    }

    private void Populate()
    {
        HeaderTitle.Text = "Restore from Snapshot";
        HeaderSubtitle.Text = $"{_snapshot.Reason} · {_snapshot.CreatedAtUtc.ToLocalTime():yyyy-MM-dd HH:mm:ss}";

        // Missing entries are counted apart and add nothing to the byte total. For example, files
        // of 1000 and 2000 bytes plus one missing file give "2 restorable file(s), ~2.9 KB · 1
        // missing…".
        int restorable = 0, missing = 0;
        long bytes = 0;
        foreach (var f in _snapshot.Files)
        {
            if (f.Missing) missing++;
            else { restorable++; bytes += f.Size; }
        }
        StatsText.Text = $"{restorable} restorable file(s), ~{HumanBytes(bytes)}"
                        + (missing > 0 ? $" · {missing} missing (read failure at snapshot time, will be skipped)" : "");
    }

    // ─── Restore action ──────────────────────────────────────────────────
    private async void RestoreBtn_Click(object sender, RoutedEventArgs e)
    {
        // ShowError disables Restore, and nothing on this path turns it back on, so the dialog
        // stays unable to restore.
        if (_orchestrator.SnapshotRestorer == null)
        {
            ShowError("Snapshot restore service unavailable.");
            return;
        }

        // Hard replace is checked first, then new folder; any other state, including no radio
        // checked, falls through to ViewOnly.
        var mode = ModeHardReplaceRadio.IsChecked == true ? RestoreMode.HardReplace
                 : ModeNewFolderRadio.IsChecked == true ? RestoreMode.NewFolder
                 : RestoreMode.ViewOnly;

        // Cancel and the mode radios are disabled too, so neither the mode nor this button can
        // interrupt the run.
        SetRunningState(true);
        StatusRow.Visibility = Visibility.Visible;
        StatusText.Text = "Starting restore…";
        StatusText.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xCC, 0xCC, 0xCC));
        StatusDetail.Visibility = Visibility.Collapsed;

        // Progress<string> made on the UI thread posts each report back to that thread, so the
        // lambda can set StatusText directly.
        var progress = new Progress<string>(s => StatusText.Text = s);
        Debug.WriteLine($"[SnapshotRestoreDialog] Starting restore snapshot={_snapshot.Id} mode={mode}");

        RestoreOperationResult result;
        try
        {
            result = await _orchestrator.SnapshotRestorer.RestoreAsync(_snapshot.Id, mode, progress);
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[SnapshotRestoreDialog] RestoreAsync threw: {ex}");
            // The exception becomes a failed result with zero files restored and no backup path.
            // ApplyResult then handles it like any other failure and re-enables the buttons.
            result = new RestoreOperationResult(false, mode, RestoreDirection.Pre, null, 0,
                Array.Empty<string>(), "Unexpected error: " + ex.Message, DateTime.UtcNow);
        }

        _lastResult = result;
        ApplyResult(result);
    }

    private void ApplyResult(RestoreOperationResult result)
    {
        // This also re-enables Restore; the success branch hides it again afterwards.
        SetRunningState(false);

        if (result.Success)
        {
            StatusText.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x7D, 0xD4, 0x9C));
            var modeLabel = result.Mode switch
            {
                RestoreMode.ViewOnly => "View-only preview",
                RestoreMode.NewFolder => "New folder",
                RestoreMode.HardReplace => "Hard replace",
                _ => result.Mode.ToString(),
            };
            StatusText.Text = $"✓ {modeLabel} complete — {result.FilesRestored} file(s) materialized.";

            if (result.FilesSkipped.Count > 0)
            {
                StatusDetail.Visibility = Visibility.Visible;
                // At most 8 names are listed. With 11 skipped, the first 8 appear followed by "
                // (+3 more)".
                StatusDetail.Text = "Skipped: " + string.Join(", ", result.FilesSkipped.Take(8))
                                  + (result.FilesSkipped.Count > 8 ? $" (+{result.FilesSkipped.Count - 8} more)" : "");
            }

            // Undo and Open Backup are offered only for a hard replace that reports a backup path.
            // Every other success just turns Cancel into Close.
            if (result.Mode == RestoreMode.HardReplace && !string.IsNullOrEmpty(result.BackupPath))
            {
                PostSuccessActions.Visibility = Visibility.Visible;
                UndoBtn.IsEnabled = true;
                OpenBackupBtn.IsEnabled = true;
                CancelBtn.Content = "Close";
                RestoreBtn.Visibility = Visibility.Collapsed;
            }
            else
            {
                CancelBtn.Content = "Close";
                RestoreBtn.Visibility = Visibility.Collapsed;
            }
        }
        else
        {
            StatusText.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xF4, 0xA0, 0xA0));
            StatusText.Text = "❌ " + (result.Error ?? "Restore failed.");
            RestoreBtn.IsEnabled = true;  // allow retry
            // A failed run can still report a backup path. It is shown as text because the undo
            // panel is made visible only on the success path.
            if (!string.IsNullOrEmpty(result.BackupPath))
            {
                StatusDetail.Visibility = Visibility.Visible;
                StatusDetail.Text = "Backup: " + result.BackupPath;
            }
        }
    }

    private void SetRunningState(bool running)
    {
        RestoreBtn.IsEnabled = !running;
        CancelBtn.IsEnabled = !running;
        ModeViewOnlyRadio.IsEnabled = !running;
        ModeNewFolderRadio.IsEnabled = !running;
        ModeHardReplaceRadio.IsEnabled = !running;
    }

    private void ShowError(string msg)
    {
        StatusRow.Visibility = Visibility.Visible;
        StatusText.Text = "❌ " + msg;
        StatusText.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xF4, 0xA0, 0xA0));
        // Only Restore is disabled, so Cancel still closes the dialog.
        RestoreBtn.IsEnabled = false;
    }

    // ─── Undo (rollback) ─────────────────────────────────────────────────
    private async void UndoBtn_Click(object sender, RoutedEventArgs e)
    {
        // Without a recorded backup path or a restorer, there is nothing to roll back.
        if (_lastResult?.BackupPath == null || _orchestrator.SnapshotRestorer == null) return;

        // Only Undo is re-enabled if the rollback throws; Open Backup stays disabled in that case.
        UndoBtn.IsEnabled = false;
        OpenBackupBtn.IsEnabled = false;
        StatusText.Text = "Rolling back from backup…";
        StatusText.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xCC, 0xCC, 0xCC));

        RestoreOperationResult rollback;
        try
        {
            rollback = await _orchestrator.SnapshotRestorer.RollbackAsync(_lastResult.BackupPath);
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[SnapshotRestoreDialog] RollbackAsync threw: {ex}");
            StatusText.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xF4, 0xA0, 0xA0));
            StatusText.Text = "❌ Rollback failed: " + ex.Message;
            UndoBtn.IsEnabled = true;
            return;
        }

        if (rollback.Success)
        {
            StatusText.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x7D, 0xD4, 0x9C));
            StatusText.Text = "✓ Rollback complete — workspace returned to its pre-restore state.";
            // Undo stays disabled and is relabeled, so this dialog cannot roll back the same
            // backup twice.
            UndoBtn.IsEnabled = false;
            UndoBtn.Content = "↺ Undone";
        }
        else
        {
            StatusText.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xF4, 0xA0, 0xA0));
            StatusText.Text = "⚠ " + (rollback.Error ?? "Rollback partially failed.");
            UndoBtn.IsEnabled = true;
            OpenBackupBtn.IsEnabled = true;
        }
    }

    private void OpenBackupBtn_Click(object sender, RoutedEventArgs e)
    {
        if (_lastResult?.BackupPath == null) return;
        try
        {
            // The explorer "/select," argument opens the containing folder with the backup item
            // highlighted. The path is quoted so spaces survive. Failures are only logged.
            System.Diagnostics.Process.Start(new ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = $"/select,\"{_lastResult.BackupPath}\"",
                UseShellExecute = true,
            });
        }
        catch (Exception ex)
        {
            Debug.WriteLine("[SnapshotRestoreDialog] OpenBackup failed: " + ex.Message);
        }
    }

    /// <summary>
    /// While a restore runs, SetRunningState has disabled this button.
    /// </summary>
    private void CancelBtn_Click(object sender, RoutedEventArgs e) => Close();

    // ─── helpers ─────────────────────────────────────────────────────────
    private static string HumanBytes(long bytes)
    {
        // Each unit is 1024 of the previous one. For example, 1536 gives "1.5 KB" and 5368709120
        // gives "5.00 GB", since GB uses two decimals.
        if (bytes < 1024) return $"{bytes} B";
        if (bytes < 1024 * 1024) return $"{bytes / 1024.0:F1} KB";
        if (bytes < 1024L * 1024 * 1024) return $"{bytes / 1024.0 / 1024:F1} MB";
        return $"{bytes / 1024.0 / 1024 / 1024:F2} GB";
    }
}
