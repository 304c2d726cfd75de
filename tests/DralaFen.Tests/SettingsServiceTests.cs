/*
 * Tests that AppSettingsService stores its settings in settings.json inside a fresh temporary data
 * folder for each test run. A module initializer names that folder in DRALAFEN_TEST_DATA_DIR
 * before any test code runs and deletes the folder when the process exits. Each test deletes
 * settings.json in its constructor, and the AppDataDir collection, with parallelisation off, runs
 * the tests that use the file one at a time. The tests cover the defaults when there is no file,
 * values read back by a new instance, older files, licence key cleanup, and the fallback for a
 * malformed file.
 */
using System.IO;
using System.Runtime.CompilerServices;
using DralaFen.App.Models;
using DralaFen.App.Services;
using Xunit;

namespace DralaFen.Tests;

/// <summary>
/// AppSettingsService resolves its data folder once per process, from DRALAFEN_TEST_DATA_DIR, so the
/// variable is set before any test touches the service.
/// </summary>
internal static class TestDataDir
{
    /// <summary>
    /// A module initializer runs once, when the assembly loads, so the variable is set before any
    /// test first reads AppSettingsService.DataDirectory.
    /// </summary>
    [ModuleInitializer]
    internal static void Init()
    {
        // The "N" format gives 32 hex digits with no hyphens, so each run gets its own folder.
        var dir = Path.Combine(Path.GetTempPath(), "dralafen-tests-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("DRALAFEN_TEST_DATA_DIR", dir);
        // DirectoryNotFoundException derives from IOException, so cleanup of a missing or locked
        // folder is skipped quietly at exit.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(dir, true); } catch (IOException) { } };
    }
}

/// <summary>Tests that read or write the files in the data folder run one at a time, after the rest.</summary>
[CollectionDefinition("AppDataDir", DisableParallelization = true)]
public sealed class AppDataDirCollection;

[Collection("AppDataDir")]
public sealed class SettingsServiceTests
{
    private static readonly string SettingsPath = Path.Combine(AppSettingsService.DataDirectory, "settings.json");

    /// <summary>
    /// File.Delete would throw if the folder were missing, so the data folder must already exist
    /// when this runs.
    /// </summary>
    public SettingsServiceTests() => File.Delete(SettingsPath);

    [Fact]
    public void DataFolderIsTheOneTheTestVariableNames()
    {
        Assert.Equal(Environment.GetEnvironmentVariable("DRALAFEN_TEST_DATA_DIR"), AppSettingsService.DataDirectory);
        Assert.True(Directory.Exists(AppSettingsService.DataDirectory));
    }

    [Fact]
    public void NoFileGivesTheDefaultsAndWritesNothing()
    {
        var s = new AppSettingsService();

        Assert.True(s.RealAudioLevels);
        Assert.True(s.AppearanceDark);
        Assert.False(s.HideEcoButton);
        Assert.Equal(SwitchTransitionStyle.Fade, s.SwitchTransitionStyle);
        Assert.Equal("PageDown,Right", s.EffectiveHotkeyNext);
        Assert.Equal("PageUp,Left", s.EffectiveHotkeyBack);
        Assert.Equal("B", s.EffectiveHotkeyFadeToBlack);
        Assert.Equal("", s.EffectiveHotkeySwitch);
        // Reading the defaults alone must not create the file.
        Assert.False(File.Exists(SettingsPath));
    }

    [Fact]
    public void ChangesReadBackInANewSession()
    {
        var s = new AppSettingsService
        {
            RealAudioLevels = false,
            AppearanceDark = false,
            SwitchTransitionStyle = SwitchTransitionStyle.Random,
            HotkeyNext = "N",
            HotkeyFadeToBlack = "",
        };
        // The priorValue argument comes back as BeepPriorValue in the next session.
        s.MarkBeepDisabled(priorValue: false);
        Assert.True(s.MarkDeviceSoundsSilenced("c.wav", "d.wav", ""));

        // A new instance has only the file to read from, so every setter and Mark call above must
        // have saved its change.
        var again = new AppSettingsService();
        Assert.False(again.RealAudioLevels);
        Assert.False(again.AppearanceDark);
        Assert.Equal(SwitchTransitionStyle.Random, again.SwitchTransitionStyle);
        Assert.Equal("N", again.EffectiveHotkeyNext);
        Assert.Equal("", again.EffectiveHotkeyFadeToBlack);
        Assert.True(again.BeepDisabledByApp);
        Assert.False(again.BeepPriorValue);
        Assert.True(again.DeviceSoundsSilencedByApp);
        Assert.Equal(("c.wav", "d.wav", ""), (again.DeviceSoundPriorConnect, again.DeviceSoundPriorDisconnect, again.DeviceSoundPriorFail));
    }

    /// <summary>
    /// In these cases, a HotkeyBack entry in the file is what makes an empty FadeToBlack count as
    /// an explicit clear.
    /// </summary>
    [Theory]
    // A file from before the clicker hotkeys: an empty hotkey there means unset, so the default applies.
    [InlineData("""{ "HotkeyFadeToBlack": "" }""", "B")]
    // A current file: an empty hotkey is the operator's own clear.
    [InlineData("""{ "HotkeyFadeToBlack": "", "HotkeyBack": "Left" }""", "")]
    public void EmptyHotkeysInAPreClickerFileReadAsUnset(string json, string fadeToBlack)
    {
        File.WriteAllText(SettingsPath, json);

        Assert.Equal(fadeToBlack, new AppSettingsService().EffectiveHotkeyFadeToBlack);
    }

    [Fact]
    public void AHandEditedLicenceKeyReadsCanonical()
    {
        File.WriteAllText(SettingsPath, """{ "LicenceKey": " abcdef-ghij kl " }""");

        // Outer and inner spaces are removed and letters are upper-cased; the hyphen stays.
        Assert.Equal("ABCDEF-GHIJKL", new AppSettingsService().LicenceKey);
    }

    [Fact]
    public void ANewLicenceKeyReArmsTheExpiryWarning()
    {
        var s = new AppSettingsService { LicenceKey = "AAAAAA", ExpiryBandWarnedFor = "7d" };

        // Replacing the key clears the warned band, and the second assert shows the cleared value
        // was also saved.
        s.LicenceKey = "BBBBBB";

        Assert.Null(s.ExpiryBandWarnedFor);
        Assert.Null(new AppSettingsService().ExpiryBandWarnedFor);
    }

    /// <summary>
    /// Malformed JSON and an unknown style name both end with the Fade style and the
    /// RealAudioLevels default.
    /// </summary>
    [Theory]
    [InlineData("{ not json")]
    [InlineData("""{ "SwitchTransitionStyle": "Spin" }""")]
    public void AnUnreadableFileOrStyleFallsBackToTheDefaults(string json)
    {
        File.WriteAllText(SettingsPath, json);

        var s = new AppSettingsService();

        Assert.Equal(SwitchTransitionStyle.Fade, s.SwitchTransitionStyle);
        Assert.True(s.RealAudioLevels);
    }
}
