/*
 * These tests check how CloudFileService.Probe classifies a path. A real temp file reads as local,
 * and an empty path, a missing file or a missing folder reads as missing. A name containing a null
 * character reads as local.
 */
using System.IO;
using DralaFen.App.Services;
using Xunit;

namespace DralaFen.Tests;

public sealed class CloudFileTests
{
    [Fact]
    public void APlainFileOnDiskIsLocal()
    {
        var path = Path.GetTempFileName();
        try { Assert.Equal(FileState.Local, CloudFileService.Probe(path)); }
        finally { File.Delete(path); }
    }

    [Theory]
    [InlineData("", FileState.Missing)]
    [InlineData("no-such-file.mp4", FileState.Missing)]
    [InlineData("no-such-folder/clip.mp4", FileState.Missing)]
    // Any other failure to read the attributes is treated as local, never as gone.
    [InlineData("bad\0name.mp4", FileState.Local)]
    public void ProbeWithoutAReadableFile(string name, FileState expected)
    {
        // An empty name stays an empty path rather than becoming the bare temp folder, which
        // Path.Combine would give.
        var path = name == "" ? "" : Path.Combine(Path.GetTempPath(), name);

        Assert.Equal(expected, CloudFileService.Probe(path));
    }
}
