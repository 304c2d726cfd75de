/*
 * Drives the right-hand preview. UpdatePreviewTransforms turns the working zoom, fit mode, rotate,
 * shift and crop into one TransformGroup and clip on whichever element is the current preview
 * surface: a Rectangle filled by a live VisualBrush, an Image, or the monogram canvas. For video,
 * BuildSourceNeutralizer first cancels any RenderTransform already on the slot's MediaElement, so
 * the dialog's transforms start from the plain frame, both for the live mirror and for the
 * eco-mode snapshot taken by TryCaptureVideoFrame. The same file also sizes the overlay fonts to
 * the preview height, switches the three tabs and paints the background fill behind the preview.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using DralaFen.App.Models;
using DralaFen.App.Views.Controls;

namespace DralaFen.App.Views;

// ── Preview surface: transforms, crop, overlays, tabs and background ───

public partial class InputSettingsDialog
{
    private void RebuildPreviewTransformGroup()
    {
        // Every transform change goes through UpdatePreviewTransforms, which builds a fresh group
        // each time.
        UpdatePreviewTransforms();
    }

    /// <summary>
    /// Undo a RenderTransform already applied to the live MediaElement, so the mirror
    /// shows the untransformed frame scaled to the target box. Null when there is
    /// nothing to undo or the sizes are not known yet.
    /// </summary>
    private static Transform? BuildSourceNeutralizer(MediaElement me, double targetW, double targetH)
    {
        var panelTransform = me.RenderTransform;
        // The transform's Value matrix is what gets undone; if it is identity or cannot be
        // inverted, there is nothing to cancel, so null is returned and the caller adds no
        // neutralizer.
        if (panelTransform == null) return null;
        var matrix = panelTransform.Value;
        if (matrix.IsIdentity || !matrix.HasInverse) return null;

        var w = me.ActualWidth;
        var h = me.ActualHeight;
        if (w <= 0 || h <= 0 || targetW <= 0 || targetH <= 0) return null;

        // These are the bounds of the element after its own transform; for example, a 160×90
        // element rotated 90° gives 90×160 bounds.
        var bounds = panelTransform.TransformBounds(new Rect(0, 0, w, h));
        if (bounds.Width <= 0 || bounds.Height <= 0) return null;

        // transformedFit is how far the uniform brush shrinks the transformed bounds into the
        // target, and plainFit is how far it would shrink the untransformed element. Example: a
        // 160×90 element rotated 90° into a 160×90 target gives transformedFit = min(1.78, 0.5625)
        // = 0.5625 and plainFit = 1, so the scale is about 1.78.
        var transformedFit = Math.Min(targetW / bounds.Width, targetH / bounds.Height);
        var plainFit = Math.Min(targetW / w, targetH / h);
        if (transformedFit <= 0) return null;

        // The inverse matrix comes first, so the panel's transform is undone, and the scale comes
        // second, so the frame returns to the size it would have had with no transform.
        matrix.Invert();
        var scale = plainFit / transformedFit;
        var group = new TransformGroup();
        group.Children.Add(new MatrixTransform(matrix));
        group.Children.Add(new ScaleTransform(scale, scale));
        return group;
    }

    /// <summary>
    /// Apply the working zoom, fit, rotate, shift and crop to the preview element.
    /// Shift and crop are percentages of the content box.
    /// </summary>
    private void UpdatePreviewTransforms()
    {
        if (_previewElement == null) return;

        // Before layout the border can still be 0 wide, so the element's own size is used instead.
        var containerW = SettingsPreviewBorder.ActualWidth > 0 ? SettingsPreviewBorder.ActualWidth : _previewElement.ActualWidth;
        var containerH = SettingsPreviewBorder.ActualHeight > 0 ? SettingsPreviewBorder.ActualHeight : _previewElement.ActualHeight;
        var contentW = containerW;
        var contentH = containerH;

        double naturalW = 0, naturalH = 0;
        var media = _slot.ActiveMediaElement;
        // The content's natural size is the video size when a MediaElement reports one, otherwise
        // the pixel size of the Image's bitmap. With neither, the content box stays equal to the
        // container.
        if (media != null && media.NaturalVideoWidth > 0)
        {
            naturalW = media.NaturalVideoWidth;
            naturalH = media.NaturalVideoHeight;
        }
        else if (_previewElement == SettingsPreviewImage && SettingsPreviewImage.Source is BitmapSource bitmap)
        {
            naturalW = bitmap.PixelWidth;
            naturalH = bitmap.PixelHeight;
        }

        if (naturalW > 0 && naturalH > 0 && containerW > 0 && containerH > 0)
        {
            var naturalRatio = naturalW / naturalH;
            var containerRatio = containerW / containerH;
            // This letterboxes the content. Example: a 4:3 frame (ratio 1.333) in a 320×180
            // container (ratio 1.778) is the narrower one, so contentW = 180 × 1.333 = 240 and
            // contentH = 180.
            if (naturalRatio < containerRatio)
            {
                contentW = containerH * naturalRatio;
                contentH = containerH;
            }
            else
            {
                contentW = containerW;
                contentH = containerW / naturalRatio;
            }
        }

        double presentScaleX = 1, presentScaleY = 1;
        var refW = contentW;
        var refH = contentH;
        // Fit and Centre add no scale. Fill scales both axes by one cover factor, and Stretch
        // scales each axis separately. Both also set the reference box to the container, so the
        // shift below is measured against the area the content now covers.
        switch (_workingFitMode)
        {
            case SlotFitMode.Fill:
                if (refW > 0 && refH > 0)
                {
                    // Example: 240×180 content in a 320×180 container gives cover = max(1.333, 1)
                    // = 1.333.
                    var cover = Math.Max(containerW / refW, containerH / refH);
                    presentScaleX *= cover;
                    presentScaleY *= cover;
                    refW = containerW;
                    refH = containerH;
                }
                break;
            case SlotFitMode.Stretch:
                if (refW > 0 && refH > 0)
                {
                    presentScaleX *= containerW / refW;
                    presentScaleY *= containerH / refH;
                    refW = containerW;
                    refH = containerH;
                }
                break;
        }

        // The shift is a percentage of half the sum of the container and reference widths, so
        // ±100% moves the content just past the container edge. Example: containerW 320, refW 240,
        // ShiftH 50 gives 560 / 2 × 0.5 = 140 px.
        var translateX = (containerW + refW) / 2 * _workingShiftH / 100.0;
        var translateY = (containerH + refH) / 2 * _workingShiftV / 100.0;

        System.Diagnostics.Trace.WriteLine(
            $"[SHIFT] Dialog UpdatePreviewTransforms: workingShiftH={_workingShiftH:F1}%, workingShiftV={_workingShiftV:F1}%, " +
            $"containerW={containerW:F1} contentW={contentW:F1} wRef={refW:F1}, " +
            $"computed translateX={translateX:F1}px, translateY={translateY:F1}px");
        if (naturalW > 0 && naturalH > 0)
            System.Diagnostics.Trace.WriteLine(
                $"[TRANSFORM] Video natural size: {naturalW:F0}x{naturalH:F0}, computed contentW = {contentW:F1}, contentH = {contentH:F1}");
        System.Diagnostics.Trace.WriteLine(
            $"[TRANSFORM] Dialog applying shift: ShiftH = {_workingShiftH:F1}%, ShiftV = {_workingShiftV:F1}%, " +
            $"translate X = {translateX:F1}px, translate Y = {translateY:F1}px, " +
            $"fit={_workingFitMode} presentScale=({presentScaleX:F3},{presentScaleY:F3})");

        // Child order matters: neutralizer, then scale, then rotate, then translate. Because the
        // translation comes last, the shift runs along the screen axes and not along the rotated
        // ones.
        var group = new TransformGroup();
        if (_previewElement is Rectangle && _slot.ActiveMediaElement is { } liveMedia)
        {
            var neutralizer = BuildSourceNeutralizer(liveMedia, _previewElement.ActualWidth, _previewElement.ActualHeight);
            if (neutralizer != null)
            {
                group.Children.Add(neutralizer);
                System.Diagnostics.Trace.WriteLine(
                    $"[TRANSFORM] VS-011c neutralizer applied (live brush): slot={_slot.SlotIndex + 1}, " +
                    $"panelTransform={liveMedia.RenderTransform?.Value}, target={_previewElement.ActualWidth:F1}x{_previewElement.ActualHeight:F1}");
            }
        }
        // The axis zooms multiply. For example, Zoom 2 with ZoomH 1.5 and no fit scale gives an X
        // scale of 3.
        group.Children.Add(new ScaleTransform(
            _workingZoom * _workingZoomH * presentScaleX,
            _workingZoom * _workingZoomV * presentScaleY));
        group.Children.Add(new RotateTransform(_workingRotate));
        group.Children.Add(new TranslateTransform(translateX, translateY));
        // The centre origin makes scale and rotation pivot on the middle of the preview element.
        _previewElement.RenderTransformOrigin = new Point(0.5, 0.5);
        _previewElement.RenderTransform = group;

        var hasCrop = _workingCropTop > 0 || _workingCropBottom > 0 || _workingCropLeft > 0 || _workingCropRight > 0;
        // The clip is set in the element's own coordinates, so it moves with the render transform.
        if (hasCrop && _previewElement.ActualWidth > 0)
        {
            // An Image already is its content box; other surfaces crop the centred
            // content box inside the container.
            var isImage = _previewElement == SettingsPreviewImage;
            // An Image is clipped within its own box. Other surfaces are clipped within the
            // centred content box. Example: 240-wide content in a 320 container with 10% crop on
            // the left and right gives left = 40 + 24 = 64 and width = 240 × 0.8 = 192.
            var boxW = isImage ? _previewElement.ActualWidth : contentW;
            var boxH = isImage ? _previewElement.ActualHeight : contentH;
            var offsetX = isImage ? 0 : (containerW - contentW) / 2;
            var offsetY = isImage ? 0 : (containerH - contentH) / 2;
            var left = offsetX + _workingCropLeft / 100.0 * boxW;
            var top = offsetY + _workingCropTop / 100.0 * boxH;
            // Math.Max keeps the size at zero or more when opposite crops add up to over 100%.
            var width = Math.Max(0, boxW * (1 - (_workingCropLeft + _workingCropRight) / 100.0));
            var height = Math.Max(0, boxH * (1 - (_workingCropTop + _workingCropBottom) / 100.0));
            _previewElement.Clip = new RectangleGeometry(new Rect(left, top, width, height));
        }
        else
        {
            _previewElement.Clip = null;
        }

        System.Diagnostics.Trace.WriteLine(
            $"[TRANSFORM] UpdatePreviewTransforms: " +
            $"Zoom={_workingZoom:F2}, ZoomH={_workingZoomH:F2}, ZoomV={_workingZoomV:F2}, " +
            $"ShiftH={_workingShiftH:F1}%→{translateX:F1}px, ShiftV={_workingShiftV:F1}%→{translateY:F1}px, " +
            $"Rotate={_workingRotate:F1}, " +
            $"element={_previewElement.ActualWidth:F0}x{_previewElement.ActualHeight:F0}, " +
            $"border={SettingsPreviewBorder.ActualWidth:F0}x{SettingsPreviewBorder.ActualHeight:F0}");
    }

    /// <summary>Overlay font sizes are a percentage of the preview's height, at least 8 px.</summary>
    private void RefreshPreviewOverlayFontSizes()
    {
        var height = SettingsPreviewBorder.ActualHeight;
        // Before layout the height is 0, so this returns early; the border's SizeChanged handler
        // calls it again once a size exists.
        if (height <= 0) return;
        // Example: a 180 px preview at 5% gives 9 px, while 3% gives 5.4 px, which is raised to
        // the 8 px floor.
        var timerSize = Math.Max(8, height * _slot.TimerFontSizePercent / 100.0);
        var notesSize = Math.Max(8, height * _slot.SpeakerNotesFontSizePercent / 100.0);
        SettingsTimerOverlay.FontSize = timerSize;
        SettingsSpeakerNotesOverlay.FontSize = notesSize;
        System.Diagnostics.Trace.WriteLine(
            $"[TIMER] Timer rendering on target: target=settings preview, " +
            $"container={SettingsPreviewBorder.ActualWidth:F0}×{height:F0}, " +
            $"fontSizePercent={_slot.TimerFontSizePercent:F1}%, computedFontSize={timerSize:F1}px, " +
            $"notesFontSizePercent={_slot.SpeakerNotesFontSizePercent:F1}%, notesFontSize={notesSize:F1}px, " +
            $"timerEnabled={_slot.TimerEnabled}, hasNotes={_slot.HasSpeakerNotes}, text='{_slot.TimerDisplayText}'");
    }

    private void UpdateMonogramRightPreview()
    {
        // The retained canvas is synced from the editor first, and the working transforms are
        // applied to it afterwards.
        MonogramPreviewHost.Sync(_monogramCanvas, MonogramEditor);
        UpdatePreviewTransforms();
        System.Diagnostics.Trace.WriteLine(
            $"[MONOGRAM] SETTINGS preview: retained canvas synced + transforms re-applied " +
            $"(zoom={_workingZoom:F2}, shiftH={_workingShiftH:F1}, shiftV={_workingShiftV:F1}, rotate={_workingRotate:F1})");
    }

    /// <summary>
    /// Eco mode: render the MediaElement through a VisualBrush into a bitmap. Returns
    /// null when the capture fails or the centre pixel is fully transparent (no frame).
    /// </summary>
    private static BitmapSource? TryCaptureVideoFrame(MediaElement me)
    {
        try
        {
            var w = (int)me.ActualWidth;
            var h = (int)me.ActualHeight;
            // An element that has not been laid out falls back to a 320×180 capture.
            if (w <= 0 || h <= 0)
            {
                w = 320;
                h = 180;
            }

            var brush = new VisualBrush(me) { AutoLayoutContent = false, Stretch = Stretch.Uniform };
            var rect = new Rectangle { Width = w, Height = h, Fill = brush };
            // This is the same neutralizer the live mirror uses, so the snapshot also shows the
            // plain frame.
            var neutralizer = BuildSourceNeutralizer(me, w, h);
            if (neutralizer != null)
            {
                rect.RenderTransformOrigin = new Point(0.5, 0.5);
                rect.RenderTransform = neutralizer;
                System.Diagnostics.Trace.WriteLine(
                    $"[TRANSFORM] VS-011c neutralizer applied (eco capture): panelTransform={me.RenderTransform?.Value}, target={w}x{h}");
            }
            // The rectangle is not in any window, so Measure and Arrange give it the size it is
            // rendered at.
            rect.Measure(new Size(w, h));
            rect.Arrange(new Rect(0, 0, w, h));

            var bitmap = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(rect);
            // Once the pixels are in the bitmap, clearing the brush drops its reference to the
            // MediaElement.
            brush.Visual = null;
            rect.Fill = null;

            var pixel = new byte[4];
            // Pbgra32 stores bytes as B, G, R, A, so pixel[3] is alpha and the sample is read as
            // R, G, B from indexes 2, 1 and 0. Zero alpha at the centre means no frame was drawn.
            bitmap.CopyPixels(new Int32Rect(w / 2, h / 2, 1, 1), pixel, 4, 0);
            if (pixel[3] == 0) return null;

            bitmap.Freeze();
            var sample = $"#{pixel[2]:X2}{pixel[1]:X2}{pixel[0]:X2}";
            System.Diagnostics.Trace.WriteLine(
                $"[TRANSFORM] Eco-mode video frame captured via brush-to-bitmap, size = {w}x{h}, content sample = {sample}");
            return bitmap;
        }
        catch
        {
            // Any exception gives null, and the constructor then shows the slot's thumbnail
            // instead.
            return null;
        }
    }

    // ── Tabs ──

    private void ShowTab(string name)
    {
        // Only the named panel is shown; a name other than the three hides all of them.
        MonogramEditor.Visibility = name == "Monogram" ? Visibility.Visible : Visibility.Collapsed;
        PositionScrollViewer.Visibility = name == "Position" ? Visibility.Visible : Visibility.Collapsed;
        BackgroundScrollViewer.Visibility = name == "Background" ? Visibility.Visible : Visibility.Collapsed;
        SetTabButtonActive(MonogramTabBtn, name == "Monogram");
        SetTabButtonActive(PositionTabBtn, name == "Position");
        SetTabButtonActive(BackgroundTabBtn, name == "Background");
        System.Diagnostics.Trace.WriteLine(
            $"[MONOGRAM-UI] Switched to {name} tab for slot {_slot.SlotIndex + 1}");
    }

    private void SwitchToMonogramTab() => ShowTab("Monogram");

    private void SwitchToPositionTab() => ShowTab("Position");

    private void SwitchToBackgroundTab() => ShowTab("Background");

    private static void SetTabButtonActive(Button btn, bool active)
    {
        // New brushes are made on each call: the active tab gets white text, a green border and a
        // dark grey background, and inactive tabs get grey text with transparent border and
        // background.
        btn.Foreground = new SolidColorBrush(active ? Colors.White : Color.FromRgb(102, 102, 102));
        btn.BorderBrush = new SolidColorBrush(active ? Color.FromRgb(39, 174, 96) : Colors.Transparent);
        btn.Background = new SolidColorBrush(active ? Color.FromRgb(46, 46, 46) : Colors.Transparent);
    }

    private void ApplyBackgroundFillToPreview()
    {
        try
        {
            // A hex value that cannot be parsed paints the preview background black.
            var color = (Color)ColorConverter.ConvertFromString(_workingBackgroundFillHex);
            SettingsPreviewBorder.Background = new SolidColorBrush(color);
        }
        catch
        {
            SettingsPreviewBorder.Background = Brushes.Black;
        }
    }
}
