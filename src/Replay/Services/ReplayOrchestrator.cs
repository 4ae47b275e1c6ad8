using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using TorteFen.Core;
using TorteFen.Licensing;
using TorteFen.Replay.Adapters;
using TorteFen.Replay.Core;
using TorteFen.Sync.Antigravity;

namespace TorteFen.Replay.Services;

/// <summary>
/// Creates and joins one workspace's replay services: the store and its highlights, the four
/// session parsers behind a polled <see cref="JsonlWatcher"/>, checkpoints, backups, snapshots
/// (manual, per turn and automatic) and the two restore services. MainWindow creates one per open
/// workspace, initialises it in the background and may dispose it before that finishes.
/// </summary>
public sealed class ReplayOrchestrator : IDisposable, IAsyncDisposable
{
    private const string AutoSnapshotReason = "auto_periodic";
    /// <summary>The watcher only flushes idle turns when something processes its files.</summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan AutoSnapshotCheckInterval = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan AgentBusyHold = TimeSpan.FromMinutes(2);

    private readonly int _storageCapMb;
    private readonly AntigravityCredentialCache _creds;
    private readonly Func<SnapshotIgnoreRules>? _ignoreRulesProvider;
    private readonly Func<bool>? _turnSnapshotEnabledProvider;
    private readonly Func<int>? _backupRetentionDaysProvider;
    private readonly ReconstructionEngine _engine = new();
    private readonly CancellationTokenSource _cts = new();
    /// <summary>Guards _init, _watcher, the timers and _disposed.</summary>
    private readonly object _gate = new();
    /// <summary>Completed turns are handled one after another, in the order they arrive.</summary>
    private readonly object _pipelineLock = new();
    private Task _pipeline = Task.CompletedTask;
    private Task? _init;
    private JsonlWatcher? _watcher;
    private AntigravityDetailParser? _antigravity;
    private Timer? _pollTimer;
    private Timer? _autoTimer;
    private int _autoTickRunning;
    /// <summary>Changes after this moment make the next automatic snapshot worth taking.</summary>
    private DateTime _autoCheckedUtc;
    /// <summary>
    /// False during the watcher's first read, whose turns completed before this session: the
    /// workspace no longer holds their post-state, so they get no per-turn snapshot.
    /// </summary>
    private volatile bool _live;
    /// <summary>When this session's services started: Antigravity turns begun earlier are not live.</summary>
    private DateTime _startedUtc;
    /// <summary>
    /// An agent is at work until then (UTC ticks): a pending turn holds off automatic snapshots for
    /// a while, a completed one lifts that at once.
    /// </summary>
    private long _agentBusyUntilTicks;
    private volatile bool _disposed;

    public ReplayOrchestrator(
        string workspacePath,
        int storageCapMb,
        AntigravityCredentialCache creds,
        Func<SnapshotIgnoreRules>? ignoreRulesProvider,
        Func<bool>? turnSnapshotEnabledProvider,
        Func<int>? backupRetentionDaysProvider)
    {
        if (string.IsNullOrWhiteSpace(workspacePath))
            throw new ArgumentException("Workspace path is required.", nameof(workspacePath));
        WorkspacePath = workspacePath;
        _storageCapMb = storageCapMb;
        _creds = creds;
        _ignoreRulesProvider = ignoreRulesProvider;
        _turnSnapshotEnabledProvider = turnSnapshotEnabledProvider;
        _backupRetentionDaysProvider = backupRetentionDaysProvider;
    }

    public string WorkspacePath { get; }

    // Null until InitializeAsync has created them; callers check.
    public SnapshotService? Snapshots { get; private set; }
    public BackupService? Backups { get; private set; }
    public CheckpointStore? Checkpoints { get; private set; }
    public RestoreService? Restorer { get; private set; }
    public SnapshotRestoreService? SnapshotRestorer { get; private set; }

    /// <summary>When this session's last automatic snapshot was taken; MinValue: none yet.</summary>
    public DateTime LastAutoSnapTimeUtc { get; private set; } = DateTime.MinValue;

    internal ReplayStore? Store { get; private set; }
    internal HighlightService? Highlights { get; private set; }
    internal TurnSnapshotService? TurnSnapshots { get; private set; }

    /// <summary>
    /// Every turn for the timeline: pending ones as they grow, completed ones once stored. Raised
    /// on a worker thread.
    /// </summary>
    internal event Action<TurnRecord>? TurnReceived;

