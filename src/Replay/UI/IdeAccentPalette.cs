using System.Windows.Media;

namespace TorteFen.Replay.UI;

/// <summary>
/// Accent colour and display name of the IDE that produced a turn, from the parsers' IDE tags
/// ("claude-code", "codex", "cursor", "antigravity") and the Copilot relabel ("VS Code (Copilot)").
/// </summary>
public static class IdeAccentPalette
{
    public static Color Resolve(string ideName) => Key(ideName) switch
    {
        "copilot"     => Color.FromRgb(0x00, 0x7A, 0xCC),
        "claude"      => Color.FromRgb(0xD9, 0x77, 0x57),
        "codex"       => Color.FromRgb(0x10, 0xA3, 0x7F),
        "cursor"      => Color.FromRgb(0x9C, 0xB7, 0xE6),
        "antigravity" => Color.FromRgb(0x42, 0x85, 0xF4),
        _             => Color.FromRgb(0x88, 0x88, 0x88),
    };

    public static string DisplayName(string ideName) => Key(ideName) switch
    {
        "copilot"     => "VS Code (Copilot)",
        "claude"      => "Claude Code",
        "codex"       => "Codex",
        "cursor"      => "Cursor",
        "antigravity" => "Antigravity",
        _             => string.IsNullOrWhiteSpace(ideName) ? "Unknown" : ideName,
    };

    /// <summary>Copilot first: its relabelled turns come from the Claude Code parser.</summary>
    private static string Key(string? ideName)
    {
        foreach (var key in new[] { "copilot", "claude", "codex", "cursor", "antigravity" })
            if (ideName?.Contains(key, StringComparison.OrdinalIgnoreCase) == true) return key;
        return string.Empty;
    }
}
