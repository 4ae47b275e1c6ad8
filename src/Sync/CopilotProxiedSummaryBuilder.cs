using System;
using System.IO;
using System.Linq;

namespace TorteFen.Sync;

/// <summary>
/// The continuity summary of a Copilot chat that the proxy ran through an external agent CLI:
/// the CLI's own session file, named by <see cref="CopilotSessionRouter"/>, summarised under the
/// Copilot tab's name. Null means "fall back to VS Code's own chat files".
/// </summary>
public static class CopilotProxiedSummaryBuilder
{
    public static ConversationSummary? TryBuild(
        string workspacePath, string ideName, TimeSpan duration, int recentTurns, int skipCount, DateTime? sinceUtc)
    {
        try
        {
            var session = CopilotSessionRouter.GetActiveSession(workspacePath);
            if (session is null || string.IsNullOrEmpty(session.ExternalSessionId)) return null;
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

            if (session.ProviderType.Equals("claude-code", StringComparison.OrdinalIgnoreCase))
            {
                var file = FindFile(Path.Combine(home, ".claude", "projects"), session.ExternalSessionId + ".jsonl");
                if (file == null) return null;
                var messages = SessionReader.ReadClaudeSessionFile(file);
                return messages.Count == 0 ? null
                    : ConversationSummarizer.Summarize(messages, ideName, duration, recentTurns, skipCount, sinceUtc);
            }
            if (session.ProviderType.Equals("codex", StringComparison.OrdinalIgnoreCase))
            {
                var file = FindFile(Path.Combine(home, ".codex", "sessions"), "*" + session.ExternalSessionId + ".jsonl");
                if (file == null) return null;
                var events = ConversationSummarizer.ParseJsonl(SessionReader.ReadAllSessionLines(file));
                return events.Count == 0 ? null
                    : ConversationSummarizer.Summarize(events, ideName, duration, recentTurns, skipCount, sinceUtc);
            }
            return null;
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine("[CopilotProxiedSummaryBuilder] " + ex.GetType().Name + ": " + ex.Message);
            return null;
        }
    }

    private static string? FindFile(string root, string pattern)
        => Directory.Exists(root)
            ? Directory.EnumerateFiles(root, pattern, SearchOption.AllDirectories).FirstOrDefault()
            : null;
}
