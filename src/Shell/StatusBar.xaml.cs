using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Threading;
using TorteFen.Core;
using TorteFen.Licensing;
using TorteFen.Licensing.Models;
using TorteFen.Sync;

namespace TorteFen.Shell
{
    public partial class StatusBar : UserControl
    {
        /// <summary>
        /// License-chip brushes for the healthy, warning and critical states.
        /// The chip text comes from the caller; these colors stay fixed across
        /// all usage-state transitions.
        /// </summary>
        private static SolidColorBrush FrozenBrush(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }
        private static readonly SolidColorBrush LicenseHealthyBg = FrozenBrush(Color.FromRgb(0x1F, 0x3D, 0x2E));
        private static readonly SolidColorBrush LicenseHealthyBorder = FrozenBrush(Color.FromRgb(0x2E, 0x6A, 0x4A));
        private static readonly SolidColorBrush LicenseHealthyLabel = FrozenBrush(Color.FromRgb(0xA9, 0xE6, 0xBD));

        private static readonly SolidColorBrush LicenseWarningBg = FrozenBrush(Color.FromRgb(0x3D, 0x2E, 0x1A));
        private static readonly SolidColorBrush LicenseWarningBorder = FrozenBrush(Color.FromRgb(0x7A, 0x5A, 0x30));
        private static readonly SolidColorBrush LicenseWarningLabel = FrozenBrush(Color.FromRgb(0xF5, 0xC8, 0x42));

        private static readonly SolidColorBrush LicenseCriticalBg = FrozenBrush(Color.FromRgb(0x3D, 0x1F, 0x1F));
        private static readonly SolidColorBrush LicenseCriticalBorder = FrozenBrush(Color.FromRgb(0x7A, 0x30, 0x30));
        private static readonly SolidColorBrush LicenseCriticalLabel = FrozenBrush(Color.FromRgb(0xF4, 0xA0, 0xA0));

        private static readonly SolidColorBrush LicenseSeparator = FrozenBrush(Color.FromRgb(0x6E, 0x8E, 0x7A));
        private static readonly SolidColorBrush LicenseDetailFg = FrozenBrush(Color.FromRgb(0xD6, 0xD6, 0xDA));

        /// <summary>
        /// Advisory orange, used for Warning-kind MCP status rows.
        /// </summary>
        private static readonly SolidColorBrush McpWarningBackground = FrozenBrush(Color.FromRgb(0xD9, 0x77, 0x57));
        private static readonly SolidColorBrush McpWarningBorder = FrozenBrush(Color.FromRgb(0xA8, 0x4F, 0x36));

        /// <summary>
        /// Neutral blue for Ready, Advisory and other non-warning messages.
        /// </summary>
        private static readonly SolidColorBrush McpInfoBackground = FrozenBrush(Color.FromRgb(0x00, 0x7A, 0xCC));
        private static readonly SolidColorBrush McpInfoBorder = FrozenBrush(Color.FromRgb(0x00, 0x5A, 0x9E));

        /// <summary>
        /// Red pair for Error-kind MCP status rows.
        /// </summary>
        private static readonly SolidColorBrush McpErrorBackground = FrozenBrush(Color.FromRgb(0xC0, 0x50, 0x4D));
        private static readonly SolidColorBrush McpErrorBorder = FrozenBrush(Color.FromRgb(0x8E, 0x36, 0x33));

        private DispatcherTimer? _mcpAutoHideTimer;
        private McpStatus? _currentMcpStatus;

        /// <summary>
        /// Fires when the license chip is clicked. Argument is the route key
        /// of the page to open.
        /// </summary>
        public event Action<string>? LicenseChipClicked;
        private string? _licenseClickRoute;

        /// <summary>
        /// Fires when the user clicks "Flush Now" on the sync-indicator row.
        /// </summary>
        public event Action? FlushNowRequested;

        /// <summary>
        /// Current McpStatus being displayed (if any). Exposed so tests can
        /// assert dedup behavior without parsing the Border state.
        /// </summary>
        public McpStatus? CurrentMcpStatus => _currentMcpStatus;

