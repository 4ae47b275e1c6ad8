namespace TorteFen.Sync;

/// <summary>
/// Single edit line from external <c>.ai_edit_log</c> JSONL (path, action, timestamp, IDE).
/// </summary>
public sealed class FileChange
{
    /// <summary>
    /// UTC timestamp for the edit (from the JSONL row; parsed to UTC in the reader).
    /// </summary>
    public DateTime Timestamp { get; init; }

    /// <summary>Relative path inside the repo as recorded in the log.</summary>
    public string FilePath { get; init; } = string.Empty;

    /// <summary>Raw action token (e.g. Create, Edit) for UI/debug; not localized.</summary>
    public string Action { get; init; } = string.Empty;

    /// <summary>Which IDE or tool wrote the line (e.g. Cursor, Claude Code).</summary>
    public string ActiveIde { get; init; } = string.Empty;
}
