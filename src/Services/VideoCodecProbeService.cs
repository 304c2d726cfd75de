using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace DralaFen.App.Services;

/// <summary>
/// Standalone container-level HEVC detection for the Files preview probe.
/// It reads only box and element HEADERS via seeks, never the
/// bitstream, so it is fast and read-only. It takes no lock on the source,
/// touches no pipeline and has nothing to invalidate.
///
/// MP4/MOV/M4V: the first sample entry's fourcc in each track's stsd box
/// (hvc1/hev1). MKV: a video TrackEntry whose CodecID contains "HEVC".
/// </summary>
internal static class VideoCodecProbeService
{
    // EBML element IDs as FULL ENCODED values (marker bits included).
    private const long EbmlSegmentId = 0x18538067;
    /// <summary>
    /// Each id keeps its length-marker bits, matching ids read with keepMarker set.
    /// </summary>
    private const long EbmlTracksId = 0x1654AE6B;
    private const long EbmlTrackEntryId = 0xAE;
    private const long EbmlTrackTypeId = 0x83;
    private const long EbmlCodecIdId = 0x86;
    /// <summary>
    /// Marker for an all-ones size; real sizes read here are never negative, so -1 cannot collide.
    /// </summary>
    private const long EbmlUnknownSize = -1;

    public static bool IsLikelyHevc(string path)
    {
        try
        {
            return Path.GetExtension(path).ToLowerInvariant() switch
            {
                ".mp4" or ".mov" or ".m4v" => ProbeIsoBmffHevc(path),
                ".mkv" => ProbeMatroskaHevc(path),
                _ => false
            };
        }
        catch
        {
            // Any exception, including missing files or denied access, classifies the file as not
            // HEVC.
            return false; // standalone detection never turns into a probe error
        }
    }

