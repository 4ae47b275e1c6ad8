using System.IO;

namespace TorteFen;

/// <summary>Workspace path comparisons shared by the session readers, the replay parsers and ReplayStore.</summary>
public static class WorkspacePathMatcher
{
    /// <summary>Path-equality helper: full path + trailing-slash trim, compared
    /// case-insensitively. Falls back to a plain case-insensitive comparison when a
    /// path cannot be resolved.</summary>
    public static bool Equivalent(string a, string b)
    {
        try
        {
            var aFull = Path.GetFullPath(a).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var bFull = Path.GetFullPath(b).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return string.Equals(aFull, bFull, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>Returns <c>true</c> if <paramref name="child"/> is the same directory as
    /// <paramref name="parent"/> or any of its sub-directories. Used by the two external
    /// readers so a session opened under <c>&lt;workspace&gt;\src</c> still surfaces in an
    /// IDE whose workspace is just <c>&lt;workspace&gt;</c>, and so sibling folders like
    /// <c>&lt;workspace&gt;-agent</c> do NOT match (the trailing separator is required).
    /// Both inputs are normalised through Path.GetFullPath + trailing-slash trim before
    /// comparison.
    /// </summary>
    public static bool IsInside(string child, string parent)
    {
        // Empty input never counts as inside. A path that can't be resolved yields false rather
        // than throwing.
        if (string.IsNullOrEmpty(child) || string.IsNullOrEmpty(parent))
            return false;
        try
        {
            var c = Path.GetFullPath(child).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var p = Path.GetFullPath(parent).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (string.Equals(c, p, StringComparison.OrdinalIgnoreCase))
                return true;
            // The appended separator stops prefix false positives. For example, C:\ws-agent is not
            // inside C:\ws, but C:\ws\src is.
            return c.StartsWith(p + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }
}
