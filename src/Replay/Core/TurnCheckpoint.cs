namespace TorteFen.Replay.Core;

/// <summary>
/// Outcome of saving one turn's checkpoint zip: the worst pre-state status, whether any post-state
/// is missing, and the zip's path.
/// </summary>
public sealed record TurnCheckpoint(
    string TurnId,
    ReconstructionStatus Status,
    PostStateStatus PostStatus,
    string RelativePath);
