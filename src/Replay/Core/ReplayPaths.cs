using System.IO;
using System.Security.Cryptography;
using System.Text;
using TorteFen.Core;

namespace TorteFen.Replay.Core;

/// <summary>
/// Maps a workspace to its replay folder under a shared storage base, plus its legacy and lock
/// paths.
/// </summary>
public static class ReplayPaths
{
    private const string ReplayFolderName = "replay";
    private const int LeafMaxLen = 40;

    private static readonly string TorteFenHome =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".tortefen");

    /// <summary>
    /// When set, replaces the home-folder base for every path built here.
    /// </summary>
    private static string? _storageBaseOverride;

    internal static void SetStorageBaseForTest(string baseDir) => _storageBaseOverride = baseDir;

    public static string StorageBase => _storageBaseOverride ?? Path.Combine(TorteFenHome, ReplayFolderName);

    public static string GetReplayRoot(string workspacePath)
    {
        if (string.IsNullOrWhiteSpace(workspacePath))
            throw new ArgumentException("Workspace path is required.", nameof(workspacePath));

        // Lower-casing makes paths that differ only in case share one root, e.g. C:\Src\App and
        // c:\src\app.
        string normalized = AppConfig.NormalizeWorkspacePath(workspacePath).ToLowerInvariant();
        string leaf = SafeLeaf(normalized);
        string hash = ShortHash(normalized);

        // The hash keeps two workspaces with the same folder name apart, e.g. "app-1a2b3c4d" and
        // "app-9f8e7d6c".
        return Path.Combine(StorageBase, $"{leaf}-{hash}");
    }

    /// <summary>
    /// Returns the OLD replay storage path: &lt;workspace&gt;/.tortefen/replay
    /// </summary>
    public static string GetLegacyReplayRoot(string workspacePath)
        => Path.Combine(workspacePath, ".tortefen", ReplayFolderName);

    /// <summary>
    /// Returns the centralized migration lock path for the given workspace.
    /// The lock lives outside the centralized replay root, directly under
    /// the storage base's .migration-locks folder, so:
    ///   - It's external to the root we might be accessing.
    ///   - It doesn't conflict with the migrating-staging dir sibling.
    ///   - It's per-workspace (filename derived from normalized path hash).
    /// </summary>
    public static string GetMigrationLockPath(string workspacePath)
    {
        // ShortHash lower-cases its input, so this gives the same hash as GetReplayRoot for the
        // same workspace.
        string normalized = AppConfig.NormalizeWorkspacePath(workspacePath);
        string hash = ShortHash(normalized);
        return Path.Combine(StorageBase, ".migration-locks", $"{hash}.lock");
    }

    /// <summary>4-byte (8-hex) SHA256 of the lower-cased normalized path.</summary>
    private static string ShortHash(string normalized)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(normalized.ToLowerInvariant());
        byte[] hash = SHA256.HashData(bytes);
        // Only the first 4 of the 32 hash bytes are kept, giving 8 hex characters.
        return Convert.ToHexString(hash, 0, 4).ToLowerInvariant();
    }

    /// <summary>
    /// Returns the workspace folder name with filesystem-unsafe chars replaced by '-' and clipped to
    /// 40 chars. A defensive fallback for null <c>GetFileName</c> (root/UNC/device path) prevents a
    /// null-ref crash — the hash already provides uniqueness.
    /// </summary>
    private static string SafeLeaf(string normalized)
    {
        string? leafRaw = Path.GetFileName(normalized);
        // For a bare root such as "C:\", the separators and colon are trimmed, leaving "C".
        if (string.IsNullOrEmpty(leafRaw))
            leafRaw = Path.GetPathRoot(normalized)?.Trim(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar, ':') ?? "ws";

        char[] invalid = Path.GetInvalidFileNameChars();
        var sb = new System.Text.StringBuilder(leafRaw.Length);
        foreach (char ch in leafRaw)
            sb.Append(Array.IndexOf(invalid, ch) >= 0 ? '-' : ch);

        string safe = sb.ToString().Trim();
        // The leaf is cut after trimming, so the result never exceeds 40 characters.
        if (safe.Length > LeafMaxLen) safe = safe[..LeafMaxLen];
        // An all-blank leaf falls back to "ws" so the folder name never starts with the hyphen
        // alone.
        return string.IsNullOrEmpty(safe) ? "ws" : safe;
    }
}
