using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using DralaFen.App.Constants;
using DralaFen.App.Models;
using DralaFen.App.Services;

namespace DralaFen.App.Views;

// ═══════════════════════════════════════════════════════════════════════════════
// BASE & CONSTANTS
// ═══════════════════════════════════════════════════════════════════════════════
//
// Working state of the dialog, plus the sizing that keeps it on screen: the
// height is locked to the tallest tab, the preview is fitted to the right-hand
// wing at the audience aspect ratio, and a manual edge drag releases SizeToContent.

public partial class InputSettingsDialog
{
    private readonly InputSlot _slot;

    // Working copies of the slot's transforms — written to the slot only on OK.
    private double _workingZoom;
    private double _workingZoomH;
    private double _workingZoomV;
    private double _workingShiftH;
    private double _workingShiftV;
    private double _workingRotate;
    private double _workingCropTop;
    private double _workingCropBottom;
    private double _workingCropLeft;
    private double _workingCropRight;
    private SlotFitMode _workingFitMode;
    private List<MonogramLine>? _workingMonogramLines;

    private FrameworkElement? _previewElement;
    private VisualBrush? _livePreviewBrush;

    /// <summary>Half-range of the logarithmic zoom sliders: ln 5, so zoom runs from ×0.2 to ×5.</summary>
    private static readonly double _zoomLogRange = Math.Log(5.0);

    /// <summary>Background fill hex while editing, applied to the preview and written on OK.</summary>
    private string _workingBackgroundFillHex = "#000000";

    private string _workingSolidColourHex = "#000000";
    private double _workingMonogramSpacing = 16.0;
    private bool _workingMonogramBackgroundWhite = true;

    // RETAINED monogram canvas for the settings PREVIEW — the same kind of object
    // the audience output shows. Owned by this dialog for its lifetime.
    private readonly Controls.MonogramCanvas _monogramCanvas = new Controls.MonogramCanvas();

    /// <summary>Aspect ratio of the audience display the preview is shaped to.</summary>
    public double AudienceAspectRatio { get; private set; } = 16.0 / 9.0;

    private void OnDisplaySettingsChanged(object? sender, EventArgs e)
    {
        Dispatcher.InvokeAsync(() =>
        {
            DialogFit.ClampHeight(this);
            DialogFit.KeepInsideWorkArea(this);
            if (_slot.Type == InputType.SolidColour)
            {
                var design = new DisplayService().GetAudienceCanvasSize();
                MonogramEditor.ReferenceCanvasSize = design;
                _monogramCanvas.SetReferenceCanvasSize(design.Item1, design.Item2);
                UpdateMonogramRightPreview();
            }
        });
    }

    private void ApplyAudienceRatio(double ratio)
    {
        AudienceAspectRatio = ratio;
        // Before the height is locked, ContentRendered does the first fit itself, so an early
        // ratio is only stored.
        if (!_heightLocked) return;
        FitPreviewToWing(ratio);
        if (_slot.Type == InputType.SolidColour)
        {
            UpdateMonogramRightPreview();
            return;
        }
        UpdatePreviewTransforms();
    }

    /// <summary>
    /// Lock the window's height to the tallest tab so switching tabs never resizes it.
    /// Runs once, and only after the layout has a real size.
    /// </summary>
    private void LockHeightToTallestTab()
    {
        if (_heightLocked) return;
        UpdateLayout();
        var availW = TabContentGrid.ActualWidth;
        // With zero sizes it returns without setting _heightLocked, so a later call can try again.
        if (availW <= 0 || ActualHeight <= 0 || TabContentGrid.ActualHeight <= 0) return;

        var tallest = TabContentGrid.ActualHeight;
        foreach (var tab in TabsForThisSlot())
            tallest = Math.Max(tallest, MeasureTabHeight(tab, availW));

        // Example: window 700 high with a 400-high tab area gives 300 of chrome. If the tallest
        // tab measures 520, the locked height is 820.
        var chrome = ActualHeight - TabContentGrid.ActualHeight;
        _lockedHeight = chrome + tallest;
        _heightLocked = true;
        // SizeToContent is switched off first; otherwise the next content measure would override
        // the fixed Height.
        SizeToContent = SizeToContent.Manual;
        Height = _lockedHeight;
        TabContentGrid.InvalidateMeasure();
        System.Diagnostics.Trace.WriteLine(
            $"[LAYOUT] Settings dialog height locked: type={_slot.Type}, tallestTab={tallest:F0}, " +
            $"chrome={chrome:F0}, locked={_lockedHeight:F0}, maxHeight={MaxHeight:F0} " +
            $"(clamped={(_lockedHeight > MaxHeight ? "yes" : "no")})");
    }

