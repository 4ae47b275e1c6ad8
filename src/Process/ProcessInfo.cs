using System.Diagnostics;
using TorteFen.Embedding;
using TorteFen.WindowManagement;

namespace TorteFen.Process;

/// <summary>
/// A launched app as the host holds it: its process, main window, related PIDs, the job object
/// that ends it (classic launches only) and what the embedding recorded about it.
/// </summary>
public sealed class ProcessInfo : IDisposable
{
    public System.Diagnostics.Process Process { get; init; } = null!;

    public IntPtr MainWindowHwnd { get; init; }

    /// <summary>A kill-on-close job object, or zero when the host holds none (MSIX).</summary>
    public IntPtr JobObjectHandle { get; init; }

    public List<int> AllPids { get; init; } = new();

    public uint AppDpi { get; init; }

    public DateTime SpawnTime { get; init; }

    public int TitleBarOffset { get; set; }

    public EmbedStrategyType Strategy { get; set; }

    public long OriginalStyle { get; set; }

    public long OriginalExStyle { get; set; }

    private bool _disposed;

    /// <summary>Asks the app to close its main window (WM_CLOSE, posted). Call on the UI thread.</summary>
    public void RequestGracefulExit()
    {
        if (MainWindowHwnd == IntPtr.Zero || !Win32Interop.IsWindow(MainWindowHwnd)) return;
        if (!Win32Interop.PostMessage(MainWindowHwnd, Win32Interop.WM_CLOSE, IntPtr.Zero, IntPtr.Zero))
        {
            Win32Interop.CheckLastError("PostMessage(WM_CLOSE)");
        }
        Debug.WriteLine($"[ProcessInfo] WM_CLOSE posted to 0x{MainWindowHwnd:X}");
    }

    /// <summary>
    /// Waits up to <paramref name="ms"/> for the process to exit and its main window to be gone
    /// (an MSIX activation process may exit before the window's own process). True when both are.
    /// </summary>
    public bool WaitForGracefulExit(int ms)
    {
        var sw = Stopwatch.StartNew();
        try
        {
            if (!Process.WaitForExit(ms)) return false;
        }
        catch (InvalidOperationException)
        {
            // No process is associated any more: nothing left to wait for.
        }
        while (MainWindowHwnd != IntPtr.Zero && Win32Interop.IsWindow(MainWindowHwnd))
        {
            if (sw.ElapsedMilliseconds >= ms) return false;
            Thread.Sleep(50);
        }
        return true;
    }

    /// <summary>Closes the job object, which ends the processes still in it, and the process handle.</summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        if (JobObjectHandle != IntPtr.Zero && !Win32Interop.CloseHandle(JobObjectHandle))
        {
            Win32Interop.CheckLastError("CloseHandle(job)");
        }
        Process?.Dispose();
    }

    public override string ToString()
    {
        string pid;
        try { pid = Process.Id.ToString(); }
        catch (InvalidOperationException) { pid = "?"; }
        return $"[ProcessInfo] PID={pid}, HWND=0x{MainWindowHwnd:X}, PIDs=[{string.Join(", ", AllPids)}], " +
               $"DPI={AppDpi}, TitleBarOffset={TitleBarOffset}, Strategy={Strategy}, " +
               $"Job=0x{JobObjectHandle:X}, Spawned={SpawnTime:O}";
    }
}
