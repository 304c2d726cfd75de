using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using DralaFen.App.Models;

namespace DralaFen.App.Services;

/// <summary>
/// App-level settings that aren't tied to a specific camera: audio levels, appearance,
/// transitions, hotkeys, the licence key and the sound-silencing recovery records.
/// Persisted to <c>%LocalAppData%\DralaFen\data\settings.json</c> (or the folder named by
/// DRALAFEN_TEST_DATA_DIR), read on startup, written on change.
/// </summary>
internal sealed class AppSettingsService
{
    /// <summary>
    /// Resolved once per process in the static initialiser, so the environment variable is read
    /// only at first use and a later change to it has no effect this session.
    /// </summary>
    private static readonly string Dir = ResolveDataDirectory();
    private static readonly string FilePath = System.IO.Path.Combine(Dir, "settings.json");
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    /// <summary>File name of the crash log in the data folder.</summary>
    private const string CrashLogFileName = "dralafen-crashes.log";

    /// <summary>The runtime data folder (<c>settings.json</c>, the crash log).</summary>
    public static string DataDirectory => Dir;

    /// <summary>Absolute path of <see cref="CrashLogFileName"/>.</summary>
    public static string CrashLogPath => System.IO.Path.Combine(Dir, CrashLogFileName);

    /// <summary>
    /// Single in-memory copy; every setter mutates it and then rewrites the whole file, so a save
    /// always carries every field, not just the changed one.
    /// </summary>
    private readonly AppSettingsData _data;