        /// <summary>
        /// User explicitly dismissed the current status via the X button.
        /// Argument is the dismissed McpStatus so hosts can read
        /// AcknowledgmentKey to persist the per-event ack.
        /// </summary>
        public event Action<McpStatus>? McpStatusDismissed;

        /// <summary>
        /// Fires when an Advisory status carrying an acknowledgment key is
        /// shown, so the host can emit a telemetry row marking it as shown.
        /// </summary>
        public event Action<McpStatus>? McpAdvisoryShown;

        /// <summary>
        /// Subscribers are attached after construction, so none of the events fire from here;
        /// InitializeComponent must run before any Update or Show method touches the named
        /// controls.
        /// </summary>
        public StatusBar()
        {
            InitializeComponent();
        }

        private void FlushNowBtn_Click(object sender, RoutedEventArgs e)
        {
            FlushNowRequested?.Invoke();
        }

        // Sync toast overlay
        private DispatcherTimer? _syncToastTimer;

        /// <summary>
        /// Fires when the user clicks the sync-warning indicator.
        /// </summary>
        public event Action? SyncWarningClicked;

        private void SyncWarningBorder_Click(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            SyncWarningClicked?.Invoke();
        }

        /// <summary>
        /// Display a sync toast overlay that auto-dismisses after 4 seconds.
        /// Suppressed when a persistent sync warning is visible so the toast
        /// doesn't cover the still-active warning text.
        /// </summary>
        public void ShowSyncToast(string text)
        {
            // Whitespace-only text is ignored, and an already visible toast stays as it is.
            if (string.IsNullOrWhiteSpace(text))
                return;

            // While a sync warning is visible the toast is dropped, not queued; it does not
            // reappear when the warning is hidden.
            if (SyncWarningBorder.Visibility == Visibility.Visible)
                return;

            // Only one toast timer may be live; the old one is stopped before a new toast replaces
            // the text, otherwise its tick could race the new toast's four seconds.
            if (_syncToastTimer != null)
            {
                _syncToastTimer.Stop();
                _syncToastTimer = null;
            }

            SyncToastText.Text = text;
            SyncToastBorder.Visibility = Visibility.Visible;

            var timer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(4)
            };
            // The field is set before Start so the Tick handler's identity check sees this timer
            // as current.
            _syncToastTimer = timer;
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                // A newer ShowSyncToast or a ShowSyncWarning may have replaced or cleared the
                // field since this timer started; only the timer still stored there may collapse
                // the toast, so a stale tick never hides a newer toast.
                if (!ReferenceEquals(_syncToastTimer, timer))
                    return;

