using System.Text;
using TorteFen.Licensing;
using TorteFen.Sync;
using TorteFen.Sync.Antigravity;
using Xunit;

namespace TorteFen.Tests.Sync;

public class ContinuityTests
{
    private const string LongReply = "I updated the parser so that blank lines are skipped and added a test for it.";

    private static string Line(object o) => System.Text.Json.JsonSerializer.Serialize(o);

    private static string Block(string ide, int turns, string body = "") =>
        $"[CONTINUITY CONTEXT from {ide} — {turns} {(turns == 1 ? "turn" : "turns")}]\nStatus: Completed{body}";

    [Fact]
    public void CodexSessionIsSummarisedWrittenThenReadBackAsPendingForOtherIdes()
    {
        using var home = new TestHome();
        LicenseGate.ResetForTest();
        var ws = home.Dir("ws");
        var day = DateTime.Now;
        var dir = home.Dir($".codex/sessions/{day:yyyy}/{day:MM}/{day:dd}");
        File.WriteAllLines(Path.Combine(dir, "rollout-1.jsonl"), new[]
        {
            Line(new { type = "session_meta", payload = new { cwd = ws } }),
            Line(new { timestamp = "2026-01-02T10:00:00Z", type = "event_msg", payload = new { type = "user_message", message = "Fix the parser" } }),
            Line(new { type = "event_msg", payload = new { type = "exec_command_end", command = new[] { "bash", "-c", "dotnet test" }, exit_code = 0 } }),
            Line(new { type = "event_msg", payload = new { type = "patch_apply_end", success = true, changes = new Dictionary<string, object> { [Path.Combine(ws, "src", "Parser.cs")] = new { type = "update" } } } }),
            Line(new { type = "event_msg", payload = new { type = "agent_message", message = LongReply } }),
            Line(new { type = "event_msg", payload = new { type = "task_complete" } }),
        });

        var file = SessionReader.FindLatestSessionFile("Codex", ws);
        var events = ConversationSummarizer.ParseJsonl(SessionReader.ReadAllSessionLines(file));
        var summary = ConversationSummarizer.Summarize(events, "Codex", TimeSpan.FromMinutes(12), 5, 0, null);
        var logger = new ContinuityLogger(ws);
        logger.WriteContinuityEntry(summary);

        var text = File.ReadAllText(logger.LogPath);
        Assert.StartsWith("[CONTINUITY CONTEXT from Codex — 1 turn]", text);
        Assert.Contains("## Files touched\n- Parser.cs", text.ReplaceLineEndings("\n"));
        Assert.Contains("- `dotnet test` (exit 0)", text);
        Assert.Contains("Status: Completed", text);
        Assert.Contains("**Codex:** " + LongReply, text);

        var activity = logger.ReadActivity();
        var block = Assert.Single(activity.PendingBlocks);
        Assert.Equal(("Codex", 1), (block.Sender, block.TurnCount));
        Assert.StartsWith("codex-", block.Id);

        var warning = SyncWarningService.ComputeForIde(ws, "Cursor");
        Assert.True(warning.HasUnsynced);
        Assert.Equal(new[] { "Codex" }, warning.Senders);
        Assert.Equal("1 change since last chat from Codex", SyncWarningService.FormatBanner("Cursor", warning));
        Assert.False(SyncWarningService.ComputeForIde(ws, "Codex").HasUnsynced);

        File.WriteAllText(Path.Combine(ws, ".tortefen", "sync-notes.md"),
            $"# Sync Notes\n2026-01-02T10:05:00Z | Cursor | block-{block.Id} | verified | saw Parser.cs\n");
        Assert.False(SyncWarningService.ComputeForIde(ws, "Cursor").HasUnsynced);
        Assert.True(SyncWarningService.ComputeForIde(ws, "Windsurf").HasUnsynced);
        var verified = Assert.Single(logger.ReadActivity().VerifiedEntries);
        Assert.Equal(("Cursor", "block-" + block.Id, "saw Parser.cs"), (verified.Ide, verified.BlockId, verified.Summary));
    }

