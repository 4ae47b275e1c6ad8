namespace TorteFen.Replay.Core;

/// <summary>
/// Kind of an <see cref="EditOp"/>. Stored as a number in turns.jsonl, so the order is fixed.
/// </summary>
public enum EditOpType
{
    StrReplace,
    Patch,
    Write,
    Create,
    Delete,
}
