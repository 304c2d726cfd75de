/*
 * These tests build minimal MP4 files box by box and check that
 * VideoCodecProbeService.IsLikelyHevc finds an HEVC sample entry under
 * moov/trak/mdia/minf/stbl/stsd, in any track. The moov box comes after ftyp and a 64-byte mdat,
 * so the probe must walk past other boxes to reach it.
 */
using System.Buffers.Binary;
using System.IO;
using System.Text;
using DralaFen.App.Services;
using Xunit;

namespace DralaFen.Tests;

public sealed class CodecProbeTests
{
    [Theory]
    [InlineData(false, "avc1")]
    [InlineData(true, "hvc1")]
    // Every track is looked at, not only the first.
    [InlineData(true, "mp4a", "hvc1")]
    public void Mp4IsHevcWhenATrackSampleEntryIsHevc(bool hevc, params string[] sampleEntries)
    {
        // Each stsd payload is a zeroed version-and-flags word and an entry count of 1, then one
        // sample entry typed by the fourcc with a 16-byte zero body.
        var moov = Box("moov", sampleEntries.Select(fourcc =>
            Box("trak", Box("mdia", Box("minf", Box("stbl", Box("stsd",
                [0, 0, 0, 0], [0, 0, 0, 1], Box(fourcc, new byte[16]))))))).ToArray());
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".mp4");
        File.WriteAllBytes(path, [.. Box("ftyp", Encoding.ASCII.GetBytes("isom")), .. Box("mdat", new byte[64]), .. moov]);
        try { Assert.Equal(hevc, VideoCodecProbeService.IsLikelyHevc(path)); }
        finally { File.Delete(path); }
    }

    private static byte[] Box(string type, params byte[][] children)
    {
        var payload = children.SelectMany(c => c).ToArray();
        var box = new byte[8 + payload.Length];
        // The size counts the 8-byte header, so a box with 16 payload bytes records 24,
        // big-endian.
        BinaryPrimitives.WriteUInt32BigEndian(box, (uint)box.Length);
        Encoding.ASCII.GetBytes(type, box.AsSpan(4));
        payload.CopyTo(box, 8);
        return box;
    }
}
