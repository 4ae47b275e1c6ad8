/*
 * A WPF title-bar strip that shows the Tabs collection and turns mouse input into events for the
 * host window to act on: switching, closing, reordering and adding tabs, the window buttons, and
 * context-menu commands. Pressing a tab captures the mouse on that tab element. MouseMove marks a
 * drag once the pointer passes a small threshold, and MouseUp finds the tab under the pointer,
 * moves the item in Tabs, then raises TabReorderCompleted. The active tab is highlighted by
 * tagging its generated item container. Clicks on empty bar space, outside any tab or known
 * button, drag the window, maximize it on double-click, or open a context menu on right-click.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using TorteFen.Core;

namespace TorteFen.Shell;

public partial class TabBar : UserControl
{
    /// <summary>
    /// Distance in device-independent units that the pointer must exceed on either axis before a
    /// press counts as a drag; a move of (3, 6) starts one because 6 &gt; 5.
    /// </summary>
    private const double DragThreshold = 5.0;

    /// <summary>
    /// Kept so RefreshActiveState can tag the matching container, and so pressing the
    /// already-active tab raises no switch event.
    /// </summary>
    private TabItemModel? _activeTab;

    // ── Drag reorder state ──────────────────────────────────────
    private Point _dragStartPoint;
    /// <summary>
    /// Set only by TabItem_MouseMove; a press without enough movement leaves it false, so the
    /// release counts as a click and nothing is reordered.
    /// </summary>
    private bool _isDragging;
    /// <summary>
    /// Set on press and cleared on release; when it is null, MouseMove ignores pointer movement.
    /// </summary>
    private TabItemModel? _draggedTab;

    // ── Events ──────────────────────────────────────────────────
    public event Action<TabItemModel>? TabSwitchRequested;
    public event Action<TabItemModel>? TabCloseRequested;
    /// <summary>
    /// Both indices are the positions before the move, taken with Tabs.IndexOf just before
    /// Tabs.Move runs.
    /// </summary>
    public event Action<int, int>? TabReorderCompleted;   // (fromIndex, toIndex)
    public event Action? AddTabRequested;
    public event Action? MinimizeRequested;
    public event Action? MaximizeRequested;
    public event Action? CloseRequested;
    public event Action? ReplayToggleRequested;
    public event Action? ChangeWorkspaceRequested;
    public event Action? ReturnToWelcomeRequested;
    public event Action? OpenSettingsRequested;

    /// <summary>
    /// Becomes the ItemsSource in the constructor, so adding, removing or moving items here updates
    /// the strip directly.
    /// </summary>
    public ObservableCollection<TabItemModel> Tabs { get; } = new();

    public TabBar()
    {
        InitializeComponent();
        TabItemsControl.ItemsSource = Tabs;
    }

    // ── Public API ──────────────────────────────────────────────

    public void SetActiveTab(TabItemModel? tab)
    {
        _activeTab = tab;
        // Updates only the highlight and raises no TabSwitchRequested; items whose containers are
        // not generated yet are skipped, so calling this before layout can leave them untagged.
        RefreshActiveState();
    }

    public void UpdateMaximizeIcon(bool isMaximized)
    {
        MaximizeIcon.Text = isMaximized ? "\uE923" : "\uE739";
    }

    public void SetReplayToggleVisible(bool visible)
    {
        ReplayToggleBtn.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
    }

    // ── Tab item: MouseDown / MouseUp / MouseMove (drag reorder) ─

    // NOTE: Sender is the tab Border from the item template. Reordering
    // uses mouse capture plus MouseMove / MouseUp instead of WPF DragDrop.
    private void TabItem_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement fe) return;
        if (fe.DataContext is not TabItemModel tab) return;

        // Stored in TabBar coordinates, the same space that MouseMove and FindTabAtPosition use.
        _dragStartPoint = e.GetPosition(this);
        _draggedTab = tab;
        _isDragging = false;

        // Capture mouse for drag detection
        fe.CaptureMouse();

        // Click selects the tab
        if (_activeTab != tab)
        {
            // Selection happens on press rather than on release, so dragging an inactive tab
            // activates it first.
            _activeTab = tab;
            RefreshActiveState();
            TabSwitchRequested?.Invoke(tab);
        }

        // Marks the press handled so it stops bubbling to the empty-area handler on an ancestor.
        e.Handled = true;
    }

    private void TabItem_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement fe) return;
        // Capture is released before any reorder logic so that it is dropped on every path,
        // including a plain click.
        fe.ReleaseMouseCapture();

        if (_isDragging && _draggedTab != null)
        {
            var pos = e.GetPosition(this);
            // If the drop point lies outside every tab's bounds, target is null and the order
            // stays unchanged.
            var target = FindTabAtPosition(pos);
            if (target != null && target != _draggedTab)
            {
                int fromIdx = Tabs.IndexOf(_draggedTab);
                int toIdx = Tabs.IndexOf(target);
                // Guards against the dragged or target tab having left Tabs during the drag, where
                // IndexOf returns -1.
                if (fromIdx >= 0 && toIdx >= 0 && fromIdx != toIdx)
                {
                    // Example: with Tabs [A, B, C], dropping A onto C gives fromIdx 0 and toIdx 2;
                    // Move yields [B, C, A] and the event reports (0, 2).
                    Tabs.Move(fromIdx, toIdx);
                    TabReorderCompleted?.Invoke(fromIdx, toIdx);
                    System.Diagnostics.Debug.WriteLine(
                        $"[TabBar] Reorder: {fromIdx} -> {toIdx}");
                }
            }
        }

        // Reset on every path so a later press starts with no stale drag state.
        _isDragging = false;
        _draggedTab = null;
    }

    private void TabItem_MouseMove(object sender, MouseEventArgs e)
    {
        if (_draggedTab is null || e.LeftButton != MouseButtonState.Pressed)
            return;

        var pos = e.GetPosition(this);
        var diff = pos - _dragStartPoint;

        // This only raises the flag; the tab does not follow the pointer, and the actual move
        // happens on release.
        if (!_isDragging
            && (Math.Abs(diff.X) > DragThreshold || Math.Abs(diff.Y) > DragThreshold))
        {
            _isDragging = true;
            System.Diagnostics.Debug.WriteLine("[TabBar] Drag started");
        }
    }

    // ── Tab item: hover shows / hides Memory label + close btn ──

    private void TabItem_MouseEnter(object sender, MouseEventArgs e)
    {
        if (sender is not FrameworkElement fe) return;
        SetHoverElementsVisibility(fe, Visibility.Visible);
    }

    private void TabItem_MouseLeave(object sender, MouseEventArgs e)
    {
        if (sender is not FrameworkElement fe) return;
        SetHoverElementsVisibility(fe, Visibility.Collapsed);
    }

    // ── Close button inside tab Border ──────────────────────────

    private void TabCloseButton_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement fe) return;

        // Walk up the visual tree to find the tab Border with DataContext
        FrameworkElement? current = fe;
        // Because DataContext is inherited, this usually stops at the first element that carries
        // the tab model; it ends at null if the root is reached without one.
        while (current != null && current.DataContext is not TabItemModel)
            current = VisualTreeHelper.GetParent(current) as FrameworkElement;

        if (current?.DataContext is TabItemModel tab)
        {
            TabCloseRequested?.Invoke(tab);
            System.Diagnostics.Debug.WriteLine($"[TabBar] Close requested: {tab.Name}");
        }

        // Marked handled so the click on the close glyph does not also reach the tab Border's
        // press handlers.
        e.Handled = true;
    }

    // ── Add tab button ──────────────────────────────────────────

    private void AddTabButton_Click(object sender, MouseButtonEventArgs e)
    {
        AddTabRequested?.Invoke();
        e.Handled = true;
    }

    // ── Replay toggle ───────────────────────────────────────────

    private void ReplayToggleButton_Click(object sender, MouseButtonEventArgs e)
    {
        ReplayToggleRequested?.Invoke();
        e.Handled = true;
    }

    // ── Window chrome: minimize / maximize / close ──────────────

    private void MinimizeButton_Click(object sender, MouseButtonEventArgs e)
    {
        MinimizeRequested?.Invoke();
        e.Handled = true;
    }

    private void MaximizeButton_Click(object sender, MouseButtonEventArgs e)
    {
        MaximizeRequested?.Invoke();
        e.Handled = true;
    }

    private void CloseButton_Click(object sender, MouseButtonEventArgs e)
    {
        CloseRequested?.Invoke();
        e.Handled = true;
    }

    // ── Empty area: context menu, double-click maximize / drag ──

    private void EmptyArea_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
    {
        var original = e.OriginalSource as FrameworkElement;
        if (original == null) return;
        // Right-clicks on tabs or window buttons are ignored, so the menu opens only over empty
        // bar space.
        if (IsChildOfTabItem(original) || IsChildOfButton(original)) return;

        // Taken from this control's resources by key; if the key is missing or is not a
        // ContextMenu, nothing opens.
        var menu = Resources["TabBarContextMenu"] as ContextMenu;
        if (menu == null) return;
        menu.PlacementTarget = this;
        menu.IsOpen = true;
        e.Handled = true;
    }

    private void ChangeWorkspace_Click(object sender, RoutedEventArgs e)
    {
        ChangeWorkspaceRequested?.Invoke();
        e.Handled = true;
    }

    private void ReturnToWelcome_Click(object sender, RoutedEventArgs e)
    {
        ReturnToWelcomeRequested?.Invoke();
        e.Handled = true;
    }

    private void OpenSettings_Click(object sender, RoutedEventArgs e)
    {
        OpenSettingsRequested?.Invoke();
        e.Handled = true;
    }

    private void SettingsButton_Click(object sender, MouseButtonEventArgs e)
    {
        // Raises the same event as the context-menu Settings item.
        OpenSettingsRequested?.Invoke();
        e.Handled = true;
    }

    private void EmptyArea_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        var original = e.OriginalSource as FrameworkElement;
        if (original == null) return;
        if (IsChildOfTabItem(original) || IsChildOfButton(original)) return;

        // The second press of a double-click maximizes and returns without queuing a window drag.
        if (e.ClickCount == 2)
        {
            MaximizeRequested?.Invoke();
            return;
        }

        if (e.ClickCount == 1)
        {
            var window = Window.GetWindow(this);
            if (window != null)
            {
                // DragMove is deferred to Input priority so it runs after the current press is
                // handled; re-checking the button skips it when the button was already released,
                // since DragMove needs the left button held.
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, () =>
                {
                    if (Mouse.LeftButton == MouseButtonState.Pressed)
                    {
                        window.DragMove();
                    }
                });
            }
        }
    }

    // ══ Internal helpers ════════════════════════════════════════

    private void RefreshActiveState()
    {
        // Sets the Tag of each generated ContentPresenter to "Active" for the active tab and to
        // null for the rest.
        for (int i = 0; i < TabItemsControl.Items.Count; i++)
        {
            var container = TabItemsControl.ItemContainerGenerator.ContainerFromIndex(i) as ContentPresenter;
            if (container == null) continue;
            var tab = TabItemsControl.Items[i] as TabItemModel;
            container.Tag = tab == _activeTab ? "Active" : null;
        }
    }

    /// <summary>
    /// Given a point in TabBar's coordinate space, find which TabItemModel is there.
    /// </summary>
    private TabItemModel? FindTabAtPosition(Point position)
    {
        for (int i = 0; i < TabItemsControl.Items.Count; i++)
        {
            var container = TabItemsControl.ItemContainerGenerator.ContainerFromIndex(i) as ContentPresenter;
            if (container == null) continue;

            // The bounds are the container's top-left corner mapped into TabBar space plus its
            // rendered size; the first container in item order that contains the point wins.
            var bounds = new Rect(
                container.TranslatePoint(new Point(0, 0), this),
                new Size(container.ActualWidth, container.ActualHeight));

            if (bounds.Contains(position))
                return TabItemsControl.Items[i] as TabItemModel;
        }
        return null;
    }

    /// <summary>
    /// Show/hide the MemoryLabel and CloseBtn inside a tab Border on hover.
    /// These elements must have x:Name="MemoryLabel" and x:Name="CloseBtn".
    /// </summary>
    private static void SetHoverElementsVisibility(FrameworkElement tabBorder, Visibility vis)
    {
        // Find by x:Name in the visual tree
        var memoryLabel = FindChild<TextBlock>(tabBorder, "MemoryLabel");
        var closeBtn = FindChild<Border>(tabBorder, "CloseBtn");

        // A template without either named element is skipped silently, with no exception.
        if (memoryLabel != null)
            memoryLabel.Visibility = vis;
        if (closeBtn != null)
            closeBtn.Visibility = vis;
    }

    /// <summary>Recursively find a child element by name.</summary>
    private static T? FindChild<T>(DependencyObject parent, string name) where T : FrameworkElement
    {
        // Depth-first search: each child is checked before its subtree, so the first match in
        // visual order is returned.
        int childCount = VisualTreeHelper.GetChildrenCount(parent);
        for (int i = 0; i < childCount; i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T fe && fe.Name == name) return fe;

            var found = FindChild<T>(child, name);
            if (found != null) return found;
        }
        return null;
    }

    private bool IsChildOfTabItem(DependencyObject element)
    {
        // Non-null exactly when the element sits inside one of the item containers generated for
        // TabItemsControl.
        return ItemsControl.ContainerFromElement(TabItemsControl, element) != null;
    }

    /// <summary>
    /// Names of Border elements treated as buttons; CloseBtn is included, so the close glyph inside
    /// a tab also blocks empty-area handling.
    /// </summary>
    private static readonly string[] _knownButtonNames =
        { "MinimizeBtn", "MaximizeBtn", "CloseWindowBtn", "CloseBtn", "ReplayToggleBtn" };

    private static bool IsChildOfButton(DependencyObject element)
    {
        var current = element;
        while (current != null)
        {
            // Walks from the element up to the visual root; only Border elements are matched by
            // name.
            if (current is Border b && b.Name != null &&
                Array.IndexOf(_knownButtonNames, b.Name) >= 0)
                return true;
            current = VisualTreeHelper.GetParent(current);
        }
        return false;
    }

    private static Color ColorFromHex(string hex)
    {
        return (Color)ColorConverter.ConvertFromString(hex);
    }
}
