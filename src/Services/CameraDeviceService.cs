using System.Diagnostics;
using FlashCap;
using DralaFen.App.Models;

namespace DralaFen.App.Services;

/// <summary>
/// The camera picker's device list, via FlashCap (DirectShow devices on Windows),
/// using FlashCap's <b>plain</b> (non-async) enumerator.
/// </summary>
public sealed record CameraDeviceInfo(
    string DevicePath,
    CameraBackend Backend,
    string Name,
    IReadOnlyList<VideoCharacteristics> Formats,
    CaptureDeviceDescriptor Descriptor);

internal static class CameraDeviceService
{
    // ── Format-selection policy ──────────────────────────────────────────────────
    // Ladder, evaluated top-down over the device's presented modes; each rung stops
    // at its first match:
    //   1. 1920 × 1080 or larger    AND fps ≥ 50   — standard aspect only
    //   2. 1920 × 1080 or larger    AND fps ≥ 30   — standard aspect only
    //   3. any width                AND fps ≥ 30   — standard aspect only
    //   4. any width                any fps        — "standard-below-30fps"; the
    //      best presented Standard (16:9 / 16:10 / 4:3) mode. A device with no
    //      standard-aspect mode at all falls through to rung 5.
    //   5. any non-standard mode, any fps — last resort only: 640×480 on a 16:9
    //      screen, which is correct for the sensor and ugly for the product. Logged
    //      loudly.
    //   6. nothing. Rung 5 covers every mode FlashCap presents, so this is nil only if
    //      the device offered none; the caller reports it as an error, not a blackout.
    // Order within a rung is `AspectRank` ascending (16:9 → 16:10 → 4:3 → other, a
    // tie-break, never a rung of its own), then modes within CapWidth × CapHeight
    // ahead of larger ones, then pixel count (descending within the cap, ascending
    // beyond it), then fps descending, then MJPEG ahead of other formats, then width,
    // height and format name.
    // ─────────────────────────────────────────────────────────────────────────────

    // rung 1 target: 50 fps.
    // TargetFps (30) is deliberately NOT a floor below FastFps: a standard-aspect
    // 30+ fps mode of ANY size still ranks above any non-standard mode at any fps
    // (rung 3/4 vs 5), so the format-floor invariant stands.
    private const double FloorFps = 15.0;   // logged as a breach below, never demoting
    /// <summary>
    /// All fps checks subtract FpsTolerance, so 29.97 qualifies for 30 and 49.5 for 50.
    /// </summary>
    private const double TargetFps = 30.0;  // rungs 2 and 3
    private const double FastFps = 50.0;    // rung 1
    private const double FpsTolerance = 0.5;  // NTSC 29.97/59.94 still counts as "30/60"

    private const double AspectTolerance = 0.01;

    // Modes up to this size are preferred largest first; larger modes rank after
    // every mode within it, smallest first.
    private const int CapWidth = 2560;
    /// <summary>
    /// 2560 × 1440 is itself inside the cap; 3840 × 2160 lies beyond it and ranks after every
    /// capped mode.
    /// </summary>
    private const int CapHeight = 1440;

    /// <summary>
    /// Fallback name for an unidentifiable device entry (no <c>FriendlyName</c> and
    /// no description from Windows). Source-wide so a rename can't desync the list
    /// from the main-window status text.
    /// </summary>
    internal const string FallbackName = "USB Camera";

    internal static IReadOnlyList<CameraDeviceInfo> Enumerate()
    {
        CaptureDeviceDescriptor[] raw;
        try
        {
            // Plain call, deliberately synchronous: the async source returned zero
            // devices.
            raw = new CaptureDevices().EnumerateDescriptors().ToArray();
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[CAMERA] Enumerate FAILED: {ex.GetType().Name}: {ex.Message}");
            // An empty list rather than an exception, so the picker shows no devices instead of
            // failing.
            return [];
        }

        var result = new List<CameraDeviceInfo>();
        var dropped = new List<string>();
        foreach (var d in raw)
        {
            // Only DirectShow descriptors are kept because capture opens every device through the
            // DirectShow backend.
            if (d.DeviceType != DeviceTypes.DirectShow) { dropped.Add($"{d.Name} ({d.DeviceType})"); continue; }
            // FlashCap 4.0 widened Identity to object; for the DirectShow backend
            // it is still the device path string.
            if (d.Identity is not string path || string.IsNullOrWhiteSpace(path))
            { dropped.Add($"{d.Name} (non-string identity {d.Identity?.GetType().Name ?? "null"})"); continue; }
            // The first descriptor with a given path wins; the comparison ignores case because
            // paths may differ only in casing.
            if (result.Any(r => string.Equals(r.DevicePath, path, StringComparison.OrdinalIgnoreCase)))
            { dropped.Add($"{d.Name} (duplicate path)"); continue; }
            result.Add(new CameraDeviceInfo(
                path,
                CameraBackend.DirectShow,   // CaptureService still opens via OpenCV DSHOW by enum index
                ResolveName(d.Name),
                d.Characteristics,
                d) { });
        }
        Trace.WriteLine($"[CAMERA] Enumerate: raw={raw.Length}, kept={result.Count}, dropped={dropped.Count} " +
                     $"[{string.Join(" · ", dropped)}]");
        foreach (var r in result) Trace.WriteLine($"[CAMERA]   kept '{r.Name}' formats={r.Formats.Count} path={r.DevicePath}");
        return result;
    }

