using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TorteFen.Sync;

/// <summary>
/// The status bar's "N changes since last chat from X" warning: the continuity blocks from other
/// IDEs that this IDE hasn't logged as verified in .tortefen/sync-notes.md.
/// </summary>
public static class SyncWarningService
{
    public sealed record Result(int Count, IReadOnlyList<string> Senders)
    {
        public bool HasUnsynced => Count > 0;
    }

    public static Result ComputeForIde(string workspacePath, string ideName)
    {
        var logger = new ContinuityLogger(workspacePath);
        try
        {
            if (!File.Exists(logger.LogPath)) return new Result(0, Array.Empty<string>());
            var verified = ContinuityLogger.LoadVerifiedBlockIds(logger.SyncNotesPath, ideName);
            var pending = ContinuityLogger.ParseExistingBlocks(File.ReadAllText(logger.LogPath))
                .Where(b => !string.Equals(b.Sender, ideName, StringComparison.OrdinalIgnoreCase)
                    && !verified.Contains(ContinuityLogger.NormalizeBlockIdForMatching(b.Id)))
                .ToList();
            return new Result(pending.Count, pending.Select(b => b.Sender).Distinct(StringComparer.OrdinalIgnoreCase).ToList());
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine("[SyncWarningService] " + ex.Message);
            return new Result(0, Array.Empty<string>());
        }
    }

    public static string FormatBanner(string ideName, Result result)
        => $"{result.Count} {(result.Count == 1 ? "change" : "changes")} since last chat from {string.Join(", ", result.Senders)}";
}
