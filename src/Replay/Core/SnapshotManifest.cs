namespace TorteFen.Replay.Core;

/// <summary>
/// One workspace snapshot: the files captured, each pointing at a content-addressed blob.
/// Written as the snapshot's manifest JSON.
/// </summary>
public sealed record SnapshotManifest(
    string Id,
    DateTime CreatedAtUtc,
    string Reason,
    int FileCount,
    long TotalBytes,
    IReadOnlyList<SnapshotFileEntry> Files);

/// <summary>
/// A file of a snapshot, by workspace-relative path (forward slashes). A file that couldn't be
/// read is kept as Missing with an empty hash.
/// </summary>
public sealed record SnapshotFileEntry(
    string RelativePath,
    string BlobHash,
    long Size,
    bool Missing);
