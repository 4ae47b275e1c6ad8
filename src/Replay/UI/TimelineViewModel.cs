using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Windows.Threading;
using TorteFen.Replay.Core;
using TorteFen.Replay.Services;

namespace TorteFen.Replay.UI;

/// <summary>
/// The replay panel's view model: the attached workspace's turns and (non-turn) snapshots as
/// cards, oldest first, kept current as the orchestrator reports turns and snapshots.
/// <see cref="Items"/> changes only on the dispatcher's thread.
/// </summary>
public sealed class TimelineViewModel
{
    private readonly Dispatcher _dispatcher;
    private ReplayOrchestrator? _orchestrator;
    private SnapshotService? _snapshots;
    private Action<TurnRecord>? _onTurn;
    private Action<SnapshotManifest>? _onSnapshotCreated;
    private Action<string>? _onSnapshotDeleted;
    /// <summary>
    /// Bumped by every Attach and Detach, so updates of an earlier attachment are dropped (turns go by
    /// orchestrator instead, see Attach).
    /// </summary>
    private int _generation;

    public TimelineViewModel(Dispatcher dispatcher)
    {
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
    }

    /// <summary>The cards shown: <see cref="TurnCardViewModel"/> and <see cref="SnapshotCardViewModel"/>.</summary>
    public ObservableCollection<object> Items { get; } = new();

    /// <summary>Raised when the user clicks a turn card.</summary>
    public event Action<TurnRecord>? TurnSelected;

    /// <summary>
    /// Shows <paramref name="orchestrator"/>'s timeline, replacing any earlier attachment; called
    /// again once the orchestrator has initialised, when its store and snapshots exist.
    /// </summary>
    public void Attach(ReplayOrchestrator orchestrator)
    {
        ArgumentNullException.ThrowIfNull(orchestrator);
        // A pending turn is raised once: re-attaching the same orchestrator keeps its cards and the
        // turns raised to the earlier handler, and the new handler is added first so none is missed.
        var pending = orchestrator == _orchestrator ? Items.OfType<TurnCardViewModel>().Where(c => c.IsPending).ToList() : new();
        Action<TurnRecord> onTurn = turn => _dispatcher.BeginInvoke((Action)(() =>
        {
            if (_orchestrator == orchestrator) AddOrReplace(CreateTurnCard(orchestrator, turn));
        }));
        orchestrator.TurnReceived += onTurn;
        Detach();
        int generation = _generation;
        _orchestrator = orchestrator;
        _onTurn = onTurn;
        OnUi(generation, () => pending.ForEach(AddOrReplace));
        _snapshots = orchestrator.Snapshots;
        if (_snapshots != null)
        {
            _onSnapshotCreated = m =>
            {
                if (IsTimelineSnapshot(m))
                    OnUi(generation, () => Items.Add(new SnapshotCardViewModel(m, Items.OfType<SnapshotCardViewModel>().LastOrDefault()?.Manifest.Id)));
            };
            _onSnapshotDeleted = id => OnUi(generation, () => RemoveWhere(c => c is SnapshotCardViewModel s && s.Manifest.Id == id));
            _snapshots.SnapshotCreated += _onSnapshotCreated;
            _snapshots.SnapshotDeleted += _onSnapshotDeleted;
        }

        // Manifests are read off the UI thread; cards that arrived meanwhile are kept, in time order.
        Task.Run(() => BuildCards(orchestrator)).ContinueWith(t =>
        {
            if (t.IsFaulted)
            {
                Debug.WriteLine("[TimelineViewModel] Load failed: " + t.Exception?.GetBaseException().Message);
                return;
            }
            OnUi(generation, () =>
            {
                var loaded = new HashSet<string>(t.Result.Select(Key), StringComparer.Ordinal);
                var arrived = Items.Where(c => !loaded.Contains(Key(c))).ToList();
                Items.Clear();
                foreach (var card in t.Result.Concat(arrived).OrderBy(At)) Items.Add(card);
            });
        }, TaskScheduler.Default);
    }

    public void Detach()
    {
        _generation++;
        if (_orchestrator != null) _orchestrator.TurnReceived -= _onTurn;
        if (_snapshots != null)
        {
            _snapshots.SnapshotCreated -= _onSnapshotCreated;
            _snapshots.SnapshotDeleted -= _onSnapshotDeleted;
        }
        _orchestrator = null;
        _snapshots = null;
        OnUi(_generation, Items.Clear);
    }

    public void RaiseTurnSelected(TurnCardViewModel card)
    {
        if (card != null) TurnSelected?.Invoke(card.Record);
    }

