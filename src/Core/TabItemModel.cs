using System;
using System.Windows.Media;

namespace TorteFen.Core;

/// <summary>Lifecycle state of a tab's IDE, as the status bar and MainWindow read it.</summary>
public enum TabState
{
    Empty = 0,
    Loading,
    SlowStartup,
    Active,
    Warm,
    Suspended,
    Evicted,
    Crashed,
}

/// <summary>One tool tab of the tab bar: the tool it launches and its embedding state.</summary>
public sealed class TabItemModel
{
    public Guid Id { get; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public string? ExePath { get; set; }
    public string? AppUserModelId { get; set; }
    public Color AccentColor { get; set; }
    public TabState State { get; set; }
    public string? WorkspacePath { get; set; }
    public IntPtr ContainerHwnd { get; set; }
    public int TitleBarOffset { get; set; }
    public DateTime LastActiveTime { get; set; }
}
