/*
 * Holds the full state of one input slot and exposes it to WPF bindings. This covers its source
 * type and file, the transform and crop, load and failure status, playback position, and the
 * camera, web, timer and speaker-notes settings. It derives from CommunityToolkit's
 * ObservableObject, so each [ObservableProperty] field generates a notifying property and a
 * partial On…Changed hook. The hooks raise change events for the computed read-only properties
 * that depend on that field and write Trace diagnostics. The hook for VideoPosition also seeks the
 * attached MediaElement unless the IsTimerUpdating guard is set. The setter for SlideImagePaths
 * keeps CurrentSlideIndex inside the new list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;

namespace DralaFen.App.Models;

public partial class InputSlot : ObservableObject
{
    /// <summary>
    /// Zero-based; every trace line prints SlotIndex + 1.
    /// </summary>
    [ObservableProperty]
    private int _slotIndex;

    [ObservableProperty]
    private string _color = "";

    /// <summary>
    /// The three zoom factors start at 1.0. This class only stores them and raises notifications;
    /// it never combines or clamps them.
    /// </summary>
    [ObservableProperty]
    private double _zoom = 1.0;

    [ObservableProperty]
    private double _zoomH = 1.0;

    [ObservableProperty]
    private double _zoomV = 1.0;

    [ObservableProperty]
    private double _shiftH = 0.0;

    [ObservableProperty]
    private double _shiftV = 0.0;

    [ObservableProperty]
    private double _rotate = 0.0;

    [ObservableProperty]
    private SlotFitMode _fitMode = SlotFitMode.Fit;

    /// <summary>
    /// The crop and shift values are not range-checked here; their change hooks only write a
    /// [TRANSFORM] trace line.
    /// </summary>
    [ObservableProperty]
    private double _cropTop = 0;

    [ObservableProperty]
    private double _cropBottom = 0;

    [ObservableProperty]
    private double _cropLeft = 0;

    [ObservableProperty]
    private double _cropRight = 0;

    [ObservableProperty]
    private string _displayName = string.Empty;

    [ObservableProperty]
    private bool _isOccupied;

    [ObservableProperty]
    private bool _isLive;

    [ObservableProperty]
    private bool _isPreview;

    [ObservableProperty]
    private bool _loopEnabled;

    /// <summary>
    /// Besides MeterSnakeActive, the change hook also raises IsUnassignedWithAudio and logs the web
    /// tile's audio-warning state.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MeterSnakeActive))]
    private bool _audioEnabled;

    /// <summary>
    /// A change raises MeterSnakeActive here, and OnTypeChanged also raises SlideCounterText,
    /// IsFolderVideoItem, TypeLabel and IsUnassignedWithAudio.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MeterSnakeActive))]
    private InputType _type;

    [ObservableProperty]
    private int _autoAdvanceSeconds = 5;

    [ObservableProperty]
    private bool _useFadeTransition = true;

    [ObservableProperty]
    private string _filePath = string.Empty;

    [ObservableProperty]
    private string _solidColourHex = "#000000";

    [ObservableProperty]
    private string _backgroundFillHex = "#000000";

    [ObservableProperty]
    private double _monogramSpacing = 16.0;

    [ObservableProperty]
    private bool _monogramBackgroundWhite = true;

    [ObservableProperty]
    private BitmapSource? _currentThumbnailSource;

    [ObservableProperty]
    private int _currentSlideIndex;

    [ObservableProperty]
    private string? _loadingProgress;

    [ObservableProperty]
    private bool _hasLoadFailed;

    [ObservableProperty]
    private string? _loadFailureMessage;

    [ObservableProperty]
    private bool _isHevcCodecFailure;

    [ObservableProperty]
    private bool _isQueuedForLoad;

    /// <summary>
    /// The generated setter compares list references, so FailedSlidesLabel and the overlay flags
    /// only refresh when a new list is assigned, not when the existing list is mutated in place.
    /// </summary>
    [ObservableProperty]
    private List<int> _failedSlideIndices = new();

    [ObservableProperty]
    private string? _watchdogStatus;

    /// <summary>
    /// Plain auto-property, so changing it raises no PropertyChanged.
    /// </summary>
    public (int W, int H) MonogramDesignCanvas { get; set; } = (1920, 1080);

    public HashSet<int> HevcFailedSlideIndices { get; set; } = new();
    /// <summary>
    /// Get-only, so callers add and remove entries on this one list instance; nothing in this class
    /// clears or trims it.
    /// </summary>
    public List<DateTime> WebViewCrashTimes { get; } = new();

    [ObservableProperty]
    private int? _cachedVideoWidth;

    [ObservableProperty]
    private int? _cachedVideoHeight;

    [ObservableProperty]
    private double? _cachedVideoDurationSeconds;

    [ObservableProperty]
    private double? _cachedVideoFrameRate;

    [ObservableProperty]
    private bool _isMediaReady;

    /// <summary>
    /// Besides MeterSnakeActive, the change hook writes a [VTRACE] line for Video, ImageFolder and
    /// Audio slots only.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MeterSnakeActive))]
    private bool _isVideoPlaying;

    [ObservableProperty]
    private double _videoPosition;

    /// <summary>
    /// Zero means the duration is not known yet. OnCachedVideoDurationSecondsChanged only seeds it
    /// in that state, and ScrubberMaximum falls back to 1.0.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ScrubberMaximum))]
    private double _videoDurationSeconds;

    [ObservableProperty]
    private bool _isSeekable = true;

    [ObservableProperty]
    private string _videoElapsedText = "0:00";

    [ObservableProperty]
    private string _videoDurationText = "0:00";

    [ObservableProperty]
    private double _liveAudioLevel;

    [ObservableProperty]
    private bool _isAutoAdvancing;

    [ObservableProperty]
    private bool _isMissingFile;

    [ObservableProperty]
    private bool _isCloudOnly;

    [ObservableProperty]
    private string? _webViewUrl = "https://www.google.com";

    [ObservableProperty]
    private Guid? _webBrowserInstanceId;

    /// <summary>
    /// The CanWebViewZoomIn/Out flags treat 50 and 300 as exclusive bounds. Nothing here clamps the
    /// value itself.
    /// </summary>
    [ObservableProperty]
    private double _webViewZoomPercent = 120;

    [ObservableProperty]
    private string? _cameraDevicePath;

    [ObservableProperty]
    private CameraBackend _cameraBackend;

    [ObservableProperty]
    private string? _cameraDeviceName;

    [ObservableProperty]
    private Guid? _cameraInstanceId;

    [ObservableProperty]
    private string? _cameraFormatLabel;

    [ObservableProperty]
    private string? _cameraAudioEndpointId;

    [ObservableProperty]
    private string? _cameraAudioDeviceName;

    /// <summary>
    /// A change refreshes both note lines and HasCameraNote.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CameraNoteLine1))]
    [NotifyPropertyChangedFor(nameof(CameraNoteLine2))]
    [NotifyPropertyChangedFor(nameof(HasCameraNote))]
    private CameraFailure _cameraFailure;

    /// <summary>
    /// The holder feeds only into CameraNoteLine1, so it notifies only that line.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CameraNoteLine1))]
    private string? _cameraFailureHolder;

    [ObservableProperty]
    private bool _timerEnabled;

    [ObservableProperty]
    private TimerMode _timerMode;

    [ObservableProperty]
    private int _timerDurationSeconds;

    [ObservableProperty]
    private double _timerRemainingSeconds;

    [ObservableProperty]
    private bool _timerIsPaused;

    [ObservableProperty]
    private double _timerPositionXPercent;

    [ObservableProperty]
    private double _timerPositionYPercent;

    [ObservableProperty]
    private string _timerTextColor = "White";

    [ObservableProperty]
    private double _timerFontSizePercent = 20;

    [ObservableProperty]
    private string _timerFontFamily = "Segoe UI";

    [ObservableProperty]
    private string _speakerNotesText = string.Empty;

    [ObservableProperty]
    private string _speakerNotesFontFamily = "Segoe UI";

    [ObservableProperty]
    private double _speakerNotesFontSizePercent = 5;

    [ObservableProperty]
    private double _speakerNotesPositionYPercent = -25;

    [ObservableProperty]
    private double _speakerNotesPositionXPercent;

    public string? SlotId { get; set; }

    /// <summary>
    /// Holds raw JsonElement values by key; nothing in this class reads or writes the dictionary.
    /// </summary>
    public Dictionary<string, JsonElement>? UnknownFields { get; set; }

    /// <summary>
    /// Incremented once per seek that OnVideoPositionChanged sends to ActiveMediaElement; never
    /// reset in this class.
    /// </summary>
    public int SeekCount { get; set; }

    // Non-observable backing field; the setter adds diagnostic tracing of who changes the flag.
    private bool _autoPlayOnLoad;
    /// <summary>
    /// Unlike the generated properties, this raises no PropertyChanged, so bindings will not see
    /// changes. An unchanged value returns early and writes no trace.
    /// </summary>
    public bool AutoPlayOnLoad
    {
        get => _autoPlayOnLoad;
        set
        {
            if (_autoPlayOnLoad == value) return;
            _autoPlayOnLoad = value;
            if (Type is InputType.Video or InputType.ImageFolder or InputType.Audio)
            {
                // The id is the MediaElement's hash code in hex; with no element attached the
                // null-conditional leaves it empty.
                System.Diagnostics.Trace.WriteLine(
                    $"[VTRACE] {DateTime.Now:HH:mm:ss.fff} | slot={SlotIndex + 1} | type={Type} | id=#{ActiveMediaElement?.GetHashCode():X} | AutoPlayOnLoad={value} | by={CallerChain()}");
            }
        }
    }

    /// <summary>
    /// Concatenates up to 6 frames of caller info (Type.Method only, no line/file/PDB dependency)
    /// starting at Frame 2 (caller of CallerChain → setter → real assignment site). Used by the
    /// diagnostic [VTRACE] log to identify which code paths change IsVideoPlaying /
    /// IsAutoAdvancing / AutoPlayOnLoad without depending on PDB mapping.
    /// </summary>
    private static string CallerChain()
    {
        var st = new System.Diagnostics.StackTrace(skipFrames: 2, fNeedFileInfo: false);
        var frames = st.GetFrames();
        // Returns "?" when the stack trace yields no frames.
        if (frames is null || frames.Length == 0) return "?";
        var parts = new System.Collections.Generic.List<string>();
        // Stops after six names. Frames whose GetMethod returns null are skipped without counting,
        // so the chain can be shorter, e.g. "MainViewModel.Play<-MainViewModel.OnClick".
        for (int i = 0; i < frames.Length && parts.Count < 6; i++)
        {
            var m = frames[i].GetMethod();
            if (m is null) continue;
            parts.Add($"{m.DeclaringType?.Name}.{m.Name}");
        }
        return string.Join("<-", parts);
    }

    // Guard flags — not observable properties
    internal bool IsTimerUpdating;
    internal bool IsScrubberDragging;

    /// <summary>
    /// Web and camera slots: true when audio is enabled. Video, folder and audio slots:
    /// true when playing with audio enabled.
    /// </summary>
    public bool MeterSnakeActive =>
        (Type is InputType.WebView or InputType.Camera
            ? AudioEnabled
            : ((Type == InputType.Video || Type == InputType.ImageFolder || Type == InputType.Audio) && IsVideoPlaying && AudioEnabled));

    /// <summary>
    /// Text comes from CameraFailureText. It is refreshed through the CameraFailure and
    /// CameraFailureHolder notifications.
    /// </summary>
    public string CameraNoteLine1 => CameraFailureText.Line1(CameraFailure, CameraFailureHolder);
    public string CameraNoteLine2 => CameraFailureText.Line2(CameraFailure);
    /// <summary>
    /// True only for camera slots whose failure is anything other than None.
    /// </summary>
    public bool HasCameraNote => Type == InputType.Camera && CameraFailure != CameraFailure.None;


    /// <summary>
    /// Backing list for SlideImagePaths. Its setter raises no PropertyChanged for the list itself,
    /// only slide-counter updates.
    /// </summary>
    private List<string>? _slideImagePaths;
    public List<string>? SlideImagePaths
    {
        get => _slideImagePaths;
        set
        {
            _slideImagePaths = value;
            // A non-empty list with an out-of-range index clamps the index. For example, index 7
            // with 5 paths becomes 4, and index -1 with 3 paths becomes 0. That assignment goes
            // through OnCurrentSlideIndexChanged, which refreshes SlideCounterText. Otherwise the
            // counter is raised directly. A null or empty list leaves the index untouched.
            if (value is { Count: > 0 } && (CurrentSlideIndex < 0 || CurrentSlideIndex >= value.Count))
                CurrentSlideIndex = Math.Clamp(CurrentSlideIndex, 0, value.Count - 1);
            else
                OnPropertyChanged(nameof(SlideCounterText));
        }
    }

    /// <summary>
    /// Loading while progress text is set or the slot is queued, unless the load has failed. For
    /// example, progress "40%" with HasLoadFailed false gives true; the same progress after a
    /// failure gives false.
    /// </summary>
    public bool IsLoading => (LoadingProgress != null || IsQueuedForLoad) && !HasLoadFailed;
    /// <summary>
    /// Shown only once loading is over, no whole-load failure is set, and at least one slide
    /// failed.
    /// </summary>
    public bool IsShowingFailedIndicator => !HasLoadFailed && FailedSlideIndices is { Count: > 0 } && LoadingProgress == null && !IsQueuedForLoad;
    public bool IsOverlayVisible => IsLoading || IsShowingFailedIndicator;
    /// <summary>
    /// Indices are printed as stored, with no +1. For example, [2, 7] gives "Loaded with failed
    /// slides: 2, 7", while six failures give "Loaded with 6 failed slides".
    /// </summary>
    public string FailedSlidesLabel => FailedSlideIndices is { Count: > 0 }
        ? FailedSlideIndices.Count <= 5
            ? "Loaded with failed slides: " + string.Join(", ", FailedSlideIndices)
            : $"Loaded with {FailedSlideIndices.Count} failed slides"
        : "";

    /// <summary>
    /// File-backed types show the upper-cased extension, e.g. "clip.mp4" gives "MP4". The label is
    /// refreshed on Type and FilePath changes.
    /// </summary>
    public string TypeLabel => Type switch
    {
        InputType.ImageFolder => "FOLDER",
        InputType.SolidColour => "MONOGRAM",
        InputType.WebView => "WEB",
        InputType.Camera => "CAM",
        InputType.Image or InputType.Video or InputType.PowerPoint or InputType.Pdf or InputType.Audio => GetExtension(),
        _ => "",
    };
    public bool HasSpeakerNotes => !string.IsNullOrWhiteSpace(SpeakerNotesText);

    public bool CanWebViewZoomIn => WebViewZoomPercent < 300;
    public bool CanWebViewZoomOut => WebViewZoomPercent > 50;

    /// <summary>
    /// Fractional seconds are truncated, not rounded. For example, 59.9 gives "00:59" and 3725.8
    /// gives "01:02:05"; zero or negative gives "00:00".
    /// </summary>
    public string TimerDisplayText
    {
        get
        {
            var totalSeconds = (int)TimerRemainingSeconds;
            if (totalSeconds <= 0) return "00:00";
            if (totalSeconds >= 3600)
                return $"{totalSeconds / 3600:D2}:{(totalSeconds % 3600) / 60:D2}:{totalSeconds % 60:D2}";
            return $"{totalSeconds / 60:D2}:{totalSeconds % 60:D2}";
        }
    }

    /// <summary>
    /// Any mode other than CountUp is treated as counting down, which reaches zero at ≤ 0. CountUp
    /// needs a positive duration: with duration 300 and remaining 300 it is true, and with duration
    /// 0 it is never true.
    /// </summary>
    public bool TimerIsAtZero => TimerEnabled && (TimerMode == TimerMode.CountUp
        ? TimerDurationSeconds > 0 && TimerRemainingSeconds >= TimerDurationSeconds
        : TimerRemainingSeconds <= 0);

    /// <summary>
    /// Re-raised from the IsOccupied, IsLive, IsPreview, AudioEnabled and Type hooks, since each
    /// appears in this condition.
    /// </summary>
    public bool IsUnassignedWithAudio =>
        Type == InputType.WebView && IsOccupied && AudioEnabled && !IsLive && !IsPreview;

    /// <summary>
    /// The transform hooks only trace the new value; they neither validate it nor notify other
    /// properties.
    /// </summary>
    partial void OnShiftHChanged(double value)
    {
        Trace.WriteLine($"[TRANSFORM] Slot {SlotIndex + 1}.ShiftH set to {value:F1}");
    }

    partial void OnShiftVChanged(double value)
    {
        Trace.WriteLine($"[TRANSFORM] Slot {SlotIndex + 1}.ShiftV set to {value:F1}");
    }

    partial void OnFitModeChanged(SlotFitMode value)
    {
        Trace.WriteLine($"[TRANSFORM] Slot {SlotIndex + 1}.FitMode set to {value}");
    }

    partial void OnCropTopChanged(double value)
    {
        Trace.WriteLine($"[TRANSFORM] Slot {SlotIndex + 1}.CropTop set to {value:F1}");
    }

    partial void OnCropBottomChanged(double value)
    {
        Trace.WriteLine($"[TRANSFORM] Slot {SlotIndex + 1}.CropBottom set to {value:F1}");
    }

    partial void OnCropLeftChanged(double value)
    {
        Trace.WriteLine($"[TRANSFORM] Slot {SlotIndex + 1}.CropLeft set to {value:F1}");
    }

    partial void OnCropRightChanged(double value)
    {
        Trace.WriteLine($"[TRANSFORM] Slot {SlotIndex + 1}.CropRight set to {value:F1}");
    }

    partial void OnIsOccupiedChanged(bool value) => OnPropertyChanged(nameof(IsUnassignedWithAudio));

    /// <summary>
    /// The trace is written only for occupied web slots with audio. The "visible" message needs the
    /// slot to be neither live nor preview, which matches IsUnassignedWithAudio.
    /// </summary>
    partial void OnIsLiveChanged(bool value)
    {
        OnPropertyChanged(nameof(IsUnassignedWithAudio));
        if (Type == InputType.WebView && IsOccupied && AudioEnabled)
        {
            if (value)
                Trace.WriteLine($"[WEBVIEW] Tile audio warning hidden: slot={WebBrowserInstanceId}, reason=loaded to display");
            else if (!IsPreview)
                Trace.WriteLine($"[WEBVIEW] Tile audio warning visible: slot={WebBrowserInstanceId}, audioEnabled=True, IsLive=False, IsPreview={IsPreview}");
        }
    }

    partial void OnIsPreviewChanged(bool value)
    {
        OnPropertyChanged(nameof(IsUnassignedWithAudio));
        if (Type == InputType.WebView && IsOccupied && AudioEnabled)
        {
            if (value)
                Trace.WriteLine($"[WEBVIEW] Tile audio warning hidden: slot={WebBrowserInstanceId}, reason=loaded to preview");
            else if (!IsLive)
                Trace.WriteLine($"[WEBVIEW] Tile audio warning visible: slot={WebBrowserInstanceId}, audioEnabled=True, IsLive={IsLive}, IsPreview=False");
        }
    }

    /// <summary>
    /// IsUnassignedWithAudio is computed, so reading it right after raising the notification
    /// already reflects the new AudioEnabled value.
    /// </summary>
    partial void OnAudioEnabledChanged(bool value)
    {
        OnPropertyChanged(nameof(IsUnassignedWithAudio));
        if (Type == InputType.WebView && IsOccupied)
        {
            if (IsUnassignedWithAudio)
                Trace.WriteLine($"[WEBVIEW] Tile audio warning visible: slot={WebBrowserInstanceId}, audioEnabled={value}, IsLive={IsLive}, IsPreview={IsPreview}");
            else if (!value)
                Trace.WriteLine($"[WEBVIEW] Tile audio warning hidden: slot={WebBrowserInstanceId}, reason=muted");
        }
    }

    partial void OnTypeChanged(InputType value)
    {
        OnPropertyChanged(nameof(SlideCounterText));
        OnPropertyChanged(nameof(IsFolderVideoItem));
        OnPropertyChanged(nameof(TypeLabel));
        OnPropertyChanged(nameof(IsUnassignedWithAudio));
    }

    partial void OnFilePathChanged(string value) => OnPropertyChanged(nameof(TypeLabel));

    partial void OnMonogramSpacingChanged(double value)
    {
        Trace.WriteLine($"[MONOGRAM] Slot {SlotIndex + 1}.MonogramSpacing set to {value:F1}");
    }

    partial void OnMonogramBackgroundWhiteChanged(bool value)
    {
        Trace.WriteLine($"[MONOGRAM] Slot {SlotIndex + 1}.MonogramBackgroundWhite set to {value}");
    }

    /// <summary>
    /// The counter text and folder-video flag both read the index, so both are re-raised.
    /// </summary>
    partial void OnCurrentSlideIndexChanged(int value)
    {
        OnPropertyChanged(nameof(SlideCounterText));
        OnPropertyChanged(nameof(IsFolderVideoItem));
    }

    /// <summary>
    /// IsLoading, IsShowingFailedIndicator and IsOverlayVisible all read LoadingProgress,
    /// HasLoadFailed and IsQueuedForLoad. That is why each of those three hooks raises the same
    /// three properties.
    /// </summary>
    partial void OnLoadingProgressChanged(string? value)
    {
        OnPropertyChanged(nameof(IsLoading));
        OnPropertyChanged(nameof(IsShowingFailedIndicator));
        OnPropertyChanged(nameof(IsOverlayVisible));
    }

    partial void OnHasLoadFailedChanged(bool value)
    {
        OnPropertyChanged(nameof(IsLoading));
        OnPropertyChanged(nameof(IsShowingFailedIndicator));
        OnPropertyChanged(nameof(IsOverlayVisible));
    }

    partial void OnIsQueuedForLoadChanged(bool value)
    {
        OnPropertyChanged(nameof(IsLoading));
        OnPropertyChanged(nameof(IsShowingFailedIndicator));
        OnPropertyChanged(nameof(IsOverlayVisible));
    }

    partial void OnFailedSlideIndicesChanged(List<int> value)
    {
        OnPropertyChanged(nameof(FailedSlidesLabel));
        OnPropertyChanged(nameof(IsShowingFailedIndicator));
        OnPropertyChanged(nameof(IsOverlayVisible));
    }

    /// <summary>
    /// Seeds the duration only while it is still zero and the cached value is positive. For
    /// example, 125.4 sets VideoDurationSeconds to 125.4 and the text to "2:05". A later cached
    /// value never overwrites a known duration.
    /// </summary>
    partial void OnCachedVideoDurationSecondsChanged(double? value)
    {
        if (value is > 0 && VideoDurationSeconds == 0)
        {
            VideoDurationSeconds = value.Value;
            var ts = TimeSpan.FromSeconds(value.Value);
            VideoDurationText = $"{(int)ts.TotalMinutes}:{ts.Seconds:D2}";
        }
    }

    partial void OnIsMediaReadyChanged(bool value)
    {
        Trace.WriteLine($"[ME-STATE] IsMediaReady={value}: slot={SlotIndex + 1}");
    }

    partial void OnIsVideoPlayingChanged(bool value)
    {
        if (Type != InputType.Video && Type != InputType.ImageFolder && Type != InputType.Audio) return;
        Trace.WriteLine(
            $"[VTRACE] {DateTime.Now:HH:mm:ss.fff} | slot={SlotIndex + 1} | type={Type} | id=#{ActiveMediaElement?.GetHashCode():X} | IsVideoPlaying={value} | by={CallerChain()}");
    }

    /// <summary>
    /// While IsTimerUpdating is set, the method returns before touching the elapsed text or
    /// seeking. Updates made under that flag therefore neither refresh the text here nor move the
    /// player.
    /// </summary>
    partial void OnVideoPositionChanged(double value)
    {
        if (IsTimerUpdating) return;

        UpdateTimecodeText(value);
        // With no element attached, only the timecode text changes; no seek happens and SeekCount
        // stays the same.
        if (ActiveMediaElement is null) return;
        SeekCount++;
        Trace.WriteLine($"[VTRACE] {DateTime.Now:HH:mm:ss.fff} | slot={SlotIndex + 1} | type={Type} | id=#{ActiveMediaElement.GetHashCode():X} | SEEK(user-VideoPosition)" +
                        $" | posBefore={ActiveMediaElement.Position.TotalSeconds:F3}, seekTo={value:F3}" +
                        (value == 0 ? " | ***ZERO-SEEK***" : ""));
        // Assigning Position is the seek itself; the trace line above records the position before
        // it.
        ActiveMediaElement.Position = TimeSpan.FromSeconds(value);
        // Reports the write to VideoFailTraceService with the source label "VideoPosition-setter".
        DralaFen.App.Services.VideoFailTraceService.NotePositionWrite(ActiveMediaElement, "VideoPosition-setter", TimeSpan.FromSeconds(value));
    }

    /// <summary>
    /// Unlike the IsVideoPlaying trace, this one covers Video and ImageFolder slots but not Audio.
    /// </summary>
    partial void OnIsAutoAdvancingChanged(bool value)
    {
        if (Type != InputType.Video && Type != InputType.ImageFolder) return;
        Trace.WriteLine(
            $"[VTRACE] {DateTime.Now:HH:mm:ss.fff} | slot={SlotIndex + 1} | type={Type} | id=#{ActiveMediaElement?.GetHashCode():X} | IsAutoAdvancing={value} | by={CallerChain()}");
    }

    partial void OnWebViewZoomPercentChanged(double value)
    {
        OnPropertyChanged(nameof(CanWebViewZoomIn));
        OnPropertyChanged(nameof(CanWebViewZoomOut));
    }

    /// <summary>
    /// The timer hooks re-raise TimerIsAtZero because it reads TimerEnabled, TimerMode,
    /// TimerDurationSeconds and TimerRemainingSeconds.
    /// </summary>
    partial void OnTimerEnabledChanged(bool value) => OnPropertyChanged(nameof(TimerIsAtZero));
    partial void OnTimerModeChanged(TimerMode value) => OnPropertyChanged(nameof(TimerIsAtZero));
    partial void OnTimerDurationSecondsChanged(int value) => OnPropertyChanged(nameof(TimerIsAtZero));

    partial void OnTimerRemainingSecondsChanged(double value)
    {
        OnPropertyChanged(nameof(TimerDisplayText));
        OnPropertyChanged(nameof(TimerIsAtZero));
    }

    partial void OnSpeakerNotesTextChanged(string value) => OnPropertyChanged(nameof(HasSpeakerNotes));

    /// <summary>
    /// Negative positions show as 0:00. Minutes are not wrapped into hours, so 3725 s shows as
    /// "62:05". The duration text is refreshed only when a duration is known.
    /// </summary>
    private void UpdateTimecodeText(double positionSeconds)
    {
        var pos = TimeSpan.FromSeconds(positionSeconds > 0 ? positionSeconds : 0);
        VideoElapsedText = $"{(int)pos.TotalMinutes}:{pos.Seconds:D2}";
        if (VideoDurationSeconds > 0)
        {
            var dur = TimeSpan.FromSeconds(VideoDurationSeconds);
            VideoDurationText = $"{(int)dur.TotalMinutes}:{dur.Seconds:D2}";
        }
    }

    /// <summary>
    /// Falls back to 1.0 so the maximum is never zero while the duration is unknown.
    /// </summary>
    public double ScrubberMaximum => VideoDurationSeconds > 0 ? VideoDurationSeconds : 1.0;

    public string? SlideTempDirectory { get; set; }

    public List<MonogramLine>? MonogramLines { get; set; }

    /// <summary>
    /// Shown 1-based. For example, index 0 with 12 paths gives "Slide 1 / 12", and a null list
    /// shows "/ 0". Other types give an empty string.
    /// </summary>
    public string SlideCounterText => Type switch
    {
        InputType.ImageFolder => $"Image {CurrentSlideIndex + 1} / {SlideImagePaths?.Count ?? 0}",
        InputType.PowerPoint or InputType.Pdf => $"Slide {CurrentSlideIndex + 1} / {SlideImagePaths?.Count ?? 0}",
        _ => string.Empty,
    };

    /// <summary>
    /// For example, "deck.pptx" gives "PPTX". An empty path or a path with no extension gives "".
    /// </summary>
    private string GetExtension()
    {
        if (string.IsNullOrEmpty(FilePath)) return "";
        var ext = System.IO.Path.GetExtension(FilePath);
        return string.IsNullOrEmpty(ext) ? "" : ext.TrimStart('.').ToUpperInvariant();
    }

    /// <summary>
    /// Seek target for OnVideoPositionChanged and the id source in trace lines. It is a plain
    /// property, so assigning it raises nothing; NotifyFolderVideoItemChanged refreshes
    /// IsFolderVideoItem afterwards.
    /// </summary>
    public System.Windows.Controls.MediaElement? ActiveMediaElement { get; set; }

    /// <summary>
    /// True for a folder slot only while a MediaElement is attached, which is how this class tells
    /// a video item in a folder from an image.
    /// </summary>
    public bool IsFolderVideoItem => Type == InputType.ImageFolder && ActiveMediaElement != null;

    public Action? OnFolderVideoEnded { get; set; }

    public Action? OnMediaLoadFailed { get; set; }

    public System.Threading.CancellationTokenSource? LoadCts { get; set; }

    public string? CachedImagePath { get; set; }
    public BitmapSource? CachedImageBitmap { get; set; }

    public bool WebViewRecoveryHalted { get; set; }

    public int WebBrowserResolutionW { get; set; }
    public int WebBrowserResolutionH { get; set; }
    public double WebBrowserAspectRatio { get; set; }

    /// <summary>
    /// Call this after assigning or clearing ActiveMediaElement, since that property does not
    /// notify IsFolderVideoItem by itself.
    /// </summary>
    public void NotifyFolderVideoItemChanged() => OnPropertyChanged(nameof(IsFolderVideoItem));
}
