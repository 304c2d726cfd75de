using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace DralaFen.App.Services;

/// <summary>
/// Duration and frame rate straight from an MP4/MOV container's boxes, for a video whose player
/// reports no duration. Like <see cref="VideoCodecProbeService"/> (whose box walker it shares) it
/// reads only the moov box, never the bitstream, and never throws: an unreadable file comes back
/// with <see cref="Mp4Metadata.IsReadable"/> false.
///
/// Duration: moov → mvhd (duration / timescale). Frame rate: the first video track
/// (mdia → hdlr "vide"): its sample count over its stts time, in mdhd's timescale.
/// </summary>
internal static class Mp4MetadataReader
{
    internal readonly record struct Mp4Metadata(bool IsReadable, double DurationSeconds, double FrameRate);

    private static readonly HashSet<string> SupportedExts = new(StringComparer.OrdinalIgnoreCase)
    { ".mp4", ".m4v", ".mov" };

    public static bool IsSupportedExtension(string? path)
        => !string.IsNullOrEmpty(path) && SupportedExts.Contains(Path.GetExtension(path));

    public static Mp4Metadata Read(string path)
    {
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // No moov, a truncated one, or no movie header: nothing to report.
            if (VideoCodecProbeService.ReadTopLevelBoxPayload(fs, "moov") is not { } moov
                || VideoCodecProbeService.FindBox(moov, "mvhd") is not { } mvhd
                || !TryReadTiming(mvhd, out var timescale, out var duration)
                || timescale == 0)
            {
                return default;
            }

            return new Mp4Metadata(true, (double)duration / timescale, ReadVideoFrameRate(moov));
        }
        catch
        {
            return default;
        }
    }

    /// <summary>0 when there is no video track or its sample table cannot be read.</summary>
    private static double ReadVideoFrameRate(byte[] moov)
    {
        foreach (var (type, trak) in VideoCodecProbeService.EnumerateBoxes(moov))
        {
            if (type != "trak"
                || VideoCodecProbeService.FindBox(trak, "mdia") is not { } mdia
                || VideoCodecProbeService.FindBox(mdia, "hdlr") is not { } hdlr
                // hdlr: [0..3] version+flags, [4..7] pre_defined, [8..11] handler type.
                || hdlr.Length < 12 || Encoding.ASCII.GetString(hdlr, 8, 4) != "vide")
            {
                continue;
            }

            // Only the first video track counts; a broken one gives 0 rather than another track's rate.
            if (VideoCodecProbeService.FindBox(mdia, "mdhd") is not { } mdhd
                || !TryReadTiming(mdhd, out var timescale, out _)
                || VideoCodecProbeService.FindBox(mdia, "minf") is not { } minf
                || VideoCodecProbeService.FindBox(minf, "stbl") is not { } stbl
                || VideoCodecProbeService.FindBox(stbl, "stts") is not { } stts
                || stts.Length < 8)
            {
                return 0;
            }

            // stts: [0..3] version+flags, [4..7] entry count, then (sample count, sample delta)
            // pairs of 32-bit values. An entry count past the box's end stops at the box's end.
            long samples = 0, ticks = 0;
            var entries = BinaryPrimitives.ReadUInt32BigEndian(stts.AsSpan(4, 4));
            for (long i = 0, pos = 8; i < entries && pos + 8 <= stts.Length; i++, pos += 8)
            {
                long count = BinaryPrimitives.ReadUInt32BigEndian(stts.AsSpan((int)pos, 4));
                samples += count;
                ticks += count * BinaryPrimitives.ReadUInt32BigEndian(stts.AsSpan((int)pos + 4, 4));
            }
            return ticks > 0 ? samples * (double)timescale / ticks : 0;
        }
        return 0;
    }

    /// <summary>
    /// Timescale and duration of an mvhd or mdhd payload. Version 0 holds 32-bit creation and
    /// modification times and duration; version 1 holds them as 64-bit values.
    /// </summary>
    private static bool TryReadTiming(byte[] box, out uint timescale, out ulong duration)
    {
        timescale = 0;
        duration = 0;
        if (box.Length < 4) return false;
        if (box[0] == 1)
        {
            // [4..11] creation, [12..19] modification, [20..23] timescale, [24..31] duration.
            if (box.Length < 32) return false;
            timescale = BinaryPrimitives.ReadUInt32BigEndian(box.AsSpan(20, 4));
            duration = BinaryPrimitives.ReadUInt64BigEndian(box.AsSpan(24, 8));
            return true;
        }
        // [4..7] creation, [8..11] modification, [12..15] timescale, [16..19] duration.
        if (box.Length < 20) return false;
        timescale = BinaryPrimitives.ReadUInt32BigEndian(box.AsSpan(12, 4));
        duration = BinaryPrimitives.ReadUInt32BigEndian(box.AsSpan(16, 4));
        return true;
    }
}
