using System.Collections.Generic;

namespace TorteFen.Sync;

/// <summary>A continuity block still waiting for the next IDE's verification.</summary>
public sealed record PendingBlockInfo(string Id, string Sender, int TurnCount);

/// <summary>One row of .tortefen/sync-notes.md.</summary>
public sealed record VerifiedEntryInfo(string Timestamp, string Ide, string BlockId, string Summary);

/// <summary>What ContinuityLogger.ReadActivity returns for the Sync Activity window.</summary>
public sealed record SyncActivitySnapshot(
    IReadOnlyList<PendingBlockInfo> PendingBlocks,
    IReadOnlyList<VerifiedEntryInfo> VerifiedEntries);
