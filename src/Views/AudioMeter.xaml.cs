using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DralaFen.App.Views;

/// <summary>
/// Segmented level meter, the classic green-to-red stack.
///
/// Two uses. As a level meter it shows a real fill up to Level. In snake mode
/// it rests on dim segments, and while SnakeActive is set a short lit band
/// runs along the segments.
/// </summary>
public partial class AudioMeter : System.Windows.Controls.UserControl
{
    /// <summary>Drawn segments, first to last.</summary>
    private const int SegmentCount = 12;

    /// <summary>
    /// Segments riding the pulse: a full-bright head followed by a fading tail.
    /// </summary>
    private const int HeadLength = 3;
    private const int TailLength = 3;

    private bool _isLoaded;

    private readonly Border[] _segments = new Border[SegmentCount];

    public static readonly DependencyProperty LevelProperty =
        DependencyProperty.Register(nameof(Level), typeof(double), typeof(AudioMeter),
            new PropertyMetadata(0.0, OnLevelChanged));

    public static readonly DependencyProperty IsWebViewProperty =
        DependencyProperty.Register(nameof(IsWebView), typeof(bool), typeof(AudioMeter),
            new PropertyMetadata(false, OnModeChanged));

    public static readonly DependencyProperty SnakeActiveProperty =
        DependencyProperty.Register(nameof(SnakeActive), typeof(bool), typeof(AudioMeter),
            new PropertyMetadata(false, OnModeChanged));

    public static readonly DependencyProperty ForceSnakeProperty =
        DependencyProperty.Register(nameof(ForceSnake), typeof(bool), typeof(AudioMeter),
            new PropertyMetadata(false, OnModeChanged));

    public static readonly DependencyProperty ScaleProperty =
        DependencyProperty.Register(nameof(Scale), typeof(AudioMeterScale), typeof(AudioMeter),
            new PropertyMetadata(AudioMeterScale.Linear, OnModeChanged));

    /// <summary>
    /// No signal at all, which is a state and not a reading.
    ///
    /// Setting it clears both the colour and the pulse, so a meter that has
    /// gone dead cannot keep travelling while saying nothing.
    /// </summary>
    public static readonly DependencyProperty NoSignalProperty =
        DependencyProperty.Register(nameof(NoSignal), typeof(bool), typeof(AudioMeter),
            new PropertyMetadata(false, OnModeChanged));

    /// <summary>
    /// Recolouring, not resizing or wiping: every segment turns grey while
    /// there is no signal.
    /// </summary>
    private static readonly SolidColorBrush NoSignalBrush =
        CreateFrozen(Color.FromRgb(0x3A, 0x3A, 0x3A));

    public AudioMeter()
    {
        InitializeComponent();
        for (int i = 0; i < SegmentCount; i++)
        {
            var segment = new Border
            {
                CornerRadius = new CornerRadius(0.5),
                Margin = new Thickness(0, 0, i < SegmentCount - 1 ? 1 : 0, 0),
                SnapsToDevicePixels = true,
                Background = Palette[ZoneOf(i)][Dim],
            };
            _segments[i] = segment;
            Host.Children.Add(segment);
        }

        Loaded += (_, _) =>
        {
            _isLoaded = true;
            UpdateRegistration();
        };
        Unloaded += (_, _) =>
        {
            _isLoaded = false;
            // Unloaded unregisters unconditionally so a detached meter never holds the static
            // timer alive.
            SnakeMeterDriver.Unregister(this);
        };
        IsVisibleChanged += (_, _) => UpdateRegistration();

        RenderRealFill();
    }

    public double Level
    {
        get => (double)GetValue(LevelProperty);
        set => SetValue(LevelProperty, value);
    }

    public bool IsWebView
    {
        get => (bool)GetValue(IsWebViewProperty);
        set => SetValue(IsWebViewProperty, value);
    }

    public bool SnakeActive
    {
        get => (bool)GetValue(SnakeActiveProperty);
        set => SetValue(SnakeActiveProperty, value);
    }

    /// <summary>
    /// Use the snake rendering even where the meter does not belong to a web view.
    /// </summary>
    public bool ForceSnake
    {
        get => (bool)GetValue(ForceSnakeProperty);
        set => SetValue(ForceSnakeProperty, value);
    }

    public AudioMeterScale Scale
    {
        get => (AudioMeterScale)GetValue(ScaleProperty);
        set => SetValue(ScaleProperty, value);
    }

