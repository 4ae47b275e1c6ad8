using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TorteFen.Sync.Antigravity;

/// <summary>
/// Antigravity workspace classification. Attributes a transcript (cascade) to a workspace:
///   first  a tool-call path argument resolves into the workspace root → match
///   then   the conversation store's file-URI references resolve into the workspace root → match
///   last   chat-only + last transcript write inside the activity window → suggestion
/// A match outranks any suggestion.
/// </summary>
internal static class AntigravityWorkspaceResolver
{
    /// <summary>Slack before the activity window start within which a chat-only
    /// transcript's last write still counts as a suggestion.</summary>
    private static readonly TimeSpan SuggestionSlack = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Directory-valued argument keys are compared as they are; file-valued keys below are compared
    /// through their parent directory.
    /// </summary>
    private static readonly string[] DirArgKeys = { "DirectoryPath", "Cwd" };
    private static readonly string[] FileArgKeys = { "TargetFile", "AbsolutePath", "File", "Path" };

    // Perf caches: unchanged cascades are re-evaluated repeatedly without them.
    // Parses are keyed (path, lastWriteUTC). Classifications are keyed by the workspace root
    // too — one shared cascade can classify against either workspace.
    private const int MaxStoreBytes = 8 * 1024 * 1024;
    /// <summary>
    /// When a cache reaches this size it is cleared outright rather than trimmed; that is enough
    /// because keys change whenever a file is written again.
    /// </summary>
    private const int MaxCacheEntries = 128;
    private static readonly object CacheLock = new();
    private static readonly Dictionary<string, AntigravityWorkspaceMatch> ClassifyCache =
        new(StringComparer.Ordinal);
    private static readonly Dictionary<string, AntigravityTranscript?> ParseCache = new(StringComparer.Ordinal);

    internal static void ClearCachesForTest()
    {
        lock (CacheLock)
        {
            ClassifyCache.Clear();
            ParseCache.Clear();
        }
    }

    /// <summary>
    /// Returns the newest candidate transcript that matches the workspace; otherwise the
    /// newest chat-only transcript last written no earlier than the activity start minus
    /// the slack; null when nothing matches and nothing is suggested.
    /// </summary>
    public static AntigravityTranscript? SelectNewestForWorkspace(
        string workspacePath,
        DateTime? activitySinceUtc,
        int maxCandidates = 8)
    {
        if (string.IsNullOrWhiteSpace(workspacePath))
            return null;

        IReadOnlyList<AntigravityTranscriptCandidate> candidates;
        try
        {
            // Candidates arrive newest first, and the loop below depends on that order.
            candidates = AntigravityTranscriptLocator.FindCandidates(maxCandidates);
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[AntigravityWorkspaceResolver] Locate failed: {ex.Message}");
            return null;
        }

        AntigravityTranscript? suggestion = null;

        // candidates are newest-first: the FIRST chat-only candidate inside the
        // inclusive window is the newest such transcript; older ones are shadowed.
        foreach (var candidate in candidates)
        {
            var transcript = ParseCached(candidate);
            if (transcript == null)
                continue;

            var match = ClassifyCached(transcript, workspacePath);
            // A match ends the scan at once, even if an older suggestion was already picked.
            if (match == AntigravityWorkspaceMatch.Match)
                return transcript;

            if (match == AntigravityWorkspaceMatch.NoSignals
                && suggestion == null
                && activitySinceUtc.HasValue
                && candidate.LastWriteUtc >= activitySinceUtc.Value - SuggestionSlack)
            {
                suggestion = transcript;
            }
        }

        if (suggestion != null)
        {
            Debug.WriteLine(
                $"[AntigravityWorkspaceResolver] Temporal attribution: cascade {suggestion.CascadeId} (chat-only, active during tab window) → '{workspacePath}'");
        }

        return suggestion;
    }

