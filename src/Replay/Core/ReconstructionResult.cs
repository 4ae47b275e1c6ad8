/*
 * Carries one file's pre and post content, reconstruction status and optional failure reason.
 */
namespace TorteFen.Replay.Core;
public sealed record ReconstructionResult(
    string FilePath,
    string? PreContent,
    string? PostContent,
    ReconstructionStatus Status,
    string? FailReason);
