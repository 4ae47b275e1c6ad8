using System.Diagnostics;
using System.Runtime.InteropServices;
using TorteFen.WindowManagement;

namespace TorteFen.Process;

/// <summary>
/// Discovers child PIDs of a parent process by walking the process tree
/// via the Windows ToolHelp32 snapshot API.
///
/// A launched process may only be a wrapper (e.g. cmd.exe) around the
/// actual tool; window discovery needs the PIDs of its children too.
/// </summary>
public static class ChildPidDiscovery
{
    /// <summary>Maximum depth of the process tree walk.</summary>
    private const int MaxRecursionDepth = 3;

    /// <summary>
    /// Captures the entire process tree snapshot and collects all PIDs
    /// descending from the given PID, MaxRecursionDepth levels deep.
    /// </summary>
    /// <param name="parentPid">The direct-launch process ID to find children for.</param>
    /// <returns>List of discovered PIDs, always includes parentPid.</returns>
    public static List<int> DiscoverChildPids(int parentPid)
    {
        var sw = Stopwatch.StartNew();
        var result = new List<int> { parentPid };

        var snapshot = Win32Interop.CreateToolhelp32Snapshot(
            Win32Interop.TH32CS_SNAPPROCESS, 0);

        // Both invalid-handle values are treated as failure; the result then holds only the parent
        // PID.
        if (snapshot == Win32Interop.INVALID_HANDLE_VALUE || snapshot == IntPtr.Zero)
        {
            Win32Interop.CheckLastError("CreateToolhelp32Snapshot");
            Debug.WriteLine(
                $"[ChildPidDiscovery] Snapshot failed for parent PID {parentPid}");
            return result;
        }

        try
        {
            // Build parent → children map from the entire process list
            var childMap = new Dictionary<uint, List<uint>>();

            var entry = new Win32Interop.PROCESSENTRY32
            {
                dwSize = (uint)Marshal.SizeOf<Win32Interop.PROCESSENTRY32>()
            };

            if (!Win32Interop.Process32First(snapshot, ref entry))
            {
                Win32Interop.CheckLastError("Process32First");
                return result;
            }

            do
            {
                var pid = entry.th32ProcessID;
                var ppid = entry.th32ParentProcessID;

                // Every process is keyed by its parent, so one pass over the snapshot builds the
                // whole map.
                if (!childMap.TryGetValue(ppid, out var children))
                {
                    children = new List<uint>();
                    childMap[ppid] = children;
                }
                children.Add(pid);
            }
            while (Win32Interop.Process32Next(snapshot, ref entry));

            // Walk the tree to collect child PIDs up to MaxRecursionDepth
            CollectChildren(childMap, (uint)parentPid, result, depth: 0);
        }
        finally
        {
            Win32Interop.CloseHandle(snapshot);
        }

        sw.Stop();
        Debug.WriteLine(
            $"[ChildPidDiscovery] Found {result.Count} PIDs for parent {parentPid}: " +
            $"[{string.Join(", ", result)}] in {sw.ElapsedMilliseconds}ms");

        return result;
    }

    private static void CollectChildren(
        Dictionary<uint, List<uint>> childMap,
        uint parentPid,
        List<int> result,
        int depth)
    {
        // Depth 0 collects direct children, so grandchildren and great-grandchildren are the
        // deepest PIDs gathered.
        if (depth >= MaxRecursionDepth)
            return;

        if (!childMap.TryGetValue(parentPid, out var children))
            return;

        foreach (var childPid in children)
        {
            var childInt = (int)childPid;
            // Skipping PIDs already present stops cycles in the parent links from recursing again,
            // and keeps each PID listed once.
            if (!result.Contains(childInt))
            {
                result.Add(childInt);
                CollectChildren(childMap, childPid, result, depth + 1);
            }
        }
    }
}
