/*
 * Holds the main view model's bindable state for popups, display-panel size, toast brushes, preset
 * tracking, audience aspect ratio, timer flash and display topology. It also implements the
 * generated change hooks that push new values outward. Those hooks forward selections to the audio
 * output service and persisted app settings, drive the output window and harness on fade-to-black,
 * and recompute derived properties such as WindowTitle.
 */
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using DralaFen.App.Models;
using DralaFen.App.Services;

namespace DralaFen.App.ViewModels;

public partial class MainViewModel : ObservableObject
{
    [ObservableProperty]
    private bool _isWebBrowserExpandPopupOpen;

    [ObservableProperty]
    private InputSlot? _expandedPopupSlot;

    /// <summary>
    /// The 640 by 360 defaults are a 16:9 shape (640 / 360 ≈ 1.778), matching the default
    /// AudienceAspectRatio of 16.0 / 9.0.
    /// </summary>
    [ObservableProperty]
    private double _displayPanelActualWidth = 640;

    [ObservableProperty]
    private double _displayPanelActualHeight = 360;

    [ObservableProperty]
    private SolidColorBrush _toastBackgroundBrush = new(Color.FromRgb(0x25, 0x25, 0x25));

    [ObservableProperty]
    private SolidColorBrush _toastBorderBrush = new(Color.FromRgb(0x27, 0xAE, 0x60));

    [ObservableProperty]
    private SolidColorBrush _displayMuteToastBackgroundBrush = new(Color.FromRgb(0x25, 0x25, 0x25));

    [ObservableProperty]
    private SolidColorBrush _displayMuteToastBorderBrush = new(Color.FromRgb(0xE6, 0x7E, 0x22));

    [ObservableProperty]
    private string? _currentPresetFilePath;

    [ObservableProperty]
    private bool _isPresetDirty;

    [ObservableProperty]
    private double _audienceAspectRatio = 16.0 / 9.0;

    [ObservableProperty]
    private bool _timerFlashOn = true;

    [ObservableProperty]
    private DisplayTopology _currentTopology = DisplayTopology.Unknown;

    [ObservableProperty]
    private DisplayActivationRefusal _displayRefusalReason;

    [ObservableProperty]
    private bool _hasSecondaryDisplay;

    partial void OnSelectedAudioOutputDeviceChanged(AudioOutputDevice? value)
    {
        // A null selection is ignored, and so is any change made while
        // _suppressAudioOutputSelection is set, so neither reaches SetDefaultDevice.
        if (_suppressAudioOutputSelection || value == null) return;
        _audioOutputService.SetDefaultDevice(value);
    }

    partial void OnSelectedSwitchTransitionStyleChanged(SwitchTransitionStyle value)
    {
        // Settings are written only after _appSettingsLoaded is true, so values assigned before
        // loading finishes never overwrite the stored style.
        if (_appSettingsLoaded)
            _appSettings.SwitchTransitionStyle = value;
        System.Diagnostics.Trace.WriteLine($"[TRANS] switch style selected: {value}");
    }

    partial void OnIsFtbActiveChanged(bool value)
    {
        // The output window may not exist yet, so its call is skipped. The harness mirror and the
        // timer and speaker-notes pushes still run on every FTB change.
        _outputWindow?.AnimateFtb(value);
        MirrorToHarness(w => w.AnimateFtb(value));
        PushTimerToOutputWindow();
        PushSpeakerNotesToOutputWindow();

        // FTB only animates the output window to black — SetOutputContent's output-level
        // gate is what actually withholds the audience feed when a failure raise fired
        // while FTB was already holding the output, and that gate stays in place when FTB
        // releases. So on an FTB release while the live input is still failed, re-raise
        // the toast: the operator would otherwise see a failed input with a silent
        // audience feed and no explanation.
        if (!value)
        {
            var live = LiveSlot;
            // The property pattern also rejects a null LiveSlot, so no toast is raised when
            // nothing is live.
            if (live is { HasLoadFailed: true })
            {
                System.Diagnostics.Trace.WriteLine(
                    $"[OUTPUT] FTB cleared while live input {live.SlotIndex + 1} is still failed — " +
                    $"SetOutputContent still holds the audience black, so the failure toast is re-raised");
                // SlotIndex is zero-based, so slot 0 is reported to the operator as input 1.
                InputFailedToastRequested?.Invoke(
                    InputFailedMessage(live.DisplayName, live.SlotIndex + 1, wasLive: false), false);
            }
        }
    }

    /// <summary>
    /// Eco mode and RealAudioLevels both feed ApplyAudioLevelGate, so toggling either one
    /// recomputes the same gate.
    /// </summary>
    partial void OnIsEcoModeChanged(bool value) => ApplyAudioLevelGate();

    partial void OnRealAudioLevelsEnabledChanged(bool value)
    {
        if (_appSettingsLoaded)
            _appSettings.RealAudioLevels = value;
        ApplyAudioLevelGate();
    }

    /// <summary>
    /// A change to either preview or program content re-evaluates whether the video timecode timer
    /// should run.
    /// </summary>
    partial void OnPreviewContentChanged(UIElement? value) => UpdateVideoTimecodeTimer();

    partial void OnProgramContentChanged(UIElement? value) => UpdateVideoTimecodeTimer();

    partial void OnWallpaperChangedThisSessionChanged(bool value)
    {
        System.Diagnostics.Trace.WriteLine($"[DIAG] MainViewModel.WallpaperChangedThisSession changed to {value}");
    }

    partial void OnTaskbarChangedThisSessionChanged(bool value)
    {
        System.Diagnostics.Trace.WriteLine($"[DIAG] MainViewModel.TaskbarChangedThisSession changed to {value}");
    }

    partial void OnCurrentPresetFilePathChanged(string? value)
    {
        // CurrentPresetFileName and WindowTitle are computed rather than stored, so both are
        // raised by hand whenever the preset path changes.
        OnPropertyChanged(nameof(CurrentPresetFileName));
        OnPropertyChanged(nameof(WindowTitle));
        System.Diagnostics.Trace.WriteLine($"[PRESET] WindowTitle recomputed: '{WindowTitle}'");
    }

    partial void OnIsPresetDirtyChanged(bool value)
    {
        System.Diagnostics.Trace.WriteLine($"[PRESET] IsPresetDirty changed to {value}");
        // The dirty flag also feeds both derived names, so they are raised here as well as on a
        // path change.
        OnPropertyChanged(nameof(CurrentPresetFileName));
        OnPropertyChanged(nameof(WindowTitle));
        System.Diagnostics.Trace.WriteLine($"[PRESET] WindowTitle recomputed: '{WindowTitle}'");
    }
}
