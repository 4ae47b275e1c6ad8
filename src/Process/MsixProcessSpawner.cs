using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TorteFen.WindowManagement;

namespace TorteFen.Process;

/// <summary>
/// Spawns a UWP/MSIX AppUserModelID by activating via
/// IApplicationActivationManager and attaching to the resulting PID(s).
///
/// <para>Activation goes through the OS (<see cref="MsixLauncher"/>),
/// so the app starts with its registered package identity.</para>
///
/// <para>Attach by PID set rather than a single process: apps may
/// spawn child or helper processes, and the window we want may belong
/// to one of them. Each discovery sweep gathers the activated
/// process's children plus every process whose name matches the
/// host process name or the AUMID's application id.</para>
/// </summary>
public static class MsixProcessSpawner
{
    /// <summary>
    /// Window class names that should NEVER count as the "main window"
    /// for a spawned MSIX app. These are framework windows used for
    /// text input, tooltips, shadows, etc. — not the app's UI.
    ///
    /// <para>A candidate whose class name matches one of these is
    /// rejected, so a tiny tooltip window that happens to be visible
    /// and titled is never taken as the app's main window.</para>
    /// </summary>
    private static readonly HashSet<string> SystemClasses = new(StringComparer.Ordinal)
    {
        "IME",                     // Default IME window (one per app on activation)
        "MSCTFIME UI",             // Windows text-services framework
        "Default IME",             // Pre-Windows-10 IME
        "Tooltips_Class32",        // Standard Win32 per-control tooltips
        "SysShadow",               // DWM shadow window — appears alongside real windows
        "WorkerW",                 // Desktop wallpaper container — never owned by an app
    };

