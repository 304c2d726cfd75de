using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using DralaFen.App.Models;
using DralaFen.App.Services;
using DralaFen.App.Views.Controls;

namespace DralaFen.App.Views;

public partial class ColourMonogramDialog : Window
{
    /// <summary>
    /// Pixels taken from the 160-high gradient picker in compact mode, giving 140.
    /// </summary>
    private const double GradientCompactTrim = 20;
    private bool _compact;

    /// <summary>Full width of the preview; height is derived from the audience
    /// display ratio.</summary>
    private const double PreviewFullWidth = 213;

    public List<MonogramLine>? MonogramLines { get; private set; }
    /// <summary>
    /// Final selected hex accent colour emitted as a 7-character string with leading "#".
    /// Defaults to opaque black.
    /// </summary>
    public string SelectedHex { get; private set; } = "#000000";
    /// <summary>Reference canvas giving glyph offsets and sizes their meaning;
    /// the editor's canvas.</summary>
    public (int width, int height) DesignCanvas { get; private set; } = (1920, 1080);

    /// <summary>The audience display's aspect ratio the preview shows,
    /// followed while the dialog is open.</summary>
    public double AudienceAspectRatio { get; private set; } = 16.0 / 9.0;

    /// <summary>
    /// The standalone preview's MonogramCanvas, kept in sync with the editor.
    /// </summary>
    private readonly MonogramCanvas _previewCanvas = new();

    public ColourMonogramDialog()
    {
        InitializeComponent();

        StandalonePreview.Child = _previewCanvas;
        MonogramPreviewHost.Attach(_previewCanvas, Editor);

        // Sizing waits for Loaded because the fit measurements and the audience display need the
        // window laid out and shown.
        Loaded += (_, _) =>
        {
            // The first call only sizes the preview; later calls also sync it.
            bool firstRatio = true;
            // The callback first runs before the editor is initialised below, so syncing then
            // would copy an empty editor; later ratio changes resync.
            AudienceRatio.Follow(this, ratio =>
            {
                AudienceAspectRatio = ratio;
                ApplyPreviewSize(ratio);
                if (!firstRatio) MonogramPreviewHost.Sync(_previewCanvas, Editor);
                firstRatio = false;
            });

            var canvas = new DisplayService().GetAudienceCanvasSize();
            Editor.ReferenceCanvasSize = canvas;
            _previewCanvas.SetReferenceCanvasSize(canvas.width, canvas.height);
            Editor.Initialize("#000000", null, 16.0, true);
            _previewCanvas.SelectFirstNonEmpty();

            // Runs after the editor and preview hold content, so the needed height measured
            // includes them.
            ApplyCompactIfNeeded();
            // Subscribed here and removed on Closed so a closed dialog keeps no handler on the
            // static system event.
            SystemEvents.DisplaySettingsChanged += OnDisplaySettingsChanged;
        };

        Closed += (_, _) => SystemEvents.DisplaySettingsChanged -= OnDisplaySettingsChanged;
    }

    /// <summary>Shrinks the gradient picker and the preview when the full-size
    /// dialog doesn't fit the available height.</summary>
    private void ApplyCompactIfNeeded()
    {
        double full = DialogFit.NeededHeight(this);
        double available = DialogFit.AvailableHeight(this);
        _compact = full > available;
        Trace.WriteLine($"[LAYOUT] ColourMonogramDialog fit: full={full:F0} available={available:F0} → {(_compact ? "COMPACT" : "full size")}");
        // Order matters: the picker shrinks first and the preview then takes only whatever
        // shortfall remains.
        if (!_compact) return;
        double before = full;
        Editor.GradientHeight = 160 - GradientCompactTrim;
        before = TraceTrim($"gradient picker {160.0:F0} → {Editor.GradientHeight:F0}", before);

        ApplyPreviewSize(AudienceAspectRatio);
        TraceTrim("preview to the remainder", before);
        MonogramPreviewHost.Sync(_previewCanvas, Editor);
    }

    /// <summary>Sizes the standalone preview to the audience display's ratio,
    /// shrunk only if the measured shortfall says the window would
    /// scroll.</summary>
    private void ApplyPreviewSize(double ratio)
    {
        // At 16:9 the full preview is 213 × 119.8; at 4:3 it is 213 × 159.75.
        double fullH = PreviewFullWidth / ratio;
        StandalonePreview.Width = PreviewFullWidth;
        StandalonePreview.Height = fullH;
        if (!_compact)
        {
            Trace.WriteLine($"[ASPECT] ColourMonogramDialog preview sized: {PreviewFullWidth:F0}×{fullH:F0} ratio={ratio:F4}");
            return;
        }
        double available = DialogFit.AvailableHeight(this);
        double over = DialogFit.NeededHeight(this) - available;
        if (over > 0)
        {
            // Height drops by the remaining shortfall and width follows the ratio; both stay at
            // least 1 so a large shortfall never gives a zero or negative size.
            double target = Math.Max(1, fullH - over);
            StandalonePreview.Height = target;
            StandalonePreview.Width = Math.Max(1, target * ratio);
        }
        Trace.WriteLine($"[ASPECT] ColourMonogramDialog preview sized (compact): {StandalonePreview.Width:F0}×{StandalonePreview.Height:F0} " +
                        $"of full {PreviewFullWidth:F0}×{fullH:F0}, ratio={ratio:F4}, available={available:F0}, over={over:F0}");
    }

    /// <summary>
    /// Returns the new needed height so successive trims can each report their own saving.
    /// </summary>
    private double TraceTrim(string what, double before)
    {
        double after = DialogFit.NeededHeight(this);
        Trace.WriteLine($"[LAYOUT] ColourMonogramDialog compact trim — {what}: {before:F0} → {after:F0} (−{before - after:F0})");
        return after;
    }

    private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        WindowDragHelper.BeginDrag(this, e);
    }

    private void OK_Click(object sender, RoutedEventArgs e)
    {
        // Design canvas comes from the editor's reference size, which follows the audience display
        // while open.
        var (hex, lines, _, _) = Editor.GetResult();
        SelectedHex = hex;
        MonogramLines = lines;
        DesignCanvas = Editor.ReferenceCanvasSize;
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    private void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Enter) OK_Click(this, new RoutedEventArgs());
        if (e.Key == System.Windows.Input.Key.Escape) DialogResult = false;
    }

    private void OnDisplaySettingsChanged(object? sender, EventArgs e)
    {
        // DisplaySettingsChanged may arrive off the UI thread, so the update is marshalled to the
        // dispatcher.
        Dispatcher.InvokeAsync(() =>
        {
            var canvas = new DisplayService().GetAudienceCanvasSize();
            Editor.ReferenceCanvasSize = canvas;
            _previewCanvas.SetReferenceCanvasSize(canvas.width, canvas.height);
            MonogramPreviewHost.Sync(_previewCanvas, Editor);
        });
    }
}
