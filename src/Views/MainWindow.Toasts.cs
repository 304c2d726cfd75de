/*
 * Drives the main window's short-lived notifications. These are a monitor-state toast, one shared
 * info toast, an unmute-display toast, and three state toasts that follow view-model flags. Each
 * call to the info toast replaces its text, accent, glyph, button and hold time. Every show path
 * sets the content, fades opacity from 0 to 1 over 200 ms, and starts a timer for that Border
 * whose callback runs the matching dismiss. Each dismiss fades out over 400 ms and collapses the
 * Border when the fade completes. A trigger panel fires each toast from buttons: view-model
 * triggers save the original values once per panel session, and a timer restarted on every press
 * calls TeardownFiredToasts.
 */
namespace DralaFen.App.Views;

using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using DralaFen.App.Models;
using DralaFen.App.Services;
using DralaFen.App.ViewModels;
using InputType = DralaFen.App.Models.InputType;
using WpfColorConverter = System.Windows.Media.ColorConverter;
using WpfFileDialog = Microsoft.Win32.OpenFileDialog;
using WpfKeyEventArgs = System.Windows.Input.KeyEventArgs;

public partial class MainWindow : Window
{
    // Border accents of the info toasts: red for FTB, amber for a warning, green for a good state,
    // grey otherwise.
    private const string InfoToastFtbAccent = "#E74C3C";
    private const string InfoToastAmberAccent = "#F39C12";
    private const string InfoToastGreenAccent = "#27AE60";
    private const string InfoToastDefaultAccent = "#888888";

    /// <summary>
    /// Parses a "#RRGGBB" string into a new SolidColorBrush on every call. ConvertFromString throws
    /// on text it cannot parse, and every caller here passes one of the accent constants.
    /// </summary>
    private static SolidColorBrush Brush(string hex) => new((Color)WpfColorConverter.ConvertFromString(hex));

