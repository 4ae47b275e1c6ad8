using System.IO;

namespace TorteFen.Replay.Core;

/// <summary>
/// Which workspace files a snapshot captures: a per-file size cap, binaries left out unless
/// asked for, and the workspace's root .gitignore honoured when asked to.
/// </summary>
public sealed class SnapshotIgnoreRules
{
    private const int BinarySniffBytes = 8000;

    private readonly bool _includeBinaries;
    private readonly long _maxFileBytes;
    private readonly Ignore.Ignore? _gitignore;

    private SnapshotIgnoreRules(bool includeBinaries, long maxFileBytes, Ignore.Ignore? gitignore)
    {
        _includeBinaries = includeBinaries;
        _maxFileBytes = maxFileBytes;
        _gitignore = gitignore;
    }

    /// <summary>The settings' defaults: no binaries, 10 MB a file, .gitignore honoured.</summary>
    public static SnapshotIgnoreRules Default(string workspacePath)
        => Create(workspacePath, includeBinaries: false, maxFileSizeMb: 10, respectGitignore: true);

    public static SnapshotIgnoreRules Create(string workspacePath, bool includeBinaries, int maxFileSizeMb, bool respectGitignore)
    {
        Ignore.Ignore? gitignore = null;
        string gitignorePath = Path.Combine(workspacePath, ".gitignore");
        if (respectGitignore && File.Exists(gitignorePath))
        {
            gitignore = new Ignore.Ignore();
            gitignore.Add(File.ReadAllLines(gitignorePath));
        }
        return new SnapshotIgnoreRules(includeBinaries, Math.Max(1, maxFileSizeMb) * 1024L * 1024L, gitignore);
    }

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
        if (_gitignore != null && _gitignore.IsIgnored(relPath))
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
