/*
 * Tests the Settings draft, which holds edits apart from the AppSettingsService until Commit
 * writes them into it and clears IsDirty, while Discard puts back the service's values. The
 * constructor deletes settings.json, so each test starts from the defaults. The AppDataDir
 * collection keeps these tests from overlapping with the other tests that use that file. The
 * second constructor argument supplies the live audio output, and most tests pass one that returns
 * null.
 */
using System.IO;
using DralaFen.App.Services;
using DralaFen.App.Views;
using Xunit;

namespace DralaFen.Tests;

/// <summary>The Settings window's draft: hotkey rows, Apply, Cancel and the unsaved state.</summary>
[Collection("AppDataDir")]
public sealed class SettingsDraftTests
{
    /// <summary>
    /// File.Delete does not throw when the file is absent, so a first run with no file also passes.
    /// </summary>
    public SettingsDraftTests() => File.Delete(Path.Combine(AppSettingsService.DataDirectory, "settings.json"));

    [Fact]
    public void AKeyMovesFromTheRowThatHadItAndApplyStoresTheRows()
    {
        var settings = new AppSettingsService();
        var draft = new SettingsDraft(settings, () => null);

        // AddKey returns the row the key came from: "Right" sits in Next's default
        // "PageDown,Right", so Next keeps "PageDown" and Back's "PageUp,Left" gains ",Right".
        Assert.Equal("Next", draft.AddKey("Back", "Right"));
        Assert.Equal("PageDown", draft.HotkeyNext);
        Assert.Equal("PageUp,Left,Right", draft.HotkeyBack);
        Assert.True(draft.IsDirty);

        draft.Commit();

        Assert.Equal("PageDown", settings.EffectiveHotkeyNext);
        Assert.Equal("PageUp,Left,Right", settings.EffectiveHotkeyBack);
        Assert.False(draft.IsDirty);
    }

    [Fact]
    public void AClearedKeyIsStillClearedWhenTheFileIsLoadedAgain()
    {
        var draft = new SettingsDraft(new AppSettingsService(), () => null);
        draft.ClearAction("FadeToBlack");

        draft.Commit();

        // A fresh service reads the saved file, and the committed empty value is still a clear
        // rather than the "B" default.
        Assert.Equal("", new AppSettingsService().EffectiveHotkeyFadeToBlack);
    }

    [Fact]
    public void AKeyCannotMoveIntoARowThatIsNotStored()
    {
        var draft = new SettingsDraft(new AppSettingsService(), () => null);

        // "Blank" is not a stored row, so the move throws, and the next assert shows the failed
        // call left "B" in the FadeToBlack row.
        Assert.Throws<KeyNotFoundException>(() => draft.AddKey("Blank", "B"));
        Assert.Equal("B", draft.HotkeyFadeToBlack);
    }

    [Fact]
    public void TheSwitchingBoxesAreStoredOnApplyAndDroppedOnCancel()
    {
        var settings = new AppSettingsService();
        var draft = new SettingsDraft(settings, () => null);
        // Chained assignment sets all five boxes to true, and every one of them defaults to false.
        void TickAll() => draft.SwitchTransitionsEnabled = draft.FtbOnMonitorDisconnect =
            draft.FtbOnMonitorReconnect = draft.HideEcoButton = draft.LiveThumbnailsEnabled = true;

        TickAll();
        Assert.True(draft.IsDirty);
        draft.Discard();

        Assert.False(draft.SwitchTransitionsEnabled || draft.FtbOnMonitorDisconnect || draft.FtbOnMonitorReconnect
                     || draft.HideEcoButton || draft.LiveThumbnailsEnabled || draft.IsDirty);

        TickAll();
        draft.Commit();

        Assert.True(settings.SwitchTransitionsEnabled && settings.FtbOnMonitorDisconnect && settings.FtbOnMonitorReconnect
                    && settings.HideEcoButton && settings.LiveThumbnailsEnabled);
        Assert.False(draft.IsDirty);
    }

    [Fact]
    public void CancelDropsTheEditsAndResetRestoresTheClickerDefaults()
    {
        var settings = new AppSettingsService { HotkeyNext = "N" };
        var draft = new SettingsDraft(settings, () => null);
        draft.ClearAction("Back");
        draft.IsLightTheme = true;

        draft.Discard();

        // Discard restores the service's "N", Back's untouched default and the dark theme that the
        // IsLightTheme edit had flipped.
        Assert.Equal(("N", "PageUp,Left", true), (draft.HotkeyNext, draft.HotkeyBack, draft.IsDarkTheme));
        Assert.False(draft.IsDirty);

        // The reset changes only the draft: Next returns to its default and the draft is dirty
        // again, while the service keeps "N" until a Commit.
        draft.ResetClickerKeys();

        Assert.Equal("PageDown,Right", draft.HotkeyNext);
        Assert.True(draft.IsDirty);
        Assert.Equal("N", settings.EffectiveHotkeyNext);
    }

    [Fact]
    public void AnOutputPickIsPendingUntilTheLiveOutputIsThatDevice()
    {
        var live = new AudioOutputDevice("a", "Speakers");
        // The lambda captures the local variable live, so reassigning it later changes what the
        // draft sees as the live output.
        var draft = new SettingsDraft(new AppSettingsService(), () => live);

        draft.SelectedAudioDevice = new AudioOutputDevice("b", "Headphones");
        Assert.True(draft.PendingAudioDeviceChanged);
        Assert.True(draft.IsDirty);

        // The new device is a separate instance with the same values, and after RefreshDirty the
        // pick no longer counts as pending.
        live = new AudioOutputDevice("b", "Headphones");
        draft.RefreshDirty();

        Assert.False(draft.PendingAudioDeviceChanged);
        Assert.False(draft.IsDirty);
    }
}
