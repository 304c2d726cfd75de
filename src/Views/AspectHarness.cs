/*
 * Rehearses an audience display without a second monitor. When no secondary display is present, it
 * opens three windows: a control panel, a simulated OutputWindow with its own
 * MediaRendererService, and a borderless drag ribbon glued above that window. It then points the
 * view model's audience ratio and canvas at a chosen preset or free-resized shape. Open snapshots
 * the real ratio and canvas, registers the sim as HarnessMirror, applies the first preset,
 * subscribes to view-model changes and starts a timer that redraws the Windows 11 fit readout.
 * Preset and free-resize choices both end in ApplySimulation. All state is static, and
 * CloseInternal unwinds it and restores the snapshot unless a real display appeared.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using DralaFen.App.Services;
using DralaFen.App.ViewModels;

namespace DralaFen.App.Views;

/// <summary>
/// ASPECT HARNESS — simulates the audience display from the switcher itself,
/// without a second monitor. A real <see cref="OutputWindow"/> is opened on its
/// own pipeline (its own <see cref="MediaRendererService"/>, wired as
/// <see cref="MainViewModel.HarnessMirror"/>, so the full output path runs on
/// it), and the switcher's aspect + canvas are pointed at a chosen simulated
/// shape (16:9 / 21:9 / 32:9 / 4:3 / 1:1 / 9:16 / free-form). WebView panels are
/// resized to match exactly as they are on a real display change.
///
/// Also shows a Windows-11-minimum fit readout at all times, with the small-
/// screen / normal-app switch on it.
/// </summary>
internal static class AspectHarness
{
    /// <summary>
    /// Win32 ShowWindow commands: 0 hides the window, 8 shows it in its current state without
    /// activating it, so the sim and ribbon can be shown without taking focus.
    /// </summary>
    private const int SW_HIDE = 0;
    private const int SW_SHOWNA = 8;

    /// <summary>
    /// A non-null _panel is the harness's open flag, tested by IsOpen, Open and CloseIfOpen.
    /// CloseInternal nulls it before closing any window.
    /// </summary>
    private static Window? _panel;
    /// <summary>
    /// The sim window and its private renderer. Only ApplySimulation writes the renderer's canvas
    /// size, and CloseInternal drops the reference.
    /// </summary>
    private static OutputWindow? _sim;
    private static MediaRendererService? _simRenderer;
    /// <summary>
    /// Borderless bar kept RibbonHeight above the sim and as wide as it; dragging it moves the sim.
    /// </summary>
    private static Window? _ribbon;
    private static MainViewModel? _vm;
    private static TextBlock? _info;
    private static TextBlock? _ribbonText;
    private static Button? _restoreBtn;
    /// <summary>
    /// Stops OnVmChanged from being subscribed twice, and lets CloseInternal know whether there is
    /// a handler to remove.
    /// </summary>
    private static bool _syncHooked;
    /// <summary>
    /// Re-entrancy guard for the two-way glue: moving the sim from the ribbon raises the sim's
    /// LocationChanged, which would move the ribbon again, and so on.
    /// </summary>
    private static bool _gluing;
    private static bool _simMinimised;
    /// <summary>
    /// Closing the panel inside CloseInternal fires its Closed handler, which calls Close again;
    /// this flag turns that second call into a no-op.
    /// </summary>
    private static bool _closing;
    private static MainWindow? _main;
    private static Button? _clampBtn;
    private static TextBlock? _fit;
    private static StackPanel? _fitList;
    private static DispatcherTimer? _fitTimer;

    /// <summary>
    /// Real audience ratio and canvas captured in Open, before any preset is written, and put back
    /// by CloseInternal.
    /// </summary>
    private static double _origRatio;
    private static (int W, int H) _origCanvas;
    /// <summary>
    /// Last resolution pushed by ApplySimulation, used to skip repeats. Open resets it to (0,0) so
    /// the first preset always applies, even if it equals the previous session's last one.
    /// </summary>
    private static (int W, int H) _lastApplied;

    private static string _presetLabel = "16:9";
    /// <summary>
    /// The simulated output resolution shown in the readouts, not the sim window's pixel size.
    /// </summary>
    private static (int W, int H) _simRes = (1920, 1080);

    /// <summary>
    /// Only the W/H ratio reaches the switcher's aspect, but the pair itself becomes the canvas
    /// size. For example, 21:9 here is 3440/1440 ≈ 2.389.
    /// </summary>
    private static readonly (string Label, int W, int H)[] Presets =
    {
        ("16:9", 1920, 1080),
        ("21:9", 3440, 1440),
        ("32:9", 5120, 1440),
        ("4:3", 1600, 1200),
        ("1:1", 1080, 1080),
        ("9:16", 1080, 1920),
    };

    [DllImport("user32.dll", EntryPoint = "ShowWindow")]
    private static extern bool ShowWindow(nint hWnd, int nCmdShow);

    public static bool IsOpen => _panel is not null;

    /// <summary>Called from <see cref="MainWindow"/>'s window-closing
    /// handler: an open harness is torn down (restoring the real audience
    /// aspect) at close too. Safety path: a rehearsal must never leave the
    /// projector's aspect wrong.</summary>
    public static void CloseIfOpen()
    {
        if (_panel is null) return;
        System.Diagnostics.Trace.WriteLine("[ASPECTSIM] App closing — tearing the harness down");
        Close();
    }

    public static void Open(MainWindow main)
    {
        // A second Open just brings the existing panel forward instead of building a second set of
        // windows.
        if (_panel is not null)
        {
            _panel.Activate();
            return;
        }

        // Without a MainViewModel there is nothing to simulate, so Open quietly does nothing.
        if (main.DataContext is not MainViewModel vm) return;
        if (vm.HasSecondaryDisplay)
        {
            // The harness simulates a display, so it must never run against a
            // real one: Close() restores the remembered real aspect and canvas,
            // which would hand a live audience display stale values if one was
            // connected during the session and unplugged before Close().
            System.Diagnostics.Trace.WriteLine("[ASPECTSIM] Open refused: an audience display is connected (the harness simulates a display and must not run against a live one)");
            return;
        }
        _vm = vm;
        // The snapshot must be taken before ApplyPreset overwrites both values, or Close would
        // restore the sim's own preset.
        _origRatio = vm.AudienceAspectRatio;
        _origCanvas = vm.HarnessRenderer.AudienceCanvasSize;
        _lastApplied = (0, 0);
        _closing = false;
        System.Diagnostics.Trace.WriteLine(
            $"[ASPECTSIM] Opening — saved real audience state ratio={_origRatio:F4}, " +
            $"canvas={_origCanvas.W}×{_origCanvas.H}");

        // The harness is a small-screen rehearsal: open as the small-screen
        // app, so title strips may shrink to 672. A display change re-decides
        // from the screen and wins.
        main.SmallScreenApp = true;
        System.Diagnostics.Trace.WriteLine("[ASPECTSIM] Screen-aware height floor OFF for this rehearsal — the next display change re-decides it");

        // _main must be set before BuildPanel, because UpdateClampButton reads SmallScreenApp from
        // it and the new windows use it as Owner.
        _main = main;
        BuildPanel();
        BuildSim();
        // Give the whole output pipeline (clear/FTB/spotlight/panels) the sim.
        vm.HarnessMirror = _sim;
        System.Diagnostics.Trace.WriteLine("[ASPECTSIM] Sim registered as output mirror — full output pipeline is live on it");

        // Start in the first preset so the simulation is real straight away.
        ApplyPreset(Presets[0]);
        HookLiveSync();
        // Other windows' size changes are not subscribed to, so the fit readout is simply rebuilt
        // on this 400 ms tick.
        _fitTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
        _fitTimer.Tick += (_, _) => UpdateFit();
        _fitTimer.Start();
        UpdateFit();
    }

    // ---- Control panel ------------------------------------------------------

    private static void BuildPanel()
    {
        var root = new StackPanel { Margin = new Thickness(14) };
        root.Children.Add(new TextBlock
        {
            Text = "ASPECT HARNESS — audience display simulator",
            FontWeight = FontWeights.Bold, FontSize = 14, Foreground = Brushes.White,
            Margin = new Thickness(0, 0, 0, 8)
        });
        root.Children.Add(new TextBlock
        {
            Text = "•  Simulates an audience display of any shape\n" +
                   "•  The black window is a real output on the real pipeline\n" +
                   "•  Rehearsal only — closes if a real display is connected\n" +
                   "•  Your display settings are restored when this panel closes\n" +
                   "•  Opens as the SMALL-SCREEN app: title strips and panels may shrink to the 672 floor. The switch below makes it the normal laptop app again; a display change re-decides it from the screen",
            Foreground = Brushes.Gray, FontSize = 11, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 10), MaxWidth = 360
        });

        var buttons = new WrapPanel();
        // Each button keeps its preset tuple in Tag and casts it back on click, so the handler
        // needs no loop-variable capture.
        foreach (var preset in Presets)
        {
            var presetBtn = new Button
            {
                Content = preset.Label,
                Margin = new Thickness(0, 0, 6, 6),
                Padding = new Thickness(10, 4, 10, 4),
                Tag = preset
            };
            presetBtn.Click += (_, _) => ApplyPreset(((string Label, int W, int H))presetBtn.Tag);
            buttons.Children.Add(presetBtn);
        }

        var freeBtn = new Button
        {
            Content = "Free resize",
            Margin = new Thickness(0, 0, 6, 6),
            Padding = new Thickness(10, 4, 10, 4)
        };
        freeBtn.Click += (_, _) => EnableFreeResize();
        buttons.Children.Add(freeBtn);

        var refreshBtn = new Button
        {
            Content = "Refresh",
            Margin = new Thickness(0, 0, 6, 6),
            Padding = new Thickness(10, 4, 10, 4)
        };
        refreshBtn.Click += (_, _) => RefreshSim();
        buttons.Children.Add(refreshBtn);

        // Stays disabled until SetSimMinimised hides the sim, and is disabled again on restore.
        _restoreBtn = new Button
        {
            Content = "Restore sim window",
            Margin = new Thickness(0, 0, 6, 6),
            Padding = new Thickness(10, 4, 10, 4),
            IsEnabled = false
        };
        _restoreBtn.Click += (_, _) => SetSimMinimised(false);
        buttons.Children.Add(_restoreBtn);
        root.Children.Add(buttons);

        _clampBtn = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 2, 0, 8),
            Padding = new Thickness(12, 7, 12, 7),
            FontWeight = FontWeights.Bold,
            Foreground = Brushes.White,
            BorderThickness = new Thickness(0),
            Cursor = Cursors.Hand
        };
        // Flips SmallScreenApp, has the main window reapply its height floor for the new mode,
        // then repaints this button and the fit note.
        _clampBtn.Click += (_, _) =>
        {
            if (_main is null) return;
            _main.SmallScreenApp = !_main.SmallScreenApp;
            _main.ReapplyHeightFloor();
            System.Diagnostics.Trace.WriteLine("[ASPECTSIM] " +
                (_main.SmallScreenApp ? "SMALL-SCREEN app (floor off)" : "NORMAL LAPTOP app (floor on)") +
                " — panel switch");
            UpdateClampButton();
        };
        root.Children.Add(_clampBtn);

        // Kept collapsed, but UpdateInfo still needs it non-null before it updates the ribbon
        // text, so it gates that update too.
        _info = new TextBlock { Visibility = Visibility.Collapsed };
        root.Children.Add(_info);

        _fitList = new StackPanel { Margin = new Thickness(0, 10, 0, 0), MaxWidth = 372 };
        root.Children.Add(_fitList);
        _fit = new TextBlock
        {
            Foreground = Brushes.Gray, FontSize = 10, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 0), MaxWidth = 372
        };
        root.Children.Add(_fit);
        UpdateClampButton();

        // Owned by the main window. Closing it from its title bar runs the Closed handler, which
        // tears the whole harness down with a restore.
        _panel = new Window
        {
            Title = "Aspect Harness",
            Width = 400,
            SizeToContent = SizeToContent.Height,
            Background = new SolidColorBrush(Color.FromRgb(0x20, 0x20, 0x20)),
            Content = root,
            Owner = _main,
            ShowInTaskbar = true,
            Left = 60,
            Top = 60,
            ResizeMode = ResizeMode.NoResize
        };
        _panel.Closed += (_, _) => Close();
        _panel.Show();
    }

    private static void UpdateClampButton()
    {
        if (_clampBtn is null || _fit is null) return;
        // With no main window, the small-screen look is shown, matching what Open sets.
        bool small = _main?.SmallScreenApp ?? true;
        _clampBtn.Content = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Text = small
                ? "SMALL-SCREEN APP — strips and panels may shrink to 672\nClick for the normal laptop app"
                : "NORMAL LAPTOP APP — held at full size, nothing shrinks\nClick for the small-screen app"
        };
        // Amber for the small-screen app, green for the normal laptop app.
        _clampBtn.Background = new SolidColorBrush(small
            ? Color.FromRgb(0xB2, 0x6A, 0x00) : Color.FromRgb(0x2E, 0x7D, 0x32));
        _fit.Text = "Windows 11 minimum screen: 1280 × 720, of which 1280 × 672 is usable under the taskbar. " +
            (small
                ? "Small-screen app: the window can be dragged down to the 672 floor."
                : "Normal laptop app: the window is held at the full-band height for this screen.");
    }

    // ---- Simulated output window + its drag ribbon ---------------------------

    private static void BuildSim()
    {
        // A separate renderer, so the sim's canvas size is set apart from HarnessRenderer, which
        // ApplySimulation and CloseInternal also drive.
        _simRenderer = new MediaRendererService();
        // 880×495 is 16:9 at 880 wide, the size ApplyPreset computes for the first preset, so the
        // window starts in shape.
        _sim = new OutputWindow(_simRenderer)
        {
            Left = 60, Top = 330, Width = 880, Height = 495, Owner = _main
        };
        _sim.Show();
        // Re-shows the already shown sim with SW_SHOWNA, which does not activate it.
        ShowWindow(new WindowInteropHelper(_sim).Handle, SW_SHOWNA);
        // A resize, preset-driven or free, re-glues the ribbon's position and width and refreshes
        // the readouts.
        _sim.SizeChanged += (_, _) =>
        {
            GlueRibbonToSim();
            UpdateInfo();
        };
        _sim.LocationChanged += (_, _) => GlueRibbonToSim();
        BuildRibbon();
    }

    private static void BuildRibbon()
    {
        if (_sim is null) return;

        _ribbonText = new TextBlock
        {
            Foreground = Brushes.White, FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(10, 0, 8, 0),
            TextTrimming = TextTrimming.CharacterEllipsis
        };

        var minBtn = new Button
        {
            Content = "—",
            Width = 34,
            ToolTip = "Minimise the sim window (restore from the control panel)",
            FontWeight = FontWeights.Bold,
            Background = Brushes.Transparent,
            Foreground = Brushes.White,
            BorderThickness = new Thickness(0)
        };
        minBtn.Click += (_, _) => SetSimMinimised(true);

        var closeBtn = new Button
        {
            Content = "✕",
            Width = 34,
            ToolTip = "Close the harness",
            FontWeight = FontWeights.Bold,
            Background = Brushes.Transparent,
            Foreground = Brushes.White,
            BorderThickness = new Thickness(0)
        };
        closeBtn.Click += (_, _) => Close();

        var btnRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        btnRow.Children.Add(minBtn);
        btnRow.Children.Add(closeBtn);

        var grid = new Grid { Background = new SolidColorBrush(Color.FromRgb(0x2B, 0x2B, 0x2B)) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(_ribbonText, 0);
        Grid.SetColumn(btnRow, 1);
        grid.Children.Add(_ribbonText);
        grid.Children.Add(btnRow);
        // Pressing on the ribbon background drags the ribbon window. DragMove is only valid while
        // the left button is down, hence the state check.
        grid.MouseLeftButtonDown += (_, e) =>
        {
            if (e.ButtonState == MouseButtonState.Pressed) _ribbon?.DragMove();
        };

        // Placed exactly RibbonHeight (30) above the sim at the sim's width, the same geometry
        // GlueRibbonToSim keeps afterwards.
        _ribbon = new Window
        {
            WindowStyle = WindowStyle.None,
            ResizeMode = ResizeMode.NoResize,
            AllowsTransparency = false,
            ShowInTaskbar = false,
            Owner = _main,
            WindowStartupLocation = WindowStartupLocation.Manual,
            Background = new SolidColorBrush(Color.FromRgb(0x2B, 0x2B, 0x2B)),
            Content = grid,
            Width = _sim.Width,
            Height = RibbonHeight,
            Left = _sim.Left,
            Top = _sim.Top - RibbonHeight
        };
        _ribbon.LocationChanged += OnRibbonMoved;
        _ribbon.Show();
    }

    /// <summary>
    /// Moving the ribbon carries the sim so its top sits right under the ribbon's bottom edge.
    /// </summary>
    private static void OnRibbonMoved(object? sender, EventArgs e)
    {
        if (_gluing || _ribbon is null || _sim is null) return;
        _gluing = true;
        _sim.Left = _ribbon.Left;
        _sim.Top = _ribbon.Top + RibbonHeight;
        _gluing = false;
    }

    private static void GlueRibbonToSim()
    {
        if (_gluing || _ribbon is null || _sim is null) return;
        _gluing = true;
        _ribbon.Left = _sim.Left;
        _ribbon.Top = _sim.Top - RibbonHeight;
        _ribbon.Width = _sim.Width;
        _gluing = false;
    }

    /// <summary>
    /// Hides both windows with ShowWindow rather than changing WindowState. On restore it re-glues
    /// the ribbon and refreshes the content, which may have changed while hidden.
    /// </summary>
    private static void SetSimMinimised(bool minimised)
    {
        if (_sim is null || _ribbon is null) return;
        _simMinimised = minimised;
        ShowWindow(new WindowInteropHelper(_sim).Handle, minimised ? SW_HIDE : SW_SHOWNA);
        ShowWindow(new WindowInteropHelper(_ribbon).Handle, minimised ? SW_HIDE : SW_SHOWNA);
        if (_restoreBtn is not null) _restoreBtn.IsEnabled = minimised;
        System.Diagnostics.Trace.WriteLine("[ASPECTSIM] Sim window " + (minimised ? "minimised" : "restored"));
        if (!minimised)
        {
            GlueRibbonToSim();
            RefreshSim();
        }
    }

    // ---- Presets / simulation ------------------------------------------------

    private static void ApplyPreset((string Label, int W, int H) p)
    {
        if (_sim is null || _vm is null) return;
        // Choosing a preset brings a hidden sim back first.
        if (_simMinimised) SetSimMinimised(false);

        _presetLabel = p.Label;
        _simRes = (p.W, p.H);
        // Presets fix the window size and detach the free-resize handler. Otherwise the
        // programmatic resize below would feed a rounded ratio back into ApplySimulation.
        _sim.ResizeMode = ResizeMode.NoResize;
        _sim.SizeChanged -= FreeResizeChanged;

        // Fits the ratio into an 880×520 box. For 16:9, 880/1.778 = 495, so 880×495. For 9:16,
        // 880/0.5625 ≈ 1564 exceeds 520, so the height is 520 and the width 292.5. For 32:9 it is
        // 880×247.5.
        double ratio = (double)p.W / p.H;
        double width = 880;
        double height = width / ratio;
        if (height > 520)
        {
            height = 520;
            width = height * ratio;
        }
        // The 120 floor keeps an extreme ratio from making the window unusably thin.
        _sim.Width = Math.Max(120, width);
        _sim.Height = Math.Max(120, height);
        ApplySimulation(p.W, p.H);
    }

    private static void ApplySimulation(int w, int h)
    {
        // A repeat resolution is ignored, for example clicking the current preset again or
        // free-resize events that round to the same size.
        if (_sim is null || _vm is null || (w, h) == _lastApplied) return;

        _lastApplied = (w, h);
        // Ratio and canvas are written together, then web browsers are resized and panels
        // refreshed, the same sequence CloseInternal uses when restoring.
        _vm.AudienceAspectRatio = (double)w / h;
        _vm.HarnessRenderer.AudienceCanvasSize = (w, h);
        _vm.HarnessResizeWebBrowsers();
        _vm.HarnessRefreshPanels();
        // The sim's own renderer gets the same canvas so its output is laid out like the
        // switcher's.
        if (_simRenderer is not null) _simRenderer.AudienceCanvasSize = (w, h);
        RefreshSim();
    }

    /// <summary>
    /// Removing before adding keeps the handler single when the button is clicked twice. Nothing is
    /// applied until the first size change.
    /// </summary>
    private static void EnableFreeResize()
    {
        if (_sim is null) return;
        _presetLabel = "free";
        _sim.ResizeMode = ResizeMode.CanResizeWithGrip;
        _sim.SizeChanged -= FreeResizeChanged;
        _sim.SizeChanged += FreeResizeChanged;
        UpdateInfo();
    }

    private static void FreeResizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (_sim is null) return;
        double w = _sim.ActualWidth, h = _sim.ActualHeight;
        // Ignores near-zero sizes that would give an extreme ratio.
        if (w < 40 || h < 40) return;
        // The shorter side is normalised to 1080. A 900×400 window gives 1080·900/400 = 2430, so
        // (2430,1080); a 400×900 window gives (1080,2430).
        _simRes = w >= h
            ? ((int)Math.Round(1080 * w / h), 1080)
            : (1080, (int)Math.Round(1080 * h / w));
        ApplySimulation(_simRes.W, _simRes.H);
    }

    private static void RefreshSim()
    {
        if (_sim is null || _vm is null) return;
        // Pushes the current live slot and fade-to-black state, plus timer and speaker notes, so
        // the sim shows what the audience would see right now.
        _sim.UpdateContent(_vm.LiveSlot, _vm.IsFtbActive);
        _vm.PushTimerToOutputWindow();
        _vm.PushSpeakerNotesToOutputWindow();
        UpdateInfo();
    }

    private static void UpdateInfo()
    {
        if (_info is null || _sim is null) return;
        // Guards the division; a zero height shows ratio 0.
        double ratio = _simRes.H > 0 ? (double)_simRes.W / _simRes.H : 0;
        var web = _vm?.HarnessWebDims() ?? (0, 0);
        if (_ribbonText is not null)
        {
            _ribbonText.Text =
                $"SIM AUDIENCE OUTPUT — {_presetLabel}  ·  {_simRes.W}×{_simRes.H}  ·  " +
                $"ratio {ratio:F3}   (drag to move)";
        }
        // SlotIndex is zero-based, so it is shown one-based, or "none" with nothing live.
        string liveSlot = _vm?.LiveSlot is not null ? (_vm.LiveSlot.SlotIndex + 1).ToString() : "none";
        _info.Text =
            $"SIM  {_simRes.W}×{_simRes.H} · {_presetLabel} · ratio {ratio:F3} · window {_sim.ActualWidth:F0}×{_sim.ActualHeight:F0} · " +
            $"WebView {web.Item1}×{web.Item2} · live slot {liveSlot}{((_vm?.IsFtbActive ?? false) ? " · FTB" : "")}";
        // Every info refresh also rebuilds the fit readout, on top of the timer's.
        UpdateFit();
    }

    private static void HookLiveSync()
    {
        if (_vm is null || _syncHooked) return;
        _vm.PropertyChanged += OnVmChanged;
        _syncHooked = true;
    }

    /// <summary>
    /// Safety: if a real audience display appears while the harness is open,
    /// tear it down on the UI thread — otherwise Close() would write the
    /// synthetic preset into the ratio/canvas that the real projector path
    /// now owns.
    /// </summary>
    private static void OnVmChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only a secondary display becoming present matters here; all other property changes are
        // ignored.
        if (e.PropertyName != nameof(MainViewModel.HasSecondaryDisplay)) return;
        if (_vm?.HasSecondaryDisplay != true) return;
        System.Diagnostics.Trace.WriteLine("[ASPECTSIM] Audience display connected — closing the harness");
        // Queued on the UI thread without restoring, because the display-change path now owns
        // ratio and canvas. If the panel is already gone, nothing is queued.
        _panel?.Dispatcher.BeginInvoke(() => CloseInternal(restoreRealState: false));
    }

    // ---- Windows 11 minimum fit readout + small-screen / normal switch ------

    /// <summary>
    /// Live readout of every app window's SIZE against Windows 11's minimum
    /// (1280 x 720; 1280 x 672 usable under the taskbar).
    /// </summary>
    private const double Win11MinW = 1280, Win11MinH = 720,
        Win11TaskbarH = 48, RibbonHeight = 30;

    private static void UpdateFit()
    {
        if (_fitList is null || _main is null) return;
        try
        {
            // Rebuilt from scratch on every call, so closed windows simply drop out.
            _fitList.Children.Clear();
            // The main window is always listed first, under a fixed label.
            AddWindowBlock("DralaFen", _main.ActualWidth, _main.ActualHeight);
            foreach (Window w in Application.Current.Windows)
            {
                // Harness windows, any OutputWindow and hidden windows are left out, so only
                // visible app windows are measured.
                if (w == _main || w == _panel || w == _sim || w == _ribbon
                    || w is OutputWindow || !w.IsVisible) continue;
                // The label comes from the type name: every "Window" and "Dialog" is removed, then
                // a space is put before each capital that follows a lowercase letter. For example,
                // SlotEditorDialog becomes "Slot Editor".
                string name = Regex.Replace(w.GetType().Name.Replace("Window", "")
                    .Replace("Dialog", ""), "(?<=[a-z])([A-Z])", " $1").Trim();
                AddWindowBlock(name, w.ActualWidth, w.ActualHeight);
            }
        }
        catch (Exception ex)
        {
            // Only the exception type is traced. The list may be left partly built, and the next
            // tick tries again.
            System.Diagnostics.Trace.WriteLine($"[ASPECTSIM] fit readout unavailable: {ex.GetType().Name}");
        }
    }

    private static void AddWindowBlock(string name, double w, double h)
    {
        if (_fitList is null) return;
        // 720 − 48 = 672, the usable height under the taskbar.
        double usable = Win11MinH - Win11TaskbarH;
        double dW = w - Win11MinW, dH = h - usable;
        // Green only when the window is no larger than 1280×672, within half a pixel. For
        // 1300×700, dW = 20 and dH = 28, so the band reads "20 too wide — 28 too tall".
        bool fits = dW <= 0.5 && dH <= 0.5;

        // Name/size strip, then the verdict band, tinted green when at or
        // above the 1280 x 672 usable minimum, red when under it with the
        // missing amount in each axis.
        var header = new Grid { Margin = new Thickness(0, 6, 0, 3) };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var nameText = new TextBlock
        {
            Text = name, Foreground = Brushes.Silver, FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center
        };
        var sizeText = new TextBlock
        {
            Text = $"{w:F0} × {h:F0}", Foreground = Brushes.White, FontSize = 13,
            FontWeight = FontWeights.SemiBold
        };
        Grid.SetColumn(nameText, 0);
        Grid.SetColumn(sizeText, 1);
        header.Children.Add(nameText);
        header.Children.Add(sizeText);
        _fitList.Children.Add(header);

        var block = new Border
        {
            Background = new SolidColorBrush(fits
                ? Color.FromRgb(0x1E, 0x7A, 0x3C) : Color.FromRgb(0x9E, 0x2B, 0x25)),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(10, 5, 10, 5),
            Child = new TextBlock
            {
                Text = fits
                    ? "fits the Windows 11 minimum (1280 × 672)"
                    : "over the Windows 11 minimum"
                      + (dW > 0.5 ? $" — {dW:F0} too wide" : "")
                      + (dH > 0.5 ? $" — {dH:F0} too tall" : ""),
                Foreground = Brushes.White, FontSize = 11, FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap, HorizontalAlignment = HorizontalAlignment.Center
            }
        };
        _fitList.Children.Add(block);
    }

    private static void Close() => CloseInternal(restoreRealState: true);

    /// <summary>Release the harness (its output connection and its simulated
    /// aspect). With <paramref name="restoreRealState"/> false — when a real
    /// audience display appears — no real state is restored: that path has
    /// already written the real aspect and canvas, so restoring the saved
    /// values here would clobber them with stale ones.</summary>
    private static void CloseInternal(bool restoreRealState)
    {
        // Later calls return here, including the one fired by panel.Close() below.
        if (_closing) return;
        _closing = true;

        if (_vm is not null)
        {
            if (_syncHooked) { _vm.PropertyChanged -= OnVmChanged; _syncHooked = false; }
            // The mirror is detached first, so the output pipeline stops driving the sim before it
            // closes.
            _vm.HarnessMirror = null;
        }
        // Fields are swapped to locals and nulled before any window closes, so IsOpen is already
        // false and any handler that fires during closing finds nulls and returns.
        var panel = _panel; _panel = null;
        var sim = _sim; _sim = null;
        var ribbon = _ribbon; _ribbon = null;
        _simRenderer = null;
        // The ribbon handler is unhooked before the ribbon closes.
        if (ribbon is not null) ribbon.LocationChanged -= OnRibbonMoved;
        _ribbonText = null;
        _restoreBtn = null;
        _simMinimised = false;
        if (_fitTimer is not null) { _fitTimer.Stop(); _fitTimer = null; }
        // With _main and _fitList null, a queued UpdateFit or UpdateClampButton returns at once.
        _fit = null; _fitList = null; _main = null;
        // Each close is wrapped on its own so a failure in one still lets the others close.
        try { ribbon?.Close(); } catch { }
        try { sim?.Close(); } catch { }
        try { panel?.Close(); } catch { }

        // Restore the state the operator had BEFORE the harness opened: the
        // saved ratio AND the exact audience canvas, so a rehearsal can't
        // leave the switcher stuck on a sim preset. Skipped when a real
        // display appeared mid-session — the projector path owns state then.
        if (_vm is not null && restoreRealState)
        {
            _vm.AudienceAspectRatio = _origRatio;
            // The sim renderer is gone, so only HarnessRenderer gets the saved canvas back.
            _vm.HarnessRenderer.AudienceCanvasSize = _origCanvas;
            _vm.HarnessResizeWebBrowsers();
            _vm.HarnessRefreshPanels();
            System.Diagnostics.Trace.WriteLine(
                $"[ASPECTSIM] Restored real audience state ratio={_origRatio:F4}, " +
                $"canvas={_origCanvas.W}×{_origCanvas.H}");
        }
        else if (_vm is not null)
        {
            System.Diagnostics.Trace.WriteLine("[ASPECTSIM] Skipped restore — the display-change path already set the real aspect/canvas from the connected monitor");
        }
        // _vm is cleared and _closing reset last, so a later Open starts from a clean slate.
        _vm = null;
        _closing = false;
        System.Diagnostics.Trace.WriteLine("[ASPECTSIM] Harness closed");
    }
}
