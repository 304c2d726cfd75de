using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using DralaFen.App.Constants;
using DralaFen.App.Models;
using DralaFen.App.Services;

namespace DralaFen.App.Views;

public partial class InputSettingsDialog
{
    // === CAMERA OUTPUT FORMAT ===================================================
    // The capture format is deliberately NOT part of the operator-transforms working
    // state: unlike zoom/shift it is committed on OK (which re-creates the stream),
    // because a format change OUTPUTS A DIFFERENT IMAGE on the projector — it must
    // not happen while the operator is adjusting a transform, and Cancel must
    // discard it.
    private FlashCap.VideoCharacteristics _pendingFormat;
    private DralaFen.App.Services.CameraDeviceInfo _cameraInfo;
    private bool _formatListReady;

    /// <summary>
    /// Populate the Camera output section on a CAMERA slot. The preview is not
    /// touched here — the dialog keeps the live frame image it already shows.
    /// <para>The slot's CURRENT format is rendered immediately, so the dialog has live
    /// content at once; the device is then re-enumerated once the window has rendered
    /// and — only if it is connected — the real format list is substituted in. A camera
    /// that has been unplugged leaves the slot's format on show.</para></summary>
    private void InitCameraFormat()
    {
        // Only a camera slot gets the format row; for every other type it stays collapsed as
        // declared in XAML and nothing below runs.
        if (_slot.Type != InputType.Camera) return;
        CameraFormatRow.Visibility = Visibility.Visible;
        CameraFormatApplyNote.Visibility = Visibility.Hidden;

        // A slot with no stored format label shows a dash, so the combo is never empty while the
        // device is being asked.
        var current = _slot.CameraFormatLabel ?? "—"; // \u2014
        // This placeholder row has null Characteristics, so the apply note and
        // ApplyCameraFormatOnOk both ignore it even while it is selected.
        CameraFormatCombo.ItemsSource = new[] { new FormatRow(null, current) };
        CameraFormatCombo.SelectedIndex = 0;

        // The real list is fetched only after the first render. The handler unsubscribes itself,
        // so it runs once per dialog.
        ContentRendered += OnCameraFormatLoad;
    }

    /// <summary>
    /// Re-enumerate the device and substitute the REAL format list — but only once
    /// the window is fully loaded, never at construction.
    /// </summary>
    private async void OnCameraFormatLoad(object sender, EventArgs e)
    {
        // The handler is detached before any await, so the enumeration cannot start a second time
        // for this window.
        ContentRendered -= OnCameraFormatLoad; // once per open
        var sw = System.Diagnostics.Stopwatch.StartNew();

        // The enumeration runs off the UI thread, so a slow camera cannot stall the window.
        var path = _slot.CameraDevicePath;
        // Without a device path there is nothing to match in the enumeration. _formatListReady
        // stays false, so OK cannot change the format.
        if (string.IsNullOrEmpty(path))
        {
            ShowNotConnected("no device path on the slot");
            return;
        }
        System.Collections.Generic.IReadOnlyList<Services.CameraDeviceInfo> all;
        try
        {
            // Any exception from the enumeration is caught below and shown as "not connected"
            // instead of escaping an async void handler.
            all = await System.Threading.Tasks.Task.Run(
                () => Services.CameraDeviceService.Enumerate());
        }
        catch (Exception ex)
        {
            ShowNotConnected(ex.GetType().Name + ": " + ex.Message);
            return;
        }
        // After the await the window may already be closed; returning here keeps a closed window's
        // controls untouched.
        if (!IsLoaded) return; // closed while the device was still being asked

        // Device paths are compared case-insensitively, so a path stored in different casing still
        // finds its device.
        _cameraInfo = all.FirstOrDefault(d =>
            string.Equals(d.DevicePath, path, StringComparison.OrdinalIgnoreCase));
        // A device that lists no formats is treated like an unplugged one, because there would be
        // no row to pick.
        if (_cameraInfo == null || _cameraInfo.Formats.Count == 0)
        {
            ShowNotConnected(_cameraInfo == null ? "not in the enumeration" : "device reports zero formats");
            return;
        }

        // ChooseFormat may return null; recLabel is then null and no row is marked recommended.
        var chosen = Services.CameraDeviceService.ChooseFormat(
            _cameraInfo.Formats, out var rung);
        var recLabel = chosen == null ? null : Services.CameraDeviceService.Describe(chosen);

        // A format the running capture actually delivers is recommended instead, when
        // its aspect rank is acceptable and the device itself lists it — the rung then
        // says the device ignored the request.
        if (_slot.CameraInstanceId is Guid instanceId)
        {
            var delivered = Services.CameraCaptureService.GetDeliveredFormat(instanceId);
            // The delivered format replaces the chosen one only when its aspect rank is 2 or
            // better and the device's own list has a row with the same label.
            if (delivered != null
                && Services.CameraDeviceService.AspectRank(delivered) <= 2
                && Services.CameraDeviceService.FindByLabel(
                    _cameraInfo.Formats, Services.CameraDeviceService.Describe(delivered)) != null)
            {
                recLabel = Services.CameraDeviceService.Describe(delivered);
                rung = "delivered — the device ignored the request";
            }
        }

        // Sort keys in order: width, height, frame rate, MJPEG first, then pixel-format name. For
        // example, 1920×1080 at 30 sorts above 1920×1080 at 25, which sorts above 1280×720 at 60.
        var list = _cameraInfo.Formats
            .OrderByDescending(c => c.Width)
            .ThenByDescending(c => c.Height)
            .ThenByDescending(c => (double)c.FramesPerSecond)
            // MJPEG ahead of the raw formats of the same geometry and rate
            .ThenByDescending(c => Services.CameraDeviceService.DescribePixelFormat(c.PixelFormat) == "MJPEG")
            .ThenBy(c => Services.CameraDeviceService.DescribePixelFormat(c.PixelFormat))
            .Select(c =>
            {
                var label = Services.CameraDeviceService.Describe(c);
                // The recommended flag is a label match, so every row whose label equals recLabel
                // is flagged, but only the first of them is pinned to the top.
                return new FormatRow(c, label, Recommended: label == recLabel);
            })
            .ToList();

        // The recommended row is pinned to the top of the list. If no row is
        // recommended, the list is left exactly as sorted.
        var top = list.FirstOrDefault(r => r.Recommended);
        if (top != null)
        {
            list.Remove(top);
            list.Insert(0, top);
        }

        CameraFormatCombo.ItemsSource = list;

        // The row shown as current: the format the RUNNING feed delivers, found by its
        // label. If the running label is not in the live list, the top row is selected.
        var running = _slot.CameraFormatLabel;
        // The Formats.Count check above means the list always has at least one row, so list[0]
        // always exists as the fallback.
        var match = list.FirstOrDefault(r => r.Label == running) ?? list[0];
        CameraFormatCombo.SelectedItem = match;

        // This must be set before TakeFormatBaseline, because SelectedFormatLabel returns null
        // while the list is not ready and the baseline would then be null.
        _formatListReady = true;
        TakeFormatBaseline();
        System.Diagnostics.Trace.WriteLine(
            $"[CAMFORMAT] Format list read from the device in {sw.Elapsed.TotalMilliseconds:F0} ms: " +
            $"{list.Count} entr(ies) sorted WIDTH-first with the recommended row PINNED at index 0, " +
            $"'{list[0].Display}' … '{list[^1].Display}', selected '{match.Display}', " +
            $"recommended='{recLabel ?? "(none)"}' (ladder rung {rung})");
    }

