using System.Buffers.Binary;
using System.Text;
using DralaFen.App.Services;
using FlashCap;
using Xunit;

namespace DralaFen.Tests;

/// <summary>
/// Container metadata (MP4 boxes, Matroska elements), the camera format ladder and the
/// camera-audio name pairing. Each container is written by the test into a temp file.
/// </summary>
public sealed class MediaTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("dralafen-media-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    // ── MP4 ─────────────────────────────────────────────────────────────────

    [Fact]
    public void Mp4Metadata_ReadsDurationAndTheVideoTracksFrameRate()
    {
        // An audio track ahead of the video track: its 48 kHz stts must not give the rate.
        var moov = Box("moov",
            Box("mvhd", MovieHeaderV0(timescale: 1000, duration: 10_000)),
            Track("soun", MediaHeaderV0(48_000), Stts((480_000, 1))),
            Track("vide", MediaHeaderV0(30_000), Stts((299, 1001), (1, 1001))));
        var path = Write("clip.mp4", Box("ftyp", Encoding.ASCII.GetBytes("isom")), moov, Box("mdat", new byte[64]));

        Assert.True(Mp4MetadataReader.IsSupportedExtension(path));
        var meta = Mp4MetadataReader.Read(path);

        Assert.True(meta.IsReadable);
        Assert.Equal(10.0, meta.DurationSeconds, 6);
        Assert.Equal(30_000 / 1001.0, meta.FrameRate, 6);
    }

    [Fact]
    public void Mp4Boxes_SixtyFourBitAndToEndSizesAreWalked()
    {
        // A 64-bit mdat ahead of a moov whose size is 0 (runs to the end of the file), with
        // version-1 (64-bit) movie and media headers.
        var moovPayload = Concat(
            Box("mvhd", MovieHeaderV1(timescale: 600, duration: 600L * 90)),
            Track("vide", MediaHeaderV1(25), Stts((2250, 1))));
        var path = Write("big.mov",
            Box("ftyp", Encoding.ASCII.GetBytes("qt  ")),
            LargeBox("mdat", new byte[40]),
            ToEndBox("moov", moovPayload));

        var meta = Mp4MetadataReader.Read(path);
        Assert.True(meta.IsReadable);
        Assert.Equal(90.0, meta.DurationSeconds, 6);
        Assert.Equal(25.0, meta.FrameRate, 6);
    }

    [Fact]
    public void Mp4Boxes_TruncatedOrMissingHeadersReadAsUnreadable()
    {
        var moov = Box("moov",
            Box("mvhd", MovieHeaderV0(timescale: 1000, duration: 5000)),
            Track("vide", MediaHeaderV0(30), Stts((150, 1))));
        // The moov box claims more bytes than the file holds.
        var cut = Write("cut.mp4", Box("ftyp", Encoding.ASCII.GetBytes("isom")), moov[..^10]);
        Assert.False(Mp4MetadataReader.Read(cut).IsReadable);

        // A movie header too short to hold its timescale and duration.
        var shortHeader = Write("short.mp4", Box("moov", Box("mvhd", new byte[12])));
        Assert.False(Mp4MetadataReader.Read(shortHeader).IsReadable);

        // No moov at all, and no file at all.
        Assert.False(Mp4MetadataReader.Read(Write("nomoov.mp4", Box("mdat", new byte[16]))).IsReadable);
        Assert.False(Mp4MetadataReader.Read(Path.Combine(_dir, "absent.mp4")).IsReadable);
    }

    // ── Matroska ────────────────────────────────────────────────────────────

    [Fact]
    public void Matroska_HevcIsFoundInsideAnUnknownSizeSegment()
    {
        // A live-recorded file: the Segment's size is "unknown" (all ones), so the probe must
        // read into it rather than skip it.
        static byte[] Mkv(string codecId) => Concat(
            Ebml(0x1A45DFA3, Ebml(0x4282, Encoding.ASCII.GetBytes("matroska"))),
            [0x18, 0x53, 0x80, 0x67, 0x01, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF],
            Ebml(0x1549A966, new byte[4]),                                   // Info
            Ebml(0x1654AE6B,                                                 // Tracks
                Ebml(0xAE, Ebml(0x83, [2]), Ebml(0x86, Encoding.ASCII.GetBytes("A_AAC"))),
                Ebml(0xAE, Ebml(0x83, [1]), Ebml(0x86, Encoding.ASCII.GetBytes(codecId)))));

        Assert.True(VideoCodecProbeService.IsLikelyHevc(Write("hevc.mkv", Mkv("V_MPEGH/ISO/HEVC"))));
        Assert.False(VideoCodecProbeService.IsLikelyHevc(Write("avc.mkv", Mkv("V_MPEG4/ISO/AVC"))));
    }

    // ── Camera formats ──────────────────────────────────────────────────────

    [Fact]
    public void CameraFormatLadder_PicksTheFirstRungThatMatches()
    {
        var p720x60 = Mode(1280, 720, 60);
        var p1080x30 = Mode(1920, 1080, 30);
        var p1080x60 = Mode(1920, 1080, 60);
        Assert.Same(p1080x60, CameraDeviceService.ChooseFormat([p720x60, p1080x30, p1080x60], out var rung));
        Assert.StartsWith("1-", rung);

        // 29.97 counts as 30; 720p at 60 does not beat 1080p.
        var ntsc1080 = Mode(1920, 1080, 30000, 1001);
        Assert.Same(ntsc1080, CameraDeviceService.ChooseFormat([p720x60, ntsc1080], out rung));
        Assert.StartsWith("2-", rung);

        // Below 1080p, 30 fps wins over size; a standard 4:3 mode wins over a larger 5:4 one.
        var p1080x15 = Mode(1920, 1080, 15);
        var p720x30 = Mode(1280, 720, 30);
        Assert.Same(p720x30, CameraDeviceService.ChooseFormat([p1080x15, p720x30], out rung));
        Assert.StartsWith("3-", rung);
        var vga = Mode(640, 480, 30);
        var sxga = Mode(1280, 1024, 30);
        Assert.Same(vga, CameraDeviceService.ChooseFormat([sxga, vga], out rung));

        Assert.Same(p1080x15, CameraDeviceService.ChooseFormat([p1080x15, sxga], out rung));
        Assert.StartsWith("4-", rung);
        Assert.Same(sxga, CameraDeviceService.ChooseFormat([sxga], out rung));
        Assert.StartsWith("5-", rung);

        Assert.Null(CameraDeviceService.ChooseFormat([], out rung));
        Assert.Equal("none", rung);
    }

    [Fact]
    public void CameraFormatLadder_PrefersTheLargestModeWithinTheCapAndMjpegOnATie()
    {
        var p1080 = Mode(1920, 1080, 30);
        var p1440 = Mode(2560, 1440, 30);
        var p2160 = Mode(3840, 2160, 30);
        Assert.Same(p1440, CameraDeviceService.ChooseFormat([p2160, p1080, p1440], out _));
        // Only modes beyond the cap: the smallest of them.
        var p2880 = Mode(5120, 2880, 30);
        Assert.Same(p2160, CameraDeviceService.ChooseFormat([p2880, p2160], out _));

        var raw = new VideoCharacteristics((PixelFormats)1, 1920, 1080, new Fraction(30, 1));
        Assert.Same(p1080, CameraDeviceService.ChooseFormat([raw, p1080], out _));
    }

    [Fact]
    public void CameraFormatLabel_RoundTripsThroughFindByLabel()
    {
        var ntsc = Mode(1920, 1080, 30000, 1001);
        var p720 = Mode(1280, 720, 30);
        Assert.Equal("1920 × 1080 · 29.97 fps · MJPEG", CameraDeviceService.Describe(ntsc));

        Assert.Same(ntsc, CameraDeviceService.FindByLabel([p720, ntsc], CameraDeviceService.Describe(ntsc)));
        // A saved label the device no longer offers, or none saved, falls back to the ladder.
        Assert.Null(CameraDeviceService.FindByLabel([p720], CameraDeviceService.Describe(ntsc)));
        Assert.Null(CameraDeviceService.FindByLabel([p720, ntsc], null));
        Assert.Null(CameraDeviceService.FindByLabel([p720, ntsc], ""));
    }

    // ── Camera audio ────────────────────────────────────────────────────────

    [Fact]
    public void CameraAudio_PairsByNameElseNoAudio()
    {
        // The device path names no device node this machine has, so no container is found and
        // the pairing falls to the name.
        const string path = @"\\?\USB#VID_0FD9&PID_0066#0000000000#{65e8773d-8f56-11d0-a3b9-00a0c9223196}";
        var room = new AudioEndpointInfo("{0.0.1.00000000}.{a}", "Microphone Array (Realtek Audio)", Guid.NewGuid());
        var camLink = new AudioEndpointInfo("{0.0.1.00000000}.{b}", "Digital Audio Interface (Cam Link 4K)", Guid.NewGuid());
        IReadOnlyList<AudioEndpointInfo> endpoints = [room, camLink, AudioEndpointInfo.NoAudio];

        Assert.Same(camLink, AudioCaptureDeviceService.ChooseDefaultFor(path, "  cam link 4k ", endpoints, out var how));
        Assert.Contains("name", how);

        // Too short to name a device, no name, or no endpoint carrying it: never an arbitrary mic.
        Assert.True(AudioCaptureDeviceService.ChooseDefaultFor(path, "Cam", endpoints, out how).IsNoAudio);
        Assert.True(AudioCaptureDeviceService.ChooseDefaultFor(path, null, endpoints, out how).IsNoAudio);
        Assert.True(AudioCaptureDeviceService.ChooseDefaultFor(path, "Logitech BRIO", endpoints, out how).IsNoAudio);
        Assert.Equal("no match", how);
    }

    [Fact]
    public void CameraAudio_DevicePathBecomesTheInstanceId()
    {
        Assert.Equal(@"USB\VID_2BDF&PID_0003\20211006000373",
            AudioCaptureDeviceService.InstanceIdFromDevicePath(
                @"\\?\usb#vid_2bdf&pid_0003#20211006000373#{65e8773d-8f56-11d0-a3b9-00a0c9223196}\global"));
    }

    // ── Helpers: containers written byte by byte ────────────────────────────

    private static VideoCharacteristics Mode(int w, int h, int fps, int denominator = 1)
        => new(PixelFormats.JPEG, w, h, new Fraction(fps, denominator));

    private string Write(string name, params byte[][] parts)
    {
        var path = Path.Combine(_dir, name);
        File.WriteAllBytes(path, Concat(parts));
        return path;
    }

    private static byte[] Concat(params byte[][] parts) => parts.SelectMany(p => p).ToArray();

    private static byte[] U32(long v) { var b = new byte[4]; BinaryPrimitives.WriteUInt32BigEndian(b, (uint)v); return b; }

    private static byte[] U64(long v) { var b = new byte[8]; BinaryPrimitives.WriteUInt64BigEndian(b, (ulong)v); return b; }

    private static byte[] Box(string type, params byte[][] payload)
    {
        var body = Concat(payload);
        return Concat(U32(8 + body.Length), Encoding.ASCII.GetBytes(type), body);
    }

    private static byte[] LargeBox(string type, byte[] payload)
        => Concat(U32(1), Encoding.ASCII.GetBytes(type), U64(16 + payload.Length), payload);

    private static byte[] ToEndBox(string type, byte[] payload)
        => Concat(U32(0), Encoding.ASCII.GetBytes(type), payload);

    private static byte[] MovieHeaderV0(long timescale, long duration)
        => Concat([0, 0, 0, 0], U32(0), U32(0), U32(timescale), U32(duration), new byte[80]);

    private static byte[] MovieHeaderV1(long timescale, long duration)
        => Concat([1, 0, 0, 0], U64(0), U64(0), U32(timescale), U64(duration), new byte[80]);

    private static byte[] MediaHeaderV0(long timescale)
        => Concat([0, 0, 0, 0], U32(0), U32(0), U32(timescale), U32(0), new byte[4]);

    private static byte[] MediaHeaderV1(long timescale)
        => Concat([1, 0, 0, 0], U64(0), U64(0), U32(timescale), U64(0), new byte[4]);

    private static byte[] Stts(params (long Count, long Delta)[] entries)
        => Concat([Concat([0, 0, 0, 0], U32(entries.Length)), .. entries.Select(e => Concat(U32(e.Count), U32(e.Delta)))]);

    private static byte[] Track(string handler, byte[] mdhd, byte[] stts)
        => Box("trak", Box("mdia",
            Box("mdhd", mdhd),
            Box("hdlr", Concat([0, 0, 0, 0], U32(0), Encoding.ASCII.GetBytes(handler), new byte[12])),
            Box("minf", Box("stbl", Box("stts", stts)))));

    /// <summary>An EBML element: its id as written, then a one- or eight-byte size.</summary>
    private static byte[] Ebml(long id, params byte[][] body)
    {
        var data = Concat(body);
        var idBytes = BitConverter.GetBytes(id).Reverse().SkipWhile(b => b == 0).ToArray();
        byte[] size = data.Length < 0x7F
            ? [(byte)(0x80 | data.Length)]
            : Concat([0x01], BitConverter.GetBytes((long)data.Length).Reverse().Skip(1).ToArray());
        return Concat(idBytes, size, data);
    }
}
