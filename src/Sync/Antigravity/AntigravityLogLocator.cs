using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace TorteFen.Sync.Antigravity
{
    /// <summary>
    /// Discovers the most-recently-written Antigravity <c>ls-main.log</c> by
    /// walking <c>%APPDATA%\Antigravity\logs\</c>. Antigravity rotates logs
    /// into a fresh subfolder on each launch, so picking the freshest folder
    /// by <see cref="DirectoryInfo.LastWriteTimeUtc"/> is sufficient — we
    /// don't parse folder names.
    /// </summary>
    internal static class AntigravityLogLocator
    {
        private const string LogFileName = "ls-main.log";

        /// <summary>
        /// Returns the path to the freshest <c>ls-main.log</c>, or <c>null</c>
        /// if there are no readable candidates. Never throws on common
        /// file-system errors; logs the cause via Debug.WriteLine.
        /// </summary>
        public static string? FindLatestLogFile()
        {
            try
            {
                // Derive APPDATA from Environment.SpecialFolder rather than
                // %APPDATA% env var so the scan is robust to whether the
                // PARENT PROCESS was spawned with the right env.
                var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                // GetFolderPath returns an empty string when the folder isn't available on this
                // system.
                if (string.IsNullOrEmpty(appData))
                {
                    Debug.WriteLine("[AntigravityLogLocator] APPDATA unavailable");
                    return null;
                }
                var logsDir = Path.Combine(appData, "Antigravity", "logs");
                if (!Directory.Exists(logsDir))
                {
                    Debug.WriteLine("[AntigravityLogLocator] Logs folder missing: " + logsDir);
                    return null;
                }

                // Ordered by the folder's write time, not the log file's; if the freshest folder
                // lacks ls-main.log the method returns null without trying older folders.
                var freshest = new DirectoryInfo(logsDir)
                    .EnumerateDirectories()
                    .OrderByDescending(d => d.LastWriteTimeUtc)
                    .FirstOrDefault();
                if (freshest is null)
                {
                    Debug.WriteLine("[AntigravityLogLocator] No subfolders in " + logsDir);
                    return null;
                }

                var candidate = Path.Combine(freshest.FullName, LogFileName);
                if (!File.Exists(candidate))
                {
                    Debug.WriteLine("[AntigravityLogLocator] ls-main.log not in " + freshest.Name);
                    return null;
                }
                return candidate;
            }
            catch (Exception ex)
            {
                // Any other failure, such as access denied while enumerating, also returns null,
                // so the poller keeps retrying within its time budget.
                Debug.WriteLine("[AntigravityLogLocator] Locate failed: " + ex.Message);
                return null;
            }
        }
    }
}
