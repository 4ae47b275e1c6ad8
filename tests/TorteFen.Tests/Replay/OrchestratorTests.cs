using System.Text.Json;
using TorteFen.Licensing;
using TorteFen.Replay.Core;
using TorteFen.Replay.Services;
using TorteFen.Sync.Antigravity;
using Xunit;

namespace TorteFen.Tests.Replay;

/// <summary>
/// ReplayOrchestrator as MainWindow.OpenWorkspace creates it, over a workspace holding a.txt, with
/// a Claude Code session under HOME whose turn edits "old" to "new".
/// </summary>
public sealed class OrchestratorTests : IDisposable
{
    private readonly TestHome _home = new();
    private readonly string _ws;
    private readonly string _file;

    public OrchestratorTests()
    {
        LicenseGate.ResetForTest();
        ReplayPaths.SetStorageBaseForTest(_home.Dir(".tortefen/replay"));
        _ws = _home.Dir("ws");
        _file = Path.Combine(_ws, "a.txt");
        File.WriteAllText(_file, "hello old\n");
    }

    public void Dispose()
    {
        AntigravityTranscriptLocator.BrainRootsOverrideForTest = null;
        _home.Dispose();
    }

    private ReplayOrchestrator Create(bool turnSnapshots = true) => new(
        _ws, 500, new AntigravityCredentialCache(),
        ignoreRulesProvider: () => SnapshotIgnoreRules.Create(_ws, false, 10, true),
        turnSnapshotEnabledProvider: () => turnSnapshots,
        backupRetentionDaysProvider: () => 30);

    /// <summary>
    /// Writes the session (a completed turn, then the next prompt still open) and the edit it made:
    /// a replacement, or a whole-file write whose pre-state no checkpoint can rebuild.
    /// </summary>
    private void WriteSession(bool wholeFile)
    {
        string Line(string role, object content) => JsonSerializer.Serialize(new
        {
            cwd = _ws,
            timestamp = DateTime.UtcNow.ToString("o"),
            message = new { role, stop_reason = role == "assistant" ? "end_turn" : null, content },
        });
        object edit = wholeFile
            ? new { type = "tool_use", name = "Write", input = (object)new { file_path = _file, content = "hello new\n" } }
            : new { type = "tool_use", name = "Edit", input = (object)new { file_path = _file, old_string = "old", new_string = "new" } };
        File.WriteAllLines(Path.Combine(_home.Dir(".claude/projects/p"), "s.jsonl"), new[]
        {
            Line("user", "change it"),
            Line("assistant", new object[] { new { type = "text", text = "done" }, edit }),
            Line("user", "next"),
        });
        File.WriteAllText(_file, "hello new\n");
    }

    /// <summary>An Antigravity cascade whose turns ("say To", at At) each replace From with To in a.txt.</summary>
    private void WriteAntigravityTurns(params (string At, string From, string To)[] turns)
    {
        static string Line(object o) => JsonSerializer.Serialize(o);
        var brain = _home.Dir("brain");
        var logs = Directory.CreateDirectory(Path.Combine(brain, "c1", ".system_generated", "logs")).FullName;
        File.WriteAllLines(Path.Combine(logs, "transcript.jsonl"), turns.SelectMany(t => new[]
        {
            Line(new { type = "USER_INPUT", created_at = t.At, content = "<USER_REQUEST>say " + t.To + "</USER_REQUEST>" }),
            Line(new { type = "PLANNER_RESPONSE", created_at = t.At, content = "Done.", tool_calls = new[] { new { name = "replace_file_content",
                args = new { TargetFile = Line(_file), TargetContent = Line(t.From), ReplacementContent = Line(t.To) } } } }),
        }));
        AntigravityTranscriptLocator.BrainRootsOverrideForTest = new[] { brain };
        AntigravityWorkspaceResolver.ClearCachesForTest();
    }

    /// <summary>Restores the workspace to before the turn (hard replace) and checks that it succeeded.</summary>
    private static async Task<RestoreOperationResult> RestorePreAsync(ReplayOrchestrator orch, TurnRecord turn)
    {
        var result = await orch.RestoreTurnAsync(turn.Id, RestoreDirection.Pre, RestoreMode.HardReplace, null, CancellationToken.None);
        Assert.True(result.Success, result.Error);
        return result;
    }

    private async Task<TurnRecord> RecordTurnAsync(ReplayOrchestrator orch, bool wholeFile = false)
    {
        await orch.InitializeAsync();
        WriteSession(wholeFile);
        await orch.PollAsync();
        return Assert.Single(orch.Store!.GetTurns());
    }

