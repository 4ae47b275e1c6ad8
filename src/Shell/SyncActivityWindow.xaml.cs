/*
 * Shows a snapshot of the continuity log's pending handoffs and recent verified entries. The log
 * is read on a pool thread and the results are bound to two lists. A refresh runs when the window
 * loads and again on each Refresh click, and a flag drops any refresh that would overlap one still
 * running. The open-log button reveals the log file in Explorer, or explains that it does not
 * exist yet.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using TorteFen.Sync;

namespace TorteFen.Shell
{
    /// <summary>
    /// Read-only window showing pending handoffs and the recent verified-mirror
    /// tail read from the continuity log. Refreshes on load and on demand —
    /// no background timer.
    /// </summary>
    public partial class SyncActivityWindow : Window
    {
        private readonly ContinuityLogger _logger;
        /// <summary>
        /// Set only while RefreshAsync runs, so a click during a load returns at once instead of
        /// queuing a second read.
        /// </summary>
        private bool _refreshInFlight;

        public SyncActivityWindow(ContinuityLogger logger)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            InitializeComponent();
            // The returned task is discarded, so RefreshAsync catches its own exceptions rather
            // than leaving them unobserved.
            Loaded += (_, _) => _ = RefreshAsync();
        }

        private async Task RefreshAsync()
        {
            if (_refreshInFlight) return;
            _refreshInFlight = true;
            try
            {
                // After the await, execution resumes on the window's dispatcher, so the control
                // assignments below run on the UI thread.
                var snapshot = await Task.Run(() => _logger.ReadActivity());

                if (snapshot.PendingBlocks.Count == 0)
                {
                    PendingHeader.Text = "Pending handoffs — none (all synced ✓)";
                }
                else
                {
                    PendingHeader.Text = $"Pending handoffs — {snapshot.PendingBlocks.Count} waiting";
                }

                PendingList.ItemsSource = snapshot.PendingBlocks;
                // ToList materializes the rows once, so the binding does not re-run the projection
                // and re-format timestamps.
                VerifiedList.ItemsSource = snapshot.VerifiedEntries
                    .Select(v => new VerifiedRow(
                        FormatWhen(v.Timestamp),
                        v.Ide,
                        v.BlockId,
                        v.Summary))
                    .ToList();
            }
            catch (Exception ex)
            {
                // Failures go only to debug output, and the lists keep whatever they showed
                // before.
                System.Diagnostics.Debug.WriteLine("[SyncActivityWindow] Refresh failed: " + ex.Message);
            }
            finally
            {
                _refreshInFlight = false;
            }
        }

        private static string FormatWhen(string isoTimestamp)
        {
            // Text with no offset is assumed to be UTC, and the result is then shown in local
            // time.
            if (DateTime.TryParse(isoTimestamp,
                                  System.Globalization.CultureInfo.InvariantCulture,
                                  System.Globalization.DateTimeStyles.AdjustToUniversal
                                  | System.Globalization.DateTimeStyles.AssumeUniversal,
                                  out var dt))
            {
                return dt.ToLocalTime().ToString("yyyy-MM-dd HH:mm",
                    System.Globalization.CultureInfo.InvariantCulture);
            }
            // Unparsable text is shown raw, cut to 16 characters, the same length as the formatted
            // "yyyy-MM-dd HH:mm" form.
            return isoTimestamp.Length > 16 ? isoTimestamp.Substring(0, 16) : isoTimestamp;
        }

        private async void RefreshBtn_Click(object sender, RoutedEventArgs e)
        {
            // RefreshAsync traps its own errors, so nothing escapes this async void handler.
            await RefreshAsync();
        }

        private void OpenLogBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!File.Exists(_logger.LogPath))
                {
                    // Falls back to this window as the dialog owner when no Owner is set.
                    System.Windows.MessageBox.Show(
                        Owner ?? this,
                        "continuity-log.md doesn't exist yet — it appears after the first handoff.",
                        "Sync Activity",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }

                // /select, opens Explorer with the file highlighted.
                System.Diagnostics.Process.Start(
                    "explorer.exe",
                    $"/select,\"{_logger.LogPath}\"");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("[SyncActivityWindow] Open log failed: " + ex.Message);
            }
        }

        private sealed record VerifiedRow(string When, string Ide, string BlockId, string Summary);
    }
}
