using System.Text.Json.Nodes;
using TorteFen.Process;
using Xunit;

namespace TorteFen.Tests.Windows;

public class IdeWorkspaceStateOverrideTests
{
    private const string Codex = "OpenAI.Codex_2p2nqsd0c76g0!App";
    private const string Claude = "Claude_pzs8sxrjxfjjc!Claude";
    private const string Workspace = "/work/project";

    private static string[] Strings(JsonNode? array) =>
        array!.AsArray().Select(n => n!.GetValue<string>()).ToArray();

    [Fact]
    public void CodexStateIsCreatedOnFirstRun()
    {
        using var home = new TestHome();
        IdeWorkspaceStateOverride.TryOverride(Codex, Workspace);

        var state = JsonNode.Parse(File.ReadAllText(Path.Combine(home.Path, ".codex", ".codex-global-state.json")))!;
        Assert.Equal(new[] { Workspace }, Strings(state["active-workspace-roots"]));
        Assert.Equal(new[] { Workspace }, Strings(state["electron-saved-workspace-roots"]));
    }

    [Fact]
    public void CodexStatePinsTheWorkspaceKeepsOtherKeysAndBacksUp()
    {
        using var home = new TestHome();
        var path = Path.Combine(home.Dir(".codex"), ".codex-global-state.json");
        var original = """{"active-workspace-roots":["/a","/b"],"electron-saved-workspace-roots":["/a"],"theme":"dark"}""";
        File.WriteAllText(path, original);

        IdeWorkspaceStateOverride.TryOverride(Codex, Workspace);

        var state = JsonNode.Parse(File.ReadAllText(path))!;
        Assert.Equal(new[] { Workspace }, Strings(state["active-workspace-roots"]));
        Assert.Equal(new[] { "/a", Workspace }, Strings(state["electron-saved-workspace-roots"]));
        Assert.Equal("dark", state["theme"]!.GetValue<string>());
        Assert.Equal(original, File.ReadAllText(path + ".tortefen-bak"));

        // Already pinned: no second write, so no fresh backup either.
        File.Delete(path + ".tortefen-bak");
        IdeWorkspaceStateOverride.TryOverride(Codex, Workspace.ToUpperInvariant());
        Assert.False(File.Exists(path + ".tortefen-bak"));
    }

    [Fact]
    public void MalformedCodexStateIsLeftAlone()
    {
        using var home = new TestHome();
        var path = Path.Combine(home.Dir(".codex"), ".codex-global-state.json");
        File.WriteAllText(path, "{ not json");

        IdeWorkspaceStateOverride.TryOverride(Codex, Workspace);

        Assert.Equal("{ not json", File.ReadAllText(path));
    }

    [Fact]
    public void ClaudeConfigTrustsTheWorkspaceOnceAndIsNeverCreated()
    {
        using var home = new TestHome();
        var dir = Path.Combine(home.Path, ".config", "Claude");
        var path = Path.Combine(dir, "claude_desktop_config.json");

        IdeWorkspaceStateOverride.TryOverride(Claude, Workspace);
        Assert.False(File.Exists(path));

        Directory.CreateDirectory(dir);
        File.WriteAllText(path, """{"mcpServers":{}}""");
        IdeWorkspaceStateOverride.TryOverride(Claude, Workspace);
        IdeWorkspaceStateOverride.TryOverride(Claude, Workspace);

        var config = JsonNode.Parse(File.ReadAllText(path))!;
        Assert.Equal(new[] { Workspace }, Strings(config["preferences"]!["localAgentModeTrustedFolders"]));
        Assert.NotNull(config["mcpServers"]);
    }
}
