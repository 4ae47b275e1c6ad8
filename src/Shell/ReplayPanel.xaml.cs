using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using TorteFen.Core;
using TorteFen.Replay.Core;
using TorteFen.Replay.Services;
using TorteFen.Replay.UI;

namespace TorteFen.Shell
{
    /// <summary>
    /// The replay timeline panel of the TorteFen window.
    /// This class owns only UI + ViewModel wiring — the capture/restore machinery lives in
    /// <see cref="ReplayOrchestrator"/> and is supplied via <see cref="AttachOrchestrator"/>.
    /// </summary>
    public partial class ReplayPanel : UserControl
    {
        private ReplayOrchestrator? _orchestrator;
        private AppConfig?          _appConfig;

        /// <summary>Raised when the user clicks the collapse button.</summary>
        public event Action? CollapseRequested;

        public TimelineViewModel ViewModel { get; }

        public ReplayPanel()
        {
            InitializeComponent();

            // The view model gets the panel's dispatcher so it can marshal updates onto the UI thread.
            ViewModel   = new TimelineViewModel(Dispatcher);
            DataContext = ViewModel;

            // The filter strip narrows the timeline's default view; TimelineList shows that view.
            _timelineView = System.Windows.Data.CollectionViewSource.GetDefaultView(ViewModel.Items);
            _timelineView.Filter = PassesFilters;
            IdeFilterCombo.Items.Add(AllIdes);
            IdeFilterCombo.SelectedIndex = 0;
            IdeFilterCombo.DropDownOpened += (_, _) => RefreshIdeChoices();
            IdeFilterCombo.SelectionChanged += (_, _) => _timelineView.Refresh();
            HighlightedOnlyToggle.Click += (_, _) => _timelineView.Refresh();
            ShowSnapshotsToggle.Click += (_, _) => _timelineView.Refresh();
            SearchBox.TextChanged += (_, _) => _timelineView.Refresh();
        }

        private const string AllIdes = "All IDEs";

        /// <summary>The timeline's default view, which TimelineList shows and the filter strip narrows.</summary>
        private readonly System.ComponentModel.ICollectionView _timelineView;

        private void RefreshIdeChoices()
        {
            var selected = IdeFilterCombo.SelectedItem as string ?? AllIdes;
            var names = ViewModel.Items.OfType<TurnCardViewModel>().Select(c => c.IdeDisplayName)
                .Distinct().OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
            IdeFilterCombo.Items.Clear();
            IdeFilterCombo.Items.Add(AllIdes);
            foreach (var name in names) IdeFilterCombo.Items.Add(name);
            IdeFilterCombo.SelectedItem = IdeFilterCombo.Items.Contains(selected) ? selected : AllIdes;
        }

