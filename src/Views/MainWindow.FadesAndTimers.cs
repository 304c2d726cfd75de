using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace DralaFen.App.Views;

public partial class MainWindow : Window, IStyleConnector
{
    private static readonly TimeSpan OfflineLeaseClampTolerance = TimeSpan.FromDays(1);
    private static readonly TimeSpan LicenceActivatedHold = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan LicenceToastDelay = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan OfflineToastFirstDelay = TimeSpan.FromMinutes(12);
    private static readonly TimeSpan OfflineToastRepeatDelay = TimeSpan.FromHours(5);

    private static readonly bool MediaWatchdogEnabled =
        Environment.GetEnvironmentVariable("DRALAFEN_MEDIA_WATCHDOG") == "1";

    private static readonly TimeSpan WatchGrace = TimeSpan.FromMilliseconds(1200);
    private static readonly TimeSpan ToastMinHold = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan ToastManualScrollSuppression = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan PanelTeardownDelay = TimeSpan.FromSeconds(20);

    private static readonly System.Windows.Media.Brush _greenToastBackground = MakePanelBrush(true);
    private static readonly System.Windows.Media.Brush _greenToastBorder = MakePanelBrush(false);

    private static readonly TimeSpan TrialToastFirstDelay = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan TrialToastRepeatDelay = TimeSpan.FromHours(1);

    internal static readonly TimeSpan SmallScreenSettleDelay = TimeSpan.FromSeconds(1);
    /// <summary>Runs the small-screen evaluation once the work area has stopped changing.</summary>
    private System.Windows.Threading.DispatcherTimer? _smallScreenSettle;

