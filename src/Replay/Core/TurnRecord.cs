using System.Security.Cryptography;
using System.Text;

namespace TorteFen.Replay.Core;

/// <summary>
/// One agent turn (a user prompt and the assistant's answer with its edits) read from an IDE's
/// session file. Stored one per line in turns.jsonl; the parameter names are the stored names.
/// </summary>
public sealed record TurnRecord(
    string Id,
    string IdeName,
    bool IsSubagent,
    string SessionPath,
    long OffsetStart,
    long OffsetEnd,
    DateTime? Timestamp,
    string UserPrompt,
    string AssistantSummary,
    IReadOnlyList<EditOp> EditOps,
    IReadOnlyList<string> AllFilesAffected,
    bool IsReconstructable,
    string? WorkspacePath,
    bool IsPending)
{
    /// <summary>
    /// Deterministic id of the turn that starts at <paramref name="offsetStart"/> in
    /// <paramref name="sessionPath"/>, so the same turn read again gets the same id.
    /// </summary>
    public static string StableIdFromOffset(string sessionPath, long offsetStart)
    {
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes((sessionPath ?? string.Empty) + "|" + offsetStart));
        return Convert.ToHexString(hash, 0, 12).ToLowerInvariant();
    }
}