    /// <summary>
    /// Spawns <paramref name="exePath"/> through its MSIX app callback
    /// (<paramref name="appUserModelId"/>) and returns a
    /// <see cref="ProcessInfo"/> for the attached app.
    /// </summary>
    /// <param name="exePath">Path to the executable. Used only for
    /// logging; activation goes through the AUMID.</param>
    /// <param name="args">Command-line arguments. Quoted automatically.</param>
    /// <param name="appUserModelId"><b>Required</b> — AUMID of the
    /// MSIX-registered callback.</param>
    /// <param name="workspacePath">Optional workspace folder. Written
    /// into the app's own state file where supported, and set as the
    /// env var <c>TORTEFEN_WORKSPACE</c> in our process for the
    /// duration of the activation call.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <exception cref="InvalidOperationException">If the activated PID
    /// vanishes before we attach.</exception>
    /// <exception cref="TimeoutException">If no usable HWND is found
    /// within 15 seconds of activation.</exception>
    public static async Task<ProcessInfo> SpawnAsync(
        string exePath,
        string[] args,
        string appUserModelId,
        string? workspacePath = null,
        CancellationToken ct = default)
    {
        // The AUMID is checked before the state files are written, so a bad call has no side
        // effects.
        if (string.IsNullOrWhiteSpace(appUserModelId))
        {
            throw new ArgumentException("AUMID is required for MSIX spawn", nameof(appUserModelId));
        }

        var totalSw = Stopwatch.StartNew();
        Debug.WriteLine($"[MsixProcessSpawner] === SpawnAsync START: {exePath} (aumid={appUserModelId}) ===");

        var sw = Stopwatch.StartNew();
        string? joinedArgs = MsixLauncher.QuoteArgs(args);
        // PRE-ACTIVATION workspace state pre-write: apps such as Codex
        // read their state file on launch to decide which folder to
        // show. Writing it first lets them skip the workspace-picker
        // prompt. Failures log to Debug and the launch proceeds.
        IdeWorkspaceStateOverride.TryOverride(appUserModelId, workspacePath);

        // Set TORTEFEN_WORKSPACE in our process around the activation
        // call; explicit save/restore ensures we don't leak it.
        string? previousWorkspace = null;
        bool setWorkspaceEnv = false;
        // An empty workspacePath leaves the variable untouched and skips the restore.
        if (!string.IsNullOrEmpty(workspacePath))
        {
            try
            {
                previousWorkspace = Environment.GetEnvironmentVariable("TORTEFEN_WORKSPACE", EnvironmentVariableTarget.Process);
                // This changes the whole process environment. Other threads launching processes
                // during the activation window would also inherit it.
                Environment.SetEnvironmentVariable("TORTEFEN_WORKSPACE", workspacePath, EnvironmentVariableTarget.Process);
                setWorkspaceEnv = true;
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[MsixProcessSpawner] env var pre-activation set failed: {ex.Message}");
            }
        }

        int pid;
        try
        {
            pid = MsixLauncher.Activate(appUserModelId, joinedArgs);
        }
        finally
        {
            // Restore our env after activation returns, so TorteFen
            // doesn't spawn further children that would see a stale
            // TORTEFEN_WORKSPACE.
            if (setWorkspaceEnv)
            {
                try
                {
                    // A null previousWorkspace deletes the variable, which puts back its earlier
                    // absent state.
                    Environment.SetEnvironmentVariable(
                        "TORTEFEN_WORKSPACE",
                        previousWorkspace,
                        EnvironmentVariableTarget.Process);
                }
                catch (Exception ex)
                {
                    Debug.WriteLine($"[MsixProcessSpawner] env var restore failed: {ex.Message}");
                }
            }
        }

        // Attach directly to the reported PID. Some MSIX hosts exit
        // their activation process soon after handing off to the real
        // window process, so the window search below also considers
        // sibling processes — see FindHwndWithDynamicPidsAsync.
        System.Diagnostics.Process process;
        try
        {
            process = System.Diagnostics.Process.GetProcessById(pid);
        }
        catch (ArgumentException ex)
        {
            // GetProcessById throws ArgumentException when the PID no longer exists. Here it is
            // rethrown with the AUMID for context.
            throw new InvalidOperationException(
                $"Activated MSIX PID {pid} for '{appUserModelId}' vanished before attach. " +
                $"The app may have refused to start or exited during init.", ex);
        }
        Debug.WriteLine($"[MsixProcessSpawner] Step 1 - Activated PID={process.Id} ({sw.ElapsedMilliseconds}ms)");

        // Build a sibling-name set from the activated process's name and
        // the application-id part of the AUMID. AUMID format is
        // "{PackageFamilyName}!{ApplicationId}", so the text after "!"
        // is the application id.
        //
        // Sibling-process attach is dynamic: the HWND we want may belong
        // to a process that didn't exist at activation time.
        // FindHwndWithDynamicPidsAsync re-discovers the sibling set on
        // each retry, picking up newly-spawned same-named processes.
        var siblingNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            siblingNames.Add(process.ProcessName);
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[MsixProcessSpawner] Warning: couldn't read ProcessName: {ex.Message}");
        }
        // The application id is added only when "!" is present and not the last character. For
        // example, "Pkg_x!App" adds "App", while "Pkg_x!" adds nothing.
        int bang = appUserModelId.IndexOf('!');
        if (bang >= 0 && bang < appUserModelId.Length - 1)
        {
            siblingNames.Add(appUserModelId[(bang + 1)..]);
        }
        Debug.WriteLine($"[MsixProcessSpawner] Sibling-name set: [{string.Join(", ", siblingNames)}]");

        // Brief startup window so activation has a chance to launch any other process(es) we'll attach to.
        await Task.Delay(500, ct);
        Debug.WriteLine($"[MsixProcessSpawner] Step 3 - Waited 500ms for child/sibling spawn");

        sw.Restart();
        nint hwnd = await FindHwndWithDynamicPidsAsync(process, siblingNames, TimeSpan.FromSeconds(15), ct);
        Debug.WriteLine($"[MsixProcessSpawner] Step 4 - HWND found: 0x{hwnd:X} ({sw.ElapsedMilliseconds}ms)");

        sw.Restart();
        // The PIDs are discovered again after the window is found, so helpers started during the
        // search are included.
        List<int> allPids = DiscoverPids(process.Id, siblingNames);
        Debug.WriteLine($"[MsixProcessSpawner] Step 5 - Final PIDs: [{string.Join(", ", allPids)}] ({sw.ElapsedMilliseconds}ms)");

        sw.Restart();
        uint dpi = DpiHelper.GetDpi(hwnd);
        Debug.WriteLine($"[MsixProcessSpawner] Step 6 - DPI: {dpi} ({sw.ElapsedMilliseconds}ms)");

        sw.Restart();
        int titleBar = StyleStripper.MeasureTitleBarOffset(hwnd);
        Debug.WriteLine($"[MsixProcessSpawner] Step 7 - TitleBar offset: {titleBar}px ({sw.ElapsedMilliseconds}ms)");

