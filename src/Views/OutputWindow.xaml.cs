/*
 * Shows the audience-facing picture for an input slot and keeps it in step with switches, fades,
 * fade-to-black and text overlays. UpdateContent, UpdateContentFaded and
 * UpdateContentWithSwitchTransition all swap content through SetOutputContent. SetOutputContent
 * chooses black for audio, a VisualBrush wrapper around a live media element, unchanged content
 * for a failed video slide, or the renderer's element. A shared fade generation counter lets any
 * later update or HideOutput supersede a fade still in progress, and every swap resets the
 * FtbOverlay opacity afterwards. Much of the code traces lifecycle, layout and per-frame paint
 * state, and SourceInitialized turns off DWM transitions on the window handle.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using DralaFen.App.Models;
using DralaFen.App.Services;

namespace DralaFen.App.Views;

public partial class OutputWindow : Window
{
    /// <summary>
    /// Win32 values passed to the P/Invoke calls in the SourceInitialized handler: the DWM
    /// attribute that turns off window transitions, and the ShowWindow hide command.
    /// </summary>
    private const int DWMWA_TRANSITIONS_FORCEDISABLED = 3;
    private const int SW_HIDE = 0;

    /// <summary>
    /// Returns an HRESULT, which is only written to the trace and never checked.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int attrValue, int attrSize);

    /// <summary>
    /// Used only to read back the attribute just set, so the trace can show whether DWM accepted
    /// it.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("dwmapi.dll")]
    private static extern int DwmGetWindowAttribute(IntPtr hwnd, int attr, out int attrValue, int attrSize);

    /// <summary>
    /// The return value reports whether the window was visible before the call, not whether the
    /// call succeeded.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    /// <summary>
    /// Injected through the constructor; supplies rendered slot elements, switch covers and video
    /// transforms.
    /// </summary>
    private readonly MediaRendererService _renderer;
    private SwitchTransitionRunner _switchTransition;
    /// <summary>
    /// Counts window layout passes since construction or since the last ResetLayoutUpdatedLog. It
    /// keeps growing after 10, but only passes 1 to 10 are logged.
    /// </summary>
    private int _layoutUpdatedCount;
    /// <summary>
    /// Gates the paint trace. It is never stopped, so once 500 ms have passed, each rendering
    /// callback returns early until BeginPaintTracking restarts it.
    /// </summary>
    private readonly System.Diagnostics.Stopwatch _paintTrack = new();
    /// <summary>
    /// Frame number shown in the paint trace; BeginPaintTracking resets it to zero.
    /// </summary>
    private int _paintFrameCount;
    /// <summary>
    /// Fade token. Each UpdateContentFaded call and each CancelPendingFade call raises it, and a
    /// fade-out completion acts only if the value it captured is still current.
    /// </summary>
    private int _fadeGeneration;

    /// <summary>
    /// Order matters here: named XAML elements such as TransitionCoverHost and OutputContent exist
    /// only after InitializeComponent, and every handler is attached before the first Show so no
    /// event is missed.
    /// </summary>
    public OutputWindow(MediaRendererService renderer)
    {
        // Runs before InitializeComponent, so it logs the Window defaults and writes a literal for
        // OutputContent, which cannot be read yet.
        System.Diagnostics.Trace.WriteLine(
            $"[OUTPUT] Constructor entry: " +
            $"Visibility={Visibility}, IsVisible={IsVisible}, " +
            $"Top={Top:F0}, Left={Left:F0}, Width={Width:F0}, Height={Height:F0}, " +
            $"OutputContent=not yet initialized; " +
            $"timestamp={DateTime.Now:HH:mm:ss.fff}"
        );
        _renderer = renderer;
        // Creates the named elements, including OutputContent, FtbOverlay, OutputFillBorder and
        // the overlay text blocks, that all later code reads.
        InitializeComponent();

        // Switch-transition runner, built once over the cover host and reused
        // for every switch.
        _switchTransition = new SwitchTransitionRunner(TransitionCoverHost, "Output window");

        // Parked off every monitor before the first Show, so the window is live from launch
        // without covering the operator's screen; Display Active moves it onto the audience
        // monitor.
        new DisplayService().MoveOffScreen(this);

        // Diagnostic: confirm xaml values after InitializeComponent.
        System.Diagnostics.Trace.WriteLine(
            $"[PAINT] OutputWindow constructed: " +
            $"Window.Background={(Background as SolidColorBrush)?.Color.ToString() ?? Background?.GetType().Name ?? "null"}, " +
            $"OutputRootGrid.Background={(OutputRootGrid.Background as SolidColorBrush)?.Color.ToString() ?? OutputRootGrid.Background?.GetType().Name ?? "null"}, " +
            $"ContentBorder.Background=Black(XAML-static); " +
            $"timestamp={DateTime.Now:HH:mm:ss.fff}"
        );

        // Diagnostic: paint tracking. CompositionTarget.Rendering fires on every
        // composition pass; the handler does nothing unless BeginPaintTracking
        // opened the 500ms tracking window. Unsubscribed when the window closes.
        CompositionTarget.Rendering += OnCompositionTargetRendering;

        // Diagnostic: log after InitializeComponent (default xaml values).
        System.Diagnostics.Trace.WriteLine(
            $"[OUTPUT] After InitializeComponent: " +
            $"Visibility={Visibility}, IsVisible={IsVisible}, " +
            $"Top={Top:F0}, Left={Left:F0}, Width={Width:F0}, Height={Height:F0}, " +
            $"OutputContent.Content={OutputContent.Content?.GetType().Name ?? "null"}; " +
            $"timestamp={DateTime.Now:HH:mm:ss.fff}"
        );

        // Logs when the window is first laid out and ready, with its position and current content.
        Loaded += (_, _) =>
        {
            System.Diagnostics.Trace.WriteLine(
                $"[OUTPUT] Loaded: " +
                $"Visibility={Visibility}, IsVisible={IsVisible}, " +
                $"Top={Top:F0}, Left={Left:F0}, Width={Width:F0}, Height={Height:F0}, " +
                $"OutputContent.Content={OutputContent.Content?.GetType().Name ?? "null"}; " +
                $"timestamp={DateTime.Now:HH:mm:ss.fff}"
            );
        };

        // Diagnostic: ContentRendered fires after the first real paint; logged once.
        var contentRenderedFired = false;
        // The guard flag is a local captured by this lambda, so the once-only rule lives with this
        // window instance and needs no field.
        ContentRendered += (_, _) =>
        {
            if (contentRenderedFired) return;
            contentRenderedFired = true;
            System.Diagnostics.Trace.WriteLine(
                $"[OUTPUT] ContentRendered (first): " +
                $"Visibility={Visibility}, IsVisible={IsVisible}, " +
                $"Top={Top:F0}, Left={Left:F0}, Width={Width:F0}, Height={Height:F0}, " +
                $"OutputContent.Content={OutputContent.Content?.GetType().Name ?? "null"}; " +
                $"timestamp={DateTime.Now:HH:mm:ss.fff}"
            );
        };

        // Logs every visibility flip, including those caused by HideOutput setting Visibility to
        // Hidden.
        IsVisibleChanged += (_, e) =>
        {
            System.Diagnostics.Trace.WriteLine(
                $"[OUTPUT] IsVisibleChanged: IsVisible={e.OldValue}→{e.NewValue}, " +
                $"Visibility={Visibility}, " +
                $"Top={Top:F0}, Left={Left:F0}, Width={Width:F0}, Height={Height:F0}, " +
                $"OutputContent.Content={OutputContent.Content?.GetType().Name ?? "null"}; " +
                $"timestamp={DateTime.Now:HH:mm:ss.fff}"
            );
        };

        // Activation and deactivation are traced only to show focus changes next to visibility.
        Activated += (_, _) =>
        {
            System.Diagnostics.Trace.WriteLine(
                $"[OUTPUT] Activated: IsVisible={IsVisible}; " +
                $"timestamp={DateTime.Now:HH:mm:ss.fff}"
            );
        };

        Deactivated += (_, _) =>
        {
            System.Diagnostics.Trace.WriteLine(
                $"[OUTPUT] Deactivated: IsVisible={IsVisible}; " +
                $"timestamp={DateTime.Now:HH:mm:ss.fff}"
            );
        };

        // Closing is logged as it starts. The Closed handler below does the cleanup.
        Closing += (_, _) =>
        {
            System.Diagnostics.Trace.WriteLine($"[OUTPUT] Closing: timestamp={DateTime.Now:HH:mm:ss.fff}");
        };

        // Runs once the window is gone. Removing the static Rendering subscription also drops the
        // reference that CompositionTarget holds to this window.
        Closed += (_, _) =>
        {
            // Unsubscribe the [PAINT] composition handler so a closed window
            // never traces again.
            CompositionTarget.Rendering -= OnCompositionTargetRendering;
            System.Diagnostics.Trace.WriteLine($"[OUTPUT] Closed: timestamp={DateTime.Now:HH:mm:ss.fff}");
        };

        // Logs every move, including the move from the off-screen park onto a monitor.
        LocationChanged += (_, _) =>
        {
            System.Diagnostics.Trace.WriteLine(
                $"[OUTPUT] LocationChanged: Top={Top:F0}, Left={Left:F0}, IsVisible={IsVisible}; " +
                $"timestamp={DateTime.Now:HH:mm:ss.fff}"
            );
        };

        // e.NewSize is the new size, while ActualWidth and ActualHeight are logged alongside it
        // for comparison.
        SizeChanged += (_, e) =>
        {
            System.Diagnostics.Trace.WriteLine(
                $"[OUTPUT] SizeChanged: Width={e.NewSize.Width:F0}, Height={e.NewSize.Height:F0}, " +
                $"ActualWidth={ActualWidth:F0}, ActualHeight={ActualHeight:F0}, IsVisible={IsVisible}; " +
                $"timestamp={DateTime.Now:HH:mm:ss.fff}"
            );
        };

        // DWM transitions off + SW_HIDE in the SourceInitialized handler.
        SourceInitialized += (_, _) =>
        {
            // The handle is valid here because SourceInitialized fires once the HWND has been
            // created.
            var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            System.Diagnostics.Trace.WriteLine(
                $"[OUTPUT] SourceInitialized: HWND={hwnd:X}; " +
                $"timestamp={DateTime.Now:HH:mm:ss.fff}"
            );

            // Disable DWM fade/slide transitions for this window.
            int disableTransitions = 1;
            // Passes the address of an int holding 1. sizeof(int) is 4 bytes, the size DWM expects
            // for this BOOL-valued attribute.
            var dwmHr = DwmSetWindowAttribute(hwnd, DWMWA_TRANSITIONS_FORCEDISABLED, ref disableTransitions, sizeof(int));
            int verified;
            // The return value of the read-back is ignored; only the verified value goes into the
            // trace.
            DwmGetWindowAttribute(hwnd, DWMWA_TRANSITIONS_FORCEDISABLED, out verified, sizeof(int));
            System.Diagnostics.Trace.WriteLine(
                $"[PAINT] SourceInitialized: DwmSetWindowAttribute DWMWA_TRANSITIONS_FORCEDISABLED=1 " +
                $"hr=0x{dwmHr:X8}, verified={verified} (expected 1); " +
                $"timestamp={DateTime.Now:HH:mm:ss.fff}"
            );

            // SourceInitialized fires inside Show(), before WPF issues its own
            // initial ShowWindow, so this ShowWindow(SW_HIDE) returns False
            // ("was not previously visible"). That result is expected: WPF's own
            // ShowWindow runs immediately afterwards and overrides this hide.
            var showResult = ShowWindow(hwnd, SW_HIDE);
            System.Diagnostics.Trace.WriteLine(
                $"[PAINT] SourceInitialized: ShowWindow(SW_HIDE) returned={showResult} " +
                $"(nonzero means the window WAS visible before this call; False here is CORRECT — " +
                $"SourceInitialized runs inside Show(), before WPF's own ShowWindow, so this hide is " +
                $"overwritten and the window is WS_VISIBLE from launch at the parked position), " +
                $"IsVisible={IsVisible}; " +
                $"timestamp={DateTime.Now:HH:mm:ss.fff}"
            );

            // Installed here because this is the first point at which the window has an HWND. The
            // null second argument is passed as given.
            DralaFen.App.Services.ModalDingSuppressor.Install(this, null);
        };

        // Logs window-state changes together with the FTB overlay opacity current at that moment.
        StateChanged += (_, _) =>
        {
            System.Diagnostics.Trace.WriteLine(
                $"[PAINT] StateChanged: WindowState={WindowState}, " +
                $"FtbOverlay.Opacity={FtbOverlay.Opacity:F2}; " +
                $"timestamp={DateTime.Now:HH:mm:ss.fff}"
            );
        };

        LayoutUpdated += (_, _) =>
        {
            // Counts every pass, but logs only while the count is at most 10. After a reset,
            // passes 1 to 10 are logged again and the 11th onward are silent.
            _layoutUpdatedCount++;
            if (_layoutUpdatedCount <= 10)
            {
                System.Diagnostics.Trace.WriteLine(
                    $"[OUTPUT] Window.LayoutUpdated #{_layoutUpdatedCount}: " +
                    $"ActualWidth={ActualWidth:F0}, ActualHeight={ActualHeight:F0}; " +
                    $"timestamp={DateTime.Now:HH:mm:ss.fff}"
                );
            }
        };
    }

    // Opens a 500ms paint-tracking window for the composition trace.
    public void BeginPaintTracking()
    {
        // Zeroes the frame count so the new tracking window numbers its frames from 1.
        _paintFrameCount = 0;
        // Restart sets elapsed time to zero and starts the stopwatch. Calling it in the middle of
        // a tracking window begins a fresh 500 ms.
        _paintTrack.Restart();
        System.Diagnostics.Trace.WriteLine(
            $"[PAINT] BeginPaintTracking: 500ms paint-tracking window started; " +
            $"timestamp={DateTime.Now:HH:mm:ss.fff}"
        );
    }

    // Resets the LayoutUpdated counter so the next 10 layout passes are logged again.
    public void ResetLayoutUpdatedLog()
    {
        // Only the counter changes; the LayoutUpdated handler itself stays attached for the life
        // of the window.
        _layoutUpdatedCount = 0;
        System.Diagnostics.Trace.WriteLine($"[OUTPUT] LayoutUpdated counter reset; timestamp={DateTime.Now:HH:mm:ss.fff}");
    }

    // Slot → OutputContent.Content.
    public void UpdateContent(InputSlot? slot, bool isFtbActive)
    {
        // Slot numbers in the traces are 1-based (SlotIndex + 1), and a null slot prints as
        // "null".
        System.Diagnostics.Trace.WriteLine(
            $"[PIPELINE] UpdateContent before SetOutputContent: " +
            $"slot={(slot != null ? (object)(slot.SlotIndex + 1) : "null")}, " +
            $"currentContent={OutputContent.Content?.GetType().Name ?? "null"}(#{OutputContent.Content?.GetHashCode():X}); " +
            $"timestamp={DateTime.Now:HH:mm:ss.fff}"
        );
        // Runs before the swap. A fade-out from an earlier UpdateContentFaded then sees a stale
        // generation and cannot overwrite this content, and opacity left half-faded returns to 1.
        CancelPendingFade();
        SetOutputContent(slot);
        System.Diagnostics.Trace.WriteLine(
            $"[PIPELINE] UpdateContent after SetOutputContent: " +
            $"newContent={OutputContent.Content?.GetType().Name ?? "null"}(#{OutputContent.Content?.GetHashCode():X}); " +
            $"timestamp={DateTime.Now:HH:mm:ss.fff}"
        );

        // Clear any prior FTB animation so the opacity write takes effect — a
        // live animation's value otherwise overrides the local value.
        FtbOverlay.BeginAnimation(OpacityProperty, null);
        // The overlay is fully opaque while FTB is active and transparent otherwise, with no
        // animation.
        FtbOverlay.Opacity = isFtbActive ? 1.0 : 0.0;
    }

    /// <summary>
    /// Animates from the current overlay opacity to the target over 500 ms. The default HoldEnd
    /// fill keeps the end value until a content update clears the animation and writes the opacity
    /// directly.
    /// </summary>
    public void AnimateFtb(bool active)
    {
        var anim = new DoubleAnimation(active ? 1.0 : 0.0, TimeSpan.FromMilliseconds(500));
        FtbOverlay.BeginAnimation(OpacityProperty, anim);
    }

    // Covers the outgoing picture, builds the incoming content underneath,
    // then starts the switch transition.
    public void UpdateContentWithSwitchTransition(InputSlot? slot, bool isFtbActive,
        InputSlot? outgoingSlot, SwitchTransitionStyle style, Action? onTerminal)
    {
        // Logs the style and the incoming and outgoing slot numbers, both 1-based.
        System.Diagnostics.Trace.WriteLine(
            $"[TRANS] UpdateContentWithSwitchTransition: style={style}, " +
            $"in=slot{(slot != null ? (object)(slot.SlotIndex + 1) : "null")}, " +
            $"out=slot{(outgoingSlot != null ? (object)(outgoingSlot.SlotIndex + 1) : "null")}, " +
            $"ftb={isFtbActive}; timestamp={DateTime.Now:HH:mm:ss.fff}"
        );
        // Same reason as in UpdateContent: a pending faded swap must not land after this switch.
        CancelPendingFade();
        // Cover of the outgoing picture, handed to the transition runner.
        var outgoingCover = _renderer.BuildSwitchCover(outgoingSlot, OutputContent, forOutput: true);

        // Runs after the cover is built, because the cover call receives OutputContent while it
        // still holds the outgoing picture.
        SetOutputContent(slot);
        FtbOverlay.BeginAnimation(OpacityProperty, null);
        FtbOverlay.Opacity = isFtbActive ? 1.0 : 0.0;

        // Starts only after the incoming content and FTB state are final, so the runner reveals
        // the finished picture. onTerminal is handed to the runner unchanged.
        _switchTransition.Begin(outgoingCover, style, onTerminal);
    }

    // Cancels any running switch transition.
    public void CancelSwitchTransition(string reason = "cancel")
    {
        // Delegates to the runner; the reason string is passed through unchanged.
        _switchTransition.CancelToTerminal(reason);
    }

    // Supersedes any faded switch in progress and restores full content opacity.
    private void CancelPendingFade()
    {
        // Any fade-out completion holding an older captured generation now returns without acting.
        _fadeGeneration++;
        // A held animation value would override the local value, so the animation is cleared
        // before Opacity is set to 1.
        OutputContent.BeginAnimation(OpacityProperty, null);
        OutputContent.Opacity = 1;
    }

    // Choreographed fade: outgoing fades 1→0, content swap, incoming fades 0→1
    public void UpdateContentFaded(InputSlot? slot, bool isFtbActive)
    {
        // Worked example: _fadeGeneration 4 becomes 5 and is captured. If UpdateContent runs
        // during the 250 ms fade-out, the counter reaches 6, so this completion sees 5 ≠ 6 and
        // leaves the newer content alone.
        var fadeGeneration = ++_fadeGeneration;
        var fadeOut = new DoubleAnimation(0, TimeSpan.FromMilliseconds(250));
        // HoldEnd keeps opacity at 0 after the fade-out, so the swap happens on an invisible
        // surface.
        fadeOut.FillBehavior = FillBehavior.HoldEnd;
        fadeOut.Completed += (_, _) =>
        {
            // Only the fade-out completion checks the generation. A fade-in already running is
            // stopped by the animation clear in CancelPendingFade.
            if (fadeGeneration != _fadeGeneration) return;
            // The local value matches the held animation value, so the picture stays hidden while
            // the content and FTB state change.
            OutputContent.Opacity = 0;
            SetOutputContent(slot);
            // As in UpdateContent, any FTB animation is cleared so the direct opacity write takes
            // effect before the fade-in starts.
            FtbOverlay.BeginAnimation(OpacityProperty, null);
            FtbOverlay.Opacity = isFtbActive ? 1.0 : 0.0;
            // Has no From value, so it starts from the current opacity of 0 held by the fade-out.
            var fadeIn = new DoubleAnimation(1, TimeSpan.FromMilliseconds(250));
            fadeIn.FillBehavior = FillBehavior.HoldEnd;
            // The local value is set to 1 to match the held end value, so opacity stays 1 if the
            // animation is later cleared.
            fadeIn.Completed += (_, _) => OutputContent.Opacity = 1;
            OutputContent.BeginAnimation(OpacityProperty, fadeIn);
        };
        // Total choreography is about 500 ms: 250 ms out, then the swap, then 250 ms in.
        OutputContent.BeginAnimation(OpacityProperty, fadeOut);
    }

    // Position, size, and font are percent-based, relative to the window's actual size.
    public void UpdateTimerOverlay(string? text, string? color, bool visible, double posXPercent = 0, double posYPercent = 0, double fontSizePercent = 20, string fontFamily = "Courier New")
    {
        TimerOverlayText.Text = text;
        // Only the exact string "Black" gives black text; null or any other value gives white.
        TimerOverlayText.Foreground = color == "Black" ? Brushes.Black : Brushes.White;
        TimerOverlayText.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;

        // Falls back to a height of 1080 before the window has been laid out (ActualHeight 0), so
        // font size stays sensible early on.
        double refH = ActualHeight > 0 ? ActualHeight : 1080.0;
        // Example: height 1080 at 20% gives 216 px. Any result below 8 px is raised to 8.
        double fSize = Math.Max(8.0, refH * fontSizePercent / 100.0);
        TimerOverlayText.FontSize = fSize;
        TimerOverlayText.FontFamily = FontResolver.Resolve(fontFamily);

        // Offsets use the actual size with no fallback, so before layout they are 0. Example:
        // width 1920 at posX 10 gives dx = 192.
        double dx = ActualWidth * posXPercent / 100.0;
        double dy = ActualHeight * posYPercent / 100.0;
        // A translate transform moves the text from its laid-out position without changing layout.
        TimerOverlayText.RenderTransform = new TranslateTransform(dx, dy);

        System.Diagnostics.Trace.WriteLine(
            $"[TIMER] Timer rendering on target: target=output, " +
            $"container={ActualWidth:F0}×{ActualHeight:F0}, " +
            $"fontSizePercent={fontSizePercent:F1}%, computedFontSize={fSize:F1}px, " +
            $"font={fontFamily}, posX={posXPercent:F1}%, posY={posYPercent:F1}%, " +
            $"offset=({dx:F1},{dy:F1})px");
    }

    // Mirror of UpdateTimerOverlay for the speaker notes — an independent overlay
    // whose default position is 25% of the window height above centre.
    public void UpdateSpeakerNotesOverlay(string? text, string? color, bool visible, double posXPercent = 0, double posYPercent = -25, double fontSizePercent = 5, string fontFamily = "Courier New")
    {
        SpeakerNotesOverlayText.Text = text;
        // Same colour rule as the timer: only "Black" gives black.
        SpeakerNotesOverlayText.Foreground = color == "Black" ? Brushes.Black : Brushes.White;
        SpeakerNotesOverlayText.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;

        // Same 1080 fallback as the timer. Example: 1080 at the default 5% gives 54 px.
        double refH = ActualHeight > 0 ? ActualHeight : 1080.0;
        double fSize = Math.Max(8.0, refH * fontSizePercent / 100.0);
        SpeakerNotesOverlayText.FontSize = fSize;
        SpeakerNotesOverlayText.FontFamily = FontResolver.Resolve(fontFamily);

        // With the default posY of -25 and a height of 1080, dy is -270, moving the notes upward.
        // Unlike the timer overlay, no trace line is written.
        double dx = ActualWidth * posXPercent / 100.0;
        double dy = ActualHeight * posYPercent / 100.0;
        SpeakerNotesOverlayText.RenderTransform = new TranslateTransform(dx, dy);
    }

    // Cancels any running switch transition, clears the content and hides the
    // window for the next Show cycle.
    public void HideOutput()
    {
        // The transition is cancelled first and the fade after it, so neither finishes later and
        // puts content or opacity back on a window that is being hidden.
        _switchTransition.CancelToTerminal("cancel");
        CancelPendingFade();

        System.Diagnostics.Trace.WriteLine(
            $"[PAINT] HideOutput entry: " +
            $"Content={OutputContent.Content?.GetType().Name ?? "null"}(#{OutputContent.Content?.GetHashCode():X}), " +
            $"Window.Background={(Background as SolidColorBrush)?.Color.ToString() ?? "null"}; " +
            $"timestamp={DateTime.Now:HH:mm:ss.fff}"
        );
        System.Diagnostics.Trace.WriteLine(
            $"[PAINT] HideOutput before Content=null: " +
            $"timestamp={DateTime.Now:HH:mm:ss.fff}"
        );
        // Removes the content element from the window's visual tree, including any VisualBrush
        // wrapper around a slot's media element.
        OutputContent.Content = null;
        System.Diagnostics.Trace.WriteLine(
            $"[PAINT] HideOutput after Content=null: " +
            $"timestamp={DateTime.Now:HH:mm:ss.fff}"
        );
        // Hidden, rather than Close, keeps the window and its HWND alive with every constructor
        // handler still attached, ready for the next Show.
        Visibility = Visibility.Hidden;
    }

    // Output-window [PAINT] composition trace: one line per composition pass for
    // up to 500ms after BeginPaintTracking.
    private void OnCompositionTargetRendering(object? sender, EventArgs e)
    {
        // Logs only while tracking runs and at most 500 ms have elapsed; every other frame returns
        // at once.
        if (!_paintTrack.IsRunning || _paintTrack.ElapsedMilliseconds > 500) return;
        _paintFrameCount++;
        System.Diagnostics.Trace.WriteLine(
            $"[PAINT] Rendering frame #{_paintFrameCount}: " +
            $"Content={OutputContent.Content?.GetType().Name ?? "null"}(#{OutputContent.Content?.GetHashCode():X}), " +
            $"Window.Background={(Background as SolidColorBrush)?.Color.ToString() ?? "null"}, " +
            $"IsVisible={IsVisible}; " +
            $"timestamp={DateTime.Now:HH:mm:ss.fff}"
        );
    }

    // Sets a solid background Brush on OutputFillBorder from the slot's fill hex.
    // A missing or unparsable value falls back to black.
    public void SetBackgroundFill(InputSlot? slot)
    {
        // Black is the default used when there is no slot, the hex is blank, or conversion throws.
        var brush = Brushes.Black;
        if (slot != null && !string.IsNullOrWhiteSpace(slot.BackgroundFillHex))
        {
            try
            {
                // ColorConverter accepts forms such as "#RRGGBB", "#AARRGGBB" and named colours.
                // Invalid text throws, and the catch below keeps the black default.
                brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(slot.BackgroundFillHex)!);
            }
            catch
            {
            }
        }
        // Applied to every call, including a null slot, which resets the fill to black.
        OutputFillBorder.Background = brush;
    }

    /// <summary>
    /// CallerMemberName fills caller with the calling method's name, such as "UpdateContent", for
    /// the traces.
    /// </summary>
    private void SetOutputContent(InputSlot? slot,
        [System.Runtime.CompilerServices.CallerMemberName] string caller = "")
    {
        // The fill is set before any branch, so it changes even when a later branch returns early
        // or keeps the old content.
        SetBackgroundFill(slot);
        System.Diagnostics.Trace.WriteLine(
            $"[OUTPUT] SetOutputContent entry: caller={caller}, " +
            $"slot={(slot != null ? (object)(slot.SlotIndex + 1) : "null")}, " +
            $"slotType={slot?.Type.ToString() ?? "null"}, " +
            $"OutputContent.Content={OutputContent.Content?.GetType().Name ?? "null"}, " +
            $"IsVisible={IsVisible}, Top={Top:F0}, Left={Left:F0}, Width={Width:F0}, Height={Height:F0}; " +
            $"timestamp={DateTime.Now:HH:mm:ss.fff}"
        );
        System.Diagnostics.Trace.WriteLine(
            $"[PIPELINE] SetOutputContent entry: caller={caller}, " +
            $"slot={(slot != null ? (object)(slot.SlotIndex + 1) : "null")}, " +
            $"currentContent={OutputContent.Content?.GetType().Name ?? "null"}(#{OutputContent.Content?.GetHashCode():X}); " +
            $"timestamp={DateTime.Now:HH:mm:ss.fff}"
        );

        // Audio slots have no image content on Output window.
        if (slot?.Type == InputType.Audio)
        {
            // A fresh black Border is built on each call; the audience sees black while the audio
            // is handled elsewhere.
            OutputContent.Content = new Border { Background = Brushes.Black };
            System.Diagnostics.Trace.WriteLine(
                $"[OUTPUT] SetOutputContent exit (audio — black audience, operator ME keeps playing); " +
                $"timestamp={DateTime.Now:HH:mm:ss.fff}"
            );
            return;
        }

        // Assign a Rectangle(VisualBrush) wrapper rather than the MediaElement itself:
        // a MediaElement has a single Parent slot, so assigning it here would steal
        // it from the operator's view. The VisualBrush renders it without reparenting.
        if (slot?.ActiveMediaElement != null && !slot.HasLoadFailed)
        {
            // The trace labels any type other than Video as "FolderVideo", whatever the slot's
            // real type.
            int mediaHash = slot.ActiveMediaElement.GetHashCode();
            string videoType = slot.Type == InputType.Video ? "Video" : "FolderVideo";
            System.Diagnostics.Trace.WriteLine(
                $"[VTRACE] {DateTime.Now:HH:mm:ss.fff} | slot={slot.SlotIndex + 1} | type={videoType} | id=#{mediaHash:X} | surface=Output window | SetOutputContent-VIDEO-ASSIGN" +
                $" | IsMediaReady={slot.IsMediaReady}, IsVideoPlaying={slot.IsVideoPlaying}," +
                $" pos={slot.ActiveMediaElement.Position.TotalSeconds:F3}, VideoPosition={slot.VideoPosition:F3}");
            // Uniform stretch keeps the video's aspect ratio inside the rectangle, letterboxing
            // where the shapes differ.
            var brush = new System.Windows.Media.VisualBrush
            {
                Visual = slot.ActiveMediaElement,
                Stretch = System.Windows.Media.Stretch.Uniform
            };
            var content = new System.Windows.Shapes.Rectangle
            {
                Fill = brush
            };
            // The renderer applies the slot's output transforms to the wrapper rectangle rather
            // than to the shared media element.
            _renderer.ApplyVideoOutputTransforms(content, slot);
            System.Diagnostics.Trace.WriteLine(
                $"[OUTPUT] SetOutputContent: assigning Rectangle(VisualBrush) for video; " +
                $"timestamp={DateTime.Now:HH:mm:ss.fff}"
            );
            System.Diagnostics.Trace.WriteLine(
                $"[PIPELINE] SetOutputContent before content assignment (video): " +
                $"element={content.GetType().Name}(#{content.GetHashCode():X}), " +
                $"RenderTransform={content.RenderTransform?.ToString() ?? "none"}, " +
                $"Clip={content.Clip?.GetType().Name ?? "none"}; " +
                $"timestamp={DateTime.Now:HH:mm:ss.fff}"
            );
            OutputContent.Content = content;
            System.Diagnostics.Trace.WriteLine(
                $"[PIPELINE] SetOutputContent after content assignment (video): " +
                $"timestamp={DateTime.Now:HH:mm:ss.fff}"
            );
            // One-shot trace: the handler removes itself on the first layout pass, so only the
            // wrapper's first measured size is logged. It is declared null first so the lambda can
            // refer to itself.
            int hashV = content.GetHashCode();
            EventHandler? handlerV = null;
            handlerV = (_, _) =>
            {
                System.Diagnostics.Trace.WriteLine(
                    $"[PIPELINE] element.LayoutUpdated (video): " +
                    $"element=#{hashV:X}, " +
                    $"ActualWidth={content.ActualWidth:F0}, ActualHeight={content.ActualHeight:F0}, " +
                    $"RenderTransform={content.RenderTransform?.ToString() ?? "none"}; " +
                    $"timestamp={DateTime.Now:HH:mm:ss.fff}"
                );
                content.LayoutUpdated -= handlerV;
            };
            content.LayoutUpdated += handlerV;
            System.Diagnostics.Trace.WriteLine(
                $"[OUTPUT] SetOutputContent exit (video): " +
                $"OutputContent.Content={OutputContent.Content?.GetType().Name ?? "null"}; " +
                $"timestamp={DateTime.Now:HH:mm:ss.fff}"
            );
            return;
        }

        // A Video / FolderVideo slot whose current slide is marked as failed
        // leaves the Output window's content unchanged.
        if ((slot?.Type == InputType.Video || slot?.Type == InputType.FolderVideo)
            && slot.FailedSlideIndices != null
            && slot.FailedSlideIndices.Contains(slot.CurrentSlideIndex + 1))
        {
            // Reached only when there is no usable media element. The +1 means FailedSlideIndices
            // holds 1-based numbers: CurrentSlideIndex 2 is looked up as 3. The fill set above has
            // still changed.
            System.Diagnostics.Trace.WriteLine(
                $"[OUTPUT] SetOutputContent exit ({slot.Type} failed slide — content preserved, no change); " +
                $"timestamp={DateTime.Now:HH:mm:ss.fff}"
            );
            return;
        }

        // RenderSlot receives the slot as is, which may be null.
        var element = _renderer.RenderSlot(slot);
        // The audience-facing window never shows the placeholder or a missing-file
        // marker; it shows pure black instead.
        if (element is PlaceholderBorder || (slot != null && slot.IsMissingFile))
        {
            // Both the placeholder element and a missing file end in the same black Border.
            System.Diagnostics.Trace.WriteLine(
                $"[OUTPUT] SetOutputContent: placeholder suppressed on audience output → pure black " +
                $"(marker={element is PlaceholderBorder}, missing={slot?.IsMissingFile ?? false}); " +
                $"timestamp={DateTime.Now:HH:mm:ss.fff}"
            );
            OutputContent.Content = new Border { Background = Brushes.Black };
            return;
        }
        System.Diagnostics.Trace.WriteLine(
            $"[OUTPUT] SetOutputContent: assigning {element?.GetType().Name ?? "null"} from RenderSlot; " +
            $"timestamp={DateTime.Now:HH:mm:ss.fff}"
        );
        System.Diagnostics.Trace.WriteLine(
            $"[PIPELINE] SetOutputContent before content assignment: " +
            $"element={element?.GetType().Name ?? "null"}(#{element?.GetHashCode():X}), " +
            $"RenderTransform={element?.RenderTransform?.ToString() ?? "none"}, " +
            $"Clip={element?.Clip?.GetType().Name ?? "none"}; " +
            $"timestamp={DateTime.Now:HH:mm:ss.fff}"
        );
        // Any element, including null, returned by RenderSlot becomes the new content.
        OutputContent.Content = element;
        System.Diagnostics.Trace.WriteLine(
            $"[PIPELINE] SetOutputContent after content assignment: " +
            $"timestamp={DateTime.Now:HH:mm:ss.fff}"
        );
        {
            // If the element is null or not a FrameworkElement, no handler is attached and hashFe
            // stays 0.
            var fe = element as FrameworkElement;
            int hashFe = fe?.GetHashCode() ?? 0;
            EventHandler? handlerFe = null;
            handlerFe = (_, _) =>
            {
                System.Diagnostics.Trace.WriteLine(
                    $"[PIPELINE] element.LayoutUpdated: " +
                    $"element={fe!.GetType().Name}(#{hashFe:X}), " +
                    $"ActualWidth={fe.ActualWidth:F0}, ActualHeight={fe.ActualHeight:F0}, " +
                    $"RenderTransform={fe.RenderTransform?.ToString() ?? "none"}; " +
                    $"timestamp={DateTime.Now:HH:mm:ss.fff}"
                );
                // Detaches after the first layout pass, just like the one-shot video handler
                // above.
                fe.LayoutUpdated -= handlerFe;
            };
            if (fe != null) fe.LayoutUpdated += handlerFe;
        }
        // Traces the type of the content actually assigned, for comparison with the entry trace.
        System.Diagnostics.Trace.WriteLine(
            $"[OUTPUT] SetOutputContent exit: " +
            $"OutputContent.Content={OutputContent.Content?.GetType().Name ?? "null"}; " +
            $"timestamp={DateTime.Now:HH:mm:ss.fff}"
        );
    }
}