    [System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "10.0.7.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
    void System.Windows.Markup.IStyleConnector.Connect(int connectionId, object target) {
        switch (connectionId)
        {
        case 25:
        ((System.Windows.Controls.Border)(target)).MouseLeftButtonUp += new System.Windows.Input.MouseButtonEventHandler(this.TileBorder_MouseLeftButtonUp);
        ((System.Windows.Controls.Border)(target)).MouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(this.Tile_MouseLeftButtonDown);
        ((System.Windows.Controls.Border)(target)).MouseMove += new System.Windows.Input.MouseEventHandler(this.Tile_MouseMove);
        ((System.Windows.Controls.Border)(target)).DragOver += new System.Windows.DragEventHandler(this.Tile_DragOver);
        ((System.Windows.Controls.Border)(target)).Drop += new System.Windows.DragEventHandler(this.Tile_Drop);
        return;
        case 26:
        ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.TilePenBtn_Click);
        return;
        case 27:
        ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.TileAudioWarningBtn_Click);
        return;
        case 28:
        ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new System.Windows.RoutedEventHandler(this.TileSettingsBtn_Click);
        return;
        case 29:
        ((System.Windows.Controls.TextBox)(target)).GotFocus += new System.Windows.RoutedEventHandler(this.TimerTextBox_GotFocus);
        ((System.Windows.Controls.TextBox)(target)).KeyDown += new System.Windows.Input.KeyEventHandler(this.TimerTextBox_KeyDown);
        ((System.Windows.Controls.TextBox)(target)).LostFocus += new System.Windows.RoutedEventHandler(this.TimerTextBox_LostFocus);
        return;
        case 74:
        System.Windows.EventSetter eventSetter = new System.Windows.EventSetter();
        eventSetter.Event = System.Windows.UIElement.PreviewMouseLeftButtonDownEvent;
        eventSetter.Handler = new System.Windows.Input.MouseButtonEventHandler(this.SwitchChip_PreviewMouseLeftButtonDown);
        ((System.Windows.Style)(target)).Setters.Add(eventSetter);
        return;
        }
    }

    private void OnWindowDeactivated(object? sender, EventArgs e)
    {
        try
        {
            var activated = System.Windows.Application.Current?
                .Windows.OfType<Window>().FirstOrDefault(w => w.IsActive);
            if (activated != null)
            {
                // Another window of this app took the activation, so the web focus is kept.
                Trace.WriteLine($"[WEBVIEW] Deactivation ignored — {activated.GetType().Name} of this app took " +
                    $"activation, web focus kept: target={_webFocusTarget}");
            }
            else
            {
                ReleaseWebFocus("another application took the foreground");
            }
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[WEBVIEW] Web focus release failed on deactivation: {ex.GetType().Name}: {ex.Message}");
        }
    }

    // Walks the visual tree and keeps the tallest leaf element's height in tallest.
    internal static void MeasureMaxChildHeight(DependencyObject d, ref double tallest)
    {
        int count = VisualTreeHelper.GetChildrenCount(d);
        for (int i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(d, i);
            if (child is Panel || child is Decorator || child is ContentPresenter)
            {
                MeasureMaxChildHeight(child, ref tallest);
            }
            else if (child is FrameworkElement fe)
            {
                // For items with a hardcoded Height, use that directly
                if (!double.IsNaN(fe.Height))
                    tallest = Math.Max(tallest, fe.Height);
                tallest = Math.Max(tallest, fe.DesiredSize.Height);
            }
        }
    }


    private void FadeInProgramContent()
    {
        Trace.WriteLine($"[TRANSITION] Fade-in started: {DateTime.Now:HH:mm:ss.fff}");
        var fadeIn = new DoubleAnimation(1, TimeSpan.FromMilliseconds(250));
        fadeIn.Completed += (_, _) =>
        {
            ProgramContentControl.BeginAnimation(UIElement.OpacityProperty, null);
            ProgramContentControl.Opacity = 1;
            _programFadeInProgress = false;
            Trace.WriteLine($"[TRANSITION] Fade-in complete: {DateTime.Now:HH:mm:ss.fff}");
        };
        ProgramContentControl.BeginAnimation(UIElement.OpacityProperty, fadeIn);
    }


    private void ResetProgramOpacity()
    {
        ProgramContentControl.BeginAnimation(UIElement.OpacityProperty, null);
        ProgramContentControl.Opacity = 1;
    }


    private void FadeInPreviewContent()
    {
        var fadeIn = new DoubleAnimation(1, TimeSpan.FromMilliseconds(250));
        fadeIn.Completed += (_, _) =>
        {
            PreviewContentControl.BeginAnimation(UIElement.OpacityProperty, null);
            PreviewContentControl.Opacity = 1;
            _previewFadeInProgress = false;
        };
        PreviewContentControl.BeginAnimation(UIElement.OpacityProperty, fadeIn);
    }


    private void ResetPreviewOpacity()
    {
        PreviewContentControl.BeginAnimation(UIElement.OpacityProperty, null);
        PreviewContentControl.Opacity = 1;
    }


    private void RestoreProgramOpacity()
    {
        ProgramContentControl.BeginAnimation(UIElement.OpacityProperty, null);
        ProgramContentControl.Opacity = 1;
    }


    private void ClearProgramOpacityAnimation()
    {
        ProgramContentControl.BeginAnimation(UIElement.OpacityProperty, null);
        ProgramContentControl.Opacity = 1;
    }


    private void RestorePreviewOpacity()
    {
        PreviewContentControl.BeginAnimation(UIElement.OpacityProperty, null);
        PreviewContentControl.Opacity = 1;
    }


    private void ClearPreviewOpacityAnimation()
    {
        PreviewContentControl.BeginAnimation(UIElement.OpacityProperty, null);
        PreviewContentControl.Opacity = 1;
    }

    private readonly struct ClipMonitor
    {
        public readonly RECT Rect;
        public readonly string Name;
        public readonly bool IsPrimary;

        public ClipMonitor(RECT rect, string name, bool isPrimary)
        {
            Rect = rect;
            Name = name;
            IsPrimary = isPrimary;
        }
    }

    private sealed class MediaWatchState
    {
        public long LastSignature;
        public bool HasLastSignature;

        public double LastTransportPos;
        public double LastUiPos;
        public bool HasLastPos;

        public readonly FaultLatch TimecodeDead = new("TIMECODE-DEAD");
        public readonly FaultLatch ScrubberDrift = new("SCRUBBER-DRIFT");
        public readonly FaultLatch ScrubberNoRange = new("SCRUBBER-NORANGE");
        public readonly FaultLatch Blank = new("BLANK");
        public readonly FaultLatch Frozen = new("FROZEN");
    }

    // A fault is reported only once it has held past WatchGrace, and the clear is
    // reported only on a reported fault.
    private sealed class FaultLatch
    {
        private string _name;
        private bool _active;
        private bool _reported;
        private DateTime _since;

        public FaultLatch(string name) => _name = name;

        public string Name => _name;

        public string? Update(bool faulted, DateTime now, string detail,
            out bool isRecovery, out double heldMs)
        {
            isRecovery = false;
            heldMs = 0;
            if (faulted)
            {
                if (!_active)
                {
                    _active = true;
                    _since = now;
                    _reported = false;
                    return null;
                }
                if (_reported || now - _since < WatchGrace) return null;
                _reported = true;
                heldMs = (now - _since).TotalMilliseconds;
                return detail;
            }
            bool wasReported = _active && _reported;
            if (wasReported)
            {
                isRecovery = true;
                heldMs = (now - _since).TotalMilliseconds;
            }
            _active = false;
            _reported = false;
            return wasReported ? detail : null;
        }
    }

    private sealed class PausableToastTimer
    {
        private readonly System.Windows.Threading.DispatcherTimer _timer;
        private readonly Action _onElapsed;
        private DateTime _startedAt;
        private TimeSpan _remaining;

        public bool IsPaused { get; private set; }

        public PausableToastTimer(TimeSpan interval, Action onElapsed)
        {
            _remaining = interval;
            _onElapsed = onElapsed;
            _timer = new System.Windows.Threading.DispatcherTimer();
            _timer.Tick += (_, _) =>
            {
                _timer.Stop();
                _onElapsed();
            };
        }

        public void Start()
        {
            IsPaused = false;
            _startedAt = DateTime.Now;
            _timer.Interval = _remaining > TimeSpan.Zero ? _remaining : TimeSpan.FromMilliseconds(1);
            _timer.Start();
        }

        public void Pause()
        {
            if (!_timer.IsEnabled) return;
            _timer.Stop();
            _remaining -= DateTime.Now - _startedAt;
            if (_remaining < TimeSpan.Zero) _remaining = TimeSpan.Zero;
            IsPaused = true;
        }

        public void Resume() => Start();

        public void Stop()
        {
            _timer.Stop();
            IsPaused = false;
        }
    }
}
