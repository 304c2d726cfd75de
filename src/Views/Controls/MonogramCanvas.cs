/*
 * Shows up to five text lines on a fixed reference-size canvas that a Viewbox scales uniformly to
 * fit the control. Unpinned lines are stacked and centred by RelayoutAutoLines after each upsert,
 * removal or reference-size change. Pinned lines keep their own Canvas.Left/Top, which comes from
 * a seed position, a drag or a resize. Dragging a wrapper moves it under mouse capture, clamped to
 * the canvas and snapped to the centre lines. Dragging a corner handle scales FontSize by the
 * ratio of distances to the opposite corner and raises LineResized. MonogramPreviewHost connects
 * an editor: the editor reads normalised positions from the canvas, manual sizes go back to the
 * editor, and Sync re-applies the background and every line.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using WpfPanel = System.Windows.Controls.Panel;

namespace DralaFen.App.Views.Controls;

/// <summary>
/// Freeform vector monogram canvas. Each line is an independent, draggable,
/// auto-sizing text block (up to 5). Lines that have never been dragged are
/// laid out in the centred vertical block; dragged lines are pinned at their
/// own position. Rendered at a reference size (1920x1080 by default) and
/// scaled via Viewbox. Drag/resize work off the Canvas position and FontSize.
/// Positions are stored normalised (0..1 of ref width / height) so the
/// resolution stamper can map to the real recording canvas.
/// </summary>
public sealed class MonogramCanvas : Grid
{
    /// <summary>
    /// Green used for the dashed selection outline and the handle strokes.
    /// </summary>
    private static readonly Color AccentColor = Color.FromRgb(0x27, 0xAE, 0x60);
    /// <summary>
    /// Bounds used only when resizing with a handle; UpsertLine applies whatever size it is given
    /// without clamping.
    /// </summary>
    internal const double MinFontSize = 8;
    internal const double MaxFontSize = 4000;

    /// <summary>
    /// Drawing surface in reference units: all positions, clamping and snap maths use its
    /// coordinates, not screen pixels.
    /// </summary>
    private readonly Canvas _canvas;
    /// <summary>
    /// Guide lines through the canvas centre, shown only while a drag is snapped and hidden again
    /// by EndGesture.
    /// </summary>
    private readonly Line _hSnap;
    private readonly Line _vSnap;
    /// <summary>
    /// Reference size used as the divisor for normalised positions; SetReferenceCanvasSize never
    /// sets it to zero or a negative value.
    /// </summary>
    private int _canvasW = 1920;
    private int _canvasH = 1080;
    /// <summary>
    /// Chrome measurements in reference units, derived from the reference width so they stay
    /// visible after Viewbox scaling.
    /// </summary>
    private double _handleSize;
    private double _selStroke;
    private double _snapThreshold;

    /// <summary>
    /// Visuals of one line: a transparent Grid wrapper (the drag target) holding the text, a dashed
    /// selection rectangle and four corner handles.
    /// </summary>
    private sealed class LineElement
    {
        public required int Index;
        public required Grid Wrapper;
        public required TextBlock Text;
        public required Rectangle Selection;
        public required Rectangle[] Handles;
        public string FontName = "";
        public Color Colour;
        /// <summary>
        /// Once true, RelayoutAutoLines skips the line and it keeps its own position; nothing in
        /// this class sets it back to false.
        /// </summary>
        public bool Pinned;
    }

    /// <summary>
    /// Slots indexed by line number 0..4; null means that line has no element on the canvas.
    /// </summary>
    private readonly LineElement?[] _lines = new LineElement?[5];
    /// <summary>
    /// Line indices ordered by last touch; ApplyZOrder gives entry i the ZIndex i + 1, so the last
    /// entry draws on top.
    /// </summary>
    private readonly List<int> _recency = [];
    /// <summary>
    /// -1 means no line is selected.
    /// </summary>
    private int _selected = -1;

    public MonogramCanvas()
    {
        _canvas = new Canvas
        {
            Width = _canvasW,
            Height = _canvasH,
            Background = new SolidColorBrush(Colors.Black),
            ClipToBounds = true,
        };
        _canvas.MouseLeftButtonDown += (_, e) =>
        {
            // Only a click whose source is the canvas itself (empty background) clears the
            // selection; wrapper clicks are marked Handled in BeginDrag.
            if (ReferenceEquals(e.Source, _canvas)) Select(-1);
        };

        _hSnap = new Line
        {
            Stroke = new SolidColorBrush(Color.FromRgb(0xFF, 0xC8, 0x00)),
            Opacity = 0.4,
            Visibility = Visibility.Collapsed,
            IsHitTestVisible = false,
        };
        _vSnap = new Line
        {
            Stroke = new SolidColorBrush(Color.FromRgb(0xFF, 0xC8, 0x00)),
            Opacity = 0.4,
            Visibility = Visibility.Collapsed,
            IsHitTestVisible = false,
        };
        _canvas.Children.Add(_hSnap);
        _canvas.Children.Add(_vSnap);
        // Uniform stretch keeps the reference aspect ratio and letterboxes the canvas when the
        // available space has a different shape.
        Children.Add(new Viewbox
        {
            Stretch = Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            Child = _canvas,
        });
        // With the default width 1920 this gives handles of 57.6, a stroke of 11.52 and a snap
        // threshold of 28.8.
        RefreshChromeSizes();
    }

    /// <summary>
    /// Raised during a handle resize with the line index and the new, already clamped font size.
    /// </summary>
    public event Action<int, double>? LineResized;

    public void SetReferenceCanvasSize(int w, int h)
    {
        // Invalid or unchanged sizes leave everything as it is.
        if (w <= 0 || h <= 0 || (w == _canvasW && h == _canvasH)) return;
        // Pinned lines are rescaled so their normalised position is kept, e.g. Left 960 at width
        // 1920 becomes 640 at width 1280; this must run before _canvasW and _canvasH are
        // overwritten because it divides by the old size.
        foreach (var el in _lines)
        {
            if (el is null || !el.Pinned) continue;
            Canvas.SetLeft(el.Wrapper, Canvas.GetLeft(el.Wrapper) / _canvasW * w);
            Canvas.SetTop(el.Wrapper, Canvas.GetTop(el.Wrapper) / _canvasH * h);
        }
        _canvasW = w;
        _canvasH = h;
        _canvas.Width = w;
        _canvas.Height = h;
        RefreshChromeSizes();
        // Unpinned lines are re-centred on the new size instead of being rescaled.
        RelayoutAutoLines();
    }

    public void SetBackgroundColour(Color colour)
    {
        _canvas.Background = new SolidColorBrush(colour);
    }

    public void UpsertLine(int index, string text, string fontFamily, double fontSize, Color colour,
        double? seedPosX = null, double? seedPosY = null)
    {
        // Indices outside 0..4 are ignored silently.
        if (index < 0 || index > 4) return;
        var el = _lines[index];
        var isNew = false;
        if (el is null)
        {
            el = CreateElement(index);
            _lines[index] = el;
            _canvas.Children.Add(el.Wrapper);
            isNew = true;
            // Seeds are normalised (0..1) and apply only when the element is created; both must be
            // present, otherwise the new line stays unpinned and auto-laid-out.
            if (seedPosX is { } sx && seedPosY is { } sy)
            {
                el.Pinned = true;
                Canvas.SetLeft(el.Wrapper, sx * _canvasW);
                Canvas.SetTop(el.Wrapper, sy * _canvasH);
            }
        }

        var textChanged = el.Text.Text != text;
        if (textChanged) el.Text.Text = text;
        if (el.FontName != fontFamily)
        {
            el.FontName = fontFamily;
            el.Text.FontFamily = Services.FontResolver.Resolve(fontFamily);
        }
        // A small tolerance skips rewriting FontSize when the values differ only by floating-point
        // noise.
        if (Math.Abs(el.Text.FontSize - fontSize) > 0.01) el.Text.FontSize = fontSize;
        if (el.Colour != colour)
        {
            el.Colour = colour;
            el.Text.Foreground = new SolidColorBrush(colour);
        }
        // Only a text change selects the line and brings it to the front; font, size or colour
        // changes alone do not.
        if (textChanged)
        {
            BumpRecency(index);
            Select(index);
        }
        // Runs on every call because text, font or size changes alter the measured heights of auto
        // lines.
        RelayoutAutoLines();
    }

    /// <summary>
    /// Selects the lowest-numbered line with non-empty text, or clears the selection when there is
    /// none.
    /// </summary>
    public void SelectFirstNonEmpty()
    {
        for (var i = 0; i < 5; i++)
        {
            var el = _lines[i];
            if (el is not null && !string.IsNullOrEmpty(el.Text.Text))
            {
                Select(i);
                return;
            }
        }
        Select(-1);
    }

    public void RemoveLine(int index)
    {
        if (index < 0 || index > 4) return;
        var el = _lines[index];
        if (el is null) return;
        _canvas.Children.Remove(el.Wrapper);
        _lines[index] = null;
        _recency.Remove(index);
        // The removed element's selection chrome leaves the canvas with it, so only the index
        // needs resetting.
        if (_selected == index) _selected = -1;
        // Renumbers the remaining recency entries so their ZIndex values stay contiguous.
        ApplyZOrder();
        RelayoutAutoLines();
    }

    public (double x, double y)? GetNormalizedPosition(int index)
    {
        if (index < 0 || index > 4) return null;
        var el = _lines[index];
        if (el is null) return null;
        // Divides by the reference size, e.g. Left 480 and Top 270 on 1920x1080 gives (0.25,
        // 0.25); for an auto line this is its current centred position.
        return (Canvas.GetLeft(el.Wrapper) / _canvasW, Canvas.GetTop(el.Wrapper) / _canvasH);
    }

    private void RefreshChromeSizes()
    {
        // Chrome scales with the reference width but has floors, so small reference canvases still
        // get usable handles and strokes.
        _handleSize = Math.Max(24, _canvasW * 0.03);
        _selStroke = Math.Max(4, _canvasW * 0.006);
        _snapThreshold = _canvasW * 0.015;
        foreach (var el in _lines)
            if (el is not null) ApplyChromeSizes(el);
    }

    private void ApplyChromeSizes(LineElement el)
    {
        el.Selection.StrokeThickness = _selStroke;
        el.Selection.StrokeDashArray = [4, 2];
        // The negative margin draws the outline outside the text bounds, clear of the glyphs.
        el.Selection.Margin = new Thickness(-_selStroke * 2);
        foreach (var h in el.Handles)
        {
            h.Width = _handleSize;
            h.Height = _handleSize;
            // A negative half-size margin centres each handle on its wrapper corner.
            h.Margin = new Thickness(-_handleSize / 2);
            h.StrokeThickness = _selStroke * 0.7;
        }
    }

    private LineElement CreateElement(int index)
    {
        var text = new TextBlock
        {
            Text = "",
            FontSize = 36,
            Foreground = new SolidColorBrush(Colors.White),
            TextWrapping = TextWrapping.Wrap,
            IsHitTestVisible = false,
        };
        var selection = new Rectangle
        {
            Stroke = new SolidColorBrush(AccentColor),
            RadiusX = 2,
            RadiusY = 2,
            IsHitTestVisible = false,
            Visibility = Visibility.Collapsed,
        };
        // Corners are numbered 0 top-left, 1 top-right, 2 bottom-left, 3 bottom-right; the
        // alignments, cursors, BeginResize anchors and OnResizeMove placement all rely on this
        // numbering.
        var handles = new Rectangle[4];
        var wrapper = new Grid
        {
            Background = System.Windows.Media.Brushes.Transparent,
            Cursor = System.Windows.Input.Cursors.SizeAll,
        };
        wrapper.Children.Add(text);
        wrapper.Children.Add(selection);
        for (var c = 0; c < 4; c++)
        {
            var h = new Rectangle
            {
                Fill = System.Windows.Media.Brushes.White,
                Stroke = new SolidColorBrush(AccentColor),
                Visibility = Visibility.Collapsed,
                HorizontalAlignment = (c is 0 or 2) ? HorizontalAlignment.Left : HorizontalAlignment.Right,
                VerticalAlignment = (c is 0 or 1) ? VerticalAlignment.Top : VerticalAlignment.Bottom,
                Cursor = (c is 0 or 3) ? System.Windows.Input.Cursors.SizeNWSE : System.Windows.Input.Cursors.SizeNESW,
            };
            // Copies the loop variable so that each handler captures its own corner.
            var corner = c;
            h.MouseLeftButtonDown += (_, e) => BeginResize(index, corner, e);
            h.MouseMove += (_, e) => OnResizeMove(e);
            h.MouseLeftButtonUp += (_, _) => EndGesture();
            handles[c] = h;
            wrapper.Children.Add(h);
        }
        var el = new LineElement
        {
            Index = index,
            Wrapper = wrapper,
            Text = text,
            Selection = selection,
            Handles = handles,
        };
        ApplyChromeSizes(el);
        // The transparent background makes the whole wrapper hit-testable while the text itself is
        // not. Handles sit inside the wrapper, so BeginResize marks the event Handled to stop a
        // drag starting as well.
        wrapper.MouseLeftButtonDown += (_, e) => BeginDrag(index, e);
        wrapper.MouseMove += (_, e) => OnDragMove(e);
        wrapper.MouseLeftButtonUp += (_, _) => EndGesture();
        return el;
    }

    /// <summary>
    /// Shows the selection chrome on the given line only; -1 hides it on every line.
    /// </summary>
    private void Select(int index)
    {
        _selected = index;
        for (var i = 0; i < 5; i++)
        {
            var el = _lines[i];
            if (el is null) continue;
            var visible = i == index ? Visibility.Visible : Visibility.Collapsed;
            el.Selection.Visibility = visible;
            foreach (var h in el.Handles) h.Visibility = visible;
        }
    }

    private void BumpRecency(int index)
    {
        _recency.Remove(index);
        _recency.Add(index);
        ApplyZOrder();
    }

    private void ApplyZOrder()
    {
        // Lines never bumped keep the default ZIndex and fall back to child order.
        for (var i = 0; i < _recency.Count; i++)
        {
            var el = _lines[_recency[i]];
            if (el is not null) WpfPanel.SetZIndex(el.Wrapper, i + 1);
        }
    }

    /// <summary>
    /// Stacks unpinned lines in index order as one block centred vertically, each centred
    /// horizontally. With heights 100 and 50 on a canvas 1080 high, totalH is 150, so the tops are
    /// 465 and 565. Empty lines measure (0, 0) and take no space.
    /// </summary>
    private void RelayoutAutoLines()
    {
        var measured = new List<(LineElement el, double w, double h)>();
        var totalH = 0.0;
        for (var i = 0; i < 5; i++)
        {
            var el = _lines[i];
            if (el is null || el.Pinned) continue;
            var (w, h) = MeasureLine(el);
            measured.Add((el, w, h));
            totalH += h;
        }
        if (measured.Count == 0) return;
        var y = (_canvasH - totalH) / 2;
        foreach (var (el, w, h) in measured)
        {
            Canvas.SetLeft(el.Wrapper, (_canvasW - w) / 2);
            Canvas.SetTop(el.Wrapper, y);
            y += h;
        }
    }

    private static (double w, double h) MeasureLine(LineElement el)
        => MeasureText(el.Text.Text, el.FontName, el.Text.FontSize);

    /// <summary>
    /// Measures the text unwrapped with pixelsPerDip 1.0, in reference units; empty text gives (0,
    /// 0).
    /// </summary>
    private static (double w, double h) MeasureText(string text, string font, double size)
    {
        if (string.IsNullOrEmpty(text)) return (0, 0);
        var ft = new FormattedText(
            text,
            System.Globalization.CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight,
            new Typeface(Services.FontResolver.Resolve(font), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal),
            size,
            System.Windows.Media.Brushes.Black,
            1.0);
        return (ft.Width, ft.Height);
    }

    // -- Drag (move) --

    private bool _dragging;
    private LineElement? _dragEl;
    private System.Windows.Point _dragStartMouse;
    private System.Windows.Point _dragStartElem;

    /// <summary>
    /// Records the mouse and element start points in canvas coordinates and captures the mouse so
    /// moves keep arriving once the pointer leaves the wrapper.
    /// </summary>
    private void BeginDrag(int index, System.Windows.Input.MouseButtonEventArgs e)
    {
        var el = _lines[index];
        if (el is null) return;
        Select(index);
        BumpRecency(index);
        _dragging = true;
        _dragEl = el;
        _dragStartMouse = e.GetPosition(_canvas);
        _dragStartElem = new System.Windows.Point(Canvas.GetLeft(el.Wrapper), Canvas.GetTop(el.Wrapper));
        el.Wrapper.CaptureMouse();
        e.Handled = true;
    }

    private void OnDragMove(System.Windows.Input.MouseEventArgs e)
    {
        if (!_dragging || _dragEl is not { } el) return;
        var w = el.Wrapper.ActualWidth;
        var h = el.Wrapper.ActualHeight;
        // ActualWidth is 0 until the wrapper has been laid out, so the measured text size stands
        // in.
        if (w <= 0)
        {
            var (mw, mh) = MeasureLine(el);
            w = mw; h = mh;
        }
        var pos = e.GetPosition(_canvas);
        var newX = _dragStartElem.X + (pos.X - _dragStartMouse.X);
        var newY = _dragStartElem.Y + (pos.Y - _dragStartMouse.Y);
        // Keeps the wrapper fully inside the canvas; Max(0, …) pins an element wider or taller
        // than the canvas at 0.
        newX = Math.Clamp(newX, 0, Math.Max(0, _canvasW - w));
        newY = Math.Clamp(newY, 0, Math.Max(0, _canvasH - h));

        var centerX = _canvasW / 2.0;
        var centerY = _canvasH / 2.0;
        // Snaps when the element centre is within the threshold of the canvas centre, e.g. width
        // 1920 gives a threshold of 28.8, and w = 400 with newX = 750 has its centre at 950, 10
        // away, so newX becomes 760.
        var snapV = Math.Abs((newX + w / 2) - centerX) < _snapThreshold;
        var snapH = Math.Abs((newY + h / 2) - centerY) < _snapThreshold;
        if (snapV) newX = centerX - w / 2;
        if (snapH) newY = centerY - h / 2;

        // Pins only after real movement, so a plain click selects the line without taking it out
        // of auto layout.
        if (Math.Abs(newX - _dragStartElem.X) > 0.01 || Math.Abs(newY - _dragStartElem.Y) > 0.01)
            el.Pinned = true;

        Canvas.SetLeft(el.Wrapper, newX);
        Canvas.SetTop(el.Wrapper, newY);
        UpdateSnapGuides(snapH, snapV, centerX, centerY);
        e.Handled = true;
    }

    // -- Resize (corner handles, drag-distance ratio → font size) --

    private LineElement? _resizeEl;
    private int _resizeCorner;
    private System.Windows.Point _resizeAnchor;
    private double _resizeStartDist;
    private double _resizeStartSize;

    private void BeginResize(int index, int corner, System.Windows.Input.MouseButtonEventArgs e)
    {
        var el = _lines[index];
        if (el is null) return;
        Select(index);
        BumpRecency(index);
        // Uses the measured text size rather than the wrapper's ActualWidth/ActualHeight to place
        // the anchor.
        var (w, h) = MeasureLine(el);
        var left = Canvas.GetLeft(el.Wrapper);
        var top = Canvas.GetTop(el.Wrapper);
        // Anchor = the corner diagonally opposite the handle being dragged.
        _resizeAnchor = corner switch
        {
            0 => new System.Windows.Point(left + w, top + h),
            1 => new System.Windows.Point(left, top + h),
            2 => new System.Windows.Point(left + w, top),
            _ => new System.Windows.Point(left, top),
        };
        _resizeEl = el;
        _resizeCorner = corner;
        // The floor of 1 avoids dividing by zero when the press lands on the anchor itself.
        _resizeStartDist = Math.Max(1, Distance(e.GetPosition(_canvas), _resizeAnchor));
        _resizeStartSize = el.Text.FontSize;
        el.Handles[corner].CaptureMouse();
        e.Handled = true;
    }

    private void OnResizeMove(System.Windows.Input.MouseEventArgs e)
    {
        if (_resizeEl is not { } el) return;
        var dist = Distance(e.GetPosition(_canvas), _resizeAnchor);
        // Font size scales linearly with distance from the anchor, e.g. a press 200 away moved to
        // 300 takes 36 to 54.
        var ratio = dist / _resizeStartDist;
        var newSize = Math.Clamp(_resizeStartSize * ratio, MinFontSize, MaxFontSize);
        // Changes under half a point are skipped to avoid re-measuring and raising LineResized for
        // every pixel.
        if (Math.Abs(newSize - el.Text.FontSize) < 0.5) { e.Handled = true; return; }
        el.Text.FontSize = newSize;
        el.Pinned = true;
        var (w, h) = MeasureText(el.Text.Text, el.FontName, newSize);
        // Keeps the anchor fixed: left-side handles (0, 2) keep the right edge at the anchor, top
        // handles (0, 1) keep the bottom edge there.
        Canvas.SetLeft(el.Wrapper, _resizeCorner is 0 or 2 ? _resizeAnchor.X - w : _resizeAnchor.X);
        Canvas.SetTop(el.Wrapper, _resizeCorner is 0 or 1 ? _resizeAnchor.Y - h : _resizeAnchor.Y);
        LineResized?.Invoke(el.Index, newSize);
        e.Handled = true;
    }

    /// <summary>
    /// Handles and wrappers both call this, so it ends whichever gesture is active; _resizeCorner
    /// is read only while _resizeEl is set.
    /// </summary>
    private void EndGesture()
    {
        if (_dragEl is not null) _dragEl.Wrapper.ReleaseMouseCapture();
        if (_resizeEl is not null) _resizeEl.Handles[_resizeCorner].ReleaseMouseCapture();
        _dragging = false;
        _dragEl = null;
        _resizeEl = null;
        _hSnap.Visibility = Visibility.Collapsed;
        _vSnap.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Each guide spans the whole canvas through the centre, at half the selection stroke
    /// thickness.
    /// </summary>
    private void UpdateSnapGuides(bool snapH, bool snapV, double cx, double cy)
    {
        if (snapH)
        {
            _hSnap.X1 = 0; _hSnap.Y1 = cy; _hSnap.X2 = _canvasW; _hSnap.Y2 = cy;
            _hSnap.StrokeThickness = _selStroke * 0.5;
            _hSnap.Visibility = Visibility.Visible;
        }
        else _hSnap.Visibility = Visibility.Collapsed;
        if (snapV)
        {
            _vSnap.X1 = cx; _vSnap.Y1 = 0; _vSnap.X2 = cx; _vSnap.Y2 = _canvasH;
            _vSnap.StrokeThickness = _selStroke * 0.5;
            _vSnap.Visibility = Visibility.Visible;
        }
        else _vSnap.Visibility = Visibility.Collapsed;
    }

    private static double Distance(System.Windows.Point a, System.Windows.Point b)
        => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
}

/// <summary>
/// Wires a <see cref="ColourMonogramEditor"/> into the preview canvas:
/// Provides the position/size callbacks and forwards line edits into
/// the canvas. Call <see cref="Attach"/> once; <see cref="Sync"/> after
/// the editor finishes loading so the preview reflects the saved state.
/// </summary>
internal static class MonogramPreviewHost
{
    public static void Attach(MonogramCanvas canvas, ColourMonogramEditor editor)
    {
        // Position lookups go straight to the canvas, so a line that has no element there yields
        // null.
        editor.LinePositionProvider = i => canvas.GetNormalizedPosition(i);
        canvas.LineResized += (i, size) => editor.SetLineSizeManual(i, size);
        // Any colour change in the editor re-runs a full Sync.
        editor.ColourChanged += () => Sync(canvas, editor);
    }

    public static void Sync(MonogramCanvas canvas, ColourMonogramEditor editor)
    {
        Color bgColour;
        // Any conversion failure falls back to a black background.
        try { bgColour = (Color)ColorConverter.ConvertFromString(editor.SelectedHex); }
        catch { bgColour = Colors.Black; }
        canvas.SetBackgroundColour(bgColour);

        // Every line is drawn in the same text colour, white or black.
        var textColour = editor.TextColourIsWhite ? Colors.White : Colors.Black;
        foreach (var (index, text, font, size, _, posX, posY) in editor.GetLineStates())
        {
            // Blank text removes the line from the canvas so it has no element left for position
            // lookups.
            if (string.IsNullOrWhiteSpace(text))
            {
                canvas.RemoveLine(index);
            }
            else
            {
                // posX and posY only seed newly created elements; existing lines keep their
                // current positions.
                canvas.UpsertLine(index, text, font, size, textColour, posX, posY);
            }
        }
    }
}
