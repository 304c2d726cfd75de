using CefSharp;
using CefSharp.OffScreen;
using CefSharp.Wpf;
using Microsoft.Windows.Themes;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Controls.Ribbon;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Media3D;
using System.Windows.Media.TextFormatting;
using System.Windows.Shell;
using System.Windows.Threading;
using DralaFen.App.Views;


namespace DralaFen.App.Views {
    /// <summary>
    /// MainWindow
    /// </summary>
    public partial class MainWindow : System.Windows.Window, System.Windows.Markup.IStyleConnector {

        private DralaFen.App.Services.DisplayTopology _clipTopology = DralaFen.App.Services.DisplayTopology.Unknown;
        private List<ClipMonitor> _clipMonitors = new List<ClipMonitor>();
        private string _clipMonitorSummary = "";
        private string _clipHomeName = "";
        private int _clipHomeIndex = -1;
        private readonly Dictionary<UIElement, bool> _barEnabledBeforeGate = new Dictionary<UIElement, bool>();
        private readonly MediaWatchState _previewWatch = new MediaWatchState();
        private readonly MediaWatchState _programWatch = new MediaWatchState();
        private double _lastAppliedW = double.NaN;
        private double _lastAppliedH = double.NaN;
        private double _lastAppliedRatio = double.NaN;
        private double _lastAppliedBarH = double.NaN;
        private double _lastAppliedRowH = double.NaN;

        public TileBands Tile { get; } = new TileBands();

        private double _titleBarH = TitleFull;
        private double _headerRowH = HeaderFull;
        private double _badgeRowH = BadgeFull;
        private double _inputsRowH = LabelRowFull;
        private readonly HashSet<Border> _peekingToasts = new HashSet<Border>();
        private readonly Dictionary<Border, PausableToastTimer> _toastTimers = new Dictionary<Border, PausableToastTimer>();
        private readonly HashSet<Border> _collapsingToasts = new HashSet<Border>();
        private DateTime _lastManualToastScroll = DateTime.MinValue;
        private string _smallScreenSettleReason = "";
        private readonly DralaFen.App.Services.MediaRendererService _coverRenderer = new DralaFen.App.Services.MediaRendererService();

        internal bool HeightFloorEvaluatedOnce { get; private set; }

        /// <summary>
        /// True when this screen's work area is shorter than the full-band height: the chrome stages
        /// may then drain and the window may be dragged down to the Windows 11 usable floor.
        /// </summary>
        internal bool SmallScreenApp {
            get => _smallScreenApp;
            set {
                if (_smallScreenApp == value) return;
                _smallScreenApp = value;
                // The stages drain only on a small screen, so a flip re-runs the sizing pass.
                ApplyPanelSizes();
            }
        }
        private bool _smallScreenApp;

        // Windows 11's smallest screen is 1280 × 720, of which 672 is usable above the taskbar.
        private const double Win11UsableHeight = 672d;
        private const double WidthFloor = 1280d;

        /// <summary>The height at which every band shows in full, from the last sizing pass.</summary>
        private double VerticalFullFloor => _verticalFullFloorH;

        private readonly SwitchTransitionRunner _programSwitchTransition;

