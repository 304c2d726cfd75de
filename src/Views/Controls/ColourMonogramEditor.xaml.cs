/*
 * A WPF user control for editing a monogram of up to five text lines, a colour hex from the
 * embedded picker and a shared black or white text colour. Each line's font, size, manual-size
 * flag and stored position are kept in five-slot arrays indexed by line, matching the L1Text to
 * L5Text boxes. Initialize loads these arrays and boxes, and text edits and the font popup change
 * them. Text and font edits auto-fit the size of lines not marked manually sized. GetResult reads
 * the state back into MonogramLine objects, and most edits raise ColourChanged so a host can
 * refresh.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using DralaFen.App.Services;
using DralaFen.App.Models;

namespace DralaFen.App.Views.Controls;

public partial class ColourMonogramEditor : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Raised by picker changes, text edits, font selection, the colour toggle and Initialize;
    /// AddLine_Click does not raise it.
    /// </summary>
    public event Action? ColourChanged;                   // fired on ANY change (including text)

    public string SelectedHex => Picker.SelectedHex;

    public double GradientHeight
    {
        get => Picker.GradientHeight;
        // The layout row height is set together with the picker's gradient height so the row
        // always matches the gradient it holds.
        set { Picker.GradientHeight = value; GradientRow.Height = new GridLength(value); }
    }

    /// <summary>
    /// Exact string comparison against the value SetColourToggle writes, so this is true only while
    /// white is the chosen text colour.
    /// </summary>
    public bool TextColourIsWhite => _textColour == "#FFFFFF";

    /// <summary>
    /// Returns canvas position for a given line index (0-based).
    /// </summary>
    public Func<int, (double x, double y)?>? LinePositionProvider { get; set; }

    /// <summary>Reference canvas size used for auto-fit.</summary>
    public (int Width, int Height) ReferenceCanvasSize { get; set; } = (1920, 1080);

    /// <summary>
    /// Set while Initialize writes the text boxes so Line_TextChanged skips auto-fit and loaded
    /// font sizes are not overwritten.
    /// </summary>
    private bool _updating;
    /// <summary>
    /// Slot i of these arrays belongs to text box L(i+1)Text; every array has exactly five slots.
    /// </summary>
    private readonly string[] _lineFont     = Enumerable.Repeat("Edwardian Script ITC", 5).ToArray();
    /// <summary>
    /// Default sizes: the first line is larger (72) than the other four (28) until loaded or
    /// fitted.
    /// </summary>
    private readonly double[] _lineSize     = new double[] { 72, 28, 28, 28, 28 };
    private readonly bool[]   _lineManuallySized = new bool[5];
    private readonly double?[] _linePosX    = new double?[5];
    private readonly double?[] _linePosY    = new double?[5];
    private double _lineSpacing = 16;
    private int    _visibleLines = 2;
    private string _textColour  = "#FFFFFF";

    // ── Construction ──────────────────────────────────────────────────────────

    public ColourMonogramEditor()
    {
        InitializeComponent();
        // Builds the font-button labels before any Initialize so they show the default font.
        for (int i = 0; i < 5; i++) UpdateFontButtonLabel(i);
        Picker.ColourChanged += () => ColourChanged?.Invoke();

        System.Diagnostics.Trace.WriteLine(
            "[MONOGRAM-UI] ColourMonogramEditor initialized (in-editor preview removed; ColourChanged fires on update)");

        // Loaded runs after any Initialize call made before the control is shown, so this
        // re-applies the current text colour and keeps the bgWhite passed to Initialize.
        Loaded += (_, _) => SetColourToggle(TextColourIsWhite);
    }

    public void Initialize(string hex,
                           System.Collections.Generic.List<MonogramLine>? lines,
                           double spacing,
                           bool bgWhite)
    {
        System.Diagnostics.Trace.WriteLine(
            $"[MONOGRAM] Editor.Initialize: hex={hex}, lines={lines?.Count ?? 0}, spacing={spacing:F1}, bgWhite={bgWhite}");
        Picker.SetHex(hex);

        TextBox[] textBoxes = { L1Text, L2Text, L3Text, L4Text, L5Text };
        if (lines != null)
        {
            // Extra lines beyond five are ignored, and at least two lines stay visible; e.g. one
            // loaded line gives n=1 and _visibleLines=2, seven give n=5.
            int n = Math.Min(lines.Count, 5);
            _visibleLines = Math.Max(2, n);
            _updating     = true;
            for (int i = 0; i < n; i++)
            {
                var m = lines[i];
                _lineFont[i]        = m.FontFamily;
                _lineSize[i]        = m.FontSize;
                _lineManuallySized[i] = m.ManuallySized;
                _linePosX[i]        = m.PosX;
                _linePosY[i]        = m.PosY;
                if (i == 0)
                {
                    _textColour = m.TextColour;
                }
                textBoxes[i].Text = m.Text;
                UpdateFontButtonLabel(i);
            }
            _updating = false;
            if (_visibleLines >= 3) L3Container.Visibility = Visibility.Visible;
            if (_visibleLines >= 4) L4Container.Visibility = Visibility.Visible;
            if (_visibleLines >= 5) { L5Container.Visibility = Visibility.Visible; AddLineBtn.Visibility = Visibility.Collapsed; }
        }

        // Spacing and the colour toggle are applied even when lines is null.
        _lineSpacing = spacing;
        SetColourToggle(bgWhite);

        // SetColourToggle has already raised ColourChanged, so listeners get a second notification
        // here.
        ColourChanged?.Invoke();
    }

    public (string hex, System.Collections.Generic.List<MonogramLine>? lines, double spacing, bool bgWhite) GetResult()
    {
        TextBox[] textBoxes = { L1Text, L2Text, L3Text, L4Text, L5Text };
        System.Collections.Generic.List<MonogramLine> lines = new();
        bool first = true;

        for (int i = 0; i < 5; i++)
        {
            // Blank lines are dropped, so output order is compacted; e.g. text in slots 0 and 2
            // gives two MonogramLine entries.
            string text = textBoxes[i]?.Text ?? "";
            if (string.IsNullOrWhiteSpace(text))
                continue;

            // The provider's position takes priority; if it is absent or returns null, the stored
            // position is used only when both X and Y are set.
            var pos = LinePositionProvider?.Invoke(i) ?? (_linePosX[i] is double sx && _linePosY[i] is double sy
                ? (sx, sy)
                : ((double, double)?)null);

            // Spacing before an entry is 0 for the first line actually emitted, which is not
            // necessarily slot 0, and _lineSpacing for every later one.
            lines.Add(new MonogramLine
            {
                Text              = text,
                FontFamily        = _lineFont[i],
                FontSize          = _lineSize[i],
                TextColour        = _textColour,
                Alignment         = TextAlignment.Center,
                SpacingBefore     = first ? 0 : _lineSpacing,
                PosX              = pos?.x,
                PosY              = pos?.y,
                ManuallySized     = _lineManuallySized[i],
            });

            first = false;
        }

        // Derived from the text colour in the same way Initialize's bgWhite sets it, so passing
        // the result back to Initialize restores the same toggle.
        bool bgWhite = _textColour == "#FFFFFF";
        // Returns null rather than an empty list when every line is blank.
        return (SelectedHex, lines.Count > 0 ? lines : null, _lineSpacing, bgWhite);
    }

    /// <summary>
    /// Per-line snapshot of text, font, font size, manual-size flag and position.
    /// </summary>
    public IReadOnlyList<(int idx, string text, string font, double size, bool manuallySized, double? posX, double? posY)> GetLineStates()
    {
        // Unlike GetResult, this includes all five slots, whether hidden or blank, and does not
        // consult LinePositionProvider.
        TextBox[] textBoxes = { L1Text, L2Text, L3Text, L4Text, L5Text };
        var states = new List<(int, string, string, double, bool, double?, double?)>(5);

        for (int i = 0; i < 5; i++)
        {
            states.Add((
                i,
                textBoxes[i]?.Text ?? "",
                _lineFont[i],
                _lineSize[i],
                _lineManuallySized[i],
                _linePosX[i],
                _linePosY[i]));
        }
        return states;
    }

    /// <summary>
    /// Lets the caller adjust a single line's font-size + manual-size flag in-place.
    /// </summary>
    public void SetLineSizeManual(int lineIdx, double fontSize)
    {
        // Out-of-range indices are ignored. Setting the flag stops later text and font edits from
        // auto-fitting this line. No ColourChanged is raised.
        if (lineIdx < 0 || lineIdx > 4) return;
        _lineSize[lineIdx] = fontSize;
        _lineManuallySized[lineIdx] = true;
    }

    // ── Black/White toggle ────────────────────────────────────────────────────

    private static readonly SolidColorBrush ActiveBrush   = new(Color.FromRgb(0x29, 0x80, 0xB9));
    private static readonly SolidColorBrush InactiveBrush = new(Color.FromRgb(0x2E, 0x2E, 0x2E));
    private static readonly string[] FontOptions =
        { "Edwardian Script ITC", "Great Vibes", "Segoe UI", "Georgia",
          "Times New Roman", "Palatino Linotype", "Brush Script MT", "Courier New" };

    private void SetColourToggle(bool isWhite)
    {
        // The single text colour for every line is set here, and the chosen button gets
        // ActiveBrush while the other is dimmed.
        _textColour = isWhite ? "#FFFFFF" : "#000000";

        ColourWhiteBtn.Background = isWhite ? ActiveBrush : InactiveBrush;
        ColourWhiteBtn.Foreground = isWhite ? Brushes.White : new SolidColorBrush(Color.FromRgb(0x88, 0x88, 0x88));
        ColourBlackBtn.Background = isWhite ? InactiveBrush : ActiveBrush;
        ColourBlackBtn.Foreground = isWhite ? new SolidColorBrush(Color.FromRgb(0x88, 0x88, 0x88)) : Brushes.White;

        ColourChanged?.Invoke();
    }

    // ── Per-line format ───────────────────────────────────────────────────────

    private void OpenFormatPopup(int idx, Button anchor)
    {
        // The list is rebuilt on every open so the highlighted row reflects the line's current
        // font.
        BuildLineFontList(idx);
        LineFormatPopup.PlacementTarget = anchor;
        LineFormatPopup.Placement       = PlacementMode.Bottom;
        LineFormatPopup.IsOpen          = true;
    }

    private void BuildLineFontList(int idx)
    {
        LineFormatFontListPanel.Children.Clear();
        var selectedBrush = new SolidColorBrush(Color.FromRgb(0x29, 0x80, 0xB9));
        var normalBrush   = new SolidColorBrush(Color.FromRgb(0x25, 0x25, 0x25));
        var hoverBrush    = new SolidColorBrush(Color.FromRgb(0x38, 0x38, 0x38));

        foreach (var fontName in FontOptions)
        {
            // A font loaded from data that is not in FontOptions leaves no row highlighted.
            bool isSelected = fontName == _lineFont[idx];
            var border = new Border
            {
                Background = isSelected ? selectedBrush : normalBrush,
                Padding    = new Thickness(8, 5, 8, 5),
                Cursor     = Cursors.Hand,
                Child      = new TextBlock
                {
                    Text       = fontName,
                    FontFamily = FontResolver.Resolve(fontName),
                    Foreground = Brushes.White,
                    FontSize   = 13
                }
            };
            // Each row's handlers capture its own fontName and the line index. Hover only
            // recolours rows that are not the current font, and leaving restores the right colour.
            border.MouseLeftButtonUp += (_, _) => SelectLineFont(idx, fontName);
            border.MouseEnter        += (_, _) => { if (fontName != _lineFont[idx]) border.Background = hoverBrush; };
            border.MouseLeave        += (_, _) => border.Background = fontName == _lineFont[idx] ? selectedBrush : normalBrush;
            LineFormatFontListPanel.Children.Add(border);
        }
    }

    private void SelectLineFont(int idx, string font)
    {
        _lineFont[idx] = font;
        UpdateFontButtonLabel(idx);
        LineFormatPopup.IsOpen = false;

        // Re-fit size for the new font only when this line is auto-sized.
        // Manually-sized lines keep their value across font changes — honouring
        // the user's chosen size even if the new font is wider at that size.
        TextBox[] textBoxes = { L1Text, L2Text, L3Text, L4Text, L5Text };
        string text = textBoxes[idx]?.Text ?? "";
        // Auto-fit runs only for auto-sized lines with non-blank text; otherwise the size is kept
        // as it is.
        if (!_lineManuallySized[idx] && !string.IsNullOrWhiteSpace(text))
            AutoFitFontSize(idx, text);

        ColourChanged?.Invoke();
    }

    /// <summary>
    /// Any index outside 0 to 3 maps to the fifth button.
    /// </summary>
    private Button FontButton(int idx) => idx switch { 0 => L1FmtBtn, 1 => L2FmtBtn, 2 => L3FmtBtn, 3 => L4FmtBtn, _ => L5FmtBtn };

    private void UpdateFontButtonLabel(int idx)
    {
        // Replaces the whole button content. The right margin of 12 keeps the trimmed font name
        // clear of the dropdown arrow.
        FontButton(idx).Content = new Grid
        {
            Children =
            {
                new TextBlock
                {
                    Text              = _lineFont[idx],
                    FontFamily        = FontResolver.Resolve(_lineFont[idx]),
                    Foreground        = Brushes.White,
                    FontSize          = 12,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming      = TextTrimming.CharacterEllipsis,
                    Margin            = new Thickness(0, 0, 12, 0)
                },
                new TextBlock
                {
                    Text                = "▾",
                    Foreground          = new SolidColorBrush(Color.FromRgb(0x66, 0x66, 0x66)),
                    FontSize            = 11,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment   = VerticalAlignment.Center
                }
            }
        };
    }

    // ── Event handlers ────────────────────────────────────────────────────────

    private void Line_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // The sender is matched to its slot by reference. Blank text skips fitting, so a cleared
        // line keeps its last size.
        if (!_updating && sender is TextBox tb && !string.IsNullOrWhiteSpace(tb.Text))
        {
            TextBox[] textBoxes = { L1Text, L2Text, L3Text, L4Text, L5Text };
            int lineIdx = Array.IndexOf(textBoxes, tb);
            if (lineIdx >= 0 && !_lineManuallySized[lineIdx])
                AutoFitFontSize(lineIdx, tb.Text);
        }
        // Raised even during Initialize's loading and for blank text.
        ColourChanged?.Invoke();
    }

    /// <summary>
    /// Scales font size so the given line fits the reference canvas.
    /// </summary>
    private void AutoFitFontSize(int lineIdx, string text)
    {
        var canvas = ReferenceCanvasSize;
        // The fit uses the current visible-line count, but adding a line does not re-fit existing
        // lines.
        double? newSize = MonogramAutoFit.FitFontSize(text, _lineFont[lineIdx], _visibleLines,
                                                       canvas.Width, canvas.Height);
        // When FitFontSize returns null, the line's size stays unchanged.
        if (newSize is double fitted)
        {
            _lineSize[lineIdx] = fitted;

            System.Diagnostics.Trace.WriteLine(
                $"[MONOGRAM] AutoFitFontSize: idx={lineIdx}, size={_lineSize[lineIdx]}, " +
                $"canvas={canvas.Width}×{canvas.Height}, visibleLines={_visibleLines}");
        }
    }

    private void L1FmtBtn_Click (object sender, RoutedEventArgs e) => OpenFormatPopup(0, (Button)sender);
    private void L2FmtBtn_Click (object sender, RoutedEventArgs e) => OpenFormatPopup(1, (Button)sender);
    private void L3FmtBtn_Click (object sender, RoutedEventArgs e) => OpenFormatPopup(2, (Button)sender);
    private void L4FmtBtn_Click (object sender, RoutedEventArgs e) => OpenFormatPopup(3, (Button)sender);
    private void L5FmtBtn_Click (object sender, RoutedEventArgs e) => OpenFormatPopup(4, (Button)sender);

    /// <summary>
    /// Clearing raises TextChanged, so Line_TextChanged still notifies listeners; the blank text
    /// skips auto-fit.
    /// </summary>
    private void L1ClearBtn_Click(object sender, RoutedEventArgs e) => L1Text.Clear();
    private void L2ClearBtn_Click(object sender, RoutedEventArgs e) => L2Text.Clear();
    private void L3ClearBtn_Click(object sender, RoutedEventArgs e) => L3Text.Clear();
    private void L4ClearBtn_Click(object sender, RoutedEventArgs e) => L4Text.Clear();
    private void L5ClearBtn_Click(object sender, RoutedEventArgs e) => L5Text.Clear();

    private void AddLine_Click(object sender, RoutedEventArgs e)
    {
        // No upper bound is needed in practice because the add button collapses when the fifth
        // line is shown. Only visibility changes here, with no ColourChanged and no re-fit.
        _visibleLines++;
        switch (_visibleLines)
        {
            case 3: L3Container.Visibility = Visibility.Visible; break;
            case 4: L4Container.Visibility = Visibility.Visible; break;
            case 5: L5Container.Visibility = Visibility.Visible; AddLineBtn.Visibility = Visibility.Collapsed; break;
        }
    }

    /// <summary>
    /// Both toggle buttons go through SetColourToggle, which raises ColourChanged.
    /// </summary>
    private void ColourWhite_Click(object sender, RoutedEventArgs e) => SetColourToggle(true);
    private void ColourBlack_Click(object sender, RoutedEventArgs e) => SetColourToggle(false);
}
