/*
 * Holds one event as init-only values, plus the plan steps it carries. Nothing here parses or
 * checks input, so each value is whatever the creator set. Unset strings and lists start empty
 * rather than null.
 */
using System;
using System.Collections.Generic;

namespace TorteFen.Sync;

public sealed class CodexEvent
{
    public string RawType { get; init; } = string.Empty;
    public DateTime Timestamp { get; init; }
    public CodexEventKind Kind { get; init; }
    public string? Message { get; init; }
    public string? AgentPhase { get; init; }
    /// <summary>
    /// Defaults to false when the creator does not set it.
    /// </summary>
    public bool PatchSuccess { get; init; }
    public List<string> ChangedFiles { get; init; } = new();
    /// <summary>
    /// Per-file action keyed by the same path string used in <see cref="ChangedFiles"/>
    /// (case-insensitive); empty when the source supplied none.
    /// </summary>
    public Dictionary<string, string> FileActions { get; init; } = new(StringComparer.OrdinalIgnoreCase);
    public string? Command { get; init; }
    /// <summary>
    /// Nullable, so a missing exit code stays distinct from a real exit code of zero.
    /// </summary>
    public int? ExitCode { get; init; }
    public string? Stderr { get; init; }
    public List<CodexPlanStep> PlanSteps { get; init; } = new();
    public string? PlanExplanation { get; init; }
    public string? LastAgentMessage { get; init; }
    public bool HasEncryptedContent { get; init; }
    public bool IsViewImage { get; init; }
}

/// <summary>
/// Step and Status are free text and default to empty strings.
/// </summary>
public sealed class CodexPlanStep
{
    public string Step { get; init; } = string.Empty;
    public string Status { get; init; } = string.Empty;
}
