using System;
using System.Diagnostics;
using System.IO;

namespace TorteFen.Shell
{
    /// <summary>
    /// Points the program's Desktop and Start Menu shortcuts back at the installed exe. An update
    /// moves the running exe, so a shortcut that still targets an old location (or a file of ours
    /// that no longer exists) is rewritten. Called on every start and from the install/update
    /// hooks (VelopackHooks). Never throws; does nothing where there is no Windows shell.
    /// </summary>
    public static class ShortcutRepair
    {
        public static void RepairAll()
        {
            if (!OperatingSystem.IsWindows()) return;
            try
            {
                var target = ResolveTarget();
                if (target == null) return;
                var exeName = Path.GetFileName(target);

                // WScript.Shell reads and writes .lnk files without a hand-written COM interface.
                var shellType = Type.GetTypeFromProgID("WScript.Shell");
                if (shellType == null) return;
                dynamic shell = Activator.CreateInstance(shellType)!;

                // The Start Menu's program folders are searched through; the Desktop only at its top.
                foreach (var (folder, recurse) in new[]
                {
                    (Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), false),
                    (Environment.GetFolderPath(Environment.SpecialFolder.Programs), true),
                })
                {
                    if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) continue;
                    var options = new EnumerationOptions { RecurseSubdirectories = recurse, IgnoreInaccessible = true };
                    foreach (var lnk in Directory.EnumerateFiles(folder, "*.lnk", options))
                    {
                        try
                        {
                            dynamic shortcut = shell.CreateShortcut(lnk);
                            string current = shortcut.TargetPath ?? string.Empty;
                            // Only shortcuts to our own exe name are touched, and only when they
                            // point elsewhere than the installed exe.
                            if (!string.Equals(Path.GetFileName(current), exeName, StringComparison.OrdinalIgnoreCase)) continue;
                            if (string.Equals(current, target, StringComparison.OrdinalIgnoreCase)) continue;

                            shortcut.TargetPath = target;
                            shortcut.WorkingDirectory = Path.GetDirectoryName(target) ?? string.Empty;
                            shortcut.Save();
                            Debug.WriteLine($"[ShortcutRepair] {lnk}: {current} -> {target}");
                        }
                        catch (Exception ex)
                        {
                            Debug.WriteLine($"[ShortcutRepair] {lnk} skipped: {ex.Message}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[ShortcutRepair] RepairAll failed: {ex.GetType().Name}: {ex.Message}");
            }
        }

        /// <summary>
        /// The exe a shortcut should start: the installer's stub beside the "current" folder when
        /// the program runs from an installed layout (root\current\X.exe with root\X.exe), else the
        /// running exe itself.
        /// </summary>
        private static string? ResolveTarget()
        {
            var exe = Environment.ProcessPath;
            if (string.IsNullOrEmpty(exe)) return null;
            var dir = Path.GetDirectoryName(exe);
            if (dir != null && string.Equals(Path.GetFileName(dir), "current", StringComparison.OrdinalIgnoreCase))
            {
                var root = Path.GetDirectoryName(dir);
                var stub = root == null ? null : Path.Combine(root, Path.GetFileName(exe));
                if (stub != null && File.Exists(stub)) return stub;
            }
            return exe;
        }
    }
}
