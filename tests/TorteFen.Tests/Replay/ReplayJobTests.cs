using System.IO;
using System.Text.Json;
using TorteFen.Licensing;
using TorteFen.Replay.Adapters;
using TorteFen.Replay.Core;
using TorteFen.Replay.Services;
using Xunit;

namespace TorteFen.Tests.Replay;

/// <summary>Turns collected from session files, checkpoints, restore, snapshots, highlight and delete.</summary>
public sealed class ReplayJobTests : IDisposable
{
    private readonly TestHome _home = new();
    private readonly string _ws;
    private readonly string _file;

    public ReplayJobTests()
    {
        LicenseGate.ResetForTest();
        ReplayPaths.SetStorageBaseForTest(_home.Dir(".tortefen/replay"));
        _ws = _home.Dir("ws");
        _file = Path.Combine(_ws, "a.txt");
        File.WriteAllText(_file, "hello there\n");
    }

    public void Dispose() => _home.Dispose();

    /// <summary>Writes a session file, dated past the watcher's idle window, and returns the turns JsonlWatcher emits for it.</summary>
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

    private TurnRecord ClaudeTurn() => Assert.Single(Watch(new ClaudeCodeDetailParser(_ws),
        Path.Combine(_home.Path, ".claude", "projects", "p", "s.jsonl"),
        new { cwd = _ws, timestamp = "2026-01-01T10:00:00Z", message = new { role = "user", content = "greet differently" } },
        new { cwd = _ws, message = new { role = "assistant", stop_reason = "tool_use", content = new object[] {
            new { type = "tool_use", name = "Edit", input = new { file_path = _file, old_string = "world", new_string = "there" } } } } },
        new { cwd = _ws, message = new { role = "user", content = new object[] { new { type = "tool_result", content = "ok" } } } },
        new { cwd = _ws, message = new { role = "assistant", stop_reason = "end_turn", content = new object[] { new { type = "text", text = "Done." } } } }));

    private async Task<RestoreService> CheckpointedAsync(TurnRecord turn)
    {
        var results = await new ReconstructionEngine().ProcessTurnAsync(turn, _ws);
        var checkpoints = new CheckpointStore(_ws, 50);
        var saved = await checkpoints.SaveAsync(turn.Id, turn.IdeName, results);
        Assert.Equal(ReconstructionStatus.Verified, saved.Status);
        return new RestoreService(_ws, checkpoints, new BackupService(_ws));
    }

