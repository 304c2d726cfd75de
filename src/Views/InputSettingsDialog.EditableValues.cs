using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using DralaFen.App.Constants;
using DralaFen.App.Models;
using DralaFen.App.Services;
using DralaFen.App.Views.Controls;

namespace DralaFen.App.Views;

// ── All editable values: tap the number, type it in ───

public partial class InputSettingsDialog
{
    /// <summary>
    /// One zoom nudge moves a hundredth of the slider's half-range, so it takes this
    /// many presses to go from rest to either limit.
    /// </summary>
    private const double ZoomPressesFromRestToLimit = 100.0;

    // The range a typed zoom factor is clamped to before it is turned into the
    // logarithmic slider value.
    private const double TypedZoomMin = 0.01;
    /// <summary>
    /// A typed zoom may go past the slider's ×0.2–×5 range, up to ×20 or down to ×0.01. The slider
    /// then sits at its end while the working value keeps the typed number.
    /// </summary>
    private const double TypedZoomMax = 20.0;

    // ── Unsaved indicator: does the open differ from what it showed? ──

    private string? _openStateSignature;
    private DispatcherTimer? _dirtyPoll;

    // Whether this is a monogram (SolidColour) slot — decides whether the Monogram
    // tab counts toward the height lock.

    private bool _isMonogram;

    // The settings dialog's height is LOCKED to its tallest tab at open, so
    // switching tabs never changes the window's height.

    private double _lockedHeight;
    private bool _heightLocked;

    // SizeToContent and an edge drag cannot both own the height: once the
    // operator grabs a resizing border, WPF keeps re-applying the content
    // measure to it and the window "fights back". WM_ENTERSIZEMOVE is seen
    // through a HwndHook hung on SourceInitialized — the first place the HWND exists.

    private const int WM_ENTERSIZEMOVE = 0x0231;

    // ── Camera output format: dirty tracking ────────────────────────────────────
    // The baseline is taken once, when the device's format list has loaded; until
    // then the format never counts as edited, so a camera with no device attached
    // opens as "clean".

    private string? _openFormatLabel;
    private bool _formatBaselineTaken;

    private void SetupEditableValues()
    {
        // The zoom rows go through ApplyTypedZoom so the exact typed factor survives. The linear
        // rows only set their slider and let its ValueChanged handler update the working value.
        SetupEditable(ZoomValue, ZoomValueEdit, "zoom", () => _workingZoom,
            v => ApplyTypedZoom(ZoomSlider, v, x => _workingZoom = x, ZoomValue));
        SetupEditable(ZoomHValue, ZoomHValueEdit, "zoom", () => _workingZoomH,
            v => ApplyTypedZoom(ZoomHSlider, v, x => _workingZoomH = x, ZoomHValue));
        SetupEditable(ZoomVValue, ZoomVValueEdit, "zoom", () => _workingZoomV,
            v => ApplyTypedZoom(ZoomVSlider, v, x => _workingZoomV = x, ZoomVValue));
        // The clamps repeat the XAML slider ranges, so a typed 250 becomes 100 before it reaches
        // the slider.
        SetupEditable(ShiftHValue, ShiftHValueEdit, "shift", () => _workingShiftH,
            v => ShiftHSlider.Value = Math.Clamp(v, -100.0, 100.0));
        SetupEditable(ShiftVValue, ShiftVValueEdit, "shift", () => _workingShiftV,
            v => ShiftVSlider.Value = Math.Clamp(v, -100.0, 100.0));
        SetupEditable(RotateValue, RotateValueEdit, "rotate", () => _workingRotate,
            v => RotateSlider.Value = Math.Clamp(v, -180.0, 180.0));
        SetupEditable(CropTopValue, CropTopValueEdit, "crop", () => _workingCropTop,
            v => CropTopSlider.Value = Math.Clamp(v, 0.0, 100.0));
        SetupEditable(CropBottomValue, CropBottomValueEdit, "crop", () => _workingCropBottom,
            v => CropBottomSlider.Value = Math.Clamp(v, 0.0, 100.0));
        SetupEditable(CropLeftValue, CropLeftValueEdit, "crop", () => _workingCropLeft,
            v => CropLeftSlider.Value = Math.Clamp(v, 0.0, 100.0));
        SetupEditable(CropRightValue, CropRightValueEdit, "crop", () => _workingCropRight,
            v => CropRightSlider.Value = Math.Clamp(v, 0.0, 100.0));
    }

