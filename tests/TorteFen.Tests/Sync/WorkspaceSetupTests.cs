using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;
using TorteFen.Core;
using TorteFen.Sync;
using Xunit;

namespace TorteFen.Tests.Sync;

public class WorkspaceSetupTests
{
    private const string MarkerStart = "<!-- TorteFen START";

    private static List<DetectedTool> Tools(params string[] names) =>
        names.Select(n => new DetectedTool { Name = n, IsInstalled = true }).ToList();

    [Fact]
    public void RulesGeneratorWritesFreshAgentsMdAndInjectsIntoExistingOnceOnly()
    {
        using var home = new TestHome();
        var fresh = home.Dir("fresh");
        RulesGenerator.EnsureRules(fresh, Tools("Codex", "Cursor"));
        Assert.StartsWith(MarkerStart, File.ReadAllText(Path.Combine(fresh, "AGENTS.md")));
        Assert.True(File.Exists(Path.Combine(fresh, ".cursor", "rules", "tortefen-sync.mdc")));
        Assert.False(File.Exists(Path.Combine(fresh, "CLAUDE.md")));

        var ws = home.Dir("ws");
        var agents = Path.Combine(ws, "AGENTS.md");
        File.WriteAllText(agents, "# My rules\nKeep tabs.\n");
        File.WriteAllText(Path.Combine(ws, ".gitignore"), "bin/");
        var tools = new List<DetectedTool>
        {
            new() { Name = "Antigravity", IsInstalled = true },
            new() { Name = "Claude Code", IsInstalled = false },
            new() { Name = "Windsurf", IsInstalled = true, IsCustom = true },
        };
        RulesGenerator.EnsureRules(ws, tools);
        File.AppendAllText(agents, "\nMine below.\n");
        RulesGenerator.EnsureRules(ws, tools);

        var text = File.ReadAllText(agents);
        Assert.StartsWith("# My rules\nKeep tabs.\n", text);
        Assert.Single(text.Split(MarkerStart)[1..]);
        Assert.EndsWith("Mine below.\n", text);
        Assert.False(File.Exists(Path.Combine(ws, "CLAUDE.md")));
        Assert.False(Directory.Exists(Path.Combine(ws, ".windsurf")));
        Assert.Equal(new[] { "bin/", ".tortefen/" }, File.ReadAllLines(Path.Combine(ws, ".gitignore")));
    }

    [Fact]
    public void McpConfigWritersKeepSiblingEntriesAndRewriteOnlyTheirOwn()
    {
        using var home = new TestHome();
        var ws = home.Dir("ws");
        var cursorJson = Path.Combine(home.Dir("ws/.cursor"), "mcp.json");
        File.WriteAllText(cursorJson, """
            {
              // user servers
              "mcpServers": { "other": { "command": "python", "args": ["srv.py"] } },
              "theme": "dark",
            }
            """);
        var shim = Path.Combine(ws, ".tortefen", "mcp-server", "index.js");
        McpServerProvisioner.RegisterJsonEntry(cursorJson, "mcpServers", "tortefen", shim, "test");

        var root = JsonNode.Parse(File.ReadAllText(cursorJson))!;
        Assert.Equal("python", (string?)root["mcpServers"]!["other"]!["command"]);
        Assert.Equal("dark", (string?)root["theme"]);
        Assert.Equal("node", (string?)root["mcpServers"]!["tortefen"]!["command"]);
        Assert.Equal(shim, (string?)root["mcpServers"]!["tortefen"]!["args"]![0]);

        var toml = Path.Combine(home.Dir(".codex"), "config.toml");
        File.WriteAllText(toml, "model = \"o3\"\n\n[mcp_servers.tortefen]\ncommand = \"old\"\n\n[mcp_servers.other]\ncommand = \"x\"\n");
        McpServerProvisioner.RegisterCodexTomlEntry(toml, "/srv/index.js");
        McpServerProvisioner.RegisterCodexTomlEntry(toml, "/srv/index.js");

        var nl = Environment.NewLine;
        Assert.Equal(
            $"model = \"o3\"\n\n[mcp_servers.tortefen]{nl}command = \"node\"{nl}args = [\"/srv/index.js\"]{nl}[mcp_servers.other]\ncommand = \"x\"\n",
            File.ReadAllText(toml));
    }

    [Fact]
    public async Task ContextTrackerSeesCreatedFileSkipsIgnoredFoldersAndContextLoggerWritesIt()
    {
        using var home = new TestHome();
        // A folder named like an ignored one above the workspace doesn't hide it.
        var ws = home.Dir("bin/ws");
        home.Dir("bin/ws/node_modules");
        using var tracker = new ContextTracker(ws);
        tracker.StartTracking("Codex");

        File.WriteAllText(Path.Combine(ws, "node_modules", "dep.js"), "x");
        File.WriteAllText(Path.Combine(ws, "notes.txt"), "hello");
        for (var i = 0; i < 100 && tracker.ChangeCount == 0; i++) await Task.Delay(20);
        var changes = tracker.StopTracking();

        var created = changes.First(c => c.Action == "created");
        Assert.Equal((Path.Combine(ws, "notes.txt"), "Codex"), (created.FilePath, created.ActiveIde));
        Assert.DoesNotContain(changes, c => c.FilePath.Contains("node_modules"));

        var logger = new ContextLogger(ws);
        logger.WriteAutoEntry(changes, "Codex", TimeSpan.FromMinutes(3));
        Assert.StartsWith(Path.Combine(home.Path, ".tortefen", "context-logs"), logger.LogPath);
        var log = File.ReadAllText(logger.LogPath);
        Assert.Contains("[AUTO] Codex — 3 min", log);
        Assert.Contains("Files created:" + Environment.NewLine + "  - notes.txt", log);
    }

    [Fact]
    public void CursorMcpEnableProbeFindsTheWorkspacesApprovedEntry()
    {
        using var home = new TestHome();
        var ws = home.Dir("proj");
        Assert.False(CursorMcpEnableProbe.IsTortefenApproved(ws));

        var db = Path.Combine(home.Dir(".config/Cursor/User/globalStorage"), "state.vscdb");
        void Store(string json)
        {
            using var conn = new SqliteConnection("Data Source=" + db);
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "CREATE TABLE IF NOT EXISTS ItemTable (key TEXT UNIQUE, value BLOB); " +
                              "INSERT OR REPLACE INTO ItemTable VALUES ('cursor/approvedProjectMcpServers', $v)";
            cmd.Parameters.AddWithValue("$v", System.Text.Encoding.UTF8.GetBytes(json));
            cmd.ExecuteNonQuery();
        }

        Store("""["project-0-other-tortefen:abc"]""");
        Assert.False(CursorMcpEnableProbe.IsTortefenApproved(ws));
        Store("""["project-0-other-tortefen:abc", "project-0-proj-tortefen:9f1"]""");
        Assert.True(CursorMcpEnableProbe.IsTortefenApproved(ws));
        SqliteConnection.ClearAllPools();
    }
}
