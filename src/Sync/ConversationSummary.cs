using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using TorteFen.Sync.Antigravity;

namespace TorteFen.Sync;

/// <summary>
/// One user prompt with what the assistant said, changed and ran in reply.
/// </summary>
public sealed class UserTurn
{
    public string UserMessage { get; set; } = string.Empty;
    public DateTime Timestamp { get; init; }
    public List<string> AssistantMessages { get; } = new();
    public List<string> FilesChanged { get; } = new();
    public List<CommandResult> Commands { get; } = new();
    public bool IsCompleted { get; set; }
}

/// <summary>
/// A handoff summary of an IDE conversation, as ConversationSummarizer builds it and
/// ContinuityLogger writes it.
/// </summary>
public sealed class ConversationSummary
{
    public string IdeName { get; set; } = string.Empty;
    public TimeSpan Duration { get; set; }
    public string Status { get; set; } = string.Empty;
    public List<string> AggregateFilesTouched { get; set; } = new();
    public List<CommandResult> AggregateCommands { get; set; } = new();
    public List<UserTurn> Turns { get; set; } = new();
    public int TurnCount => Turns.Count;

    /// <summary>
    /// The block text. The first line is the header that ContinuityLogger and the MCP server's
    /// index.js parse: sender up to the em-dash (compared ordinally), turn count before the closing
    /// bracket. "## Files touched" holds one "- " item per file, ended by the next "## " heading.
    /// </summary>
    public string FormatAsText()
    {
        var sb = new StringBuilder();
        var n = Turns.Count;
        sb.Append("[CONTINUITY CONTEXT from ").Append(IdeName).Append(" — ")
          .Append(n).Append(n == 1 ? " turn" : " turns").AppendLine("]");
        var duration = AntigravityHandoffRenderer.FormatDuration(Duration);
        if (duration.Length > 0) sb.Append("Duration: ").AppendLine(duration);
        sb.Append("Status: ").AppendLine(Status);

        if (AggregateFilesTouched.Count > 0)
        {
            sb.AppendLine().AppendLine("## Files touched");
            foreach (var f in AggregateFilesTouched) sb.Append("- ").AppendLine(f);
        }
        if (AggregateCommands.Count > 0)
        {
            sb.AppendLine().AppendLine("## Commands");
            foreach (var c in AggregateCommands) AppendCommand(sb, c);
        }

        var speaker = ConversationSummarizer.DeriveSpeakerLabel(IdeName);
        sb.AppendLine().AppendLine("## Turns");
        for (var i = 0; i < n; i++)
        {
            var t = Turns[i];
            sb.AppendLine().Append("### Turn ").Append(i + 1);
            if (t.Timestamp != default)
                sb.Append(" (").Append(t.Timestamp.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)).Append(" UTC)");
            sb.AppendLine();
            sb.Append("**User:** ").AppendLine(t.UserMessage);
            foreach (var m in t.AssistantMessages) sb.Append("**").Append(speaker).Append(":** ").AppendLine(m);
            if (t.FilesChanged.Count > 0) sb.Append("Files: ").AppendLine(string.Join(", ", t.FilesChanged));
            foreach (var c in t.Commands) AppendCommand(sb, c);
            if (t.IsCompleted) sb.AppendLine("(completed)");
        }
        return sb.ToString();
    }

    private static void AppendCommand(StringBuilder sb, CommandResult c)
        => sb.Append("- `").Append(c.Command).Append("` (exit ").Append(c.ExitCode.ToString(CultureInfo.InvariantCulture)).AppendLine(")");
}
