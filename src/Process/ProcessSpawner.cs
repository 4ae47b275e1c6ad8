using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using TorteFen.WindowManagement;

namespace TorteFen.Process;

/// <summary>
/// Starts a classic (non-MSIX) executable and attaches to its main window: the twin of
/// <see cref="MsixProcessSpawner"/>. The process runs in a kill-on-close job object, so disposing
/// the returned <see cref="ProcessInfo"/> ends it with its children.
/// </summary>
public static class ProcessSpawner
{
    /// <summary>
    /// Starts <paramref name="exePath"/> with <c>TORTEFEN_WORKSPACE</c> set for it alone and waits
    /// up to <paramref name="hwndTimeout"/> for its main window.
    /// </summary>
    /// <exception cref="TimeoutException">No main window appeared in time; the process is ended.</exception>
    public static async Task<ProcessInfo> SpawnAsync(
        string exePath, string[] args, string? workspacePath, TimeSpan hwndTimeout)
    {
        var totalSw = Stopwatch.StartNew();
        Debug.WriteLine($"[ProcessSpawner] === SpawnAsync START: {exePath} ===");

        var startInfo = new ProcessStartInfo(exePath) { UseShellExecute = false };
        foreach (var arg in args) startInfo.ArgumentList.Add(arg);
        // The MCP server the IDE starts reads the workspace from this variable.
        if (!string.IsNullOrEmpty(workspacePath))
        {
            startInfo.Environment["TORTEFEN_WORKSPACE"] = workspacePath;
        }

        var process = System.Diagnostics.Process.Start(startInfo)
            ?? throw new InvalidOperationException($"[ProcessSpawner] Process.Start returned null for {exePath}");
        Debug.WriteLine($"[ProcessSpawner] Step 1 - Started PID={process.Id}");

        IntPtr job = IntPtr.Zero;
        try
        {
            job = CreateKillOnCloseJob(process);
            // A launcher may hand off to a child process that owns the window; give it a moment to
            // appear before the first PID sweep.
            await Task.Delay(500);
            var pids = ChildPidDiscovery.DiscoverChildPids(process.Id);
            IntPtr hwnd = await HwndFinder.FindMainWindowAsync(pids, hwndTimeout);
            Debug.WriteLine($"[ProcessSpawner] Step 2 - HWND found: 0x{hwnd:X}");

            var info = new ProcessInfo
            {
                Process = process,
                MainWindowHwnd = hwnd,
                JobObjectHandle = job,
                // Found again so helpers started during the window search are included.
                AllPids = ChildPidDiscovery.DiscoverChildPids(process.Id),
                AppDpi = DpiHelper.GetDpi(hwnd),
                TitleBarOffset = StyleStripper.MeasureTitleBarOffset(hwnd),
                SpawnTime = DateTime.UtcNow,
            };
            Debug.WriteLine($"[ProcessSpawner] === SpawnAsync COMPLETE in {totalSw.ElapsedMilliseconds}ms ===");
            Debug.WriteLine(info.ToString());
            return info;
        }
        catch
        {
            // Nothing holds this launch: the next attempt starts a fresh process, so this one ends.
            if (job != IntPtr.Zero) Win32Interop.CloseHandle(job);
            else
            {
                try { process.Kill(entireProcessTree: true); }
                catch (Exception ex) { Debug.WriteLine($"[ProcessSpawner] Kill after failed spawn: {ex.Message}"); }
            }
            process.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Puts the process in a new job object that ends its members when the last handle closes.
    /// Returns zero when the job can't be made; the launch goes on without one.
    /// </summary>
    private static IntPtr CreateKillOnCloseJob(System.Diagnostics.Process process)
    {
        IntPtr job = Win32Interop.CreateJobObject(IntPtr.Zero, null);
        if (job == IntPtr.Zero)
        {
            Win32Interop.CheckLastError("CreateJobObject");
            return IntPtr.Zero;
        }

        var limits = new Win32Interop.JOBOBJECT_EXTENDED_LIMIT_INFORMATION();
        limits.BasicLimitInformation.LimitFlags = Win32Interop.JOB_OBJECT_LIMIT_KILL_ON_JOB_CLOSE;
        if (!Win32Interop.SetInformationJobObject(job, Win32Interop.JobObjectExtendedLimitInformation,
                ref limits, (uint)Marshal.SizeOf<Win32Interop.JOBOBJECT_EXTENDED_LIMIT_INFORMATION>())
            || !Win32Interop.AssignProcessToJobObject(job, process.Handle))
        {
            Win32Interop.CheckLastError("Job object setup");
            Win32Interop.CloseHandle(job);
            return IntPtr.Zero;
        }
        return job;
    }
}
