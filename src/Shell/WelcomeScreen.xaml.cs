/*
 * Drives a two-step launch screen: the first panel shows detected tools as cards, and the second
 * offers a folder picker and up to five recent workspaces. Refresh stores the config that the
 * folder prompt, recent-item cleanup and tool removal all read, and it resets the view to the
 * first panel. Clicking an installed tool's card records it as the selected tool and cross-fades
 * to the second panel, and Back clears the selection and fades back. Both workspace routes end by
 * raising WorkspaceSelected with a folder that existed when it was checked. Removing a custom tool
 * saves the change and raises CustomToolsChanged.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using TorteFen.Core;

namespace TorteFen.Shell;

/// <summary>
/// Full-screen welcome experience shown on launch or when closing a workspace.
/// Step 1 picks a tool; step 2 picks a workspace folder or a recent workspace.
/// </summary>
public partial class WelcomeScreen : UserControl
{
    /// <summary>
    /// Stays null until Refresh runs, so the handlers that read or edit the config either check for
    /// null or use null-conditional access.
    /// </summary>
    private AppConfig? _config;
    private DetectedTool? _selectedTool;

    /// <summary>
    /// Both collections are bound as ItemsSource once in the constructor, so Refresh clears and
    /// refills these same instances rather than replacing them.
    /// </summary>
    private readonly ObservableCollection<string> _recentWorkspaces = new();
    private readonly ObservableCollection<DetectedTool> _tools = new();

    public DetectedTool? SelectedTool => _selectedTool;

    /// <summary>
    /// Raised after the user picks a workspace path (folder selection or recent workspace).
    /// </summary>
    public event Action<string>? WorkspaceSelected;

    /// <summary>Raised after the user removes a custom tool.</summary>
    public event Action? CustomToolsChanged;

    public WelcomeScreen()
    {
        InitializeComponent();
        IdeGrid.ItemsSource = _tools;
        RecentList.ItemsSource = _recentWorkspaces;
    }

    public void Refresh(AppConfig config, List<DetectedTool> detectedTools)
    {
        _config = config;
        // A refresh always leaves no tool chosen, which matches the first panel it shows.
        _selectedTool = null;

        // Reset to step 1. The fade-out to step 2 holds the panel's opacity at 0 and would
        // override the value set below, so that animation is removed first.
        IdeSelectionPanel.BeginAnimation(OpacityProperty, null);
        IdeSelectionPanel.Visibility = Visibility.Visible;
        IdeSelectionPanel.Opacity = 1;
        ProjectSelectionPanel.Visibility = Visibility.Collapsed;

        // Populate tools
        _tools.Clear();
        foreach (var tool in detectedTools)
        {
            // Icons are extracted only for installed tools that have no icon yet, and the result
            // is stored on the tool object. A tool passed to a later Refresh therefore skips
            // extraction, while a failed extraction stores null and is tried again next time.
            if (tool.IsInstalled && tool.IconSource == null)
            {
                tool.IconSource = ExtractAppIcon(tool.ExePath);
            }
            _tools.Add(tool);
        }

        // Populate recents
        _recentWorkspaces.Clear();
        // Only the first five configured entries are listed; with eight stored paths, the last
        // three are not shown.
        foreach (var recent in config.RecentWorkspaces.Take(5))
        {
            _recentWorkspaces.Add(recent);
        }

        Debug.WriteLine($"[WelcomeScreen] Refreshed: {_tools.Count} tools, {_recentWorkspaces.Count} recent");
    }

    private void IdeCard_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement element || element.Tag is not DetectedTool tool)
            return;

        // The click is marked handled before the installed check, so a card for an uninstalled
        // tool takes the click without changing panels.
        e.Handled = true;

        if (!tool.IsInstalled)
            return;

        _selectedTool = tool;
        ShowProjectSelection(tool);
    }

    /// <summary>Transition to Step 2 — project selection with open folder button.</summary>
    private void ShowProjectSelection(DetectedTool tool)
    {
        // Update the header to show the selected IDE
        if (tool.IconSource != null)
        {
            SelectedIdeIcon.Source = tool.IconSource;
            SelectedIdeIcon.Visibility = Visibility.Visible;
            SelectedIdeFallback.Visibility = Visibility.Collapsed;
        }
        else
        {
            SelectedIdeIcon.Visibility = Visibility.Collapsed;
            SelectedIdeFallback.Background = new SolidColorBrush(tool.AccentColor);
            SelectedIdeInitial.Text = tool.Initial;
            SelectedIdeFallback.Visibility = Visibility.Visible;
        }

        SelectedIdeName.Text = tool.Name;
        SelectedIdeDetail.Text = tool.DetailLine;

        // Show/hide recent section
        RecentHeader.Visibility = _recentWorkspaces.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        NavigateToPanel(ProjectSelectionPanel, IdeSelectionPanel);
    }

    private void BackButton_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        _selectedTool = null;
        NavigateToPanel(IdeSelectionPanel, ProjectSelectionPanel);
    }

    private void NavigateToPanel(UIElement show, UIElement hide)
    {
        var duration = new Duration(TimeSpan.FromMilliseconds(150));
        var ease = new QuadraticEase { EasingMode = EasingMode.EaseInOut };
        // At first only the outgoing panel is animated. The incoming panel is shown at opacity 0
        // and faded in from the Completed handler, so the two 150 ms fades run one after the
        // other, about 300 ms in total, and never overlap.
        var fadeOut = new DoubleAnimation(1, 0, duration) { EasingFunction = ease };

        fadeOut.Completed += (_, _) =>
        {
            // The finished fade-out keeps holding the hidden panel's opacity at 0, which is why
            // Refresh removes that animation before setting the first panel's opacity back to 1.
            hide.Visibility = Visibility.Collapsed;
            show.Opacity = 0;
            show.Visibility = Visibility.Visible;
            var fadeIn = new DoubleAnimation(0, 1, duration) { EasingFunction = ease };
            show.BeginAnimation(OpacityProperty, fadeIn);
        };

        hide.BeginAnimation(OpacityProperty, fadeOut);
    }

    /// <summary>
    /// Extract the Win32 app icon (.exe embedded large icon) and convert to BitmapSource.
    /// Returns null when extraction fails; callers should fall back to initial-letter circle.
    /// </summary>
    private static BitmapSource? ExtractAppIcon(string? exePath)
    {
        if (string.IsNullOrEmpty(exePath)) return null;
        try
        {
            using var icon = System.Drawing.Icon.ExtractAssociatedIcon(exePath);
            if (icon == null) return null;

            var source = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(
                icon.Handle,
                System.Windows.Int32Rect.Empty,
                BitmapSizeOptions.FromEmptyOptions());
            // Freezing makes the bitmap read-only so WPF can share it across threads; the Icon
            // object is disposed when the using scope ends.
            source.Freeze();
            return source;
        }
        catch (System.Exception ex)
        {
            // Any failure, such as a missing file, is logged and returns null, and
            // ShowProjectSelection then shows the accent-colored initial instead.
            Debug.WriteLine($"[WelcomeScreen] Icon extraction failed for {exePath}: {ex.Message}");
            return null;
        }
    }

    private void OpenFolderButton_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        PromptForWorkspace();
    }

    private void PromptForWorkspace()
    {
        var dialog = new OpenFolderDialog
        {
            Title = "Choose a workspace folder",
            Multiselect = false
        };

        // The last workspace is used as the starting folder only if it still exists; otherwise the
        // dialog opens at its own default location.
        var last = _config?.LastWorkspacePath;
        if (last != null && Directory.Exists(last))
        {
            dialog.InitialDirectory = last;
        }

        // ShowDialog returns a nullable bool, so both a cancel (false) and null return here
        // without raising the event.
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;

        var path = dialog.FolderName;
        // The chosen path is checked again, and an empty or missing folder is logged and dropped
        // without raising WorkspaceSelected.
        if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
        {
            Debug.WriteLine($"[WelcomeScreen] Picked path invalid: {path}");
            return;
        }

        Debug.WriteLine($"[WelcomeScreen] Workspace picked: {path}");
        WorkspaceSelected?.Invoke(path);
    }

    private void RecentItem_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement element || element.Tag is not string path)
            return;

        e.Handled = true;

        // A stale entry is removed from the config, the config is saved, and the entry leaves the
        // visible list, with the header hidden once no recents remain. The warning is shown even
        // when no config is loaded.
        if (!Directory.Exists(path))
        {
            Debug.WriteLine($"[WelcomeScreen] Recent workspace no longer exists: {path}");
            if (_config != null)
            {
                _config.RemoveRecentWorkspace(path);
                _config.Save();
                _recentWorkspaces.Remove(path);
                RecentHeader.Visibility = _recentWorkspaces.Count > 0
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }
            MessageBox.Show(Window.GetWindow(this), $"Folder no longer exists:\n{path}",
                "Workspace missing", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        Debug.WriteLine($"[WelcomeScreen] Recent workspace picked: {path}");
        WorkspaceSelected?.Invoke(path);
    }

    private void RemoveCustomTool_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement element || element.Tag is not DetectedTool tool)
            return;

        e.Handled = true;
        // Built-in tools and clicks that arrive before Refresh are ignored, though the click is
        // still marked handled.
        if (_config == null || !tool.IsCustom) return;

        var result = MessageBox.Show(
            Window.GetWindow(this),
            $"Remove custom tool \"{tool.Name}\"?",
            "Remove tool",
            MessageBoxButton.OKCancel,
            MessageBoxImage.Question);

        if (result != MessageBoxResult.OK) return;

        // Removal matches by name. The config is saved before the detector cache is invalidated
        // and before CustomToolsChanged is raised, so a handler that runs detection again works
        // from the saved tool list.
        _config.RemoveCustomTool(tool.Name);
        _config.Save();
        InstalledToolDetector.InvalidateCache();
        Debug.WriteLine($"[WelcomeScreen] Custom tool removed: {tool.Name}");
        CustomToolsChanged?.Invoke();
    }
}