    [Fact]
    public void BlockListSameIdeReplacesOtherIdeAppendsCapPrunesVerifiedAreCulled()
    {
        using var home = new TestHome();
        LicenseGate.ResetForTest();
        var ws = home.Dir("ws");
        var logger = new ContinuityLogger(ws, maxRetainedBlocks: 2);
        string[] Senders() => logger.ReadActivity().PendingBlocks.Select(b => b.Sender).ToArray();

        logger.WriteContinuityEntry("Codex", Block("Codex", 1));
        logger.WriteContinuityEntry("Codex", Block("Codex", 2));
        Assert.Equal(2, Assert.Single(logger.ReadActivity().PendingBlocks).TurnCount);

        logger.WriteContinuityEntry("Cursor", Block("Cursor", 3));
        Assert.Equal(new[] { "Codex", "Cursor" }, Senders());

        logger.WriteContinuityEntry("Windsurf", Block("Windsurf", 1));
        Assert.Equal(new[] { "Cursor", "Windsurf" }, Senders());
        Assert.StartsWith("[CONTEXT PRUNED — 1 older unsynced handoff dropped", File.ReadAllText(logger.LogPath));

        logger.WriteContinuityEntry("Antigravity", Block("Antigravity", 0));
        Assert.Equal(new[] { "Cursor", "Windsurf" }, Senders());

        var cursorId = logger.ReadActivity().PendingBlocks[0].Id;
        File.WriteAllText(Path.Combine(ws, ".tortefen", "sync-notes.md"),
            $"2026-01-02T10:05:00Z | Windsurf | block-{cursorId.ToUpperInvariant()} | verified | ok\n");
        logger.CullVerifiedBlocks();
        Assert.Equal(new[] { "Windsurf" }, Senders());
    }

    [Fact]
    public void Utf16SyncNotesAreReadAndRewrittenAsUtf8()
    {
        using var home = new TestHome();
        LicenseGate.ResetForTest();
        var ws = home.Dir("ws");
        new ContinuityLogger(ws).WriteContinuityEntry("Codex", Block("Codex", 1));
        var id = new ContinuityLogger(ws).ReadActivity().PendingBlocks[0].Id;
        var notes = Path.Combine(ws, ".tortefen", "sync-notes.md");
        // A UTF-16 part with characters past U+00FF, then a row appended by a UTF-8 writer.
        File.WriteAllBytes(notes, Encoding.Unicode.GetPreamble()
            .Concat(Encoding.Unicode.GetBytes($"# Sync Notes — Cursor → Codex\n2026-01-02T10:05:00Z | Cursor | block-{id} | verified | ok\n"))
            .Concat(Encoding.UTF8.GetBytes("2026-01-02T10:06:00Z | Zed | block-x | verified | ok — tail\n")).ToArray());
        Assert.True(SyncWarningService.ComputeForIde(ws, "Windsurf").HasUnsynced);

        var logger = new ContinuityLogger(ws);

        Assert.NotEqual(0xFF, File.ReadAllBytes(notes)[0]);
        Assert.DoesNotContain('\0', File.ReadAllText(notes));
        Assert.Equal(2, logger.ReadActivity().VerifiedEntries.Count);
        Assert.False(SyncWarningService.ComputeForIde(ws, "Cursor").HasUnsynced);

        // A UTF-16 writer that left only its BOM, then a row appended by a UTF-8 writer.
        File.WriteAllBytes(notes, Encoding.Unicode.GetPreamble()
            .Concat(Encoding.UTF8.GetBytes($"2026-01-02T10:05:00Z | Cursor | block-{id} | verified | ok\n")).ToArray());
        Assert.Single(new ContinuityLogger(ws).ReadActivity().VerifiedEntries);
    }

