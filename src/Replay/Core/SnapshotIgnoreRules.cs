using System.IO;
using TorteFen.Core;

namespace TorteFen.Replay.Core;

/// <summary>
/// Which workspace files a snapshot captures: a per-file size cap, binaries left out unless
/// asked for, and the workspace's .gitignore files (the root's and those of its folders) honoured
/// when asked to.
/// </summary>
public sealed class SnapshotIgnoreRules
{
    private const int BinarySniffBytes = 8000;

    private readonly bool _includeBinaries;
    private readonly long _maxFileBytes;
    private readonly string _workspacePath;
    private readonly bool _respectGitignore;
    /// <summary>The .gitignore rules in force in each workspace folder met so far ("" is the root).</summary>
    private readonly Dictionary<string, Ignore.Ignore?> _gitignoreByDir = new();

    private SnapshotIgnoreRules(string workspacePath, bool includeBinaries, long maxFileBytes, bool respectGitignore)
    {
        _workspacePath = workspacePath;
        _includeBinaries = includeBinaries;
        _maxFileBytes = maxFileBytes;
        _respectGitignore = respectGitignore;
    }

    /// <summary>AppConfig's default snapshot settings.</summary>
    public static SnapshotIgnoreRules Default(string workspacePath)
    {
        var defaults = new AppConfig();
        return Create(workspacePath, defaults.SnapshotIncludeBinaries, defaults.SnapshotMaxFileSizeMb, defaults.SnapshotRespectGitignore);
    }

    public static SnapshotIgnoreRules Create(string workspacePath, bool includeBinaries, int maxFileSizeMb, bool respectGitignore)
        => new(workspacePath, includeBinaries, Math.Max(1, maxFileSizeMb) * 1024L * 1024L, respectGitignore);

    /// <summary>
    /// True when the file is captured; otherwise <paramref name="skipReason"/> says why not.
    /// <paramref name="relPath"/> is workspace-relative with forward slashes.
    /// </summary>
    public bool ShouldIncludeFile(string absPath, string relPath, long lengthHint, out string skipReason)
    {
        if (lengthHint > _maxFileBytes)
        {
            skipReason = $"larger than {_maxFileBytes / (1024 * 1024)} MB";
            return false;
        }
        int slash = relPath.LastIndexOf('/');
        if (_respectGitignore && RulesFor(slash < 0 ? string.Empty : relPath[..slash]) is { } gitignore
            && gitignore.IsIgnored(relPath))
        {
            skipReason = "matched by .gitignore";
            return false;
        }
        if (!_includeBinaries && LooksBinary(absPath))
        {
            skipReason = "binary";
            return false;
        }
        skipReason = string.Empty;
        return true;
    }

    /// <summary>
    /// The rules in force in a folder: its parent's, then those of its own .gitignore, whose
    /// patterns are rooted at the folder (later rules win, so a deeper file overrides).
    /// </summary>
    private Ignore.Ignore? RulesFor(string relDir)
    {
        if (_gitignoreByDir.TryGetValue(relDir, out Ignore.Ignore? known))
            return known;
        int slash = relDir.LastIndexOf('/');
        Ignore.Ignore? rules = relDir.Length == 0 ? null : RulesFor(slash < 0 ? string.Empty : relDir[..slash]);
        string gitignorePath = Path.Combine(_workspacePath, relDir, ".gitignore");
        if (File.Exists(gitignorePath))
        {
            var own = new Ignore.Ignore();
            if (rules != null) own.Add(rules.OriginalRules);
            own.Add(File.ReadAllLines(gitignorePath).Select(line => RootAt(relDir, line)));
            rules = own;
        }
        return _gitignoreByDir[relDir] = rules;
    }

    /// <summary>A pattern of <paramref name="relDir"/>'s .gitignore as a workspace-relative one: with a slash before its end it is anchored there, else it matches at any depth below.</summary>
    private static string RootAt(string relDir, string line)
    {
        string body = line.TrimEnd();
        if (relDir.Length == 0 || body.Length == 0 || body[0] == '#') return line;
        bool negate = body[0] == '!';
        if (negate) body = body[1..];
        string rooted = relDir + (body.TrimEnd('/').Contains('/') ? "/" + body.TrimStart('/') : "/**/" + body);
        return negate ? "!" + rooted : rooted;
    }

    /// <summary>A NUL byte in the first bytes marks a binary file; an unreadable file counts as one.</summary>
    private static bool LooksBinary(string absPath)
    {
        try
        {
            using var fs = new FileStream(absPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            var buffer = new byte[BinarySniffBytes];
            int read = fs.Read(buffer, 0, buffer.Length);
            return Array.IndexOf(buffer, (byte)0, 0, read) >= 0;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return true;
        }
    }
}
