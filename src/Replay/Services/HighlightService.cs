/*
 * Wraps the highlight map kept by ReplayStore: reads go straight to the store's dictionary, and
 * writes go through SetAsync, which awaits the store and then raises HighlightChanged with the
 * turn's current highlight.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using TorteFen.Replay.Core;

namespace TorteFen.Replay.Services;

public sealed class HighlightService
{
    private readonly ReplayStore _store;
    public event Action<string, Highlight?>? HighlightChanged;

    public HighlightService(ReplayStore store)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
    }

    /// <summary>
    /// An empty ID returns null here, and false in Has, without touching the store.
    /// </summary>
    public Highlight? Get(string turnId)
    {
        if (string.IsNullOrEmpty(turnId)) return null;
        return _store.GetHighlights().TryGetValue(turnId, out var h) ? h : null;
    }

    public bool Has(string turnId)
    {
        if (string.IsNullOrEmpty(turnId)) return false;
        return _store.GetHighlights().ContainsKey(turnId);
    }

    public IEnumerable<string> GetHighlightedTurnIds()
    {
        return _store.GetHighlights().Keys;
    }

    public IReadOnlyDictionary<string, Highlight> GetAll()
    {
        return _store.GetHighlights();
    }

    /// <summary>
    /// An empty color sends null in the event without re-reading the store; otherwise the event
    /// carries what Get returns after the write has been awaited. Handler exceptions are logged and
    /// swallowed, so the call still completes normally.
    /// </summary>
    public async Task SetAsync(string turnId, string? color, string? note)
    {
        if (string.IsNullOrEmpty(turnId))
            throw new ArgumentException("turnId required", nameof(turnId));

        await _store.SetHighlightAsync(turnId, color, note).ConfigureAwait(false);

        var h = string.IsNullOrEmpty(color) ? null : Get(turnId);
        try { HighlightChanged?.Invoke(turnId, h); }
        catch (Exception ex)
        {
            Debug.WriteLine("[HighlightService] HighlightChanged handler threw: " + ex.Message);
        }
    }

    /// <summary>
    /// Removal is SetAsync with no color or note, so listeners receive null for the turn.
    /// </summary>
    public Task RemoveAsync(string turnId)
    {
        return SetAsync(turnId, null, null);
    }
}