        totalSw.Stop();
        var info = new ProcessInfo
        {
            Process = process,
            MainWindowHwnd = hwnd,
            // MSIX-activated process: TorteFen doesn't hold a job
            // object for it, so the handle is left empty.
            JobObjectHandle = nint.Zero,
            TitleBarOffset = titleBar,
            AllPids = allPids,
            AppDpi = dpi,
            SpawnTime = DateTime.UtcNow,
        };
        Debug.WriteLine($"[MsixProcessSpawner] === SpawnAsync COMPLETE in {totalSw.ElapsedMilliseconds}ms ===");
        Debug.WriteLine(info.ToString());
        return info;
    }

    /// <summary>
    /// Discovers all child PIDs of the activated process using
    /// <see cref="ChildPidDiscovery.DiscoverChildPids(int)"/>, then
    /// augments with any process whose name matches one of
    /// <paramref name="siblingNames"/>. The augmentation is what
    /// catches MSIX apps that launch a sibling helper process before
    /// (or instead of) the actual UI process.
    /// </summary>
    private static List<int> DiscoverPids(int rootPid, HashSet<string> siblingNames)
    {
        // The list may already contain duplicates. Only the sibling additions are checked against
        // it.
        List<int> pids = ChildPidDiscovery.DiscoverChildPids(rootPid);

        foreach (string name in siblingNames)
        {
            System.Diagnostics.Process[] matches;
            try
            {
                matches = System.Diagnostics.Process.GetProcessesByName(name);
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[MsixProcessSpawner] GetProcessesByName('{name}') threw: {ex.Message}");
                continue;
            }

            try
            {
                foreach (System.Diagnostics.Process p in matches)
                {
                    if (!pids.Contains(p.Id))
                    {
                        pids.Add(p.Id);
                    }
                }
            }
            finally
            {
                // Only the Ids are kept, so every Process handle is disposed, even when the loop
                // throws.
                foreach (System.Diagnostics.Process p in matches) p.Dispose();
            }
        }

        return pids;
    }

    /// <summary>
    /// HWND finder that re-discovers PIDs on each retry and accepts
    /// windows belonging to the ROOT process OR any sibling process
    /// sharing one of the sibling names. Required for MSIX apps
    /// that spawn the real UI process some time after activation,
    /// while the activation host PID is often short-lived.
    /// </summary>
    private static async Task<nint> FindHwndWithDynamicPidsAsync(
        System.Diagnostics.Process rootProcess,
        HashSet<string> siblingNames,
        TimeSpan timeout,
        CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        // This set only grows across retries. PIDs of exited processes stay in it, so windows are
        // still matched against them.
        var knownPids = new HashSet<int>();

        Debug.WriteLine($"[MsixProcessSpawner] HWND search: timeout={timeout.TotalSeconds}s, " +
                        $"relaxedAfter={RelaxedFallbackAfter.TotalSeconds}s, root PID={rootProcess.Id}");

        // Each sweep plus the 100 ms delay makes for about 150 polls over 15 s, depending on how
        // long enumeration takes.
        while (sw.Elapsed < timeout)
        {
            ct.ThrowIfCancellationRequested();
            List<int> allPids = DiscoverPids(rootProcess.Id, siblingNames);

            bool pidSetChanged = false;
            foreach (int p in allPids)
            {
                if (knownPids.Add(p))
                {
                    pidSetChanged = true;
                }
            }
            if (pidSetChanged)
            {
                Debug.WriteLine($"[MsixProcessSpawner] PID set grew after {sw.ElapsedMilliseconds}ms → " +
                                $"[{string.Join(", ", knownPids)}]");
            }

            // Two-pass HWND selection:
            //
            // PASS 1 — STRICT: visible + titled + non-system class +
            // larger than 400x300. Returns immediately on first match.
            //
            // PASS 2 — RELAXED (after RelaxedFallbackAfter elapsed):
            // when the strict pass has found nothing, accept the
            // LARGEST window of at least RelaxedMinWidth x
            // RelaxedMinHeight that is neither owned nor a child and
            // not of a system class, without requiring a title. Some
            // apps set their main window title after the window
            // exists; without this fallback we'd time out a working
            // spawn.
            bool relaxedPhase = sw.Elapsed >= RelaxedFallbackAfter;
            nint strictMatch = nint.Zero;
            nint bestRelaxed = nint.Zero;
            int bestRelaxedArea = 0;

            Win32Interop.EnumWindows((hWnd, _) =>
            {
                _ = Win32Interop.GetWindowThreadProcessId(hWnd, out uint pid);
                // Windows from unrelated processes are skipped before any further window queries
                // run.
                if (!knownPids.Contains((int)pid))
                {
                    return true;
                }

                bool visible = Win32Interop.IsWindowVisible(hWnd);
                int titleLen = Win32Interop.GetWindowTextLength(hWnd);
                string title = string.Empty;
                if (titleLen > 0)
                {
                    var titleSb = new StringBuilder(titleLen + 1);
                    _ = Win32Interop.GetWindowText(hWnd, titleSb, titleSb.Capacity);
                    title = titleSb.ToString();
                }
                var classSb = new StringBuilder(256);
                _ = Win32Interop.GetClassName(hWnd, classSb, classSb.Capacity);
                string className = classSb.ToString();

                Win32Interop.GetWindowRect(hWnd, out Win32Interop.RECT rect);
                int w = rect.Right - rect.Left;
                int h = rect.Bottom - rect.Top;

                bool hasTitle = titleLen > 0;
                // Strict sizes are strict inequalities. A 400x300 window fails, while 401x301
                // passes.
                bool bigEnough = w > 400 && h > 300;
                bool systemClass = SystemClasses.Contains(className);
                bool isOwned = Win32Interop.GetWindow(hWnd, Win32Interop.GW_OWNER) != nint.Zero;
                bool isChild = Win32Interop.GetParent(hWnd) != nint.Zero;

                if (visible && hasTitle && bigEnough && !systemClass)
                {
                    Debug.WriteLine($"[MsixProcessSpawner] ACCEPT (strict): HWND=0x{hWnd:X}, PID={pid}, " +
                                  $"class=\"{className}\", title=\"{title}\", size={w}x{h}");
                    strictMatch = hWnd;
                    // Returning false stops EnumWindows, so the first strict match in Z-order
                    // wins.
                    return false;
                }

                // The relaxed pass also accepts invisible windows. It needs at least 800x500 and a
                // top-level window that has no owner.
                bool relaxedEligible = w >= RelaxedMinWidth &&
                                       h >= RelaxedMinHeight &&
                                       !systemClass && !isOwned && !isChild;
                if (relaxedPhase && relaxedEligible)
                {
                    // Area is kept only for the largest candidate. For example, 1200x800 = 960000
                    // beats 900x600 = 540000.
                    int area = w * h;
                    if (area > bestRelaxedArea)
                    {
                        bestRelaxedArea = area;
                        bestRelaxed = hWnd;
                    }
                }

                Debug.WriteLine($"[MsixProcessSpawner] REJECT: HWND=0x{hWnd:X}, PID={pid}, " +
                              $"class=\"{className}\", title=\"{title}\", size={w}x{h}, " +
                              $"visible={visible}, titleOk={hasTitle}, sizeOk={bigEnough}, " +
                              $"systemClass={systemClass}, owned={isOwned}, " +
                              $"childOrOwned={isChild}, relaxedEligible={relaxedEligible}");
                return true;
            }, nint.Zero);

            if (strictMatch != nint.Zero)
            {
                Debug.WriteLine($"[MsixProcessSpawner] Found HWND 0x{strictMatch:X} in {sw.ElapsedMilliseconds}ms");
                return strictMatch;
            }
            // Before 5 s a relaxed candidate is never returned, even when one exists.
            if (relaxedPhase && bestRelaxed != nint.Zero)
            {
                Debug.WriteLine($"[MsixProcessSpawner] ACCEPT (relaxed, no strict match in {sw.ElapsedMilliseconds}ms): " +
                              $"HWND=0x{bestRelaxed:X}, area={bestRelaxedArea}");
                return bestRelaxed;
            }

            // A cancellation here propagates as OperationCanceledException, not as a timeout.
            await Task.Delay(100, ct);
        }

        throw new TimeoutException(
            $"[MsixProcessSpawner] No matching HWND found for PIDs [{string.Join(", ", knownPids)}] " +
            $"within {timeout.TotalSeconds}s (aumid='{rootProcess.ProcessName}')");
    }

    /// <summary>
    /// Pass-2 (relaxed) selection thresholds. Larger than the strict
    /// thresholds (400x300) because the relaxed pass doesn't require
    /// a window title.
    /// </summary>
    private const int RelaxedMinWidth = 800;
    private const int RelaxedMinHeight = 500;

    /// <summary>
    /// How long to wait in the strict-match phase before dropping to
    /// relaxed fallback.
    /// </summary>
    private static readonly TimeSpan RelaxedFallbackAfter = TimeSpan.FromSeconds(5);
}
