/*
 * These tests cover the entry format and the 5 MiB size cap of CrashLogService, and how
 * CrashPromptService decides whether a fatal entry still awaits an answer. The constructor deletes
 * the log and the marker, so every test starts from neither. The AppDataDir collection keeps these
 * tests from running alongside the other classes that share that data directory.
 */
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using DralaFen.App.Services;
using Xunit;

namespace DralaFen.Tests;

[Collection("AppDataDir")]
public sealed class CrashLogTests
{
    private static readonly string NL = Environment.NewLine;

    public CrashLogTests()
    {
        File.Delete(CrashLogService.FilePath);
        File.Delete(CrashPromptService.MarkerPath);
    }

    [Fact]
    public void EachEntryIsTheBuildLineThenTagStampSourceAndBody()
    {
        CrashLogService.AppendEntry(CrashLogService.FatalTag, "Dispatcher", "while switching", new InvalidOperationException("boom"));
        CrashLogService.AppendEntry(CrashLogService.VelopackTag, "Update", "");

        // Timestamps become STAMP so the expected text does not depend on when the test runs.
        var text = Regex.Replace(File.ReadAllText(CrashLogService.FilePath), @"\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3}", "STAMP");
        // An empty detail is written as "(no detail)", and an exception follows a dash as its type
        // name and message.
        Assert.Equal(
            BuildInfo.QualifiedIdentityLine + NL + "[FATAL] STAMP Dispatcher: while switching — System.InvalidOperationException: boom" + NL + NL +
            BuildInfo.QualifiedIdentityLine + NL + "[VELOPACK] STAMP Update: (no detail)" + NL + NL,
            text);
    }

    [Fact]
    public void OverFiveMegabytesTheOldestWholeEntriesGo()
    {
        // Each old entry is over 1,037 bytes (40 of prefix plus 997), so 5,400 of them exceed the
        // 5,242,880-byte cap and force a trim.
        var old = BuildInfo.QualifiedIdentityLine + NL + "[VELOPACK] 2020-01-01 00:00:00.000 Old: " + new string('x', 997) + NL + NL;
        Directory.CreateDirectory(AppSettingsService.DataDirectory);
        File.WriteAllText(CrashLogService.FilePath, string.Concat(Enumerable.Repeat(old, 5400)));

        CrashLogService.AppendEntry(CrashLogService.FatalTag, "New", "newest");

        var text = File.ReadAllText(CrashLogService.FilePath);
        Assert.True(Encoding.UTF8.GetByteCount(text) <= 5 * 1024 * 1024);
        // The file still begins with a whole old entry, which shows that trimming removes complete
        // entries from the front.
        Assert.StartsWith(old, text);
        Assert.EndsWith("New: newest" + NL + NL, text);
    }

    [Fact]
    public void AFatalEntryPromptsUntilMarkedHandled()
    {
        CrashLogService.AppendEntry(CrashLogService.FatalTag, "Main", "crashed");
        Assert.True(CrashPromptService.HasUnhandledCrashes());

        CrashPromptService.MarkAllHandled();

        Assert.False(CrashPromptService.HasUnhandledCrashes());
    }

    [Theory]
    // No log at all.
    [InlineData(null, null, false)]
    // An update entry shares the file but is not a crash.
    [InlineData("[VELOPACK] 2024-01-01 10:00:00.000 Update: failed", null, false)]
    // The newest fatal entry counts, wherever it stands in the file.
    [InlineData("[FATAL] 2024-01-02 10:00:00.000 A: x\n[FATAL] 2024-01-01 10:00:00.000 B: y", "2024-01-01 12:00:00.000", true)]
    // A marker that does not parse means nothing has been answered.
    [InlineData("[FATAL] 2024-01-01 10:00:00.000 A: x", "junk", true)]
    public void PromptDecision(string? log, string? marker, bool prompts)
    {
        // Only the files a case names are written, so a null log or marker leaves that file
        // absent.
        Directory.CreateDirectory(AppSettingsService.DataDirectory);
        if (log is not null) File.WriteAllText(CrashLogService.FilePath, log + "\n");
        if (marker is not null) File.WriteAllText(CrashPromptService.MarkerPath, marker);

        Assert.Equal(prompts, CrashPromptService.HasUnhandledCrashes());
    }
}
