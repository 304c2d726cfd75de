using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using DralaFen.App.Constants;
using DralaFen.App.Models;
using DralaFen.App.Services;
using DralaFen.App.Views.Controls;

namespace DralaFen.App.Views;

// ── Type-specific info rows (the "what is this file" group) ─

public partial class InputSettingsDialog
{
    /// <summary>
    /// Frozen brushes can be shared as statics by every dialog instance and across threads.
    /// </summary>
    private static readonly Brush InfoValueBrush = Frozen(170, 170, 170);
    private static readonly Brush InfoPlaceholderBrush = Frozen(85, 85, 85);

    private void PopulateFileInfo()
    {
        System.Diagnostics.Trace.WriteLine(
            $"[FILEINFO] Populating file info for slot {_slot.SlotIndex + 1}, type={_slot.Type}");

        // A camera has no file behind it, so the file-info service is skipped entirely.
        if (_slot.Type == InputType.Camera)
        {
            PopulateCameraInfo();
            return;
        }

        // For every non-camera type the rows come from the file-info service; rows the service
        // leaves null keep their XAML dash.
        var info = new FileInfoService().GatherFileInfo(_slot);
        ApplyFileInfoToRows(info);
    }

    /// <summary>
    /// Camera slot: the usable info is the LIVE image's pixel dimensions and the
    /// chosen capture frame rate — there is no file behind it. The audio row shows
    /// the audio device name, or "No audio".
    /// </summary>
    private void PopulateCameraInfo()
    {
        // DELIVERED, not requested: the size of the frames actually arriving from the
        // capture is the ground truth.
        string? dims = null;
        if (_slot.CameraInstanceId is Guid id)
        {
            // A zero width or height means no frame has arrived yet, and the placeholder is shown
            // instead of "0 × 0".
            var (arrivingW, arrivingH) = CameraCaptureService.GetArrivingSize(id);
            if (arrivingW > 0 && arrivingH > 0) dims = $"{arrivingW} \u00d7 {arrivingH}";
        }
        SetValueOrPlaceholder(DimensionsLabel, dims);

        string? rate = null;
        if (_slot.CameraInstanceId is Guid idr)
        {
            var fmt = CameraCaptureService.GetChosenFormat(idr);
            // The "0.##" format drops trailing zeros: 30 shows as "30 fps" and 29.97 as "29.97
            // fps".
            if (fmt != null) rate = $"{(double)fmt.FramesPerSecond:0.##} fps";
        }
        SetValueOrPlaceholder(FrameRateLabel, rate);

        // `CameraAudioDeviceName` is the DEVICE name — shown as it is.
        SetValueOrPlaceholder(AudioSpecLabel, _slot.CameraAudioDeviceName, "No audio");

        // No Path row is populated: a camera has no file, and the row stays hidden.
        System.Diagnostics.Trace.WriteLine(
            $"[FILEINFO] Camera rows: dimensions={dims ?? "—"} (ARRIVING, not requested), frameRate={rate ?? "—"}, " +
            $"audio={_slot.CameraAudioDeviceName ?? "No audio"} (no Path row)");
    }

