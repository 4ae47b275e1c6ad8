using TorteFen.Replay.Core;
using TorteFen.Sync;

namespace TorteFen.Replay.Adapters;

/// <summary>
/// Relabels Copilot-proxied turns from physical <c>claude-code</c> to
/// <c>VS Code (Copilot)</c> when the user is currently running the proxy
/// AND the JSONL filename matches the proxy's tracked external session ID.
///
/// <para><b>Safety properties:</b>
/// (a) No-op when <c>CopilotSessionRouter.GetActiveSession</c> returns null —
/// users running real Claude Code (no proxy) keep their <c>claude-code</c>
/// label intact.
/// (b) No-op when active provider != "claude-code" — Codex/Gemini proxied
/// sessions stay sovereign.
/// (c) Filename match on the JSONL — only the proxy's currently-active
/// external session gets relabeled. Other <c>claude-code</c> JSONLs in the
/// same workspace are real Claude Code sessions and stay
/// <c>claude-code</c>.</para>
/// </summary>
public static class CopilotProxiedTurnRelabeler
{
    internal const string CopilotIdeName = "VS Code (Copilot)";

    /// <summary>
    /// If the turn should be relabeled, returns a copy with a different
    /// <c>IdeName</c>. Otherwise returns the original turn unchanged.
    /// </summary>
    public static TurnRecord Maybe(TurnRecord turn, string workspacePath)
    {
        // A null turn is handed back as null, so callers can pipe every parsed turn through this
        // without a null check of their own.
        if (turn is null) return turn!;
        if (string.IsNullOrEmpty(workspacePath)) return turn;
        if (string.IsNullOrEmpty(turn.IdeName)) return turn;

        // Only relabel turns that the Claude Code parser produced. Cheap
        // case-insensitive substring check on the parser-emitted IdeName.
        if (turn.IdeName.IndexOf("claude", StringComparison.OrdinalIgnoreCase) < 0)
            return turn;

        // Everything after this point touches the session router and the file system, so any throw
        // falls through to the catch below and leaves the turn as it was.
        try
        {
            var session = CopilotSessionRouter.GetActiveSession(workspacePath);
            if (session is null) return turn;      // proxy not running; real Claude Code, OK
            if (!string.Equals(session.ProviderType, "claude-code", StringComparison.OrdinalIgnoreCase))
                return turn;                        // not Claude Code proxy (codex/gemini/etc.)
            if (string.IsNullOrEmpty(session.ExternalSessionId))
                return turn;

            // Match the JSONL filename (without .jsonl extension) against
            // the proxy's external session id.
            string? jsonlId;
            try
            {
                jsonlId = System.IO.Path.GetFileNameWithoutExtension(turn.SessionPath);
            }
            catch
            {
                return turn;
            }
            // The proxy's session id and the JSONL file name are compared case-insensitively; a
            // file named "ABC.jsonl" matches an id of "abc".
            if (!string.Equals(jsonlId, session.ExternalSessionId, StringComparison.OrdinalIgnoreCase))
                return turn;                        // a different (real) Claude Code session

            System.Diagnostics.Debug.WriteLine(
                $"[CopilotProxiedTurnRelabeler] relabel claude-code → '{CopilotIdeName}' " +
                $"for turn {turn.Id} (sid={jsonlId})");

            // A record copy, so the caller's original turn is left as it was and only IdeName
            // differs.
            return turn with { IdeName = CopilotIdeName };
        }
        catch (Exception ex)
        {
            // Never break the caller over a metadata lookup.
            System.Diagnostics.Debug.WriteLine(
                $"[CopilotProxiedTurnRelabeler] Maybe failed: {ex.GetType().Name}: {ex.Message} — " +
                "leaving turn unchanged");
            // The fallback is the unmodified turn, so a router failure can at worst leave a
            // proxied turn labelled claude-code, never drop it.
            return turn;
        }
    }
}