    /// <summary>Starts the services once; later calls return the same task.</summary>
    public Task InitializeAsync()
    {
        lock (_gate)
            return _init ??= Task.Run(InitializeCoreAsync);
    }

    private async Task InitializeCoreAsync()
    {
        try
        {
            _startedUtc = _autoCheckedUtc = DateTime.UtcNow;
            if (_disposed) return;
            ReplayStorageMigrator.EnsureMigrated(WorkspacePath);

            var store = new ReplayStore(WorkspacePath);
            store.Initialize();
            Highlights = new HighlightService(store);
            Store = store;

            var checkpoints = new CheckpointStore(WorkspacePath, _storageCapMb);
            checkpoints.Initialize();
            Checkpoints = checkpoints;

            var backups = new BackupService(WorkspacePath);
            backups.Initialize();
            if (_backupRetentionDaysProvider != null)
                backups.EnforceRetention(_backupRetentionDaysProvider());
            Backups = backups;

            var blobs = new BlobStore(WorkspacePath);
            blobs.Initialize();
            var snapshots = new SnapshotService(WorkspacePath, blobs, _ignoreRulesProvider);
            snapshots.Initialize();
            var turnSnapshots = new TurnSnapshotService(WorkspacePath, snapshots, _turnSnapshotEnabledProvider);
            turnSnapshots.Initialize();
            Snapshots = snapshots;
            TurnSnapshots = turnSnapshots;

            Restorer = new RestoreService(WorkspacePath, checkpoints, backups);
            SnapshotRestorer = new SnapshotRestoreService(WorkspacePath, snapshots, blobs, backups);
            if (_disposed) return;

            // The baseline comes before any turn is read, so it holds the state before the first.
            await turnSnapshots.CaptureBaselineAsync(_cts.Token).ConfigureAwait(false);

            var registry = new ParserRegistry();
            registry.Register(new ClaudeCodeDetailParser(WorkspacePath));
            registry.Register(new CodexDetailParser(WorkspacePath));
            registry.Register(new CursorDetailParser(WorkspacePath));
            registry.Register(_antigravity = new AntigravityDetailParser(WorkspacePath, _creds));

            var watcher = new JsonlWatcher();
            watcher.TurnCompleted += EnqueueTurn;
            lock (_gate)
            {
                if (_disposed) return;
                _watcher = watcher;
            }
            // Claude Code turns the Copilot proxy routed are stored under the Copilot name.
            watcher.Initialize(WorkspacePath, registry.All, (ide, path) => Math.Max(store.GetMaxOffsetEnd(ide, path),
                store.GetMaxOffsetEnd(CopilotProxiedTurnRelabeler.CopilotIdeName, path)));
            _live = true;

            lock (_gate)
            {
                if (_disposed) return;
                _pollTimer = new Timer(_ => _ = PollAsync(), null, PollInterval, PollInterval);
                _autoTimer = new Timer(_ => _ = AutoSnapshotTickAsync(LoadAutoSnapshotPolicy(), DateTime.UtcNow),
                    null, AutoSnapshotCheckInterval, AutoSnapshotCheckInterval);
            }
            Debug.WriteLine($"[ReplayOrchestrator] Initialized for {WorkspacePath} ({store.GetTurns().Count} turn(s))");
        }
        catch (Exception ex) when (_disposed)
        {
            // Disposed mid-way: whatever failed was being torn down anyway.
            Debug.WriteLine("[ReplayOrchestrator] Initialize stopped by Dispose: " + ex.Message);
        }
    }

    /// <summary>
    /// Antigravity has no session file to watch: its latest turns are read when its tab loses
    /// focus, and go through the same handling as the watcher's.
    /// </summary>
    public async Task OnAntigravityTabDeactivatedAsync()
    {
        var parser = _antigravity;
        if (parser == null || _disposed) return;
        var turns = await parser.TryGetLatestTurnsAsync(WorkspacePath, _cts.Token).ConfigureAwait(false);
        // Each read returns the whole transcript: turns begun before this session also ended
        // before it, and, like the watcher's first pass, get no per-turn snapshot.
        foreach (var turn in turns) EnqueueTurn(turn, turn.Timestamp >= _startedUtc);
        await CurrentPipeline().ConfigureAwait(false);
    }

    /// <summary>Polls the session files and returns the handling of what that found.</summary>
    internal Task PollAsync()
    {
        try { _watcher?.Poll(); }
        catch (Exception ex) { Debug.WriteLine("[ReplayOrchestrator] Poll failed: " + ex.Message); }
        return CurrentPipeline();
    }

