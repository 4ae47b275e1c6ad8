using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;

namespace TorteFen.Sync;

/// <summary>
/// Centralized change log at
/// <c>%USERPROFILE%\.tortefen\context-logs\{name}-{hash8}.md</c> — one file per
/// workspace (basename + short path-hash for uniqueness), kept outside the
/// user's project folder. Newest entries are appended; once the file exceeds 500 lines
/// only the last 500 are kept. Thread-safe via an internal lock.
/// </summary>
public sealed class ContextLogger
{
    /// <summary>
    /// Upper bound on log lines; older lines are dropped from the head once it is exceeded.
    /// </summary>
    private const int MaxLines = 500;
    /// <summary>
    /// Name of the per-workspace log file, used only to find and delete the in-workspace copy.
    /// </summary>
    private const string FileName = "context-log.md";

    private readonly string _workspacePath;
    private readonly string _logDir;
    private readonly string _logPath;
    private readonly object _lock = new();

    public ContextLogger(string workspacePath)
    {
        if (string.IsNullOrWhiteSpace(workspacePath))
            throw new ArgumentException("Workspace path is required.", nameof(workspacePath));
        _workspacePath = workspacePath;
        _logDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".tortefen", "context-logs");
        // Log path is fixed at construction, so the hash depends on the path as given at that
        // moment.
        _logPath = Path.Combine(_logDir, WorkspaceKey(workspacePath) + ".md");

        // One-time cleanup of the old in-workspace log file; it is deleted, not migrated.
        try
        {
            // Deleting this file is best-effort; a failure only logs and never stops construction.
            var legacyPath = Path.Combine(_workspacePath, ".tortefen", FileName);
            if (File.Exists(legacyPath))
            {
                File.Delete(legacyPath);
                Debug.WriteLine("[ContextLogger] removed legacy in-workspace context-log.md");
            }
        }
        catch (Exception ex)
        {
            Debug.WriteLine("[ContextLogger] legacy context-log delete failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Stable short key for a workspace path — sanitized basename (at most 40 chars) plus
    /// an 8-hex-char suffix derived from the SHA256 of the lower-cased full path, so two
    /// workspaces sharing a basename get different files.
    /// </summary>
    private static string WorkspaceKey(string workspacePath)
    {
        string fullPath;
        try
        {
            // Normalizing to a full path, without a trailing separator and in lower case, makes
            // "C:\Proj\" and "c:\proj" map to the same key.
            fullPath = Path.GetFullPath(workspacePath)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                .ToLowerInvariant();
        }
        catch
        {
            // GetFullPath can throw on malformed paths; the raw lower-cased path still yields a
            // usable key.
            fullPath = workspacePath.ToLowerInvariant();
        }

        // The first 4 bytes of the SHA256 give 8 hex chars, e.g. "myapp-1a2b3c4d".
        var hash = Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(fullPath)), 0, 4).ToLowerInvariant();

        var baseName = Path.GetFileName(fullPath);
        // A drive root has no file name, so it gets a placeholder basename.
        if (string.IsNullOrEmpty(baseName)) baseName = "ws";

        // Replace any character that is invalid in a file name.
        var sanitized = new StringBuilder(baseName.Length);
        var illegal = Path.GetInvalidFileNameChars();
        foreach (char c in baseName)
            sanitized.Append(Array.IndexOf(illegal, c) >= 0 ? '-' : c);
        var safeBase = sanitized.ToString();
        // The basename is cut to 40 chars; uniqueness comes from the hash suffix.
        if (safeBase.Length > 40) safeBase = safeBase[..40];

        return safeBase + "-" + hash;
    }

    // ============================================================
    //  Public API
    // ============================================================

    /// <summary>
    /// Absolute path to the context log file (may or may not exist yet).
    /// </summary>
    public string LogPath => _logPath;

    /// <summary>
    /// Writes an AUTO entry from a flushed change list. De-duplicates created/modified/
    /// deleted file paths before formatting so no duplicate lines are produced.
    /// </summary>
    public void WriteAutoEntry(List<FileChange> changes, string ideName, TimeSpan duration)
    {
        if (string.IsNullOrWhiteSpace(ideName)) ideName = "unknown";

        var created = new List<string>();
        var modified = new List<string>();
        var deleted = new List<string>();
        // De-dup runs per action, so a path both created and modified appears in both groups.
        // Comparison ignores case.
        var seenCreated = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var seenModified = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var seenDeleted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var ch in changes)
        {
            var rel = RelativizePath(ch.FilePath);
            // Actions other than the three known strings are silently dropped.
            switch (ch.Action)
            {
                case "created":  if (seenCreated.Add(rel))  created.Add(rel);  break;
                case "modified": if (seenModified.Add(rel)) modified.Add(rel); break;
                case "deleted":  if (seenDeleted.Add(rel))  deleted.Add(rel);  break;
            }
        }

