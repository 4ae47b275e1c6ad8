using TorteFen.Core;
using Xunit;

namespace TorteFen.Tests.Shell;

public class InstalledToolDetectorTests
{
    [Fact]
    public void ListsCustomToolsAndReDetectsAfterInvalidation()
    {
        using var home = new TestHome();
        var exe = Path.Combine(home.Dir("tools"), "mytool.exe");
        File.WriteAllText(exe, "");
        var config = new AppConfig();
        config.AddCustomTool("My Tool", exe);
        config.AddCustomTool("Gone", Path.Combine(home.Path, "missing.exe"));

        InstalledToolDetector.InvalidateCache();
        var tools = InstalledToolDetector.DetectTools(config, userInitiated: false);

        // The built-in tools come first under RulesGenerator's names, installed or not.
        Assert.Equal(new[] { "Cursor", "VS Code (Copilot)", "Windsurf", "Antigravity", "Codex", "Claude Code" },
            tools.Where(t => !t.IsCustom).Select(t => t.Name));
        var mine = Assert.Single(tools, t => t.Name == "My Tool");
        Assert.True(mine.IsCustom);
        Assert.True(mine.IsInstalled);
        Assert.Equal(exe, mine.ExePath);
        Assert.False(Assert.Single(tools, t => t.Name == "Gone").IsInstalled);

        // Cached until invalidated (or a user-initiated call).
        config.RemoveCustomTool("My Tool");
        Assert.Contains(InstalledToolDetector.DetectTools(config, userInitiated: false), t => t.Name == "My Tool");
        InstalledToolDetector.InvalidateCache();
        Assert.DoesNotContain(InstalledToolDetector.DetectTools(config, userInitiated: false), t => t.Name == "My Tool");
        config.AddCustomTool("Again", exe);
        Assert.Contains(InstalledToolDetector.DetectTools(config, userInitiated: true), t => t.Name == "Again");
    }
}