    [Fact]
    public async Task ClaudeCodeTurnIsKeptVerifiedCheckpointedAndRestoredThenRolledBack()
    {
        var turn = ClaudeTurn();
        Assert.Equal(("greet differently", "Done.", false), (turn.UserPrompt, turn.AssistantSummary, turn.IsPending));
        Assert.Equal(new[] { _file }, turn.AllFilesAffected);

        await new ReplayStore(_ws).AppendTurnAsync(turn);
        var reloaded = new ReplayStore(_ws);
        reloaded.Initialize();
        Assert.Equal(turn.Id, Assert.Single(reloaded.GetTurns()).Id);
        Assert.Equal(EditOpType.StrReplace, reloaded.GetTurns()[0].EditOps[0].OpType);

        var restore = await CheckpointedAsync(turn);
        var result = await restore.RestoreAsync(turn.Id, RestoreDirection.Pre, RestoreMode.HardReplace);
        Assert.True(result.Success, result.Error);
        Assert.Equal("hello world\n", File.ReadAllText(_file));

        Assert.True((await restore.RollbackAsync(result.BackupPath!)).Success);
        Assert.Equal("hello there\n", File.ReadAllText(_file));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)] // a patch_apply_end without changes: the apply_patch call gives the edit
    public async Task CodexRolloutGivesOneTurnWhosePatchIsCountedOnceAndResolvedInTheWorkspace(bool endCarriesChanges)
    {
        const string patch = "*** Begin Patch\n*** Update File: a.txt\n@@\n-hello world\n+hello there\n*** End Patch";
        var changes = new Dictionary<string, object> { ["a.txt"] = new { type = "update", unified_diff = "@@\n-hello world\n+hello there" } };
        var turns = Watch(new CodexDetailParser(_ws),
            Path.Combine(_home.Path, ".codex", "sessions", "2026", "01", "01", "rollout-1.jsonl"),
            new { type = "session_meta", payload = new { cwd = _ws } },
            new { type = "event_msg", timestamp = "2026-01-01T10:00:00Z", payload = new { type = "user_message", message = "greet differently" } },
            new { type = "response_item", payload = new { type = "custom_tool_call", name = "apply_patch", call_id = "c1", input = patch } },
            new { type = "event_msg", payload = new { type = "patch_apply_end", call_id = "c1", success = true, changes = endCarriesChanges ? changes : null } },
            new { type = "event_msg", payload = new { type = "task_complete", last_agent_message = "Done." } });

        var turn = Assert.Single(turns);
        Assert.Equal(("codex", "greet differently", "Done."), (turn.IdeName, turn.UserPrompt, turn.AssistantSummary));
        var op = Assert.Single(turn.EditOps);
        Assert.Equal(("hello world", "hello there"), (op.OldString, op.NewString));
        var result = Assert.Single(await new ReconstructionEngine().ProcessTurnAsync(turn, _ws));
        Assert.Equal((ReconstructionStatus.Verified, "hello world\n"), (result.Status, result.PreContent));
    }

    [Fact]
    public void CursorTranscriptGivesItsTurn()
    {
        var projectName = _ws.Replace('/', '-').Replace('\\', '-').Replace('.', '-').Replace('_', '-').Replace(":", "");
        var turn = Assert.Single(Watch(new CursorDetailParser(_ws),
            Path.Combine(_home.Path, ".cursor", "projects", projectName, "agent-transcripts", "t.jsonl"),
            new { role = "user", message = new { content = new object[] { new { type = "text", text = "<user_query>greet differently</user_query>" } } } },
            new { role = "assistant", message = new { content = new object[] {
                new { type = "tool_use", name = "StrReplace", input = new { path = _file, old_string = "world", new_string = "there" } },
                new { type = "text", text = "Done." } } } }));

        Assert.Equal(("cursor", "greet differently", "Done."), (turn.IdeName, turn.UserPrompt, turn.AssistantSummary));
        Assert.Equal(new EditOp(_file, "world", "there", EditOpType.StrReplace), Assert.Single(turn.EditOps));
    }

    [Fact]
    public async Task SnapshotIsRestoredByHardReplaceAndIntoANewFolder()
    {
        File.WriteAllText(Path.Combine(_ws, ".gitignore"), "*.log\n");
        File.WriteAllText(Path.Combine(_ws, "run.log"), "noise");
        File.WriteAllBytes(Path.Combine(_ws, "image.bin"), new byte[] { 1, 0, 2 });
        var blobs = new BlobStore(_ws);
        var snapshots = new SnapshotService(_ws, blobs);
        var manifest = await snapshots.CreateAsync("manual");
        Assert.Equal(new[] { ".gitignore", "a.txt" }, manifest!.Files.Select(f => f.RelativePath).Order());

        File.WriteAllText(_file, "changed\n");
        var restore = new SnapshotRestoreService(_ws, snapshots, blobs, new BackupService(_ws));
        var replaced = await restore.RestoreAsync(manifest.Id, RestoreMode.HardReplace);
        Assert.True(replaced.Success, replaced.Error);
        Assert.Equal("hello there\n", File.ReadAllText(_file));

        var copied = await restore.RestoreAsync(manifest.Id, RestoreMode.NewFolder);
        Assert.True(copied.Success, copied.Error);
        var folder = Assert.Single(Directory.GetDirectories(_home.Path, "ws_snapshot_*"));
        Assert.Equal("hello there\n", File.ReadAllText(Path.Combine(folder, "a.txt")));
    }

    [Fact]
    public async Task TurnIsHighlightedThenDeleted()
    {
        var turn = ClaudeTurn();
        var store = new ReplayStore(_ws);
        store.Initialize();
        await store.AppendTurnAsync(turn);
        // A reply stored as its own row at the next offset is stitched into the turn on load, and leaves with it.
        await store.AppendTurnAsync(turn with { Id = TurnRecord.StableIdFromOffset(turn.SessionPath, turn.OffsetEnd),
            OffsetStart = turn.OffsetEnd, OffsetEnd = turn.OffsetEnd + 10, UserPrompt = "" });
        store = new ReplayStore(_ws);
        store.Initialize();
        Assert.Equal(turn.Id, Assert.Single(store.GetTurns()).Id);
        await new HighlightService(store).SetAsync(turn.Id, HighlightColors.Green, "keep");
        Assert.True(await store.DeleteTurnAsync(turn.Id));

        var reloaded = new ReplayStore(_ws);
        reloaded.Initialize();
        Assert.Equal(("green", "keep"), (reloaded.GetHighlights()[turn.Id].Color, reloaded.GetHighlights()[turn.Id].Note));
        Assert.Empty(reloaded.GetTurns());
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
            new("gone.txt", "one\n", "two\n", EditOpType.StrReplace),
            new("gone.txt", "two\n", "", EditOpType.Delete),
        };
        ops.AddRange(ApplyPatchParser.ParseFullPatch(
            "*** Begin Patch\n*** Update File: app.py\n@@\n-\n def main():\n*** Delete File: notes.txt\n*** End Patch"));
        var turn = new TurnRecord("t1", "codex", false, "s.jsonl", 0, 10, null, "p", "a", ops, Array.Empty<string>(), true, _ws, false);

        var results = await new ReconstructionEngine().ProcessTurnAsync(turn, _ws);
        Assert.Equal(new[] { ReconstructionStatus.Uncertain, ReconstructionStatus.Uncertain, ReconstructionStatus.Unreconstructable,
            ReconstructionStatus.Unreconstructable, ReconstructionStatus.Verified, ReconstructionStatus.Unreconstructable }, results.Select(r => r.Status));
        Assert.Equal("import os\n\ndef main():\n    pass\n", results[4].PreContent);

        var checkpoints = new CheckpointStore(_ws, 50);
        await checkpoints.SaveAsync(turn.Id, turn.IdeName, results);
        var restore = new RestoreService(_ws, checkpoints, new BackupService(_ws));
        var notes = Path.Combine(_ws, "notes.txt");
        foreach (var direction in new[] { RestoreDirection.Pre, RestoreDirection.Post })
        {
            Assert.True((await restore.RestoreAsync(turn.Id, direction, RestoreMode.HardReplace)).Success);
            Assert.Equal("- buy milk\n", File.ReadAllText(todo));
            Assert.False(File.Exists(notes));
            Assert.False(File.Exists(Path.Combine(_ws, "gone.txt")));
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
            Prompt("fix the typo"), End("task_complete", "Fixed."),
            Prompt("bump the version"), // answered, then the session ended with no task_complete
            new { type = "response_item", payload = new { type = "message", role = "assistant", content = new[] { new { type = "output_text", text = "Bumped." } } } });
        Assert.Equal(new[] { ("rename foo to bar", ""), ("add a README", "Added README.md"), ("run the tests", ""), ("fix the typo", "Fixed."), ("bump the version", "Bumped.") },
            codex.Select(t => (t.UserPrompt, t.AssistantSummary)));

        object User(string text) => new { cwd = _ws, message = new { role = "user", content = text } };
        object Answer(string text) => new { cwd = _ws, message = new { role = "assistant", stop_reason = "end_turn", content = new object[] { new { type = "text", text } } } };
        var claude = Watch(new ClaudeCodeDetailParser(_ws), Path.Combine(_home.Path, ".claude", "projects", "p", "s.jsonl"),
            User("[Request interrupted by user]"), // left by an earlier turn
            User("hello?"), // never answered
            User("rename foo to bar"), Answer("Renaming."), User("[Request interrupted by user]"),
            User("add a README"), Answer("Added."),
            User("thanks"));
        Assert.Equal(new[] { ("rename foo to bar", "Renaming."), ("add a README", "Added.") },
            claude.Select(t => (t.UserPrompt, t.AssistantSummary)));
    }
}