    /// <summary>
    /// The dropdown label for a device Windows could not identify by name.
    /// Pure (no enumeration) so the fallback contract is testable without a device.
    /// Never returns blank.
    /// </summary>
    internal static string ResolveName(string? windowsName)
        => string.IsNullOrWhiteSpace(windowsName) ? FallbackName : windowsName.Trim();

    /// <summary>
    /// The format to actually open. Walks <see cref="CameraDeviceService"/>'s rungs in
    /// order and returns the first match, so a 30 fps camera gets 1080p30 (1080p+
    /// ≥30 fps) while a nicer one gets 1080p50/60 for free, and anything newly plugged in
    /// lands on the same ladder with no code change.
    /// <c>null</c> only when the device presents no usable mode at all — the caller turns
    /// that into a toast and an honest red chip rather than opening garbage.
    /// </summary>
    internal static VideoCharacteristics? ChooseFormat(IReadOnlyList<VideoCharacteristics> formats, out string rung)
    {
        rung = "none";
        // An empty list returns null with rung "none" before any ranking runs.
        if (formats.Count == 0) return null;

        // Shared shape: rank by aspect, then cap, then pixel mass. Called once per rung.
        VideoCharacteristics? Pick(Func<VideoCharacteristics, bool> pred)
            => formats
                .Where(pred)
                .OrderBy(AspectRank)
                .ThenByDescending(WithinCap)
                .ThenBy(c => WithinCap(c) ? -(long)c.Width * c.Height : (long)c.Width * c.Height)
                .ThenByDescending(c => (double)c.FramesPerSecond)
                .ThenByDescending(c => c.PixelFormat == PixelFormats.JPEG)
                .ThenByDescending(c => c.Width)
                .ThenByDescending(c => c.Height)
                .ThenBy(c => DescribePixelFormat(c.PixelFormat), StringComparer.Ordinal)
                .FirstOrDefault();

        // Ranks 0–2 are 16:9, 16:10 and 4:3; rank 3 covers every other ratio and zero-height
        // modes.
        bool Standard(VideoCharacteristics c) => AspectRank(c) <= 2;
        // Both dimensions must reach 1080p, so 1920 × 1200 qualifies but 2560 × 1000 does not.
        bool Size1080p(VideoCharacteristics c) => c.Width >= 1920 && c.Height >= 1080;

        // Each rung filters the full list afresh, so a mode rejected by one rung is reconsidered
        // by the next.
        VideoCharacteristics? c = Pick(f => Standard(f) && Size1080p(f) && FpsAtLeast(f, FastFps));
        if (c is not null) { rung = "1-standard-1080p+-50fps+"; return c; }

        c = Pick(f => Standard(f) && Size1080p(f) && FpsAtLeast(f, TargetFps));
        if (c is not null) { rung = "2-standard-1080p+-30fps+"; return c; }

        c = Pick(f => Standard(f) && FpsAtLeast(f, TargetFps));
        if (c is not null) { rung = "3-standard-below-1080p"; return c; }

        c = Pick(Standard);
        if (c is not null)
        {
            rung = "4-standard-below-30fps";
            // Rung 4 still opens a sub-15 fps mode; the floor breach is only logged.
            if (!FpsAtLeast(c, FloorFps))
                Trace.WriteLine($"[CAMERA] ⚠️ Format floor BROKEN: nothing at or above {FloorFps:F0} fps; " +
                                $"opening {Describe(c)}.");
            return c;
        }

        // LAST RESORT: no standard-aspect mode presented at all. Opening this yields a
        // 4:3 capture on a 16:9 screen — correct for the sensor, visibly broken for the
        // product. Must remain the only way the pipeline can ever request a
        // non-standard aspect, which is why it is labelled and logged red.
        c = Pick(_ => true);
        // This rung accepts every mode, so it is non-null whenever the list is non-empty and the
        // final null is unreachable after the count check.
        if (c is not null)
        {
            rung = "5-nonstandard-last-resort";
            Trace.WriteLine($"[CAMERA] ⚠️ No standard-aspect mode (16:9 / 16:10 / 4:3) on this device; falling back to " +
                            $"{Describe(c)}, which will not fill a 16:9 screen squarely.");
            if (!FpsAtLeast(c, FloorFps))
                Trace.WriteLine($"[CAMERA] ⚠️ Format floor BROKEN: nothing at or above {FloorFps:F0} fps.");
            return c;
        }

        return null; // no presented modes at all — caller reports it
    }

