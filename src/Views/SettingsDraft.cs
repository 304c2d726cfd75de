using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using DralaFen.App.Services;

namespace DralaFen.App.Views;

/// <summary>
/// The editable copy of the settings the Settings window binds to. Edits stay here until
/// <see cref="Commit"/> (Apply) writes them to AppSettingsService; <see cref="Discard"/> (Cancel)
/// drops them. The output device pick is held here as well, but switching the Windows output is
/// the window's own step (Apply and Test sound), so Commit never touches it.
/// </summary>
internal sealed class SettingsDraft : INotifyPropertyChanged
{
    /// <summary>The hotkey rows, in the Hotkeys tab's order; each is the Tag its row buttons carry.</summary>
    private static readonly string[] Actions = ["Next", "Back", "FadeToBlack"];

    private readonly AppSettingsService _settings;
    private readonly Func<AudioOutputDevice?> _liveOutput;

    /// <summary>Each row's key names, in the order they were bound.</summary>
    private readonly Dictionary<string, List<string>> _keys = new();

    private bool _isDarkTheme;
    private bool _switchTransitionsEnabled;
    private bool _ftbOnMonitorDisconnect;
    private bool _ftbOnMonitorReconnect;
    private bool _hideEcoButton;
    private bool _liveThumbnailsEnabled;
    private AudioOutputDevice? _selectedAudioDevice;
    private bool _isDirty;