    public static AntigravityWorkspaceMatch Classify(AntigravityTranscript transcript, string workspacePath)
    {
        // Tool-call path arguments of the whole transcript first, then the store file-URI refs.
        var observedDirCandidates = false;

        foreach (var step in transcript.Trajectory.Steps)
        {
            var toolCalls = step.PlannerResponse?.ToolCalls;
            if (toolCalls == null)
                continue;

            foreach (var toolCall in toolCalls)
            {
                if (string.IsNullOrWhiteSpace(toolCall.ArgumentsJson))
                    continue;

                JsonObject? args;
                try
                {
                    args = JsonNode.Parse(toolCall.ArgumentsJson) as JsonObject;
                }
                catch (JsonException)
                {
                    continue;
                }

                if (args == null)
                    continue;

                foreach (var key in DirArgKeys)
                {
                    var signal = ReadString(args, key);
                    if (!IsUsableSignal(signal))
                        continue;

                    // Any usable path, even one that does not relate, marks the transcript as
                    // carrying signals, so it can no longer fall back to the store or to a
                    // suggestion.
                    observedDirCandidates = true;
                    if (PathsRelate(signal!, workspacePath))
                        return AntigravityWorkspaceMatch.Match;
                }

                foreach (var key in FileArgKeys)
                {
                    var signal = ReadString(args, key);
                    if (!IsUsableSignal(signal))
                        continue;

                    string? parent;
                    try
                    {
                        parent = Path.GetDirectoryName(signal);
                    }
                    catch (Exception)
                    {
                        continue;
                    }

                    // A bare file name has no directory and gives no signal.
                    if (string.IsNullOrEmpty(parent))
                        continue;

                    observedDirCandidates = true;
                    if (PathsRelate(parent, workspacePath))
                        return AntigravityWorkspaceMatch.Match;
                }
            }
        }

        // Store references are consulted only when no usable tool-call path was seen.
        if (observedDirCandidates)
            return AntigravityWorkspaceMatch.NoMatch;

        return ClassifyFromConversationStore(transcript, workspacePath);
    }

    // ---------------------------------------------------------------- store

    private static AntigravityWorkspaceMatch ClassifyFromConversationStore(
        AntigravityTranscript transcript,
        string workspacePath)
    {
        var variantRoot = ResolveVariantRoot(transcript.FilePath);
        if (variantRoot == null || string.IsNullOrEmpty(transcript.CascadeId))
            return AntigravityWorkspaceMatch.NoSignals;

        var sawFileUris = false;
        // The WAL file is scanned as well, because recent writes may not have reached the main
        // database yet.
        foreach (var suffix in new[] { ".db", ".db-wal" })
        {
            var storePath = Path.Combine(variantRoot, "conversations", transcript.CascadeId + suffix);
            foreach (var uriPath in ExtractFileUriPaths(storePath))
            {
                sawFileUris = true;
                if (PathsRelate(uriPath, workspacePath))
                    return AntigravityWorkspaceMatch.Match;
            }
        }

        // signals present but none relate == a different workspace, not "no signals"
        return sawFileUris ? AntigravityWorkspaceMatch.NoMatch : AntigravityWorkspaceMatch.NoSignals;
    }

