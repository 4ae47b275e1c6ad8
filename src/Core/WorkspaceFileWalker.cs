using System.IO;

namespace TorteFen;

/// <summary>
/// Walks a workspace's files, skipping the folders that ContextTracker ignores (dependencies,
/// build output, VCS and TorteFen's own data).
/// </summary>
public static class WorkspaceFileWalker
{
    /// <summary>Folder names skipped everywhere in a workspace; shared by ContextTracker and the replay services.</summary>
    public static readonly HashSet<string> IgnoredDirectorySegments = new(StringComparer.OrdinalIgnoreCase)
    {
        "node_modules", ".git", ".tortefen", "__pycache__", "bin", "obj", ".vs"
    };

    /// <summary>Absolute paths of the files under <paramref name="root"/>; unreadable folders and linked folders are passed over.</summary>
    public static IEnumerable<string> EnumerateFiles(string root, CancellationToken ct)
    {
        var pending = new Stack<string>();
        pending.Push(Path.GetFullPath(root));
        while (pending.Count > 0)
        {
            ct.ThrowIfCancellationRequested();
            string dir = pending.Pop();
            string[] files, dirs;
            try
            {
                files = Directory.GetFiles(dir);
                dirs = Directory.GetDirectories(dir);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                continue;
            }
            foreach (string file in files)
                yield return file;
            foreach (string sub in dirs)
            {
                if (IgnoredDirectorySegments.Contains(Path.GetFileName(sub))) continue;
                try
                {
                    if (new DirectoryInfo(sub).LinkTarget is not null) continue;
                }
                catch (IOException) { continue; }
                pending.Push(sub);
            }
        }
    }
}