    public SettingsDraft(AppSettingsService settings, Func<AudioOutputDevice?> liveOutput)
    {
        _settings = settings;
        _liveOutput = liveOutput;
        Load();
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public ObservableCollection<HotkeyChip> HotkeyNextChips { get; } = new();
    public ObservableCollection<HotkeyChip> HotkeyBackChips { get; } = new();
    public ObservableCollection<HotkeyChip> HotkeyFadeToBlackChips { get; } = new();

    /// <summary>The rows' bindings in the stored comma-list form, e.g. "PageDown,Right".</summary>
    public string HotkeyNext => Binding("Next");
    public string HotkeyBack => Binding("Back");
    public string HotkeyFadeToBlack => Binding("FadeToBlack");

    public bool IsDarkTheme
    {
        get => _isDarkTheme;
        set
        {
            if (SetFlag(ref _isDarkTheme, value, nameof(IsDarkTheme)))
                Raise(nameof(IsLightTheme));
        }
    }

    /// <summary>The Light radio button's side of <see cref="IsDarkTheme"/>.</summary>
    public bool IsLightTheme
    {
        get => !_isDarkTheme;
        set => IsDarkTheme = !value;
    }

    /// <summary>The Switching pane's check boxes, one per AppSettingsService setting of the same name.</summary>
    public bool SwitchTransitionsEnabled
    {
        get => _switchTransitionsEnabled;
        set => SetFlag(ref _switchTransitionsEnabled, value, nameof(SwitchTransitionsEnabled));
    }

    public bool FtbOnMonitorDisconnect
    {
        get => _ftbOnMonitorDisconnect;
        set => SetFlag(ref _ftbOnMonitorDisconnect, value, nameof(FtbOnMonitorDisconnect));
    }

    public bool FtbOnMonitorReconnect
    {
        get => _ftbOnMonitorReconnect;
        set => SetFlag(ref _ftbOnMonitorReconnect, value, nameof(FtbOnMonitorReconnect));
    }

    public bool HideEcoButton
    {
        get => _hideEcoButton;
        set => SetFlag(ref _hideEcoButton, value, nameof(HideEcoButton));
    }

    public bool LiveThumbnailsEnabled
    {
        get => _liveThumbnailsEnabled;
        set => SetFlag(ref _liveThumbnailsEnabled, value, nameof(LiveThumbnailsEnabled));
    }

    /// <summary>The device picked in the AUDIO OUTPUT dropdown; null when the pick left the list.</summary>
    public AudioOutputDevice? SelectedAudioDevice
    {
        get => _selectedAudioDevice;
        set
        {
            if (ReferenceEquals(_selectedAudioDevice, value)) return;
            _selectedAudioDevice = value;
            Raise(nameof(SelectedAudioDevice));
            RefreshDirty();
        }
    }

    /// <summary>
    /// True while the pick differs from the live output, compared by intent id.
    /// The live output is read on each call, so a switch made by Test sound clears it.
    /// </summary>
    public bool PendingAudioDeviceChanged =>
        _selectedAudioDevice is { } picked && !string.Equals(picked.Id, _liveOutput()?.Id, StringComparison.Ordinal);

    /// <summary>
    /// True when the draft differs from what is in effect: the theme, a Switching setting, a hotkey
    /// row or the output device.
    /// </summary>
    public bool IsDirty => _isDirty;

    /// <summary>The row's name as the Hotkeys tab labels it.</summary>
    public static string DisplayName(string action) => action switch
    {
        "FadeToBlack" => "Fade to black",
        _ => action,
    };

    /// <summary>
    /// Binds the key to the row. A key lives on one row only: if another row had it, it moves, and
    /// that row's name is returned for the window's note. Null when nothing moved.
    /// </summary>
    public string? AddKey(string action, string keyName)
    {
        // Looked up first: a row the draft doesn't hold throws before any key has left its row.
        var keys = _keys[action];
        string? movedFrom = null;
        foreach (var other in Actions)
        {
            if (other != action && _keys[other].RemoveAll(k => SameKey(k, keyName)) > 0)
                movedFrom = DisplayName(other);
        }
        // Pressing a key the row already has leaves the row as it is.
        if (!keys.Exists(k => SameKey(k, keyName)))
            keys.Add(keyName);
        HotkeysChanged();
        return movedFrom;
    }

    public void RemoveKey(string action, string keyName)
    {
        _keys[action].RemoveAll(k => SameKey(k, keyName));
        HotkeysChanged();
    }

    public void ClearAction(string action)
    {
        _keys[action].Clear();
        HotkeysChanged();
    }

    /// <summary>Every row back to AppSettingsService's defaults.</summary>
    public void ResetClickerKeys()
    {
        foreach (var action in Actions)
        {
            _keys[action].Clear();
            _keys[action].AddRange(Split(action switch
            {
                "Next" => AppSettingsService.DefaultHotkeyNext,
                "Back" => AppSettingsService.DefaultHotkeyBack,
                "FadeToBlack" => AppSettingsService.DefaultHotkeyFadeToBlack,
                _ => "",
            }));
        }
        HotkeysChanged();
    }

    /// <summary>Recomputes <see cref="IsDirty"/>, e.g. after the live output changed under the pick.</summary>
    public void RefreshDirty()
    {
        var dirty = _isDarkTheme != _settings.AppearanceDark
                    || _switchTransitionsEnabled != _settings.SwitchTransitionsEnabled
                    || _ftbOnMonitorDisconnect != _settings.FtbOnMonitorDisconnect
                    || _ftbOnMonitorReconnect != _settings.FtbOnMonitorReconnect
                    || _hideEcoButton != _settings.HideEcoButton
                    || _liveThumbnailsEnabled != _settings.LiveThumbnailsEnabled
                    || Actions.Any(a => Binding(a) != string.Join(",", Split(StoredBinding(a))))
                    || PendingAudioDeviceChanged;
        Raise(nameof(PendingAudioDeviceChanged));
        if (dirty == _isDirty) return;
        _isDirty = dirty;
        Raise(nameof(IsDirty));
    }

    /// <summary>
    /// Apply: writes the theme, the Switching settings and the clicker bindings AppSettingsService
    /// stores. The bindings are written only when a row changed, and then all three: a file without
    /// HotkeyNext and HotkeyBack is read on the next start as a pre-clicker one, which brings a
    /// cleared key back as its default.
    /// </summary>
    public void Commit()
    {
        _settings.AppearanceDark = _isDarkTheme;
        _settings.SwitchTransitionsEnabled = _switchTransitionsEnabled;
        _settings.FtbOnMonitorDisconnect = _ftbOnMonitorDisconnect;
        _settings.FtbOnMonitorReconnect = _ftbOnMonitorReconnect;
        _settings.HideEcoButton = _hideEcoButton;
        _settings.LiveThumbnailsEnabled = _liveThumbnailsEnabled;
        if (HotkeyNext != _settings.EffectiveHotkeyNext || HotkeyBack != _settings.EffectiveHotkeyBack
            || HotkeyFadeToBlack != _settings.EffectiveHotkeyFadeToBlack)
        {
            _settings.HotkeyNext = HotkeyNext;
            _settings.HotkeyBack = HotkeyBack;
            _settings.HotkeyFadeToBlack = HotkeyFadeToBlack;
        }
        Trace.WriteLine($"[SETTINGS] Apply: dark={_isDarkTheme}, transitions={_switchTransitionsEnabled}, " +
                        $"ftbDisconnect={_ftbOnMonitorDisconnect}, ftbReconnect={_ftbOnMonitorReconnect}, " +
                        $"hideEco={_hideEcoButton}, liveThumbs={_liveThumbnailsEnabled}, Next='{HotkeyNext}', " +
                        $"Back='{HotkeyBack}', FTB='{HotkeyFadeToBlack}'");
        RefreshDirty();
    }

    /// <summary>Cancel: the draft goes back to what is stored and to the live output.</summary>
    public void Discard()
    {
        if (_isDirty) Trace.WriteLine("[SETTINGS] Cancel: unsaved changes discarded");
        Load();
    }

    private void Load()
    {
        _isDarkTheme = _settings.AppearanceDark;
        _switchTransitionsEnabled = _settings.SwitchTransitionsEnabled;
        _ftbOnMonitorDisconnect = _settings.FtbOnMonitorDisconnect;
        _ftbOnMonitorReconnect = _settings.FtbOnMonitorReconnect;
        _hideEcoButton = _settings.HideEcoButton;
        _liveThumbnailsEnabled = _settings.LiveThumbnailsEnabled;
        _selectedAudioDevice = _liveOutput();
        foreach (var action in Actions)
            _keys[action] = Split(StoredBinding(action)).ToList();
        Raise(nameof(IsDarkTheme));
        Raise(nameof(IsLightTheme));
        Raise(nameof(SwitchTransitionsEnabled));
        Raise(nameof(FtbOnMonitorDisconnect));
        Raise(nameof(FtbOnMonitorReconnect));
        Raise(nameof(HideEcoButton));
        Raise(nameof(LiveThumbnailsEnabled));
        Raise(nameof(SelectedAudioDevice));
        HotkeysChanged();
    }

    /// <summary>What is in effect for the row.</summary>
    private string StoredBinding(string action) => action switch
    {
        "Next" => _settings.EffectiveHotkeyNext,
        "Back" => _settings.EffectiveHotkeyBack,
        "FadeToBlack" => _settings.EffectiveHotkeyFadeToBlack,
        _ => "",
    };

    private string Binding(string action) => string.Join(",", _keys[action]);

    private static IEnumerable<string> Split(string commaList) =>
        commaList.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);

    private static bool SameKey(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    private void HotkeysChanged()
    {
        FillChips(HotkeyNextChips, "Next");
        FillChips(HotkeyBackChips, "Back");
        FillChips(HotkeyFadeToBlackChips, "FadeToBlack");
        Raise(nameof(HotkeyNext));
        Raise(nameof(HotkeyBack));
        Raise(nameof(HotkeyFadeToBlack));
        RefreshDirty();
    }

    private void FillChips(ObservableCollection<HotkeyChip> chips, string action)
    {
        chips.Clear();
        foreach (var key in _keys[action])
            chips.Add(new HotkeyChip(action, key));
    }

    /// <summary>Sets a check box's field; true when it changed, which raises it and refreshes IsDirty.</summary>
    private bool SetFlag(ref bool field, bool value, string name)
    {
        if (field == value) return false;
        field = value;
        Raise(name);
        RefreshDirty();
        return true;
    }

    private void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

internal sealed record HotkeyChip(string Action, string Key);