                _syncToastTimer = null;
                SyncToastBorder.Visibility = Visibility.Collapsed;
                SyncToastText.Text = string.Empty;
            };
            timer.Start();
        }

        public void UpdateSyncStatus(string text)
        {
            // The Flush Now button is shown only while there is sync status text, so it is always
            // hidden together with that text.
            if (string.IsNullOrEmpty(text))
            {
                SyncStatusText.Visibility = Visibility.Collapsed;
                FlushNowBtn.Visibility = Visibility.Collapsed;
            }
            else
            {
                SyncStatusText.Text = text;
                SyncStatusText.Visibility = Visibility.Visible;
                FlushNowBtn.Visibility = Visibility.Visible;
            }
        }

        public void UpdateWorkspacePath(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                WorkspacePathText.Text = "No workspace";
            }
            else if (path.Length > 60)
            {
                // 57 trailing characters plus the three-dot prefix keep the result at 60
                // characters; a 100-character path shows "..." followed by its last 57 characters.
                WorkspacePathText.Text = "..." + path.Substring(path.Length - 57);
            }
            else
            {
                WorkspacePathText.Text = path;
            }
        }

        public void UpdateTabState(TabState state)
        {
            // Unknown values fall back to "Ready", the same text as Empty.
            TabStateText.Text = state switch
            {
                TabState.Empty => "Ready",
                TabState.Loading => "Loading...",
                TabState.SlowStartup => "Starting up...",
                TabState.Active => "Active",
                TabState.Warm => "Warm",
                TabState.Suspended => "Suspended",
                TabState.Evicted => "Evicted",
                TabState.Crashed => "Crashed",
                _ => "Ready"
            };
        }

        public void UpdateMemory(long totalMB)
        {
            MemoryText.Text = $"{totalMB} MB";
        }

        public void UpdateCpu(string indicator)
        {
            CpuText.Text = $"CPU: {indicator}";
        }

        public void ShowSyncWarning(string text)
        {
            // Null or empty text is treated as a request to hide the warning.
            if (string.IsNullOrEmpty(text))
            {
                HideSyncWarning();
                return;
            }
            // A warning takes over from any toast: the toast timer is stopped and the toast
            // cleared, so the warning text is never shown alongside a pending toast.
            if (_syncToastTimer != null) { _syncToastTimer.Stop(); _syncToastTimer = null; }
            SyncToastBorder.Visibility = Visibility.Collapsed;
            SyncToastText.Text = string.Empty;
            SyncWarningText.Text = text;
            SyncWarningBorder.Visibility = Visibility.Visible;
        }

        public void HideSyncWarning()
        {
            SyncWarningBorder.Visibility = Visibility.Collapsed;
            SyncWarningText.Text = string.Empty;
        }

        /// <summary>
        /// Show an MCP audit status row.
        /// Color is driven by status.Kind: Warning=orange, Error=McpError,
        /// everything else=McpInfo. Ready auto-hides after 4 seconds; all
        /// other kinds stay visible until the user dismisses them.
        /// </summary>
        public void ShowMcpStatus(McpStatus status)
        {
            // A null status hides the row, the same as dismissing it, but without raising
            // McpStatusDismissed.
            if (status == null)
            {
                HideMcpStatus();
                return;
            }

            // Any pending auto-hide from an earlier Ready status is cancelled first, so it cannot
            // hide the status being shown now.
            if (_mcpAutoHideTimer != null)
            {
                _mcpAutoHideTimer.Stop();
                _mcpAutoHideTimer = null;
            }

            var (bgBrush, borderBrush) = status.Kind switch
            {
                McpStatusKind.Warning => (McpWarningBackground, McpWarningBorder),
                McpStatusKind.Error => (McpErrorBackground, McpErrorBorder),
                _ => (McpInfoBackground, McpInfoBorder),
            };

            McpStatusBorder.Background = bgBrush;
            McpStatusBorder.BorderBrush = borderBrush;

            if (string.IsNullOrEmpty(status.Detail))
            {
                McpStatusText.Text = status.Message;
            }
            else
            {
                McpStatusText.Text = status.Message + " — " + status.Detail;
            }
            McpStatusBorder.Visibility = Visibility.Visible;

            // Recorded only after the row is made visible; CurrentMcpStatus and the dismiss
            // handler read this field.
            _currentMcpStatus = status;

            // Ready = success toast: auto-hide after 4s. All other kinds
            // (Advisory, Warning, Error) require manual dismissal since they
            // represent blocking state the user must acknowledge.
            if (status.Kind == McpStatusKind.Ready)
            {
                var timer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromSeconds(4),
                };
                timer.Tick += (_, _) =>
                {
                    timer.Stop();
                    // HideMcpStatus nulls the field and a later ShowMcpStatus replaces it, so a
                    // tick from a timer that is no longer stored does nothing.
                    if (ReferenceEquals(_mcpAutoHideTimer, timer))
                    {
                        HideMcpStatus();
                    }
                };
                // Stored before Start so the first tick passes the identity check.
                _mcpAutoHideTimer = timer;
                timer.Start();
            }
            else if (status.Kind == McpStatusKind.Advisory && !string.IsNullOrEmpty(status.AcknowledgmentKey))
            {
                // Telemetry hook: let the host record that an advisory carrying
                // an ack key was shown. Dedup is the host's responsibility.
                McpAdvisoryShown?.Invoke(status);
            }
        }

        /// <summary>
        /// Hide the MCP status row. Clears the auto-hide timer too so a Ready
        /// toast being dismissed manually doesn't fire a redundant Hide
        /// callback later.
        /// </summary>
        public void HideMcpStatus()
        {
            if (_mcpAutoHideTimer != null)
            {
                _mcpAutoHideTimer.Stop();
                _mcpAutoHideTimer = null;
            }

            McpStatusBorder.Visibility = Visibility.Collapsed;
            McpStatusText.Text = string.Empty;
            _currentMcpStatus = null;
        }

        private void McpStatusDismissBtn_Click(object sender, RoutedEventArgs e)
        {
            // HideMcpStatus clears _currentMcpStatus, so the status is captured first to pass it
            // to McpStatusDismissed.
            var captured = _currentMcpStatus;
            HideMcpStatus();
            // Nothing is raised if no status was showing.
            if (captured != null)
            {
                McpStatusDismissed?.Invoke(captured);
            }
        }

        /// <summary>
        /// Update the inline license chip.
        ///
        /// Visibility / colors / clickable state are delegated to
        /// <see cref="LicenseStatusFormatter.Format"/>; this method just
        /// applies the result to the controls.
        /// </summary>
        public void UpdateLicenseStatus(LicenseStatus status, LicenseCacheRecord? record)
        {
            // The current UTC time is passed in, so the chip reflects the moment of this call and
            // is not refreshed on its own later.
            var chip = LicenseStatusFormatter.Format(status, record, DateTime.UtcNow);

            // A null chip collapses the chip and clears the route, so a later click is ignored.
            if (chip is null)
            {
                LicenseChipBorder.Visibility = Visibility.Collapsed;
                _licenseClickRoute = null;
                return;
            }

            // Any palette other than Warning or Critical uses the healthy colors.
            var (bg, border, label) = chip.Palette switch
            {
                LicenseStatusFormatter.LicenseChipPalette.Warning => (LicenseWarningBg, LicenseWarningBorder, LicenseWarningLabel),
                LicenseStatusFormatter.LicenseChipPalette.Critical => (LicenseCriticalBg, LicenseCriticalBorder, LicenseCriticalLabel),
                _ => (LicenseHealthyBg, LicenseHealthyBorder, LicenseHealthyLabel),
            };

            LicenseChipBorder.Background = bg;
            LicenseChipBorder.BorderBrush = border;
            LicenseChipBorder.ToolTip = chip.Tooltip;
            LicenseChipLabel.Foreground = label;
            LicenseChipLabel.Text = chip.Label;
            LicenseChipSeparator.Foreground = LicenseSeparator;
            LicenseChipDetail.Foreground = LicenseDetailFg;
            LicenseChipDetail.Text = chip.Detail;

            // The cursor follows IsActionable, but a click raises LicenseChipClicked whenever a
            // route is set.
            LicenseChipBorder.Cursor = chip.IsActionable ? Cursors.Hand : Cursors.Arrow;
            LicenseChipBorder.Visibility = Visibility.Visible;

            // Route mapping is a function of the palette, not of cached license_error.
            _licenseClickRoute = chip.Palette switch
            {
                LicenseStatusFormatter.LicenseChipPalette.Warning => "account",
                LicenseStatusFormatter.LicenseChipPalette.Critical => "account",
                _ => "account",
            };
        }

        private void LicenseChip_Click(object sender, MouseButtonEventArgs e)
        {
            // Clicks before the first UpdateLicenseStatus, or after a null chip, have no route and
            // are ignored.
            if (string.IsNullOrEmpty(_licenseClickRoute))
            {
                System.Diagnostics.Debug.WriteLine(
                    "[StatusBar] LicenseChip clicked but no URL set; ignoring");
                return;
            }
            LicenseChipClicked?.Invoke(_licenseClickRoute);
        }
    }
}
