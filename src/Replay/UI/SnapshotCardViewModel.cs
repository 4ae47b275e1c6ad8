using TorteFen.Replay.Core;

namespace TorteFen.Replay.UI;

/// <summary>
/// A snapshot on the replay timeline; <see cref="PreviousSnapshotId"/> is the next older one shown,
/// for the card's "Restore previous" button (null on the oldest).
/// </summary>
public sealed class SnapshotCardViewModel
{
    public SnapshotCardViewModel(SnapshotManifest manifest, string? previousSnapshotId)
    {
        Manifest = manifest ?? throw new ArgumentNullException(nameof(manifest));
        PreviousSnapshotId = previousSnapshotId;
    }

    public SnapshotManifest Manifest { get; }
    public string? PreviousSnapshotId { get; }
}
