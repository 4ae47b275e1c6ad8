using System.Windows.Media;

namespace TorteFen.Core;

/// <summary>
/// An IDE the Welcome screen offers and the workspace opens as a tab. Names match
/// RulesGenerator's: "Codex", "Antigravity", "Claude Code", "VS Code (Copilot)", "Cursor",
/// "Windsurf"; custom tools carry the name the user gave.
/// </summary>
public sealed class DetectedTool
{
    public string Name { get; init; } = string.Empty;
    public string? ExePath { get; init; }
    /// <summary>Set for MSIX-packaged IDEs, which are launched by activation.</summary>
    public string? AppUserModelId { get; init; }
    public Color AccentColor { get; init; }
    public bool IsInstalled { get; init; }
    public bool IsCustom { get; init; }
    /// <summary>Filled by the Welcome screen from the executable's icon.</summary>
    public ImageSource? IconSource { get; set; }

    /// <summary>The letter shown on the card when there is no icon.</summary>
    public string Initial => Name.Length > 0 ? char.ToUpperInvariant(Name[0]).ToString() : "?";

    public string DetailLine => IsCustom ? "Custom tool" : IsInstalled ? "Installed" : "Not installed";
}