        var entry = new StringBuilder();
        entry.AppendLine("---");
        entry.Append("## [").Append(FormatTimestamp(DateTime.Now)).Append("] [AUTO] ")
             .Append(ideName).Append(" — ").Append(FormatDuration(duration)).AppendLine();

        // A summary entry is still written when nothing changed, so the session is recorded
        // anyway.
        if (created.Count + modified.Count + deleted.Count == 0)
        {
            entry.AppendLine("_No file modifications captured during this session. Reads are not tracked by FileSystemWatcher._");
        }
        else
        {
            AppendGroup(entry, "Files created:",  created);
            AppendGroup(entry, "Files modified:", modified);
            AppendGroup(entry, "Files deleted:",  deleted);
        }

        entry.AppendLine("---");
        AppendEntry(entry.ToString());
    }

    /// <summary>
    /// Writes a CHAT entry with the given summary text. Empty summaries are skipped.
    /// </summary>
    public void WriteChatEntry(string summary, string fromIde)
    {
        if (string.IsNullOrWhiteSpace(summary)) return;
        if (string.IsNullOrWhiteSpace(fromIde)) fromIde = "unknown";

        var entry = new StringBuilder();
        entry.AppendLine("---");
        entry.Append("## [").Append(FormatTimestamp(DateTime.Now)).Append("] [CHAT] ")
             .Append(fromIde).AppendLine();
        // The summary is trimmed so stray blank lines do not break the entry delimiters.
        entry.AppendLine(summary.Trim());
        entry.AppendLine("---");
        AppendEntry(entry.ToString());
    }

    // ============================================================
    //  Internals
    // ============================================================

    private void AppendEntry(string entry)
    {
        // Append and trim run under one lock so concurrent writers cannot interleave or trim a
        // half-written entry.
        lock (_lock)
        {
            try
            {
                Directory.CreateDirectory(_logDir);
                File.AppendAllText(_logPath, entry);
                // Trimming reads the whole file after every append; cost grows with file size, but
                // the file is bounded at 500 lines.
                TrimToMaxLinesLocked();
            }
            catch (Exception ex)
            {
                // Write failures are swallowed so logging never breaks the caller.
                Debug.WriteLine("[ContextLogger] Append failed at " + _logPath + ": " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Caller MUST hold <c>_lock</c>. Rewrites the file to its last <see cref="MaxLines"/>
    /// lines if it has grown past that.
    /// </summary>
    private void TrimToMaxLinesLocked()
    {
        try
        {
            if (!File.Exists(_logPath)) return;
            var lines = File.ReadAllLines(_logPath);
            if (lines.Length <= MaxLines) return;
            // Keeps the last 500 lines; the cut can fall inside an entry, leaving a partial entry
            // at the top.
            var keep = lines[^MaxLines..];
            File.WriteAllLines(_logPath, keep);
            Debug.WriteLine($"[ContextLogger] Trimmed {lines.Length - MaxLines} head lines (was {lines.Length})");
        }
        catch (Exception ex)
        {
            Debug.WriteLine("[ContextLogger] Trim failed at " + _logPath + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Converts an absolute path to a workspace-relative, forward-slash path.
    /// On failure the path is written back verbatim with forward slashes.
    /// </summary>
    private string RelativizePath(string fullPath)
    {
        try
        {
            // Paths outside the workspace come back with "../" segments rather than failing.
            var rel = Path.GetRelativePath(_workspacePath, fullPath);
            return rel.Replace('\\', '/');
        }
        catch
        {
            return fullPath.Replace('\\', '/');
        }
    }

    private static void AppendGroup(StringBuilder sb, string header, List<string> items)
    {
        if (items.Count == 0) return;
        sb.AppendLine(header);
        foreach (var item in items) sb.Append("  - ").AppendLine(item);
    }

    private static string FormatTimestamp(DateTime t)
        => t.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);

    private static string FormatDuration(TimeSpan d)
    {
        // Durations under a minute are rounded up to at least "1 sec", so a 0-second session never
        // shows "0 sec".
        if (d.TotalSeconds < 60)
        {
            var secs = Math.Max(1, (int)d.TotalSeconds);
            return secs + " sec";
        }
        // Whole minutes, truncated: 59m59s shows as "59 min".
        if (d.TotalMinutes < 60) return ((int)d.TotalMinutes) + " min";

        var hours = (int)d.TotalHours;
        // Minutes past the hour, e.g. 2h05m gives "2 hr 5 min" and 3h00m gives "3 hr".
        var mins = d.Minutes;
        return mins == 0 ? $"{hours} hr" : $"{hours} hr {mins} min";
    }
}