        public MainWindow() {
            InitializeComponent();
            DataContext = new DralaFen.App.ViewModels.MainViewModel(App.WallpaperService);
            var vm = (DralaFen.App.ViewModels.MainViewModel)DataContext;

            vm.PropertyChanged += OnPanelSlotsChanged;
            vm.AutoMuteTriggered += ShowAutoMuteToast;
            vm.PresetSaved += ShowPresetSavedToast;
            vm.FileLocated += ShowFileLocatedToast;
            vm.InputCapReached += ShowInputCapToast;
            WireCameraFailureToasts();

            Loaded += (_, _) => SyncTrialLadderToastSchedule("window loaded");
            Loaded += OnLoadedWithViewModel;
            vm.WireCameraRecovery();
            SourceInitialized += (_, _) =>
                DralaFen.App.Services.CameraCaptureService.StartWatching(new WindowInteropHelper(this).Handle);

            vm.WebViewCrashedWithFtb += ShowWebViewCrashedFtbToast;
            vm.MonitorDisconnectedWithFtb += ShowMonitorDisconnectedFtbToast;
            vm.MonitorStateToastRequested += ShowMonitorStateToast;
            vm.DisplayActivationRefused += reason => SetStateToast(
                reason == DralaFen.App.Services.DisplayActivationRefusal.CloneActive ? DuplicateModeToast : NoSecondaryToast,
                true, "display activation refused: " + reason);
            vm.DisplayTopologyChanged += (from, to) => SyncDisplayStateToasts(vm, $"topology {from}→{to}");
            vm.DeferredLoadSkippedToastRequested += ShowDeferredLoadSkippedToast;
            vm.PresetLoadRaisedFtb += ShowPresetLoadFtbToast;
            vm.UnmuteDisplayToastRequested += ShowUnmuteDisplayToast;
            vm.UnmuteDisplayToastDismissRequested += DismissUnmuteDisplayToast;
            vm.NotificationSilenceToastRequested += ShowNotificationSilenceToast;
            vm.AudioOutputChangedToastRequested += ShowAudioOutputChangedToast;
            vm.InputFailedToastRequested += ShowInputFailedToast;
            vm.InputUnavailableToastRequested += ShowInputUnavailableToast;
            vm.ContentChangedToastRequested += ShowContentChangedToast;
            vm.NewerShowSchemaToastRequested += ShowNewerShowSchemaToast;
            vm.VolumeToastRequested += ShowVolumeToast;
            vm.VolumeToastResolved += () => DismissVolumeToast("the volume came good");

            _programSwitchTransition = new SwitchTransitionRunner(ProgramTransitionCoverHost, "Program panel");
            vm.DisplayPanelSwitchTransitionRequested += (style, outgoing, contentSwap, onTerminal) => {
                Trace.WriteLine($"[TRANS] DisplayPanelSwitchTransitionRequested handler invoked: style={style}; {DateTime.Now:HH:mm:ss.fff}");
                UIElement cover = _coverRenderer.BuildSwitchCover(outgoing, ProgramContentControl, false);
                contentSwap();
                _programSwitchTransition.Begin(cover, style, onTerminal);
            };
            vm.DisplayPanelCrossFadeRequested += OnDisplayPanelCrossFadeRequested;
            vm.PreviewPanelCrossFadeRequested += OnPreviewPanelCrossFadeRequested;
            vm.PropertyChanged += OnViewModelPropertyChanged;

            Loaded += OnWindowLoaded;
        }

        private void HandleGetMinMaxInfo(nint hwnd, nint lParam) {
            var mmi = Marshal.PtrToStructure<MINMAXINFO>(lParam);
            // 2 = MONITOR_DEFAULTTONEAREST
            nint monitor = MonitorFromWindow(hwnd, 2u);
            var info = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
            if (!GetMonitorInfo(monitor, ref info))
                return;

            // 0 = MDT_EFFECTIVE_DPI
            GetDpiForMonitor(monitor, 0, out uint dpiX, out _);
            double scale = dpiX > 0u ? dpiX / 96d : 1d;

            RECT work = info.rcWork;
            RECT mon = info.rcMonitor;
            int reportedBottom = work.Bottom;
            int? taskbarTop = TryGetVisibleBottomTaskbarTop(monitor, mon, out string why);
            bool floorApplied = taskbarTop.HasValue && taskbarTop.Value < work.Bottom;
            if (floorApplied)
                work.Bottom = taskbarTop.Value;

            mmi.ptMaxPosition = new POINT { x = work.Left - mon.Left, y = work.Top - mon.Top };
            mmi.ptMaxSize = new POINT { x = work.Right - work.Left, y = work.Bottom - work.Top };

            double workHDips = (work.Bottom - work.Top) / scale;
            double fullFloor = Math.Min(Math.Ceiling(VerticalFullFloor), workHDips);
            double absoluteFloor = Math.Min(Win11UsableHeight, workHDips);
            double heightFloor = SmallScreenApp
                ? absoluteFloor
                : Math.Max(absoluteFloor, Math.Min(workHDips, fullFloor));

            double workWDips = (work.Right - work.Left) / scale;
            double widthFloor = Math.Min(WidthFloor, workWDips);

            mmi.ptMinTrackSize = new POINT {
                x = (int)Math.Ceiling(widthFloor * scale),
                y = (int)Math.Ceiling(heightFloor * scale)
            };

            Trace.WriteLine(
                $"[LAYOUT] WM_GETMINMAXINFO: hwnd=0x{hwnd:X} hMon=0x{monitor:X} dpiScale={scale:F2} " +
                $"monitor={mon.Left},{mon.Top}→{mon.Right},{mon.Bottom} " +
                $"work={work.Left},{work.Top}→{work.Right},{work.Bottom} " +
                $"maxPos={mmi.ptMaxPosition.x},{mmi.ptMaxPosition.y} maxSize={mmi.ptMaxSize.x}×{mmi.ptMaxSize.y} " +
                $"minTrack={mmi.ptMinTrackSize.x}×{mmi.ptMinTrackSize.y} " +
                $"(widthFloor: {WidthFloor:F0} capped at workArea={workWDips:F0} → {widthFloor:F0} DIPs; " +
                $"heightFloor: workArea={workHDips:F0} absolute={absoluteFloor:F0} full={fullFloor:F0} " +
                $"smallScreen={SmallScreenApp} → {heightFloor:F0} DIPs)");

            string floorNote;
            if (floorApplied) {
                int overReport = reportedBottom - taskbarTop.Value;
                floorNote = $"APPLIED — rcWork.Bottom {reportedBottom} → {work.Bottom} " +
                            $"(visible taskbar top {taskbarTop.Value}; Windows over-reported by {overReport} px = {overReport / scale:F0} DIP)";
            } else if (taskbarTop.HasValue) {
                floorNote = $"no-op — rcWork.Bottom {reportedBottom} is already at or above the visible taskbar top {taskbarTop.Value}";
            } else {
                floorNote = $"INERT — {why}; rcWork.Bottom {reportedBottom} used unchanged";
            }
            Trace.WriteLine("[WORKAREAFLOOR] " + floorNote);

            Marshal.StructureToPtr(mmi, lParam, true);
        }

