/*
 * Gives keyboard focus to a window that may belong to another thread. When the caller's thread
 * differs from the target's, it attaches the two threads' input queues around SetFocus and
 * detaches them afterwards. It logs what focus was before and after, and returns SetFocus's result
 * or IntPtr.Zero when the target is rejected.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace TorteFen.WindowManagement
{
    public static class FocusRouter
    {
        public static IntPtr SetFocusCrossThread(IntPtr targetHwnd, string context = "")
        {
            if (targetHwnd == IntPtr.Zero || !Win32Interop.IsWindow(targetHwnd))
            {
                Debug.WriteLine($"[FocusRouter] {context}: target HWND 0x{targetHwnd:X} invalid — skipping SetFocus");
                return IntPtr.Zero;
            }

            var curTid = Win32Interop.GetCurrentThreadId();
            var targetTid = Win32Interop.GetWindowThreadProcessId(targetHwnd, out _);
            if (targetTid == 0)
            {
                Debug.WriteLine($"[FocusRouter] {context}: GetWindowThreadProcessId returned 0 for 0x{targetHwnd:X} — skipping");
                return IntPtr.Zero;
            }

            // Detaching is tied to this flag, so only a successful attach is undone later.
            var attached = false;
            if (curTid != targetTid)
            {
                // SetFocus acts only on windows tied to the calling thread's input queue, so
                // sharing queues lets focus cross threads.
                attached = Win32Interop.AttachThreadInput(curTid, targetTid, true);
                if (!attached)
                {
                    Win32Interop.CheckLastError("AttachThreadInput(attach)");
                    Debug.WriteLine(
                        $"[FocusRouter] {context}: AttachThreadInput failed (curTid={curTid}, targetTid={targetTid}) — " +
                        $"SetFocus may silently no-op");
                }
            }

            var prev = Win32Interop.SetFocus(targetHwnd);
            // Read straight after SetFocus, before GetFocus or logging can overwrite the thread's
            // last error.
            var lastError = Marshal.GetLastWin32Error();
            var nowFocused = Win32Interop.GetFocus();

            Debug.WriteLine(
                $"[FocusRouter] {context}: SetFocus(0x{targetHwnd:X}) " +
                $"curTid={curTid} targetTid={targetTid} attached={attached} " +
                $"prev=0x{prev:X} now=0x{nowFocused:X} errAfterSetFocus={lastError}");

            if (attached)
            {
                var detached = Win32Interop.AttachThreadInput(curTid, targetTid, false);
                if (!detached)
                {
                    Win32Interop.CheckLastError("AttachThreadInput(detach)");
                }
            }

            // The previously focused handle, as SetFocus gave it, or zero when SetFocus failed.
            return prev;
        }
    }
}