    private static bool FpsAtLeast(VideoCharacteristics c, double fps)
        => (double)c.FramesPerSecond >= fps - FpsTolerance;

    private static bool WithinCap(VideoCharacteristics c)
        => c.Width <= CapWidth && c.Height <= CapHeight;

    /// <summary>
    /// 0 for 16:9, 1 for 16:10, 2 for 4:3, and 3 for anything else (or a mode with no
    /// height). Equal ratios tie, so the sort falls through to size.
    /// </summary>
    internal static int AspectRank(VideoCharacteristics c)
    {
        // Guards the division below; a zero height would otherwise give infinity or NaN.
        if (c.Height <= 0) return 3;
        var r = (double)c.Width / c.Height;
        // The 0.01 tolerance on the ratio absorbs sizes such as 854 × 480 (1.779) that are 16:9
        // only approximately.
        if (Math.Abs(r - (16.0 / 9.0)) < AspectTolerance) return 0;
        if (Math.Abs(r - (16.0 / 10.0)) < AspectTolerance) return 1;
        if (Math.Abs(r - (4.0 / 3.0)) < AspectTolerance) return 2;
        return 3;
    }

    internal static string Describe(VideoCharacteristics c)
        => $"{c.Width} × {c.Height} · {(double)c.FramesPerSecond:0.##} fps · {DescribePixelFormat(c.PixelFormat)}";

    /// <summary>
    /// The mode whose <see cref="Describe"/> matches a persisted
    /// <c>CameraResolution</c> label. Null when the list does not offer it, so the
    /// caller falls back to <see cref="ChooseFormat"/> rather than retyping the setting.
    /// </summary>
    internal static VideoCharacteristics? FindByLabel(IReadOnlyList<VideoCharacteristics> formats, string? label)
        => string.IsNullOrEmpty(label) ? null : formats.FirstOrDefault(c => Describe(c) == label);

    /// <summary>
    /// The mode the device ACTUALLY delivered for a (width, height, fps) request,
    /// for capture-side logging: DSHOW/MF silently substitute pixel format and may
    /// attach the delivery to a nearby fps variant instead.
    ///
    /// Same dimensions are mandatory — an unrelated size that happens to share the
    /// fps must never match. Among same-size modes, the exact pixel format wins,
    /// then a mode within tolerance of the requested fps, then the highest fps, then
    /// MJPEG, then format name. Null when nothing of that size is offered at all.
    /// </summary>
    internal static VideoCharacteristics? MatchDelivered(IReadOnlyList<VideoCharacteristics> formats, VideoCharacteristics requested,
        int w, int h)
        => formats
            .Where(c => c.Width == w && c.Height == h)
            .OrderByDescending(c => c.PixelFormat == requested.PixelFormat)
            .ThenByDescending(c => Math.Abs((double)c.FramesPerSecond - (double)requested.FramesPerSecond) < FpsTolerance)
            .ThenByDescending(c => (double)c.FramesPerSecond)
            .ThenByDescending(c => c.PixelFormat == PixelFormats.JPEG)
            .ThenBy(c => DescribePixelFormat(c.PixelFormat), StringComparer.Ordinal)
            .FirstOrDefault();

    /// <summary>
    /// MJPEG is named explicitly; every other format uses its enum name, which also serves as the
    /// final sort key.
    /// </summary>
    internal static string DescribePixelFormat(PixelFormats f) => f == PixelFormats.JPEG ? "MJPEG" : f.ToString();
}
