using System.Runtime.Loader;
using TorteFen.Core;
using TorteFen.Sync;
using Xunit;

namespace TorteFen.Tests.Sync;

public class SyncFaultTests
{
    private const string LongReply = "I updated the parser so that blank lines are skipped and added a test for it.";

    private static string Event(object payload) =>
        System.Text.Json.JsonSerializer.Serialize(new { timestamp = "2026-01-02T10:00:00Z", type = "event_msg", payload });

    [Fact]
    public void PullSliceIsCappedAndItsStatusFilesAndCodeLinesComeFromTheHandedOffTurns()
    {
        var events = ConversationSummarizer.ParseJsonl(new List<string>
        {
            Event(new { type = "user_message", message = "Fix the parser" }),
            Event(new { type = "task_complete" }),
            Event(new { type = "user_message", message = "Rename the module" }),
            Event(new { type = "user_message", message = "Split the index" }),
            Event(new { type = "agent_message", message = LongReply + "\n```ts\nexport {};\nexport {};\n```" }),
            Event(new { type = "patch_apply_end", success = true, changes = new Dictionary<string, object>
            {
                ["src/server/index.ts"] = new { type = "update" }, ["src/client/index.ts"] = new { type = "add" },
            } }),
            Event(new { type = "user_message", message = "Run the tests" }),
            Event(new { type = "exec_command_end", command = new[] { "bash", "-c", "npm test" }, exit_code = 1 }),
            Event(new { type = "turn_aborted" }),
        });

        var summary = ConversationSummarizer.Summarize(events, "Codex", TimeSpan.Zero, 2, 1, null);

        Assert.Equal(new[] { "Split the index", "Run the tests" }, summary.Turns.Select(t => t.UserMessage));
        Assert.Equal("Blocked", summary.Status);
        Assert.Equal(new[] { "index.ts", "index.ts" }, summary.AggregateFilesTouched);
        Assert.EndsWith("[Code: 2 lines]", summary.Turns[0].AssistantMessages[0]);
    }

    [Fact]
    public void LoadKeepsTheLaterOfCustomToolsDifferingInCaseAndTheRestOfTheConfig()
    {
        using var home = new TestHome();
        File.WriteAllText(Path.Combine(home.Dir(".tortefen"), "config.json"),
            """{"recentWorkspaces":["/w/a"],"customToolPaths":{"Zed":"/opt/old/zed","zed":"/opt/zed"}}""");
        // AppConfig fixes its config path on first use, so a fresh copy reads this HOME's file.
        var alc = new AssemblyLoadContext("config", isCollectible: true);
        var type = alc.LoadFromAssemblyPath(typeof(AppConfig).Assembly.Location).GetType(typeof(AppConfig).FullName!)!;
        dynamic config = type.GetMethod(nameof(AppConfig.Load))!.Invoke(null, null)!;
        alc.Unload();

        Assert.Equal(new[] { "/w/a" }, (List<string>)config.RecentWorkspaces);
        Assert.Equal("/opt/zed", (string)config.CustomToolPaths["ZED"]);
        Assert.Equal(1, (int)config.CustomToolPaths.Count);
    }
}
