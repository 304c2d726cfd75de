/*
 * Builds the display facts for one input slot. A solid colour slot yields only its hex, and a slot
 * whose file or folder is gone yields an empty result. Otherwise size and modification time come
 * from disk, duration and frame rate from values cached on the slot, and image size and audio
 * format from short reads of the file. Each read logs and returns null on any exception, so an
 * unreadable file leaves only that field blank.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Media.Imaging;
using DralaFen.App.Models;

namespace DralaFen.App.Services;

/// <summary>
/// The "what is this file" facts the input settings dialog shows. A field is null when the
/// slot's type has no such fact or it could not be read; the dialog then keeps its dash.
/// </summary>
public class FileInfoResult
{
    /// <summary>
    /// Each field holds a finished display string, not a raw number.
    /// </summary>
    public string? SlideCount { get; init; }
    public string? Dimensions { get; init; }
    public string? Duration { get; init; }
    public string? FrameRate { get; init; }
    public string? FileSize { get; init; }
    public string? Modified { get; init; }
    public string? Format { get; init; }
    public string? AudioSpec { get; init; }
    public string? ColourHex { get; init; }
}

/// <summary>Reads a slot's file facts from the disk and from what playback already learned.</summary>
public class FileInfoService
{
    public FileInfoResult GatherFileInfo(InputSlot slot)
    {
        if (slot.Type == InputType.SolidColour)
            return new FileInfoResult { ColourHex = slot.SolidColourHex };

        var path = slot.FilePath;
        bool isFolder = slot.Type == InputType.ImageFolder;
        // An image folder counts as present only when its path is an existing directory; any other
        // type needs an existing file.
        bool exists = !string.IsNullOrEmpty(path) && (isFolder ? Directory.Exists(path) : File.Exists(path));
        if (!exists)
            return new FileInfoResult();

        // A folder's size is the sum of the slide images that still exist, not every file in the
        // folder; a null SlideImagePaths gives 0 bytes.
        long size = isFolder
            ? (slot.SlideImagePaths ?? new()).Where(File.Exists).Sum(p => new FileInfo(p).Length)
            : new FileInfo(path).Length;
        var modified = isFolder ? Directory.GetLastWriteTime(path) : File.GetLastWriteTime(path);

        // Video dimensions appear only when both the cached width and height are set; an image's
        // size is read from the file instead.
        return new FileInfoResult
        {
            SlideCount = slot.Type is InputType.PowerPoint or InputType.Pdf or InputType.ImageFolder
                ? slot.SlideImagePaths?.Count.ToString(CultureInfo.CurrentCulture)
                : null,
            Dimensions = slot.Type switch
            {
                InputType.Image => ImageDimensions(path),
                InputType.Video when slot.CachedVideoWidth is int w && slot.CachedVideoHeight is int h => $"{w} \u00d7 {h}",
                _ => null,
            },
            Duration = slot.Type is InputType.Video or InputType.Audio ? FormatDuration(slot) : null,
            FrameRate = slot.Type == InputType.Video && slot.CachedVideoFrameRate is double fps
                ? $"{fps:0.##} fps"
                : null,
            FileSize = FormatSize(size),
            Modified = modified.ToString("d MMM yyyy, HH:mm", CultureInfo.CurrentCulture),
            Format = slot.Type == InputType.Audio ? Path.GetExtension(path).TrimStart('.').ToUpperInvariant() : null,
            AudioSpec = slot.Type == InputType.Audio ? AudioSpec(path) : null,
        };
    }

    private static string? ImageDimensions(string path)
    {
        try
        {
            using var fs = File.OpenRead(path);
            // Only the header is read for the pixel size.
            var frame = BitmapDecoder.Create(fs, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None).Frames[0];
            return $"{frame.PixelWidth} \u00d7 {frame.PixelHeight}";
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[FILEINFO] Image size unreadable for '{path}': {ex.Message}");
            return null;
        }
    }

    private static string? FormatDuration(InputSlot slot)
    {
        // A positive VideoDurationSeconds wins over the cached value; zero or nothing leaves the
        // dialog's dash.
        double seconds = slot.VideoDurationSeconds > 0 ? slot.VideoDurationSeconds : slot.CachedVideoDurationSeconds ?? 0;
        if (seconds <= 0) return null;
        var ts = TimeSpan.FromSeconds(seconds);
        // Total minutes, not the minutes component, so 3725 s reads "62:05" rather than wrapping
        // at the hour.
        return $"{(int)ts.TotalMinutes}:{ts.Seconds:D2}";
    }

    /// <summary>
    /// Thresholds are powers of 1024: 1,572,864 bytes gives "1.5 MB", and 3000 bytes gives "3 KB"
    /// because KB drops the decimal.
    /// </summary>
    private static string FormatSize(long bytes) => bytes switch
    {
        >= 1L << 30 => $"{bytes / (double)(1L << 30):0.0} GB",
        >= 1L << 20 => $"{bytes / (double)(1L << 20):0.0} MB",
        >= 1L << 10 => $"{bytes / (double)(1L << 10):0} KB",
        _ => $"{bytes} bytes",
    };

    private static string? AudioSpec(string path)
    {
        try
        {
            using var reader = new NAudio.Wave.MediaFoundationReader(path);
            var f = reader.WaveFormat;
            string channels = f.Channels switch { 1 => "Mono", 2 => "Stereo", _ => $"{f.Channels} channels" };
            // 44100 Hz shows as "44.1 kHz" and 48000 Hz as "48 kHz".
            return $"{f.SampleRate / 1000.0:0.#} kHz · {channels}";
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[FILEINFO] Audio format unreadable for '{path}': {ex.Message}");
            return null;
        }
    }
}
