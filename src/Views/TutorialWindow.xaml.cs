using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
namespace DralaFen.App.Views;
/// <summary>
/// Tutorial popup — 8 slides, each a looping clip shown through the slide host with a headline and subtext
/// underneath. Bottom: back/forward buttons and a dot strip. Headline and subtext sizes derive from the card width
/// (headline = width × 0.0174, subtext = width × 0.014), each floored at 11px. The window is kept inside the work area.
/// Teardown: unhook events and dispose the slide host.
/// </summary>
public partial class TutorialWindow : Window
{
    /// <summary>
    /// The order here is the slide order. Index i drives host.Load(i) and dot i, and SlideCount (8)
    /// sizes both the host and the dot strip.
    /// </summary>
    private static readonly (string Headline, string Sub)[] Slides =
    {
        ("Drop In Anything — Even Folders", "Images, audio, video, PDF and PowerPoint — every file becomes a tile, in order."),
        ("Some Inputs Are Built In", "Browse the web or make colored holding cards within the app."),
        ("Click a Tile to Move It", "Click tiles to move them around — pick up and drag tiles to reorder in the input bar."),
        ("Two Screens, One Show", "You see the controls. The audience sees only what is on DISPLAY."),
        ("Every Panel Has Its Controls", "Play, loop, audio, timer and more — under PREVIEW and under DISPLAY."),
        ("Countdown or Countup", "A timer for your shows, appears over any input."),
        ("Tune Any Input", "Crop, position, scale and more — each input keeps its own settings."),
        ("Use the Desktop as a Holding Slide", "Change the desktop background and hide the taskbar to always have a backup slide when the display is not active."),
    };

    private const double CardWidth = 900;     // the card width that the caption sizing is derived from.
    private const double HeadlineRatio = 0.0174; // headline px per card px → 900 × 0.0174 = 15.66 ≈ 15.7px.
    private const double SubRatio = 0.014;       // sub px per card px → 900 × 0.014 = 12.6px.
    private const double MinFontSize = 11;
    private readonly ITutorialSlideHost _host;
    private readonly bool _showConfirmOnClose; // whether a ✕ dismissal is followed by the close confirm.
    private readonly Border[] _dots;
    private int _index;
    private bool _closing;

    internal static int SlideCount => Slides.Length;

