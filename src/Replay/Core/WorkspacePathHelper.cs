using System.Diagnostics;
using System.IO;

namespace TorteFen.Replay.Core;

/// <summary>
/// Workspace-relative path handling shared by the checkpoint, backup and snapshot services.
/// Relative paths are stored with forward slashes.
/// </summary>
public static class WorkspacePathHelper
{
    /// <summary>
    /// The path relative to the workspace, with forward slashes; a relative input is taken from
    /// the workspace. Null when the path is the workspace itself, lies outside it or can't be
    /// resolved.
    /// </summary>
    public static string? TryRelativize(string workspacePath, string path, string logTag)
    {
        if (string.IsNullOrWhiteSpace(workspacePath) || string.IsNullOrWhiteSpace(path))
            return null;
        try
        {
            string full = Path.GetFullPath(path, Path.GetFullPath(workspacePath));
            if (!WorkspacePathMatcher.IsInside(full, workspacePath) || WorkspacePathMatcher.Equivalent(full, workspacePath))
            {
                Debug.WriteLine($"[{logTag}] Outside workspace: {path}");
                return null;
            }
            return Path.GetRelativePath(Path.GetFullPath(workspacePath), full).Replace('\\', '/');
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[{logTag}] Relativize failed for {path}: {ex.Message}");
            return null;
        }
    }

    /// <summary>True when a segment of the relative path is one of the folder names that workspace walks skip.</summary>
    public static bool HasIgnoredSegment(string relativePath)
        => relativePath.Split('/', '\\').Any(WorkspaceFileWalker.IgnoredDirectorySegments.Contains);

    /// <summary>The absolute path of a workspace-relative path (a rooted path is kept as it is).</summary>
    public static string ResolveAbsolute(string workspacePath, string relativePath)
        => Path.GetFullPath(relativePath.Replace('/', Path.DirectorySeparatorChar), Path.GetFullPath(workspacePath));
}
