using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorteFen.Replay.Services;

/// <summary>
/// turn ↔ snapshot 매핑 항목. turn 별 사전/사후 snapshotId 를 보관.
/// </summary>
public sealed record TurnSnapshotEntry(
    [property: JsonPropertyName("turnId")] string TurnId,
    [property: JsonPropertyName("preSnapshotId")] string PreSnapshotId,
    [property: JsonPropertyName("postSnapshotId")] string PostSnapshotId,
    [property: JsonPropertyName("updatedUtc")] DateTime UpdatedUtc);