    [Fact]
    public async Task CompletedTurnReachesTheStoreWithCheckpointAndTurnSnapshot()
    {
        await using var orch = Create();
        var turn = await RecordTurnAsync(orch);

        Assert.Equal("change it", turn.UserPrompt);
        var checkpoint = await orch.Checkpoints!.LoadAsync(turn.Id);
        Assert.Equal("hello old\n", Assert.Single(checkpoint!.Files).PreContent);
        Assert.True(orch.HasTurnSnapshot(turn.Id, RestoreDirection.Post));
    }

    [Fact]
    public async Task TurnSeenTwiceIsStoredOnceAndPendingTurnOnlyReachesTheTimeline()
    {
        await using var orch = Create();
        var received = new List<TurnRecord>();
        orch.TurnReceived += t => { lock (received) received.Add(t); };
        var turn = await RecordTurnAsync(orch);

        orch.EnqueueTurn(turn);
        await orch.PollAsync();
        Assert.Single(orch.Store!.GetTurns());
        Assert.Single(File.ReadAllLines(orch.Store.TurnsPath));

        var pending = Assert.Single(received, t => t.IsPending);
        Assert.Equal("next", pending.UserPrompt);
        Assert.Null(await orch.Checkpoints!.LoadAsync(pending.Id));
        Assert.False(orch.HasTurnSnapshot(pending.Id, RestoreDirection.Post));
    }

    [Fact]
    public async Task PendingTurnDeletedFromTheTimelineIsNotShownAgain()
    {
        await using var orch = Create();
        var received = new List<TurnRecord>();
        orch.TurnReceived += t => { lock (received) received.Add(t); };
        await RecordTurnAsync(orch);
        var pending = Assert.Single(received, t => t.IsPending);

        Assert.True(await orch.Store!.DeleteTurnAsync(pending.Id));
        orch.EnqueueTurn(pending with { AssistantSummary = "working" });
        await orch.PollAsync();
        Assert.Single(received, t => t.IsPending);
    }

    [Fact]
    public async Task TurnCompletedBeforeTheSessionGetsACheckpointButNoTurnSnapshot()
    {
        WriteSession(wholeFile: false);
        await using var orch = Create();
        await orch.InitializeAsync();
        await orch.PollAsync();

        var turn = Assert.Single(orch.Store!.GetTurns());
        Assert.NotNull(await orch.Checkpoints!.LoadAsync(turn.Id));
        Assert.False(orch.HasTurnSnapshot(turn.Id, RestoreDirection.Post));
        // The baseline, taken after this turn, is not its pre-state: the checkpoint restores it.
        Assert.False(orch.HasTurnSnapshot(turn.Id, RestoreDirection.Pre));
        await RestorePreAsync(orch, turn);
        Assert.Equal("hello old\n", File.ReadAllText(_file));
    }

    [Fact]
    public async Task AntigravityTurnsOlderThanTheSessionGetNoTurnSnapshotAndRestoreFromTheirCheckpoint()
    {
        WriteAntigravityTurns(("2026-01-02T10:00:00Z", "hi", "hello"), ("2026-01-02T10:01:00Z", "new", "old"));
        await using var orch = Create();
        await orch.InitializeAsync();
        await orch.OnAntigravityTabDeactivatedAsync();

        var second = orch.Store!.GetTurns()[1];
        Assert.Equal("say old", second.UserPrompt);
        Assert.False(orch.HasTurnSnapshot(second.Id, RestoreDirection.Pre));
        await RestorePreAsync(orch, second);
        Assert.Equal("hello new\n", File.ReadAllText(_file));
    }

    [Fact]
    public async Task PreOfATurnReadWithTheOneBeforeOrAfterThatOneIsDeletedComesFromTheCheckpoint()
    {
        await using var orch = Create();
        await orch.InitializeAsync();
        // Two turns of this session, old → new → newer, read together when the tab is left.
        var now = DateTime.UtcNow.ToString("o");
        WriteAntigravityTurns((now, "old", "new"), (now, "new", "newer"));
        File.WriteAllText(_file, "hello newer\n");
        await orch.OnAntigravityTabDeactivatedAsync();
        var (first, second) = (orch.Store!.GetTurns()[0], orch.Store.GetTurns()[1]);

        // The first turn's post snapshot, taken after both ran, holds the second's result;
        // once the first is deleted, the baseline before it lacks its change.
        foreach (var deleteFirst in new[] { false, true })
        {
            if (deleteFirst)
            {
                Assert.True(await orch.Store.DeleteTurnAsync(first.Id));
                await orch.TurnSnapshots!.DeleteSnapshotsForTurnAsync(first.Id);
            }
            File.WriteAllText(_file, "hello newer\n");
            await RestorePreAsync(orch, second);
            Assert.Equal("hello new\n", File.ReadAllText(_file));
        }
    }