        internal static bool TryGetMonitorGeometry(Window window, out double workWDips, out double workHDips, out double monWDips, out double monHDips, out int workWPx, out int workHPx, out double scale) {
            workWDips = workHDips = monWDips = monHDips = 0d;
            workWPx = workHPx = 0;
            scale = 1d;

            nint hwnd = new WindowInteropHelper(window).Handle;
            if (hwnd == IntPtr.Zero)
                return false;

            nint monitor = MonitorFromWindow(hwnd, 2u);
            var info = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
            if (!GetMonitorInfo(monitor, ref info))
                return false;

            GetDpiForMonitor(monitor, 0, out uint dpiX, out _);
            scale = dpiX > 0u ? dpiX / 96d : 1d;

            workWPx = info.rcWork.Right - info.rcWork.Left;
            workHPx = info.rcWork.Bottom - info.rcWork.Top;
            workWDips = workWPx / scale;
            workHDips = workHPx / scale;
            monWDips = (info.rcMonitor.Right - info.rcMonitor.Left) / scale;
            monHDips = (info.rcMonitor.Bottom - info.rcMonitor.Top) / scale;
            return true;
        }

        internal void ReapplyHeightFloor() {
            nint hwnd = new WindowInteropHelper(this).Handle;
            if (hwnd == IntPtr.Zero || WindowState == WindowState.Maximized)
                return;

            if (!GetWindowRect(hwnd, out RECT rect))
                return;

            int size = Marshal.SizeOf<MINMAXINFO>();
            nint buffer = Marshal.AllocHGlobal(size);
            try {
                Marshal.StructureToPtr(default(MINMAXINFO), buffer, false);
                HandleGetMinMaxInfo(hwnd, buffer);
                var mmi = Marshal.PtrToStructure<MINMAXINFO>(buffer);

                int width = rect.Right - rect.Left;
                int height = rect.Bottom - rect.Top;
                int minWidth = mmi.ptMinTrackSize.x;
                int minHeight = mmi.ptMinTrackSize.y;
                if (width >= minWidth && height >= minHeight)
                    return;

                int newWidth = Math.Max(width, minWidth);
                int newHeight = Math.Max(height, minHeight);
                // 0x16 = SWP_NOMOVE | SWP_NOZORDER | SWP_NOACTIVATE
                SetWindowPos(hwnd, IntPtr.Zero, 0, 0, newWidth, newHeight, 22u);
                Trace.WriteLine($"[LAYOUT] Height floor re-applied: {width}×{height} px → {newWidth}×{newHeight} px " +
                                $"(smallScreen={SmallScreenApp})");
            } finally {
                Marshal.FreeHGlobal(buffer);
            }
        }