    [Fact]
    public void ClaudeCodeAndCursorTranscriptsAreSummarised()
    {
        using var home = new TestHome();
        var ws = home.Dir("ws");
        File.WriteAllLines(Path.Combine(home.Dir(".claude/projects/p1"), "s1.jsonl"), new[]
        {
            Line(new { type = "user", cwd = ws, timestamp = "2026-01-02T10:00:00Z", message = new { role = "user", content = "Add logging" } }),
            Line(new { type = "assistant", cwd = ws, timestamp = "2026-01-02T10:00:05Z", message = new { role = "assistant", content = new[] { new { type = "text", text = "thinking" } }, stop_reason = "tool_use" } }),
            Line(new { type = "assistant", cwd = ws, timestamp = "2026-01-02T10:01:00Z", message = new { role = "assistant", content = new[] { new { type = "text", text = LongReply } }, stop_reason = "end_turn" } }),
            Line(new { type = "user", cwd = "/elsewhere", timestamp = "2026-01-02T10:02:00Z", message = new { role = "user", content = "Other project" } }),
        });
        var claude = ConversationSummarizer.Summarize(
            SessionReader.ReadLastMessages("Claude Code", ws, 50), "Claude Code", TimeSpan.Zero, 5, 0, null);
        var turn = Assert.Single(claude.Turns);
        Assert.Equal("Add logging", turn.UserMessage);
        Assert.Equal(new[] { LongReply }, turn.AssistantMessages);
        Assert.StartsWith("[CONTINUITY CONTEXT from Claude Code — 1 turn]", claude.FormatAsText());

        var slug = ws.Replace(":", "").Replace('/', '-').Replace('\\', '-').Replace('.', '-').Replace('_', '-');
        File.WriteAllLines(Path.Combine(home.Dir($".cursor/projects/{slug}/agent-transcripts"), "t.jsonl"), new[]
        {
            // A reply too short to keep still answers its prompt.
            Line(new { role = "user", message = new { content = new[] { new { type = "text", text = "What port?" } } } }),
            Line(new { role = "assistant", message = new { content = new[] { new { type = "text", text = "Port 8080." } } } }),
            Line(new { role = "user", message = new { content = new[] { new { type = "text", text = "<user_query>Rename Foo</user_query>" } } } }),
            Line(new { role = "assistant", message = new { content = new object[]
            {
                new { type = "text", text = LongReply },
                new { type = "tool_use", name = "Edit", input = new { path = "src/Foo.cs" } },
                new { type = "tool_use", name = "Shell", input = new { command = "make" } },
            } } }),
            // A user line holding only the tool's result continues the same turn.
            Line(new { role = "user", message = new { content = new[] { new { type = "tool_result", content = "ok" } } } }),
            Line(new { role = "assistant", message = new { content = new[] { new { type = "text", text = "Renamed." } } } }),
        });
        var cursorFile = SessionReader.FindLatestSessionFile("Cursor", ws);
        var cursor = ConversationSummarizer.Summarize(
            CursorSessionParser.ParseTranscript(SessionReader.ReadAllSessionLines(cursorFile)), "Cursor", TimeSpan.Zero);
        Assert.Equal(new[] { "What port?", "Rename Foo" }, cursor.Turns.Select(t => t.UserMessage));
        Assert.Equal(new[] { "Foo.cs" }, cursor.AggregateFilesTouched);
        Assert.Equal("make", Assert.Single(cursor.AggregateCommands).Command);
    }

