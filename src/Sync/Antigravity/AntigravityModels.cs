using System.Collections.Generic;

namespace TorteFen.Sync.Antigravity
{
    /// <summary>
    /// DTOs for the Antigravity language-server JSON RPC surface.
    /// Property names map to the camelCase wire names through the
    /// client's serializer options.
    /// </summary>
    public sealed class SearchConversationsResponse
    {
        /// <summary>
        /// Starts as an empty list, so a response with no results field gives an empty list rather
        /// than null.
        /// </summary>
        public List<ConversationInfo> Results { get; set; } = new();
    }

    public sealed class ConversationInfo
    {
        public string CascadeId { get; set; } = string.Empty;

        public string Title { get; set; } = string.Empty;

        // URI-encoded workspace label carried on the search-result entry
        // (e.g. <c>"file:///c%3A/Code/TorteFen"</c>).
        public string WorkspaceName { get; set; } = string.Empty;

        public string Snippet { get; set; } = string.Empty;

        /// <summary>
        /// Kept as the raw string and printed verbatim as "Last activity" in the handoff header; an
        /// empty value drops that line.
        /// </summary>
        public string LastModifiedTime { get; set; } = string.Empty;

    }

    public sealed class GetCascadeTrajectoryResponse
    {
        /// <summary>
        /// Null when the response carries no trajectory; Render throws on a null trajectory, so
        /// callers check first.
        /// </summary>
        public Trajectory? Trajectory { get; set; }

        public string? Status { get; set; }

        // Top-level counters for the trajectory's steps and generator
        // metadata entries.
        public int? NumTotalSteps { get; set; }

        public int? NumTotalGeneratorMetadata { get; set; }
    }
}