    private static Brush Frozen(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Show a real value, or the grey placeholder when there is none, so the
    /// placeholder colour is the same on every row.
    /// </summary>
    private static void SetValueOrPlaceholder(TextBlock label, string? value, string placeholder = "\u2014")
    {
        // A null value shows the placeholder in the dim brush. An empty string counts as a real
        // value and is drawn in the value brush.
        label.Text = value ?? placeholder;
        label.Foreground = value != null ? InfoValueBrush : InfoPlaceholderBrush;
    }

    private void ApplyFileInfoToRows(FileInfoResult info)
    {
        // These rows are overwritten only when the service returns a value, so a missing field
        // keeps the dash from XAML.
        if (info.SlideCount != null) SlidesLabel.Text = info.SlideCount;
        if (info.Dimensions != null) DimensionsLabel.Text = info.Dimensions;

        // Duration uses the "—:—" placeholder to match its XAML default, rather than a single
        // dash.
        SetValueOrPlaceholder(DurationLabel, info.Duration, "\u2014:\u2014");
        SetValueOrPlaceholder(FrameRateLabel, info.FrameRate);
        if (info.FileSize != null) FileSizeLabel.Text = info.FileSize;
        if (info.Modified != null) FileModifiedLabel.Text = info.Modified;
        if (info.Format != null) FormatLabel.Text = info.Format;
        if (info.AudioSpec != null) AudioSpecLabel.Text = info.AudioSpec;

        if (info.ColourHex != null)
        {
            ColourHexLabel.Text = info.ColourHex;
            try
            {
                // ConvertFromString throws on text it cannot parse. The hex text is still shown,
                // and the swatch keeps its XAML grey.
                var color = (Color)ColorConverter.ConvertFromString(info.ColourHex);
                ColourSwatchBox.Background = new SolidColorBrush(color);
            }
            catch { /* leave the swatch's default background */ }
        }

        // Trace which fields ended up populated.
        foreach (var (name, value) in new (string Name, string? Value)[]
        {
            ("SlideCount", info.SlideCount),
            ("Dimensions", info.Dimensions),
            ("Duration", info.Duration),
            ("FileSize", info.FileSize),
            ("Modified", info.Modified),
            ("ColourHex", info.ColourHex),
        })
        {
            if (value != null)
                System.Diagnostics.Trace.WriteLine(
                    $"[FILEINFO] Field populated: {name}={value}");
        }
    }

    /// <summary>
    /// Per-type visibility for the info rows. Files never show "Solid colour"; Solid
    /// colour never shows "File size"; PowerPoint, PDF and image folders show the
    /// count row, labelled for their type.
    /// </summary>
    private void SetFileInfoRowVisibility(InputType type)
    {
        // Start with everything hidden — the switch below flips on what this
        // type actually has.
        SlidesInfoRow.Visibility = Visibility.Collapsed;
        DimensionsInfoRow.Visibility = Visibility.Collapsed;
        DurationInfoRow.Visibility = Visibility.Collapsed;
        FrameRateInfoRow.Visibility = Visibility.Collapsed;
        SizeInfoRow.Visibility = Visibility.Collapsed;
        ModifiedInfoRow.Visibility = Visibility.Collapsed;
        ColorInfoRow.Visibility = Visibility.Collapsed;
        FormatInfoRow.Visibility = Visibility.Collapsed;
        AudioSpecInfoRow.Visibility = Visibility.Collapsed;

        switch (type)
        {
            case InputType.Image:
                DimensionsInfoRow.Visibility = Visibility.Visible;
                SizeInfoRow.Visibility = Visibility.Visible;
                ModifiedInfoRow.Visibility = Visibility.Visible;
                break;
            case InputType.Video:
                DimensionsInfoRow.Visibility = Visibility.Visible;
                DurationInfoRow.Visibility = Visibility.Visible;
                FrameRateInfoRow.Visibility = Visibility.Visible;
                SizeInfoRow.Visibility = Visibility.Visible;
                ModifiedInfoRow.Visibility = Visibility.Visible;
                break;
            case InputType.PowerPoint:
                // The same row serves slides, pages and folder items; only its caption changes per
                // type.
                SlidesInfoRow.Visibility = Visibility.Visible;
                SizeInfoRow.Visibility = Visibility.Visible;
                ModifiedInfoRow.Visibility = Visibility.Visible;
                SlidesRowLabel.Text = "Slides";
                break;
            case InputType.Pdf:
                SlidesInfoRow.Visibility = Visibility.Visible;
                SizeInfoRow.Visibility = Visibility.Visible;
                ModifiedInfoRow.Visibility = Visibility.Visible;
                SlidesRowLabel.Text = "Pages";
                break;
            case InputType.ImageFolder:
                SlidesInfoRow.Visibility = Visibility.Visible;
                SizeInfoRow.Visibility = Visibility.Visible;
                ModifiedInfoRow.Visibility = Visibility.Visible;
                SlidesRowLabel.Text = "Items";
                break;
            case InputType.Audio:
                FormatInfoRow.Visibility = Visibility.Visible;
                DurationInfoRow.Visibility = Visibility.Visible;
                AudioSpecInfoRow.Visibility = Visibility.Visible;
                SizeInfoRow.Visibility = Visibility.Visible;
                ModifiedInfoRow.Visibility = Visibility.Visible;
                break;
            case InputType.SolidColour:
                ColorInfoRow.Visibility = Visibility.Visible;
                break;
            // For a camera, Dimensions shows the arriving frame size and Audio shows the device
            // name, both filled by PopulateCameraInfo.
            case InputType.Camera: // CAMERA — live source; dims are arriving frame size
                DimensionsInfoRow.Visibility = Visibility.Visible;
                FrameRateInfoRow.Visibility = Visibility.Visible;
                AudioSpecInfoRow.Visibility = Visibility.Visible;
                break;
        }

        var shownRows = new List<string>();
        if (SlidesInfoRow.Visibility == Visibility.Visible) shownRows.Add("Slides(" + SlidesRowLabel.Text + ")");
        if (DimensionsInfoRow.Visibility == Visibility.Visible) shownRows.Add("Dimensions");
        if (DurationInfoRow.Visibility == Visibility.Visible) shownRows.Add("Duration");
        if (SizeInfoRow.Visibility == Visibility.Visible) shownRows.Add("Size");
        if (ModifiedInfoRow.Visibility == Visibility.Visible) shownRows.Add("Modified");
        if (ColorInfoRow.Visibility == Visibility.Visible) shownRows.Add("Color");
        if (FormatInfoRow.Visibility == Visibility.Visible) shownRows.Add("Format");
        if (AudioSpecInfoRow.Visibility == Visibility.Visible) shownRows.Add("Audio");
        System.Diagnostics.Trace.WriteLine(
            $"[FILEINFO] Row visibility for type={type}: shown=[{string.Join(", ", shownRows)}]");
    }
}