    private Task CurrentPipeline()
    {
        lock (_pipelineLock) return _pipeline;
    }

    /// <summary>The watcher's TurnCompleted handler: queues the turn behind those before it.</summary>
    internal void EnqueueTurn(TurnRecord turn) => EnqueueTurn(turn, _live);

    private void EnqueueTurn(TurnRecord turn, bool live)
    {
        if (turn == null) return;
        lock (_pipelineLock)
            _pipeline = _pipeline.ContinueWith(_ => HandleTurnAsync(turn, live), CancellationToken.None,
                TaskContinuationOptions.None, TaskScheduler.Default).Unwrap();
    }

    private async Task HandleTurnAsync(TurnRecord turn, bool live)
    {
        var store = Store;
        if (store == null) return;
        try
        {
            turn = CopilotProxiedTurnRelabeler.Maybe(turn, WorkspacePath);
            Interlocked.Exchange(ref _agentBusyUntilTicks, turn.IsPending ? (DateTime.UtcNow + AgentBusyHold).Ticks : 0);
            // A turn deleted from the timeline, even while pending, is not shown again.
            if (store.IsDeleted(turn.Id)) return;
            // Pending turns are only shown; the completed turn replaces them.
            if (turn.IsPending)
            {
                RaiseTurnReceived(turn);
                return;
            }
            if (store.HasTurn(turn.SessionPath, turn.OffsetStart, turn.OffsetEnd))
                return;
            await store.AppendTurnAsync(turn).ConfigureAwait(false);
            RaiseTurnReceived(turn);

            var ct = _cts.Token;
            try
            {
                var results = await _engine.ProcessTurnAsync(turn, WorkspacePath, ct).ConfigureAwait(false);
                if (Checkpoints is { } checkpoints)
                    await checkpoints.SaveAsync(turn.Id, turn.IdeName, results, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                Debug.WriteLine($"[ReplayOrchestrator] Checkpoint for {turn.Id} failed: {ex.Message}");
            }
            if (live && TurnSnapshots is { } turnSnapshots)
                await turnSnapshots.CaptureForTurnCompleteAsync(turn.Id, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            Debug.WriteLine($"[ReplayOrchestrator] Turn {turn.Id} handling failed: {ex.Message}");
        }
    }

    private void RaiseTurnReceived(TurnRecord turn)
    {
        try { TurnReceived?.Invoke(turn); }
        catch (Exception ex) { Debug.WriteLine("[ReplayOrchestrator] TurnReceived handler threw: " + ex.Message); }
    }

    /// <summary>
    /// True when a per-turn snapshot holds the turn's state in that direction. Post is the turn's
    /// own; Pre is the previous turn's post snapshot, or the workspace baseline for a first turn,
    /// when taken before the turn began and no deleted turn lay between them.
    /// </summary>
    public bool HasTurnSnapshot(string turnId, RestoreDirection direction)
        => FindTurnSnapshotId(turnId, direction) != null;

    private string? FindTurnSnapshotId(string turnId, RestoreDirection direction)
    {
        var turnSnapshots = TurnSnapshots;
        var store = Store;
        if (turnSnapshots == null || store == null || string.IsNullOrEmpty(turnId)) return null;
        var own = turnSnapshots.GetSnapshotsForTurn(turnId);
        var id = direction == RestoreDirection.Post ? own?.PostSnapshotId : own?.PreSnapshotId;
        if (direction == RestoreDirection.Pre && string.IsNullOrEmpty(id))
        {
            var turns = store.GetTurns();
            int index = -1;
            for (int i = 0; i < turns.Count && index < 0; i++)
                if (string.Equals(turns[i].Id, turnId, StringComparison.Ordinal)) index = i;
            // The snapshot before the turn (the baseline holds the workspace as first opened) is its
            // pre-state only if taken before it began, and if no deleted turn began between the
            // previous turn (for a first turn, any time) and this one.
            var before = turnSnapshots.GetSnapshotsForTurn(index == 0 ? TurnSnapshotService.BaselineTurnId : index > 0 ? turns[index - 1].Id : string.Empty);
            if (before != null && turns[index].Timestamp >= before.UpdatedUtc
                && !store.MayHaveDeletedTurnBetween((index > 0 ? turns[index - 1].Timestamp : null) ?? DateTime.MinValue, turns[index].Timestamp!.Value))
                id = before.PostSnapshotId;
        }
        return string.IsNullOrEmpty(id) ? null : id;
    }

    /// <summary>
    /// Restores a turn's pre- or post-state: from its per-turn snapshot where one exists
    /// (byte-accurate), else from its checkpoint's reconstruction.
    /// </summary>
    public async Task<RestoreOperationResult> RestoreTurnAsync(
        string turnId,
        RestoreDirection direction,
        RestoreMode mode,
        IProgress<string>? progress,
        CancellationToken ct)
    {
        if (!LicenseGate.CanRestore())
            return RestoreService.Failure(mode, direction, "Restore unavailable (license limit)");
        var snapshotId = FindTurnSnapshotId(turnId, direction);
        if (snapshotId != null && SnapshotRestorer is { } snapshotRestorer)
        {
            var result = await snapshotRestorer.RestoreAsync(snapshotId, mode, progress, ct).ConfigureAwait(false);
            return result with { Direction = direction };
        }
        if (Restorer is { } restorer)
            return await restorer.RestoreAsync(turnId, direction, mode, progress, ct).ConfigureAwait(false);
        return RestoreService.Failure(mode, direction, "Restore service is not available yet.");
    }

    private static AutoSnapshotConfig LoadAutoSnapshotPolicy()
    {
        var cfg = AppConfig.Load();
        return new AutoSnapshotConfig(cfg.AutoSnapshotEnabled, cfg.AutoSnapshotIntervalMinutes,
            cfg.AutoSnapshotRetentionDays, cfg.AutoSnapshotKeepAll);
    }

    /// <summary>
    /// One turn of the automatic snapshot loop: once the interval has passed since the last check,
    /// and no agent is mid-turn, snapshots the workspace if anything changed since, then applies
    /// retention (unless KeepAll) and collects unreferenced blobs.
    /// </summary>
    internal async Task AutoSnapshotTickAsync(AutoSnapshotConfig policy, DateTime nowUtc)
    {
        var snapshots = Snapshots;
        if (!policy.Enabled || snapshots == null || _disposed || nowUtc.Ticks < Interlocked.Read(ref _agentBusyUntilTicks)) return;
        if (Interlocked.Exchange(ref _autoTickRunning, 1) == 1) return;
        try
        {
            if (nowUtc - _autoCheckedUtc < policy.EffectiveInterval) return;
            var since = _autoCheckedUtc;
            _autoCheckedUtc = nowUtc;
            var ct = _cts.Token;
            if (!snapshots.HasWorkspaceChangedSince(since, ct)) return;

            var manifest = await snapshots.CreateAsync(AutoSnapshotReason, ct).ConfigureAwait(false);
            if (manifest == null) return;
            LastAutoSnapTimeUtc = manifest.CreatedAtUtc;
            // Retention that deleted something has collected the blobs already.
            if (!policy.KeepAll && await snapshots.EnforceRetentionAsync(policy.RetentionDays, ct).ConfigureAwait(false) > 0)
                return;
            await snapshots.GarbageCollectAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Debug.WriteLine("[ReplayOrchestrator] Auto snapshot failed: " + ex.Message);
        }
        finally
        {
            Volatile.Write(ref _autoTickRunning, 0);
        }
    }

    /// <summary>
    /// Stops the watcher and timers at once; turns the watcher flushes on the way out are still
    /// stored, while their checkpoints and snapshots are cancelled.
    /// </summary>
    public void Dispose()
    {
        if (BeginShutdown()) _cts.Cancel();
    }

    /// <summary>Like Dispose, but lets the turns already received finish their handling first.</summary>
    public async ValueTask DisposeAsync()
    {
        if (!BeginShutdown()) return;
        await CurrentPipeline().ConfigureAwait(false);
        _cts.Cancel();
        Task? init;
        lock (_gate) init = _init;
        if (init != null) await init.ConfigureAwait(false);
    }

    private bool BeginShutdown()
    {
        JsonlWatcher? watcher;
        lock (_gate)
        {
            if (_disposed) return false;
            _disposed = true;
            watcher = _watcher;
            _watcher = null;
            _pollTimer?.Dispose();
            _autoTimer?.Dispose();
        }
        // Disposing the watcher flushes every open turn into the pipeline.
        try { watcher?.Dispose(); }
        catch (Exception ex) { Debug.WriteLine("[ReplayOrchestrator] Watcher dispose failed: " + ex.Message); }
        return true;
    }
}