        /// <summary>IDE, highlighted-only and search text narrow the turns; snapshots show while their toggle is on.</summary>
        private bool PassesFilters(object item)
        {
            bool highlightedOnly = HighlightedOnlyToggle.IsChecked == true;
            if (item is SnapshotCardViewModel) return ShowSnapshotsToggle.IsChecked == true && !highlightedOnly;
            if (item is not TurnCardViewModel card) return true;
            if (highlightedOnly && !card.IsHighlighted) return false;
            if (IdeFilterCombo.SelectedItem is string ide && ide != AllIdes && ide != card.IdeDisplayName) return false;
            var text = SearchBox.Text.Trim();
            return text.Length == 0
                || card.Record.UserPrompt?.Contains(text, StringComparison.OrdinalIgnoreCase) == true
                || card.Record.AssistantSummary?.Contains(text, StringComparison.OrdinalIgnoreCase) == true
                || card.Record.AllFilesAffected.Any(f => f.Contains(text, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Wire the panel to a live <see cref="ReplayOrchestrator"/> and the current
        /// <see cref="AppConfig"/> (needed by the Snapshot Now dialog for remembered user
        /// defaults).
        /// </summary>
        public void AttachOrchestrator(ReplayOrchestrator orchestrator, AppConfig? appConfig = null)
        {
            // A null orchestrator leaves any currently attached one and its config in place.
            if (orchestrator == null)
            {
                Debug.WriteLine("[ReplayPanel] AttachOrchestrator: null — ignored");
                return;
            }
            _orchestrator = orchestrator;
            _appConfig    = appConfig;
            // A second call replaces the previous orchestrator and config without calling Detach
            // first; ViewModel.Attach gets the new one.
            ViewModel.Attach(orchestrator);
        }

        /// <summary>Disconnect the orchestrator (e.g. when user closes the active workspace).</summary>
        public void DetachOrchestrator()
        {
            _orchestrator = null;
            _appConfig    = null;
            ViewModel.Detach();
        }

        // ─── Header strip handlers ──────────────────────────────────────────────────

        private void CollapseBtn_Click(object sender, MouseButtonEventArgs e)
        {
            CollapseRequested?.Invoke();
            e.Handled = true;
        }

        /// <summary>
        /// Opens <see cref="ManualSnapshotDialog"/> for the user to confirm options, then either
        /// kicks off a background capture or does nothing if cancelled. The button is disabled and
        /// its glyph recoloured during capture so the user has visible feedback.
        /// </summary>
        private async void SnapshotNowBtn_Click(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            // Both guards run before the dialog opens, so nothing is shown when no orchestrator or
            // config is attached.
            if (_orchestrator?.Snapshots == null)
            {
                Debug.WriteLine("[ReplayPanel] SnapshotNow: orchestrator/Snapshots null — ignored");
                return;
            }
            if (_appConfig == null)
            {
                Debug.WriteLine("[ReplayPanel] SnapshotNow: AppConfig not attached — ignored");
                return;
            }

            // Show the confirm dialog FIRST (owned by the parent window).
            var dialog = new ManualSnapshotDialog(_appConfig, _orchestrator.WorkspacePath)
            {
                Owner = System.Windows.Window.GetWindow(this),
            };
            bool? dialogResult;
            try   { dialogResult = dialog.ShowDialog(); }
            catch (Exception ex)
            {
                Debug.WriteLine("[ReplayPanel] ManualSnapshotDialog.ShowDialog threw: " + ex.Message);
                return;
            }
            // Both a cancelled dialog and one closed by the window's own close button return a
            // result other than true; ChosenRules is checked as well because it is only set on
            // confirm.
            if (dialogResult != true || dialog.ChosenRules == null)
            {
                Debug.WriteLine("[ReplayPanel] SnapshotNow: user cancelled");
                return;
            }

            // Lock the button + show "Creating…" while the walk happens.
            SnapshotNowBtn.IsEnabled = false;
            // The tooltip is captured before it is overwritten so the 3 s reset restores the
            // original text.
            var originalTip = SnapshotNowBtn.ToolTip?.ToString() ?? string.Empty;
            SnapshotNowBtn.ToolTip  = "Creating snapshot…";
            SnapshotNowGlyph.Foreground = Brushes.LightSkyBlue;

            try
            {
                // CancellationToken.None: once started, a manual capture cannot be cancelled from
                // this panel.
                var manifest = await _orchestrator.Snapshots.CreateAsync(
                    reason:        "manual_user",
                    rulesOverride: dialog.ChosenRules,
                    ct:            System.Threading.CancellationToken.None);
                // A null manifest is treated as failure without an exception; the details are left
                // to the snapshot service's own logging.
                if (manifest != null)
                {
                    Debug.WriteLine($"[ReplayPanel] Snapshot created: {manifest.Id} ({manifest.FileCount} files, {manifest.TotalBytes:N0} bytes)");
                    SnapshotNowBtn.ToolTip = $"✓ Snapshot saved — {manifest.FileCount} files captured";
                    SnapshotNowGlyph.Foreground = Brushes.LightGreen;
                }
                else
                {
                    SnapshotNowBtn.ToolTip = "❌ Snapshot failed — check log";
                    SnapshotNowGlyph.Foreground = Brushes.LightCoral;
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine("[ReplayPanel] SnapshotNow threw: " + ex.Message);
                SnapshotNowBtn.ToolTip = "❌ Failed: " + ex.Message;
                SnapshotNowGlyph.Foreground = Brushes.LightCoral;
            }
            finally
            {
                // After 3s, restore tooltip + colour + re-enable. Tap onto UI thread
                // (the continuation runs on a ThreadPool worker).
                _ = Task.Delay(3000).ContinueWith(_ =>
                {
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        SnapshotNowBtn.ToolTip = originalTip;
                        // 0xCC,0xCC,0xCC reproduces the #CCCCCC foreground set in the XAML.
                        SnapshotNowGlyph.Foreground = new SolidColorBrush(Color.FromRgb(0xCC, 0xCC, 0xCC));
                        SnapshotNowBtn.IsEnabled = true;
                    }));
                });
            }
        }

        private void SnapshotListBtn_Click(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            if (_orchestrator == null)
            {
                Debug.WriteLine("[ReplayPanel] SnapshotList: orchestrator null — ignored");
                return;
            }
            try
            {
                var win = new SnapshotListWindow(_orchestrator, _appConfig)
                {
                    Owner = System.Windows.Window.GetWindow(this),
                };
                win.ShowDialog();
            }
            catch (Exception ex) { Debug.WriteLine("[ReplayPanel] SnapshotListWindow open failed: " + ex.Message); }
        }

        // ─── Timeline turn-card handlers ────────────────────────────────────────────

        /// <summary>
        /// Click on a turn card's ROOT border triggers the timeline→chat scroll, except when the
        /// click landed on one of the action buttons (HIGHLIGHT / RESTORE / DELETE / color swatches).
        /// This handler listens to the tunnelling preview event, so it runs before those buttons'
        /// own handlers; it therefore checks the original source's visual ancestors for the
        /// action-button <c>Tag="ActionButton"</c> token and leaves such clicks alone.
        /// </summary>
        private void TurnCardRoot_Click(object sender, MouseButtonEventArgs e)
        {
            if (!(sender is System.Windows.FrameworkElement root)) return;
            if (!(root.DataContext is TurnCardViewModel card)) return;

            // If the click landed on/inside an ActionButton subtree, ignore it here
            // (the action button's own handler deals with it).
            if (IsClickOnActionButton(e.OriginalSource as System.Windows.DependencyObject)) return;

            // If the picker is currently open, the card click closes it (cleaner UX than navigating
            // to the chat message while the picker is in the way).
            if (card.IsPickerOpen)
            {
                // A click on the card while the picker is open only closes the picker and does not
                // navigate; a second click is needed to select the turn.
                card.IsPickerOpen = false;
                return;
            }

            Debug.WriteLine($"[ReplayPanel] Card clicked: id={card.Record.Id} ide={card.IdeName} pending={card.IsPending}");
            ViewModel.RaiseTurnSelected(card);
        }

        private static bool IsClickOnActionButton(System.Windows.DependencyObject? origin)
        {
            // Walks visual parents first and falls back to logical parents, because OriginalSource
            // can be a text element inside a TextBlock that has no visual parent. The walk ends at
            // the tree root, where both lookups return null.
            for (var current = origin; current != null; current = System.Windows.Media.VisualTreeHelper.GetParent(current) ?? System.Windows.LogicalTreeHelper.GetParent(current))
            {
                // Matching is ordinal and exact; any element in the card template whose clicks
                // should skip navigation must carry Tag="ActionButton" on itself or an ancestor.
                if (current is System.Windows.FrameworkElement fe && string.Equals(fe.Tag as string, "ActionButton", StringComparison.Ordinal))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// HIGHLIGHT button click — toggles the color picker. The picker is collapsed by default
        /// and shown when the user clicks HIGHLIGHT. Click again (from inside the picker) to set
        /// a color; click outside the picker to dismiss without changing anything.
        /// </summary>
        private void HighlightBtn_Click(object sender, MouseButtonEventArgs e)
        {
            if (!(sender is System.Windows.FrameworkElement fe)) return;
            if (!(fe.DataContext is TurnCardViewModel card)) return;
            e.Handled = true;
            card.IsPickerOpen = !card.IsPickerOpen;
            Debug.WriteLine($"[ReplayPanel] HighlightBtn_Click: turn={card.Record.Id} pickerOpen={card.IsPickerOpen}");
        }

        /// <summary>
        /// Color-swatch click — apply the highlight + close the picker. Tag carries the color
        /// name (yellow/green/red/purple).
        /// </summary>
        private async void HighlightColor_Click(object sender, MouseButtonEventArgs e)
        {
            if (!(sender is System.Windows.FrameworkElement fe)) return;
            if (!(fe.DataContext is TurnCardViewModel card)) return;
            // An element missing a string Tag falls back to yellow rather than skipping the
            // highlight.
            var color = fe.Tag as string ?? "yellow";
            e.Handled = true;
            Debug.WriteLine($"[ReplayPanel] HighlightColor_Click: turn={card.Record.Id} color={color} note={card.Note?.Length ?? 0}c");

            // Optimistic UI update so the card re-renders immediately, before the store write
            // completes.
            card.ApplyHighlight(new Highlight(color, card.Note, DateTime.UtcNow));
            // The picker Border is tagged ActionButton, so the swatch click does not reach the
            // card's navigation logic; this line is what closes it.
            card.IsPickerOpen = false;  // close immediately for snappy feel
            try
            {
                var ok = await ViewModel.SetHighlightAsync(card.Record.Id, color, card.Note);
                if (!ok) Debug.WriteLine("[ReplayPanel] HighlightColor_Click: SetHighlightAsync returned false");
            }
            catch (Exception ex) { Debug.WriteLine("[ReplayPanel] HighlightColor_Click failed: " + ex.Message); }
        }

        private void RestoreBtn_Click(object sender, MouseButtonEventArgs e)
        {
            if (!(sender is System.Windows.FrameworkElement fe)) return;
            if (!(fe.DataContext is TurnCardViewModel card)) return;

            // Defensive: bail out cleanly if the orchestrator isn't attached — better than
            // surfacing an NRE into the exception dialog.
            if (_orchestrator == null)
            {
                Debug.WriteLine("[ReplayPanel] RestoreBtn_Click: orchestrator not attached — ignored");
                return;
            }

            e.Handled = true;
            Debug.WriteLine("[ReplayPanel] RestoreBtn_Click: turn=" + card.Record.Id + " ide=" + card.IdeName);
            try
            {
                var dialog = new RestoreDialog(card.Record, _orchestrator) { Owner = System.Windows.Window.GetWindow(this) };
                dialog.ShowDialog();
            }
            catch (Exception ex)
            {
                Debug.WriteLine("[ReplayPanel] RestoreDialog open failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Delete-turn handler. Opens <see cref="DeleteTurnDialog"/> FIRST, waits for
        /// confirmation, then fires <see cref="TimelineViewModel.DeleteTurnAsync"/> to remove
        /// the turn.
        /// </summary>
        private async void DeleteBtn_Click(object sender, MouseButtonEventArgs e)
        {
            if (!(sender is System.Windows.FrameworkElement fe)) return;
            if (!(fe.DataContext is TurnCardViewModel card)) return;
            e.Handled = true;

            DeleteTurnDialog dialog;
            try { dialog = new DeleteTurnDialog(card.Record) { Owner = System.Windows.Window.GetWindow(this) }; }
            catch (Exception ex) { Debug.WriteLine("[ReplayPanel] DeleteTurnDialog ctor failed: " + ex.Message); return; }

            // Nothing is deleted unless the dialog returns true; closing it any other way cancels.
            if (dialog.ShowDialog() != true) return;

            Debug.WriteLine("[ReplayPanel] DeleteBtn_Click: turn=" + card.Record.Id + " ide=" + card.IdeName);
            try
            {
                var ok = await ViewModel.DeleteTurnAsync(card.Record.Id);
                if (!ok) Debug.WriteLine("[ReplayPanel] DeleteTurn returned false for " + card.Record.Id + " (likely orchestrator detached)");
            }
            catch (Exception ex) { Debug.WriteLine("[ReplayPanel] DeleteBtn_Click failed: " + ex.Message); }
        }

        /// <summary>
        /// Remove-highlight: clear the highlight on the card optimistically so the button
        /// disappears immediately, then ask the view model to remove it from the store.
        /// </summary>
        private async void RemoveHighlight_Click(object sender, MouseButtonEventArgs e)
        {
            if (!(sender is System.Windows.FrameworkElement fe)) return;
            if (!(fe.DataContext is TurnCardViewModel card)) return;
            e.Handled = true;
            Debug.WriteLine("[ReplayPanel] RemoveHighlight_Click: turn=" + card.Record.Id);
            // Clear through the card's setter so the UI re-renders; then close any open picker.
            card.ApplyHighlight(null);
            card.IsPickerOpen = false;
            // With "Highlighted" on, the card no longer passes the filter.
            if (HighlightedOnlyToggle.IsChecked == true)
                _timelineView.Refresh();
            try { await ViewModel.RemoveHighlightAsync(card.Record.Id); }
            catch (Exception ex) { Debug.WriteLine("[ReplayPanel] RemoveHighlight_Click failed: " + ex.Message); }
        }

        /// <summary>
        /// The note typed in the picker is kept on the card (a colour click saves it with the colour)
        /// and, once the card is highlighted, saved with its highlight when the box loses focus.
        /// </summary>
        private async void NoteBox_LostFocus(object sender, System.Windows.RoutedEventArgs e)
        {
            if (!(sender is System.Windows.FrameworkElement fe) || !(fe.DataContext is TurnCardViewModel card) || !card.IsHighlighted) return;
            try { await ViewModel.SetHighlightAsync(card.Record.Id, card.HighlightColor!, card.Note); }
            catch (Exception ex) { Debug.WriteLine("[ReplayPanel] NoteBox_LostFocus failed: " + ex.Message); }
        }

        // ─── Snapshot card handlers ─────────────────────────────────────────────────

        private void SnapThisBtn_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (!(sender is System.Windows.Controls.Button b)) return;
            if (!(b.Tag is SnapshotCardViewModel card)) return;
            e.Handled = true;
            OpenSnapshotRestore(card.Manifest);
        }

        private async void SnapPrevBtn_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (!(sender is System.Windows.Controls.Button b)) return;
            if (!(b.Tag is SnapshotCardViewModel card)) return;
            e.Handled = true;
            // Cards without a previous snapshot id do nothing, so the button is inert on the
            // oldest snapshot.
            if (string.IsNullOrEmpty(card.PreviousSnapshotId))
            {
                Debug.WriteLine("[ReplayPanel] SnapPrev: no previous snapshot");
                return;
            }
            if (_orchestrator?.Snapshots == null) return;
            try
            {
                var prev = await _orchestrator.Snapshots.LoadAsync(card.PreviousSnapshotId, System.Threading.CancellationToken.None);
                // A null manifest means the previous snapshot could not be loaded, so no restore
                // dialog opens.
                if (prev == null)
                {
                    Debug.WriteLine("[ReplayPanel] SnapPrev: manifest missing for " + card.PreviousSnapshotId + " (retention deleted?)");
                    return;
                }
                OpenSnapshotRestore(prev);
            }
            catch (Exception ex) { Debug.WriteLine("[ReplayPanel] SnapPrev open failed: " + ex.Message); }
        }

        private void OpenSnapshotRestore(SnapshotManifest manifest)
        {
            if (_orchestrator == null) return;
            try
            {
                var dialog = new SnapshotRestoreDialog(manifest, _orchestrator) { Owner = System.Windows.Window.GetWindow(this) };
                dialog.ShowDialog();
            }
            catch (Exception ex) { Debug.WriteLine("[ReplayPanel] SnapshotRestoreDialog open failed: " + ex.Message); }
        }
    }
}
