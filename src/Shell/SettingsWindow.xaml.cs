using System.Windows;
using TorteFen.Core;
using TorteFen.Replay.Services;

namespace TorteFen.Shell
{
    /// <summary>
    /// Settings dialog (MainWindow.OnOpenSettingsRequested): hosts the Sync and Auto Snapshot
    /// settings views. Save validates both views, applies them to the config and saves it.
    /// </summary>
    public partial class SettingsWindow : Window
    {
        private readonly AppConfig _config;
        private readonly SyncSettingsView _syncView;
        private readonly AutoSnapshotSettingsView _autoSnapshotView;

        public SettingsWindow(AppConfig config, ReplayOrchestrator? orchestrator, string workspacePath)
        {
            InitializeComponent();
            _config = config;
            WorkspaceText.Text = string.IsNullOrEmpty(workspacePath) ? "No workspace open" : workspacePath;
            // The snapshot view shows a "no workspace" status itself while there is no orchestrator.
            _syncView = new SyncSettingsView(config);
            _autoSnapshotView = new AutoSnapshotSettingsView(config, orchestrator!);
            SyncGroup.Content = _syncView;
            AutoSnapshotGroup.Content = _autoSnapshotView;
        }

        private void SaveBtn_Click(object sender, RoutedEventArgs e)
        {
            var error = _syncView.Validate() ?? _autoSnapshotView.Validate();
            if (error != null)
            {
                ErrorText.Text = error;
                ErrorText.Visibility = Visibility.Visible;
                return;
            }

            _syncView.ApplyToConfig();
            _autoSnapshotView.ApplyToConfig();
            _config.Save();
            DialogResult = true;
        }
    }
}