        private static int? TryGetVisibleBottomTaskbarTop(nint hMon, RECT rcMon, out string why) {
            nint tray = FindWindow("Shell_TrayWnd", null);
            if (tray == IntPtr.Zero) {
                why = "no Shell_TrayWnd";
                return null;
            }
            if (MonitorFromWindow(tray, 2u) != hMon) {
                why = "taskbar is on another monitor (primary bar not on this window's monitor)";
                return null;
            }

            // 4 = ABM_GETSTATE, bit 1 = ABS_AUTOHIDE
            var state = new APPBARDATA { cbSize = Marshal.SizeOf<APPBARDATA>() };
            if ((SHAppBarMessage(4, ref state) & 1) != 0) {
                why = "taskbar is auto-hidden (reserves nothing)";
                return null;
            }

            var pos = new APPBARDATA { cbSize = Marshal.SizeOf<APPBARDATA>() };
            if (SHAppBarMessage(ABM_GETTASKBARPOS, ref pos) == IntPtr.Zero) {
                why = "ABM_GETTASKBARPOS failed";
                return null;
            }
            if (pos.uEdge != ABE_BOTTOM) {
                why = $"taskbar edge={pos.uEdge} is not ABE_BOTTOM";
                return null;
            }

            nint rebar = FindWindowEx(tray, IntPtr.Zero, "ReBarWindow32", null);
            if (rebar == IntPtr.Zero) {
                why = "no ReBarWindow32 child (shell layout changed?)";
                return null;
            }
            if (!IsWindowVisible(rebar)) {
                why = "ReBarWindow32 is not visible";
                return null;
            }
            if (!GetWindowRect(rebar, out RECT rebarRect)) {
                why = "GetWindowRect(ReBarWindow32) failed";
                return null;
            }
            if (rebarRect.Top <= rcMon.Top || rebarRect.Top >= rcMon.Bottom) {
                why = $"ReBarWindow32.Top={rebarRect.Top} is not strictly inside the monitor {rcMon.Top}..{rcMon.Bottom}";
                return null;
            }
            if (rebarRect.Top < pos.rc.Top || rebarRect.Top > pos.rc.Bottom) {
                why = $"ReBarWindow32.Top={rebarRect.Top} is outside the taskbar rect {pos.rc.Top}..{pos.rc.Bottom}";
                return null;
            }

            why = "ok";
            return rebarRect.Top;
        }

        internal static bool TryGetWorkArea(Window window, out Rect workDips) {
            workDips = Rect.Empty;
            nint hwnd = new WindowInteropHelper(window).Handle;
            if (hwnd == IntPtr.Zero)
                return false;

            nint monitor = MonitorFromWindow(hwnd, 2u);
            var info = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
            if (!GetMonitorInfo(monitor, ref info))
                return false;

            GetDpiForMonitor(monitor, 0, out uint dpiX, out _);
            double scale = dpiX > 0u ? dpiX / 96d : 1d;
            workDips = new Rect(
                info.rcWork.Left / scale,
                info.rcWork.Top / scale,
                (info.rcWork.Right - info.rcWork.Left) / scale,
                (info.rcWork.Bottom - info.rcWork.Top) / scale);
            return true;
        }

        internal void EvaluateSmallScreen(string reason) {
            if (!IsLoaded || _verticalFullFloorH <= 0d) {
                Trace.WriteLine($"[CLAMP] evaluate ({reason}) skipped — no sizing pass yet (loaded={IsLoaded})");
                return;
            }
            if (!TryGetMonitorGeometry(this, out _, out double workHDips, out _, out _, out _, out _, out _)) {
                Trace.WriteLine("[CLAMP] evaluate (" + reason + ") skipped — no monitor geometry");
                return;
            }

            double fullFloor = Math.Ceiling(VerticalFullFloor);
            bool smallScreen = workHDips < fullFloor;
            string verdict = smallScreen ? "SMALL-SCREEN app (stages may drain)" : "normal laptop app (nothing drains)";
            string change = smallScreen == SmallScreenApp ? " — unchanged" : $" — was {SmallScreenApp}";
            Trace.WriteLine($"[CLAMP] evaluate ({reason}): workArea={workHDips:F0} fullFloor={fullFloor:F0} → {verdict}{change}");

            SmallScreenApp = smallScreen;
            ReapplyHeightFloor();
            HeightFloorEvaluatedOnce = true;
        }

        internal void RequestSmallScreenEvaluation(string reason) {
            if (reason == "launch") {
                Dispatcher.BeginInvoke(new Action(() => EvaluateSmallScreen(reason)), DispatcherPriority.ContextIdle);
                return;
            }

            _smallScreenSettleReason = reason;
            if (_smallScreenSettle == null) {
                _smallScreenSettle = new DispatcherTimer(DispatcherPriority.ContextIdle) { Interval = SmallScreenSettleDelay };
                _smallScreenSettle.Tick += (_, _) => {
                    _smallScreenSettle.Stop();
                    EvaluateSmallScreen($"{_smallScreenSettleReason} +{SmallScreenSettleDelay.TotalMilliseconds:F0}ms settle");
                };
            }
            _smallScreenSettle.Stop();
            _smallScreenSettle.Start();
        }

        private void OnTaskbarSettingChanged() {
            Trace.WriteLine("[TASKBAR] Setting change detected — re-evaluating maximize bounds");
            if (WindowState == WindowState.Maximized) {
                WindowState = WindowState.Normal;
                WindowState = WindowState.Maximized;
            }
        }

        private void SwitchChip_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            if (sender is RadioButton chip && chip.IsChecked == true
                && DataContext is DralaFen.App.ViewModels.MainViewModel vm) {
                vm.SelectedSwitchTransitionStyle = DralaFen.App.Models.SwitchTransitionStyle.None;
                e.Handled = true;
            }
        }
    }
}