    /// <summary>False when no orchestrator (or no store yet) is attached.</summary>
    public async Task<bool> SetHighlightAsync(string turnId, string color, string? note)
    {
        var highlights = _orchestrator?.Highlights;
        if (highlights == null || string.IsNullOrEmpty(turnId)) return false;
        await highlights.SetAsync(turnId, color, note);
        return true;
    }

    public Task RemoveHighlightAsync(string turnId)
        => _orchestrator?.Highlights?.RemoveAsync(turnId) ?? Task.CompletedTask;

    /// <summary>
    /// Tombstones the turn in the store and drops its card, checkpoint and per-turn snapshots.
    /// False when nothing is attached or the store could not record the delete.
    /// </summary>
    public async Task<bool> DeleteTurnAsync(string turnId)
    {
        var orchestrator = _orchestrator;
        var store = orchestrator?.Store;
        if (orchestrator == null || store == null || !await store.DeleteTurnAsync(turnId)) return false;
        OnUi(_generation, () => RemoveWhere(c => c is TurnCardViewModel t && t.Record.Id == turnId));
        try
        {
            if (orchestrator.Checkpoints != null) await orchestrator.Checkpoints.DeleteAsync(turnId);
            if (orchestrator.TurnSnapshots != null) await orchestrator.TurnSnapshots.DeleteSnapshotsForTurnAsync(turnId);
        }
        catch (Exception ex) { Debug.WriteLine($"[TimelineViewModel] Cleanup after deleting {turnId} failed: {ex.Message}"); }
        return true;
    }

    private static List<object> BuildCards(ReplayOrchestrator orchestrator)
    {
        var cards = new List<object>();
        foreach (var turn in orchestrator.Store?.GetTurns() ?? Array.Empty<TurnRecord>())
            cards.Add(CreateTurnCard(orchestrator, turn));
        // Newest first, so each one's previous is the next in the list.
        var snapshots = (orchestrator.Snapshots?.ListSnapshots() ?? Array.Empty<SnapshotManifest>()).Where(IsTimelineSnapshot).ToList();
        for (int i = 0; i < snapshots.Count; i++)
            cards.Add(new SnapshotCardViewModel(snapshots[i], i + 1 < snapshots.Count ? snapshots[i + 1].Id : null));
        return cards.OrderBy(At).ToList();
    }

    private static DateTime At(object card) => card switch
    {
        TurnCardViewModel t => t.Record.Timestamp ?? DateTime.MinValue,
        SnapshotCardViewModel s => s.Manifest.CreatedAtUtc,
        _ => DateTime.MinValue,
    };

    private static TurnCardViewModel CreateTurnCard(ReplayOrchestrator orchestrator, TurnRecord turn)
    {
        var card = new TurnCardViewModel(turn, id => orchestrator.HasTurnSnapshot(id, RestoreDirection.Pre));
        card.ApplyHighlight(orchestrator.Highlights?.Get(turn.Id));
        return card;
    }

    /// <summary>Per-turn snapshots (reasons turn_pre_, turn_post_, turn_baseline) belong to their turn cards.</summary>
    private static bool IsTimelineSnapshot(SnapshotManifest m) => !(m.Reason ?? string.Empty).StartsWith("turn_", StringComparison.Ordinal);

    private static string Key(object card) => card switch
    {
        TurnCardViewModel t => "turn:" + t.Record.Id,
        SnapshotCardViewModel s => "snapshot:" + s.Manifest.Id,
        _ => string.Empty,
    };

    /// <summary>
    /// A pending turn's card is replaced by its later versions (same id), a completed one never by
    /// a pending copy read after it; a new card goes after every card not later than it (a turn
    /// read late, e.g. Antigravity's, may have begun earlier).
    /// </summary>
    private void AddOrReplace(TurnCardViewModel card)
    {
        for (int i = 0; i < Items.Count; i++)
        {
            if (Items[i] is TurnCardViewModel old && old.Record.Id == card.Record.Id)
            {
                if (card.IsPending && !old.IsPending) return;
                Items[i] = card;
                return;
            }
        }
        int at = Items.Count;
        while (at > 0 && At(Items[at - 1]) > At(card)) at--;
        Items.Insert(at, card);
    }

    private void RemoveWhere(Func<object, bool> match)
    {
        for (int i = Items.Count - 1; i >= 0; i--)
            if (match(Items[i])) Items.RemoveAt(i);
    }

    private void OnUi(int generation, Action action)
    {
        void Run()
        {
            if (generation == _generation) action();
        }
        if (_dispatcher.CheckAccess()) Run();
        else _dispatcher.BeginInvoke((Action)Run);
    }
}
