namespace TorteFen.Replay.Core;
/// <summary>
/// A single file within a checkpoint, with its pre/post text content.
/// </summary>
public sealed record LoadedCheckpointFile(
    string RelativePath,
    string AbsolutePath,
    string? PreContent,
    string? PostContent,
    ReconstructionStatus PreStatus,
    PostStateStatus PostStatus,
    string? FailReason);

/// <summary>
/// A loaded checkpoint with all its file contents read eagerly.
/// </summary>
public sealed record LoadedCheckpoint(
    string TurnId,
    string IdeName,
    DateTime SavedAtUtc,
    IReadOnlyList<LoadedCheckpointFile> Files);