    /// <summary>
    /// Shows the tutorial over <paramref name="owner"/>. Pre-flight: the tutorial only opens if every slide asset is
    /// present and readable; a missing asset logs and does nothing.
    /// Whatever happens, the owner stays untouched: any construction or modal failure is swallowed here and
    /// recorded, so the tutorial can never kill the running app.
    /// </summary>
    internal static void ShowOver(Window owner, bool showConfirmOnClose, string via)
    {
        TutorialWindow? window = null;
        try
        {
            // The host is built and pre-flighted before any window exists, so a missing asset
            // never costs a window.
            var host = new Mp4SlideHost(SlideCount);
            if (!host.CanLoadAll(out var firstMissing))
            {
                // No window owns the host yet, so it is disposed here. Once the window is
                // constructed, its Closed handler disposes it instead.
                host.Dispose();
                Trace.WriteLine($"[TUTORIAL] Skipped — pre-flight failed, first missing asset: {firstMissing ?? "(unnamed)"}. " +
                                "Nothing shown; the app is unaffected.");
                return;
            }
            window = new TutorialWindow(host, showConfirmOnClose) { Owner = owner, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[TUTORIAL] Skipped — the window would not construct: {ex.GetType().Name}: {ex.Message}. " +
                            "The app is unaffected.");
            try { window?.Close(); } catch { /* nothing was shown — disposal happens in Closed, which may not have run */ }
            return;
        }
        var shown = false;
        try
        {
            Trace.WriteLine($"[TUTORIAL] Showing ({via}) — {SlideCount} slides, confirm-on-close={showConfirmOnClose}.");
            window.ShowDialog(); // modal
            shown = true;
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[TUTORIAL] ShowDialog threw and was swallowed: {ex.GetType().Name}: {ex.Message}. " +
                            "The app is unaffected.");
            // A failed ShowDialog returns early, so the close confirm never follows it.
            return;
        }
        // ClosedByGlyph is read only after ShowDialog has returned, so the confirm appears after
        // the tutorial is gone, centred on the owner. Done and host failures leave it false.
        if (shown && showConfirmOnClose && window.ClosedByGlyph)
        {
            try { TutorialClosedDialog.ShowOver(owner); }
            catch (Exception ex) { Trace.WriteLine($"[TUTORIAL] The close confirm threw and was swallowed: {ex.GetType().Name}: {ex.Message}."); }
        }
    }

    /// <summary>True when the user dismissed via ✕ or Alt+F4; false when they clicked Done (the final
    /// slide's forward button) or the host failed — readable by <see cref="ShowOver"/> after ShowDialog returns.</summary>
    internal bool ClosedByGlyph { get; private set; }

    private TutorialWindow(ITutorialSlideHost host, bool showConfirmOnClose)
    {
        InitializeComponent();
        _host = host;
        _showConfirmOnClose = showConfirmOnClose;
        _host.Loop = true;
        // Hooked before the first Load in ApplySlide(0), so a failure on slide 0 also reaches
        // OnHostLoadFailed.
        _host.LoadFailed += OnHostLoadFailed;
        SlideHostPresenter.Content = _host.Visual;
        // This must come before ApplySlide, which resizes and recolours every entry of _dots.
        _dots = BuildDots();
        ApplyCaptionScale();
        ApplySlide(0);
        Loaded += TutorialWindow_Loaded;
        Closing += Window_Closing;
        Closed += TutorialWindow_Closed;
    }

    private void ApplyCaptionScale()
    {
        // headline = card.Width * 0.0174 (900*0.0174 = 15.66 → 15.7px); subtext = card.Width * 0.014 (900*0.014 = 12.6px).
        // Both floored at MinFontSize (11).
        var headlineSize = System.Math.Max(MinFontSize, System.Math.Round(CardWidth * HeadlineRatio, 1));
        var subSize = System.Math.Max(MinFontSize, System.Math.Round(CardWidth * SubRatio, 1));
        HeadlineText.FontSize = headlineSize;
        SubText.FontSize = subSize;
    }

    private Border[] BuildDots()
    {
        var dots = new Border[SlideCount];
        for (var i = 0; i < SlideCount; i++)
        {
            // Height 4 with radius 2 draws a round dot. ApplySlide widens the active one to 14,
            // which turns it into a pill.
            dots[i] = new Border { Height = 4, CornerRadius = new CornerRadius(2), Margin = new Thickness(0, 0, 5, 0), VerticalAlignment = VerticalAlignment.Center };
            DotStrip.Items.Add(dots[i]);
        }
        return dots;
    }

    private void ApplySlide(int index)
    {
        _index = index;
        // The host is hidden across the load, so the previous clip is not on show while the next
        // one loads.
        _host.Hide();
        _host.Load(index);
        _host.Show();
        HeadlineText.Text = Slides[index].Headline;
        SubText.Text = Slides[index].Sub;
        for (var i = 0; i < _dots.Length; i++)
        {
            var active = i == index;
            _dots[i].Width = active ? 14 : 4;
            _dots[i].Background = new SolidColorBrush(active ? Color.FromRgb(0x27, 0xAE, 0x60) : Color.FromRgb(0x2A, 0x2A, 0x2A));
        }
        // Back is disabled on the first slide. On the last slide the forward button reads Done,
        // and NextButton_Click closes the window instead of advancing.
        BackButton.IsEnabled = index > 0;
        NextButton.Content = index == SlideCount - 1 ? "Done" : "Next";
    }

    private void BackButton_Click(object sender, RoutedEventArgs e) { if (_index > 0) ApplySlide(_index - 1); }

    private void NextButton_Click(object sender, RoutedEventArgs e)
    {
        // Done sets _closing before Close, so Window_Closing does not relabel it as an Alt+F4
        // close.
        if (_index < SlideCount - 1) ApplySlide(_index + 1);
        else { Trace.WriteLine($"[TUTORIAL] Closed via Done on slide {_index + 1} of {SlideCount}."); ClosedByGlyph = false; _closing = true; Close(); }
    }

    private void CloseGlyphButton_Click(object sender, RoutedEventArgs e)
    { Trace.WriteLine($"[TUTORIAL] Closed via ✕ on slide {_index + 1} of {SlideCount}."); ClosedByGlyph = true; _closing = true; Close(); }

    private void TutorialWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // ActualWidth is only known after XAML layout.
        try
        {
            ApplyImageAspect();
            DialogFit.ClampHeight(this);
            DialogFit.KeepInsideWorkArea(this);
            // This is subscribed last and only after the layout pass succeeded. The static
            // SystemEvents event would otherwise keep reaching this window, so Closed removes it.
            SystemEvents.DisplaySettingsChanged += OnDisplaySettingsChanged;
        }
        catch (Exception ex)
        {
            // Layout failures here must never become an app-killing exception.
            Trace.WriteLine($"[TUTORIAL] Layout pass threw and was swallowed: {ex.GetType().Name}: {ex.Message}.");
        }
    }

    // The playback area keeps 16:9 by deriving height from width.
    private void ApplyImageAspect()
    {
        var w = ImageArea.ActualWidth;
        // Width is 0 before layout, and the height is left alone then. For example, a width of 800
        // gives a height of 450.
        if (w > 0) ImageArea.Height = System.Math.Round(w * 9.0 / 16.0);
    }

    // Re-clamp the window to the work area when the display configuration changes while the window is
    // open. Deferred through the dispatcher so the new geometry has settled. ApplyImageAspect
    // re-derives ImageArea's height from its width first (the same formula Loaded uses); failures are
    // traced and swallowed because this handler runs outside ShowOver's catch.
    private void OnDisplaySettingsChanged(object sender, EventArgs e)
    {
        Dispatcher.InvokeAsync(() =>
        {
            try { ApplyImageAspect(); DialogFit.ClampHeight(this); DialogFit.KeepInsideWorkArea(this); }
            catch (Exception ex) { Trace.WriteLine($"[TUTORIAL] Display-change re-clamp threw and was swallowed: {ex.GetType().Name}: {ex.Message}."); }
        });
    }

    /// <summary>
    /// Whole host failure — close quietly, like an auto-skip. The _closing gate makes this a no-op once
    /// a close is already underway (Done / ✕ / the failure path itself), and the try/catch covers a Close()
    /// that throws because closing has already begun. The log line distinguishes this close from a user dismissal.
    /// </summary>
    private void OnHostLoadFailed(string reason)
    {
        if (_closing) return;
        Trace.WriteLine($"[TUTORIAL] Skipped — the slide host reported a failure on slide {_index + 1}: {reason}. " +
                        "Closing; the app is unaffected.");
        // Set to false so that ShowOver shows no close confirm after a host failure.
        ClosedByGlyph = false;
        _closing = true;
        try { Close(); }
        catch { /* Closing already initiated — Closed will still fire and dispose. */ }
    }

    private void Window_Closing(object sender, CancelEventArgs e)
    {
        // A close that was not started by Done / ✕ / a host failure (e.g. Alt+F4) is treated as ✕.
        if (_closing) return;
        // _closing is set first, so a host failure raised during this close is ignored by
        // OnHostLoadFailed.
        _closing = true;
        ClosedByGlyph = true;
        Trace.WriteLine($"[TUTORIAL] Closed via Alt+F4 on slide {_index + 1} of {SlideCount} — treated as ✕.");
    }

    // ---- Teardown: unhook events, dispose the slide host. --------------------
    private void TutorialWindow_Closed(object? sender, EventArgs e)
    {
        // Unhooked before disposal, so no later display change or host failure reaches a closed
        // window.
        SystemEvents.DisplaySettingsChanged -= OnDisplaySettingsChanged;
        _host.LoadFailed -= OnHostLoadFailed;
        // This is the only disposal once the window exists. A throwing Dispose is swallowed so
        // that teardown still completes.
        try { _host.Dispose(); }
        catch (Exception ex) { Trace.WriteLine($"[TUTORIAL] Host teardown threw and was swallowed: {ex.GetType().Name}: {ex.Message}."); }
    }
}
