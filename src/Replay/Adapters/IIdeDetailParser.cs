using TorteFen.Replay.Core;

namespace TorteFen.Replay.Adapters;

/// <summary>
/// Reads one IDE's session files and groups their entries into turns. JsonlWatcher drives it:
/// it reads new entries into a buffer, then completes, flushes or previews the turn in it.
/// </summary>
public interface IIdeDetailParser
{
    string IdeName { get; }

    IEnumerable<string> GetSessionPaths(string workspacePath);

    IEnumerable<string> GetWatchRoots(string workspacePath);

    IEnumerable<RawEntry> ReadNewEntries(string path, long fromOffset, out long newOffset);

    /// <summary>Returns a finished turn and removes its entries from the buffer, or null.</summary>
    TurnRecord? TryCompleteTurn(List<RawEntry> buffer);

    /// <summary>Turns whatever the buffer holds into a turn once the file has gone idle, or null.</summary>
    TurnRecord? FlushPendingTurn(List<RawEntry> buffer);

    /// <summary>A pending (IsPending) preview of the open turn, leaving the buffer as it is.</summary>
    TurnRecord? BuildPendingSnapshot(List<RawEntry> buffer);
}