    [Fact]
    public async Task CopilotProxiedSessionIsReadOnFromWhereItStoppedAfterARestart()
    {
        // The Copilot proxy routes this Claude Code session: its turns are stored under Copilot's name.
        File.WriteAllText(Path.Combine(_home.Dir(".tortefen"), "copilot-proxy-session.json"),
            JsonSerializer.Serialize(new { workspacePath = _ws, providerType = "claude-code", externalSessionId = "s" }));
        var session = Path.Combine(_home.Dir(".claude/projects/p"), "s.jsonl");
        string Line(string role, object content) => JsonSerializer.Serialize(new { cwd = _ws, timestamp = DateTime.UtcNow.ToString("o"), message = new { role, content } });
        object[] Edit(string to) => new object[] { new { type = "tool_use", name = "Edit", input = new { file_path = _file, old_string = "old", new_string = to } } };

        // Shutdown stores the open turn; its answer goes on while the app is closed.
        File.WriteAllLines(session, new[] { Line("user", "change it"), Line("assistant", Edit("new")) });
        await using (var orch = Create())
            await orch.InitializeAsync();
        File.AppendAllLines(session, new[] { Line("assistant", Edit("newer")), Line("user", "next") });

        await using var reopened = Create();
        await reopened.InitializeAsync();
        await reopened.PollAsync();
        Assert.Equal("VS Code (Copilot)", Assert.Single(reopened.Store!.GetTurns(), t => t.UserPrompt == "change it").IdeName);
    }

    [Fact]
    public async Task RestoreTurnPreHardReplacePutsTheOldTextBackAndRollbackUndoesIt()
    {
        await using var orch = Create();
        // The first turn's pre-state is the workspace baseline taken at start, also once the turn
        // after it is answered and deleted.
        var turn = await RecordTurnAsync(orch, wholeFile: true);
        File.AppendAllLines(Path.Combine(_home.Dir(".claude/projects/p"), "s.jsonl"), new[] { "assistant", "user" }.Select(role => JsonSerializer.Serialize(
            new { cwd = _ws, timestamp = DateTime.UtcNow.ToString("o"), message = new { role, content = new object[] { new { type = "text", text = "ok" } } } })));
        await orch.PollAsync();
        Assert.True(await orch.Store!.DeleteTurnAsync(orch.Store.GetTurns()[1].Id));

        var result = await RestorePreAsync(orch, turn);
        Assert.Equal("hello old\n", File.ReadAllText(_file));

        Assert.True((await orch.Restorer!.RollbackAsync(result.BackupPath!)).Success);
        Assert.Equal("hello new\n", File.ReadAllText(_file));
    }

    [Fact]
    public async Task RestoreTurnWithoutTurnSnapshotsRestoresFromTheCheckpoint()
    {
        await using var orch = Create(turnSnapshots: false);
        var turn = await RecordTurnAsync(orch);
        Assert.False(orch.HasTurnSnapshot(turn.Id, RestoreDirection.Pre));

        await RestorePreAsync(orch, turn);
        Assert.Equal("hello old\n", File.ReadAllText(_file));
    }

    [Fact]
    public async Task AutoSnapshotIsTakenWhenDueAndChangedAndNotWhenUnchanged()
    {
        await using var orch = Create();
        await orch.InitializeAsync();
        var policy = new AutoSnapshotConfig(Enabled: true, IntervalMinutes: 30, RetentionDays: 30, KeepAll: false);
        File.WriteAllText(_file, "changed\n");
        // File times come from a coarser clock than DateTime.UtcNow.
        File.SetLastWriteTimeUtc(_file, DateTime.UtcNow.AddSeconds(1));

        await orch.AutoSnapshotTickAsync(policy, DateTime.UtcNow.AddMinutes(31));
        int AutoCount() => orch.Snapshots!.ListSnapshots().Count(s => s.Reason == "auto_periodic");
        Assert.Equal(1, AutoCount());
        Assert.NotEqual(DateTime.MinValue, orch.LastAutoSnapTimeUtc);

        await orch.AutoSnapshotTickAsync(policy, DateTime.UtcNow.AddMinutes(62));
        Assert.Equal(1, AutoCount());
    }

    [Fact]
    public async Task DisposeDuringInitializeLeavesNoExceptionAndNoWatcher()
    {
        WriteSession(wholeFile: false);
        ReplayOrchestrator? orch = null;
        // Initialisation asks this provider before the baseline snapshot, half-way through.
        orch = new ReplayOrchestrator(_ws, 500, new AntigravityCredentialCache(), null,
            turnSnapshotEnabledProvider: () => { orch!.Dispose(); return true; }, backupRetentionDaysProvider: null);

        Assert.Null(await Record.ExceptionAsync(orch.InitializeAsync));
        await orch.PollAsync();
        Assert.Empty(orch.Store!.GetTurns());
        Assert.Null(await Record.ExceptionAsync(() => orch.DisposeAsync().AsTask()));
    }
}
