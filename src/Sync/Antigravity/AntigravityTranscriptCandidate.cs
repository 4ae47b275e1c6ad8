using System;

namespace TorteFen.Sync.Antigravity;

/// <summary>
/// One transcript file found under a watched project.
/// </summary>
public sealed record AntigravityTranscriptCandidate(
    string FilePath,
    string CascadeId,
    DateTime LastWriteUtc);