    /// <summary>
    /// A typed zoom is kept exactly (within the typed range) as the working value;
    /// the slider only shows it, clamped to its own range.
    /// </summary>
    private void ApplyTypedZoom(Slider sl, double typedZoom, Action<double> setWorking, TextBlock label)
    {
        // Typed 10 stays 10 here. ln 10 ≈ 2.30 is above the slider maximum ln 5 ≈ 1.61, so the
        // slider pins at 1.61. Its ValueChanged sets the working zoom to 5, and setWorking then
        // puts back 10, so this call order must stay.
        var zoom = Math.Clamp(typedZoom, TypedZoomMin, TypedZoomMax);
        sl.Value = Math.Clamp(Math.Log(zoom), sl.Minimum, sl.Maximum);
        setWorking(zoom);
        UpdateLabel(label, zoom, "zoom");
        UpdatePreviewTransforms();
    }

    /// <summary>
    /// Clicking the value label swaps it for a text box; Enter or losing focus commits
    /// the typed number (an unparsable entry restores the value it opened with),
    /// Escape closes the editor without a change.
    /// </summary>
    private void SetupEditable(TextBlock label, TextBox editor, string kind, Func<double> getValue, Action<double> setSlider)
    {
        // Each editor has its own captured revert value, taken when the label is clicked.
        var revertValue = 0.0;
        // A transparent background makes the whole cell hit-testable; with no background, only the
        // text's glyphs would take the click.
        if (label.Parent is Panel panel)
            panel.Background = Brushes.Transparent;

        void CloseEditor()
        {
            editor.Visibility = Visibility.Hidden;
            label.Visibility = Visibility.Visible;
        }

        void Commit()
        {
            // Enter commits and hides the editor, and the LostFocus that follows then finds it
            // hidden and does nothing, so one edit never applies twice.
            if (editor.Visibility != Visibility.Visible) return;
            // Numbers are parsed invariantly, so "1.5" is read the same on every system locale,
            // and "1,5" reverts.
            if (double.TryParse(editor.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var typed))
                setSlider(typed);
            else
                setSlider(revertValue);
            CloseEditor();
        }

        ((label.Parent as UIElement) ?? label).PreviewMouseLeftButtonDown += (_, _) =>
        {
            if (editor.Visibility == Visibility.Visible) return;
            revertValue = getValue();
            editor.Text = FormatRaw(revertValue, kind);
            label.Visibility = Visibility.Hidden;
            editor.Visibility = Visibility.Visible;
            // Focus and select-all are deferred to Input priority, after the click that opened the
            // editor has finished and could no longer take the focus back.
            Dispatcher.InvokeAsync(() =>
            {
                editor.SelectAll();
                editor.Focus();
            }, DispatcherPriority.Input);
        };
        editor.LostFocus += (_, _) => Commit();
        editor.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                Commit();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                CloseEditor();
                e.Handled = true;
            }
        };
    }

    private static string FormatRaw(double value, string kind)
    {
        switch (kind)
        {
            case "zoom":
                return value.ToString("F2", CultureInfo.InvariantCulture);
            case "shift":
            case "rotate":
            case "crop":
                return value.ToString("F0", CultureInfo.InvariantCulture);
            default:
                return value.ToString("F2", CultureInfo.InvariantCulture);
        }
    }

    private static void UpdateLabel(TextBlock tb, double value, string kind)
    {
        tb.Text = kind switch
        {
            "zoom" => $"{value:F2}×",
            "shift" => $"{value:F0}%",
            "rotate" => $"{value:F0}°",
            "crop" => $"{value:F0}%",
            _ => value.ToString("F2"),
        };
    }

    // ── Nudge buttons: Tag = "<Target>,<step>" ──

    internal static double ZoomNudgeStep(Slider sl) => sl.Maximum / ZoomPressesFromRestToLimit;

    private void Nudger_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement element) return;
        if (element.Tag is not string tag || string.IsNullOrEmpty(tag)) return;
        // A tag must be exactly "Target,step"; anything else makes the button do nothing.
        var parts = tag.Split(',');
        if (parts.Length != 2) return;
        if (!double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var step)) return;

        static void Nudge(Slider slider, double delta) =>
            slider.Value = Math.Clamp(slider.Value + delta, slider.Minimum, slider.Maximum);

        // Zoom sliders move by one log step in the button's direction; the linear
        // sliders move by the tagged amount.
        switch (parts[0])
        {
            // For zoom only the sign of the tagged step is used; its size is ignored.
            case "Zoom": Nudge(ZoomSlider, Math.Sign(step) * ZoomNudgeStep(ZoomSlider)); break;
            case "ZoomH": Nudge(ZoomHSlider, Math.Sign(step) * ZoomNudgeStep(ZoomHSlider)); break;
            case "ZoomV": Nudge(ZoomVSlider, Math.Sign(step) * ZoomNudgeStep(ZoomVSlider)); break;
            case "ShiftH": Nudge(ShiftHSlider, step); break;
            case "ShiftV": Nudge(ShiftVSlider, step); break;
            case "Rotate": Nudge(RotateSlider, step); break;
            case "CropTop": Nudge(CropTopSlider, step); break;
            case "CropBottom": Nudge(CropBottomSlider, step); break;
            case "CropLeft": Nudge(CropLeftSlider, step); break;
            case "CropRight": Nudge(CropRightSlider, step); break;
        }
    }

    // ── Unsaved indicator ──

    private void StartDirtyTracking()
    {
        // The baseline is taken at Background priority, after the Loaded work queued before it has
        // run, so the dialog's own set-up does not count as an edit.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            _openStateSignature = BuildStateSignature();
            _dirtyPoll = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
            _dirtyPoll.Tick += (_, _) => RefreshUnsavedIndicator();
            _dirtyPoll.Start();
        }), DispatcherPriority.Background);
    }

    private string? SelectedFormatLabel()
    {
        if (_slot.Type != InputType.Camera || !_formatListReady || CameraFormatCombo.SelectedItem == null)
            return null;
        // ToString returns Display, so the format baseline and later comparisons include the
        // "(recommended)" suffix.
        return CameraFormatCombo.SelectedItem.ToString();
    }

    private void TakeFormatBaseline()
    {
        // The baseline is taken once. A later reload cannot move it.
        if (_formatBaselineTaken) return;
        _formatBaselineTaken = true;
        _openFormatLabel = SelectedFormatLabel();
        System.Diagnostics.Trace.WriteLine(
            "[CAMFORMAT] unsaved-changes baseline for the format: '" + (_openFormatLabel ?? "-") + "'");
    }

    /// <summary>
    /// Before the baseline exists the format never counts as edited, so a camera that never
    /// connected opens clean.
    /// </summary>
    private bool FormatEdited() =>
        _formatBaselineTaken && !string.Equals(SelectedFormatLabel(), _openFormatLabel, StringComparison.Ordinal);

    private void RefreshUnsavedIndicator()
    {
        // Null until StartDirtyTracking has run, so early ticks cannot flag changes against no
        // baseline.
        if (_openStateSignature == null) return;
        var dirty = BuildStateSignature() != _openStateSignature || FormatEdited();
        var vis = dirty ? Visibility.Visible : Visibility.Collapsed;
        if (UnsavedIndicator.Visibility != vis)
            UnsavedIndicator.Visibility = vis;
        RefreshCameraFormatApplyNote();
    }

    private string BuildStateSignature()
    {
        var inv = CultureInfo.InvariantCulture;
        var sb = new StringBuilder();
        // Fixed decimals keep floating-point noise below these places from marking the dialog
        // dirty. Zoom uses four places because it comes from Math.Exp of the slider value.
        sb.Append(NameBox.Text).Append('|').Append(_workingFitMode).Append('|')
          .Append(_workingZoom.ToString("F4", inv)).Append(',')
          .Append(_workingZoomH.ToString("F4", inv)).Append(',')
          .Append(_workingZoomV.ToString("F4", inv)).Append(',')
          .Append(_workingShiftH.ToString("F2", inv)).Append(',')
          .Append(_workingShiftV.ToString("F2", inv)).Append(',')
          .Append(_workingRotate.ToString("F2", inv)).Append(',')
          .Append(_workingCropTop.ToString("F2", inv)).Append(',')
          .Append(_workingCropBottom.ToString("F2", inv)).Append(',')
          .Append(_workingCropLeft.ToString("F2", inv)).Append(',')
          .Append(_workingCropRight.ToString("F2", inv)).Append('|')
          .Append(_workingBackgroundFillHex).Append('|');

        if (_slot.Type == InputType.SolidColour)
        {
            // The monogram is read from the editor each tick rather than from the working copies,
            // so edits made in the editor count as unsaved.
            var (hex, lines, spacing, backgroundWhite) = MonogramEditor.GetResult();
            sb.Append(hex).Append(',').Append(spacing.ToString("F2", inv)).Append(',')
              .Append(backgroundWhite).Append('|');
            foreach (var line in lines ?? new List<MonogramLine>())
            {
                sb.Append(line.Text).Append('~')
                  .Append(line.FontFamily).Append('~')
                  .Append(line.FontSize.ToString("F2", inv)).Append('~')
                  .Append(line.TextColour).Append('~')
                  .Append(line.PosX?.ToString("F4", inv) ?? "-").Append('~')
                  .Append(line.PosY?.ToString("F4", inv) ?? "-").Append('~')
                  .Append(line.ManuallySized).Append(';');
            }
        }
        return sb.ToString();
    }
}
