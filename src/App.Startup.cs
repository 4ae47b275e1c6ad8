using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using TorteFen.Licensing;
using TorteFen.Shell;

namespace TorteFen
{
    public partial class App : Application
    {
        /// <summary>
        /// async void is the override signature; exceptions after the first await are caught by the
        /// local try/catch, not by the caller.
        /// </summary>
        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // Velopack starts the exe with --veloapp-* flags during install,
            // update and uninstall. Handle those and exit cleanly without
            // showing any window.
            if (VelopackHooks.TryHandle(e.Args))
            {
                // Shutdown(0) ends the process with no window ever created, so install and update
                // hooks stay invisible.
                Shutdown(0);
                return;
            }

            try
            {
                ShortcutRepair.RepairAll();

                // Build and initialize the license service before the main
                // window exists, so a dismissed or failed activation shuts
                // down without ever showing the main UI.
                LicenseService = BuildLicenseService();

                Debug.WriteLine("[App] LicenseService built; running initial validate");
                // ConfigureAwait(true) keeps the continuation on the UI thread, which the windows
                // created below require.
                await LicenseService.InitializeAsync().ConfigureAwait(true);
                Debug.WriteLine($"[App] License initialized: status={LicenseService.CurrentStatus}");

                // Populate the static facade before the activation flow.
                LicenseGate.Initialize(LicenseService);

                if (NeedsActivationFlow(LicenseService.CurrentStatus))
                {
                    Debug.WriteLine($"[App] Status {LicenseService.CurrentStatus} requires activation — showing ActivationWindow");
                    var activation = new ActivationWindow(LicenseService);
                    // ShowDialog blocks here; any result other than true, including closing the
                    // window, counts as not activated.
                    bool? activated = activation.ShowDialog();
                    if (activated != true)
                    {
                        // User closed the dialog (or never activated) —
                        // exit without showing MainWindow.
                        Debug.WriteLine("[App] User dismissed ActivationWindow without activating — shutting down");
                        Shutdown(0);
                        return;
                    }
                    Debug.WriteLine($"[App] Activation completed — status now {LicenseService.CurrentStatus}");
                    // Update the facade now that activation succeeded.
                    LicenseGate.Refresh();
                }
                else
                {
                    Debug.WriteLine($"[App] Status {LicenseService.CurrentStatus} — proceeding to MainWindow without activation flow");
                }

                // No StartupUri: create the shell in code and set
                // Application.MainWindow explicitly.
                var mainWindow = new Shell.MainWindow();
                // Set explicitly because there is no StartupUri; ShutdownMode is switched only
                // after the shell is shown, so closing the activation dialog earlier cannot end
                // the app on its own.
                MainWindow = mainWindow;
                mainWindow.Show();

                ShutdownMode = ShutdownMode.OnLastWindowClose;
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[App] OnStartup failed: {ex.GetType().Name}: {ex}");
                // Any startup exception, including from license init or activation, exits with
                // code 1 and no main window.
                Shutdown(1); // non-zero exit code
            }
        }

        /// <summary>
        /// Application-wide license service. Populated before MainWindow is shown.
        /// </summary>
        public static ILicenseService LicenseService { get; private set; } = null!;

        private static ILicenseService BuildLicenseService()
        {
            // Separate verifiers for HTTP responses and on-disk payloads.
            var hwid = new HwidProvider();
            var store = new LicenseStore(hwid);
            var api = new LicenseApiClient();
            var payloadVerifier = new PayloadAuthenticator();
            var httpVerifier = new ResponseVerifier();
            return new Licensing.LicenseService(hwid, store, api, httpVerifier, payloadVerifier);
        }

        /// <summary>
        /// Only these four statuses block startup; every other status, including ones added later,
        /// proceeds straight to MainWindow.
        /// </summary>
        private static bool NeedsActivationFlow(Licensing.LicenseStatus status) => status switch
        {
            Licensing.LicenseStatus.NeedsActivation => true,
            Licensing.LicenseStatus.HwidMismatch => true,
            Licensing.LicenseStatus.NetworkRequired => true,
            Licensing.LicenseStatus.Revoked => true,
            _ => false,
        };

        private const long LogRotateSizeBytes = 10 * 1024 * 1024; // 10 MB
        private static void InitDebugLog()
        {
            try
            {
                var logDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".tortefen");
                Directory.CreateDirectory(logDir);
                var logPath = Path.Combine(logDir, "tortefen.log");
                var oldPath = Path.Combine(logDir, "tortefen.old.log");

                // Rotate log if it exceeds 10 MB
                try
                {
                    var existing = new FileInfo(logPath);
                    // Rotation keeps at most two files: the current log and one previous log of
                    // more than 10 MB; an older copy is overwritten.
                    if (existing.Exists && existing.Length > LogRotateSizeBytes)
                    {
                        if (File.Exists(oldPath))
                            File.Delete(oldPath);
                        File.Move(logPath, oldPath);
                    }
                }
                catch { /* If rotation fails, continue with existing file */ }

                // The writer is never disposed; AutoFlush makes each line land on disk so nothing
                // is lost when the process exits abruptly.
                var writer = new StreamWriter(logPath, append: true) { AutoFlush = true };
                Trace.Listeners.Add(new TextWriterTraceListener(writer));
                Trace.AutoFlush = true;

                Debug.WriteLine($"=== TorteFen log {DateTime.Now:yyyy-MM-dd HH:mm:ss} ===");
                Debug.WriteLine($"Log path: {logPath}");
            }
            catch { /* Logging unavailable — continue without it */ }
        }
    }
}
