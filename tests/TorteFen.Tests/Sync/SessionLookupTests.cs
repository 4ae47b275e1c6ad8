using TorteFen.Sync;
using TorteFen.Sync.Antigravity;
using Xunit;

namespace TorteFen.Tests.Sync;

public class SessionLookupTests
{
    private static string Line(object o) => System.Text.Json.JsonSerializer.Serialize(o);

    private static string ClaudeUser(string cwd, string text, int minute) =>
        Line(new { type = "user", cwd, timestamp = $"2026-01-02T{10 + minute / 60:00}:{minute % 60:00}:00Z", message = new { role = "user", content = text } });

    private static string CodexDay(TestHome home, DateTime day) => home.Dir($".codex/sessions/{day:yyyy}/{day:MM}/{day:dd}");

    private static string CodexRollout(string dir, string name, string cwd, string message, DateTime lastWrite)
    {
        var file = Path.Combine(dir, name);
        File.WriteAllLines(file, new[]
        {
            Line(new { type = "session_meta", payload = new { cwd } }),
            Line(new { type = "event_msg", payload = new { type = "user_message", message } }),
        });
        File.SetLastWriteTimeUtc(file, lastWrite);
        return file;
    }

    [Fact]
    public void CopilotLookupTakesOnlyTheStorageFolderOfTheWorkspaceItself()
    {
        using var home = new TestHome();
        var ws = home.Dir("proj/shop-api");
        var storage = home.Dir(".config/Code/User/workspaceStorage");
        string Transcript(string hash, string folder, DateTime lastWrite)
        {
            File.WriteAllText(Path.Combine(home.Dir($"{storage}/{hash}"), "workspace.json"), Line(new { folder = "file://" + folder }));
            var file = Path.Combine(home.Dir($"{storage}/{hash}/GitHub.copilot-chat/transcripts"), "t.jsonl");
            File.WriteAllText(file, "{}\n");
            File.SetLastWriteTimeUtc(file, lastWrite);
            return file;
        }
        var own = Transcript("a1", ws, DateTime.UtcNow.AddHours(-1));
        Transcript("b2", ws + "-v2", DateTime.UtcNow);

        Assert.Equal(own, SessionReader.FindLatestSessionFile("VS Code (Copilot)", ws));
    }

    [Fact]
    public async Task SessionsAndCascadesOfAParentFolderAreNotTheWorkspaces()
    {
        using var home = new TestHome();
        var proj = home.Dir("proj");
        var ws = home.Dir("proj/shop-api");
        var claude = Path.Combine(home.Dir(".claude/projects/p"), "s.jsonl");
        File.WriteAllLines(claude, new[]
        {
            ClaudeUser(proj, "Tidy the monorepo", 0),
            ClaudeUser(Path.Combine(ws, "src"), "Add the orders route", 1),
        });
        Assert.Equal(new[] { "Add the orders route" }, SessionReader.ReadLastMessages("Claude Code", ws).Select(m => m.Content));
        // The replay timeline reads the same lines through its own filter.
        Assert.Single(new TorteFen.Replay.Adapters.ClaudeCodeDetailParser(ws).ReadNewEntries(claude, 0, out _));

        var day = CodexDay(home, DateTime.Now);
        var inside = CodexRollout(day, "rollout-1.jsonl", ws, "Fix the build", DateTime.UtcNow.AddMinutes(-5));
        CodexRollout(day, "rollout-2.jsonl", proj, "Bump all versions", DateTime.UtcNow);
        Assert.Equal(inside, SessionReader.FindLatestSessionFile("Codex", ws));
        Assert.Equal(new[] { inside }, new TorteFen.Replay.Adapters.CodexDetailParser().GetSessionPaths(ws));

        var brain = home.Dir("brain");
        var logs = home.Dir($"{brain}/cascade-0001/.system_generated/logs");
        File.WriteAllLines(Path.Combine(logs, "transcript.jsonl"), new[]
        {
            Line(new { type = "USER_INPUT", created_at = "2026-01-02T10:00:00Z", content = "<USER_REQUEST>What is in code?</USER_REQUEST>" }),
            Line(new { type = "PLANNER_RESPONSE", created_at = "2026-01-02T10:00:30Z", content = "Listing it.",
                tool_calls = new[] { new { name = "list_dir", args = new { DirectoryPath = Line(home.Dir("code")) } } } }),
        });
        AntigravityTranscriptLocator.BrainRootsOverrideForTest = new[] { brain };
        AntigravityWorkspaceResolver.ClearCachesForTest();
        try
        {
            Assert.Null(await new AntigravitySessionReader(home.Dir("code/shop")).TryReadHandoffMarkdownAsync(new RenderOptions()));
        }
        finally
        {
            AntigravityTranscriptLocator.BrainRootsOverrideForTest = null;
        }
    }

    [Fact]
    public void ResumedCodexRolloutInAnOlderDayFolderIsFoundWhenWrittenLast()
    {
        using var home = new TestHome();
        var ws = home.Dir("proj/shop-api");
        var older = CodexDay(home, DateTime.Now.AddDays(-3));
        var resumed = CodexRollout(older, "rollout-old.jsonl", ws, "Resume the refactor", DateTime.UtcNow);
        Assert.Equal(resumed, SessionReader.FindLatestSessionFile("Codex", ws));

        var today = CodexDay(home, DateTime.Now);
        CodexRollout(today, "rollout-new.jsonl", ws, "Quick question", DateTime.UtcNow.AddMinutes(-10));
        Assert.Equal(resumed, SessionReader.FindLatestSessionFile("Codex", ws));
    }

    [Fact]
    public void ClaudeLineCapKeepsTheWorkspacesNewestMessages()
    {
        using var home = new TestHome();
        var ws = home.Dir("proj/shop-api");
        var other = home.Dir("proj/other");
        var own = Path.Combine(home.Dir(".claude/projects/ws"), "s.jsonl");
        File.WriteAllLines(own, Enumerable.Range(0, 20000).Select(i => ClaudeUser(ws, "old " + i, 0))
            .Append(ClaudeUser(ws, "Ship the release", 1)));
        File.SetLastWriteTimeUtc(own, DateTime.UtcNow.AddHours(-1));
        File.WriteAllLines(Path.Combine(home.Dir(".claude/projects/other"), "s.jsonl"),
            Enumerable.Range(0, 20000).Select(i => ClaudeUser(other, "other " + i, 2)));

        Assert.Equal("Ship the release", SessionReader.ReadLastMessages("Claude Code", ws, 1).Single().Content);
    }
}
