using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using TorteFen.Core;
using TorteFen.Embedding;
using TorteFen.Persistence;
using TorteFen.Process;
using TorteFen.Sync;
using TorteFen.Sync.Antigravity;
using TorteFen.WindowManagement;
using TorteFen.Licensing;
using TorteFen.Replay.Core;
using TorteFen.Replay.Services;
using Microsoft.Win32;

namespace TorteFen.Shell
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Width in physical pixels of the edge strip that HandleNcHitTest reports as a resize
        /// border.
        /// </summary>
        private const int ResizeBorder = 8;
        private static readonly TimeSpan SpinDuration = TimeSpan.FromSeconds(1);

        private readonly CompatibilityDb _compatDb = new();
        private readonly Dictionary<Guid, EmbedSession> _sessions = new();

        private IntPtr _hostHwnd;
        private ContainerManager? _containerManager;
        private StrategyDetector? _strategyDetector;
        private MsixEmbedPipeline? _msixPipeline;
        private TransitionEngine? _transitionEngine;
        private readonly AppConfig _appConfig;
        private TabItemModel? _activeTab;
        private bool _isClosing;
        private bool _initialLoadDone;

        // Stabilization: DPI + interactive resize coordination
        private bool _inSizeMove;
        private bool _inInteractiveSizeMove;
        private bool _dpiSwitchPending;
        private bool _dpiSwitchInProgress;
        private DispatcherTimer? _dpiSwitchDebounceTimer;

        // Shutdown coordination
        private bool _forceClose;
        private bool _shutdownInProgress;
        private ShutdownWindow? _shutdownWindow;

        // Context Sync (Session Bridge AI)
        private ContextTracker? _contextTracker;
        private ContextLogger? _contextLogger;
        private ContinuityLogger? _continuityLogger;
        private ReplayOrchestrator? _replayOrchestrator;
        private string? _activeTrackerIdeName;
        private DateTime _activeTrackerStartUtc;
        /// <summary>
        /// The loading overlay stays visible at least this long, so fast embeds do not flash it.
        /// </summary>
        private const int MinLoadingOverlayMs = 1500;
        private DateTime _loadingOverlayShownAtUtc = DateTime.MinValue;

        // Per-tab "Turn snapshot" — captured at tab-activate so Tier 1 (Completed
        // Requests across all agents) and Tier 2 (chat-file readers for Cursor /
        // Copilot / Codex) can slice "the turns from this tab activation" against
        // a stable point-in-time reference rather than floating-now-at-flush-time.
        // Without this, switching tabs back-to-back (e.g. Codex → Copilot in < 1s)
        // would let Copilot's SinceUtc reach backward into Codex's window and
        // double-count Codex turns.
        private readonly record struct TurnSnapshot(string SessionId, int TurnCount)
        {
            /// <summary>Sentinel for "snapshot capture pending" (background task in flight).</summary>
            public static TurnSnapshot InFlight { get; } = new(SessionId: string.Empty, TurnCount: -1);

            /// <summary>Snapshot fell back to None (no session file or parse failure).</summary>
            public static TurnSnapshot None { get; } = new(SessionId: string.Empty, TurnCount: 0);
        }
        private readonly object _turnSnapshotLock = new();
        private readonly Dictionary<string, TurnSnapshot> _turnSnapshotByIde = new(StringComparer.OrdinalIgnoreCase);

        // Cursor mid-tab multi-file support: when Cursor's LatestSessionFile has advanced
        // since a prior tab's flush, the per-workspace contract said we should accumulate
        // turns across the prior and current tab sessions. We capture per-file (mtime +
        // userTurnCount) at activate time so the flush path can decide, file-by-file:
        // skip files unchanged since activate (= pre-activate history) and fully include
        // brand-new files. Falls back to single-file-by-TurnCount-slicing for non-Cursor
        // IDEs since those architectures already give us a stable single session file.
        private readonly record struct CursorFileSnap(DateTime MtimeUtc, int UserTurnCount);
        private readonly Dictionary<string, IReadOnlyDictionary<string, CursorFileSnap>?>
            _cursorFilesSnapByIde = new(StringComparer.OrdinalIgnoreCase);

        // `_lastChattingIde` tracks the IDE that has been "Chatting" since its
        // last flush. It drives the per-IDE `_continuityAnchorByIde` mechanism
        // (below).
        //
        // We DO NOT set it on FSW Changed events — that caused the Codex ⇄
        // Copilot ping-pong bug where each tab-switch's metadata-only activity
        // (Continue turn, IDE state saved) was misread as Chatting.
        private string? _lastChattingIde;
        private readonly Dictionary<string, DateTime> _continuityAnchorByIde =
            new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, IReadOnlyDictionary<string, CursorFileSnap>?>
            _cursorAnchorFilesSnapByIde = new(StringComparer.OrdinalIgnoreCase);

        // Per-tab filesystem watcher — see ContinuityLogger. Re-created
        // on workspace change, disposed on tab/window teardown. Drives Sync
        // Activity Window UI; no longer auto-switches the Welcome widget.
        private FileSystemWatcher? _torteFenWatcher;
        private DispatcherTimer? _torteFenDebounceTimer;
        private int _syncNotesDirty;  // 1 = recent activity includes sync-notes touch

        // Antigravity in-process credential cache. Populated by a per-tab polling
        // task that's started when an Antigravity tab activates and stopped when
        // the tab is cleaned up or the hub closes.
        private readonly AntigravityCredentialCache _antigravityCreds = new();
        private CancellationTokenSource? _antigravityPollerCts;

        // Pending continuity-write tasks. Tier 1 / Tier 2 reads can take 100-500ms
        // each (LevelDB roundtrip + per-workspace JSONL parse). Tracked here so
        // the shutdown path can await everything in flight (with a timeout)
        // before tearing down.
        private readonly object _pendingContinuityLock = new();
        private readonly List<Task> _pendingContinuityWrites = new();

        // Live context-sync status refresh (every 2s while a tab is tracking).
        private DispatcherTimer? _syncStatusTimer;

        // Live license chip refresh — once per hour; refresh
        // immediately after an activation succeeds.
        private DispatcherTimer? _licenseChipTimer;

        // v1.0.2 mid-session Cursor advisory poll — see OnMcpAdvisoryShown.
        private DispatcherTimer? _cursorAdvisoryPollTimer;
        private McpStatus? _cursorAdvisoryToken;
        private string? _cursorAdvisoryWorkspacePath;

        public MainWindow()
        {
            InitializeComponent();

            Debug.WriteLine("[MainWindow] ctor — welcome flow");

            _compatDb.Load();
            // v1.0.2: run DPI-aware purge once at startup. After a PM1
            // strategy upgrade, this clears any cached Reparent records so the
            // next embed re-decides on the fresh default.
            _compatDb.PurgeOnDpiAwarenessUpgrade();
            _appConfig = AppConfig.Load();
            Debug.WriteLine($"[MainWindow] AppConfig loaded (LastWorkspacePath={_appConfig.LastWorkspacePath ?? "<null>"}, " +
                            $"Recent={_appConfig.RecentWorkspaces.Count}, Custom={_appConfig.CustomToolPaths.Count})");
            WireTabBarEvents();
            WireWelcomeScreenEvents();
            WireReplayPanelEvents();

            // Sync indicator interactions.
            StatusBarControl.FlushNowRequested += OnFlushNowRequested;

            // v1.0.2: persist a dismissal only when the active advisory has a
            // non-null AcknowledgmentKey.
            StatusBarControl.McpStatusDismissed += OnMcpStatusDismissed;

            // v1.0.2: start Cursor mid-session watcher when an enable-advisory is
            // shown so the persistent label hides automatically once the user
            // approves the MCP server in Cursor.
            StatusBarControl.McpAdvisoryShown += OnMcpAdvisoryShown;

            // License chip interactions.
            StatusBarControl.LicenseChipClicked += OnLicenseChipClicked;

            // Pending-handoff indicator clicked → open Sync Activity Window.
            StatusBarControl.SyncWarningClicked += OnSyncWarningClicked;

            // Poll the context tracker every 2s for the live status display.
            _syncStatusTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(2),
            };
            _syncStatusTimer.Tick += OnSyncStatusTick;
            _syncStatusTimer.Start();

            // Refresh chip on a 1-hour cadence so "Xd remaining"
            // ticks down without requiring an activation event.
            _licenseChipTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromHours(1),
            };
            _licenseChipTimer.Tick += OnLicenseChipTick;
            _licenseChipTimer.Start();

            // Initial paint right away.
            RefreshLicenseChip();

            ContentArea.SizeChanged += ContentArea_SizeChanged;

            // Subscribe to Loaded so we know when the inner Grid has its actual position
            // (SourceInitialized fires before first layout pass — bounds are stale).
            Loaded += OnLoadedOnce;

            StartSplashAnimation();
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            _hostHwnd = new WindowInteropHelper(this).Handle;
            Debug.WriteLine($"[MainWindow] HWND = 0x{_hostHwnd:X}");

            // Resize-to-largest-comfortable-size + center (ComfortableBounds) so
            // the Hub can never get stuck off-screen on a downgraded display
            // after a reboot or RDP session change.
            ClampWindowToCurrentMonitor();
            // Re-clamp when our window moves to a different monitor (drag, snap).
            LocationChanged += OnLocationChangedClamp;
            // Re-clamp when an RDP session / display setting changes.
            SystemEvents.DisplaySettingsChanged += OnDisplaySettingsChangedClamp;
            Closed += (_, _) =>
            {
                try { SystemEvents.DisplaySettingsChanged -= OnDisplaySettingsChangedClamp; }
                catch (Exception ex) { Debug.WriteLine("[MainWindow] DisplaySettingsChanged unsubscribe failed: " + ex.Message); }
            };

            // Paint host background BEFORE OnLoadedOnce runs, so there is no flash of
            // the default WPF brush between Show() returning and our first Grid render.
            // The same brush also serves as the backdrop for embedded apps that briefly
            // re-show their window during prepare.
            var bg = Win32Interop.CreateSolidBrush(0x1E1E1Eu);
            if (bg != IntPtr.Zero)
            {
                Win32Interop.SetClassLongPtr(_hostHwnd, Win32Interop.GCLP_HBRBACKGROUND, bg);
            }
            else
            {
                Debug.WriteLine("[MainWindow] CreateSolidBrush failed for dark background");
            }

            _containerManager = new ContainerManager(_hostHwnd);
            _strategyDetector = new StrategyDetector(_hostHwnd, _compatDb);
            _msixPipeline = new MsixEmbedPipeline(_hostHwnd, _compatDb);
            _transitionEngine = new TransitionEngine(_hostHwnd,
                tab => _sessions.TryGetValue(tab.Id, out var s) ? s : null);

            // DPI / size-move subclass — placed on HwndSource so it sees WM_DPICHANGED,
            // WM_ENTERSIZEMOVE, WM_EXITSIZEMOVE.
            HwndSource.FromHwnd(_hostHwnd)?.AddHook(WndProc);
        }

        private async void OnLoadedOnce(object sender, RoutedEventArgs e)
        {
            if (_initialLoadDone)
            {
                return;
            }

            _initialLoadDone = true;
            Debug.WriteLine("[MainWindow] OnLoadedOnce — first layout done, fading splash then entering InitialLoad");

            await Task.Delay(800);

            var fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(300))
            {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn },
            };
            var tcs = new TaskCompletionSource();
            fadeOut.Completed += (_, _) => tcs.SetResult();
            SplashOverlay.BeginAnimation(OpacityProperty, fadeOut);
            await tcs.Task;

            SplashOverlay.Visibility = Visibility.Collapsed;
            SplashSpinnerRotation.BeginAnimation(RotateTransform.AngleProperty, null);

            InitialLoad();
        }

        /// <summary>
        /// Resizes and recenters the Hub to its largest comfortable size on the origin display.
        /// Runs at first launch, on every display change, and whenever the window moves to a
        /// new monitor. Swallows all exceptions — never break a WPF event callback.
        /// </summary>
        private void ClampWindowToCurrentMonitor()
        {
            try
            {
                // The window is clamped only once a window handle exists, since the monitor and
                // DPI queries need it.
                if (_hostHwnd == IntPtr.Zero) return;

                // v1.0.1: skip while maximized. Width/Height setters would fight
                // WindowState=Maximized.
                if (WindowState != WindowState.Normal) return;

                // Also skip while the user is actively dragging/resizing the
                // window. LocationChanged can fire during this on monitor crossings
                // and the clamp would teleport the window back to a stale anchor.
                if (_inInteractiveSizeMove) return;

                // Find the monitor the Hub is currently on.
                var hmon = Win32Interop.MonitorFromWindow(_hostHwnd, Win32Interop.MONITOR_DEFAULTTONEAREST);
                if (hmon == IntPtr.Zero) return;

                var mi = new Win32Interop.MONITORINFO { cbSize = Marshal.SizeOf<Win32Interop.MONITORINFO>() };
                if (!Win32Interop.GetMonitorInfo(hmon, ref mi)) return;

                // Resize the Hub to the fit-to-window comfortable size, centered on the
                // monitor (WindowRescueMath.ComfortableBounds).
                var workPhys = mi.rcWork;
                var workW = workPhys.Right - workPhys.Left;
                var workH = workPhys.Bottom - workPhys.Top;

                // Fallback DPI of 96 (= 100% scale) if the DPI query fails.
                var dpi = Win32Interop.GetDpiForWindow(_hostHwnd);
                // A DPI of 0 falls back to 96 (100% scale), so the division never fails and the
                // rescue still runs.
                if (dpi == 0) dpi = 96;
                var scale = dpi / 96.0;

                // Convert work area to logical pixels (WPF units).
                var workLeft = workPhys.Left / scale;
                var workTop = workPhys.Top / scale;
                var workRight = workPhys.Right / scale;
                var workBottom = workPhys.Bottom / scale;

                var curLeft = Left;
                var curTop = Top;
                var curWidth = Width;
                var curHeight = Height;

                // Step 1: Resize if the Hub is bigger than the origin display's work area
                // (remote boot / RDP downgrade / lost GPU-active state). This is a size
                // CORRECTION, not a position guess: centering a too-big window on a small
                // display just pushes its left edge off-screen.
                if (Width > workW / scale + 0.5 || Height > workH / scale + 0.5)
                {
                    var (cleanLeft, cleanTop, cleanWidth, cleanHeight) =
                        WindowRescueMath.ComfortableBounds(workLeft, workTop, workRight, workBottom,
                                                           MinWidth, MinHeight);

                    Debug.WriteLine($"[MainWindow] Clamp: {Width:F0}x{Height:F0} → {cleanWidth:F0}x{cleanHeight:F0} " +
                                    $"centered at ({cleanLeft:F0},{cleanTop:F0}) " +
                                    $"(work={workW}x{workH} px, dpi={dpi}, scale={scale:F2})");

                    Width = cleanWidth;
                    Height = cleanHeight;
                    Left = cleanLeft;
                    Top = cleanTop;

                    // Update local for the off-screen rescue check below so we don't
                    // re-read stale property values in the same pass.
                    curLeft = cleanLeft;
                    curTop = cleanTop;
                    curWidth = cleanWidth;
                    curHeight = cleanHeight;
                }

                // Step 2: HARD rescue for a title bar that's not visible on ANY monitor
                // (e.g. dragged off-screen, restored from a session whose monitor is no
                // longer attached).
                var topStrip = WindowRescueMath.ComputeTopStripPx(curLeft, curTop, curWidth, scale);
                var hmonAny = Win32Interop.MonitorFromRect(ref topStrip, 0);
                // If any monitor still contains the top strip, the title bar can be reached and
                // the position is left unchanged.
                if (hmonAny != IntPtr.Zero) return;

                var (targetLeft, targetTop) = WindowRescueMath.RescueTarget(
                    curLeft, curTop, curWidth, curHeight,
                    workLeft, workTop, workRight, workBottom);

                // The window moves only if the target differs by more than half a DIP, so rounding
                // does not trigger a LocationChanged loop.
                if (Math.Abs(curLeft - targetLeft) > 0.5 || Math.Abs(curTop - targetTop) > 0.5)
                {
                    Debug.WriteLine($"[MainWindow] Rescue (off-screen): ({curLeft:F0},{curTop:F0}) → ({targetLeft:F0},{targetTop:F0})");
                    Left = targetLeft;
                    Top = targetTop;
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[MainWindow] ClampWindowToCurrentMonitor failed: {ex.Message}");
            }
        }

        private void OnLocationChangedClamp(object? sender, EventArgs e) => ClampWindowToCurrentMonitor();

        private void OnDisplaySettingsChangedClamp(object? sender, EventArgs e)
        {
            // Run on the UI thread.
            Dispatcher.BeginInvoke(() =>
            {
                DpiHelper.LogAllMonitors();
                ClampWindowToCurrentMonitor();
            });
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // ─── Track interactive vs. programmatic resize ─────────────
            if (msg == Win32Interop.WM_ENTERSIZEMOVE)
            {
                _inInteractiveSizeMove = true;
            }
            else if (msg == Win32Interop.WM_EXITSIZEMOVE)
            {
                _inInteractiveSizeMove = false;
                // v1.0.1: kick clamp after every drag so the title bar (with Close X)
                // stays reachable.
                Dispatcher.BeginInvoke(ClampWindowToCurrentMonitor);
            }

            // ─── WM_GETMINMAXINFO: maximize to the work area of the current monitor ───
            if (msg == Win32Interop.WM_GETMINMAXINFO)
            {
                // The structure is read, changed and written back to lParam, and the message is
                // marked handled so default processing does not override it.
                var mmi = Marshal.PtrToStructure<Win32Interop.MINMAXINFO>(lParam);
                var monitorForMax = Win32Interop.MonitorFromWindow(hwnd, Win32Interop.MONITOR_DEFAULTTONEAREST);
                var info = new Win32Interop.MONITORINFO { cbSize = Marshal.SizeOf<Win32Interop.MONITORINFO>() };
                if (Win32Interop.GetMonitorInfo(monitorForMax, ref info))
                {
                    var work = info.rcWork;
                    var mon  = info.rcMonitor;
                    var maxDpi = Win32Interop.GetDpiForWindow(hwnd);
                    if (maxDpi == 0) maxDpi = 96;
                    // The resize frame and padded border are added on each side, so the maximized
                    // client edge lines up with the work area. Example: frame 8 at 144 dpi puts
                    // the window at work.Left - 8 and makes it 16 px wider.
                    var frameX = Win32Interop.GetSystemMetricsForDpi(Win32Interop.SM_CXSIZEFRAME, maxDpi)
                               + Win32Interop.GetSystemMetricsForDpi(Win32Interop.SM_CXPADDEDBORDER, maxDpi);
                    var frameY = Win32Interop.GetSystemMetricsForDpi(Win32Interop.SM_CYSIZEFRAME, maxDpi)
                               + Win32Interop.GetSystemMetricsForDpi(Win32Interop.SM_CXPADDEDBORDER, maxDpi);
                    mmi.ptMaxPosition = new Win32Interop.POINT
                    {
                        X = work.Left - mon.Left - frameX,
                        Y = work.Top  - mon.Top  - frameY,
                    };
                    mmi.ptMaxSize = new Win32Interop.POINT
                    {
                        X = (work.Right - work.Left) + frameX * 2,
                        Y = (work.Bottom - work.Top) + frameY * 2,
                    };
                    // MinWidth/MinHeight are in DIPs; ptMinTrackSize
                    // is consumed by Windows as PHYSICAL pixels under PM2.
                    mmi.ptMinTrackSize = new Win32Interop.POINT
                    {
                        X = (int)(MinWidth  * VisualTreeHelper.GetDpi(this).DpiScaleX),
                        Y = (int)(MinHeight * VisualTreeHelper.GetDpi(this).DpiScaleY),
                    };
                    Debug.WriteLine($"[MinMax] dpi={maxDpi} frameX={frameX} frameY={frameY} " +
                                    $"work=({work.Left},{work.Top},{work.Right},{work.Bottom}) " +
                                    $"=> ptMaxPos=({mmi.ptMaxPosition.X},{mmi.ptMaxPosition.Y}) " +
                                    $"ptMaxSize=({mmi.ptMaxSize.X},{mmi.ptMaxSize.Y})");
                }
                Marshal.StructureToPtr(mmi, lParam, true);
                handled = true;
                return IntPtr.Zero;
            }

            // Resize hit-testing
            if (msg == Win32Interop.WM_NCHITTEST)
            {
                handled = true;
                return HandleNcHitTest(hwnd, lParam);
            }

            // Double-click on the maximize button hit-area toggles maximize directly.
            if (msg == Win32Interop.WM_NCLBUTTONDBLCLK && wParam.ToInt32() == 9) // HTMAXBUTTON
            {
                ToggleMaximize();
                handled = true;
                return IntPtr.Zero;
            }

            // Keep embedded windows in sync with the host's size. Posted at Render
            // priority so the host layout has settled before re-measuring.
            if (msg == Win32Interop.WM_SIZE)
            {
                Dispatcher.BeginInvoke(DispatcherPriority.Render, UpdateEmbeddedLayout);
            }

            // Keep position-synced apps in sync while the host moves (e.g. title-bar
            // drag). Posted at Render priority so Left/Top are committed first.
            if (msg == Win32Interop.WM_MOVE)
            {
                Dispatcher.BeginInvoke(DispatcherPriority.Render, UpdatePositionSyncLayout);
            }

            // DPI change: apply layout now; defer the strategy switch until size-move
            // ends or a short debounce elapses, so rapid monitor hops don't thrash.
            if (msg == Win32Interop.WM_DPICHANGED)
            {
                var newDpi = Win32Interop.LoWord(wParam);
                var newDpiY = Win32Interop.HiWord(wParam);
                Debug.WriteLine($"[DPI] WM_DPICHANGED: newDpi={newDpi}x{newDpiY} (inSizeMove={_inSizeMove})");

                Dispatcher.BeginInvoke(DispatcherPriority.Render, UpdateEmbeddedLayout);

                // During a drag, the strategy switch waits until exit-size-move. Otherwise it is
                // debounced.
                if (_inSizeMove)
                {
                    _dpiSwitchPending = true;     // exit-size-move will catch it
                }
                else
                {
                    RestartDpiSwitchDebounce();
                }
            }

            if (msg == Win32Interop.WM_ENTERSIZEMOVE)
            {
                _inSizeMove = true;
            }

            if (msg == Win32Interop.WM_EXITSIZEMOVE)
            {
                _inSizeMove = false;
                if (_dpiSwitchPending)
                {
                    _dpiSwitchPending = false;
                    ScheduleDpiStrategySwitch("exit-size-move");
                }
            }

            // Minimize/restore position-synced embedded apps with the host.
            if (msg == Win32Interop.WM_SYSCOMMAND)
            {
                // The low four bits of the system command are reserved, so they are masked off
                // before comparing.
                var syscmd = wParam.ToInt32() & 0xFFF0;
                if (syscmd == Win32Interop.SC_MINIMIZE)
                {
                    HidePositionSyncApps();
                }
                else if (syscmd == Win32Interop.SC_RESTORE)
                {
                    Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() =>
                    {
                        ShowPositionSyncApps();
                    }));
                }
            }

            // WM_ACTIVATE fires when the host window becomes active or inactive.
            // WParam low word: 0 = WA_INACTIVE, 1 = WA_ACTIVE, 2 = WA_CLICKACTIVE.
            // On any activation, route focus to the embedded app so its keyboard
            // stream is fresh. RouteFocusToEmbedded resolves the active session.
            if (msg == Win32Interop.WM_ACTIVATE)
            {
                var state = Win32Interop.LoWord(wParam);
                // Any non-zero state counts as activation, whether by click or otherwise.
                if (state != 0)
                {
                    Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
                    {
                        RouteFocusToEmbedded("WM_ACTIVATE");
                    }));
                }
            }

            return IntPtr.Zero;
        }

        /// <summary>
        /// Routes focus to the active tab's embedded app window (reparented apps only),
        /// so the embedded app's keyboard stream matches its visible window state
        /// regardless of whether the user clicked on its content.
        /// </summary>
        private void RouteFocusToEmbedded(string reason)
        {
            if (_activeTab == null) return;
            if (!_sessions.TryGetValue(_activeTab.Id, out var session)) return;
            // Focus is routed only for reparented windows. Windows under other strategies are left
            // alone.
            if (session.Strategy is not ReparentStrategy) return;

            var appHwnd = session.ProcessInfo.MainWindowHwnd;
            System.Windows.Input.Keyboard.ClearFocus();
            FocusRouter.SetFocusCrossThread(appHwnd, $"MainWindow.RouteFocus({reason})");
        }

        private IntPtr HandleNcHitTest(IntPtr hwnd, IntPtr lParam)
        {
            // Screen coordinates from lParam are compared against the window rectangle. Corners
            // are tested before edges, so corners win.
            int cursorX = Win32Interop.LoWord(lParam);
            int cursorY = Win32Interop.HiWord(lParam);

            Win32Interop.GetWindowRect(hwnd, out var rect);

            int x = cursorX - rect.Left;
            int y = cursorY - rect.Top;
            int w = rect.Right - rect.Left;
            int h = rect.Bottom - rect.Top;

            // Allow resizing only when not maximized
            if (WindowState != WindowState.Maximized)
            {
                if (x < ResizeBorder && y < ResizeBorder) return (IntPtr)13; // HTTOPLEFT
                if (x >= w - ResizeBorder && y < ResizeBorder) return (IntPtr)14; // HTTOPRIGHT
                if (x < ResizeBorder && y >= h - ResizeBorder) return (IntPtr)16; // HTBOTTOMLEFT
                if (x >= w - ResizeBorder && y >= h - ResizeBorder) return (IntPtr)17; // HTBOTTOMRIGHT
                if (x < ResizeBorder) return (IntPtr)10; // HTLEFT
                if (x >= w - ResizeBorder) return (IntPtr)11; // HTRIGHT
                if (y < ResizeBorder) return (IntPtr)12; // HTTOP
                if (y >= h - ResizeBorder) return (IntPtr)15; // HTBOTTOM
            }

            // Check if hovering over Maximize button: return HTMAXBUTTON to support native Win11 snap layouts
            if (TabBarControl.FindName("MaximizeBtn") is FrameworkElement maxBtn)
            {
                // PointToScreen gives physical pixels, like the cursor; ActualWidth/Height are DIPs.
                var bounds = new Rect(maxBtn.PointToScreen(new Point(0, 0)),
                                      maxBtn.PointToScreen(new Point(maxBtn.ActualWidth, maxBtn.ActualHeight)));
                if (bounds.Contains(new Point(cursorX, cursorY)))
                {
                    return (IntPtr)9; // HTMAXBUTTON
                }
            }

            return (IntPtr)1; // HTCLIENT
        }

        // v1.0.1: tracks the last observed WindowState so OnStateChanged can
        // detect a Maximized→Normal (user clicked Restore) transition and
        // override any too-big Width/Height left behind by the restore.
        private WindowState _lastWindowState = WindowState.Normal;

        protected override void OnStateChanged(EventArgs e)
        {
            base.OnStateChanged(e);
            TabBarControl.UpdateMaximizeIcon(WindowState == WindowState.Maximized);

            // Only a change from Maximized to Normal triggers the restore-size correction.
            // Minimized to Normal does not.
            var wasMaximized = _lastWindowState == WindowState.Maximized;
            var currentState = WindowState;
            _lastWindowState = currentState;

            if (wasMaximized && currentState == WindowState.Normal)
            {
                // The check is posted so it runs after WPF has applied the restored size.
                Dispatcher.BeginInvoke(() => EnsureRestoredWindowIsNotFullScreen());
            }
        }

        /// <summary>
        /// v1.0.1: when the user restores the window and the restored size still
        /// nearly covers the work area, resize it to the comfortable bounds.
        /// </summary>
        private void EnsureRestoredWindowIsNotFullScreen()
        {
            try
            {
                if (WindowState != WindowState.Normal) return;
                if (_hostHwnd == IntPtr.Zero) return;

                // Skip while user is actively dragging. Driving
                // Width/Height inside a drag session fights the cursor.
                if (_inInteractiveSizeMove) return;

                var hmon = Win32Interop.MonitorFromWindow(_hostHwnd, Win32Interop.MONITOR_DEFAULTTONEAREST);
                if (hmon == IntPtr.Zero) return;

                var mi = new Win32Interop.MONITORINFO { cbSize = Marshal.SizeOf<Win32Interop.MONITORINFO>() };
                if (!Win32Interop.GetMonitorInfo(hmon, ref mi)) return;

                var dpi = Win32Interop.GetDpiForWindow(_hostHwnd);
                if (dpi == 0) dpi = 96;
                var scale = dpi / 96.0;

                var workArea_l = mi.rcWork.Left   / scale;
                var workArea_t = mi.rcWork.Top    / scale;
                var workArea_r = mi.rcWork.Right  / scale;
                var workArea_b = mi.rcWork.Bottom / scale;

                if (!WindowRescueMath.LooksNearFull(Width, Height,
                                                    workArea_r - workArea_l,
                                                    workArea_b - workArea_t))
                {
                    return;
                }

                var (cleanLeft, cleanTop, cleanWidth, cleanHeight) =
                    WindowRescueMath.ComfortableBounds(workArea_l, workArea_t,
                                                       workArea_r, workArea_b,
                                                       MinWidth, MinHeight);

                Debug.WriteLine($"[MainWindow] Restore looked maximized ({Width:F0}x{Height:F0}) — " +
                                $"comfortable resize to {cleanWidth:F0}x{cleanHeight:F0} at ({cleanLeft:F0},{cleanTop:F0})");
                Width  = cleanWidth;
                Height = cleanHeight;
                Left   = cleanLeft;
                Top    = cleanTop;
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[MainWindow] EnsureRestoredWindowIsNotFullScreen failed: {ex.Message}");
            }
        }

        private void WireTabBarEvents()
        {
            TabBarControl.TabSwitchRequested += OnTabSwitchRequested;
            TabBarControl.TabCloseRequested += OnTabCloseRequested;
            TabBarControl.TabReorderCompleted += OnTabReorderCompleted;
            TabBarControl.AddTabRequested += OnAddTabRequested;
            TabBarControl.MinimizeRequested += () => WindowState = WindowState.Minimized;
            TabBarControl.MaximizeRequested += ToggleMaximize;
            TabBarControl.CloseRequested += Close;
            TabBarControl.ChangeWorkspaceRequested += OnChangeWorkspaceRequested;
            TabBarControl.ReturnToWelcomeRequested += OnReturnToWelcomeRequested;
            TabBarControl.ReplayToggleRequested += OnReplayToggleRequested;
            TabBarControl.OpenSettingsRequested += OnOpenSettingsRequested;
        }

        private void OnOpenSettingsRequested()
        {
            try
            {
                // The workspace falls back to the last opened one, then to an empty string, so the
                // settings dialog always gets a value.
                var workspace = _replayOrchestrator?.WorkspacePath
                                ?? _appConfig.LastWorkspacePath
                                ?? string.Empty;
                var dlg = new SettingsWindow(_appConfig, _replayOrchestrator, workspace)
                {
                    Owner = this,
                };
                dlg.ShowDialog();
            }
            catch (Exception ex)
            {
                Debug.WriteLine("[MainWindow] SettingsWindow open failed: " + ex.Message);
            }
        }

        private void WireWelcomeScreenEvents()
        {
            WelcomeScreenControl.WorkspaceSelected += OnWorkspaceSelected;
            WelcomeScreenControl.CustomToolsChanged += OnCustomToolsChanged;
        }

        private void WireReplayPanelEvents()
        {
            ReplayPanelControl.CollapseRequested += OnReplayCollapseRequested;
            ReplayPanelControl.ViewModel.TurnSelected += OnReplayTurnSelected;

            // Snap the panel to its initial layout (closed while no tab is active).
            ApplyReplayPanelLayout(animate: false);
        }

        private void OnReplayToggleRequested()
        {
            // The open flag is saved at once, so the panel state survives a restart.
            _appConfig.IsReplayPanelOpen = !_appConfig.IsReplayPanelOpen;
            _appConfig.Save();
            ApplyReplayPanelLayout(animate: true);
        }

        private void OnReplayCollapseRequested()
        {
            // Sole close gesture besides the toggle button — animate.
            if (!_appConfig.IsReplayPanelOpen) return;
            _appConfig.IsReplayPanelOpen = false;
            _appConfig.Save();
            ApplyReplayPanelLayout(animate: true);
        }

        private void OnReplayTurnSelected(TurnRecord turn)
        {
            if (turn is null)
            {
                Debug.WriteLine("[MainWindow] OnReplayTurnSelected: null turn — ignored");
                return;
            }

            Debug.WriteLine(
                $"[MainWindow] OnReplayTurnSelected: opening TurnDetailWindow for id={turn.Id} ide={turn.IdeName} pending={turn.IsPending}");
            try
            {
                var detail = new TurnDetailWindow(turn) { Owner = this };
                detail.Show();
                detail.Activate();
                Debug.WriteLine("[MainWindow] TurnDetailWindow shown (Owner=" + (detail.Owner == this ? "main" : "<other>") + ")");
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[MainWindow] Failed to open TurnDetailWindow: {ex}");
            }
        }

        /// <summary>
        /// Snaps or animates the Replay panel's width based on the persisted open state
        /// AND the active tab state. The Replay panel is only spliced into the layout
        /// while a tab is Active — every other state keeps it at width 0.
        /// </summary>
        private void ApplyReplayPanelLayout(bool animate)
        {
            // The panel is open only when a tab is Active and the saved flag is set. In every
            // other state its width is 0.
            var tabIsActive = _activeTab != null && _activeTab.State == TabState.Active;
            var effectiveOpen = tabIsActive && _appConfig.IsReplayPanelOpen;
            var targetWidth = effectiveOpen ? _appConfig.ReplayPanelWidth : 0;

            // The toggle button in the title bar is the only door into the panel;
            // hide it entirely on non-active tabs.
            TabBarControl.SetReplayToggleVisible(tabIsActive);

            if (!animate)
            {
                // Stop any inflight animation and snap directly.
                ReplayPanelControl.BeginAnimation(WidthProperty, null);
                ReplayPanelControl.Width = targetWidth;
                return;
            }

            var current = ReplayPanelControl.ActualWidth;
            // Within half a pixel of the target, nothing is animated.
            if (Math.Abs(current - targetWidth) < 0.5) return;

            // EaseOut on open / EaseIn on close.
            var anim = new DoubleAnimation
            {
                From = current,
                To = targetWidth,
                Duration = TimeSpan.FromMilliseconds(150),
                EasingFunction = new QuadraticEase
                {
                    EasingMode = effectiveOpen ? EasingMode.EaseOut : EasingMode.EaseIn,
                },
            };

            // The animation holds the property when it finishes. Removing it lets later snaps set
            // Width directly.
            anim.Completed += (_, _) =>
            {
                // Detach the animation so the property can be set explicitly later.
                ReplayPanelControl.BeginAnimation(WidthProperty, null);
                ReplayPanelControl.Width = targetWidth;
            };

            ReplayPanelControl.BeginAnimation(WidthProperty, anim, HandoffBehavior.SnapshotAndReplace);
        }

        // ────────────────────────────────────────────────────────────
        // Context Sync (Session Bridge AI)
        // ────────────────────────────────────────────────────────────

        /// <summary>
        /// Stops the active tab's ContextTracker and writes its diff to the log,
        /// using the tab's WorkspacePath as the project root. No-op if no tracker
        /// is currently tracking.
        /// </summary>
        private void FlushActiveTrackerIfAny()
        {
            if (_contextTracker == null || _contextLogger == null) return;
            if (_activeTrackerIdeName == null) return;

            if (!_contextTracker.IsTracking) return;

            // The IDE name and the start time are captured before StopTracking, because a failure
            // there clears the name and returns without writing.
            var ideName = _activeTrackerIdeName;
            var workspacePath = _activeTab?.WorkspacePath ?? _appConfig.LastWorkspacePath;
            var duration = DateTime.UtcNow - _activeTrackerStartUtc;

            List<FileChange> diff;
            try { diff = _contextTracker.StopTracking(); }
            catch (Exception ex)
            {
                Debug.WriteLine("[MainWindow] Tracker.StopTracking failed: " + ex.Message);
                // A failed stop clears the IDE name, so the next activation starts clean instead
                // of flushing a half-stopped tracker.
                _activeTrackerIdeName = null;
                return;
            }

            Debug.WriteLine($"[MainWindow] Flushing tracker: ide={ideName}, changes={diff.Count}, duration={duration.TotalSeconds:F0}s");

            try
            {
                _contextLogger.WriteAutoEntry(diff, ideName, duration);
            }
            catch (Exception ex)
            {
                Debug.WriteLine("[MainWindow] ContextLogger.WriteAutoEntry failed: " + ex.Message);
            }

            // Read the locked snapshot captured at tab-activate.
            // Tier 1 and Tier 2 slice against the snapshot's session id + skip
            // the first N turns. See `TurnSnapshot` and `StartTurnSnapshotCapture`.
            var snapshot = TakeTurnSnapshotOrDefault(ideName);
            var since = _activeTrackerStartUtc;

            if (_continuityLogger != null && !string.IsNullOrEmpty(workspacePath))
            {
                // The write itself runs on a background task that is tracked on
                // `_pendingContinuityWrites` so shutdown can await it.
                try
                {
                    WriteContinuityForOutgoingIde(ideName, workspacePath, duration, since, snapshot);
                }
                catch (Exception ex)
                {
                    Debug.WriteLine("[MainWindow] ContinuityLogger write failed: " + ex.Message);
                }
            }

            // Antigravity: let the Replay orchestrator poll the outgoing session
            // in the background.
            if (_replayOrchestrator != null &&
                !string.IsNullOrEmpty(workspacePath) &&
                ideName.Contains("antigravity", StringComparison.OrdinalIgnoreCase))
            {
                var orch = _replayOrchestrator;
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await orch.OnAntigravityTabDeactivatedAsync().ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine("[MainWindow] Antigravity Replay poll failed: " + ex.Message);
                    }
                });
            }

            // Clearing the name marks the tracker as flushed. FlushActiveTrackerIfAny and the
            // status tick both test this field.
            _activeTrackerIdeName = null;
        }

        /// <summary>
        /// Writes a continuity entry for the outgoing IDE, choosing single-file
        /// vs multi-file (Cursor) path based on `_cursorFilesSnapByIde`. The
        /// captured files snapshot is read AND cleared under the lock so a
        /// rapid-back-to-back deactivation can't reuse a stale snapshot.
        /// </summary>
        // Pending-write tracking lives entirely inside this helper via
        // TrackContinuityWrite, so shutdown's WhenAll can never observe an
        // untracked task.
        private void WriteContinuityForOutgoingIde(
            string ideName,
            string workspacePath,
            TimeSpan duration,
            DateTime sinceUtc,
            TurnSnapshot snapshot)
        {
            if (_continuityLogger == null) return;

            bool isChatting;
            TimeSpan dur;
            IReadOnlyDictionary<string, CursorFileSnap>? cursorSnap;
            DateTime anchorUtc;
            IReadOnlyDictionary<string, CursorFileSnap>? cursorAnchorSnap;
            // Every read and write of the per-IDE snapshot, anchor and Chatting state happens
            // under one lock. The background capture and continuity tasks touch these same
            // dictionaries.
            lock (_turnSnapshotLock)
            {
                // Always consume the per-IDE files snapshot on flush.
                if (_cursorFilesSnapByIde.TryGetValue(ideName, out var captured))
                {
                    cursorSnap = captured;
                    _cursorFilesSnapByIde.Remove(ideName);
                }
                else
                {
                    cursorSnap = null;
                }

                // Chatting iff: this IDE is the last one whose continuity write
                // produced turns, and it has an anchor.
                if (string.Equals(_lastChattingIde, ideName, StringComparison.OrdinalIgnoreCase) &&
                    _continuityAnchorByIde.TryGetValue(ideName, out var anchor))
                {
                    isChatting = true;
                    anchorUtc = anchor;
                    _cursorAnchorFilesSnapByIde.TryGetValue(ideName, out cursorAnchorSnap);
                }
                else
                {
                    // Not Chatting: the anchor is this activation's start, and the Cursor anchor
                    // snapshot is the one taken at activate. If this write produces turns, these
                    // become the stored anchor.
                    isChatting = false;
                    anchorUtc = sinceUtc;
                    cursorAnchorSnap = cursorSnap;
                }
                // In Chatting mode the duration spans from the first anchored activation to now,
                // not just this tab visit. Example: anchor 10:00, flush 10:25, so the duration is
                // 25 min even if this visit lasted 5.
                dur = isChatting ? DateTime.UtcNow - anchorUtc : duration;
            }

            // Records this IDE as Chatting together with its anchor, so the next
            // flush for the same IDE merges from that point.
            void MarkChattingAnchor()
            {
                // This runs on the background write task, so the lock is needed. It is called only
                // after a non-empty write, so an IDE with no new turns never becomes the Chatting
                // IDE.
                lock (_turnSnapshotLock)
                {
                    _lastChattingIde = ideName;
                    _continuityAnchorByIde[ideName] = anchorUtc;
                    if (cursorAnchorSnap != null)
                    {
                        _cursorAnchorFilesSnapByIde[ideName] = cursorAnchorSnap;
                    }
                }
            }

            if (ideName.Contains("antigravity", StringComparison.OrdinalIgnoreCase))
            {
                var wsCap = workspacePath;
                var durCap = dur;
                var credCache = _antigravityCreds;
                var logger = _continuityLogger;
                // Chatting merges from the anchor, so it skips nothing. Otherwise it skips the N
                // turns counted at activate. Example: 4 turns at activate and 7 now gives skip=4,
                // so 3 turns are written.
                var skipCap = isChatting ? 0 : snapshot.TurnCount;
                var expectedCascadeCap = isChatting ? string.Empty : snapshot.SessionId;
                var sinceCap = anchorUtc;
                var recentTurnsCap = _appConfig.SyncRecentTurnsCap;

                async Task WriteAntigravityAsync()
                {
                    try
                    {
                        var areader = new AntigravitySessionReader(wsCap, credCache);
                        var aOptions = TorteFen.Sync.Antigravity.RenderOptions.Continuity();
                        aOptions.SkipFirstNUserTurns = skipCap;
                        aOptions.SliceLastNTurns = recentTurnsCap;
                        aOptions.Duration = durCap;
                        aOptions.ExpectedSessionId = string.IsNullOrEmpty(expectedCascadeCap)
                            ? null : expectedCascadeCap;
                        // A default anchor is passed as null rather than as DateTime.MinValue, so
                        // the reader applies no time filter.
                        aOptions.SinceUtc = sinceCap == default ? null : sinceCap;

                        var md = await areader
                            .TryReadHandoffMarkdownAsync(aOptions)
                            .ConfigureAwait(false);

                        if (!string.IsNullOrEmpty(md))
                        {
                            logger.WriteContinuityEntry("Antigravity", md, turnCount: 0);
                            MarkChattingAnchor();
                        }
                        else
                        {
                            Debug.WriteLine("[MainWindow] Antigravity continuity produced no markdown for " + wsCap);
                        }
                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine("[MainWindow] Antigravity continuity failed: " + ex.GetType().Name + ": " + ex.Message);
                    }
                }

                // Every background write goes through TrackContinuityWrite, so the shutdown wait
                // in phase 1 can see it.
                TrackContinuityWrite(Task.Run(WriteAntigravityAsync));
                return;
            }

            // Snapshot values captured for the closure.
            var wsSnap = workspacePath;
            var ideSnap = ideName;
            var durSnap = dur;
            var sinceSnap = anchorUtc;
            var skipSnap = isChatting ? 0 : snapshot.TurnCount;
            var expectedSessionIdSnap = isChatting ? string.Empty : snapshot.SessionId;
            var mergeSnap = isChatting;
            // In Chatting mode, Cursor slices against the anchor-time file snapshot, so turns from
            // earlier visits are included again in the merged block.
            var cursorSnapForFlush = isChatting ? cursorAnchorSnap : cursorSnap;
            var loggerSnap = _continuityLogger;

            void WriteSessionContinuity()
            {
                try
                {
                    var sessionPath = SessionReader.FindLatestSessionFile(ideSnap, wsSnap);
                    if (sessionPath == null)
                    {
                        Debug.WriteLine($"[MainWindow] No session file for '{ideSnap}' @ {wsSnap} — skipping continuity");
                        return;
                    }

                    // v1.0.2 session-file-changed detection: if the resolved session
                    // file differs from the snapshot-time pick, the captured
                    // SkipFirstN would slice the wrong count into the WRONG file.
                    // Clear skipCount and emit all turns.
                    string? fullSessionPath;
                    // The path is normalized the same way as ComputeTurnSnapshot's SessionId, so
                    // the ordinal-ignore-case comparison below matches like for like.
                    try { fullSessionPath = Path.GetFullPath(sessionPath); }
                    catch (Exception) { fullSessionPath = sessionPath; }

                    var effectiveSkip = skipSnap;
                    // The skip is cleared only when there is an expected id, the resolved path
                    // differs from it, and there is something to skip. Slicing a new file by the
                    // old file's count would drop real turns.
                    if (!string.IsNullOrEmpty(expectedSessionIdSnap) &&
                        !string.Equals(expectedSessionIdSnap, fullSessionPath,
                            StringComparison.OrdinalIgnoreCase) &&
                        effectiveSkip > 0)
                    {
                        Debug.WriteLine(
                            $"[MainWindow] Session file changed mid-tab for '{ideSnap}': " +
                            $"expected '{expectedSessionIdSnap}' got '{fullSessionPath}' — clearing skipCount");
                        effectiveSkip = 0;
                    }

                    ConversationSummary summary;
                    var recentCap = _appConfig.SyncRecentTurnsCap;
                    if (ideSnap.Contains("codex", StringComparison.OrdinalIgnoreCase))
                    {
                        var lines = SessionReader.ReadAllSessionLines(sessionPath);
                        var codexEvents = ConversationSummarizer.ParseJsonl(lines);
                        summary = ConversationSummarizer.Summarize(codexEvents, ideSnap, durSnap, recentCap, effectiveSkip, sinceSnap);
                    }
                    else if (ideSnap.Contains("copilot", StringComparison.OrdinalIgnoreCase))
                    {
                        // Try the proxy-log builder first; it returns null when it
                        // has nothing for this workspace, and we fall back to the
                        // VS Code chat-sessions / transcript files.
                        var proxy = CopilotProxiedSummaryBuilder.TryBuild(
                            wsSnap, ideSnap, durSnap, recentCap, effectiveSkip, sinceSnap);
                        if (proxy != null)
                        {
                            summary = proxy;
                        }
                        else
                        {
                            var copilotEvents = new List<ChatMessage>();
                            var csessionsFile = SessionReader.FindLatestVsCodeCopilotChatSessionsFile(wsSnap);
                            if (csessionsFile != null)
                            {
                                var clines = SessionReader.ReadAllSessionLines(csessionsFile);
                                copilotEvents = ConversationSummarizer.ParseVsCodeCopilotChatSessions(clines, ideSnap);
                            }
                            if (copilotEvents.Count == 0)
                            {
                                var clines = SessionReader.ReadAllSessionLines(sessionPath);
                                copilotEvents = ConversationSummarizer.ParseVsCodeCopilotTranscript(clines, ideSnap);
                            }
                            summary = ConversationSummarizer.Summarize(copilotEvents, ideSnap, durSnap, recentCap, effectiveSkip, sinceSnap);
                        }
                    }
                    else if (ideSnap.Contains("cursor", StringComparison.OrdinalIgnoreCase))
                    {
                        // Multi-file slice path: when we have a per-file snapshot
                        // from activate time, walk every Cursor file in this
                        // workspace and only count turns appended after the
                        // activate (or in brand-new files Cursor rotated to
                        // mid-session).
                        if (cursorSnapForFlush != null)
                        {
                            var sliced = SliceCursorTurnsFromFilesSnapshot(wsSnap, cursorSnapForFlush);
                            summary = ConversationSummarizer.SummarizePreSliced(sliced, ideSnap, durSnap);
                            Debug.WriteLine(
                                $"[MainWindow] Cursor multi-file slice ({(mergeSnap ? "merge" : "fresh")}): " +
                                $"{sliced.Count} turn(s) from {cursorSnapForFlush.Count} snapshot file(s)");
                        }
                        else
                        {
                            var lines = SessionReader.ReadAllSessionLines(sessionPath);
                            var cursorEvents = CursorSessionParser.ParseTranscript(lines);
                            // The single-file Cursor fallback passes no since time, so only the
                            // skip count slices it.
                            summary = ConversationSummarizer.Summarize(cursorEvents, ideSnap, durSnap, recentCap, effectiveSkip);
                        }
                    }
                    else
                    {
                        // The reader scans the whole session either way: read it once and keep the
                        // last SyncMessagesReadLimit messages as the window.
                        var all = SessionReader.ReadLastMessages(ideSnap, wsSnap, int.MaxValue);
                        var limit = Math.Max(0, _appConfig.SyncMessagesReadLimit);
                        var turns = all.Count <= limit ? all : all.GetRange(all.Count - limit, limit);
                        // The snapshot counted the user turns of the whole session; the skip applies to
                        // the window, less the turns that fell before it.
                        static int UserTurns(List<ChatMessage> ms) => ms.Count(m => string.Equals(m.Role, "user", StringComparison.OrdinalIgnoreCase));
                        var windowSkip = Math.Max(0, effectiveSkip - (UserTurns(all) - UserTurns(turns)));
                        // Past the reader's line cap, lines appended now push old ones out of the full
                        // count, so the skip never reaches a turn begun after the tab opened.
                        windowSkip = Math.Min(windowSkip, UserTurns(turns.FindAll(m => m.Timestamp < sinceSnap)));
                        summary = ConversationSummarizer.Summarize(turns, ideSnap, durSnap, recentCap, windowSkip, sinceSnap);
                    }

                    Debug.WriteLine(
                        $"[MainWindow] Continuity summary: ide={ideSnap}, turns={summary.TurnCount}, " +
                        $"merge={mergeSnap}, skip={effectiveSkip} (snap={skipSnap}), since={sinceSnap:HH:mm:ss}, " +
                        $"files={summary.AggregateFilesTouched.Count}, commands={summary.AggregateCommands.Count}, " +
                        $"status={summary.Status}");

                    // Nothing is written and no anchor is set when the slice is empty. An idle tab
                    // visit therefore never turns into the Chatting IDE.
                    if (summary.Turns.Count == 0) return;
                    loggerSnap.WriteContinuityEntry(summary);
                    MarkChattingAnchor();
                }
                catch (Exception ex)
                {
                    Debug.WriteLine($"[MainWindow] Continuity write failed for '{ideSnap}': {ex.GetType().Name}: {ex.Message}");
                }
            }

            TrackContinuityWrite(Task.Run(WriteSessionContinuity));
        }

        /// <summary>
        /// Pushes a background continuity write onto the pending list and
        /// auto-removes it when it completes. Centralized so callers don't
        /// have to remember the paired Add/ContinueWith.
        /// </summary>
        private void TrackContinuityWrite(Task task)
        {
            lock (_pendingContinuityLock)
            {
                _pendingContinuityWrites.Add(task);
            }
            // The continuation runs synchronously on completion and removes the task under the
            // same lock. Shutdown takes its snapshot under that lock, so it never sees a
            // half-updated list.
            task.ContinueWith(t =>
            {
                lock (_pendingContinuityLock)
                {
                    _pendingContinuityWrites.Remove(t);
                }
            }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        }

        /// <summary>
        /// Clears the continuity accumulate state. Called on workspace
        /// transitions and when the context tracker is torn down on the
        /// welcome screen or window close.
        /// </summary>
        private void ResetContinuityAccumulateState()
        {
            lock (_turnSnapshotLock)
            {
                _lastChattingIde                = null;
                _continuityAnchorByIde          .Clear();
                _cursorAnchorFilesSnapByIde     .Clear();
            }
        }

        // ────────────────────────────────────────────────────────────
        // Turn snapshot — per-tab "base" for Tier 1 + Tier 2 slicing
        // ────────────────────────────────────────────────────────────

        /// <summary>
        /// Captures a Turn snapshot for `ideName` off the UI thread. Until the
        /// task completes, the dictionary holds `TurnSnapshot.InFlight`, which
        /// `TakeTurnSnapshotOrDefault` waits out (the task pulses the lock).
        /// </summary>
        private void StartTurnSnapshotCapture(string ideName, string workspacePath)
        {
            if (string.IsNullOrWhiteSpace(ideName) || string.IsNullOrWhiteSpace(workspacePath))
                return;

            // The sentinel is stored before the background task starts, so a flush that comes
            // before the capture finishes sees InFlight and waits for it, not a stale earlier
            // snapshot.
            lock (_turnSnapshotLock)
                _turnSnapshotByIde[ideName] = TurnSnapshot.InFlight;

            // Captured for the closure — args may be reused by the caller
            // before this background task reads them.
            var ideCap = ideName;
            var wsCap  = workspacePath;

            _ = Task.Run(() =>
            {
                try
                {
                    var snap = ComputeTurnSnapshot(ideCap, wsCap);
                    lock (_turnSnapshotLock)
                    {
                        // Only replace the InFlight sentinel: a later capture or a flush that
                        // already took the entry must not be overwritten by this older result.
                        // TurnCount -1 marks InFlight, since real counts are never negative.
                        if (_turnSnapshotByIde.TryGetValue(ideCap, out var current) &&
                            current.TurnCount == TurnSnapshot.InFlight.TurnCount)
                        {
                            _turnSnapshotByIde[ideCap] = snap;
                        }
                        Monitor.PulseAll(_turnSnapshotLock);
                    }
                    Debug.WriteLine(
                        $"[MainWindow] Turn snapshot for '{ideCap}': count={snap.TurnCount} " +
                        $"id={(string.IsNullOrEmpty(snap.SessionId) ? "(none)" : snap.SessionId)}");
                }
                catch (Exception ex)
                {
                    Debug.WriteLine("[MainWindow] Turn snapshot failed for '" + ideCap + "': " + ex.Message);
                    // Clear the InFlight sentinel on failure so the next
                    // tab-switch flush falls back to TurnSnapshot.None.
                    lock (_turnSnapshotLock)
                    {
                        // Remove only our own InFlight sentinel. A newer capture for the same IDE
                        // may already have stored a real snapshot, and that one has to survive.
                        if (_turnSnapshotByIde.TryGetValue(ideCap, out var current) &&
                            current.TurnCount == TurnSnapshot.InFlight.TurnCount)
                        {
                            _turnSnapshotByIde.Remove(ideCap);
                        }
                        Monitor.PulseAll(_turnSnapshotLock);
                    }
                }
            });
        }

        /// <summary>
        /// Resolves the latest session file for the IDE and reads its current
        /// user-turn count. Path is GetFullPath-normalized so the snapshot's
        /// SessionId is comparable with the path the flush resolves later.
        /// </summary>
        private TurnSnapshot ComputeTurnSnapshot(string ideName, string workspacePath)
        {
            // Antigravity has no transcript file. Snapshot is the cascade's
            // user-turn count at activate time, keyed by the cascade id.
            if (ideName.Contains("antigravity", StringComparison.OrdinalIgnoreCase))
            {
                var areader = new AntigravitySessionReader(workspacePath, _antigravityCreds);
                try
                {
                    // This blocks on the async reader. It is acceptable only because it always
                    // runs inside the Task.Run from StartTurnSnapshotCapture, never on the UI
                    // thread.
                    var snap = areader.TryGetSnapshotAsync().GetAwaiter().GetResult();
                    if (snap == null)
                        return TurnSnapshot.None;
                    return new TurnSnapshot(snap.CascadeId!, snap.UserTurnCount);
                }
                catch (Exception ex)
                {
                    Debug.WriteLine("[MainWindow] Antigravity snapshot pipeline failed: " + ex.Message);
                    return TurnSnapshot.None;
                }
            }

            var sessionPath = SessionReader.FindLatestSessionFile(ideName, workspacePath);
            if (sessionPath == null) return TurnSnapshot.None;

            string sessionId;
            try { sessionId = Path.GetFullPath(sessionPath); }
            catch (Exception) { sessionId = sessionPath; }

            if (ideName.Contains("codex", StringComparison.OrdinalIgnoreCase))
            {
                var lines = SessionReader.ReadAllSessionLines(sessionPath);
                var codexEvents = ConversationSummarizer.ParseJsonl(lines);
                return new TurnSnapshot(sessionId,
                    ConversationSummarizer.CountTurns(codexEvents, ideName));
            }
            if (ideName.Contains("cursor", StringComparison.OrdinalIgnoreCase))
            {
                // Build a per-file snapshot alongside the latest session path.
                var filesSnap = BuildCursorFilesSnapshot(workspacePath);
                // For Cursor, the per-file snapshot is published as a side effect of computing the
                // turn snapshot, only while this capture's InFlight entry is still there.
                // WriteContinuityForOutgoingIde consumes and clears it at flush.
                lock (_turnSnapshotLock)
                    if (_turnSnapshotByIde.TryGetValue(ideName, out var own) && own.TurnCount == TurnSnapshot.InFlight.TurnCount)
                        _cursorFilesSnapByIde[ideName] = filesSnap;

                var lines = SessionReader.ReadAllSessionLines(sessionPath);
                var cursorEvents = CursorSessionParser.ParseTranscript(lines);
                // For Cursor, the snapshot count is the number of parsed transcript turns.
                // SliceCursorTurnsFromFilesSnapshot compares against that same parser's count.
                return new TurnSnapshot(sessionId, cursorEvents.Count);
            }

            // All other IDEs: count user messages in the latest session.
            var messages = SessionReader.ReadLastMessages(ideName, workspacePath, int.MaxValue);
            int userTurns = 0;
            foreach (var m in messages)
                if (string.Equals(m.Role, "user", StringComparison.OrdinalIgnoreCase)) userTurns++;
            return new TurnSnapshot(sessionId, userTurns);
        }

        private TurnSnapshot TakeTurnSnapshotOrDefault(string ideName)
        {
            lock (_turnSnapshotLock)
            {
                // A capture still in flight is waited for (Wait releases the lock the capture
                // needs), so the flush skips the turns counted at activation.
                while (_turnSnapshotByIde.TryGetValue(ideName, out var pending) && pending.TurnCount < 0)
                    Monitor.Wait(_turnSnapshotLock);
                if (_turnSnapshotByIde.TryGetValue(ideName, out var snap))
                {
                    // Removing the entry on read stops a later flush for the same IDE from reusing
                    // this activation's base count.
                    _turnSnapshotByIde.Remove(ideName);
                    return snap;
                }
                return TurnSnapshot.None;
            }
        }

        private IReadOnlyDictionary<string, CursorFileSnap>? TakeCursorFilesSnapshotOrNull(string ideName)
        {
            lock (_turnSnapshotLock)
            {
                if (_cursorFilesSnapByIde.TryGetValue(ideName, out var snap))
                {
                    _cursorFilesSnapByIde.Remove(ideName);
                    return snap;
                }
                return null;
            }
        }

        /// <summary>
        /// Snapshots (mtime UTC + parsed-user-turn-count) for every Cursor session
        /// file under the workspace at the current instant. Captured at activate
        /// time so Tier 2 slicing can later decide, file-by-file, which turns are
        /// "from this tab".
        /// </summary>
        private static IReadOnlyDictionary<string, CursorFileSnap> BuildCursorFilesSnapshot(
            string workspacePath)
        {
            var snap = new Dictionary<string, CursorFileSnap>(StringComparer.OrdinalIgnoreCase);
            foreach (var path in SessionReader.EnumerateCursorSessionFiles(workspacePath))
            {
                try
                {
                    var mtime = File.GetLastWriteTimeUtc(path);
                    var lines = SessionReader.ReadAllSessionLines(path);
                    var turns = CursorSessionParser.ParseTranscript(lines).Count;
                    string full;
                    try { full = Path.GetFullPath(path); }
                    catch (Exception) { full = path; }
                    // The key is the normalized full path, so the slice step's lookup, which
                    // normalizes the same way, finds it. A file that fails to read is left out,
                    // and the slice step then includes it in full.
                    snap[full] = new CursorFileSnap(mtime, turns);
                }
                catch (Exception ex)
                {
                    Debug.WriteLine("[MainWindow] Cursor file snapshot failed for " + path + ": " + ex.Message);
                }
            }
            return snap;
        }

        /// <summary>
        /// Walks every Cursor session file in the workspace and slices the set
        /// of turns considered "from this tab" using the per-file snapshot
        /// captured at activate. Three rules:
        ///
        ///   1. Files in the snapshot AND unchanged → skip entirely.
        ///
        ///   2. Files NOT in the snapshot at all → fully include.
        ///
        ///   3. Files in the snapshot AND changed → take the suffix of turns
        ///      beyond the prior user-turn count.
        ///
        /// Returns a turn list ordered by file mtime ASC, then by index within
        /// each file.
        /// </summary>
        private static List<UserTurn> SliceCursorTurnsFromFilesSnapshot(
            string workspacePath,
            IReadOnlyDictionary<string, CursorFileSnap> snap)
        {
            var perFile = new List<(DateTime Mtime, List<UserTurn> Turns)>();

            foreach (var path in SessionReader.EnumerateCursorSessionFiles(workspacePath))
            {
                string full;
                try { full = Path.GetFullPath(path); }
                catch (Exception) { full = path; }

                DateTime mtime;
                try { mtime = File.GetLastWriteTimeUtc(path); }
                catch (Exception ex)
                {
                    Debug.WriteLine("[MainWindow] Cursor mtime read failed for " + path + ": " + ex.Message);
                    // A file whose mtime cannot be read is skipped, not included, so an unreadable
                    // file never adds turns.
                    continue;
                }

                List<UserTurn>? include = null;
                if (snap.TryGetValue(full, out var prior))
                {
                    // A file whose mtime has not moved past the snapshot's mtime counts as
                    // pre-activate history, even if its contents changed without the timestamp
                    // moving.
                    if (mtime <= prior.MtimeUtc)
                    {
                        // Rule 1: skip — pre-activate history on disk, unchanged.
                        continue;
                    }
                    // Rule 3: changed since activate. Take turns beyond prior count.
                    var parsed = CursorSessionParser.ParseTranscript(SessionReader.ReadAllSessionLines(path));
                    // A count that shrank or stayed the same, such as a truncated or rewritten
                    // file, produces nothing instead of a negative range. Example: prior 5, now 8,
                    // so turns at indexes 5..7 are taken.
                    if (parsed.Count > prior.UserTurnCount)
                    {
                        include = parsed.GetRange(prior.UserTurnCount, parsed.Count - prior.UserTurnCount);
                    }
                    // Parsed count <= prior.UserTurnCount → treat as no NEW turns.
                }
                else
                {
                    // Rule 2: file not in snapshot → fully include.
                    include = CursorSessionParser.ParseTranscript(SessionReader.ReadAllSessionLines(path));
                }

                if (include != null && include.Count > 0)
                    perFile.Add((mtime, include));
            }

            // Files are ordered oldest-first by mtime so turns from a file Cursor rotated to come
            // after the older file's turns.
            perFile.Sort((x, y) => x.Mtime.CompareTo(y.Mtime));
            var aggregated = new List<UserTurn>();
            foreach (var entry in perFile)
                aggregated.AddRange(entry.Turns);
            return aggregated;
        }

        private void StartTrackingForIde(string ideName)
        {
            if (_contextTracker == null)
            {
                Debug.WriteLine("[MainWindow] StartTrackingForIde(" + ideName + ") skipped: no workspace tracker");
                return;
            }
            // A blank name is tracked as "unknown" so the tracker always has a label. The snapshot
            // is then keyed under that name as well.
            if (string.IsNullOrWhiteSpace(ideName))
            {
                ideName = "unknown";
            }
            _contextTracker.StartTracking(ideName);
            _activeTrackerIdeName = ideName;
            _activeTrackerStartUtc = DateTime.UtcNow;
            Debug.WriteLine("[MainWindow] Tracker started for '" + ideName + "'");

            // Lock in a point-in-time turn count for this tab activation. Used
            // at flush time to slice "turns from this tab" against a stable
            // reference rather than the floating "now".
            var wsPath = _activeTab?.WorkspacePath ?? _appConfig.LastWorkspacePath;
            // The snapshot falls back to the last workspace when no tab is active. With no
            // workspace, no snapshot is taken, and the flush skips nothing.
            if (!string.IsNullOrEmpty(wsPath))
            {
                StartTurnSnapshotCapture(ideName, wsPath);
            }

            // Antigravity gets a credential polling task that starts when an
            // Antigravity tab activates.
            StartAntigravityCredentialPollerIfNeeded(ideName);
        }

        /// <summary>
        /// Updates the persistent "N changes since last chat from X" indicator
        /// based on the target tab's WorkspacePath + Name, hiding it when there
        /// is nothing unsynced. The click handler opens the Sync Activity window
        /// (see OnSyncWarningClicked).
        /// </summary>
        private void UpdateSyncWarningForTab(TabItemModel tab)
        {
            if (string.IsNullOrWhiteSpace(tab.WorkspacePath) || string.IsNullOrWhiteSpace(tab.Name))
            {
                StatusBarControl.HideSyncWarning();
                return;
            }

            var pending = SyncWarningService.ComputeForIde(tab.WorkspacePath, tab.Name);
            if (pending.HasUnsynced)
            {
                var banner = SyncWarningService.FormatBanner(tab.Name, pending);
                StatusBarControl.ShowSyncWarning(banner);
                Debug.WriteLine(
                    $"[MainWindow] Sync warning for '{tab.Name}': {pending.Count} unsynced from [{string.Join(", ", pending.Senders)}]");
            }
            else
            {
                StatusBarControl.HideSyncWarning();
            }
        }

        // ────────────────────────────────────────────────────────────
        // Handoff refresh — debounced FSW on `.tortefen/`
        // ────────────────────────────────────────────────────────────

        /// <summary>
        /// Starts a FileSystemWatcher rooted at `.tortefen/` for the given
        /// workspace, with a 250 ms debounce. On change, refreshes the
        /// status-bar sync warning indicator for the active tab.
        /// </summary>
        /// <remarks>
        /// Watches both `sync-notes.md` (the manual sidecar) and
        /// `continuity-log.md` (the canonical handoff log written automatically
        /// on every tab switch), so the status bar updates whenever either
        /// changes. A `sync-notes.md` change also triggers a cull pass.
        /// </remarks>
        private void StartTorteFenWatcher(string workspacePath)
        {
            StopTorteFenWatcher();
            try
            {
                var dir = Path.Combine(workspacePath, ".tortefen");
                // FileSystemWatcher throws on a directory that does not exist, so the directory is
                // created first, even for a workspace that has never been synced.
                Directory.CreateDirectory(dir);  // ensure exists so the watcher can latch on
                var watcher = new FileSystemWatcher(dir)
                {
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
                    IncludeSubdirectories = false,
                };
                watcher.Changed += OnTorteFenFileChanged;
                watcher.Created += OnTorteFenFileChanged;
                watcher.Renamed += OnTorteFenFileChanged;
                watcher.EnableRaisingEvents = true;

                _torteFenWatcher = watcher;

                _torteFenDebounceTimer = new DispatcherTimer(DispatcherPriority.Background)
                {
                    Interval = TimeSpan.FromMilliseconds(250),
                };
                _torteFenDebounceTimer.Tick += OnTorteFenDebounceTick;

                Debug.WriteLine("[MainWindow] TorteFen watcher started at " + dir);
            }
            catch (Exception ex)
            {
                Debug.WriteLine("[MainWindow] TorteFen watcher start failed: " + ex.Message);
                _torteFenWatcher = null;
                _torteFenDebounceTimer = null;
            }
        }

        private void StopTorteFenWatcher()
        {
            if (_torteFenWatcher != null)
            {
                try
                {
                    _torteFenWatcher.EnableRaisingEvents = false;
                    _torteFenWatcher.Changed -= OnTorteFenFileChanged;
                    _torteFenWatcher.Created -= OnTorteFenFileChanged;
                    _torteFenWatcher.Renamed -= OnTorteFenFileChanged;
                    _torteFenWatcher.Dispose();
                }
                catch (Exception ex)
                {
                    Debug.WriteLine("[MainWindow] TorteFen watcher stop failed: " + ex.Message);
                }
                _torteFenWatcher = null;
            }
            if (_torteFenDebounceTimer != null)
            {
                _torteFenDebounceTimer.Stop();
                _torteFenDebounceTimer.Tick -= OnTorteFenDebounceTick;
                _torteFenDebounceTimer = null;
            }
        }

        private void OnTorteFenFileChanged(object sender, FileSystemEventArgs e)
        {
            var name = e.Name ?? string.Empty;
            bool isSyncNotes = name.Equals("sync-notes.md", StringComparison.OrdinalIgnoreCase);
            bool isContinuityLog = name.Equals("continuity-log.md", StringComparison.OrdinalIgnoreCase);
            // Only the two tracked files restart the debounce. Other writes into .tortefen,
            // including this app's own, are ignored.
            if (!isSyncNotes && !isContinuityLog) { return; }  // ignore handoff.md and anything else

            if (isSyncNotes)
            {
                // Set from the watcher thread and read and cleared with Interlocked on the UI
                // tick, so a sync-notes touch is never lost between threads.
                Interlocked.Exchange(ref _syncNotesDirty, 1);
            }
            // FSW callbacks fire on a thread-pool thread; bounce back to the
            // dispatcher before touching the WPF-bound debounce timer.
            Dispatcher.BeginInvoke(() =>
            {
                // The timer may have been stopped and nulled between the watcher event and this
                // dispatch, for example on a workspace switch or at close.
                if (_isClosing || _torteFenDebounceTimer == null) return;
                _torteFenDebounceTimer.Stop();
                _torteFenDebounceTimer.Start();
            });
        }

        private void OnTorteFenDebounceTick(object? sender, EventArgs e)
        {
            _torteFenDebounceTimer?.Stop();
            if (_isClosing) return;

            // After a debounced write that touched sync-notes.md,
            // run a cull pass to keep continuity-log.md under control.
            if (Interlocked.Exchange(ref _syncNotesDirty, 0) == 1)
            {
                _continuityLogger?.CullVerifiedBlocks();
            }

            if (_activeTab == null) return;
            UpdateSyncWarningForTab(_activeTab);
        }

        // ────────────────────────────────────────────────────────────
        // Antigravity in-process credential-poller lifecycle
        // ────────────────────────────────────────────────────────────

        /// <summary>
        /// Starts a background credential-poller task if the activated IDE is
        /// Antigravity and a poller isn't already running. The poller stops on
        /// tab cleanup and on main-window close (see InvalidateAntigravityCredentials).
        /// </summary>
        private void StartAntigravityCredentialPollerIfNeeded(string ideName)
        {
            if (!ideName.Contains("antigravity", StringComparison.OrdinalIgnoreCase))
                return;

            // Cache already populated by a previous activate — keep it.
            if (!_antigravityCreds.IsEmpty)
                return;

            // Already polling — don't double-start.
            if (_antigravityPollerCts != null)
                return;

            var cts = new CancellationTokenSource();
            // The field is set on the UI thread before the task starts, so a second activate in
            // the meantime sees it and does not start a second poller.
            _antigravityPollerCts = cts;
            var cacheRef = _antigravityCreds;

            _ = Task.Run(async () =>
            {
                try
                {
                    await AntigravityCredentialPoller.StartAsync(cacheRef, cts.Token)
                        .ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // Normal: InvalidateAntigravityCredentials fired.
                }
                catch (Exception ex)
                {
                    Debug.WriteLine("[MainWindow] Antigravity cred poller crashed: " + ex.Message);
                }
                finally
                {
                    // Only clear the field if it still points to our CTS; in that
                    // case nobody else will dispose it, so dispose it here. If it was
                    // already swapped out, InvalidateAntigravityCredentials owns disposal.
                    if (Interlocked.CompareExchange(ref _antigravityPollerCts, null, cts) == cts)
                    {
                        cts.Dispose();
                    }
                }
            });
        }

        /// <summary>
        /// Cancels the running Antigravity cred-poller (if any) and zeroes the
        /// cache. Safe to call when no poller is running.
        /// </summary>
        private void InvalidateAntigravityCredentials(string reason)
        {
            // Swapping in null takes ownership away from the poller's finally block. This method
            // then cancels and disposes the CTS it took.
            var cts = Interlocked.Exchange(ref _antigravityPollerCts, null);
            // The poller's finally may already have disposed this CTS in a narrow window. The
            // ObjectDisposedException is ignored for that case.
            try { cts?.Cancel(); }
            catch (ObjectDisposedException) { /* race with finally above */ }
            cts?.Dispose();
            _antigravityCreds.Invalidate();
            Debug.WriteLine("[MainWindow] Antigravity credentials invalidated (" + reason + ")");
        }

        // ────────────────────────────────────────────────────────────
        // Live sync indicator + manual flush
        // ────────────────────────────────────────────────────────────

        /// <summary>
        /// Polls the context tracker every 2s. Shows the indicator only while a
        /// tracker is actually tracking, so the live "N changes" count stays
        /// accurate. Calls `StatusBarControl.UpdateSyncStatus(null)` otherwise.
        /// </summary>
        private void OnSyncStatusTick(object? sender, EventArgs e)
        {
            if (_contextTracker == null || _activeTrackerIdeName == null || !_contextTracker.IsTracking)
            {
                StatusBarControl.UpdateSyncStatus(null);
                return;
            }

            var count = _contextTracker.ChangeCount;
            var elapsed = DateTime.UtcNow - _activeTrackerStartUtc;
            var durationLabel = FormatSyncDuration(elapsed);

            var statusText = $"Sync: {_activeTrackerIdeName} · {count} change{(count == 1 ? "" : "s")} · {durationLabel}";
            StatusBarControl.UpdateSyncStatus(statusText);
        }

        private static string FormatSyncDuration(TimeSpan d)
        {
            // Below 60 s the label shows seconds, below 60 min minutes, otherwise hours plus any
            // extra minutes. Example: 3725 s shows "1h2m", 3600 s shows "1h".
            if (d.TotalSeconds < 60) return ((int)d.TotalSeconds) + "s";
            if (d.TotalMinutes < 60) return ((int)d.TotalMinutes) + "m";
            var hours = (int)d.TotalHours;
            var minutes = d.Minutes;
            return minutes == 0 ? $"{hours}h" : $"{hours}h{minutes}m";
        }

        /// <summary>
        /// "Flush Now" link in the sync indicator tooltip — forces an immediate
        /// continuity-file write through the active tab's tracker, then
        /// restarts tracking for the same IDE.
        /// </summary>
        private void OnFlushNowRequested()
        {
            if (_contextTracker == null || _activeTrackerIdeName == null)
            {
                Debug.WriteLine("[MainWindow] FlushNow: no tracker to flush — ignored");
                return;
            }

            var ideName = _activeTrackerIdeName;
            Debug.WriteLine($"[MainWindow] FlushNow triggered for '{ideName}'");

            // The flush clears the tracker name, so the name is saved first to restart tracking
            // the same IDE.
            FlushActiveTrackerIfAny();
            StartTrackingForIde(ideName);
        }

        // ────────────────────────────────────────────────────────────
        // Handoff indicator — click handler
        //
        // Opens the Sync Activity window which shows the unverified entries
        // from continuity-log.md.
        // ────────────────────────────────────────────────────────────

        private void OnSyncWarningClicked()
        {
            var writer = _continuityLogger;
            if (writer == null || _isClosing) return;

            try
            {
                var window = new SyncActivityWindow(writer) { Owner = this };
                window.Show();
            }
            catch (Exception ex)
            {
                Debug.WriteLine("[MainWindow] SyncActivityWindow open failed: " + ex.Message);
            }
        }
        // ────────────────────────────────────────────────────────────

        /// <summary>
        /// Returns true for the three IDE executables that honor `--new-window` —
        /// VS Code, Cursor, and Antigravity. They otherwise hand off to an existing
        /// matching process's window, which can't be embedded. Match on filename
        /// only — covers any install dir variant.
        /// </summary>
        internal static bool IsVsCodeForkExe(string? exePath)
        {
            if (string.IsNullOrEmpty(exePath)) return false;
            try
            {
                var name = Path.GetFileName(exePath);
                // Only the file name is compared, case-insensitively, so any install folder
                // matches.
                return name.Equals("Code.exe",             StringComparison.OrdinalIgnoreCase)
                    || name.Equals("cursor.exe",           StringComparison.OrdinalIgnoreCase)
                    || name.Equals("Antigravity IDE.exe",  StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        // ────────────────────────────────────────────────────────────
        // License chip refresh + click
        // ────────────────────────────────────────────────────────────

        private void RefreshLicenseChip()
        {
            try
            {
                var svc = App.LicenseService;
                if (svc is null)
                {
                    StatusBarControl.UpdateLicenseStatus(LicenseStatus.NeedsActivation, null);
                    return;
                }
                StatusBarControl.UpdateLicenseStatus(svc.CurrentStatus, svc.CurrentRecord);
            }
            catch (Exception ex)
            {
                Debug.WriteLine("[MainWindow] RefreshLicenseChip failed: " + ex.Message);
            }
        }

        private void OnLicenseChipTick(object? sender, EventArgs e) => RefreshLicenseChip();

        private void OnLicenseChipClicked(string url)
        {
            var svc = App.LicenseService;
            // With no licence service, the status falls back to the enum's default value, and
            // NeedsInAppActivation decides from that.
            if (NeedsInAppActivation(svc?.CurrentStatus ?? default(LicenseStatus)))
            {
                // Lapsed / never activated / HWID drift / revoked / network —
                // keep the user in-app so they can enter a license key.
                OpenActivationDialog(svc);
                return;
            }

            // Healthy states route to the web account page.
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "https://vendor.example/account",
                    UseShellExecute = true,
                });
            }
            catch (Exception ex)
            {
                Debug.WriteLine("[MainWindow] OnLicenseChipClicked failed to open browser: " + ex.Message);
            }
        }

        // Statuses where the user is one in-app action away from being
        // unblocked: paste a new license key in the WPF form.
        private static bool NeedsInAppActivation(LicenseStatus status) => status switch
        {
            LicenseStatus.Expired           => true,
            LicenseStatus.NeedsActivation   => true,
            LicenseStatus.HwidMismatch      => true,
            LicenseStatus.NetworkRequired   => true,
            LicenseStatus.Revoked           => true, // enter a different license_id
            _                               => false,
        };

        private void OpenActivationDialog(ILicenseService? svc)
        {
            if (svc is null)
            {
                Debug.WriteLine("[MainWindow] OpenActivationDialog: LicenseService null — cannot open activation form");
                return;
            }

            try
            {
                var window = new ActivationWindow(svc) { Owner = this };
                var ok = window.ShowDialog();
                if (ok == true)
                {
                    Debug.WriteLine($"[MainWindow] In-app activation succeeded — status now {svc.CurrentStatus}");
                    LicenseGate.Refresh();
                    RefreshLicenseChip();
                }
                else
                {
                    Debug.WriteLine("[MainWindow] In-app activation dismissed without activating — staying read-only");
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine("[MainWindow] OpenActivationDialog failed: " + ex.Message);
            }
        }

        /// <summary>
        /// v1.0.2: called from StatusBarControl.McpStatusDismissed when the user
        /// clicks the "(do not show again)" link. Persists the active status's
        /// AcknowledgmentKey so the advisory stays hidden across hub restarts.
        /// No-op when AcknowledgmentKey is null or empty.
        /// </summary>
        private void OnMcpStatusDismissed(McpStatus status)
        {
            // Stop the Cursor advisory poll — the advisory it watched is gone.
            StopCursorAdvisoryPoll();

            // The poll is stopped before the key check, so a dismissal ends polling even when
            // nothing is persisted.
            var key = status?.AcknowledgmentKey;
            if (string.IsNullOrEmpty(key)) return;  // nothing to persist

            try
            {
                _appConfig.AddMcpAcknowledgment(key);
                _appConfig.Save();
                Debug.WriteLine("[MainWindow] MCP advisory dismissed and persisted: " + key);
            }
            catch (Exception ex)
            {
                Debug.WriteLine("[MainWindow] Persisting MCP ack failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Fires on McpAdvisoryShown. When the advisory key encodes a Cursor
        /// workspace path (cursor-enable:&lt;path&gt;), start a 3s poll that
        /// auto-hides the advisory as soon as Cursor reports the server approved.
        /// Other advisory keys are ignored.
        /// </summary>
        private void OnMcpAdvisoryShown(McpStatus status)
        {
            var key = status.AcknowledgmentKey;
            if (string.IsNullOrEmpty(key) || !key.StartsWith("cursor-enable:", StringComparison.Ordinal))
                return;

            // The rest of the key after "cursor-enable:" is taken as the workspace path. An empty
            // remainder starts no poll.
            var workspacePath = key.Substring("cursor-enable:".Length);
            if (string.IsNullOrWhiteSpace(workspacePath)) return;

            StopCursorAdvisoryPoll();  // tear down any prior watcher first

            _cursorAdvisoryToken = status;
            _cursorAdvisoryWorkspacePath = workspacePath;
            _cursorAdvisoryPollTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(3),
            };
            _cursorAdvisoryPollTimer.Tick += OnCursorAdvisoryPollTick;
            _cursorAdvisoryPollTimer.Start();
            Debug.WriteLine("[MainWindow] Cursor advisory poll started for " + workspacePath);
        }

        private async void OnCursorAdvisoryPollTick(object? sender, EventArgs e)
        {
            // The token is compared by reference. Any newer advisory, even one with the same key,
            // is a different object and stops this poll.
            if (!ReferenceEquals(StatusBarControl.CurrentMcpStatus, _cursorAdvisoryToken))
            {
                StopCursorAdvisoryPoll();
                return;
            }

            var workspacePath = _cursorAdvisoryWorkspacePath;
            if (string.IsNullOrEmpty(workspacePath))
            {
                StopCursorAdvisoryPoll();
                return;
            }

            bool isApproved;
            try
            {
                // File I/O on a thread-pool thread so the UI thread stays free.
                isApproved = await Task.Run(() =>
                    CursorMcpEnableProbe.IsTortefenApproved(workspacePath));
            }
            catch (Exception ex)
            {
                Debug.WriteLine("[MainWindow] Cursor advisory poll tick failed: " + ex.Message);
                return;
            }

            // The status is checked again after the await, because the advisory may have been
            // replaced or hidden while the probe ran off-thread.
            if (!ReferenceEquals(StatusBarControl.CurrentMcpStatus, _cursorAdvisoryToken))
            {
                // Status changed during the off-thread probe — don't clobber.
                StopCursorAdvisoryPoll();
                return;
            }

            if (isApproved)
            {
                Debug.WriteLine("[MainWindow] Cursor approval detected mid-session — hiding advisory for " + workspacePath);
                StatusBarControl.HideMcpStatus();
                StopCursorAdvisoryPoll();
            }
        }

        private void StopCursorAdvisoryPoll()
        {
            var t = _cursorAdvisoryPollTimer;
            if (t != null)
            {
                t.Stop();
                t.Tick -= OnCursorAdvisoryPollTick;
            }
            _cursorAdvisoryPollTimer = null;
            _cursorAdvisoryToken = null;
            _cursorAdvisoryWorkspacePath = null;
        }

        // ────────────────────────────────────────────────────────────
        // Welcome / workspace / detection orchestration
        // ────────────────────────────────────────────────────────────

        private void InitialLoad()
        {
            Debug.WriteLine("[MainWindow] InitialLoad: hub-mode — always surfacing Welcome");

            ShowWelcomeScreen();
        }

        // ────────────────────────────────────────────────────────────
        // Welcome flow
        // ────────────────────────────────────────────────────────────

        private void ShowWelcomeScreen()
        {
            Debug.WriteLine("[MainWindow] ShowWelcomeScreen — surfacing Welcome UI");

            // Finalize the active IDE's tracker before tearing the
            // workspace's sync services down.
            FlushActiveTrackerIfAny();
            _contextTracker?.Dispose();
            _contextTracker = null;
            _contextLogger = null;
            _continuityLogger = null;
            // Explicitly clear the per-IDE accumulate
            // state here too.
            ResetContinuityAccumulateState();
            StopTorteFenWatcher();

            var tools = InstalledToolDetector.DetectTools(_appConfig, userInitiated: false);
            WelcomeScreenControl.Refresh(_appConfig, tools);

            WelcomeScreenControl.Visibility = Visibility.Visible;
            LaunchOverlay.Visibility = Visibility.Collapsed;
            LoadingOverlay.Visibility = Visibility.Collapsed;
            ErrorOverlay.Visibility = Visibility.Collapsed;

            StatusBarControl.UpdateWorkspacePath(null);
            StatusBarControl.UpdateTabState(TabState.Empty);
            StatusBarControl.HideSyncWarning();

            ApplyReplayPanelLayout(animate: true);
        }

        private async Task OpenWorkspace(string path, string? preferredToolName = null)
        {
            // Dismiss the welcome screen and show the loading overlay
            // BEFORE any synchronous I/O, so the user doesn't stare at a frozen
            // WelcomeScreen while the work below runs.
            WelcomeScreenControl.Visibility = Visibility.Collapsed;
            LaunchOverlay.Visibility = Visibility.Collapsed;
            ErrorOverlay.Visibility = Visibility.Collapsed;
            LoadingOverlay.Visibility = Visibility.Visible;
            // The overlay start time is set only once per loading sequence. Later overlay shows
            // keep the first time, so the 1500 ms minimum counts from when the user first saw it.
            if (_loadingOverlayShownAtUtc == DateTime.MinValue)
                _loadingOverlayShownAtUtc = DateTime.UtcNow;
            StartLoadingAnimation();
            LoadingText.Text = "Loading workspace...";
            Debug.WriteLine("[MainWindow] LoadingOverlay shown @ OpenWorkspace (early)");

            // Force a layout pass and yield so WPF actually paints the overlay
            // before the synchronous work runs.
            LoadingOverlay.UpdateLayout();
            // Yielding at Background priority lets the render pass paint the overlay. The 80 ms
            // delay gives the frame time to reach the screen before the synchronous work starts.
            await Dispatcher.Yield(DispatcherPriority.Background);
            await Task.Delay(80);
            Debug.WriteLine("[MainWindow] LoadingOverlay paint-frame wait completed");

            // Capture any in-flight tracker BEFORE we tear it down so
            // its diff lands in the PREVIOUS workspace's log, not the new one.
            // It runs before AddRecentWorkspace: with no active tab the flush
            // reads the outgoing IDE's sessions under LastWorkspacePath.
            FlushActiveTrackerIfAny();

            _appConfig.AddRecentWorkspace(path);
            _appConfig.Save();
            _contextTracker?.Dispose();
            // Tear down the previous workspace's orchestrator. Detach
            // the panel first so no in-flight binding lands on a disposed instance.
            ReplayPanelControl.DetachOrchestrator();
            _replayOrchestrator?.Dispose();
            _replayOrchestrator = null;

            // Clear the per-IDE accumulate state when
            // the user switches workspaces so the FIRST continuity write in the
            // new workspace can't use a stale `_lastChattingIde`.
            ResetContinuityAccumulateState();

            try
            {
                _contextTracker = new ContextTracker(path);
                _contextLogger = new ContextLogger(path);
                _continuityLogger = new ContinuityLogger(path, _appConfig.SyncContinuityRetainedBlocks);
                // Hub-open cull: blocks verified while the Hub was closed leave the log before the
                // first tab's sync warning is computed.
                _continuityLogger.CullVerifiedBlocks();
                // This handler is attached to each new logger. The old logger is only dropped,
                // never unsubscribed.
                _continuityLogger.HandoffWritten += (sender, turns) =>
                {
                    // Marshal to UI thread; ContinuityLogger may fire from a
                    // background thread.
                    Dispatcher.BeginInvoke(() =>
                    {
                        if (_isClosing) return;
                        var turnsClause = turns > 0 ? $" · {turns} turn{(turns == 1 ? "" : "s")}" : "";
                        StatusBarControl.ShowSyncToast($"Handoff saved: {sender}{turnsClause}");
                    });
                };
                Debug.WriteLine($"[MainWindow] Context Sync ready for {path} " +
                                $"(file-log={_contextLogger.LogPath}, continuity={_continuityLogger.LogPath})");
            }
            catch (Exception ex)
            {
                Debug.WriteLine("[MainWindow] Context Sync init failed: " + ex.Message);
                _contextTracker = null;
                _contextLogger = null;
                _continuityLogger = null;
            }

            // Construct the per-workspace ReplayOrchestrator, attach it
            // to the panel, then initialize it in the background and re-attach once
            // initialization has finished.
            try
            {
                // Snapshot-ignore rules are built from the live AppConfig on every
                // call, so settings changes apply without restarting the orchestrator.
                var cfg = _appConfig;
                Func<TorteFen.Replay.Core.SnapshotIgnoreRules> ignoreRulesProvider = () =>
                    TorteFen.Replay.Core.SnapshotIgnoreRules.Create(
                        path,
                        cfg.SnapshotIncludeBinaries,
                        cfg.SnapshotMaxFileSizeMb,
                        cfg.SnapshotRespectGitignore);
                Func<bool> turnSnapshotEnabledProvider = () => cfg.ReplayTurnSnapshotEnabled;
                var orch = new ReplayOrchestrator(
                    path,
                    _appConfig.ReplayStorageCapMb,
                    // Antigravity credential cache is the same shared cache used
                    // by the session-continuity Tier 2 path.
                    _antigravityCreds,
                    ignoreRulesProvider: ignoreRulesProvider,
                    turnSnapshotEnabledProvider: turnSnapshotEnabledProvider,
                    backupRetentionDaysProvider: () => _appConfig.BackupRetentionDays);
                _replayOrchestrator = orch;
                // The panel is attached immediately so it has an orchestrator at once, and
                // attached again after InitializeAsync so it picks up initialized state.
                ReplayPanelControl.AttachOrchestrator(orch, _appConfig);
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await orch.InitializeAsync().ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine("[MainWindow] ReplayOrchestrator background init failed: " + ex.Message);
                        return;
                    }

                    try
                    {
                        Dispatcher.BeginInvoke(() =>
                        {
                            // The re-attach runs on the dispatcher because the panel is a WPF
                            // control and initialization finishes on a pool thread. A workspace
                            // opened meanwhile has disposed this orchestrator and attached its own.
                            if (_replayOrchestrator == orch)
                                ReplayPanelControl.AttachOrchestrator(orch, _appConfig);
                        });
                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine("[MainWindow] Replay re-attach after init failed: " + ex.Message);
                    }
                });
                Debug.WriteLine($"[MainWindow] ReplayOrchestrator created for {path} (cap={_appConfig.ReplayStorageCapMb}MB)");
            }
            catch (Exception ex)
            {
                Debug.WriteLine("[MainWindow] ReplayOrchestrator construction failed: " + ex.Message);
                _replayOrchestrator = null;
            }

            // (Re)start the .tortefen/ watcher for the active workspace.
            StartTorteFenWatcher(path);

            ApplyReplayPanelLayout(animate: true);

            // Detect the installed tools (not user-initiated) for rules,
            // MCP provisioning and the tab bar.
            var tools = InstalledToolDetector.DetectTools(_appConfig, userInitiated: false);

            // Rewrite the agent-rule files for the detected tools in this workspace.
            TorteFen.Sync.RulesGenerator.EnsureRules(path, tools);

            // Reset status/advisories **before** provisioning so a stale status
            // from the previous workspace doesn't bleed into the new session.
            StatusBarControl.HideMcpStatus();
            StopCursorAdvisoryPoll();

            // (Re)provision the Hub MCP server for the freshly-opened workspace.
            TorteFen.Sync.McpServerProvisioner.EnsureMcpServer(
                path,
                tools,
                reporter: status => Dispatcher.BeginInvoke(() => StatusBarControl.ShowMcpStatus(status)),
                isAcknowledged: key => _appConfig.HasMcpAcknowledgment(key));

            PopulateTabs(tools, path, preferredToolName);

            StatusBarControl.UpdateWorkspacePath(path);
            StatusBarControl.UpdateTabState(TabState.Empty);
        }

        /// <summary>
        /// Rebuilds the tab bar with one tab per detected tool and activates the
        /// preferred installed tool, or the first installed one.
        /// </summary>
        private void PopulateTabs(List<DetectedTool> tools, string workspacePath, string? preferredToolName = null)
        {
            TabBarControl.Tabs.Clear();
            TabItemModel? firstInstalled = null;
            TabItemModel? preferred = null;

            foreach (var tool in tools)
            {
                var tab = new TabItemModel
                {
                    Name = tool.Name,
                    ExePath = tool.ExePath,
                    AppUserModelId = tool.AppUserModelId,
                    AccentColor = tool.AccentColor,
                    State = TabState.Empty,
                    WorkspacePath = workspacePath,
                };
                TabBarControl.Tabs.Add(tab);

                if (firstInstalled == null && tool.IsInstalled)
                {
                    firstInstalled = tab;
                }
                // A preferred tool counts only when it is installed. An uninstalled match falls
                // back to the first installed tool.
                if (preferred == null && tool.IsInstalled &&
                    string.Equals(tool.Name, preferredToolName, StringComparison.OrdinalIgnoreCase))
                {
                    preferred = tab;
                }
                Debug.WriteLine($"[MainWindow] Tab added: {tool.Name} (installed={tool.IsInstalled}, path={tool.ExePath})");
            }

            var toActivate = preferred ?? firstInstalled;
            if (toActivate != null)
            {
                TabBarControl.SetActiveTab(toActivate);
                OnTabSwitchRequested(toActivate);
                return;
            }

            TabBarControl.SetActiveTab(null);
            // With no installed tool, no tab is active, so the Replay panel closes and its toggle
            // is hidden.
            _activeTab = null;
            ApplyReplayPanelLayout(animate: true);
            Debug.WriteLine("[MainWindow] No installed tools — tab bar populated but no active tab");
        }

        private async void OnWorkspaceSelected(string path)
        {
            // The tool selected on the welcome screen becomes the preferred tab, if it is
            // installed.
            var preferred = WelcomeScreenControl.SelectedTool?.Name;
            Debug.WriteLine($"[MainWindow] Welcome -> workspace selected: {path} (preferred={preferred ?? "<none>"})");
            await OpenWorkspace(path, preferred);
        }

        private void OnCustomToolsChanged()
        {
            Debug.WriteLine("[MainWindow] Custom tools changed — refreshing welcome");
            if (WelcomeScreenControl.Visibility == Visibility.Visible)
            {
                var tools = InstalledToolDetector.DetectTools(_appConfig, userInitiated: true);
                WelcomeScreenControl.Refresh(_appConfig, tools);
            }
        }

        private async void OnChangeWorkspaceRequested()
        {
            Debug.WriteLine("[MainWindow] ChangeWorkspace requested");

            // A cancel or a folder that no longer exists returns null, and the current workspace
            // stays as it is.
            var picked = PromptForWorkspaceFolder();
            if (string.IsNullOrEmpty(picked))
            {
                Debug.WriteLine("[MainWindow] ChangeWorkspace cancelled by user");
                return;
            }

            await CleanupAllTabsAsync();

            await OpenWorkspace(picked, preferredToolName: null);
        }

        private async void OnReturnToWelcomeRequested()
        {
            Debug.WriteLine("[MainWindow] ReturnToWelcome requested");
            await CleanupAllTabsAsync();
            ShowWelcomeScreen();
        }

        /// <summary>
        /// Wraps WPF Microsoft.Win32.OpenFolderDialog and returns the chosen
        /// folder, or null if cancelled or the folder doesn't exist.
        /// </summary>
        private string? PromptForWorkspaceFolder()
        {
            var dlg = new Microsoft.Win32.OpenFolderDialog
            {
                Title = "Choose a workspace folder",
                Multiselect = false,
            };
            // The dialog starts in the last workspace only if that folder still exists.
            if (_appConfig.LastWorkspacePath is { } last && Directory.Exists(last))
            {
                dlg.InitialDirectory = last;
            }

            if (dlg.ShowDialog(this) != true) return null;

            var picked = dlg.FolderName;
            if (!Directory.Exists(picked)) return null;
            return picked;
        }

        private async Task CleanupAllTabsAsync()
        {
            var tabs = TabBarControl.Tabs.ToList();
            // With no tabs there is nothing to detach or wait for.
            if (tabs.Count == 0) return;

            Debug.WriteLine($"[MainWindow] === CleanupAllTabsAsync: {tabs.Count} tabs ===");

            foreach (var tab in tabs)
            {
                // Stage 1 detaches every tab before any process is asked to exit, so no window is
                // still parented into the Hub when its process starts closing.
                _transitionEngine?.EvictSnapshot(tab.Id);
                if (_sessions.TryGetValue(tab.Id, out var session))
                {
                    // Stage 1: detach while process is still alive (fast).
                    try
                    {
                        session.Strategy.Detach(session.ProcessInfo.MainWindowHwnd);
                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine("[MainWindow] Detach error for " + tab.Name + ": " + ex.Message);
                    }
                }
            }

            foreach (var tab in tabs)
            {
                if (_sessions.TryGetValue(tab.Id, out var session))
                {
                    session.ProcessInfo.RequestGracefulExit();
                }
            }

            // One shared deadline limits the total wait to WorkspaceShutdownBudgetMs whatever the
            // number of tabs. Example: if the first wait uses 2.5 s, the later ones get at most
            // 0.5 s together.
            var deadline = DateTime.UtcNow.AddMilliseconds(WorkspaceShutdownBudgetMs);
            var sessionsToWait = new List<EmbedSession>(tabs.Count);
            foreach (var tab in tabs)
            {
                if (_sessions.TryGetValue(tab.Id, out var session))
                {
                    sessionsToWait.Add(session);
                }
            }

            await Task.Run(() =>
            {
                foreach (var session in sessionsToWait)
                {
                    var remaining = (int)Math.Max(0, (deadline - DateTime.UtcNow).TotalMilliseconds);
                    session.ProcessInfo.WaitForGracefulExit(remaining);
                }
            });

            foreach (var tab in tabs)
            {
                // Graceful exit was already requested and awaited above, so CleanupTab only
                // detaches again, disposes and destroys containers.
                CleanupTab(tab, skipGracefulShutdown: true);
            }

            TabBarControl.Tabs.Clear();
            _activeTab = null;
            TabBarControl.SetActiveTab(null);
            ApplyReplayPanelLayout(animate: true);

            Debug.WriteLine("[MainWindow] === CleanupAllTabsAsync complete ===");
        }

        private async void OnTabSwitchRequested(TabItemModel tab)
        {
            Debug.WriteLine($"[MainWindow] Tab switch: {tab.Name} (State={tab.State})");

            // The outgoing tab is kept so TransitionEngine can animate from it and it can be
            // hidden when the new tab has nothing embedded.
            var prev = _activeTab;

            LaunchOverlay.Visibility = Visibility.Collapsed;
            LoadingOverlay.Visibility = Visibility.Collapsed;
            ErrorOverlay.Visibility = Visibility.Collapsed;

            _activeTab = tab;
            StatusBarControl.UpdateTabState(tab.State);
            StatusBarControl.UpdateWorkspacePath(tab.WorkspacePath);
            ApplyReplayPanelLayout(animate: true);

            // Flush the outgoing IDE's session before tracking the new one.
            FlushActiveTrackerIfAny();

            if (!string.IsNullOrWhiteSpace(tab.Name))
            {
                StartTrackingForIde(tab.Name);
            }

            // Update sync warning for the newly active tab.
            UpdateSyncWarningForTab(tab);

            if (tab.State == TabState.Active || tab.State == TabState.Warm)
            {
                // A fast visual switch needs an existing container. An Active or Warm tab without
                // one falls through to the hide-and-launch path below.
                if (tab.ContainerHwnd != IntPtr.Zero && _transitionEngine != null)
                {
                    try
                    {
                        await _transitionEngine.SwitchVisualAsync(prev, tab, CancellationToken.None);
                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine("[MainWindow] TransitionEngine.SwitchVisualAsync threw: " + ex.Message);
                    }

                    // Route input focus to the newly active embedded app once
                    // the transition finishes.
                    if (_sessions.TryGetValue(tab.Id, out var tabSwitchSession)
                        && tabSwitchSession.Strategy is ReparentStrategy)
                    {
                        // Posted so the new host layout fully realizes before SetFocus runs.
                        Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
                        {
                            RouteFocusToEmbedded("tab-switch");
                        }));
                    }

                    return;
                }
            }

            // Tab is not active — hide whatever was active.
            if (prev != null && !ReferenceEquals(prev, tab))
            {
                _transitionEngine?.HideTab(prev);
            }

            if (tab.State == TabState.Empty
                && !string.IsNullOrEmpty(tab.ExePath)
                && !string.IsNullOrEmpty(tab.WorkspacePath))
            {
                // Show the loading overlay BEFORE the 80ms cosmetic yield
                // so the user sees the click registered.
                LoadingOverlay.Visibility = Visibility.Visible;
                if (_loadingOverlayShownAtUtc == DateTime.MinValue)
                    _loadingOverlayShownAtUtc = DateTime.UtcNow;
                StartLoadingAnimation();
                LoadingText.Text = "Spawning " + tab.Name + "...";
                Debug.WriteLine("[MainWindow] LoadingOverlay shown @ OnTabSwitchRequested for " + tab.Name);
                LoadingOverlay.UpdateLayout();
                await Dispatcher.Yield(DispatcherPriority.Background);
                await Task.Delay(80);
                Debug.WriteLine("[MainWindow] LoadingOverlay paint-frame wait completed (tab switch)");

                // Not awaited, so the tab-switch handler returns at once. SpawnAndEmbed manages
                // the overlays itself and catches its own errors.
                _ = SpawnAndEmbed(tab);   // fire and forget — UI overlay handles UX
            }
            else if (tab.State == TabState.Empty || tab.State == TabState.Crashed)
            {
                ShowLaunchOverlay(tab);
            }
        }

        private void ShowLaunchOverlay(TabItemModel tab)
        {
            LaunchOverlay.Visibility = Visibility.Visible;
            LaunchTitle.Text = "Launch " + tab.Name;
            LaunchButton.Content = "Launch " + tab.Name;
            if (string.IsNullOrEmpty(tab.ExePath))
            {
                LaunchButton.IsEnabled = false;
                LaunchHint.Text = tab.Name + " is not installed on this machine.";
            }
            else
            {
                LaunchButton.IsEnabled = true;
                LaunchHint.Text = tab.State == TabState.Crashed
                    ? "Previous launch failed. Click to retry. Detailed logs at ~/.tortefen/tortefen.log"
                    : tab.ExePath;
            }
        }

        private async void LaunchButton_Click(object sender, RoutedEventArgs e)
        {
            if (_activeTab == null) return;
            var tab = _activeTab;
            Debug.WriteLine("[MainWindow] Launch button clicked for " + tab.Name);

            LaunchOverlay.Visibility = Visibility.Collapsed;

            if (string.IsNullOrEmpty(tab.ExePath))
            {
                ErrorOverlay.Visibility = Visibility.Visible;
                ErrorText.Text = tab.Name + " is not installed on this machine.";
                return;
            }

            await SpawnAndEmbed(tab);
        }

        private async Task SpawnAndEmbed(TabItemModel tab)
        {
            if (_containerManager == null || _strategyDetector == null) return;

            // License gate: the Hub UI stays usable, but IDE process spawn is
            // blocked unless the license status is Active or TrialActive.
            var svc = App.LicenseService;
            // With no licence service, spawning is not blocked. Only a present service whose
            // status is neither Active nor TrialActive stops the launch.
            if (svc is not null)
            {
                var status = svc.CurrentStatus;
                bool allowed = status is LicenseStatus.Active or LicenseStatus.TrialActive;
                if (!allowed)
                {
                    Debug.WriteLine($"[MainWindow] SpawnAndEmbed BLOCKED for {tab.Name} — license status={status}");
                    ShowLicenseBlockedDialog(status);
                    return;
                }
            }

            tab.State = TabState.Loading;
            // The tab is marked Loading before any await, so the status bar reflects the launch at
            // once. The status bar shows the active tab: a launch that goes on behind another tab
            // leaves it alone.
            if (ReferenceEquals(tab, _activeTab)) StatusBarControl.UpdateTabState(TabState.Loading);
            ApplyReplayPanelLayout(animate: true);
            LoadingOverlay.Visibility = Visibility.Visible;
            if (_loadingOverlayShownAtUtc == DateTime.MinValue)
                _loadingOverlayShownAtUtc = DateTime.UtcNow;
            StartLoadingAnimation();
            LoadingText.Text = "Spawning " + tab.Name + "...";
            Debug.WriteLine($"[MainWindow] === SpawnAndEmbed START: {tab.Name} ({tab.ExePath}) ===");
            Debug.WriteLine("[MainWindow] LoadingOverlay shown @ SpawnAndEmbed for " + tab.Name);
            IntPtr containerHwnd = IntPtr.Zero;
            TorteFen.Process.ProcessInfo? processInfo = null;
            try
            {
                var bounds = GetContentAreaBounds();
                Debug.WriteLine($"[MainWindow] ContentArea bounds: {bounds} (ActualSize={ContentArea.ActualWidth}x{ContentArea.ActualHeight})");
                // An empty content area, meaning no layout yet or a zero size, resets the tab to
                // Empty and shows the launch overlay instead of creating a zero-size container.
                if (bounds.IsEmpty)
                {
                    Debug.WriteLine("[MainWindow] Content area bounds empty, deferring");
                    tab.State = TabState.Empty;
                    ApplyReplayPanelLayout(animate: true);
                    StopLoadingAnimation();
                    LoadingOverlay.Visibility = Visibility.Collapsed;
                    ShowLaunchOverlay(tab);
                    return;
                }

                containerHwnd = _containerManager.CreateContainer(bounds);
                tab.ContainerHwnd = containerHwnd;
                Debug.WriteLine($"[MainWindow] Container created: 0x{containerHwnd:X} for {tab.Name}");

                var args = new System.Collections.Generic.List<string>();
                // For VS-Code-fork IDEs (VS Code, Cursor, Antigravity), force a fresh
                // window per tab instead of a hand-off to an existing process.
                if (IsVsCodeForkExe(tab.ExePath)) args.Add("--new-window");
                if (tab.WorkspacePath != null) args.Add(tab.WorkspacePath);
                var argsArray = args.ToArray();

                // DISPATCH: MSIX apps use explicit-AUMID activation; classic apps use
                // the standard spawn path with slow-startup retries.
                bool isMsix = !string.IsNullOrWhiteSpace(tab.AppUserModelId);
                // A non-blank AppUserModelId selects the MSIX spawn and embed path. Everything
                // else takes the classic path with timeout retries.
                if (isMsix)
                {
                    processInfo = await TorteFen.Process.MsixProcessSpawner.SpawnAsync(
                        tab.ExePath!, argsArray, tab.AppUserModelId!, tab.WorkspacePath);
                }
                else
                {
                    processInfo = await SpawnWithSlowStartupRetryAsync(tab, argsArray);
                }
                Debug.WriteLine($"[MainWindow] Process spawned ({(isMsix ? "msix" : "classic")}): {processInfo}");
                // CleanupTab (tab closed, workspace changed, Welcome shown) destroyed the container
                // meanwhile: the launch goes no further (see the catch).
                if (tab.ContainerHwnd != containerHwnd) throw new OperationCanceledException("Tab cleaned up during launch");

                // Hide every visible top-level window owned by any discovered pid
                // BEFORE embed, so auxiliary windows don't float free on the desktop.
                HideAllVisibleWindowsForPids(processInfo.AllPids, processInfo.Process.Id, processInfo.MainWindowHwnd);
                // Logged before the styles are saved, as a diagnostic for apps that start
                // maximized.
                Debug.WriteLine($"[MainWindow] App window IsZoomed={Win32Interop.IsZoomed(processInfo.MainWindowHwnd)}");

                // The original styles are recorded before any strategy changes them. The DPI
                // fallback restores them before re-embedding.
                processInfo.OriginalStyle = Win32Interop.GetWindowLongPtr(processInfo.MainWindowHwnd, Win32Interop.GWL_STYLE);
                processInfo.OriginalExStyle = Win32Interop.GetWindowLongPtr(processInfo.MainWindowHwnd, Win32Interop.GWL_EXSTYLE);

                IEmbedStrategy strategy;
                if (isMsix)
                {
                    strategy = await _msixPipeline!.EmbedAsync(
                        processInfo, containerHwnd, tab.AppUserModelId!, CancellationToken.None);
                }
                else
                {
                    strategy = await _strategyDetector.DetectAsync(processInfo, containerHwnd, CancellationToken.None);
                }
                Debug.WriteLine($"[MainWindow] Strategy detected: {strategy.Type} for {tab.Name}");
                if (tab.ContainerHwnd != containerHwnd) throw new OperationCanceledException("Tab cleaned up during launch");

                // Stabilization DPI: capture the host's current DPI as the embed-time
                // anchor. Used later to decide whether a WM_DPICHANGED forces a strategy
                // switch after the host window lands on a new monitor.
                var embedDpi = DpiHelper.GetDpi(_hostHwnd);
                Debug.WriteLine($"[DPI] Embed complete: {tab.Name} strategy={strategy.Type} " +
                                $"hostDpi={embedDpi} appDpi={processInfo.AppDpi}");

                _sessions[tab.Id] = new EmbedSession
                {
                    ProcessInfo = processInfo,
                    Strategy = strategy,
                    EmbedDpi = embedDpi,
                };
                tab.State = TabState.Active;
                tab.TitleBarOffset = processInfo.TitleBarOffset;
                tab.LastActiveTime = DateTime.UtcNow;

                if (ReferenceEquals(tab, _activeTab)) StatusBarControl.UpdateTabState(TabState.Active);
                ApplyReplayPanelLayout(animate: true);
                UpdateEmbeddedLayout();
                // A launch can outlast tab switches: its own tab shows the window even when a
                // switch away and back hid the container meanwhile; behind another tab it stays hidden.
                if (!ReferenceEquals(tab, _activeTab)) _transitionEngine?.HideTab(tab);
                else if (_transitionEngine != null) await _transitionEngine.SwitchVisualAsync(tab, tab, CancellationToken.None);

                // Waits out the rest of the 1500 ms minimum before hiding the overlay.
                await EnforceMinimumLoadingDurationAsync();

                StopLoadingAnimation();
                LoadingOverlay.Visibility = Visibility.Collapsed;
                // The start time is reset, so the next loading sequence measures its own minimum
                // again.
                _loadingOverlayShownAtUtc = default;
                Debug.WriteLine($"[MainWindow] === {tab.Name} embedded successfully via {strategy.Type} ===");

                // Route focus to the newly embedded app once the dispatcher is idle,
                // so the host layout fully realizes before SetFocus runs.
                Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() =>
                {
                    RouteFocusToEmbedded("post-embed");
                }));
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[MainWindow] === Embed FAILED for {tab.Name}: {ex.GetType().Name}: {ex.Message} ===");
                Debug.WriteLine(ex.ToString());
                // A launch whose tab was cleaned up meanwhile ends its process (an MSIX app has no
                // job object to end it) and records nothing for the tab.
                if (tab.ContainerHwnd != containerHwnd)
                {
                    try { processInfo?.Process.Kill(entireProcessTree: true); }
                    catch (Exception e2) { Debug.WriteLine("[MainWindow] Kill after tab cleanup: " + e2.Message); }
                    processInfo?.Dispose();
                    // The overlay is left to another tab's launch still going on.
                    if (_activeTab?.State is not (TabState.Loading or TabState.SlowStartup))
                    {
                        StopLoadingAnimation();
                        LoadingOverlay.Visibility = Visibility.Collapsed;
                        _loadingOverlayShownAtUtc = default;
                    }
                    return;
                }
                // On failure, the process and the container are both released, and the tab is
                // marked Crashed so the launch overlay offers a retry.
                if (processInfo != null)
                {
                    try { processInfo.Dispose(); }
                    catch (Exception e2) { Debug.WriteLine("[MainWindow] ProcessInfo.Dispose error: " + e2.Message); }
                }
                if (containerHwnd != IntPtr.Zero && _containerManager != null)
                {
                    _containerManager.DestroyContainer(containerHwnd);
                    tab.ContainerHwnd = IntPtr.Zero;
                }
                tab.State = TabState.Crashed;
                if (ReferenceEquals(tab, _activeTab)) StatusBarControl.UpdateTabState(TabState.Crashed);
                ApplyReplayPanelLayout(animate: true);
                StopLoadingAnimation();
                LoadingOverlay.Visibility = Visibility.Collapsed;
                _loadingOverlayShownAtUtc = default;
                ErrorOverlay.Visibility = Visibility.Visible;
                ErrorText.Text = $"Failed to launch {tab.Name}:\n{ex.GetType().Name}: {ex.Message}\n\n" +
                                 $"See ~/.tortefen/tortefen.log for full trace. Switch tabs and back to retry.";
            }
        }

        // License gate dialog: shown at the SpawnAndEmbed entry when the license
        // status is neither Active nor TrialActive.
        private void ShowLicenseBlockedDialog(TorteFen.Licensing.LicenseStatus status)
        {
            string title;
            string body;
            switch (status)
            {
                case TorteFen.Licensing.LicenseStatus.Expired:
                    title = "Subscription expired";
                    body  = "Your TorteFen subscription has expired. Renew to spawn IDEs again — your existing tabs and workspaces remain available.";
                    break;
                case TorteFen.Licensing.LicenseStatus.Revoked:
                    title = "License revoked";
                    body  = "Your TorteFen license was revoked. If you believe this is an error, contact support@vendor.example.";
                    break;
                case TorteFen.Licensing.LicenseStatus.NetworkRequired:
                    title = "Network required";
                    body  = "TorteFen couldn't validate your license recently and the offline grace period has lapsed. Please reconnect to the internet and reopen TorteFen.";
                    break;
                case TorteFen.Licensing.LicenseStatus.HwidMismatch:
                    title = "Hardware changed";
                    body  = "TorteFen detected a hardware fingerprint change on this machine. Re-activate to continue.";
                    break;
                case TorteFen.Licensing.LicenseStatus.NeedsActivation:
                    title = "Activation required";
                    body  = "TorteFen needs a valid license to spawn IDEs. Please complete activation.";
                    break;
                default:
                    title = "License needed";
                    body  = $"TorteFen cannot spawn IDEs in the current state ({status}). Please re-activate.";
                    break;
            }

            MessageBox.Show(this, body, title, MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        /// <summary>
        /// Walks every discovered pid and hides any window belonging to it that is
        /// currently visible. Re-runs child discovery right before hiding so windows
        /// of late-spawned children are also caught. Always explicitly hides the
        /// resolved main window first.
        /// </summary>
        private static void HideAllVisibleWindowsForPids(IReadOnlyList<int> pids, int rootPid, IntPtr mainHwnd)
        {
            // The main window must always be hidden — embed plumbing re-shows or re-styles it.
            if (mainHwnd != IntPtr.Zero && Win32Interop.IsWindowVisible(mainHwnd))
            {
                Win32Interop.ShowWindow(mainHwnd, Win32Interop.SW_HIDE);
                Debug.WriteLine($"[MainWindow] Hid main HWND 0x{mainHwnd:X} (explicit)");
            }

            // Re-discover the full set right before hiding to catch late spawns.
            var pidSet = new HashSet<int>(pids ?? Array.Empty<int>());
            try
            {
                var refreshed = TorteFen.Process.ChildPidDiscovery.DiscoverChildPids(rootPid);
                foreach (var p in refreshed) pidSet.Add(p);
            }
            catch (Exception ex)
            {
                Debug.WriteLine("[MainWindow] HideAllVisibleWindowsForPids: re-discovery threw: " + ex.Message);
            }

            if (pidSet.Count == 0) return;

            int hidden = 0;
            Win32Interop.EnumWindows((hwnd, lparam) =>
            {
                try
                {
                    Win32Interop.GetWindowThreadProcessId(hwnd, out uint pid);
                    // Returning true keeps EnumWindows going, so one foreign or failing window
                    // never ends the sweep early.
                    if (!pidSet.Contains((int)pid)) return true;
                    if (!Win32Interop.IsWindowVisible(hwnd)) return true;
                    if (hwnd == mainHwnd) return true;  // already hidden above

                    Win32Interop.ShowWindow(hwnd, Win32Interop.SW_HIDE);
                    hidden++;
                }
                catch (Exception ex)
                {
                    Debug.WriteLine($"[MainWindow] HideAllVisibleWindowsForPids: hwnd 0x{hwnd:X} threw: {ex.Message}");
                }
                return true;
            }, IntPtr.Zero);

            Debug.WriteLine($"[MainWindow] Hid {hidden} auxiliary window(s) across {pidSet.Count} PID(s)");
        }

        /// <summary>
        /// Enforces a minimum visibility window for the LoadingOverlay so fast
        /// embeds don't flash it. Waits only the remaining shortfall since the
        /// overlay was first shown; slower embeds are unaffected.
        /// </summary>
        private async Task EnforceMinimumLoadingDurationAsync()
        {
            // MinValue means no overlay time was recorded, so there is nothing to wait for.
            if (_loadingOverlayShownAtUtc == DateTime.MinValue) return;
            var visibleFor = DateTime.UtcNow - _loadingOverlayShownAtUtc;
            var remaining = TimeSpan.FromMilliseconds(MinLoadingOverlayMs) - visibleFor;
            if (remaining > TimeSpan.Zero)
            {
                Debug.WriteLine($"[MainWindow] Holding LoadingOverlay {remaining.TotalMilliseconds:F0}ms more (min display)");
                await Task.Delay(remaining);
            }
        }

        /// <summary>
        /// On a spawn timeout, surface a "slow startup" message and retry with a
        /// longer window timeout (15s/30s/60s).
        /// </summary>
        private async Task<TorteFen.Process.ProcessInfo> SpawnWithSlowStartupRetryAsync(TabItemModel tab, string[] args)
        {
            // Each retry waits longer for the main window: 15 s, then 30 s, then 60 s, so the
            // worst case is about 105 s.
            var retryTimeouts = new[] { TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(60) };
            Exception? lastEx = null;

            for (int attempt = 0; attempt < retryTimeouts.Length; attempt++)
            {
                try
                {
                    Debug.WriteLine($"[MainWindow] SpawnAsync attempt {attempt + 1}/{retryTimeouts.Length}, " +
                                    $"hwndTimeout={retryTimeouts[attempt].TotalSeconds}s");

                    return await TorteFen.Process.ProcessSpawner.SpawnAsync(
                        tab.ExePath!, args, tab.WorkspacePath,
                        hwndTimeout: retryTimeouts[attempt]);
                }
                // A tab cleaned up meanwhile (container gone) gets no further attempt.
                catch (TimeoutException tex) when (attempt < retryTimeouts.Length - 1 && tab.ContainerHwnd != IntPtr.Zero)
                {
                    lastEx = tex;
                    var nextSec = (int)retryTimeouts[attempt + 1].TotalSeconds;
                    Debug.WriteLine($"[MainWindow] SpawnAsync attempt {attempt + 1} timed out — " +
                                    $"retrying with {nextSec}s window");

                    // Surface the slow-startup state both in the tab UI and on the
                    // LoadingOverlay text so the user knows why the wait is longer.
                    tab.State = TabState.SlowStartup;
                    if (ReferenceEquals(tab, _activeTab)) StatusBarControl.UpdateTabState(TabState.SlowStartup);
                    LoadingText.Text = $"Starting {tab.Name} — first launch can take up to {nextSec} seconds...";
                }
            }

            // This is reached only if the loop ends without returning or throwing, which the
            // filter above normally rules out.
            throw lastEx ?? new TimeoutException("[MainWindow] SpawnAsync exhausted all retry attempts for " + tab.Name);
        }

        private void OnTabCloseRequested(TabItemModel tab)
        {
            Debug.WriteLine("[MainWindow] Tab close: " + tab.Name);
            CleanupTab(tab);
            TabBarControl.Tabs.Remove(tab);
            if (TabBarControl.Tabs.Count > 0)
            {
                // Closing a background tab leaves the active one as it is. After closing the active
                // tab, the first remaining tab becomes active, not the neighbour of the closed tab.
                if (!ReferenceEquals(tab, _activeTab)) return;
                var next = TabBarControl.Tabs[0];
                TabBarControl.SetActiveTab(next);
                OnTabSwitchRequested(next);
            }
            else
            {
                _activeTab = null;
                TabBarControl.SetActiveTab(null);
                StatusBarControl.UpdateTabState(TabState.Empty);
                ApplyReplayPanelLayout(animate: true);
            }
        }

        /// <summary>
        /// The graceful-exit budget shared by one tab close and by the workspace-wide cleanup.
        /// </summary>
        private const int WorkspaceShutdownBudgetMs = 3000;

        private void CleanupTab(TabItemModel tab, bool skipGracefulShutdown = false)
        {
            // Antigravity: stop the cred poller and clear the cached credentials
            // when its tab is cleaned up.
            if (tab.Name != null && tab.Name.Contains("antigravity", StringComparison.OrdinalIgnoreCase))
            {
                InvalidateAntigravityCredentials("tab cleanup");
            }

            _transitionEngine?.EvictSnapshot(tab.Id);

            if (_sessions.TryGetValue(tab.Id, out var session))
            {
                try
                {
                    session.Strategy.Detach(session.ProcessInfo.MainWindowHwnd);
                    Debug.WriteLine("[MainWindow] Detached " + tab.Name);
                }
                catch (Exception ex)
                {
                    Debug.WriteLine("[MainWindow] Detach error for " + tab.Name + ": " + ex.Message);
                }
                // When called on its own, one tab may block the UI thread for up to
                // WorkspaceShutdownBudgetMs. Batch callers pass true after doing the waits
                // off-thread.
                if (!skipGracefulShutdown)
                {
                    session.ProcessInfo.RequestGracefulExit();
                    session.ProcessInfo.WaitForGracefulExit(WorkspaceShutdownBudgetMs);
                }
                session.ProcessInfo.Dispose();
                _sessions.Remove(tab.Id);
                Debug.WriteLine("[MainWindow] Session cleaned up for " + tab.Name);
            }

            if (tab.ContainerHwnd != IntPtr.Zero && _containerManager != null)
            {
                _containerManager.DestroyContainer(tab.ContainerHwnd);
                tab.ContainerHwnd = IntPtr.Zero;
            }

            tab.State = TabState.Empty;

            // The Replay panel layout is reapplied only for the active tab, because its state has
            // just changed to Empty.
            if (ReferenceEquals(tab, _activeTab))
            {
                ApplyReplayPanelLayout(animate: true);
            }
        }

        private void OnTabReorderCompleted(int oldIndex, int newIndex)
        {
            Debug.WriteLine($"[MainWindow] Tab reorder: {oldIndex} -> {newIndex}");
        }

        private void OnAddTabRequested()
        {
            Debug.WriteLine("[MainWindow] Add tab requested (placeholder)");
        }

        private Rect GetContentAreaBounds()
        {
            // ContentArea fills the window below the title bar and above the
            // status bar. Returned in physical pixels.
            if (ContentArea.ActualWidth <= 0 || ContentArea.ActualHeight <= 0)
            {
                return Rect.Empty;
            }

            // The position is relative to the window and scaled by the window's DPI into physical
            // pixels. Example: at 150%, a 1000×600 DIP area at (0,40) becomes 1500×900 at (0,60).
            var transform = ContentArea.TransformToAncestor(this);
            var topLeft = transform.Transform(new Point(0, 0));

            var dpi = VisualTreeHelper.GetDpi(this);

            var physX = topLeft.X * dpi.DpiScaleX;
            var physY = topLeft.Y * dpi.DpiScaleY;
            var physW = ContentArea.ActualWidth * dpi.DpiScaleX;
            var physH = ContentArea.ActualHeight * dpi.DpiScaleY;

            return new Rect(physX, physY, physW, physH);
        }

        private void ContentArea_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateEmbeddedLayout();
        }

        private void UpdateEmbeddedLayout()
        {
            // Nothing is resized after close has started, because containers are being destroyed.
            if (_containerManager == null || _isClosing) return;

            var bounds = GetContentAreaBounds();
            if (bounds.IsEmpty) return;

            foreach (var tab in TabBarControl.Tabs)
            {
                if (tab.ContainerHwnd == IntPtr.Zero) continue;
                _containerManager.ResizeContainer(tab.ContainerHwnd, bounds);

                // Only the active tab's position-sync window follows the host. Inactive ones keep
                // their containers resized but stay where they are.
                if (_sessions.TryGetValue(tab.Id, out var session) && ReferenceEquals(tab, _activeTab))
                {
                    if (session.Strategy is PositionSyncStrategy psStrategy)
                    {
                        psStrategy.Resize(session.ProcessInfo.MainWindowHwnd, 0, 0, 0);
                    }
                }
            }
        }

        private void UpdatePositionSyncLayout()
        {
            if (_activeTab == null || _isClosing) return;
            if (_sessions.TryGetValue(_activeTab.Id, out var session))
            {
                if (session.Strategy is PositionSyncStrategy psStrategy)
                {
                    psStrategy.Resize(session.ProcessInfo.MainWindowHwnd, 0, 0, 0);
                }
            }
        }

        private void HidePositionSyncApps()
        {
            foreach (var (_, session) in _sessions)
            {
                if (session.Strategy is PositionSyncStrategy psStrategy)
                {
                    psStrategy.Hide(session.ProcessInfo.MainWindowHwnd);
                }
            }
        }

        private void ShowPositionSyncApps()
        {
            if (_activeTab == null) return;
            if (_sessions.TryGetValue(_activeTab.Id, out var session))
            {
                if (session.Strategy is PositionSyncStrategy psStrategy)
                {
                    psStrategy.Show(session.ProcessInfo.MainWindowHwnd);
                }
            }
        }

        // ────────────────────────────────────────────────────────────
        // Stabilization DPI — switch embed strategies when host DPI changes
        // ────────────────────────────────────────────────────────────

        /// <summary>
        /// (Re)starts a 600 ms debounce for rapid WM_DPICHANGED bursts
        /// (e.g. monitor re-detection on RDP returns).
        /// </summary>
        private void RestartDpiSwitchDebounce()
        {
            if (_isClosing) return;
            // The timer is created lazily and reused. Stop then Start restarts the 600 ms window,
            // so a burst of DPI messages triggers one switch.
            if (_dpiSwitchDebounceTimer == null)
            {
                _dpiSwitchDebounceTimer = new DispatcherTimer(DispatcherPriority.Background)
                {
                    Interval = TimeSpan.FromMilliseconds(600),
                };
                _dpiSwitchDebounceTimer.Tick += (_, _) =>
                {
                    _dpiSwitchDebounceTimer.Stop();
                    ScheduleDpiStrategySwitch("debounce");
                };
            }
            _dpiSwitchDebounceTimer.Stop();
            _dpiSwitchDebounceTimer.Start();
        }

        /// <summary>
        /// Schedules a check for sessions whose embed-time DPI no longer matches
        /// the host, after size-move ends or the debounce timer fires.
        /// </summary>
        private void ScheduleDpiStrategySwitch(string reason)
        {
            // Defer to a background tick so layout has settled before measuring.
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(async () =>
            {
                try { await SwitchDpiMismatchedSessionsAsync(reason); }
                catch (Exception ex) { Debug.WriteLine($"[DpiSwitch] Unhandled: {ex}");} ;
            }));
        }

        private async Task SwitchDpiMismatchedSessionsAsync(string reason)
        {
            if (_isClosing || _containerManager == null) return;
            // Re-entry is blocked because the loop awaits between steps. A second run could
            // otherwise detach the same window twice.
            if (_dpiSwitchInProgress)
            {
                Debug.WriteLine("[DpiSwitch] Already in progress — skipping re-entry");
                return;
            }
            _dpiSwitchInProgress = true;
            try
            {
                var hostDpi = DpiHelper.GetDpi(_hostHwnd);
                Debug.WriteLine($"[DpiSwitch] Check ({reason}): hostDpi={hostDpi}");

                // Snapshot tabs — we'll re-evaluate after each async step.
                foreach (var tab in TabBarControl.Tabs.ToList())
                {
                    if (_isClosing) break;
                    if (tab.ContainerHwnd == IntPtr.Zero) continue;
                    if (!_sessions.TryGetValue(tab.Id, out var session)) continue;
                    if (session.Strategy is not ReparentStrategy reparent) continue;
                    // An EmbedDpi of 0 means no anchor, and such sessions are never switched. Only
                    // reparent sessions are switched, because a session switched to position sync
                    // stores the new host DPI.
                    if (session.EmbedDpi == 0 || session.EmbedDpi == hostDpi) continue;

                    var appHwnd = session.ProcessInfo.MainWindowHwnd;
                    if (!Win32Interop.IsWindow(appHwnd))
                    {
                        Debug.WriteLine($"[DpiSwitch] {tab.Name}: app HWND no longer valid, skipping");
                        continue;
                    }

                    var isActive = ReferenceEquals(tab, _activeTab);
                    Debug.WriteLine($"[DpiSwitch] {tab.Name}: embedded at dpi={session.EmbedDpi}, host now {hostDpi} " +
                                    $"— switching reparent → position-sync (active={isActive})");

                    // 1) Hide the embedded app first.
                    Win32Interop.ShowWindow(appHwnd, Win32Interop.SW_HIDE);

                    // 2) Detach the reparent embed and keep the window hidden.
                    reparent.Detach(appHwnd);
                    Win32Interop.ShowWindow(appHwnd, Win32Interop.SW_HIDE);

                    // Give the app a tick to settle into a clean un-reparented state.
                    await Task.Delay(100);
                    // Each await can overlap window close or app exit, so both are checked again
                    // before touching the window.
                    if (_isClosing) break;
                    if (!Win32Interop.IsWindow(appHwnd))
                    {
                        Debug.WriteLine($"[DpiSwitch] {tab.Name}: app exited mid-switch");
                        continue;
                    }

                    // If the app is zoomed, undo the zoom before re-embedding
                    // so PositionSync sees a consistent (non-zoomed) baseline.
                    if (Win32Interop.IsZoomed(appHwnd))
                    {
                        Win32Interop.ShowWindow(appHwnd, Win32Interop.SW_RESTORE);
                        Win32Interop.ShowWindow(appHwnd, Win32Interop.SW_HIDE);
                    }

                    // Re-measure offset at the new DPI before installing position-sync, so the
                    // title strip overlay sits at the correct height on the new monitor.
                    var freshOffset = StyleStripper.MeasureTitleBarOffset(appHwnd);

                    var posSync = new PositionSyncStrategy(_hostHwnd);
                    bool ok;
                    try
                    {
                        ok = await posSync.EmbedAsync(appHwnd, tab.ContainerHwnd, freshOffset, CancellationToken.None);
                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine($"[DpiSwitch] {tab.Name}: position-sync embed threw: {ex.Message}");
                        ok = false;
                    }

                    if (!ok)
                    {
                        // Position-sync failed. Try to restore reparent so the embed
                        // doesn't end up as a free-floating window on the wrong monitor.
                        Debug.WriteLine($"[DpiSwitch] {tab.Name}: position-sync FAILED — re-embedding reparent " +
                                        $"(content scale stays wrong, but the window stays inside the Hub)");
                        // Before re-embedding with reparent, the original styles are restored and
                        // the owner is cleared, so the fallback starts from the window's first
                        // state.
                        Win32Interop.SetWindowLongPtr(appHwnd, Win32Interop.GWL_STYLE, (IntPtr)session.ProcessInfo.OriginalStyle);
                        Win32Interop.SetWindowLongPtr(appHwnd, Win32Interop.GWL_EXSTYLE, (IntPtr)session.ProcessInfo.OriginalExStyle);
                        Win32Interop.SetWindowLongPtr(appHwnd, Win32Interop.GWL_HWNDPARENT, IntPtr.Zero);
                        Win32Interop.SetWindowPos(appHwnd, IntPtr.Zero, 0, 0, 0, 0,
                            Win32Interop.SWP_FRAMECHANGED | Win32Interop.SWP_NOZORDER |
                            Win32Interop.SWP_NOMOVE | Win32Interop.SWP_NOSIZE | Win32Interop.SWP_NOACTIVATE);
                        var fallback = new ReparentStrategy();
                        bool backOk;
                        try
                        {
                            backOk = await fallback.EmbedAsync(appHwnd, tab.ContainerHwnd, freshOffset, CancellationToken.None);
                        }
                        catch (Exception ex)
                        {
                            Debug.WriteLine($"[DpiSwitch] {tab.Name}: reparent recovery threw: {ex.Message}");
                            backOk = false;
                        }
                        if (backOk)
                        {
                            session.ProcessInfo.TitleBarOffset = freshOffset;
                            tab.TitleBarOffset = freshOffset;
                            _sessions[tab.Id] = new EmbedSession
                            {
                                ProcessInfo = session.ProcessInfo,
                                Strategy = fallback,
                                EmbedDpi = session.EmbedDpi,
                            };
                        }
                        else
                        {
                            Debug.WriteLine($"[DpiSwitch] {tab.Name}: reparent recovery ALSO failed — re-showing as free-floating window");
                            Win32Interop.ShowWindow(appHwnd, Win32Interop.SW_SHOW);
                        }
                        continue;
                    }

                    session.ProcessInfo.TitleBarOffset = freshOffset;
                    session.ProcessInfo.Strategy = Embedding.EmbedStrategyType.PositionSync;
                    tab.TitleBarOffset = freshOffset;
                    _sessions[tab.Id] = new EmbedSession
                    {
                        ProcessInfo = session.ProcessInfo,
                        Strategy = posSync,
                        EmbedDpi = hostDpi,
                    };

                    // Race guard: the window may have started closing during the
                    // awaits above. Hide the just-embedded app and bail out.
                    if (_isClosing)
                    {
                        posSync.Hide(appHwnd);
                        break;
                    }

                    if (isActive)
                    {
                        UpdatePositionSyncLayout();
                    }
                    else
                    {
                        // Inactive tabs stay hidden so they don't pop up over the active one.
                        posSync.Hide(appHwnd);
                    }
                    Debug.WriteLine($"[DpiSwitch] {tab.Name}: switched to position-sync (offset={freshOffset})");
                }
            }
            finally
            {
                _dpiSwitchInProgress = false;
            }
        }

        // ────────────────────────────────────────────────────────────

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // If we've already cancelled once and kicked off async shutdown,
            // this is the re-entrant Close() call from RunShutdownAsync.
            // Let it through so the framework tears the window down for real.
            if (_forceClose)
            {
                base.OnClosing(e);
                return;
            }

            if (_shutdownInProgress)
            {
                // Click spam while shutdown is mid-flight: swallow.
                e.Cancel = true;
                return;
            }

            _shutdownInProgress = true;
            _isClosing = true;
            // The first close is always cancelled. Teardown runs asynchronously, and the window is
            // closed again from RunShutdownAsync.
            e.Cancel = true;

            Debug.WriteLine("[MainWindow] === Closing — starting async shutdown ===");

            // Stop timers up front so they don't fire mid-dispose.
            _syncStatusTimer?.Stop();
            _syncStatusTimer = null;
            _licenseChipTimer?.Stop();
            _licenseChipTimer = null;
            _dpiSwitchDebounceTimer?.Stop();
            // Nulling the timer makes RestartDpiSwitchDebounce's null check skip it. Its own
            // _isClosing check also returns early.
            _dpiSwitchDebounceTimer = null;
            StopCursorAdvisoryPoll();

            // Disable input before tearing services down.
            TabBarControl.IsEnabled = false;
            WelcomeScreenControl.IsEnabled = false;

            // The flush runs while the loggers still exist. It queues background writes that phase
            // 1 of RunShutdownAsync waits for.
            try { FlushActiveTrackerIfAny(); }
            catch (Exception ex) { Debug.WriteLine("[MainWindow] FlushActiveTrackerIfAny (OnClosing) failed: " + ex.Message); }

            // Full-window overlay + separate ShutdownWindow popup. The overlay stays
            // inside the main window as a fallback in case the popup fails to show.
            ShowShutdownOverlay("Closing AI TorteFen...");
            UpdateShutdownSubtext("Saving workspace state...");

            // Separate popup — the only thing on screen during the async gap.
            try
            {
                _shutdownWindow = new ShutdownWindow();
                _shutdownWindow.Show();
            }
            catch (Exception ex)
            {
                Debug.WriteLine("[MainWindow] ShutdownWindow.Show failed: " + ex.Message);
                _shutdownWindow = null;
            }

            // Hide every embedded HWND IMMEDIATELY (before async work) so nothing
            // can repaint over the shutdown overlay during the brief async gap.
            HideAllEmbeddedHwnds();

            // Hide the main window during the async gap; the ShutdownWindow popup
            // carries the visible progress.
            try { Visibility = Visibility.Hidden; }
            catch (Exception ex) { Debug.WriteLine("[MainWindow] Hiding MainWindow during shutdown failed: " + ex.Message); }

            // Async teardown, ending with a forced Close().
            _ = RunShutdownAsync();
        }

        /// <summary>Hides every embedded session's window immediately so none of
        /// them can repaint over the shutdown overlay.</summary>
        private void HideAllEmbeddedHwnds()
        {
            if (_sessions.Count == 0) return;
            Debug.WriteLine($"[MainWindow] Hiding {_sessions.Count} embedded HWND(s) for shutdown overlay paint");
            foreach (var session in _sessions.Values.ToList())
            {
                try
                {
                    var hwnd = session.ProcessInfo?.MainWindowHwnd ?? IntPtr.Zero;
                    // A window handle that no longer exists is skipped, so an app that already
                    // exited does not throw.
                    if (hwnd != IntPtr.Zero && Win32Interop.IsWindow(hwnd))
                    {
                        Win32Interop.ShowWindow(hwnd, Win32Interop.SW_HIDE);
                    }
                }
                catch (Exception ex)
                {
                    Debug.WriteLine("[MainWindow] HideAllEmbeddedHwnds: " + ex.Message);
                }
            }
        }

        /// <summary>Phased async shutdown. Each phase is wrapped in its own
        /// try/catch so a single failure can not skip later phases — most
        /// importantly the force-kill sweep. Per-tab try/catch inside Phase 4
        /// so a single tab can not skip the remaining tabs.</summary>
        private async Task RunShutdownAsync()
        {
            // Wall-clock anchor for the minimum-visibility delay near the end.
            var shutdownStart = System.Diagnostics.Stopwatch.StartNew();

            // Yielding first lets OnClosing return, so the close request is cancelled before any
            // awaited work begins.
            await Task.Yield();

            // Phase 1 — Wait for in-flight continuity writes, with a 3 s ceiling
            // so a stuck write doesn't hang shutdown.
            try
            {
                Task[] pendingSnapshot;
                // The pending list is copied under the lock. Writes queued after this point are
                // not waited for.
                lock (_pendingContinuityLock)
                {
                    pendingSnapshot = _pendingContinuityWrites.ToArray();
                }
                if (pendingSnapshot.Length > 0)
                {
                    Debug.WriteLine($"[MainWindow] Awaiting {pendingSnapshot.Length} pending continuity write(s)...");
                    UpdateShutdownSubtext(pendingSnapshot.Length == 1
                        ? "Saving 1 handoff..."
                        : $"Saving {pendingSnapshot.Length} handoffs...");
                    try
                    {
                        // The 3 s limit bounds the wait. Writes that time out keep running in the
                        // background and are not cancelled.
                        var all = Task.WhenAll(pendingSnapshot);
                        var timeout = Task.Delay(TimeSpan.FromMilliseconds(3000));
                        var done = await Task.WhenAny(all, timeout).ConfigureAwait(true);
                        if (done == timeout)
                        {
                            Debug.WriteLine($"[MainWindow] {pendingSnapshot.Length} continuity write(s) timed out after 3s — proceeding");
                        }
                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine("[MainWindow] Pending continuity wait: " + ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine("[MainWindow] Phase 1 (continuity wait) failed: " + ex.GetType().Name + ": " + ex.Message);
            }

            // Phase 2 — Always cancel the Antigravity credential poller, even
            // if the cache is currently empty.
            try { InvalidateAntigravityCredentials("hub closing"); }
            catch (Exception ex) { Debug.WriteLine("[MainWindow] Phase 2 (creds) failed: " + ex.Message); }

            // Phase 3 — Trackers + TorteFen file watcher.
            try
            {
                // Trackers and loggers are released only after phase 1, because the pending writes
                // still hold references to the logger captured earlier.
                _contextTracker?.Dispose();
                _contextTracker = null;
                _contextLogger = null;
                _continuityLogger = null;
                ResetContinuityAccumulateState();
                StopTorteFenWatcher();
            }
            catch (Exception ex) { Debug.WriteLine("[MainWindow] Phase 3 (trackers) failed: " + ex.Message); }

            // Phase 3b — Replay orchestrator disposal.
            try
            {
                ReplayPanelControl.DetachOrchestrator();
                if (_replayOrchestrator != null)
                {
                    await _replayOrchestrator.DisposeAsync().ConfigureAwait(true);
                    _replayOrchestrator = null;
                }
            }
            catch (Exception ex) { Debug.WriteLine("[MainWindow] Phase 3b (Replay dispose) failed: " + ex.Message); }

            // Phase 4 — IDE tab cleanup. Sub-phases:
            //   4a. Detach + HIDE every embedded session synchronously.
            //   4b. RequestGracefulExit per tab.
            //   4c. WaitForGracefulExit off-thread, sharing one budget.
            // Per-tab try/catch so a single wedged tab can't skip the rest.
            try
            {
                UpdateShutdownSubtext("Closing IDE tabs...");

                const int totalBudgetMs = 3000;
                var tabsSnapshot = TabBarControl.Tabs.ToList();
                var sessionsToWait = new List<EmbedSession>(tabsSnapshot.Count);

                // 4a — synchronous detach/hide on the UI thread.
                foreach (var tab in tabsSnapshot)
                {
                    // Tabs with no session, such as never-launched ones, are skipped in every
                    // sub-phase.
                    if (!_sessions.TryGetValue(tab.Id, out var s)) continue;
                    var hwnd = s.ProcessInfo.MainWindowHwnd;
                    try { s.Strategy.Detach(hwnd); }
                    catch (Exception ex) { Debug.WriteLine("[MainWindow] Detach error for " + tab.Name + ": " + ex.Message); }
                    // Explicit hide after detach as a safety net.
                    try
                    {
                        if (hwnd != IntPtr.Zero && Win32Interop.IsWindow(hwnd))
                        {
                            Win32Interop.ShowWindow(hwnd, Win32Interop.SW_HIDE);
                        }
                    }
                    catch (Exception ex) { Debug.WriteLine($"[MainWindow] Post-detach SW_HIDE for {tab.Name}: " + ex.Message); }
                }

                // 4b
                foreach (var tab in tabsSnapshot)
                {
                    if (!_sessions.TryGetValue(tab.Id, out var s)) continue;
                    try { s.ProcessInfo.RequestGracefulExit(); }
                    catch (Exception ex) { Debug.WriteLine($"[MainWindow] RequestGracefulExit {tab.Name}: " + ex.Message); }
                }

                // Collect sessions AFTER all RequestGracefulExit calls so all IDEs
                // are asked to close first and then waited on together.
                foreach (var tab in tabsSnapshot)
                {
                    if (_sessions.TryGetValue(tab.Id, out var s)) sessionsToWait.Add(s);
                }

                // 4c
                try
                {
                    await Task.Run(() =>
                    {
                        // The deadline is shared. Example: three tabs with the first taking 2 s
                        // leaves 1 s for the other two together.
                        var deadline = DateTime.UtcNow.AddMilliseconds(totalBudgetMs);
                        foreach (var s in sessionsToWait)
                        {
                            var remaining = (int)Math.Max(0, (deadline - DateTime.UtcNow).TotalMilliseconds);
                            try { s.ProcessInfo.WaitForGracefulExit(remaining); }
                            catch (Exception ex) { Debug.WriteLine($"[MainWindow] WaitForGracefulExit: " + ex.Message); }
                        }
                    }).ConfigureAwait(true);
                }
                catch (Exception ex)
                {
                    Debug.WriteLine($"[MainWindow] Sub-phase 4c (wait) failed: " + ex.Message);
                }

                // An IDE still running after its graceful close wait is killed now, while its
                // session is still in _sessions (CleanupTab below removes it).
                ForceKillRemainingSessions();

                UpdateShutdownSubtext("Cleaning up sessions...");

                // Tab cleanup (remove from _sessions + container-HWND destroy).
                // skipGracefulShutdown:true since 4b/4c already did it.
                foreach (var tab in tabsSnapshot)
                {
                    try { CleanupTab(tab, skipGracefulShutdown: true); }
                    catch (Exception ex) { Debug.WriteLine($"[MainWindow] CleanupTab {tab.Name}: " + ex.Message); }
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[MainWindow] Phase 4 (IDE teardown) outer error: {ex.GetType().Name}: {ex.Message}");
            }

            // Phase 5 — Force-kill ANY remaining session, so no embedded process
            // survives Hub exit even if Phase 4 failed.
            try
            {
                UpdateShutdownSubtext("Force-closing remaining processes...");
                // Runs even if phase 4 threw, for the sessions phase 4 left in _sessions.
                ForceKillRemainingSessions();
            }
            catch (Exception ex) { Debug.WriteLine($"[MainWindow] Phase 5 (force-kill sweep) failed: " + ex.Message); }

            // Phase 6 — Transition engine + container HWND teardown.
            try
            {
                _transitionEngine?.Dispose();
                _containerManager?.Dispose();
            }
            catch (Exception ex) { Debug.WriteLine("[MainWindow] Phase 6 (host resources) failed: " + ex.Message); }

            Debug.WriteLine("[MainWindow] === Close complete ===");

            // Minimum-visibility delay: keep the shutdown overlay on screen for at
            // least 500 ms total, otherwise it shows as a flash on fast machines.
            const int minOverlayVisibilityMs = 500;
            var elapsedSoFar = shutdownStart.Elapsed;
            // The overlay is kept for at least 500 ms in total. Example: teardown took 200 ms, so
            // the delay adds 300 ms.
            var remainingDelay = TimeSpan.FromMilliseconds(minOverlayVisibilityMs) - elapsedSoFar;
            if (remainingDelay > TimeSpan.Zero)
            {
                Debug.WriteLine($"[MainWindow] Padding shutdown by {remainingDelay.TotalMilliseconds:F0}ms for overlay visibility");
                try { await Task.Delay(remainingDelay).ConfigureAwait(true); }
                catch (Exception ex) { Debug.WriteLine($"[MainWindow] Min-visibility delay error: " + ex.Message); }
            }

            // Close the ShutdownWindow popup before the final Close().
            try
            {
                _shutdownWindow?.Close();
                _shutdownWindow = null;
            }
            catch (Exception ex)
            {
                Debug.WriteLine("[MainWindow] ShutdownWindow.Close failed: " + ex.Message);
            }

            // The flag is set just before Close(), so the re-entrant OnClosing lets this call
            // through.
            _forceClose = true;
            Close();
        }

        /// <summary>Sweep that runs after the graceful close wait, and again as a
        /// last resort after all session teardown phases. Kills any process still
        /// tracked in _sessions that resisted graceful exit, plus its sibling pids.
        /// Independent of strategy lifecycle so a botched detach can't prevent termination.</summary>
        private void ForceKillRemainingSessions()
        {
            if (_sessions.Count == 0) return;
            Debug.WriteLine($"[MainWindow] Force-kill sweep: {_sessions.Count} session(s) remaining in dictionary");
            foreach (var session in _sessions.Values.ToList())
            {
                var pi = session.ProcessInfo;
                // Main PID first.
                try
                {
                    if (pi.Process != null)
                    {
                        bool exited;
                        try { exited = pi.Process.HasExited; }
                        catch (InvalidOperationException) { exited = true; }
                        if (!exited)
                        {
                            Debug.WriteLine($"[MainWindow] Force-kill PID={pi.Process.Id}");
                            try { pi.Process.Kill(entireProcessTree: true); }
                            catch (Exception ex) { Debug.WriteLine("[MainWindow] Force-kill main: " + ex.Message); }
                        }
                    }
                }
                catch (Exception ex) { Debug.WriteLine("[MainWindow] Force-kill main outer: " + ex.Message); }

                // Sibling sweep (multi-process apps where the main process exited
                // but a child is still alive).
                foreach (var pid in pi.AllPids)
                {
                    try
                    {
                        // Each pid is opened fresh. GetProcessById throws ArgumentException when
                        // the pid is gone, and that counts as already exited.
                        using var sibling = System.Diagnostics.Process.GetProcessById(pid);
                        if (!sibling.HasExited)
                        {
                            Debug.WriteLine($"[MainWindow] Force-kill sibling PID={pid}");
                            // Killing the whole tree also ends child processes of siblings that
                            // outlived the main process.
                            sibling.Kill(entireProcessTree: true);
                        }
                    }
                    catch (ArgumentException) { /* already gone */ }
                    catch (Exception ex)
                    {
                        Debug.WriteLine($"[MainWindow] Force-kill sibling PID={pid}: {ex.GetType().Name}: {ex.Message}");
                    }
                }
            }
        }

        private void ShowShutdownOverlay(string title)
        {
            ShutdownTitle.Text = title;
            ShutdownSubtext.Text = string.Empty;
            ShutdownOverlay.Visibility = Visibility.Visible;
            var anim = new DoubleAnimation(0, 360, SpinDuration)
            {
                RepeatBehavior = RepeatBehavior.Forever,
            };
            ShutdownSpinnerRotation.BeginAnimation(RotateTransform.AngleProperty, anim);
        }

        /// <summary>Updates BOTH the main-window fallback overlay's subtext
        /// AND the ShutdownWindow popup.</summary>
        private void UpdateShutdownSubtext(string text)
        {
            // The fallback overlay text is updated only while that overlay is showing.
            if (ShutdownOverlay.Visibility == Visibility.Visible)
            {
                ShutdownSubtext.Text = text;
            }
            try { _shutdownWindow?.UpdateSubtext(text); }
            catch (Exception ex) { Debug.WriteLine("[MainWindow] ShutdownWindow.UpdateSubtext: " + ex.Message); }
        }

        private void StartSplashAnimation()
        {
            var anim = new DoubleAnimation(0, 360, SpinDuration)
            {
                RepeatBehavior = RepeatBehavior.Forever,
            };
            SplashSpinnerRotation.BeginAnimation(RotateTransform.AngleProperty, anim);
        }

        private void StartLoadingAnimation()
        {
            var anim = new DoubleAnimation(0, 360, SpinDuration)
            {
                RepeatBehavior = RepeatBehavior.Forever,
            };
            LoadingSpinnerRotation.BeginAnimation(RotateTransform.AngleProperty, anim);
        }

        private void StopLoadingAnimation()
        {
            LoadingSpinnerRotation.BeginAnimation(RotateTransform.AngleProperty, null);
        }

        private void ToggleMaximize()
        {
            // Switches between maximized and normal. A minimized window becomes maximized.
            WindowState = WindowState == WindowState.Maximized
                ? WindowState.Normal
                : WindowState.Maximized;
        }
    }
}
