using System.Diagnostics;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace TorteFen.Process;

/// <summary>
/// Activates UWP/MSIX AppUserModelIDs (e.g. Claude_pzs8sxrjxfjjc!Claude) via
/// IApplicationActivationManager and returns the resulting process PID.
///
/// <para><b>Why this exists:</b> MSIX apps are started through the OS
/// activation service rather than by running their executable directly.
/// <see cref="Activate"/> returns the PID the OS reports for the
/// activated app; if the app is not running, the OS spawns it.</para>
///
/// <para><b>Threading:</b> synchronous call on the caller's thread.</para>
/// </summary>
public static class MsixLauncher
{
    /// <summary>
    /// Invokes the MSIX registered callback for an AppUserModelID.
    /// </summary>
    /// <param name="appUserModelId">e.g. "Claude_pzs8sxrjxfjjc!Claude"</param>
    /// <param name="arguments">
    /// Optional command-line arguments. Quote-wrap any argument containing
    /// spaces (use <see cref="QuoteArgs"/> helper).
    /// </param>
    /// <returns>PID of the activated or already-running process. May be
    /// a short-lived host PID for some apps; callers discover related
    /// processes separately.</returns>
    public static int Activate(string appUserModelId, string? arguments = null)
    {
        // A blank AUMID is rejected before any COM object is created.
        if (string.IsNullOrWhiteSpace(appUserModelId))
        {
            throw new ArgumentException("AUMID is required", nameof(appUserModelId));
        }

        // Defensive: an AUMID with internal whitespace is malformed —
        // PackageFamilyName!AppId format has no spaces. Throwing here
        // surfaces the bug at the source instead of via an opaque
        // HRESULT from the COM call.
        if (appUserModelId.Any(char.IsWhiteSpace))
        {
            // CR, LF and tab are escaped so the bad value shows visibly in the exception message.
            throw new ArgumentException(
                $"AUMID '{appUserModelId.Replace("\r", "\\r").Replace("\n", "\\n").Replace("\t", "\\t")}' " +
                "contains whitespace — AUMIDs must be single-token PackageFamilyName!AppId. " +
                "Check InstalledToolDetector.ProbeAumid for malformed PowerShell output.",
                nameof(appUserModelId));
        }

        var sw = Stopwatch.StartNew();
        Debug.WriteLine($"[MsixLauncher] Activate AUMID='{appUserModelId}' args='{arguments ?? "<none>"}'");

        IApplicationActivationManager? mgr = null;
        try
        {
            // Creating the coclass and casting it performs QueryInterface for the activation
            // interface.
            mgr = (IApplicationActivationManager)new CApplicationActivationManager();
            // PreserveSig means failure arrives as a negative HRESULT, not as a thrown
            // COMException, so it is checked by hand below.
            int hr = mgr.ActivateApplication(appUserModelId, arguments, ActivateOptions.None, out uint outPid);

            Debug.WriteLine($"[MsixLauncher] ActivateApplication -> HRESULT=0x{hr:X8}, PID={outPid} ({sw.ElapsedMilliseconds}ms)");

            // A negative HRESULT means failure. Success codes such as S_FALSE are positive and go
            // through.
            if (hr < 0)
            {
                throw new Win32Exception(
                    hr,
                    $"IApplicationActivationManager.ActivateApplication failed for " +
                    $"AUMID '{appUserModelId}' with HRESULT 0x{hr:X8}");
            }
            // A success HRESULT with no PID cannot be attached to, so it is treated as an error.
            if (outPid == 0)
            {
                throw new InvalidOperationException(
                    $"ActivateApplication returned success but PID=0 for AUMID '{appUserModelId}'. " +
                    "App may already be running as a single-instance app — close it and retry.");
            }
            return (int)outPid;
        }
        finally
        {
            if (mgr != null)
            {
                // The COM reference is released on every path, including throws, instead of
                // waiting for finalization.
                Marshal.ReleaseComObject(mgr);
            }
        }
    }

    /// <summary>
    /// Quote-wraps each argument for ApplicationActivationManager — embedded
    /// quotes are escaped with backslash. Returns null for a null or empty
    /// list, so no arguments are passed.
    /// </summary>
    public static string? QuoteArgs(string[]? args)
    {
        if (args == null || args.Length == 0)
        {
            return null;
        }

        // Each argument is always wrapped in quotes, even without spaces. For example, ["a b",
        // "x\"y"] becomes "a b" "x\"y". Backslashes before a quote, the closing one included, are
        // doubled, so C:\ws\ becomes "C:\ws\\".
        return string.Join(" ", args.Select(a =>
        {
            // Escape embedded double-quotes per CommandLineToArgvW semantics
            string escaped = Regex.Replace(a, @"(\\*)(""|\z)", m => m.Groups[1].Value + m.Value.Replace("\"", "\\\""));
            return $"\"{escaped}\"";
        }));
    }

    /// <summary>
    /// The values match the native activation flags. Only None is passed here.
    /// </summary>
    [Flags]
    private enum ActivateOptions : uint
    {
        None = 0x00000000,
        DesignMode = 0x00000001,
        NoErrorUI = 0x00000002,
        NoSplashScreen = 0x00000004,
    }

    /// <summary>
    /// COM class of the OS application activation manager.
    /// </summary>
    [ComImport]
    [Guid("45BA127D-10A8-46EA-8AB7-56EA9078943C")]
    internal class CApplicationActivationManager
    {
    }

    /// <summary>
    /// The method order must match the native vtable exactly. Reordering or removing a method
    /// breaks every call.
    /// </summary>
    [ComImport]
    [Guid("2e941141-7f97-4756-ba1d-9decde894a3d")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IApplicationActivationManager
    {
        [PreserveSig]
        int ActivateApplication(
            [In, MarshalAs(UnmanagedType.LPWStr)] string appUserModelId,
            [In, MarshalAs(UnmanagedType.LPWStr)] string? arguments,
            [In] ActivateOptions options,
            out uint processId);

        [PreserveSig]
        int ActivateForFile(
            [In, MarshalAs(UnmanagedType.LPWStr)] string appUserModelId,
            [In] nint itemArray,
            [In, MarshalAs(UnmanagedType.LPWStr)] string verb,
            out uint processId);

        [PreserveSig]
        int ActivateForProtocol(
            [In, MarshalAs(UnmanagedType.LPWStr)] string appUserModelId,
            [In] nint itemArray,
            out uint processId);
    }
}
