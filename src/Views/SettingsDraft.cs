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
    private static readonly string[] Actions = ["Next", "Back", "FadeToBlack", "TitleCard", "Blank"];

    private readonly AppSettingsService _settings;
    private readonly Func<AudioOutputDevice?> _liveOutput;

    /// <summary>Each row's key names, in the order they were bound.</summary>
    private readonly Dictionary<string, List<string>> _keys = new();

    private bool _isDarkTheme;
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
    public ObservableCollection<HotkeyChip> HotkeyTitleCardChips { get; } = new();
    public ObservableCollection<HotkeyChip> HotkeyBlankChips { get; } = new();

    /// <summary>The rows' bindings in the stored comma-list form, e.g. "PageDown,Right".</summary>
    public string HotkeyNext => Binding("Next");
    public string HotkeyBack => Binding("Back");
    public string HotkeyFadeToBlack => Binding("FadeToBlack");

    public bool IsDarkTheme
    {
        get => _isDarkTheme;
        set
        {
            if (_isDarkTheme == value) return;
            _isDarkTheme = value;
            Raise(nameof(IsDarkTheme));
            Raise(nameof(IsLightTheme));
            RefreshDirty();
        }
    }

    /// <summary>The Light radio button's side of <see cref="IsDarkTheme"/>.</summary>
    public bool IsLightTheme
    {
        get => !_isDarkTheme;
        set => IsDarkTheme = !value;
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
    /// True while the pick differs from the live output, compared by intent id (spec § 7.1.5).
    /// The live output is read on each call, so a switch made by Test sound clears it.
    /// </summary>
    public bool PendingAudioDeviceChanged =>
        _selectedAudioDevice is { } picked && !string.Equals(picked.Id, _liveOutput()?.Id, StringComparison.Ordinal);

    /// <summary>True when the draft differs from what is in effect: the theme, a hotkey row or the output device.</summary>
    public bool IsDirty => _isDirty;

    /// <summary>The row's name as the Hotkeys tab labels it.</summary>
    public static string DisplayName(string action) => action switch
    {
        "FadeToBlack" => "Fade to black",
        "TitleCard" => "Title card",
        "Blank" => "Blank screen",
        _ => action,
    };

    /// <summary>
    /// Binds the key to the row. A key lives on one row only: if another row had it, it moves, and
    /// that row's name is returned for the window's note. Null when nothing moved.
    /// </summary>
    public string? AddKey(string action, string keyName)
    {
        string? movedFrom = null;
        foreach (var other in Actions)
        {
            if (other != action && _keys[other].RemoveAll(k => SameKey(k, keyName)) > 0)
                movedFrom = DisplayName(other);
        }
        // Pressing a key the row already has leaves the row as it is.
        if (!_keys[action].Exists(k => SameKey(k, keyName)))
            _keys[action].Add(keyName);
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

    /// <summary>Every row back to AppSettingsService's defaults; rows without one are emptied.</summary>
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
                    || Actions.Any(a => Binding(a) != string.Join(",", Split(StoredBinding(a))))
                    || PendingAudioDeviceChanged;
        Raise(nameof(PendingAudioDeviceChanged));
        if (dirty == _isDirty) return;
        _isDirty = dirty;
        Raise(nameof(IsDirty));
    }

    /// <summary>
    /// Apply: writes the theme and the clicker bindings AppSettingsService stores. A binding still
    /// equal to what is in effect is not written, so an unset key keeps following the default.
    /// </summary>
    public void Commit()
    {
        _settings.AppearanceDark = _isDarkTheme;
        if (HotkeyNext != _settings.EffectiveHotkeyNext) _settings.HotkeyNext = HotkeyNext;
        if (HotkeyBack != _settings.EffectiveHotkeyBack) _settings.HotkeyBack = HotkeyBack;
        if (HotkeyFadeToBlack != _settings.EffectiveHotkeyFadeToBlack) _settings.HotkeyFadeToBlack = HotkeyFadeToBlack;
        Trace.WriteLine($"[SETTINGS] Apply: dark={_isDarkTheme}, Next='{HotkeyNext}', Back='{HotkeyBack}', " +
                        $"FTB='{HotkeyFadeToBlack}'");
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
        _selectedAudioDevice = _liveOutput();
        foreach (var action in Actions)
            _keys[action] = Split(StoredBinding(action)).ToList();
        Raise(nameof(IsDarkTheme));
        Raise(nameof(IsLightTheme));
        Raise(nameof(SelectedAudioDevice));
        HotkeysChanged();
    }

    /// <summary>
    /// What is in effect for the row. AppSettingsService holds no binding for Title card and Blank
    /// screen, so those rows start empty and live only as long as the window.
    /// </summary>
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
        FillChips(HotkeyTitleCardChips, "TitleCard");
        FillChips(HotkeyBlankChips, "Blank");
        Raise(nameof(HotkeyNext));
        Raise(nameof(HotkeyBack));
        Raise(nameof(HotkeyFadeToBlack));
        RefreshDirty();
    }

    /// <summary>
    /// A chip is a warning when Switch or Play/Pause (stored, but with no row here) also hold its
    /// key: the main window runs only the first action a key matches, so one of the two never fires.
    /// </summary>
    private void FillChips(ObservableCollection<HotkeyChip> chips, string action)
    {
        chips.Clear();
        foreach (var key in _keys[action])
        {
            var shadowed = Split(_settings.EffectiveHotkeySwitch).Concat(Split(_settings.EffectiveHotkeyPlayPause))
                .Any(k => SameKey(k, key));
            chips.Add(new HotkeyChip(action, key, shadowed));
        }
    }

    private void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

internal sealed record HotkeyChip(string Action, string Key, bool IsWarning);
