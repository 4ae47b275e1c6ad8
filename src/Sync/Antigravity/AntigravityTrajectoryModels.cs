#nullable enable
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace TorteFen.Sync.Antigravity
{
    /// <summary>
    /// Typed wrappers around `antigravity_trajectory.json`. The Jetski format is versioned and
    /// per-step `Type` enum-like strings (e.g. `CORTEX_STEP_TYPE_USER_INPUT`) select the inner
    /// payload. Each WorkflowFile produces JSON with slightly different inner keys, hence the
    /// loose-bag design: the typed envelope is stable, the inner payload is `JsonNode`-typed.
    ///
    /// We deliberately do NOT model every single `CORTEX_STEP_TYPE_*` exhaustively as a typed
    /// class — only the ones the renderer cares about. Everything else round-trips through
    /// <see cref="JsonNode"/> for tooling/debugging.
    /// </summary>
    public sealed class Trajectory
    {
        public string TrajectoryId { get; set; } = string.Empty;
        public string CascadeId { get; set; } = string.Empty;
        /// <summary>E.g. <c>CASCADE_RUN</c>.</summary>
        public string TrajectoryType { get; set; } = string.Empty;
        public List<TrajectoryStep> Steps { get; set; } = new List<TrajectoryStep>();
    }

    /// <summary>
    /// One step in a cascade. The `Type` discriminator picks which inner payload is populated;
    /// the inner payload keys vary across `WorkflowFile` so we keep them as <see cref="JsonNode"/>
    /// plus a handful of typed fields for the steps the renderer reads.
    /// </summary>
    public sealed class TrajectoryStep
    {
        /// <summary>E.g. <c>CORTEX_STEP_TYPE_USER_INPUT</c>.</summary>
        public string Type { get; set; } = string.Empty;
        /// <summary>
        /// Nullable because some steps carry no index; a missing value stays null rather than
        /// reading as index 0.
        /// </summary>
        public int? StepIndex { get; set; }
        /// <summary>Typically <c>CORTEX_STEP_STATUS_DONE</c>.</summary>
        public string? Status { get; set; }

        /// <summary>Per-step timestamps. Used to approximate per-turn attribution.</summary>
        public StepMetadata? Metadata { get; set; }

        /// <summary>Populated only when <c>Type == "CORTEX_STEP_TYPE_USER_INPUT"</c>.</summary>
        public UserInput? UserInput { get; set; }
        /// <summary>Populated only when <c>Type == "CORTEX_STEP_TYPE_PLANNER_RESPONSE"</c>.</summary>
        public PlannerResponse? PlannerResponse { get; set; }
        /// <summary>Populated only when <c>Type == "CORTEX_STEP_TYPE_CHECKPOINT"</c>.</summary>
        public Checkpoint? Checkpoint { get; set; }

        // ----- Tool-call minor payloads (kept as JsonNode; renderers format inline) -----
        public JsonNode? ViewFile { get; set; }
        public JsonNode? ListDirectory { get; set; }
        public JsonNode? RunCommand { get; set; }
        public JsonNode? Search { get; set; }             // CORTEX_STEP_TYPE_SEARCH_WEB
        public JsonNode? GrepSearch { get; set; }         // CORTEX_STEP_TYPE_GREP_SEARCH
        public JsonNode? EditFile { get; set; }           // CORTEX_STEP_TYPE_EDIT_FILE
        public JsonNode? WriteFile { get; set; }          // CORTEX_STEP_TYPE_WRITE_TO_FILE
        public JsonNode? GenerateImage { get; set; }      // CORTEX_STEP_TYPE_GENERATE_IMAGE

        /// <summary>
        /// Read by RenderErrorSummary, which prefers the inner Error strings over the outer
        /// Message.
        /// </summary>
        public ErrorMessage? ErrorMessage { get; set; }
    }

    public sealed class StepMetadata
    {
        public string? CreatedAt { get; set; }
        public string? StartedAt { get; set; }
        public string? CompletedAt { get; set; }
        /// <summary>E.g. <c>CORTEX_TRAJECTORY_SOURCE_USER</c> vs <c>CORTEX_TRAJECTORY_SOURCE_MODEL</c>.</summary>
        public string? Source { get; set; }
    }

    public sealed class UserInput
    {
        /// <summary>Plain-text echo. Useful when <see cref="Items"/> is empty (older WF format).</summary>
        public string? UserResponse { get; set; }
        /// <summary>
        /// Initialized so callers can iterate without a null check; an empty list is the case where
        /// UserResponse is the only text.
        /// </summary>
        public List<UserInputItem> Items { get; set; } = new List<UserInputItem>();
    }

    public sealed class UserInputItem
    {
        public string? Text { get; set; }
    }

    public sealed class PlannerResponse
    {
        public string? Response { get; set; }
        /// <summary>Post-thinking, post-tool-rewrite response (matches DB <c>toolCallResponse</c>).</summary>
        public string? ModifiedResponse { get; set; }
        public string? Thinking { get; set; }
        public string? ThinkingSignature { get; set; }
        public string? MessageId { get; set; }
        public string? ThinkingDuration { get; set; }
        public string? StopReason { get; set; }
        /// <summary>Present only in some WorkflowFiles; typically empty in v1.22.4.</summary>
        public List<ToolCall>? ToolCalls { get; set; }
    }

    public sealed class ToolCall
    {
        public string? Id { get; set; }
        public string? Name { get; set; }
        public string? ArgumentsJson { get; set; }
        public string? ThinkingSignature { get; set; }
    }

    public sealed class Checkpoint
    {
        public bool IntentOnly { get; set; }
        /// <summary>
        /// Plain int, so a checkpoint that omits this field reads as 0.
        /// </summary>
        public int IncludedStepIndexEnd { get; set; }
        public string? UserIntent { get; set; }
        public List<string>? ConversationLogUris { get; set; }
        public List<string>? UserRequests { get; set; }
    }

    public sealed class ErrorMessage
    {
        public string? Message { get; set; }
        public ErrorBody? Error { get; set; }
    }

    public sealed class ErrorBody
    {
        public string? UserErrorMessage { get; set; }
        public string? ModelErrorMessage { get; set; }
        public string? ShortError { get; set; }
        public string? FullError { get; set; }
        public string? Details { get; set; }
        public bool? IsBenign { get; set; }
    }

    /// <summary>
    /// Render options threaded through the renderer pipeline.
    /// </summary>
    public sealed class RenderOptions
    {
        /// <summary>If set, only the last N user turns are rendered (continuity preset).</summary>
        public int? SliceLastNTurns { get; set; }
        /// <summary>Apply HEAD/TAIL truncation to bash blobs, file contents, diffs.</summary>
        public bool Aggressive { get; set; }
        /// <summary>Default false: thinking is dropped and only the TLDR extraction runs.</summary>
        public bool KeepThinking { get; set; }
        /// <summary>
        /// Skip the first N user-input turns when rendering (used by the cascade-boundary detector
        /// when a tab sees an in-tab cascade flip and we don't want to dump the previous cascade's
        /// history alongside the new cascade's handoff).
        /// </summary>
        public int SkipFirstNUserTurns { get; set; }
        /// <summary>
        /// No member shown here reads or writes this; Continuity leaves it at TimeSpan.Zero.
        /// </summary>
        public TimeSpan Duration { get; set; }
        /// <summary>
        /// When set, the caller passes the cascade id it expected; if the selector swaps in a
        /// different cascade, the reader clears <see cref="SkipFirstNUserTurns"/>.
        /// </summary>
        public string? ExpectedSessionId { get; set; }
        /// <summary>
        /// Forward-compat hook: when set, drop turns whose `metadata.completedAt` is older than this
        /// UTC instant.
        /// </summary>
        public DateTime? SinceUtc { get; set; }

        /// <summary>
        /// Returns a fresh instance on every call because the session reader may reset
        /// SkipFirstNUserTurns on the object it is given; a shared instance would carry that change
        /// into later renders.
        /// </summary>
        public static RenderOptions Continuity() => new RenderOptions
        {
            SliceLastNTurns = 3,
            Aggressive = true,
            KeepThinking = false,
            IncludeToolCalls = false,
            IncludeTldr = false,
        };

        /// <summary>
        /// Both default to true, so a plain new RenderOptions includes tool calls and TLDR; only
        /// the Continuity preset turns them off.
        /// </summary>
        public bool IncludeToolCalls { get; set; } = true;
        public bool IncludeTldr { get; set; } = true;
    }
}