    /// <summary>
    /// The production data folder, unless DRALAFEN_TEST_DATA_DIR names another one that can
    /// be created; then that folder is used for this session.
    /// </summary>
    private static string ResolveDataDirectory()
    {
        var production = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DralaFen", "data");
        var testDir = Environment.GetEnvironmentVariable("DRALAFEN_TEST_DATA_DIR");
        // Unset, empty or whitespace-only variable means production; any non-blank value is tried
        // as a folder.
        if (string.IsNullOrWhiteSpace(testDir)) return production;
        try
        {
            // Creating the folder up front proves it is usable before any settings are read or
            // written there; a failure here drops back to the production folder.
            Directory.CreateDirectory(testDir);
            Trace.WriteLine($"[SETTINGS] 🔬 TEST DATA DIR ACTIVE: '{testDir}' instead of '{production}' " +
                            "(DRALAFEN_TEST_DATA_DIR). The real operator data is untouched this session.");
            return testDir;
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[SETTINGS] 🔬 DRALAFEN_TEST_DATA_DIR='{testDir}' could not be created " +
                            $"({ex.GetType().Name}: {ex.Message}) — falling back to the production data folder");
            return production;
        }
    }

    public AppSettingsService()
    {
        _data = Load();
        Trace.WriteLine($"[SETTINGS] Loaded app settings: RealAudioLevels={_data.RealAudioLevels}, path={FilePath}");
    }

    /// <summary>
    /// Live microphone levels. Default ON.
    /// </summary>
    public bool RealAudioLevels
    {
        get => _data.RealAudioLevels;
        set
        {
            // Setters skip unchanged values so that re-binding the same value causes no disk
            // write.
            if (_data.RealAudioLevels == value) return;
            _data.RealAudioLevels = value;
            Save();
        }
    }

    public const string DefaultHotkeyNext = "PageDown,Right";
    public const string DefaultHotkeyBack = "PageUp,Left";
    public const string DefaultHotkeyFadeToBlack = "B";

    /// <summary>
    /// Fade to black when a monitor disconnects / reconnects (default OFF). Takes effect immediately.
    /// </summary>
    public bool FtbOnMonitorDisconnect
    {
        get => _data.FtbOnMonitorDisconnect;
        set { if (_data.FtbOnMonitorDisconnect == value) return; _data.FtbOnMonitorDisconnect = value; Save(); }
    }

    public bool FtbOnMonitorReconnect
    {
        get => _data.FtbOnMonitorReconnect;
        set { if (_data.FtbOnMonitorReconnect == value) return; _data.FtbOnMonitorReconnect = value; Save(); }
    }

    // --- Layout switch transitions ---

    /// <summary>Animated switch transitions. Default OFF.</summary>
    public bool SwitchTransitionsEnabled
    {
        get => _data.SwitchTransitionsEnabled;
        set { if (_data.SwitchTransitionsEnabled == value) return; _data.SwitchTransitionsEnabled = value; Save(); }
    }

    /// <summary>Default Fade. Unrecognised persisted strings fall back to Fade rather than crashing.</summary>
    public SwitchTransitionStyle SwitchTransitionStyle
    {
        // Persisted as the enum name string; Enum.TryParse is case-sensitive here and also accepts
        // numeric strings, so "3" would parse even if no member has that value.
        get => Enum.TryParse(_data.SwitchTransitionStyle, out SwitchTransitionStyle s)
            ? s
            : SwitchTransitionStyle.Fade;
        // Compares against the parsed getter, so a stored unknown string reads as Fade and setting
        // Fade then writes nothing, leaving the unknown string on disk.
        set { if (SwitchTransitionStyle == value) return; _data.SwitchTransitionStyle = value.ToString(); Save(); }
    }

    /// <summary>
    /// The licence key, as entered by the operator. Changing the key RE-ARMS the expiry warning
    /// (<see cref="ExpiryBandWarnedFor"/> is cleared), so a newly-saved key is announced
    /// its first time into the band. Empty string = no key.
    /// </summary>
    public string LicenceKey
    {
        get => _data.LicenceKey;
        set
        {
            if (_data.LicenceKey == value) return;
            _data.LicenceKey = value;
            // Cleared in the same save as the key, so the file never holds a new key beside the
            // old key's warning record.
            _data.ExpiryBandWarnedFor = null;  // a new key gets its own announcement
            Save();
        }
    }

    /// <summary>
    /// The last licence-expiry band announcement that was raised (so the one-time warning isn't
    /// repeated every launch), or null = none raised for the current key. Re-armed by
    /// <see cref="LicenceKey"/>'s setter when the operator enters a new key.
    /// </summary>
    public string? ExpiryBandWarnedFor
    {
        get => _data.ExpiryBandWarnedFor;
        set { if (_data.ExpiryBandWarnedFor == value) return; _data.ExpiryBandWarnedFor = value; Save(); }
    }

    public string? HotkeySwitch
    {
        get => _data.HotkeySwitch;
        set { if (_data.HotkeySwitch == value) return; _data.HotkeySwitch = value; Save(); }
    }

    public string? HotkeyFadeToBlack
    {
        get => _data.HotkeyFadeToBlack;
        set { if (_data.HotkeyFadeToBlack == value) return; _data.HotkeyFadeToBlack = value; Save(); }
    }

    public string? HotkeyPlayPause
    {
        get => _data.HotkeyPlayPause;
        set { if (_data.HotkeyPlayPause == value) return; _data.HotkeyPlayPause = value; Save(); }
    }

    // The tablet-clicker nav hotkeys.
    public string? HotkeyNext
    {
        get => _data.HotkeyNext;
        set { if (_data.HotkeyNext == value) return; _data.HotkeyNext = value; Save(); }
    }

    public string? HotkeyBack
    {
        get => _data.HotkeyBack;
        set { if (_data.HotkeyBack == value) return; _data.HotkeyBack = value; Save(); }
    }

    /// <summary>
    /// Switch and play/pause have no default binding, so null yields an empty string; the clicker
    /// and fade keys fall back to their constants.
    /// </summary>
    public string EffectiveHotkeySwitch => HotkeySwitch ?? "";
    public string EffectiveHotkeyPlayPause => HotkeyPlayPause ?? "";
    public string EffectiveHotkeyNext => HotkeyNext ?? DefaultHotkeyNext;
    public string EffectiveHotkeyBack => HotkeyBack ?? DefaultHotkeyBack;
    public string EffectiveHotkeyFadeToBlack => HotkeyFadeToBlack ?? DefaultHotkeyFadeToBlack;

    /// <summary>
    /// True once the app has turned the beep off (see <see cref="MarkBeepDisabled"/>), so a
    /// later launch knows the beep must be restored.
    /// </summary>
    public bool BeepDisabledByApp => _data.BeepDisabledByApp;

    /// <summary>The beep's value before the app disabled it.</summary>
    public bool BeepPriorValue => _data.BeepPriorValue;

    public void MarkBeepDisabled(bool priorValue)
    {
        // Records the prior value alongside the flag in one write, so a later launch that sees the
        // flag also has the value to restore.
        _data.BeepDisabledByApp = true;
        _data.BeepPriorValue = priorValue;
        Save();
    }

    public void ClearBeepDisabled()
    {
        // Leaves BeepPriorValue in place; only the flag decides whether a restore is due.
        if (!_data.BeepDisabledByApp) return;
        _data.BeepDisabledByApp = false;
        Save();
    }

    /// <summary>
    /// True once the app has silenced the output device's connect/disconnect/fail sounds, with
    /// the device's prior named-sound strings recorded for restoring them.
    /// </summary>
    public bool DeviceSoundsSilencedByApp => _data.DeviceSoundsSilencedByApp;
    public string DeviceSoundPriorConnect => _data.DeviceSoundPriorConnect;
    public string DeviceSoundPriorDisconnect => _data.DeviceSoundPriorDisconnect;
    public string DeviceSoundPriorFail => _data.DeviceSoundPriorFail;

    /// <summary>
    /// Records the device's prior named-sound strings AND flips the recovery flag in one
    /// settings write. Returns false when the record did not read back verbatim from disk, in
    /// which case the caller must leave the device alone.
    /// </summary>
    public bool MarkDeviceSoundsSilenced(string connect, string disconnect, string fail)
    {
        _data.DeviceSoundsSilencedByApp = true;
        _data.DeviceSoundPriorConnect = connect;
        _data.DeviceSoundPriorDisconnect = disconnect;
        _data.DeviceSoundPriorFail = fail;
        // Save never throws, so success is decided only by re-reading the file.
        Save(); // Save swallows its own failures; the read-back decides

        try
        {
            // Reads the file from disk, not the in-memory copy, so it checks what a
            // crash-restarted session would actually see.
            var reread = JsonSerializer.Deserialize<AppSettingsData>(File.ReadAllText(FilePath));
            // All three strings must match exactly, including null; a partial record must not be
            // trusted for a restore.
            var ok = reread is not null
                && reread.DeviceSoundsSilencedByApp
                && reread.DeviceSoundPriorConnect == connect
                && reread.DeviceSoundPriorDisconnect == disconnect
                && reread.DeviceSoundPriorFail == fail;
            if (!ok)
                Trace.WriteLine("[SETTINGS] 🔴 Device-sound recovery record did NOT read back from disk — the registry must be left alone. See DeviceSoundService.DisableForSession.");
            return ok;
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[SETTINGS] 🔴 Device-sound recovery read-back FAILED ({ex.GetType().Name}: {ex.Message}) — the registry must be left alone.");
            return false;
        }
    }

    public void ClearDeviceSoundsSilenced()
    {
        // Keeps the prior sound strings after clearing, matching the beep record; only the flag
        // marks a pending restore.
        if (!_data.DeviceSoundsSilencedByApp) return;
        _data.DeviceSoundsSilencedByApp = false;
        Save();
    }

    /// <summary>
    /// Dark Mode (Settings drawer toggle). Default ON.
    /// </summary>
    public bool AppearanceDark
    {
        get => _data.AppearanceDark;
        set
        {
            if (_data.AppearanceDark == value) return;
            _data.AppearanceDark = value;
            Save();
        }
    }

    /// <summary>
    /// Hides the ECO button. Default SHOWN.
    /// </summary>
    public bool HideEcoButton
    {
        get => _data.HideEcoButton;
        set
        {
            if (_data.HideEcoButton == value) return;
            _data.HideEcoButton = value;
            Save();
        }
    }

    /// <summary>Live thumbnails. Default OFF.</summary>
    public bool LiveThumbnailsEnabled
    {
        get => _data.LiveThumbnailsEnabled;
        set
        {
            if (_data.LiveThumbnailsEnabled == value) return;
            _data.LiveThumbnailsEnabled = value;
            Save();
        }
    }

    private static AppSettingsData Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                // A file holding the JSON literal null deserialises to null and is replaced by
                // defaults; malformed JSON throws and is caught below.
                var d = JsonSerializer.Deserialize<AppSettingsData>(File.ReadAllText(FilePath)) ?? new();
                // Must run before any hotkey setter, since it judges the file's age by whether
                // HotkeyNext and HotkeyBack are both still null.
                NormalizePreClickerHotkeys(d);
                NormaliseLicenceKey(d);
                return d;
            }
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[SETTINGS] Load failed (using defaults): {ex.GetType().Name}: {ex.Message}");
        }
        // Also reached when no file exists yet; nothing is written until the first setter changes
        // a value.
        return new AppSettingsData();
    }

    /// <summary>
    /// A settings.json without HotkeyNext/HotkeyBack values predates the clicker hotkeys: any
    /// empty hotkey field there is normalised to null — unset, so the clicker defaults apply.
    /// </summary>
    private static void NormalizePreClickerHotkeys(AppSettingsData d)
    {
        // If either clicker field is present the file is current, and an empty string there means
        // the operator cleared that hotkey on purpose.
        if (d.HotkeyNext is not null || d.HotkeyBack is not null) return; // modern file: clears are genuine
        if (d.HotkeySwitch == "") d.HotkeySwitch = null;
        if (d.HotkeyFadeToBlack == "") d.HotkeyFadeToBlack = null;
        if (d.HotkeyPlayPause == "") d.HotkeyPlayPause = null;
        Trace.WriteLine("[CLICKER] Pre-clicker settings.json: empty hotkeys read as unset so clicker defaults apply");
    }

    /// <summary>
    /// LicenceKey is stored CANONICAL: fixed up on load (a hand-edited file with dashes,
    /// lower-case or stray separators becomes one <see cref="LicenceKeyFormat.Canonical"/> form)
    /// and re-saved on the next write. Empty stays empty.
    /// </summary>
    private static void NormaliseLicenceKey(AppSettingsData d)
    {
        if (string.IsNullOrWhiteSpace(d.LicenceKey)) return;
        var canonical = LicenceKeyFormat.Canonical(d.LicenceKey);
        if (string.Equals(canonical, d.LicenceKey, StringComparison.Ordinal)) return;
        // Only the first six characters go to the trace, so the full key never reaches the log.
        var prefix = canonical.Length > 6 ? canonical[..6] : canonical;
        Trace.WriteLine($"[SETTINGS] LicenceKey in settings.json was not canonical " +
                        $"({d.LicenceKey.Length} chars as stored → {canonical.Length} canonical, prefix {prefix}…) — " +
                        $"read as canonical; the file is rewritten on the next Save.");
        // Only the in-memory copy changes; the file keeps the old form until some setter triggers
        // Save.
        d.LicenceKey = canonical;
    }

    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Dir);
            // Serialises the whole object on each call; JsonOpts is shared so every write uses the
            // same indented layout.
            WriteFileAtomic(FilePath, JsonSerializer.Serialize(_data, JsonOpts));
            Trace.WriteLine($"[SETTINGS] Saved app settings: RealAudioLevels={_data.RealAudioLevels}");
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[SETTINGS] Save failed: {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// Full write to a sibling .tmp, flushed, then atomically moved over the target, so
    /// settings.json is never left truncated.
    /// </summary>
    private static void WriteFileAtomic(string path, string contents)
    {
        // The temp file sits beside the target on the same volume, so the move is a rename rather
        // than a copy.
        var tmp = path + ".tmp";
        try
        {
            using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
            using (var sw = new StreamWriter(fs))
            {
                sw.Write(contents);
                sw.Flush();
                // Flush(true) pushes the bytes to the disk itself before the rename, so a power
                // loss cannot leave a renamed but empty file.
                fs.Flush(true);
            }
            // A failed move leaves the previous settings.json in place; the catch only removes the
            // temp file and rethrows to Save.
            File.Move(tmp, path, overwrite: true);
        }
        catch
        {
            try { if (File.Exists(tmp)) File.Delete(tmp); } catch { /* the original is untouched */ }
            throw;
        }
    }

    private sealed class AppSettingsData
    {
        /// <summary>
        /// Initialisers are the defaults for a missing file and for any property absent from an
        /// older file.
        /// </summary>
        public bool RealAudioLevels { get; set; } = true;
        public bool BeepDisabledByApp { get; set; }
        public bool BeepPriorValue { get; set; } = true;
        public bool DeviceSoundsSilencedByApp { get; set; }
        public string? DeviceSoundPriorConnect { get; set; }
        public string? DeviceSoundPriorDisconnect { get; set; }
        public string? DeviceSoundPriorFail { get; set; }
        public bool AppearanceDark { get; set; } = true;
        public bool HideEcoButton { get; set; }
        public bool SwitchTransitionsEnabled { get; set; }
        public bool LiveThumbnailsEnabled { get; set; }
        public string SwitchTransitionStyle { get; set; } = "Fade";
        public bool FtbOnMonitorDisconnect { get; set; }
        public bool FtbOnMonitorReconnect { get; set; }
        public string? LicenceKey { get; set; }
        public string? ExpiryBandWarnedFor { get; set; }
        public string? HotkeySwitch { get; set; }
        public string? HotkeyFadeToBlack { get; set; }
        public string? HotkeyPlayPause { get; set; }
        public string? HotkeyNext { get; set; }
        public string? HotkeyBack { get; set; }
    }
}