    [Fact]
    public void CopilotProxiedSessionIsSummarisedUnderTheCopilotTabOnlyForItsWorkspace()
    {
        using var home = new TestHome();
        var ws = home.Dir("ws");
        var tab = "VS Code (Copilot)";
        Assert.Null(CopilotProxiedSummaryBuilder.TryBuild(ws, tab, TimeSpan.Zero, 5, 0, null));

        File.WriteAllText(Path.Combine(home.Dir(".tortefen"), "copilot-proxy-session.json"),
            Line(new { workspacePath = ws, providerType = "claude-code", externalSessionId = "abc-123" }));
        File.WriteAllLines(Path.Combine(home.Dir(".claude/projects/p"), "abc-123.jsonl"), new[]
        {
            Line(new { type = "user", message = new { role = "user", content = "Split the module" } }),
            Line(new { type = "assistant", message = new { role = "assistant", content = LongReply, stop_reason = "end_turn" } }),
        });

        var summary = CopilotProxiedSummaryBuilder.TryBuild(ws, tab, TimeSpan.Zero, 5, 0, null);
        Assert.NotNull(summary);
        Assert.Equal("Split the module", Assert.Single(summary.Turns).UserMessage);
        Assert.StartsWith($"[CONTINUITY CONTEXT from {tab} — 1 turn]", summary.FormatAsText());
        Assert.Equal("abc-123", CopilotSessionRouter.GetActiveSession(ws + "/")?.ExternalSessionId);
        Assert.Null(CopilotSessionRouter.GetActiveSession(home.Dir("other")));
    }

    [Fact]
    public async Task AntigravityTranscriptIsRenderedAsHandoffWithCodeBodiesStripped()
    {
        using var home = new TestHome();
        var ws = home.Dir("ws");
        var brain = home.Dir("brain");
        var logs = Directory.CreateDirectory(Path.Combine(brain, "cascade-0001", ".system_generated", "logs")).FullName;
        var target = Path.Combine(ws, "app.py");
        var transcript = Path.Combine(logs, "transcript.jsonl");
        File.WriteAllLines(transcript, new[]
        {
            Line(new { type = "USER_INPUT", created_at = "2026-01-02T10:00:00Z", content = "<USER_REQUEST>Write the app</USER_REQUEST>" }),
            Line(new { type = "PLANNER_RESPONSE", created_at = "2026-01-02T10:00:30Z", content = "Writing app.py now.",
                tool_calls = new[] { new { name = "write_to_file", args = new { TargetFile = Line(target), CodeContent = Line("print('hi')") } } } }),
        });
        AntigravityTranscriptLocator.BrainRootsOverrideForTest = new[] { brain };
        AntigravityWorkspaceResolver.ClearCachesForTest();
        try
        {
            var md = await new AntigravitySessionReader(ws).TryReadHandoffMarkdownAsync(new RenderOptions());

            Assert.NotNull(md);
            Assert.StartsWith("[CONTINUITY CONTEXT from Antigravity — 1 turn]", md);
            Assert.Contains("Write the app", md);
            Assert.Contains("- **Files written**: `app.py`", md);
            Assert.Contains("CodeContent stripped", md);
            Assert.DoesNotContain("print('hi')", md);
            Assert.Null(await new AntigravitySessionReader(home.Dir("other")).TryReadHandoffMarkdownAsync(new RenderOptions()));

            // A skipped pull is still cut to the recent-turns cap.
            File.AppendAllLines(transcript, new[] { "Add tests", "Ship it" }.Select((text, i) =>
                Line(new { type = "CORTEX_STEP_TYPE_USER_INPUT", created_at = $"2026-01-02T10:0{i + 1}:00Z", content = $"<USER_REQUEST>{text}</USER_REQUEST>" })));
            AntigravityWorkspaceResolver.ClearCachesForTest();
            var capped = await new AntigravitySessionReader(ws).TryReadHandoffMarkdownAsync(new RenderOptions { SkipFirstNUserTurns = 1, SliceLastNTurns = 1 });
            Assert.StartsWith("[CONTINUITY CONTEXT from Antigravity — 1 turn]", capped);
            Assert.Contains("Ship it", capped);
        }
        finally
        {
            AntigravityTranscriptLocator.BrainRootsOverrideForTest = null;
        }
    }
}
