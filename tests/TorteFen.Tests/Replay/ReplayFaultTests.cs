using System.IO;
using System.Text;
using System.Text.Json;
using TorteFen.Licensing;
using TorteFen.Replay.Adapters;
using TorteFen.Replay.Core;
using TorteFen.Replay.Services;
using Xunit;

namespace TorteFen.Tests.Replay;

/// <summary>Faults of issue 11 (items 1–6) on paths the job tests don't take.</summary>
public sealed class ReplayFaultTests : IDisposable
{
    private readonly TestHome _home = new();
    private readonly string _ws;

    public ReplayFaultTests()
    {
        LicenseGate.ResetForTest();
        ReplayPaths.SetStorageBaseForTest(_home.Dir(".tortefen/replay"));
        _ws = _home.Dir("ws");
    }

    public void Dispose() => _home.Dispose();

    private List<TurnRecord> Watch(IIdeDetailParser parser, string sessionPath, params object[] lines)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(sessionPath)!);
        File.WriteAllLines(sessionPath, lines.Select(l => JsonSerializer.Serialize(l)));
        File.SetLastWriteTimeUtc(sessionPath, DateTime.UtcNow.AddMinutes(-5));
        var turns = new List<TurnRecord>();
        using var watcher = new JsonlWatcher();
        watcher.TurnCompleted += turns.Add;
        watcher.Initialize(_ws, new[] { parser });
        return turns;
    }

    [Fact]
    public async Task AmbiguousUndosAreUncertainAndNeitherRestoreWritesAnEmptyFileForNoFileOrUnknownContent()
    {
        File.WriteAllText(Path.Combine(_ws, "m.py"), "def a():\n    return 1\n\ndef b():\n    return 1\n");
        File.WriteAllText(Path.Combine(_ws, "n.txt"), "keep\n");
        File.WriteAllText(Path.Combine(_ws, "app.py"), "import os\ndef main():\n    pass\n");
        var todo = Path.Combine(_home.Dir("ws/docs"), "todo.md");
        File.WriteAllText(todo, "- buy milk\n");
        var ops = new List<EditOp>
        {
            new("m.py", "    return 0", "    return 1", EditOpType.StrReplace),
            new("n.txt", "drop\n", "", EditOpType.StrReplace),
            new("docs/todo.md", "", "- buy milk\n", EditOpType.Create),
        };
        ops.AddRange(ApplyPatchParser.ParseFullPatch(
            "*** Begin Patch\n*** Update File: app.py\n@@\n-\n def main():\n*** Delete File: notes.txt\n*** End Patch"));
        var turn = new TurnRecord("t1", "codex", false, "s.jsonl", 0, 10, null, "p", "a", ops, Array.Empty<string>(), true, _ws, false);

        var results = await new ReconstructionEngine().ProcessTurnAsync(turn, _ws);
        Assert.Equal(new[] { ReconstructionStatus.Uncertain, ReconstructionStatus.Uncertain, ReconstructionStatus.Unreconstructable,
            ReconstructionStatus.Verified, ReconstructionStatus.Unreconstructable }, results.Select(r => r.Status));
        Assert.Equal("import os\n\ndef main():\n    pass\n", results[3].PreContent);

        var checkpoints = new CheckpointStore(_ws, 50);
        await checkpoints.SaveAsync(turn.Id, turn.IdeName, results);
        var restore = new RestoreService(_ws, checkpoints, new BackupService(_ws));
        var notes = Path.Combine(_ws, "notes.txt");
        foreach (var direction in new[] { RestoreDirection.Pre, RestoreDirection.Post })
        {
            Assert.True((await restore.RestoreAsync(turn.Id, direction, RestoreMode.HardReplace)).Success);
            Assert.Equal("- buy milk\n", File.ReadAllText(todo));
            Assert.False(File.Exists(notes));
        }
    }

    [Fact]
    public void InterruptedAndUnansweredPromptsLeaveEachAnsweredPromptItsOwnTurn()
    {
        object Prompt(string text) => new { type = "event_msg", payload = new { type = "user_message", message = text } };
        object End(string type, string answer = "") => new { type = "event_msg", payload = new { type, last_agent_message = answer } };
        var codex = Watch(new CodexDetailParser(_ws), Path.Combine(_home.Path, ".codex", "sessions", "2026", "01", "01", "rollout-1.jsonl"),
            new { type = "session_meta", payload = new { cwd = _ws } },
            Prompt("rename foo to bar"), End("turn_aborted"),
            Prompt("add a README"), End("task_complete", "Added README.md"),
            Prompt("run the tests"), // interrupted with no abort written
            Prompt("fix the typo"), End("task_complete", "Fixed."));
        Assert.Equal(new[] { ("rename foo to bar", ""), ("add a README", "Added README.md"), ("run the tests", ""), ("fix the typo", "Fixed.") },
            codex.Select(t => (t.UserPrompt, t.AssistantSummary)));

        object User(string text) => new { cwd = _ws, message = new { role = "user", content = text } };
        object Answer(string text) => new { cwd = _ws, message = new { role = "assistant", stop_reason = "end_turn", content = new object[] { new { type = "text", text } } } };
        var claude = Watch(new ClaudeCodeDetailParser(_ws), Path.Combine(_home.Path, ".claude", "projects", "p", "s.jsonl"),
            User("hello?"), // never answered
            User("rename foo to bar"), Answer("Renaming."), User("[Request interrupted by user]"),
            User("add a README"), Answer("Added."),
            User("thanks"));
        Assert.Equal(new[] { ("rename foo to bar", "Renaming."), ("add a README", "Added.") },
            claude.Select(t => (t.UserPrompt, t.AssistantSummary)));
    }

    [Fact]
    public async Task JsonlLineReaderCountsAUtf8BomAndGivesLinesAppendedWhileReadingOnce()
    {
        var path = Path.Combine(_ws, "s.jsonl");
        File.WriteAllText(path, "{\"n\":0}\n", new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
        var first = Assert.Single(JsonlLineReader.ReadLines(path, 0, out long offset, "codex"));
        Assert.Equal((3L, 11L, 11L), (first.OffsetStart, first.OffsetEnd, offset));

        const int count = 20000;
        var writer = Task.Run(() =>
        {
            using var fs = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
            for (int n = 1; n < count; n++)
            {
                fs.Write(Encoding.UTF8.GetBytes("{\"n\":" + n + "}\n"));
                fs.Flush();
            }
        });
        var seen = new List<int> { 0 };
        bool done;
        do
        {
            done = writer.IsCompleted;
            seen.AddRange(JsonlLineReader.ReadLines(path, offset, out offset, "codex").Select(e => e.Json.GetProperty("n").GetInt32()));
        } while (!done);
        await writer;
        Assert.Equal(Enumerable.Range(0, count), seen);
    }
}