    /// <summary>transcript path → variant root: .../brain/&lt;cascadeId&gt;/.system_generated/logs/transcript.jsonl</summary>
    private static string? ResolveVariantRoot(string transcriptPath)
    {
        try
        {
            // Four levels up from logs: .system_generated → <cascadeId> → brain → variant root.
            return new FileInfo(transcriptPath).Directory?.Parent?.Parent?.Parent?.Parent?.FullName;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Byte-level scan for file:/// references in the conversation store. Each path runs
    /// from the marker to the first byte outside the <see cref="IsUriPathByte"/> allowlist
    /// (at most 512 bytes), is percent-decoded and returned with backslash separators.
    /// Candidates shorter than three characters are dropped.
    /// </summary>
    internal static IEnumerable<string> ExtractFileUriPaths(string storePath)
    {
        // Reads at most MaxStoreBytes from the start of the store; the file may be held
        // open by Antigravity, so every kind of sharing is allowed.
        var data = Array.Empty<byte>();
        try
        {
            // The store is read before the first yield, so a read failure ends enumeration with no
            // results instead of throwing to the caller.
            if (!File.Exists(storePath))
                yield break;

            using (var stream = new FileStream(storePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                // Larger stores are cut off at MaxStoreBytes, so references beyond the first 8 MiB
                // are never seen.
                var toRead = (int)Math.Min(stream.Length, MaxStoreBytes);
                data = new byte[toRead];
                var offset = 0;
                while (offset < toRead)
                {
                    var n = stream.Read(data, offset, toRead - offset);
                    if (n <= 0)
                        break;
                    offset += n;
                }
            }

        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[AntigravityWorkspaceResolver] Store read failed at {storePath}: {ex.Message}");
            yield break;
        }

        var marker = Encoding.ASCII.GetBytes("file:///");
        var i = 0;
        while (i <= data.Length - marker.Length)
        {
            if (!MatchesAt(data, i, marker))
            {
                i++;
                continue;
            }

            var pathStart = i + marker.Length;
            var end = pathStart;
            // Paths are capped at 512 bytes, so a longer run is cut and scanning resumes in the
            // middle of it.
            while (end < data.Length && end - pathStart < 512 && IsUriPathByte(data[end]))
                end++;

            var raw = Encoding.ASCII.GetString(data, pathStart, end - pathStart);
            // Jumping past the consumed path keeps a marker embedded in the path from being
            // matched again.
            i = end; // resume scanning after the consumed path

            if (raw.Length < 3)
                continue;

            string decoded;
            try
            {
                decoded = Uri.UnescapeDataString(raw);
            }
            catch (UriFormatException)
            {
                decoded = raw;
            }

            yield return decoded.Replace('/', '\\');
        }
    }

    private static bool MatchesAt(byte[] data, int offset, byte[] pattern)
    {
        for (var j = 0; j < pattern.Length; j++)
        {
            if (data[offset + j] != pattern[j])
                return false;
        }

        return true;
    }

    /// <summary>
    /// Bytes that may continue a file:/// path: ASCII letters and digits, space, and the
    /// punctuation - _ . ~ / % ! # &amp; ( ) + , : = @. Anything else, including controls,
    /// quotes, backslashes and high bytes, ends the path.
    /// </summary>
    private static bool IsUriPathByte(byte b) =>
        b is >= (byte)'A' and <= (byte)'Z'
            or >= (byte)'a' and <= (byte)'z'
            or >= (byte)'0' and <= (byte)'9'
            or (byte)'-' or (byte)'_' or (byte)'.' or (byte)'~' or (byte)'/' or (byte)'%'
            or (byte)'!' or (byte)'#' or (byte)'&' or (byte)'('
            or (byte)')' or (byte)'+' or (byte)',' or (byte)'='
            or (byte)' ' or (byte)':' or (byte)'@';

    // ---------------------------------------------------------------- helpers

    /// <summary>
    /// Prefix match on normalized full paths: the transcript path <paramref name="path"/> may be the
    /// workspace root <paramref name="workspaceRoot"/> itself or a child of it, never a parent.
    /// Case-insensitive.
    /// </summary>
    internal static bool PathsRelate(string path, string workspaceRoot) =>
        IsInsideOrEqual(path, workspaceRoot);

    private static bool IsInsideOrEqual(string candidate, string container)
    {
        try
        {
            var normCandidate = Path.GetFullPath(candidate.Trim())
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var normContainer = Path.GetFullPath(container.Trim())
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

            // Guards against empty results; GetFullPath throws on empty input, and the catch below
            // turns that into false.
            if (normCandidate.Length == 0 || normContainer.Length == 0)
                return false;

            if (string.Equals(normCandidate, normContainer, StringComparison.OrdinalIgnoreCase))
                return true;

            // The trailing separator keeps C:\repo from matching C:\repo2.
            return normCandidate.StartsWith(normContainer + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static bool IsUsableSignal(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return false;

        if (AntigravityTranscriptParser.LooksTruncated(path))
            return false;

        // Reads under .gemini/ are the agent's own infrastructure, not the user's workspace.
        var normalized = AntigravityPathClassifier.NormalizePath(path);
        // Paths are compared in normalized form, with the forward slash as separator.
        return !normalized.Contains("/.gemini/", StringComparison.Ordinal);
    }

    private static string? ReadString(JsonObject obj, string key)
    {
        if (obj.TryGetPropertyValue(key, out var node)
            && node is JsonValue value
            && value.TryGetValue<string>(out var text))
        {
            return text;
        }

        return null;
    }

    private static AntigravityTranscript? ParseCached(AntigravityTranscriptCandidate candidate)
    {
        // Keys are lower-cased because path comparison is case-insensitive. Including the write
        // time makes a rewritten file miss its old entry.
        var key = $"{candidate.FilePath.ToLowerInvariant()}|{candidate.LastWriteUtc.Ticks}";
        lock (CacheLock)
        {
            if (ParseCache.TryGetValue(key, out var cached))
                return cached;
        }

        // Parsing runs outside the lock, so two threads may parse the same file; the last one to
        // finish overwrites the entry. Null results are cached too, so unparseable files are not
        // read again.
        var parsed = AntigravityTranscriptParser.TryParse(candidate.FilePath);
        lock (CacheLock)
        {
            if (ParseCache.Count >= MaxCacheEntries)
                ParseCache.Clear();
            ParseCache[key] = parsed;
        }

        return parsed;
    }

    private static AntigravityWorkspaceMatch ClassifyCached(AntigravityTranscript transcript, string workspacePath)
    {
        // The workspace is part of the key because one cascade can classify differently against
        // different roots.
        var key = $"{transcript.FilePath.ToLowerInvariant()}|{transcript.LastWriteUtc.Ticks}|{workspacePath.ToLowerInvariant()}";
        lock (CacheLock)
        {
            if (ClassifyCache.TryGetValue(key, out var cached))
                return cached;
        }

        var match = Classify(transcript, workspacePath);
        lock (CacheLock)
        {
            if (ClassifyCache.Count >= MaxCacheEntries)
                ClassifyCache.Clear();
            ClassifyCache[key] = match;
        }

        return match;
    }
}