    /// <summary>
    /// The item type shown in the format dropdown: the format details PLUS pre-built
    /// display text, because the combo box's default <c>ToString()</c> on a record would
    /// dump every property.
    /// </summary>
    private sealed record FormatRow(FlashCap.VideoCharacteristics? Characteristics, string Label, bool Recommended = false)
    {
        /// <summary>
        /// Display carries the "(recommended)" suffix, while Label does not. Comparisons against
        /// the slot's stored label use Label; the unsaved-changes baseline uses ToString, and so
        /// Display.
        /// </summary>
        public string Display => Recommended ? Label + "  (recommended)" : Label;
        public override string ToString() => Display;
    }

    private void ShowNotConnected(string why)
    {
        CameraFormatNotice.Visibility = Visibility.Visible;
        // With the flag false, both the apply note and ApplyCameraFormatOnOk do nothing, so a
        // missing camera is never restarted.
        _formatListReady = false;
        System.Diagnostics.Trace.WriteLine(
            "[CAMFORMAT] Not connected — showing the stored format only (" + why + ")");
    }

    /// <summary>
    /// Note the pending format directly beneath the combo: the camera keeps running on
    /// the format it has; OK applies it. Shown only while the selection DIFFERS from the
    /// current capture format, so opening the dialog and touching nothing stays silent.
    /// </summary>
    private void RefreshCameraFormatApplyNote()
    {
        if (_slot.Type != InputType.Camera) return;
        // Until the real list has loaded, the selection counts as nothing, so the placeholder row
        // never shows the note.
        var sel = _formatListReady
            ? CameraFormatCombo.SelectedItem as FormatRow
            : null;
        var dirty = sel?.Characteristics != null
            && !string.Equals(sel.Label, _slot.CameraFormatLabel, StringComparison.Ordinal);

        var vis = dirty ? Visibility.Visible : Visibility.Hidden;
        // This runs on every 250 ms poll tick; returning when nothing changed keeps it from
        // rewriting the brush and tracing four times a second.
        if (CameraFormatApplyNote.Visibility == vis) return;
        CameraFormatApplyNote.Foreground = AppBrushes.AudioTestYellow;
        CameraFormatApplyNote.Visibility = vis;
        System.Diagnostics.Trace.WriteLine(
            $"[CAMFORMAT] apply note {(dirty ? "SHOWN" : "hidden")} " +
            $"(selected='{sel?.Label ?? "-"}', running='{_slot.CameraFormatLabel ?? "-"}')");
    }

    /// <summary>
    /// Apply the selected camera format on OK. This is the ONE place the dialog touches
    /// the CAPTURE rather than its own preview.
    ///
    /// <para>No-op when the device list was not ready, nothing is selected, or the
    /// selection equals the format the feed is already delivering — in all those
    /// cases the dialog must NOT restart a working capture.</para></summary>
    private void ApplyCameraFormatOnOk()
    {
        // This also covers the placeholder list: _formatListReady is true only after the real list
        // was loaded.
        if (_slot.Type != InputType.Camera || !_formatListReady) return;
        var sel = CameraFormatCombo.SelectedItem as FormatRow;
        if (sel?.Characteristics == null) return;

        // Compare by the label text — the same string the combo shows.
        if (sel.Label == _slot.CameraFormatLabel) return;

        // Without a running capture handle or device info there is no stream to re-create, and the
        // slot label is left as it was.
        if (_slot.CameraInstanceId is not Guid handle || _cameraInfo == null)
            return;

        System.Diagnostics.Trace.WriteLine(
            $"[CAMFORMAT] OK — applying '{sel.Label}' (was '{_slot.CameraFormatLabel}')");
        // The label is written before ChangeFormat, so the slot already names the new format when
        // the capture is re-created.
        _slot.CameraFormatLabel = sel.Label;
        Services.CameraCaptureService.ChangeFormat(
            handle, _cameraInfo, sel.Characteristics);
    }
}