    /// <summary>
    /// monitorClause becomes the headline and also picks the glyph. A null audioDevice means no
    /// output could be named, and audioMoved picks "changed to" over plain wording. Example:
    /// ("Monitor connected", "Speakers", false, true) gives the headline "Monitor connected | FTB
    /// enabled" and the subtext "Audio output 'Speakers'".
    /// </summary>
    private void ShowMonitorStateToast(string monitorClause, string? audioDevice, bool audioMoved, bool ftbOn)
    {
        string headline = ftbOn ? monitorClause + " | FTB enabled" : monitorClause;
        string audioLine = audioDevice is null
            ? "Audio output unavailable"
            : audioMoved ? $"Audio changed to '{audioDevice}'" : $"Audio output '{audioDevice}'";
        string combined = headline + " | " + audioLine;
        // The log records whether an earlier monitor toast was still visible, and which text is
        // being overwritten, because this Border holds one message at a time.
        SoundTraceService.Log(
            $"MONITORTOAST show '{combined}'  wasVisible={MonitorStateToast.Visibility == Visibility.Visible}" +
            (MonitorStateToast.Visibility == Visibility.Visible
                ? $"  ⤾ replaces '{MonitorStateToastText.Text}' (monitor-overwrites-monitor, by design)"
                : "") +
            "  accent=" + (ftbOn ? "red/FTB" : "green"));
        MonitorStateToastText.Text = headline;
        MonitorStateToastSubtext.Text = audioLine;
        // The check is case-sensitive, so "Monitor disconnected" selects the crossed-out monitor.
        // Both monitor glyphs have stroke data only, which is why the Fill half is ignored and the
        // null-forgiving Stroke is safe to take.
        string glyphData = GlyphData(monitorClause.Contains("disconnected") ? ToastGlyph.MonitorOff : ToastGlyph.Monitor).Stroke!;
        MonitorStateToastGlyph.Data = Geometry.Parse(glyphData);
        // The glyph stroke and the border share one accent: red when FTB is on, green otherwise,
        // never amber or grey.
        MonitorStateToastGlyph.Stroke = Brush(ftbOn ? InfoToastFtbAccent : InfoToastGreenAccent);
        MonitorStateToast.BorderBrush = Brush(ftbOn ? InfoToastFtbAccent : InfoToastGreenAccent);
        // This is the show sequence used by every toast here: release any pending collapse, make
        // visible, fade in, then call StartToastTimer. A repeat call while the toast is visible
        // restarts the fade-in from 0 and passes a fresh 8-second hold.
        ReleaseToastCollapse(MonitorStateToast);
        MonitorStateToast.Visibility = Visibility.Visible;
        MonitorStateToast.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200)));
        StartToastTimer(MonitorStateToast, TimeSpan.FromSeconds(8), DismissMonitorStateToast);
    }

    private void DismissMonitorStateToast()
    {
        // This reverses the show sequence. The hold timer is stopped, the collapse starts over the
        // same 400 ms as the fade, and Visibility becomes Collapsed only once the fade-out
        // completes, so the fade stays on screen.
        StopToastTimer(MonitorStateToast);
        BeginToastCollapse(MonitorStateToast, TimeSpan.FromMilliseconds(400));
        var fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(400));
        fadeOut.Completed += (_, _) => MonitorStateToast.Visibility = Visibility.Collapsed;
        MonitorStateToast.BeginAnimation(OpacityProperty, fadeOut);
    }

    /// <summary>
    /// FTB at show load uses the red accent with the default hold and no glyph.
    /// </summary>
    private void ShowPresetLoadFtbToast() =>
        ShowInfoToast("Show loading | FTB enabled", accent: InfoToastFtbAccent);

    private void ShowAudioOutputChangedToast(string device) =>
        ShowInfoToast($"Audio output changed to {device}.", hold: TimeSpan.FromSeconds(10), glyph: ToastGlyph.Speaker);

    private void ShowNotificationSilenceToast() =>
        ShowInfoToast("Notifications may reach the audience.", hold: TimeSpan.FromSeconds(10),
            actionText: "Silence Notifications", action: NotificationSilenceService.OpenNotificationSettings,
            accent: InfoToastAmberAccent, glyph: ToastGlyph.Bell);

    /// <summary>
    /// Routes by whether the failed input was on air: live failures get the red FTB accent,
    /// preview-only failures get amber. Both hold for 8 seconds.
    /// </summary>
    private void ShowInputFailedToast(string message, bool wasLive)
    {
        if (wasLive)
        {
            ShowLiveInputFailedToast(message);
            return;
        }
        ShowPreviewInputFailedToast(message);
    }

    private void ShowLiveInputFailedToast(string message) =>
        ShowInfoToast(message, hold: TimeSpan.FromSeconds(8), accent: InfoToastFtbAccent);

    private void ShowPreviewInputFailedToast(string message) =>
        ShowInfoToast(message, hold: TimeSpan.FromSeconds(8), accent: InfoToastAmberAccent);

    /// <summary>
    /// This is the same amber 8-second toast as a preview failure, kept as its own entry point.
    /// </summary>
    private void ShowInputUnavailableToast(string message) =>
        ShowInfoToast(message, hold: TimeSpan.FromSeconds(8), accent: InfoToastAmberAccent);

    private void ShowPresetLoadFailedToast(string fileName) =>
        ShowInfoToast("Could not load preset: " + fileName, accent: InfoToastAmberAccent);

    private void ShowContentChangedToast(string message) =>
        ShowInfoToast(message, hold: TimeSpan.FromSeconds(10), accent: InfoToastAmberAccent);

    /// <summary>
    /// Only the display name can be cut. The opening text and closing quote are kept whole, so a
    /// long name could render as Couldn't load "Machine Learning et…" with the quote still closed.
    /// </summary>
    private void ShowDeferredLoadSkippedToast(SkippedInputInfo skip) =>
        ShowInfoToast(FitHeadline(skip.DisplayName, "\"", "Couldn't load \""), hold: TimeSpan.FromSeconds(10), accent: InfoToastAmberAccent);

    // Shortens data with an ellipsis until open + data + fixedTail fits in two headline lines.
    private string FitHeadline(string data, string fixedTail, string open = "")
    {
        // The usable text width is the ToastWidth resource less 41 DIPs (3 + 19 + 19).
        // FindResource throws if the resource cannot be found.
        double width = (double)FindResource("ToastWidth") - 3 - 19 - 19;
        // Measuring with the window's current PixelsPerDip keeps the wrap decision in step with
        // how the text renders at this DPI.
        double pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var face = new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);

        // Wraps the text at the usable width in 13-unit Segoe UI with a fixed 18-unit line height,
        // so two lines measure 36. The 36.5 limit accepts two lines with a little rounding slack
        // and rejects a third.
        bool Fits(string text)
        {
            var formatted = new FormattedText(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, face, 13, Brushes.White, pixelsPerDip)
            {
                MaxTextWidth = width,
                LineHeight = 18,
            };
            return formatted.Height <= 36.5;
        }

        // Text that already fits is returned untouched, with no ellipsis.
        if (Fits(open + data + fixedTail))
            return open + data + fixedTail;

        // Binary search over how many characters of data to keep. It assumes a longer prefix never
        // fits where a shorter one fails. low is always a length accepted as the result (0 is the
        // fallback), and high is an upper bound.
        int low = 0;
        int high = data.Length;
        while (low < high)
        {
            // mid rounds up so the loop still makes progress when high = low + 1. Example for a
            // 20-character name: low 0, high 20; mid 10 fits so low 10; mid 15 fails so high 14;
            // mid 12 fits so low 12; mid 13 fails so high 12; the loop ends with 12 characters
            // kept.
            int mid = (low + high + 1) / 2;
            // Trailing spaces are trimmed before the ellipsis, so a cut at a word boundary leaves
            // no gap before it.
            if (Fits(open + data.Substring(0, mid).TrimEnd() + "…" + fixedTail))
                low = mid;
            else
                high = mid - 1;
        }
        // If no prefix fits, low is 0 and the result is open + "…" + fixedTail, returned even if
        // that still overflows.
        return open + data.Substring(0, low).TrimEnd() + "…" + fixedTail;
    }

    /// <summary>
    /// The second sentence goes in the subtext line, so the headline and the sentence are laid out
    /// as two separate text blocks.
    /// </summary>
    private void ShowNewerShowSchemaToast() =>
        ShowInfoToast("This show was made by a newer version of DralaFen", hold: TimeSpan.FromSeconds(10),
            accent: InfoToastAmberAccent, subtext: "some settings may not appear.");

    /// <summary>
    /// Returns path mini-language strings: the Fill part is painted solid and the Stroke part is
    /// outlined, and either may be null. The Off variants are the base shape plus one diagonal
    /// stroke. None, and any value not listed, maps to (null, null), which hides the glyph.
    /// </summary>
    private static (string? Fill, string? Stroke) GlyphData(ToastGlyph glyph) => glyph switch
    {
        ToastGlyph.Bell => (null, "M12 3a5 5 0 0 1 5 5v4l2 3H5l2-3V8a5 5 0 0 1 5-5z M10 19a2 2 0 0 0 4 0"),
        ToastGlyph.Speaker => ("M4 9v6h3.5L12 19V5L7.5 9H4z", "M16 9.5a3.5 3.5 0 0 1 0 5 M18.5 7a7 7 0 0 1 0 10"),
        ToastGlyph.Monitor => (null, "M3 5h18v11H3z M9 20h6 M12 16v3"),
        ToastGlyph.MonitorOff => (null, "M3 5h18v11H3z M9 20h6 M12 16v3 M4 4l16 16"),
        ToastGlyph.Camera => (null, "M3 7h12v10H3z M15 11l6-3v8l-6-3z"),
        ToastGlyph.CameraOff => (null, "M3 7h12v10H3z M15 11l6-3v8l-6-3z M4 4l16 16"),
        _ => (null, null),
    };

    /// <summary>
    /// Both path layers take the same accent brush. A layer with no data gets Data = null, so a
    /// glyph from the previous info toast cannot linger in it.
    /// </summary>
    private void ApplyInfoToastGlyph(ToastGlyph glyph, System.Windows.Media.Brush line)
    {
        var (fill, stroke) = GlyphData(glyph);
        if (fill is null && stroke is null)
        {
            InfoToastGlyph.Visibility = Visibility.Collapsed;
            return;
        }
        InfoToastGlyphFill.Data = fill is not null ? Geometry.Parse(fill) : null;
        InfoToastGlyphFill.Fill = line;
        InfoToastGlyphStroke.Data = stroke is not null ? Geometry.Parse(stroke) : null;
        InfoToastGlyphStroke.Stroke = line;
        InfoToastGlyph.Visibility = Visibility.Visible;
    }

    /// <summary>The info toast's button action, read when the button is pressed.</summary>
    private Action? _infoToastAction;
    /// <summary>True while the unmute-display toast is up.</summary>
    private bool _unmuteToastVisible;

    private void ShowInfoToast(string headline, TimeSpan? hold = null, string? actionText = null, Action? action = null,
        string? accent = null, string? subtext = null, ToastGlyph glyph = ToastGlyph.None)
    {
        // combined is used only in the log; the headline and subtext go to separate TextBlocks.
        string combined = subtext is null ? headline : headline + " | " + subtext;
        // The info toast is one Border shared by every info message, so a call while it is visible
        // replaces the current message outright. The log marks that case.
        bool wasVisible = PresetSavedToast.Visibility == Visibility.Visible;
        SoundTraceService.Log(
            $"INFOTOAST show '{combined}'  wasVisible={wasVisible}" +
            (wasVisible ? $"  🔴 SUPERSEDES '{PresetToastTextBlock.Text}'" : "") +
            $"  hold={(hold ?? ToastMinHold).TotalSeconds:0.#}s");
        PresetToastTextBlock.Text = headline;
        PresetToastSubtext.Text = subtext ?? "";
        PresetToastSubtext.Visibility = subtext is not null ? Visibility.Visible : Visibility.Collapsed;
        // The action and the button text are replaced on every call, and a call without actionText
        // hides the button. The click handler invokes whatever action the latest call stored.
        _infoToastAction = action;
        InfoToastActionBtn.Content = actionText;
        InfoToastActionBtn.Visibility = actionText is not null ? Visibility.Visible : Visibility.Collapsed;
        // A null accent falls back to the grey default, and the same brush colours both the border
        // and the glyph.
        SolidColorBrush accentBrush = Brush(accent ?? InfoToastDefaultAccent);
        PresetSavedToast.BorderBrush = accentBrush;
        ApplyInfoToastGlyph(glyph, accentBrush);
        ReleaseToastCollapse(PresetSavedToast);
        PresetSavedToast.Visibility = Visibility.Visible;
        PresetSavedToast.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200)));
        // A null hold falls back to ToastMinHold, the same value the log line printed.
        StartToastTimer(PresetSavedToast, hold ?? ToastMinHold, DismissInfoToast);
    }

    private void DismissInfoToast()
    {
        // This is the same teardown as the monitor toast. The button's stored action stays in
        // place until the next ShowInfoToast replaces it.
        StopToastTimer(PresetSavedToast);
        BeginToastCollapse(PresetSavedToast, TimeSpan.FromMilliseconds(400));
        var fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(400));
        fadeOut.Completed += (_, _) => PresetSavedToast.Visibility = Visibility.Collapsed;
        PresetSavedToast.BeginAnimation(OpacityProperty, fadeOut);
    }

    /// <summary>
    /// The action is read at click time, so it belongs to the message currently shown. A null
    /// action makes the click do nothing.
    /// </summary>
    private void InfoToastActionBtn_Click(object sender, RoutedEventArgs e) => _infoToastAction?.Invoke();

    /// <summary>
    /// The flag turns repeat calls into no-ops while the toast is up, so they neither restart the
    /// fade-in nor pass a new 10-second hold.
    /// </summary>
    private void ShowUnmuteDisplayToast()
    {
        if (_unmuteToastVisible) return;
        _unmuteToastVisible = true;
        ReleaseToastCollapse(UnmuteDisplayToast);
        UnmuteDisplayToast.Visibility = Visibility.Visible;
        UnmuteDisplayToast.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200)));
        StartToastTimer(UnmuteDisplayToast, TimeSpan.FromSeconds(10), DismissUnmuteDisplayToast);
    }

    private void DismissUnmuteDisplayToast()
    {
        // The guard makes a second dismiss call a no-op. The flag clears at the start of the fade,
        // so a show request during the 400 ms fade-out is let through.
        if (!_unmuteToastVisible) return;
        _unmuteToastVisible = false;
        StopToastTimer(UnmuteDisplayToast);
        BeginToastCollapse(UnmuteDisplayToast, TimeSpan.FromMilliseconds(400));
        var fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(400));
        fadeOut.Completed += (_, _) => UnmuteDisplayToast.Visibility = Visibility.Collapsed;
        UnmuteDisplayToast.BeginAnimation(OpacityProperty, fadeOut);
    }

    private void UnmuteDisplayToastBtn_Click(object sender, RoutedEventArgs e) =>
        ((MainViewModel)DataContext).UnmuteLiveDisplay();

    private void SwitchToExtendBtn_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The path is built from %windir% rather than the search path. /extend asks the
            // Windows display switcher to extend the desktop across displays.
            string displaySwitch = Environment.ExpandEnvironmentVariables(@"%windir%\System32\DisplaySwitch.exe");
            // Starts without the shell and without a console window. The call returns once the
            // process starts and does not wait for the topology change.
            Process.Start(new ProcessStartInfo
            {
                FileName = displaySwitch,
                Arguments = "/extend",
                UseShellExecute = false,
                CreateNoWindow = true,
            });
            Trace.WriteLine($"[TOPOLOGY] Switch to Extend: launched '{displaySwitch} /extend'");
        }
        catch (Exception ex)
        {
            // Any failure, such as an executable that cannot be started, is only written to the
            // trace; the user sees no message.
            Trace.WriteLine($"[TOPOLOGY] Switch to Extend FAILED: {ex.GetType().Name}: {ex.Message}");
        }
    }

    // ── Dedicated display-state toasts: each follows the view model's state, shown while it holds
    // and dismissed when it ends ──

    /// <summary>The state toasts currently up (or fading in).</summary>
    private readonly System.Collections.Generic.HashSet<Border> _stateToastsUp = new();

    /// <summary>
    /// Duplicate displays put the operator's screen in front of the audience; no secondary display
    /// leaves nothing to show on; a show being loaded covers the panels until it is in.
    /// </summary>
    private void SyncDisplayStateToasts(MainViewModel vm, string via)
    {
        // Each state is recomputed from the view model on every call, and SetStateToast ignores
        // states that have not changed, so repeated calls are idempotent.
        SetStateToast(DuplicateModeToast, vm.CurrentTopology == DisplayTopology.Clone, via);
        // Excluding Clone keeps the two display toasts mutually exclusive. In duplicate mode only
        // DuplicateModeToast shows, even when no secondary display is reported.
        SetStateToast(NoSecondaryToast, !vm.HasSecondaryDisplay && vm.CurrentTopology != DisplayTopology.Clone, via);
        SetStateToast(LoadingShowToast, vm.IsPresetLoading, via);
    }

    private void SetStateToast(Border toast, bool show, string via)
    {
        // Membership in _stateToastsUp, not Visibility, records whether a toast is up, so a toast
        // still fading out counts as down and can be shown again at once. Example: show = true
        // while the toast is already in the set returns with no new animation or trace.
        if (show == _stateToastsUp.Contains(toast)) return;
        if (show)
        {
            // The toast is added before the fade-in, so a fade-out still pending from an earlier
            // dismiss sees it as up and leaves it visible.
            _stateToastsUp.Add(toast);
            ReleaseToastCollapse(toast);
            toast.Visibility = Visibility.Visible;
            toast.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200)));
            Trace.WriteLine($"[TOAST] {toast.Name} shown ({via}).");
            return;
        }
        // The toast is removed before the fade, so a show arriving within these 400 ms re-adds it
        // and wins.
        _stateToastsUp.Remove(toast);
        BeginToastCollapse(toast, TimeSpan.FromMilliseconds(400));
        var fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(400));
        // A state that came back during the fade keeps the toast.
        fadeOut.Completed += (_, _) =>
        {
            if (!_stateToastsUp.Contains(toast)) toast.Visibility = Visibility.Collapsed;
        };
        toast.BeginAnimation(OpacityProperty, fadeOut);
        Trace.WriteLine($"[TOAST] {toast.Name} dismissed ({via}).");
    }

    // The trigger panel shows these toasts by putting the view model in their state; the state
    // saved first is restored by TeardownFiredToasts, which takes the toasts down again.
    private void ShowDuplicateToast(string audioDevice)
    {
        // Saves the original topology before the first change. Clone then meets the
        // DuplicateModeToast condition in SyncDisplayStateToasts, and audioDevice is used only for
        // the trace.
        var vm = (MainViewModel)DataContext;
        EnsureVmStateSaved(vm);
        Trace.WriteLine($"[TOASTPANEL] Displays set to Duplicate (audio on '{audioDevice}').");
        vm.CurrentTopology = DisplayTopology.Clone;
    }

    private void ShowMonitorAbsentToast()
    {
        var vm = (MainViewModel)DataContext;
        EnsureVmStateSaved(vm);
        vm.CurrentTopology = DisplayTopology.Single;
        vm.HasSecondaryDisplay = false;
    }

    private void ShowLoadingToast()
    {
        var vm = (MainViewModel)DataContext;
        EnsureVmStateSaved(vm);
        // Setting IsPresetLoading to true meets the LoadingShowToast condition.
        vm.IsPresetLoading = true;
    }

    private static System.Windows.Media.Brush MakePanelBrush(bool background)
    {
        // The colours come from the first palette entry: its toast background when background is
        // true, otherwise its toast border.
        SlotColor.TryGetToastColors(SlotColor.Palette[0], out string toastBackground, out string toastBorder);
        return new SolidColorBrush((Color)WpfColorConverter.ConvertFromString(background ? toastBackground : toastBorder));
    }

    /// <summary>The open trigger panel, or null.</summary>
    private Window? _toastPanel;
    /// <summary>Clears the fired toasts PanelTeardownDelay after the last trigger press.</summary>
    private DispatcherTimer? _toastPanelTeardownTimer;

    private void ShowToastTriggerPanel()
    {
        // Only one panel exists at a time; a second request brings the open one to the front
        // instead of building another.
        if (_toastPanel is not null)
        {
            _toastPanel.Activate();
            return;
        }
        Trace.WriteLine(
            $"[TOASTPANEL] Opening — per-state triggers for every real toast (Esc closes; fired toasts clear within " +
            $"{PanelTeardownDelay.TotalSeconds:0}s of the last press).");
        _toastPanel = BuildPanelWindow();
        // Closing the panel clears the field, so the next request builds a fresh panel, and the
        // fired toasts are torn down at once rather than waiting for the timer.
        _toastPanel.Closed += (_, _) => { _toastPanel = null; TeardownFiredToasts("panel closed"); };
        _toastPanel.Show();
    }

    private Window BuildPanelWindow()
    {
        var list = new StackPanel { Margin = new Thickness(12) };
        // BuildTriggerRows only passes back labels and actions. Here each header becomes a grey
        // caption and each trigger becomes a button, stacked in call order.
        BuildTriggerRows(header: label => list.Children.Add(new TextBlock
        {
            Text = label,
            Foreground = new SolidColorBrush(Color.FromRgb(160, 160, 165)),
            FontSize = 11,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 12, 0, 4),
        }), trigger: (label, fire) =>
        {
            var button = new Button
            {
                Content = label,
                Focusable = false, // A trigger is not part of the app's tab order; Esc stays with the window.
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(8, 4, 8, 4),
                Margin = new Thickness(0, 2, 0, 0),
                Background = new SolidColorBrush(Color.FromRgb(42, 42, 42)),
                Foreground = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromRgb(58, 58, 60)),
                BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand,
            };
            // label and fire are captured for each button separately, so each button fires and
            // logs its own trigger.
            button.Click += (_, _) => FireFromPanel(label, fire);
            list.Children.Add(button);
        });
        // The panel is owned by the main window and centred on it, kept out of the taskbar, and
        // its list scrolls when the rows exceed the 600-unit height.
        var window = new Window
        {
            Title = "DralaFen — dev triggers (toasts + dialogs)",
            Owner = this,
            Width = 340,
            Height = 600,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            WindowStyle = WindowStyle.ToolWindow,
            ShowInTaskbar = false,
            Background = new SolidColorBrush(Color.FromRgb(26, 26, 26)),
            Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = list },
        };
        window.PreviewKeyDown += (sender, e) =>
        {
            // Esc closes the panel, which runs the Closed handler and its teardown. Space is
            // marked handled, so it does nothing in the panel.
            if (e.Key == Key.Escape)
            { ((Window)sender).Close(); e.Handled = true; }
            else if (e.Key == Key.Space) e.Handled = true;
        };
        return window;
    }

    private void FireFromPanel(string label, Action fire)
    {
        Trace.WriteLine($"[TOASTPANEL] Trigger pressed: {label}");
        fire();
        // Every press replaces the teardown timer: the old one is stopped and a new one started.
        // Teardown therefore happens PanelTeardownDelay after the last press, not the first; with
        // a delay D, presses at 0 s and 15 s tear down at 15 s + D.
        _toastPanelTeardownTimer?.Stop();
        _toastPanelTeardownTimer = new DispatcherTimer { Interval = PanelTeardownDelay };
        _toastPanelTeardownTimer.Tick += (_, _) => TeardownFiredToasts("20s ceiling");
        _toastPanelTeardownTimer.Start();
    }

    private void BuildTriggerRows(Action<string> header, Action<string, Action> trigger)
    {
        // vm is read once when the rows are built. Lambdas below that read vm properties do so
        // when their button is pressed.
        var vm = (MainViewModel)DataContext;
        header("INFO TOAST — one Border, real producers");
        trigger("Preset saved", ShowPresetSavedToast);
        trigger("File located", ShowFileLocatedToast);
        trigger("All input slots are full (paid cap)", ShowSlotsFullToast);
        trigger("FTB enabled (WebView crash)", ShowWebViewCrashedFtbToast);
        trigger("Monitor disconnected — FTB (retired producer)", ShowMonitorDisconnectedFtbToast);
        // The monitor rows cover all eight combinations of connected or disconnected, audio moved
        // or not, and FTB on or off, with fixed device names.
        trigger("Monitor connected (FTB, audio changed)", () => ShowMonitorStateToast("Monitor connected", "Slot 1+2+3", audioMoved: true, ftbOn: true));
        trigger("Monitor connected (audio changed, no FTB)", () => ShowMonitorStateToast("Monitor connected", "Slot 1+2+3", audioMoved: true, ftbOn: false));
        trigger("Monitor connected (FTB, audio unchanged)", () => ShowMonitorStateToast("Monitor connected", "Speakers", audioMoved: false, ftbOn: true));
        trigger("Monitor connected (audio unchanged, no FTB)", () => ShowMonitorStateToast("Monitor connected", "Speakers", audioMoved: false, ftbOn: false));
        trigger("Monitor disconnected (FTB, audio changed)", () => ShowMonitorStateToast("Monitor disconnected", "Slot 1+2+3", audioMoved: true, ftbOn: true));
        trigger("Monitor disconnected (audio changed, no FTB)", () => ShowMonitorStateToast("Monitor disconnected", "Slot 1+2+3", audioMoved: true, ftbOn: false));
        trigger("Monitor disconnected (FTB, audio unchanged)", () => ShowMonitorStateToast("Monitor disconnected", "Speakers", audioMoved: false, ftbOn: true));
        trigger("Monitor disconnected (audio unchanged, no FTB)", () => ShowMonitorStateToast("Monitor disconnected", "Speakers", audioMoved: false, ftbOn: false));
        // Reads the live audio device when pressed and falls back to "Speakers" when the view
        // model has none.
        trigger("Monitor connected — REAL path (live audio read)", () => ShowMonitorStateToast("Monitor connected", vm.CurrentAudioDevice ?? "Speakers", audioMoved: true, ftbOn: false));
        trigger("Show loading — FTB (preset load)", ShowPresetLoadFtbToast);
        trigger("Audio output changed", () => ShowAudioOutputChangedToast("Slot 1+2+3"));
        trigger("Notification silence warning", ShowNotificationSilenceToast);
        trigger("Input failed — live (FTB)", () => ShowInputFailedToast("Could not switch camera slot: camera feed error.", wasLive: true));
        trigger("Input failed — preview only", () => ShowInputFailedToast("Could not load display slot: invalid file URL.", wasLive: false));
        trigger("Input file not found", () => ShowInputUnavailableToast("Input file not found: C:\\Tools\\vendor-preview-runtime-abc123\\WebView2Loader.dll"));
        trigger("Input no longer on this computer", () => ShowInputUnavailableToast("Input no longer on this computer"));
        trigger("Could not load preset", () => ShowPresetLoadFailedToast("Harbor_draft (2).json"));
        trigger("Slide count changed (PPTX)", () => ShowContentChangedToast("Slide count changed in file: fr-avant-projet-slides.pptx"));
        trigger("Contents changed (folder)", () => ShowContentChangedToast("Contents changed in file: Harbor_Q3"));
        // A long display name is passed so that FitHeadline's ellipsis path is exercised.
        trigger("Deferred load skipped", () => ShowDeferredLoadSkippedToast(new SkippedInputInfo(SlotIndex: 0, FileName: "Machine Learning et données personnelles (3090 × 2160).pptx", DisplayName: "Machine Learning et données personnelles (3090 × 2160).pptx", Kind: InputKind.Pptx, Type: InputType.Presentation)));
        trigger("Newer show schema", ShowNewerShowSchemaToast);

        header("LICENCE CARD — 5 kinds (one Border, synthetic verdicts)");
        // The licence rows vary the days left on the licence and on the file lease to produce each
        // card kind. now is false for the four warning rows and true for the three activation
        // rows.
        trigger("Licence expires tomorrow", () => ShowLicenceCard(PanelVerdict(licenceDays: 1, leaseDays: 7), now: false));
        trigger("Licence expires in {n} days", () => ShowLicenceCard(PanelVerdict(licenceDays: 30, leaseDays: 7), now: false));
        trigger("Licence check due soon", () => ShowLicenceCard(PanelVerdict(licenceDays: 365, leaseDays: 6), now: false));
        trigger("Licence check needed", () => ShowLicenceCard(PanelVerdict(licenceDays: 365, leaseDays: 0.3), now: false));
        trigger("Activated — free trial", () => ShowLicenceCard(PanelVerdict(licenceDays: null, leaseDays: 7, policyId: "trial_7d"), now: true));
        trigger("Activated — paid", () => ShowLicenceCard(PanelVerdict(licenceDays: 365, leaseDays: 7, policyId: "std_365d"), now: true));
        trigger("Activated — lifetime", () => ShowLicenceCard(PanelVerdict(licenceDays: 36500, leaseDays: 7, policyId: "lifetime"), now: true));

        header("CAMERA (§ Family 6) — real producers");
        trigger("T1 · disconnected", () => ShowCameraDisconnectedToast("Logi C920 (Slot 1)"));
        trigger("T1 · disconnected — LONG name", () => ShowCameraDisconnectedToast("PTZOptics 4K NDI Camera"));
        trigger("T2 · reconnected", () => ShowCameraReconnectedToast("Logi C920 (Slot 1)"));
        trigger("T2 · reconnected — LONG name", () => ShowCameraReconnectedToast("PTZOptics 4K NDI Camera"));
        trigger("T3 · in use by {app}", () => ShowCameraInUseToast("Logi C920 (Slot 1)", "Microsoft Teams"));
        trigger("T3b · in use, holder unknown", () => ShowCameraInUseUnknownToast("Logi C920 (Slot 1)"));
        trigger("T4 · hardware limit (UNVERIFIED)", () => ShowCameraHardwareLimitToast("Logi C920 (Slot 1)"));
        trigger("T5 · Windows blocking camera", ShowCameraBlockedToast);
        trigger("T6 · audio pairing failed", () => ShowCameraAudioFailedToast("Logi C920 (Slot 1)"));
        trigger("T7 · third camera added", () => ShowThirdCameraToast(3));

        header("DEDICATED TOASTS — 7 Borders");
        trigger("T7 — free trial ladder", ShowTrialLadderToast);
        // Applies the green accent to the view model's toast brushes, saving the originals once,
        // before showing the auto-mute toast.
        trigger("Preview audio muted (auto-mute)", () => { EnsureAccentTint(vm); ShowAutoMuteToast(); });
        trigger("Display is muted (unmute)", ShowUnmuteDisplayToast);
        trigger("Displays set to Duplicate", () => ShowDuplicateToast("Speakers (Realtek)"));
        trigger("No secondary monitor", ShowMonitorAbsentToast);
        trigger("Loading show…", ShowLoadingToast);
        trigger("System sound low or muted", ShowVolumeToast);

        // Dialog triggers are appended below with the same header and trigger callbacks, so they
        // land in the same panel list.
        BuildDialogTriggerRows(header, trigger);
    }

    /// <summary>
    /// Every verdict is Valid, and a null day count yields a null expiry. Example: licenceDays 1
    /// gives a LicenceExpiry about 24 hours from now and LicenceDaysLeft 1; leaseDays 0.3 gives a
    /// file expiry about 7.2 hours out.
    /// </summary>
    private static LicenceVerdict PanelVerdict(double? licenceDays, double? leaseDays, string? policyId = null) => new LicenceVerdict
    {
        State = LicenceState.Valid,
        LicenceExpiry = licenceDays is { } l ? DateTimeOffset.Now.AddDays(l) : null,
        LicenceDaysLeft = licenceDays,
        FileExpiry = leaseDays is { } f ? DateTimeOffset.Now.AddDays(f) : null,
        FileDaysLeft = leaseDays,
        PolicyId = policyId,
    };

    // What the trigger panel changed on the view model, saved once per panel session.
    private bool _panelTintSaved;
    /// <summary>
    /// Kept separate from _panelTintSaved because the tint and the display state are saved by
    /// different triggers, each only the first time it is needed in a session.
    /// </summary>
    private bool _panelVmStateSaved;
    private System.Windows.Media.Brush? _savedToastBackground;
    private System.Windows.Media.Brush? _savedToastBorder;
    private System.Windows.Media.Brush? _savedMuteBackground;
    private System.Windows.Media.Brush? _savedMuteBorder;
    /// <summary>
    /// These hold the values from before the panel's first change, so teardown can restore them
    /// after several triggers. Example: Duplicate saves the original topology and sets Clone; a
    /// later No secondary press does not save again, so the saved value stays the original, not
    /// Clone.
    /// </summary>
    private DisplayTopology _savedTopology;
    private bool _savedHasSecondary;
    private bool _savedIsPresetLoading;

    private void EnsureAccentTint(MainViewModel vm)
    {
        // The originals are captured only on the first call; later calls reapply green without
        // overwriting them.
        if (!_panelTintSaved)
        {
            _panelTintSaved = true;
            _savedToastBackground = vm.ToastBackgroundBrush;
            _savedToastBorder = vm.ToastBorderBrush;
            _savedMuteBackground = vm.DisplayMuteToastBackgroundBrush;
            _savedMuteBorder = vm.DisplayMuteToastBorderBrush;
        }
        // The general toast brushes and the display-mute toast brushes are all set to the same
        // green pair.
        vm.ToastBackgroundBrush = (SolidColorBrush)_greenToastBackground;
        vm.ToastBorderBrush = (SolidColorBrush)_greenToastBorder;
        vm.DisplayMuteToastBackgroundBrush = (SolidColorBrush)_greenToastBackground;
        vm.DisplayMuteToastBorderBrush = (SolidColorBrush)_greenToastBorder;
    }

    private void EnsureVmStateSaved(MainViewModel vm)
    {
        // This is the same once-per-session capture as the tint, covering the three values the
        // display-state triggers change.
        if (_panelVmStateSaved) return;
        _panelVmStateSaved = true;
        _savedTopology = vm.CurrentTopology;
        _savedHasSecondary = vm.HasSecondaryDisplay;
        _savedIsPresetLoading = vm.IsPresetLoading;
    }
}
