using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using DralaFen.App.Constants;
using DralaFen.App.Models;
using DralaFen.App.Services;
using DralaFen.App.Views.Controls;

namespace DralaFen.App.Views;

/// <summary>Input settings dialog: transforms, fit mode, preview.</summary>
public partial class InputSettingsDialog : Window
{
    public InputSettingsDialog(InputSlot slot, bool isEcoMode)
    {
        _slot = slot;
        InitializeComponent();

        // The item order must match the SlotFitMode values, because the selected index is cast to
        // the enum and back.
        FitModeCombo.Items.Clear();
        FitModeCombo.Items.Add("Fit");
        FitModeCombo.Items.Add("Fill");
        FitModeCombo.Items.Add("Stretch");
        FitModeCombo.Items.Add("Centre");

        SetFileInfoRowVisibility(slot.Type);
        // This must run after InitializeComponent, because it sets the combo and rows declared in
        // XAML.
        InitCameraFormat();

        // SourceInitialized is the one event that fires after MaxHeight is
        // set but BEFORE the window's size is laid out and painted — so the
        // first frame is already clamped, with no visible jump afterwards.
        SourceInitialized += (_, _) => DialogFit.ClampHeight(this);

        // Hooked once the window HAS its HWND: the hook listens for
        // WM_ENTERSIZEMOVE, which is sent when the operator grabs a resizing edge.
        HookManualResizeRelease();

        System.Diagnostics.Trace.WriteLine(
            $"[TRANSFORM] Dialog opened, instance hash={this.GetHashCode()}, " +
            $"preview Image hash={SettingsPreviewImage.GetHashCode()}");

        // Colour the title bar to the slot's colour. Empty colour ⇒ unassigned
        // ⇒ leave the title bar on its themed default.
        if (!string.IsNullOrEmpty(slot.Color))
            TitleBarGrid.Background = (SolidColorBrush)new BrushConverter().ConvertFromString(slot.Color)!;

        TitleText.Text = $"Input settings — Slot {slot.SlotIndex + 1}: {slot.DisplayName}";
        NameBox.Text = slot.DisplayName;
        FileTypeLabel.Text = slot.Type switch { InputType.SolidColour => "Monogram", InputType.Camera => "Camera", _ => slot.Type.ToString() };

        // Monogram state — a working copy, so the dialog cannot change what is
        // live before OK, and Cancel discards it.
        _workingSolidColourHex = slot.SolidColourHex;
        // A new list is made, so adding or removing lines cannot change the slot's list; the line
        // objects in it are the same ones the slot holds.
        _workingMonogramLines = slot.MonogramLines != null
            ? new List<MonogramLine>(slot.MonogramLines)
            : null; // null ⇒ editor defaults
        _workingMonogramSpacing = slot.MonogramSpacing;
        _workingMonogramBackgroundWhite = slot.MonogramBackgroundWhite;

        // Per-slot-type chrome:
        //   • Monogram tab  — only for a SolidColour slot.
        //   • Position tab  — always (the SAME Zoom/Shift/Rotate/Fit/Reset UI for
        //                     every slot).
        //   • Background    — always. Monogram also shows a note that the
        //                     monogram canvas draws OVER the fill.
        // The Position panel is moved into the tab layout; for non-Monogram
        // slots the Monogram button and editor are hidden.
        var isMonogram = slot.Type == InputType.SolidColour;
        _isMonogram = isMonogram;
        // A WPF element can have only one parent, so the scroll viewer is removed from its XAML
        // grid before being inserted into the tab content grid.
        var positionGrid = (Grid)PositionScrollViewer.Parent;
        positionGrid.Children.Remove(PositionScrollViewer);
        Grid.SetRow(PositionScrollViewer, 0);
        TabContentGrid.Children.Insert(0, PositionScrollViewer);
        // Collapsed here; ShowTab below makes exactly one tab visible.
        PositionScrollViewer.Visibility = Visibility.Collapsed;
        TabLayoutGrid.Visibility = Visibility.Visible;
        if (!isMonogram)
            {
                MonogramTabBtn.Visibility = Visibility.Collapsed;
                MonogramEditor.Visibility = Visibility.Collapsed;
            }
            else
                MonogramTabBtn.Click += (_, _) => SwitchToMonogramTab();
        PositionTabBtn.Click += (_, _) => SwitchToPositionTab();
        BackgroundTabBtn.Click += (_, _) => SwitchToBackgroundTab();
                                                           //
                                                           // for Monogram this note is shown in the background view — it explains the visuals.
            if (isMonogram) BackgroundMonogramNote.Visibility = Visibility.Visible;

            // A blank stored fill is treated as black, both in the preview and in what OK writes
            // back.
            _workingBackgroundFillHex = string.IsNullOrWhiteSpace(slot.BackgroundFillHex) ? "#000000" : slot.BackgroundFillHex;
            BackgroundPicker.SetHex(_workingBackgroundFillHex);
            BackgroundPicker.ColourChanged += () =>
            {
                _workingBackgroundFillHex = BackgroundPicker.SelectedHex;
                ApplyBackgroundFillToPreview();
            };
            ApplyBackgroundFillToPreview();

            // The first tab is chosen only after the tab content holds all three panels.
            if (isMonogram) SwitchToMonogramTab();          // default tab for Monogram
            else            SwitchToPositionTab();          // default tab for others

            System.Diagnostics.Trace.WriteLine(
                $"[MONOGRAM-UI] Tab bar styling applied for slot {slot.SlotIndex + 1}: " +
                $"bg=#252525, active=#27AE60 accent, inactive=#666666");
            System.Diagnostics.Trace.WriteLine(
                $"[MONOGRAM-UI] Dialog opened for slot {slot.SlotIndex + 1} ({slot.Type}), " +
                $"tab layout enabled, monogramTab={isMonogram}, default tab = {(isMonogram ? "Monogram" : "Position")}");

            // Copy this slot's transforms INTO the working state; the live element
            // is not touched until OK.
            _workingZoom = slot.Zoom;
            _workingZoomH = slot.ZoomH;
            _workingZoomV = slot.ZoomV;
            _workingShiftH = slot.ShiftH;
            _workingShiftV = slot.ShiftV;
            _workingRotate = slot.Rotate;
            _workingCropTop = slot.CropTop;
            _workingCropBottom = slot.CropBottom;
            _workingCropLeft = slot.CropLeft;
            _workingCropRight = slot.CropRight;
            _workingFitMode = slot.FitMode;
            System.Diagnostics.Trace.WriteLine(
                $"[TRANSFORM] Dialog opened for slot {slot.SlotIndex + 1} ({slot.Type}), Eco={isEcoMode}");
            System.Diagnostics.Trace.WriteLine(
                $"[TRANSFORM] Working values initialized from slot: " +
                $"Zoom={_workingZoom:F2}, ZoomH={_workingZoomH:F2}, ZoomV={_workingZoomV:F2}, " +
                $"ShiftH={_workingShiftH:F1}, ShiftV={_workingShiftV:F1}, Rotate={_workingRotate:F1}");

            // Zoom sliders are LOGARITHMIC: slider value = ln(zoom), range ±ln 5, so
            // zooming in and out feel the same. Crop/shift/rotate sliders are linear.
            foreach (var sl in new[] { ZoomSlider, ZoomHSlider, ZoomVSlider })
            {
                // The range must be set before Value. With the default range of 0 to 10, a zoom
                // below 1 has a negative logarithm and would be clamped to 0, which is ×1.
                sl.Minimum = -_zoomLogRange;
                sl.Maximum = _zoomLogRange;
            }

            // Slider value is ln(zoom): ×1 sits at 0, ×2 at ≈0.69, ×0.5 at ≈−0.69.
            ZoomSlider.Value = Math.Log(_workingZoom);
            ZoomHSlider.Value = Math.Log(_workingZoomH);
            ZoomVSlider.Value = Math.Log(_workingZoomV);
            ShiftHSlider.Value = _workingShiftH;
            ShiftVSlider.Value = _workingShiftV;
            RotateSlider.Value = _workingRotate;
            CropTopSlider.Value = _workingCropTop;
            CropBottomSlider.Value = _workingCropBottom;
            CropLeftSlider.Value = _workingCropLeft;
            CropRightSlider.Value = _workingCropRight;

            // The cast relies on SlotFitMode's numbering matching the combo's item order.
            FitModeCombo.SelectedIndex = (int)_workingFitMode;

            UpdateLabel(ZoomValue, _workingZoom, "zoom");
            UpdateLabel(ZoomHValue, _workingZoomH, "zoom");
            UpdateLabel(ZoomVValue, _workingZoomV, "zoom");
            UpdateLabel(ShiftHValue, _workingShiftH, "shift");
            UpdateLabel(ShiftVValue, _workingShiftV, "shift");
            UpdateLabel(RotateValue, _workingRotate, "rotate");
            UpdateLabel(CropTopValue, _workingCropTop, "crop");
            UpdateLabel(CropBottomValue, _workingCropBottom, "crop");
            UpdateLabel(CropLeftValue, _workingCropLeft, "crop");
            UpdateLabel(CropRightValue, _workingCropRight, "crop");

            // Live video preview - mirror the live element into the Position card.
            // Eco mode falls back to static thumbnail capture.
            var isVideo = slot.Type == InputType.Video;
            var source = slot.ActiveMediaElement;
            // A live mirror needs a running MediaElement. Eco mode or a missing element falls to
            // the still-frame branch.
            if (isVideo && !isEcoMode && source != null)
            {
                // LIVE mirror: the preview shows a VisualBrush of the running
                // MediaElement, so the preview is the literal video, playing.
                _livePreviewBrush = new VisualBrush(source) { AutoLayoutContent = false };
                // Uniform keeps the frame's aspect ratio inside the preview rectangle.
                _livePreviewBrush.Stretch = Stretch.Uniform;
                var previewRect = new Rectangle
                {
                    Fill = _livePreviewBrush,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    VerticalAlignment = VerticalAlignment.Stretch,
                };
                SettingsPreviewContent.Content = previewRect;
                _previewElement = previewRect;
                System.Diagnostics.Trace.WriteLine(
                    $"[TRANSFORM] Dialog opened for video slot {slot.SlotIndex + 1}, Eco=False, mode=Live");
            }
            else if (isVideo)
            {
                // Eco mode: capture the element's current frame as a still.
                var frame = source != null ? TryCaptureVideoFrame(source) : null;
                // Use the captured frame; fall back to the slot's thumbnail if the
                // capture can't run (element unloaded).
                if (frame != null)
                {
                    SettingsPreviewImage.Source = frame;
                }
                else
                {
                    SettingsPreviewImage.Source = slot.CurrentThumbnailSource;
                    System.Diagnostics.Trace.WriteLine(
                        "[TRANSFORM] Eco-mode video frame capture failed, falling back to CurrentThumbnailSource");
                }
                _previewElement = SettingsPreviewImage;
                System.Diagnostics.Trace.WriteLine(
                    $"[TRANSFORM] Dialog opened for video slot {slot.SlotIndex + 1}, Eco={isEcoMode}, mode=Static");
            }
            else
            {
                // Live CEF SURFACE for a web page: the browser service holds a
                // WriteableBitmap per instance, updated on every paint.
                // Camera shares the same WriteableBitmap pattern: CameraCaptureService holds one per
                // instance and updates it on the capture thread.
                BitmapSource? preview = slot.Type == InputType.WebView
                    ? (slot.WebBrowserInstanceId is Guid webId ? CefSharpService.GetWriteableBitmap(webId) : null)
                    : slot.Type == InputType.Camera
                        ? (slot.CameraInstanceId is Guid camId ? CameraCaptureService.GetWriteableBitmap(camId) : null)
                        : slot.CurrentThumbnailSource;
                SettingsPreviewImage.Source = preview;
                _previewElement = SettingsPreviewImage;
                if (slot.Type == InputType.WebView)
                {
                    System.Diagnostics.Trace.WriteLine(
                        $"[WEBVIEW] Input Settings preview bound: slot={slot.SlotIndex + 1}, " +
                        $"guid={slot.WebBrowserInstanceId?.ToString() ?? "null"}, " +
                        $"bitmap={(preview is { } p ? $"{p.PixelWidth}x{p.PixelHeight}" : "null")}");
                }
                else if (slot.Type == InputType.Camera)
                {
                    System.Diagnostics.Trace.WriteLine(
                        $"[CAMERA] Input Settings preview bound: slot={slot.SlotIndex + 1}, " +
                        $"handle={slot.CameraInstanceId?.ToString() ?? "null"}, " +
                        $"bitmap={(preview is { } cp ? $"{cp.PixelWidth}x{cp.PixelHeight}" : "null")}");
                }
                else
                {
                    var src = slot.CurrentThumbnailSource;
                    if (src != null)
                        System.Diagnostics.Trace.WriteLine(
                            $"[TRANSFORM] Dialog opened for slot {slot.SlotIndex + 1}, " +
                            $"source bitmap = {src.PixelWidth}x{src.PixelHeight}");
                    else
                        System.Diagnostics.Trace.WriteLine(
                            $"[TRANSFORM] Dialog opened for slot {slot.SlotIndex + 1}, source bitmap = null");
                }
            }

            // Timer and speaker-notes overlays on the preview, bound to the slot;
            // they are read-only (not hit-testable). Their font sizes follow the
            // preview's height.
            SettingsTimerOverlay.DataContext = slot;
            SettingsSpeakerNotesOverlay.DataContext = slot;
            // The overlay fonts and shift distances depend on the preview's size, so both are
            // recomputed whenever it changes.
            SettingsPreviewBorder.SizeChanged += (_, _) =>
            {
                RefreshPreviewOverlayFontSizes();
                UpdatePreviewTransforms();
            };
            System.Diagnostics.Trace.WriteLine(
                $"[TIMER] Settings preview overlays bound: slot={slot.SlotIndex + 1}, type={slot.Type}, " +
                $"timerEnabled={slot.TimerEnabled}, hasNotes={slot.HasSpeakerNotes}, colour={slot.TimerTextColor}, readOnly=True (IsHitTestVisible=False)");

            // Applied once now with whatever sizes exist; ContentRendered applies it again once
            // the sizes are real.
            RebuildPreviewTransformGroup();
            ContentRendered += (_, _) =>
            {
                // At ContentRendered the preview has real size, so the local
                // transforms move the pixels actually shown.
                var surfW = _previewElement?.ActualWidth ?? 0;
                var surfH = _previewElement?.ActualHeight ?? 0;
                var surfKind = _previewElement is Rectangle ? "live Rectangle"
                    : _previewElement is MonogramCanvas ? "monogram canvas"
                    : _previewElement == SettingsPreviewImage ? "captured-frame Image"
                    : "Image";
                System.Diagnostics.Trace.WriteLine(
                    $"[TRANSFORM] Dialog preview built: input type = {_slot.Type}, preview surface = {surfKind}, " +
                    $"surface width = {surfW:F1}, surface height = {surfH:F1}");
                if (_slot.Type == InputType.Video)
                {
                    // Video natural size and the content box the frame fills when
                    // its aspect ratio is kept.
                    var me = _slot.ActiveMediaElement;
                    var vw = me?.NaturalVideoWidth ?? 0;
                    var vh = me?.NaturalVideoHeight ?? 0;
                    var cw = surfW;
                    var ch = surfH;
                    // Example: a 1920×1080 video in a 400×300 surface. The video ratio 1.78 is
                    // wider than 1.33, so the content box is 400×225.
                    if (vw > 0 && vh > 0 && surfW > 0 && surfH > 0)
                    {
                        var videoRatio = (double)vw / vh;
                        var surfRatio = surfW / surfH;
                        if (videoRatio < surfRatio)
                        {
                            cw = surfH * videoRatio;
                            ch = surfH;
                        }
                        else
                        {
                            cw = surfW;
                            ch = surfW / videoRatio;
                        }
                    }
                    System.Diagnostics.Trace.WriteLine(
                        $"[TRANSFORM] Video natural size: {vw:F0}x{vh:F0}, computed contentW = {cw:F1}, contentH = {ch:F1}");
                }
                System.Diagnostics.Trace.WriteLine(
                    $"[LAYOUT] Settings dialog content surface: type={_slot.Type}, " +
                    $"window={ActualWidth:F0}×{ActualHeight:F0}, tabContent={TabContentGrid.ActualWidth:F0}, " +
                    $"positionScroller={PositionScrollViewer.ActualWidth:F0}, sliderTrack={ZoomSlider.ActualWidth:F0}");
                // Lock the height once the size is real — switching tabs must not
                // change the window's height — then fit the preview to the wing
                // and keep the dialog on screen.
                LockHeightToTallestTab();
                FitPreviewToWing(AudienceAspectRatio);
                DialogFit.KeepInsideWorkArea(this);
                System.Diagnostics.Trace.WriteLine(
                    $"[TRANSFORM] ContentRendered: " +
                    $"border={SettingsPreviewBorder.ActualWidth:F0}x{SettingsPreviewBorder.ActualHeight:F0}, " +
                    $"element={_previewElement?.ActualWidth:F0}x{_previewElement?.ActualHeight:F0}, " +
                    $"ShiftH={_workingShiftH:F1}, ShiftV={_workingShiftV:F1}");
                UpdatePreviewTransforms();
                RefreshPreviewOverlayFontSizes();
            };

            // On close, stop following display changes and let go of the live
            // mirror: clearing the brush's Visual drops its reference to the
            // slot's MediaElement right away.
            Closed += (_, _) =>
            {
                Microsoft.Win32.SystemEvents.DisplaySettingsChanged -= OnDisplaySettingsChanged;
                if (_livePreviewBrush != null)
                {
                    // Clearing the brush's Visual drops its reference to the slot's MediaElement
                    // as soon as the dialog closes.
                    _livePreviewBrush.Visual = null;
                    _livePreviewBrush = null;
                }
            };

            ZoomSlider.ValueChanged += (s, e) =>
            {
                // The slider works in log space; Exp turns it back, so a value of 0 gives ×1.
                _workingZoom = Math.Exp(e.NewValue);
                UpdateLabel(ZoomValue, _workingZoom, "zoom");
                UpdatePreviewTransforms();
            };
            ZoomHSlider.ValueChanged += (s, e) =>
            {
                _workingZoomH = Math.Exp(e.NewValue);
                UpdateLabel(ZoomHValue, _workingZoomH, "zoom");
                UpdatePreviewTransforms();
            };
            ZoomVSlider.ValueChanged += (s, e) =>
            {
                _workingZoomV = Math.Exp(e.NewValue);
                UpdateLabel(ZoomVValue, _workingZoomV, "zoom");
                UpdatePreviewTransforms();
            };
            ShiftHSlider.ValueChanged += (s, e) =>
            {
                _workingShiftH = e.NewValue;
                UpdateLabel(ShiftHValue, _workingShiftH, "shift");
                UpdatePreviewTransforms();
            };
            ShiftVSlider.ValueChanged += (s, e) =>
            {
                _workingShiftV = e.NewValue;
                UpdateLabel(ShiftVValue, _workingShiftV, "shift");
                UpdatePreviewTransforms();
            };
            RotateSlider.ValueChanged += (s, e) =>
            {
                _workingRotate = e.NewValue;
                UpdateLabel(RotateValue, _workingRotate, "rotate");
                UpdatePreviewTransforms();
            };
            CropTopSlider.ValueChanged += (s, e) =>
            {
                _workingCropTop = e.NewValue;
                UpdateLabel(CropTopValue, _workingCropTop, "crop");
                UpdatePreviewTransforms();
            };
            CropBottomSlider.ValueChanged += (s, e) =>
            {
                _workingCropBottom = e.NewValue;
                UpdateLabel(CropBottomValue, _workingCropBottom, "crop");
                UpdatePreviewTransforms();
            };
            CropLeftSlider.ValueChanged += (s, e) =>
            {
                _workingCropLeft = e.NewValue;
                UpdateLabel(CropLeftValue, _workingCropLeft, "crop");
                UpdatePreviewTransforms();
            };
            CropRightSlider.ValueChanged += (s, e) =>
            {
                _workingCropRight = e.NewValue;
                UpdateLabel(CropRightValue, _workingCropRight, "crop");
                UpdatePreviewTransforms();
            };

            // Zero on a zoom slider is ×1, because the slider holds ln(zoom).
            ZoomResetBtn.Click += (_, _) => ZoomSlider.Value = 0;
            ZoomHResetBtn.Click += (_, _) => ZoomHSlider.Value = 0;
            ZoomVResetBtn.Click += (_, _) => ZoomVSlider.Value = 0;
            ShiftHResetBtn.Click += (_, _) => ShiftHSlider.Value = 0;
            ShiftVResetBtn.Click += (_, _) => ShiftVSlider.Value = 0;
            RotateResetBtn.Click += (_, _) => RotateSlider.Value = 0;
            CropTopResetBtn.Click += (_, _) => CropTopSlider.Value = 0;
            CropBottomResetBtn.Click += (_, _) => CropBottomSlider.Value = 0;
            CropLeftResetBtn.Click += (_, _) => CropLeftSlider.Value = 0;
            CropRightResetBtn.Click += (_, _) => CropRightSlider.Value = 0;
            FitModeCombo.SelectionChanged += (_, _) =>
            {
                _workingFitMode = (SlotFitMode)FitModeCombo.SelectedIndex;
                UpdatePreviewTransforms();
            };
            FitModeResetBtn.Click += (_, _) => FitModeCombo.SelectedIndex = 0;

            // Each assignment fires its slider's ValueChanged, so the working values follow. The
            // final UpdatePreviewTransforms still reapplies the result if a slider was already at
            // 0 and fired nothing.
            PositionResetAllBtn.Click += (_, _) =>
            {
                System.Diagnostics.Trace.WriteLine(
                    $"[TRANSFORM] Reset all: ZoomH before={_workingZoomH:F2}, element={_previewElement?.GetHashCode()}");
                ZoomSlider.Value = 0;
                ZoomHSlider.Value = 0;
                ZoomVSlider.Value = 0;
                ShiftHSlider.Value = 0;
                ShiftVSlider.Value = 0;
                RotateSlider.Value = 0;
                CropTopSlider.Value = 0;
                CropBottomSlider.Value = 0;
                CropLeftSlider.Value = 0;
                CropRightSlider.Value = 0;
                FitModeCombo.SelectedIndex = 0;
                UpdatePreviewTransforms();
                System.Diagnostics.Trace.WriteLine(
                    $"[TRANSFORM] Reset all complete: ZoomH={_workingZoomH:F2}, ShiftH={_workingShiftH:F1}");
            };

            RotateCycleBtn.Click += (_, _) =>
            {
                // Cycle by +90° but map into -180..180 range to respect slider
                var newR = (_workingRotate + 90) % 360;
                if (newR > 180) newR -= 360;
                RotateSlider.Value = newR;
            };

            // The editors read their value lazily, at click time, so the order relative to the
            // sliders above does not matter.
            SetupEditableValues();

            if (slot.Type == InputType.SolidColour)
            {
                // RETAINED monogram canvas as the settings preview. The editor is
                // initialised once the window has loaded, with the audience canvas size.
                SettingsPreviewContent.Content = _monogramCanvas;
                _previewElement = _monogramCanvas;
                MonogramPreviewHost.Attach(_monogramCanvas, MonogramEditor);
                Loaded += (_, _) =>
                {
                    // The editor and canvas need the audience canvas size, which is read only
                    // after the window has loaded.
                    var design = new DisplayService().GetAudienceCanvasSize();
                    MonogramEditor.ReferenceCanvasSize = design;
                    _monogramCanvas.SetReferenceCanvasSize(design.Item1, design.Item2);
                    MonogramEditor.Initialize(
                        _workingSolidColourHex, _workingMonogramLines,
                        _workingMonogramSpacing, _workingMonogramBackgroundWhite);
                    _monogramCanvas.SelectFirstNonEmpty();
                    UpdatePreviewTransforms();
                    System.Diagnostics.Trace.WriteLine(
                        $"[MONOGRAM] Editor initialized (retained canvas) for slot {slot.SlotIndex + 1}");
                };
            }

            // The preview follows the audience display's aspect ratio.
            AudienceRatio.Follow(this, ApplyAudienceRatio);

            // Fill the info rows, follow display changes and start watching for
            // unsaved changes once the window has loaded.
            Loaded += (_, _) =>
            {
                PopulateFileInfo();
                Microsoft.Win32.SystemEvents.DisplaySettingsChanged += OnDisplaySettingsChanged;
                StartDirtyTracking();
            };

            // The first height lock is attempted on Loaded; ContentRendered
            // tries again once the size is real.
            Loaded += (_, _) => LockHeightToTallestTab();

            // Once the window closes, let go of the poll timer — it is targeted at
            // the closed window and would otherwise keep ticking.
            Closed += (_, _) =>
            {
                // Stopping the timer ends the polling once the window has closed; it is dropped
                // along with the stop.
                _dirtyPoll?.Stop();
                _dirtyPoll = null;
            };
        }
}
