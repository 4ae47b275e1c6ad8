using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Windows;
using TorteFen.Core;
using TorteFen.Replay.Core;
using TorteFen.Replay.Services;

namespace TorteFen.Shell
{
    /// <summary>
    /// Lists the workspace's snapshots, newest first; Restore opens
    /// <see cref="SnapshotRestoreDialog"/> for the selected one.
    /// </summary>
    public partial class SnapshotListWindow : Window
    {
        private readonly ReplayOrchestrator _orchestrator;

        public SnapshotListWindow(ReplayOrchestrator orchestrator, AppConfig? appConfig)
        {
            InitializeComponent();
            _orchestrator = orchestrator ?? throw new ArgumentNullException(nameof(orchestrator));
            Loaded += (_, _) => Populate();
        }

        private void Populate()
        {
            var snapshots = _orchestrator.Snapshots?.ListSnapshots() ?? Array.Empty<SnapshotManifest>();
            SnapshotsList.ItemsSource = snapshots.Select(m => new Row(m)).ToList();
            EmptyText.Visibility = snapshots.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            RestoreBtn.IsEnabled = snapshots.Count > 0;
        }

        private void RestoreBtn_Click(object sender, RoutedEventArgs e)
        {
            if (SnapshotsList.SelectedItem is not Row row) return;
            try
            {
                new SnapshotRestoreDialog(row.Manifest, _orchestrator) { Owner = this }.ShowDialog();
            }
            catch (Exception ex) { Debug.WriteLine("[SnapshotListWindow] SnapshotRestoreDialog open failed: " + ex.Message); }
            Populate();
        }

        private void CloseBtn_Click(object sender, RoutedEventArgs e) => Close();

        private sealed record Row(SnapshotManifest Manifest)
        {
            public override string ToString() =>
                $"{Manifest.CreatedAtUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)} · " +
                $"{Manifest.Reason} · {Manifest.FileCount} file(s)";
        }
    }
}
