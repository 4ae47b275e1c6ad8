namespace TorteFen.Sync;

/// <summary>
/// Outcome of reconciling desired vs on-disk MCP state after install (and
/// subsequent reconciles on app boot).
/// </summary>
/// <param name="Kind">Success / Failure; drives chip + banner color.</param>
/// <param name="Message">One-line status text shown in the Developer Window plugin list.</param>
/// <param name="Detail">
/// Multi-line diagnostic with breadcrumb + before/after JSON snippets, surfaced
/// behind the Reveal button on the warning banner. Null when the reconcile was a
/// no-op or cleanly added the entry on first install.
/// </param>
/// <param name="AcknowledgmentKey">
/// Stable identifier the user can ack via the banner X. Example shape:
/// <c>"cursor:warn:schema_mismatch"</c>. Acknowledged keys are suppressed for
/// the rest of the session. Null for Success kinds (no banner needed to dismiss).
/// </param>
public sealed record McpStatus(
    McpStatusKind Kind,
    string Message,
    string? Detail = null,
    string? AcknowledgmentKey = null);