    /// <summary>
    /// ISO-BMFF (MP4/MOV): moov → trak* → mdia → minf → stbl → stsd. The
    /// fourcc of the first sample entry is the HEVC signal: hvc1 or hev1.
    /// </summary>
    private static bool ProbeIsoBmffHevc(string path)
    {
        // FileShare.ReadWrite lets the probe open a file another process is still writing or holds
        // open.
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        if (ReadTopLevelBoxPayload(fs, "moov") is not { } moov)
        {
            return false;
        }

        foreach (var (type, payload) in EnumerateBoxes(moov))
        {
            if (type != "trak")
            {
                continue;
            }

            // A track missing any level of the chain is skipped, not treated as an error.
            if (FindBox(payload, "mdia") is not { } mdia
                || FindBox(mdia, "minf") is not { } minf
                || FindBox(minf, "stbl") is not { } stbl
                || FindBox(stbl, "stsd") is not { } stsd)
            {
                continue;
            }

            // stsd: [0..3] version+flags, [4..7] entry_count, [8..11] entry
            // size, [12..15] the FIRST sample entry's fourcc. The length
            // check guards against short or malformed boxes.
            if (stsd.Length >= 16 && Encoding.ASCII.GetString(stsd, 12, 4) is "hvc1" or "hev1")
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Walks the top-level boxes, skipping everything except the target. It
    /// stops at EOF, on a short read or on a malformed size, so a malformed
    /// tail cannot spin. Only the target box is ever read into memory.
    /// </summary>
    internal static byte[]? ReadTopLevelBoxPayload(Stream stream, string targetType)
    {
        var fileLength = stream.Length;
        Span<byte> header = stackalloc byte[8];

        // Requires a full 8-byte header; a trailing fragment under 8 bytes ends the walk.
        while (stream.Position + 8 <= fileLength)
        {
            var boxStart = stream.Position;
            if (stream.Read(header) != 8)
            {
                break;
            }

            long size = BinaryPrimitives.ReadUInt32BigEndian(header);
            var type = Encoding.ASCII.GetString(header[4..]);
            long headerLength = 8;

            if (size == 1)
            {
                Span<byte> largesize = stackalloc byte[8];
                if (stream.Read(largesize) != 8)
                {
                    break;
                }
                // A 64-bit size above long.MaxValue turns negative here and is rejected by the
                // payloadLength check.
                size = (long)BinaryPrimitives.ReadUInt64BigEndian(largesize);
                headerLength = 16;
            }
            else if (size == 0)
            {
                // A size of 0 means the box runs to the end of the file, so nothing can follow it.
                size = fileLength - boxStart; // extends to end of file
            }

            var payloadLength = size - headerLength;
            if (payloadLength < 0)
            {
                break; // malformed box — cannot step forward safely
            }

            if (type == targetType)
            {
                if (payloadLength > int.MaxValue)
                {
                    break; // too large to read into a single buffer
                }

                var payload = new byte[payloadLength];
                int total = 0;
                while (total < payload.Length)
                {
                    int read = stream.Read(payload, total, payload.Length - total);
                    if (read <= 0)
                    {
                        break;
                    }
                    total += read;
                }

                // A short read returns null rather than a partial payload, so later parsing never
                // sees truncated data.
                return total == payload.Length ? payload : null;
            }

            // Seeking past the end is allowed; the loop condition then stops the walk.
            stream.Seek(payloadLength, SeekOrigin.Current);
        }

        return null;
    }

    internal static IEnumerable<(string Type, byte[] Payload)> EnumerateBoxes(byte[] data)
    {
        int pos = 0;
        while (pos + 8 <= data.Length)
        {
            long size = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(pos, 4));
            var type = Encoding.ASCII.GetString(data, pos + 4, 4);
            int headerLength = 8;

            if (size == 1)
            {
                if (pos + 16 > data.Length)
                {
                    yield break;
                }

                size = (long)BinaryPrimitives.ReadUInt64BigEndian(data.AsSpan(pos + 8, 8));
                headerLength = 16;
            }
            else if (size == 0)
            {
                // Inside a buffer, size 0 means to the end of the enclosing data.
                size = data.Length - pos;
            }

            // Sizes below the header length would not advance the position, so they stop the walk
            // as well.
            if (size < headerLength || pos + size > data.Length)
            {
                yield break; // malformed — stop rather than risk infinite iteration
            }

            int payloadLength = (int)(size - headerLength);
            var payload = new byte[payloadLength];
            Array.Copy(data, pos + headerLength, payload, 0, payloadLength);
            yield return (type, payload);

            pos += (int)size;
        }
    }

    internal static byte[]? FindBox(byte[] data, string type)
    {
        // A missing box yields the default tuple, whose Payload is null, which the callers treat
        // as "not found".
        return EnumerateBoxes(data).FirstOrDefault(b => b.Type == type).Payload;
    }

    /// <summary>
    /// Matroska: Segment → Tracks → TrackEntry where TrackType = 1 (video)
    /// AND CodecID contains "HEVC" (e.g. V_MPEGH/ISO/HEVC).
    /// </summary>
    private static bool ProbeMatroskaHevc(string path)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        // On success the stream sits at the first byte of the Segment body, which is where the
        // Tracks scan starts.
        if (!FindEbmlElement(fs, fs.Length, EbmlSegmentId, out long segmentSize))
        {
            return false;
        }

        // Tracks normally sits among the first Segment children. The 4 MB
        // cap bounds the scan: a file with Tracks placed deeper classifies
        // false rather than having gigabytes scanned.
        if (!FindEbmlElement(fs, Math.Min(fs.Length, fs.Position + (4 << 20)), EbmlTracksId, out long tracksSize))
        {
            return false;
        }

        // Rejects the unknown-size marker (-1) and empty Tracks along with oversized ones.
        if (tracksSize <= 0 || tracksSize > 4 << 20) // Tracks is KB-scale; bound the single read
        {
            return false;
        }

        var tracks = new byte[tracksSize];
        // One Read call may return fewer bytes than asked; that case returns false.
        if (fs.Read(tracks, 0, tracks.Length) != tracks.Length)
        {
            return false;
        }

        foreach (var (id, body) in EnumerateEbml(tracks))
        {
            if (id != EbmlTrackEntryId)
            {
                continue;
            }

            bool isVideo = false;
            string? codecId = null;

            foreach (var (childId, childBody) in EnumerateEbml(body))
            {
                if (childId == EbmlTrackTypeId && childBody.Length > 0)
                {
                    // Only the first byte of the TrackType body is read, so a video type padded to
                    // a longer element is not recognised.
                    isVideo = childBody[0] == 1; // TrackType: 1 = video
                }
                else if (childId == EbmlCodecIdId)
                {
                    codecId = Encoding.ASCII.GetString(childBody);
                }
            }

            if (isVideo && codecId?.Contains("HEVC", StringComparison.OrdinalIgnoreCase) == true)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Walks elements until the target id or the end of the region.
    /// Unknown-size elements (-1) cannot be skipped past, so the scan stops
    /// there (fail-safe false, never an endless walk).
    /// </summary>
    private static bool FindEbmlElement(Stream s, long regionEnd, long targetId, out long size)
    {
        size = 0;
        while (s.Position < regionEnd)
        {
            // Each child header is id then size; a truncated header ends the search as not found.
            if (!TryReadVintFromStream(s, keepMarker: true, out long id)
                || !TryReadSizeVintFromStream(s, out long elementSize))
            {
                return false;
            }

            if (id == targetId)
            {
                size = elementSize;
                return true;
            }

            if (elementSize == EbmlUnknownSize)
            {
                return false; // can't skip past it
            }

            // A seek past regionEnd ends the loop on the next check.
            s.Seek(elementSize, SeekOrigin.Current);
        }

        return false;
    }

    private static bool TryReadVintFromStream(Stream s, bool keepMarker, out long value)
    {
        value = 0;
        int first = s.ReadByte();
        if (first < 0)
        {
            return false;
        }

        int length = 1;
        int mask = 0x80;
        // The count of leading zero bits gives the length: 0x1A has three, so the vint spans 4
        // bytes.
        while (mask != 0 && (first & mask) == 0)
        {
            mask >>= 1;
            length++;
        }
        // A zero first byte has no marker and would mean a length over 8, which this reader
        // rejects.
        if (mask == 0)
        {
            return false;
        }

        // Ids keep the marker bit, so 0x1A 0x45 0xDF 0xA3 reads as 0x1A45DFA3; sizes strip it.
        long v = keepMarker ? first : first & (mask - 1);
        for (int i = 1; i < length; i++)
        {
            int b = s.ReadByte();
            if (b < 0)
            {
                return false;
            }
            v = (v << 8) | (uint)b;
        }

        value = v;
        return true;
    }

    /// <summary>
    /// EBML size vints mark "unknown size" by setting every value bit after
    /// the marker to one. Such a size is returned as
    /// <see cref="EbmlUnknownSize"/>.
    /// </summary>
    private static bool TryReadSizeVintFromStream(Stream s, out long size)
    {
        size = 0;
        int first = s.ReadByte();
        if (first < 0)
        {
            return false;
        }

        int length = 1;
        int mask = 0x80;
        while (mask != 0 && (first & mask) == 0)
        {
            mask >>= 1;
            length++;
        }
        if (mask == 0)
        {
            return false;
        }

        long v = first & (mask - 1);
        long allOnes = mask - 1;
        // Example: 0xFF has length 1 and all seven value bits set, so it is the unknown size; 0x7F
        // 0xFF, for length 2, is the same.
        bool unknown = v == allOnes;
        for (int i = 1; i < length; i++)
        {
            int b = s.ReadByte();
            if (b < 0)
            {
                return false;
            }
            v = (v << 8) | (uint)b;
            unknown &= b == 0xFF;
        }

        size = unknown ? EbmlUnknownSize : v;
        return true;
    }

    private static IEnumerable<(long Id, byte[] Body)> EnumerateEbml(byte[] data)
    {
        int pos = 0;
        while (pos < data.Length)
        {
            // The size here is read without the unknown-size check, so an all-ones size comes back
            // as a large positive value and is stopped by the overrun test.
            if (!TryReadVintFromArray(data, ref pos, keepMarker: true, out long id)
                || !TryReadVintFromArray(data, ref pos, keepMarker: false, out long size))
            {
                yield break;
            }

            // A size beyond the remaining bytes ends the walk instead of copying past the buffer.
            if (size < 0 || pos + size > data.Length)
            {
                yield break; // unknown size or overrun — stop walking
            }

            var body = new byte[size];
            Array.Copy(data, pos, body, 0, (int)size);
            yield return (id, body);

            pos += (int)size;
        }
    }

    private static bool TryReadVintFromArray(byte[] data, ref int pos, bool keepMarker, out long value)
    {
        value = 0;
        if (pos >= data.Length)
        {
            return false;
        }

        int first = data[pos];
        int length = 1;
        int mask = 0x80;
        while (mask != 0 && (first & mask) == 0)
        {
            mask >>= 1;
            length++;
        }
        // Checks the whole vint fits in the buffer before reading its trailing bytes.
        if (mask == 0 || pos + length > data.Length)
        {
            return false;
        }

        long v = keepMarker ? first : first & (mask - 1);
        for (int i = 1; i < length; i++)
        {
            v = (v << 8) | data[pos + i];
        }

        value = v;
        // Position advances only on success, so a failed read leaves pos at the element start.
        pos += length;
        return true;
    }
}