    /// <summary>
    /// Size the preview to the full wing width at the audience ratio; if the wing's
    /// stack then overflows the body, shrink the preview by the overflow.
    /// </summary>
    private void FitPreviewToWing(double ratio)
    {
        UpdateLayout();
        var wingW = PreviewWing.ActualWidth;
        if (wingW <= 0) return;

        // Example: a 540-wide wing at 16:9 gives a 303.75-high preview.
        var fullH = wingW / ratio;
        SettingsPreviewBorder.Width = double.NaN;
        SettingsPreviewBorder.Height = fullH;
        UpdateLayout();

        var stackH = MeasureTabHeight(PreviewWingStack, wingW);
        PreviewWingStack.InvalidateMeasure();
        var slotH = BodyGrid.ActualHeight - PreviewWing.Margin.Top - PreviewWing.Margin.Bottom;
        var over = stackH - slotH;
        if (over > 0)
        {
            // Shrinking by the overflow keeps the stack inside the body. The width follows the
            // ratio, and both stay at least 1 so the preview never reaches zero size.
            var h = Math.Max(1, fullH - over);
            SettingsPreviewBorder.Height = h;
            SettingsPreviewBorder.Width = Math.Max(1, h * ratio);
        }
        System.Diagnostics.Trace.WriteLine(
            $"[ASPECT] InputSettingsDialog preview sized: {(double.IsNaN(SettingsPreviewBorder.Width) ? wingW : SettingsPreviewBorder.Width):F0}×{SettingsPreviewBorder.Height:F0} " +
            $"of full {wingW:F0}×{fullH:F0}, ratio={ratio:F4}, wing stack={stackH:F0} in slot {slotH:F0}, over={over:F0}, " +
            $"window={ActualHeight:F0}");
    }

    private IEnumerable<FrameworkElement> TabsForThisSlot()
    {
        yield return PositionScrollViewer;
        yield return BackgroundScrollViewer;
        if (_isMonogram)
            yield return MonogramEditor;
    }

    /// <summary>Desired height of a tab at the given width, measured even while it is hidden.</summary>
    private static double MeasureTabHeight(FrameworkElement tab, double availW)
    {
        var wasVisibility = tab.Visibility;
        // A collapsed element measures as zero, so it is made visible just for the measure and
        // then restored.
        if (wasVisibility != Visibility.Visible)
            tab.Visibility = Visibility.Visible;
        tab.Measure(new Size(availW, double.PositiveInfinity));
        var height = tab.DesiredSize.Height;
        tab.Visibility = wasVisibility;
        return height;
    }

    private void HookManualResizeRelease()
    {
        SourceInitialized += (_, _) =>
        {
            var handle = new WindowInteropHelper(this).Handle;
            HwndSource.FromHwnd(handle)?.AddHook(ResizeReleaseHook);
        };
    }

    private nint ResizeReleaseHook(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        // Only the first edge drag switches SizeToContent off; later drags find it already Manual.
        if (msg == WM_ENTERSIZEMOVE && SizeToContent != SizeToContent.Manual)
        {
            SizeToContent = SizeToContent.Manual;
            System.Diagnostics.Trace.WriteLine(
                "[LAYOUT] Settings dialog: operator began a manual resize — SizeToContent released to Manual");
        }
        // The message is only observed; handled stays false so Windows still performs the resize.
        return IntPtr.Zero;
    }
}
