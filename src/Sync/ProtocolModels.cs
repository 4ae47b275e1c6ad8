using System.Text.Json.Serialization;

namespace TorteFen.Sync;

/// <summary>
/// A file change captured by the FileSystemWatcher. Written into
/// the context log as part of the auto-generated change summary.
/// </summary>
public sealed class FileChange
{
    /// <summary>Absolute path on disk.</summary>
    public string FilePath { get; init; } = string.Empty;

    /// <summary>"created" | "modified" | "deleted".</summary>
    public string Action { get; init; } = string.Empty;

    /// <summary>
    /// Set from DateTime.UtcNow by ContextTracker, so this is UTC.
    /// </summary>
    public System.DateTime Timestamp { get; init; }

    /// <summary>IDE name that was active when the watcher recorded this change.</summary>
    public string ActiveIde { get; init; } = string.Empty;
}

/// <summary>
/// A single chat message from an IDE conversation.
/// </summary>
public sealed class ChatMessage
{
    /// <summary>
    /// Role is free text; only "user" and "assistant" are expected.
    /// </summary>
    public string Role { get; init; } = string.Empty;     // "user" | "assistant"
    public string Content { get; init; } = string.Empty;
    public System.DateTime Timestamp { get; init; }
    public string IdeName { get; init; } = string.Empty;
}

/// <summary>A command-execution result from an IDE's terminal/run session.</summary>
public sealed class CommandResult
{
    /// <summary>
    /// The command line as run.
    /// </summary>
    public string Command { get; init; } = string.Empty;
    /// <summary>
    /// Process exit code, where 0 conventionally means success.
    /// </summary>
    public int ExitCode { get; init; }
}