    /// <summary>The dead-signal state - see <see cref="NoSignalProperty"/>.</summary>
    public bool NoSignal
    {
        get => (bool)GetValue(NoSignalProperty);
        set => SetValue(NoSignalProperty, value);
    }

    private bool SnakeMode => IsWebView || ForceSnake;

    private static void OnLevelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // In snake mode the level is ignored; the fill is redrawn only when mode changes back.
        if (d is AudioMeter meter && !meter.SnakeMode) { meter.RenderRealFill(); }
    }

    private static void OnModeChanged(DependencyObject d,
        DependencyPropertyChangedEventArgs e) =>
        ((AudioMeter)d).UpdateRegistration();

    /// <summary>
    /// Snake only while this control is loaded and visible, so hidden meters
    /// do not keep the shared timer running.
    /// </summary>
    private void UpdateRegistration()
    {
        // NoSignal wins over every mode: the meter leaves the timer first so a tick cannot repaint
        // colour over the grey.
        if (NoSignal)
        {
            SnakeMeterDriver.Unregister(this);
            RenderNoSignal();
            return;
        }

        // All four conditions are needed; losing any one drops the meter off the shared timer.
        bool wantSnake = SnakeMode && SnakeActive && _isLoaded && IsVisible;
        if (wantSnake) { SnakeMeterDriver.Register(this); }
        else
        {
            SnakeMeterDriver.Unregister(this);
            // Leaving snake mode or going inactive repaints at once, since no further tick will
            // arrive for this meter.
            if (SnakeMode) { RenderSnake(0); }      // ember rest state
            else { RenderRealFill(); }
        }
    }

    private void RenderRealFill()
    {
        if (NoSignal) { RenderNoSignal(); return; }

        // Clamp to 0..1 so the linear count can never exceed SegmentCount or go negative.
        double level = Level < 0 ? 0 : Level > 1 ? 1 : Level;
        int lit = Scale == AudioMeterScale.Decibel
            ? LitSegmentsForDecibels(level)
            : (int)Math.Round(level * SegmentCount, MidpointRounding.AwayFromZero);

        for (int i = 0; i < SegmentCount; i++)
        {
            _segments[i].Background = Palette[ZoneOf(i)][i < lit ? Bright : Dim];
        }
    }

    /// <summary>
    /// Lit segment count under a logarithmic scale.
    ///
    /// Each segment is 5dB, floored at -60.
    ///
    /// 0 amplitude is -inf, which lights nothing.
    /// </summary>
    internal static int LitSegmentsForDecibels(double amplitude)
    {
        // Log10 of zero or a negative is -inf or NaN; returning early keeps both out of the cast
        // below.
        if (amplitude <= 0) { return 0; }
        double db = 20.0 * Math.Log10(amplitude);
        // The +1 lights a segment as soon as the level reaches its lower edge: -60dB gives (0/5)+1
        // = 1 lit, -3dB gives floor(57/5)+1 = 12, and 0dB gives 13, which the clamp brings back to
        // 12.
        int lit = (int)Math.Floor((db - DecibelFloor) / DecibelStep) + 1;
        return lit < 0 ? 0 : lit > SegmentCount ? SegmentCount : lit;
    }

    private void RenderNoSignal()
    {
        for (int i = 0; i < SegmentCount; i++)
        {
            _segments[i].Background = NoSignalBrush;
        }
    }

    private static SolidColorBrush CreateFrozen(Color c)
    {
        var b = new SolidColorBrush(c);
        b.Freeze();
        return b;
    }

    /// <param name="phase">0..1 position of the lit band. Internal so tests can
    /// render a frame without a dispatcher timer racing them.</param>
    internal void RenderSnake(double phase)
    {
        if (NoSignal) { RenderNoSignal(); return; }

        if (!SnakeActive)
        {
            for (int i = 0; i < SegmentCount; i++)
            {
                _segments[i].Background = Palette[ZoneOf(i)][Dim];
            }
            return;
        }

        // The band starts one segment before the first and travels SegmentCount+6 over a cycle, so
        // it enters from off the end and leaves fully: phase 0 puts head at -1, phase 1 puts it at
        // 17, past the last tail index of 11+5.
        double head = phase * (SegmentCount + 6) - 1;

        for (int i = 0; i < SegmentCount; i++)
        {
            double d = head - i;
            // Head segments (d 0..2) are full; the tail fades 0.75, 0.5, 0.25 for d 3, 4, 5;
            // beyond that and ahead of the head the value is 0.
            double t = d < 0 || d >= HeadLength + TailLength ? 0
                : d < HeadLength ? 1.0
                : 1.0 - (d - HeadLength + 1) / (TailLength + 1);

            // Quantise onto the five precomputed palette steps; 0.75 gives step 3, 0.25 gives step
            // 1.
            int b = (int)Math.Round(t * Bright);
            _segments[i].Background = Palette[ZoneOf(i)][b < 0 ? 0 : b > Bright ? Bright : b];
        }
    }

    /// <summary>
    /// Segments 0..8 are green, 9..10 amber and 11 red for a 12-segment meter.
    /// </summary>
    private static int ZoneOf(int i) => i <= 8 ? 0 : i <= 10 ? 1 : 2;

    /// <summary>
    /// Indices into each zone's precomputed ramp of Bright+1 steps, so the
    /// timer never allocates brushes.
    /// </summary>
    private const int Dim = 0;
    private const int Bright = 4;

    /// <summary>
    /// -60dB over 12 segments at 5dB each.
    /// </summary>
    private const double DecibelFloor = -60.0;

    private const double DecibelStep = 5.0;

    private static readonly SolidColorBrush[][] Palette = BuildPalette();

    /// <summary>Green, amber and red zones, each ramped from dim to bright.</summary>
    private static SolidColorBrush[][] BuildPalette()
    {
        Color[] dim =
        {
            Color.FromRgb(0x0A, 0x2C, 0x1A),
            Color.FromRgb(0x3C, 0x26, 0x0A),
            Color.FromRgb(0x3C, 0x12, 0x10),
        };
        Color[] bright =
        {
            Color.FromRgb(0x2E, 0xCC, 0x71),
            Color.FromRgb(0xE6, 0x7E, 0x22),
            Color.FromRgb(0xE7, 0x4C, 0x3C),
        };

        var palette = new SolidColorBrush[3][];
        for (int zone = 0; zone < 3; zone++)
        {
            // Bright+1 entries so index Bright itself is valid; steps 0..4 map to t 0, 0.25, 0.5,
            // 0.75, 1.
            palette[zone] = new SolidColorBrush[Bright + 1];
            for (int step = 0; step <= Bright; step++)
            {
                palette[zone][step] = CreateFrozen(Lerp(dim[zone], bright[zone], step / (double)Bright));
            }
        }
        return palette;
    }

    /// <summary>
    /// Truncating cast; t stays within 0..1 so each channel stays between its two endpoints and
    /// fits a byte.
    /// </summary>
    private static Color Lerp(Color from, Color to, double t) =>
        Color.FromRgb(
            (byte)(from.R + (to.R - from.R) * t),
            (byte)(from.G + (to.G - from.G) * t),
            (byte)(from.B + (to.B - from.B) * t));

    /// <summary>Shared timer across all instances keyed off wall-clock time.</summary>
    private static class SnakeMeterDriver
    {
        private const double CycleSeconds = 1.2;
        private static System.Windows.Threading.DispatcherTimer? _timer;
        private static readonly List<AudioMeter> _meters = new();
        private static double _phase;
        private static DateTime _last;

        public static void Register(AudioMeter m)
        {
            // Registration is idempotent because Loaded, visibility and property changes can each
            // call it repeatedly.
            if (_meters.Contains(m)) { return; }
            _meters.Add(m);
            if (_timer is null)
            {
                _timer = new System.Windows.Threading.DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(50),
                };
                _timer.Tick += Tick;
                // Reset the clock only when the timer is created, so the first tick does not add
                // the idle time since the last run.
                _last = DateTime.UtcNow;
                _timer.Start();
            }
        }

        public static void Unregister(AudioMeter m)
        {
            if (!_meters.Remove(m)) { return; }
            // The timer is torn down with the last meter and rebuilt by the next Register.
            if (_meters.Count == 0 && _timer is not null)
            {
                _timer.Stop();
                _timer.Tick -= Tick;
                _timer = null;
            }
        }

        private static void Tick(object? sender, EventArgs e)
        {
            var now = DateTime.UtcNow;
            // Advancing by elapsed wall time keeps one cycle at 1.2s even if ticks are late; a
            // 50ms tick moves phase by about 0.042.
            _phase = (_phase + (now - _last).TotalSeconds / CycleSeconds) % 1.0;
            _last = now;
            // Iterate backwards so a meter leaving the list during a render does not skip another.
            for (int i = _meters.Count - 1; i >= 0; i--) { _meters[i].RenderSnake(_phase); }
        }
    }
}

/// <summary>How the meter maps a level to lit segments.</summary>
public enum AudioMeterScale
{
    Linear,
    Decibel,
}
