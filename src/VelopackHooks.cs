using System;
using System.Diagnostics;
using TorteFen.Shell;

namespace TorteFen
{
    /// <summary>
    /// Translates Velopack lifecycle events into TorteFen actions.
    ///
    /// Velopack spawns the installed exe with a specific flag during install,
    /// update, uninstall, and obsolete transitions. We intercept those flags
    /// before the normal MainWindow flow:
    ///   --veloapp-install / --veloapp-updated: repair shortcuts.
    ///   --veloapp-uninstall / --veloapp-obsolete: nothing to do.
    ///
    /// TryHandle() returns true if the arg list contained one of the hooks,
    /// so the caller knows to short-circuit MainWindow construction. Failures
    /// are logged and still count as handled.
    /// </summary>
    public static class VelopackHooks
    {
        /// <summary>
        /// Detects and runs a Velopack hook if present. Returns true when we
        /// handled a hook (caller must NOT show MainWindow); false when
        /// normal startup should proceed.
        /// </summary>
        public static bool TryHandle(string[] args)
        {
            // Only the first argument is checked; a hook flag in any other position is treated as
            // normal startup.
            if (args == null || args.Length == 0) return false;

            string hook = args[0];
            if (!hook.StartsWith("--veloapp-", StringComparison.OrdinalIgnoreCase))
                return false;

            Debug.WriteLine($"[VelopackHooks] Hook fired: {hook}");

            try
            {
                // Matching is case-insensitive because the prefix test above already accepted any
                // casing.
                switch (hook.ToLowerInvariant())
                {
                    case "--veloapp-install":
                    case "--veloapp-updated":
                        ShortcutRepair.RepairAll();
                        break;

                    case "--veloapp-obsolete":
                        break;

                    case "--veloapp-uninstall":
                        break;

                    // An unrecognised --veloapp- flag still returns true, so the app never shows a
                    // window for it.
                    default:
                        Debug.WriteLine($"[VelopackHooks] Unknown hook '{hook}' — ignoring");
                        break;
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[VelopackHooks] Hook '{hook}' threw: {ex.GetType().Name}: {ex.Message}");
            }

            // Reached even after an exception, so a failing hook still suppresses MainWindow.
            return true;
        }
    }
}
