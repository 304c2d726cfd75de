/*
 * Sets up the main view model's session. The constructor creates and wires the slot, audio-level,
 * audio-output, volume-watch, status-bar, display and file services, copies in the shared
 * settings, subscribes to system display and power events, and opens the output window over the
 * shared media renderer. Two dispatcher timers then run background work: a 1-second poll that
 * latches once notifications stay loud for a hold period, and a 10-minute sweep that probes loaded
 * slots' files off the UI thread, then updates slot flags and shows dialogs on it. Sweep warnings
 * raised during a switch transition are held and shown once the switch ends. Multi-file import
 * sorts each path into a slot load or a rejection, then starts async HEIC and HEVC follow-up
 * checks.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using DralaFen.App.Models;
using DralaFen.App.Services;
using DralaFen.App.Views;

namespace DralaFen.App.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Order matters here: later services are built from earlier ones (the slot collection feeds
    /// AudioLevelService, the output service feeds VolumeWatchService), and the renderer's audience
    /// canvas size is set before the output window is created from that renderer.
    /// </summary>
    public MainViewModel(WallpaperService wallpaperService)
    {
        _wallpaperService = wallpaperService;
        _inputSlotService = new InputSlotService();
        _inputSlotService.ApplyLicensedSlotCap(LicensedCapacity.EffectiveMaxSlots);   // start-of-session cap
        // Each later cap change is pushed to the slot service, and IsTrialAtCap is raised so
        // bindings read it again.
        LicensedCapacity.EffectiveMaxSlotsChanged += () =>
        {
            _inputSlotService.ApplyLicensedSlotCap(LicensedCapacity.EffectiveMaxSlots);
            OnPropertyChanged(nameof(IsTrialAtCap));   // cap value changed → re-check
        };
        // AudioLevelService is handed the slot service's Slots collection, so it has to be created
        // after _inputSlotService.
        _audioLevelService = new AudioLevelService(_inputSlotService.Slots);
        // Read shared settings once.
        _appSettings = App.AppSettings;
        RealAudioLevelsEnabled = _appSettings.RealAudioLevels;
        HideEcoButton          = _appSettings.HideEcoButton;
        SwitchTransitionsEnabled = _appSettings.SwitchTransitionsEnabled;
        SelectedSwitchTransitionStyle = _appSettings.SwitchTransitionStyle;
        // _appSettingsLoaded becomes true only after all four stored settings are copied into
        // their properties.
        _appSettingsLoaded = true;
        // The gate is computed after RealAudioLevelsEnabled has its stored value; eco mode also
        // takes part in it.
        ApplyAudioLevelGate();
        // Live tile thumbnails start here when the stored setting has them on.
        SyncLiveThumbnails();
        _audioOutputService = new AudioOutputService();
        _audioOutputService.DevicesRefreshed += OnAudioOutputDevicesRefreshed;
        // The selection starts at the current default device; this happens before the baseline on
        // the next line is recorded.
        SyncSelectedAudioOutputDevice();
        _lastDefaultAudioOutputId = _audioOutputService.DefaultDevice?.Id;   // baseline for change detection (below)
        _volumeWatchService = new VolumeWatchService(_audioOutputService);
        // The volume-watch events are re-raised as this view model's own events, so the view
        // subscribes only here.
        _volumeWatchService.ToastRequested += () => VolumeToastRequested?.Invoke();
        _volumeWatchService.ToastResolved += () => VolumeToastResolved?.Invoke();
        StartNotificationSilenceWatch();
        StartFileAvailabilitySweep();
        _statusBarService = new StatusBarService(this);
        _displayService = new DisplayService();
        // Secondary count and topology are kept as baselines; _hasSecondaryDisplay is true when at
        // least one secondary exists, e.g. a count of 2 gives true and 0 gives false.
        _knownSecondaryCount = _displayService.SecondaryDisplayCount();
        _hasSecondaryDisplay = _knownSecondaryCount > 0;
        _currentTopology = _displayService.GetTopology();
        Trace.WriteLine($"[TOPOLOGY] Initial topology={_currentTopology}, secondaryCount={_knownSecondaryCount}");
        _audienceAspectRatio = _displayService.GetAudienceAspectRatio();
        _mediaRenderer.AudienceCanvasSize = _displayService.GetAudienceCanvasSize();
        Trace.WriteLine($"[ASPECT] Initial AudienceAspectRatio={_audienceAspectRatio:F4}, " +
            $"AudienceCanvasSize={_mediaRenderer.AudienceCanvasSize.Width}×{_mediaRenderer.AudienceCanvasSize.Height}");
        // Re-evaluate when the monitor arrangement changes (monitor added/removed, Win+P,
        // resolution, DPI).
        Microsoft.Win32.SystemEvents.DisplaySettingsChanged += OnDisplaySettingsChanged;
        // Resume-from-sleep hardening — see OnPowerModeChanged.
        Microsoft.Win32.SystemEvents.PowerModeChanged += OnPowerModeChanged;
        // The display dropdown is filled once, from the display service's list at construction
        // time.
        foreach (string d in _displayService.GetAvailableDisplays())
        {
            DisplayDropdownItems.Add(d);
        }
        // FileWatchService: observability for files going missing mid-show (drive unplugged,
        // deleted, moved).
        _fileWatchService = new FileWatchService();
        _fileWatchService.FileMissing += OnFileMissing;
        _fileLockService = new FileLockService();
        CefSharpService.AddressChanged += OnWebViewAddressChanged;
        CefSharpService.NavigationStateChanged += OnNavigationStateChanged;
        CefSharpService.RenderProcessCrashed += OnCefSharpRenderProcessCrashed;
        // The output window gets the same _mediaRenderer instance the panels and harness use, and
        // is shown before the first RefreshPanels.
        _outputWindow = new OutputWindow(_mediaRenderer);
        _outputWindow.Show();
        RefreshPanels();
        SetupDirtyTracking();
    }


    /// <summary>
    /// One renderer is shared by the output window, the preview rendering and the harness accessors
    /// below.
    /// </summary>
    private readonly MediaRendererService _mediaRenderer = new();
    private readonly Queue<string> _pptxLoadQueue = new();
    private readonly Dictionary<InputSlot, TaskCompletionSource> _pptxPresetTaskMap = new();
    private readonly HashSet<InputSlot> _slideReReads = new();
    private readonly PresetService _presetService = new();

    public ObservableCollection<string> DisplayDropdownItems { get; } = new();

    private readonly HashSet<InputSlot> _unavailableWarnSuppressed = new();   // "don't tell me about this one again", session only
    private readonly HashSet<InputSlot> _liveFailureToasted = new();
    private DateTime _lastAudioChangeAt = DateTime.MinValue;

    /// <summary>
    /// Video meters fall back to the snake animation whenever real levels are off or eco mode is
    /// on; e.g. real levels on with eco mode on still gives true. This is the exact inverse of the
    /// gate below, so meter style and measurement agree.
    /// </summary>
    public bool MeterUseSnakeForVideo => !RealAudioLevelsEnabled || IsEcoMode;

    private void ApplyAudioLevelGate()
    {
        // Levels are measured only when real levels are wanted and eco mode is off.
        _audioLevelService.Enabled = RealAudioLevelsEnabled && !IsEcoMode;
    }

    /// <summary>
    /// Only the eco-button and transition-enabled settings plus thumbnails are re-read;
    /// RealAudioLevels and the transition style keep their constructor values.
    /// </summary>
    public void ReloadSettingsFromStore()
    {
        HideEcoButton = _appSettings.HideEcoButton;
        SwitchTransitionsEnabled = _appSettings.SwitchTransitionsEnabled;
        SyncLiveThumbnails();
    }

    public void SyncLiveThumbnails()
    {
        // Configure gets a lambda, so the thumbnail service reads the current Slots each time it
        // asks rather than a snapshot.
        TileThumbnailService.Configure(() => Slots);
        TileThumbnailService.SetEnabled(_appSettings.LiveThumbnailsEnabled, null);
    }

    public ObservableCollection<AudioOutputDevice> AudioOutputDevices => _audioOutputService.Devices;

    /// <summary>The selected audio output's name, as the monitor toast names it.</summary>
    public string? CurrentAudioDevice => SelectedAudioOutputDevice?.FriendlyName;

    /// <summary>
    /// Runs on each device refresh: re-syncs the selection, then compares the new default's id
    /// against the last seen id to decide whether to record and announce a change.
    /// </summary>
    private void OnAudioOutputDevicesRefreshed(object? sender, EventArgs e)
    {
        SyncSelectedAudioOutputDevice();
        string? defaultId = _audioOutputService.DefaultDevice?.Id;
        // Only a change to a non-null, different id counts. Trace: baseline "A", refresh with
        // default "B" records the change and toasts, baseline becomes "B"; a refresh with no
        // default sets the baseline to null, so "B" returning later is announced again.
        if (defaultId != null && defaultId != _lastDefaultAudioOutputId)
        {
            RecordAudioDefaultChange(_audioOutputService.DefaultDevice!.FriendlyName);
            // With a monitor-toast window open the change is still recorded but no separate audio
            // toast is raised.
            if (MonitorToastWindowOpen)
                SoundTraceService.Log("AUDIOTOAST suppressed — '" + _audioOutputService.DefaultDevice.FriendlyName
                    + "' withheld because a monitor-toast window is open; the combined monitor toast reports this change. NOT lost.");
            else
                AudioOutputChangedToastRequested?.Invoke(_audioOutputService.DefaultDevice.FriendlyName);
        }
        // The baseline is updated on every refresh, including to null.
        _lastDefaultAudioOutputId = defaultId;
    }

    private void SyncSelectedAudioOutputDevice()
    {
        // The flag is set only around this assignment, so the selection change made here can be
        // told apart from one the operator makes.
        _suppressAudioOutputSelection = true;
        SelectedAudioOutputDevice = _audioOutputService.DefaultDevice;
        _suppressAudioOutputSelection = false;
    }

    public void ShutdownAudioOutput()
    {
        // The volume watcher is disposed before the output service it was built on.
        _volumeWatchService.Dispose();
        _audioOutputService.Dispose();
    }

    public void NotifyVolumeToastLeftScreen(string via)
    {
        _volumeWatchService.NotifyToastLeftScreen(via);
    }

    private void StartNotificationSilenceWatch()
    {
        // One tick per second; the poll runs until the fire-once latch below trips.
        _notificationSilencePoll = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _notificationSilencePoll.Tick += OnNotificationSilencePollTick;
        _notificationSilencePoll.Start();
    }

    private void OnNotificationSilencePollTick(object? sender, EventArgs e)
    {
        // After the latch, any tick still queued returns without reading state.
        if (_notificationToastFired) return;
        QuietHoursState state = NotificationSilenceService.ReadQuietHoursState(out uint _);
        SoundTraceService.LogQuietHours(state, _notificationToastFired, "1s poll");
        // Any state other than Loud clears the start mark, so loudness must last unbroken: loud
        // for several ticks then one quiet tick starts the count again from zero.
        if (state != QuietHoursState.Loud)
        {
            _notificationLoudSince = null;
            return;
        }
        // ??= keeps the time of the first loud tick in the current run and leaves it alone on
        // later loud ticks.
        _notificationLoudSince ??= DateTime.UtcNow;
        // Fires on the first tick whose elapsed time since that first loud tick reaches
        // NotificationLoudHold.
        if (DateTime.UtcNow - _notificationLoudSince < NotificationLoudHold) return;   // not loud long enough yet
        // Latching stops the timer and unsubscribes the handler, so this request is raised at most
        // once per session.
        _notificationToastFired = true;
        _notificationSilencePoll.Stop();
        _notificationSilencePoll.Tick -= OnNotificationSilencePollTick;
        Trace.WriteLine("[NOTIF] Notifications loud >5s — silence toast requested (fire-once)");
        SoundTraceService.ToastFired = true;
        SoundTraceService.PollStopped = true;
        SoundTraceService.Log("QUIETHOURS LATCH FIRED — toast requested; the 1 s poll is now STOPPED and unsubscribed for the rest of this session. Later quiet↔loud transitions are NOT observed.");
        NotificationSilenceToastRequested?.Invoke();
    }

    // Harness surface: the exact renderer the Update* methods use.
    internal MediaRendererService HarnessRenderer => _mediaRenderer;
    /// <summary>
    /// Exposes the same web browser sizing the live path computes, for harness checks.
    /// </summary>
    internal (int w, int h) HarnessWebDims() => ComputeWebBrowserDimensions();

    // Live-output mirroring for a harness panel; null otherwise, so every mirror is a no-op.
    internal OutputWindow HarnessMirror { get; set; }
    /// <summary>
    /// A mirror failure is caught and logged here, so it never reaches the caller that is updating
    /// live output.
    /// </summary>
    private void MirrorToHarness(Action<OutputWindow> push)
    {
        OutputWindow h = HarnessMirror;
        if (h == null) return;
        try { push(h); }
        catch (Exception ex) { Trace.WriteLine("[ASPECTSIM] Mirror push failed (live output unaffected): " + ex.Message); }
    }

    /// <summary>
    /// Refreshes program content, then gives the preview a warm MediaElement when one can be
    /// reused, else renders the preview slot fresh.
    /// </summary>
    internal void HarnessRefreshPanels()
    {
        UpdateProgramContent();
        InputSlot pv = PreviewSlot;
        if (pv != null)
        {
            bool reused = TryReuseWarmMe(pv, out MediaElement? warmPv);
            PreviewContent = reused ? warmPv! : _mediaRenderer.RenderSlot(pv);
        }
    }
    internal void HarnessResizeWebBrowsers() => ResizeWebBrowsersToAudience("aspect harness");

    public bool IsSwitchInFlight { get; private set; }
    /// <summary>
    /// Clearing the flag is what releases sweep warnings held during the transition.
    /// </summary>
    private void SetSwitchInFlight(bool value)
    {
        IsSwitchInFlight = value;
        if (!value) FlushPendingUnavailableWarnings();   // held warnings show at the switch end
    }

    private void StartFileAvailabilitySweep()
    {
        _fileSweepTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(10) };
        // The returned task is discarded; RunFileSweepAsync catches and logs its own exceptions.
        _fileSweepTimer.Tick += (_, _) => _ = RunFileSweepAsync();
        _fileSweepTimer.Start();
    }

    // Unavailable-input sweep. Every 10 min: probe each loaded slot's file and its next
    // looping slideshow images, show one "Input N isn't available" dialog per slot
    // (Remove Input / Don't tell me again), and reload files that came back.
    private async Task RunFileSweepAsync()
    {
        // The in-flight flag stops overlapping sweeps; the finally block clears it on every exit,
        // including the early returns.
        if (_fileSweepInFlight || IsPresetLoading) return;   // preset load in progress
        _fileSweepInFlight = true;
        try
        {
            var items = new List<(InputSlot Slot, string Path, List<string> Paths, bool Missing, InputType Type)>();
            foreach (InputSlot s in Slots)
            {
                // Empty slots and slots that already failed to load are not probed.
                if (!s.IsOccupied || s.HasLoadFailed) continue;   // failed or empty
                if (s.Type is InputType.PowerPoint or InputType.Pdf or InputType.ImageFolder or InputType.Image or InputType.Video or InputType.Audio)
                {
                    var paths = new List<string>();
                    if (s.Type == InputType.ImageFolder && s.SlideImagePaths is { Count: > 0 } slides)
                    {
                        // The index is clamped and the window wraps: with 5 slides, current index
                        // 3 and a look-ahead of 2, the probed paths are slides 3, 4 and 0. The
                        // count is capped at the slide count, so nothing is probed twice.
                        int i0 = Math.Clamp(s.CurrentSlideIndex, 0, slides.Count - 1);
                        for (int k = 0; k <= FolderProbeAhead && k < slides.Count; k++)
                            paths.Add(slides[(i0 + k) % slides.Count]);
                    }
                    items.Add((s, s.FilePath, paths, s.IsMissingFile, s.Type));
                }
            }
            if (items.Count == 0) return;
            // Probe + evaluate off the UI thread; Slot objects are touched ONLY on the UI thread below.
            var results = await Task.Run(() => items.Select(it => (
                it.Slot, it.Type, Missing: it.Missing,
                State: CloudFileService.Probe(it.Path),
                Cloud: it.Paths.Where(CloudFileService.IsOnlineOnly).ToList()))
                .ToList());
            var warnings = new List<UnavailableWarning>();
            foreach (var r in results)
            {
                InputSlot s = r.Slot;
                // A slot may have been closed while the probe ran.
                if (!s.IsOccupied) continue;
                // Images and videos keep playing without their source, so they get a warning but
                // IsMissingFile is not set for them.
                bool playsWithoutSource = r.Type is InputType.Image or InputType.Video;
                switch (r.State)
                {
                    case FileState.Missing:
                        if (playsWithoutSource)
                            warnings.Add(new UnavailableWarning(s,
                                "its source file can't be found — the show still plays, but it won't load next time",
                                new List<string>()));
                        else
                        {
                            // The flag change and trace happen only on the first sweep that finds
                            // the file gone; later sweeps only repeat the warning.
                            if (!s.IsMissingFile)
                            {
                                s.IsMissingFile = true;
                                s.IsCloudOnly = false;   // was cloud, now gone
                                Trace.WriteLine($"[CLOUD] Sweep: input {s.SlotIndex + 1} file MISSING (drive removed / deleted): '{s.FilePath}'");
                            }
                            warnings.Add(new UnavailableWarning(s,
                                "its file can't be found (deleted, or its drive was removed)",
                                new List<string>()));
                        }
                        break;
                    case FileState.OnlineOnly:
                        if (s.IsMissingFile) break;  // gone file wins a mixed state
                        if (!s.IsCloudOnly) Trace.WriteLine($"[CLOUD] Sweep: input {s.SlotIndex + 1} went ONLINE-ONLY: '{s.FilePath}'");
                        s.IsCloudOnly = true;
                        warnings.Add(new UnavailableWarning(s,
                            playsWithoutSource ? "its source file is stored online — the show still plays, but it won't load next time"
                                : "it's stored online and isn't on this computer",
                            s.FilePath == null ? new List<string>() : new List<string> { s.FilePath }));
                        break;
                    case FileState.Local:
                        // The main file is local but some upcoming slideshow images are
                        // online-only; the warning lists exactly those paths. Only image folders
                        // can produce a non-empty list here.
                        if (r.Cloud.Count > 0)
                        {
                            s.IsCloudOnly = true;
                            warnings.Add(new UnavailableWarning(s,
                                "some of its upcoming files are stored online and aren't on this computer", r.Cloud));
                        }
                        else
                        {
                            // A fully local slot clears the cloud flag and, if it was marked
                            // missing, is reloaded from its stored path.
                            s.IsCloudOnly = false;
                            if (s.IsMissingFile)
                            {
                                Trace.WriteLine($"[CLOUD] Sweep: input {s.SlotIndex + 1} is back — reloading: '{s.FilePath}'");
                                ReloadMissingSlot(s, s.FilePath);
                            }
                        }
                        break;
                }
            }
            // Honor "don't tell me about this one again" (session-scoped).
            List<UnavailableWarning> warnToShow = warnings.Where(w => !_unavailableWarnSuppressed.Contains(w.Slot)).ToList();
            if (warnToShow.Count == 0) return;
            if (IsSwitchInFlight)
            {
                Trace.WriteLine($"[CLOUD] Sweep: {warnToShow.Count} warning(s) held — switch transition in flight");
                // The held list replaces any earlier held list rather than adding to it.
                _pendingUnavailableWarnings = warnToShow;   // shown one-by-one at the next switch's end
                return;
            }
            // Dialogs are modal, so this await chain stays in flight until the operator has
            // dismissed them all, and no new sweep starts meanwhile.
            ShowUnavailableWarnings(warnToShow);
        }
        catch (Exception ex)
        {
            // Failures are logged and swallowed, since nothing awaits the sweep task.
            Trace.WriteLine($"[CLOUD] Sweep failed (non-fatal): {ex.GetType().Name}: {ex.Message}");
        }
        finally { _fileSweepInFlight = false; }
    }
    private void FlushPendingUnavailableWarnings()   // runs as the switch transition ends
    {
        // The field is taken and cleared before dispatching, so a second flush before the first
        // runs shows nothing twice.
        List<MainViewModel.UnavailableWarning> pending = _pendingUnavailableWarnings;
        if (pending == null) return;
        _pendingUnavailableWarnings = null;
        // BeginInvoke, not Dispatcher.Invoke: deferred so it lands at the app's top-level message pump.
        Application.Current?.Dispatcher.BeginInvoke((Action)(() =>
            ShowUnavailableWarnings(pending.Where(w => !_unavailableWarnSuppressed.Contains(w.Slot)).ToList())));
    }
    private void ShowUnavailableWarnings(List<UnavailableWarning> warnings)
    {
        foreach (UnavailableWarning w in warnings)   // one dialog at a time, strictly sequential
        {
            if (w.Slot.IsOccupied && Slots.Contains(w.Slot))   // slot may have been closed between sweep and display
            {
                var dlg = new InputUnavailableDialog(w.Slot.SlotIndex + 1, w.Slot.DisplayName, w.Reason, w.Paths)
                    { Owner = Application.Current.MainWindow };
                dlg.ShowDialog();
                // Suppression is kept per slot object for this session, and is recorded even when
                // the same dialog also asks for removal.
                if (dlg.SuppressRequested) _unavailableWarnSuppressed.Add(w.Slot);
                if (dlg.RemoveRequested && Slots.Contains(w.Slot))
                {
                    Trace.WriteLine($"[CLOUD] Operator removed unavailable input {w.Slot.SlotIndex + 1} ('{w.Slot.DisplayName}')");
                    // CloseSlotCommand takes the slot index, not the slot.
                    CloseSlotCommand.Execute(w.Slot.SlotIndex);
                }
            }
        }
    }
    public void ImportMultipleFiles(string[] filePaths)
    {
        // loaded counts accepted paths, rejected counts only full-rack refusals; unsupported files
        // go to rejectedNames instead.
        int loaded = 0, rejected = 0;
        var rejectedNames = new List<string>();
        // Pass 2: async codec/extension checks after occupying each failed/video slot.
        var heicEligible = new List<InputSlot>();
        var hevcEligible = new List<InputSlot>();
        var cloudOnlyImportPaths = new List<string>();

        foreach (var path in filePaths)
        {
            // Folders go through the directory enumerator — GetFileName is null for a folder path.
            if (Directory.Exists(path))
            {
                // A folder takes a slot only when one is free; it bypasses the type, cloud and
                // codec checks used for files.
                if (!_inputSlotService.GetNextFreeSlot().HasValue)
                    rejected++;   // full rack
                else
                {
                    OccupyAndWatch(Path.GetFileName(path), InputType.ImageFolder, path);   // folder path for live slideshow reload
                    loaded++;
                }
                continue;
            }
            var type = DetermineTypeFromExtension(path);
            if (type == InputType.Unknown)
            {
                string ext = Path.GetExtension(path).ToLowerInvariant();
                // The reason suffix depends on the extension: "clip.webm" becomes "clip.webm —
                // video format not supported — convert to MP4.", while an unlisted extension gets
                // " (unsupported type)".
                string why = ext is ".ogg" or ".opus"
                    ? " — OGG/Opus audio isn't supported — convert to MP3/WAV/M4A/AAC/WMA/FLAC."
                    : ext is ".webm" or ".mpg" or ".mpeg" or ".flv"
                        ? " — video format not supported — convert to MP4."
                        : " (unsupported type)";
                rejectedNames.Add(Path.GetFileName(path) + why);
            }
            else if (CloudFileService.IsOnlineOnly(path))
            {
                Trace.WriteLine($"[CLOUD] Import blocked — file is online-only: '{path}'");
                cloudOnlyImportPaths.Add(path);
            }
            else if (!_inputSlotService.GetNextFreeSlot().HasValue)
            {
                rejected++;   // full rack
            }
            else
            {
                // PPTX and PDF each queue / own their load flow (they never return a slot synchronously).
                if (type == InputType.PowerPoint)
                    QueuePptxLoad(path);
                else if (type == InputType.Pdf)
                    LoadPdfFile(path);
                else
                {
                    // Images that already failed to load go to the HEIC check; every video that
                    // got a slot goes to the HEVC probe.
                    InputSlot? newSlot = OccupyAndWatch(Path.GetFileName(path), type, path);
                    if (type == InputType.Image && newSlot != null && newSlot.HasLoadFailed)
                        heicEligible.Add(newSlot);
                    else if (type == InputType.Video && newSlot != null)
                        hevcEligible.Add(newSlot);
                }
                // PowerPoint and PDF paths count as loaded here even though their slots are filled
                // later by their own flows.
                loaded++;
            }
        }
        // The cap notice covers only full-rack refusals and is skipped during a preset load.
        if (rejected > 0 && !IsPresetLoading)
            InputCapReached?.Invoke();   // slot-full notice (skipped during preset load)
        // The summary appears only when some file had an unsupported type; a full rack alone gives
        // just the cap notice.
        if (rejectedNames.Count > 0)
            MessageDialogs.ImportSummary(Application.Current.MainWindow, loaded, rejectedNames);
        if (cloudOnlyImportPaths.Count > 0)
            CloudFilesDialog.ShowForFiles(Application.Current.MainWindow, cloudOnlyImportPaths);
        if (heicEligible.Count > 0)
        {
            // Fire async check.
            _ = ShowHeicExtensionsModalAsync(heicEligible, isVideo: false);
        }
        if (hevcEligible.Count > 0)
        {
            _ = CheckAndFlagHevcVideosAsync(hevcEligible);
        }
    }

    private async Task CheckAndFlagHevcVideosAsync(List<InputSlot> candidates)
    {
        // When failure is forced, the install check is skipped and every eligible candidate below
        // is flagged without probing.
        bool forced = MediaRendererService.IsVideoFailForced();
        if (!forced)
        {
            // Skip the per-file native probe when the HEVC family is already installed.
            var status = await HeicExtensionDetectionService.CheckInstalledAsync();
            // With the HEVC extension installed, no file is probed and nothing is flagged.
            if (status.HevcInstalled) return;
        }

        var hadHevcFailure = new List<InputSlot>();
        foreach (var s in candidates)
        {
            // A slot that already failed keeps its existing failure message.
            if (s.HasLoadFailed) continue;   // already failed for another reason — leave as-is
            if (string.IsNullOrEmpty(s.FilePath)) continue;
            // Each flagged slot is marked as an HEVC codec failure with a fixed message, then
            // collected for one shared extensions dialog.
            if (forced || VideoCodecProbeService.IsLikelyHevc(s.FilePath))
            {
                s.IsHevcCodecFailure = true;
                s.LoadFailureMessage = "This video needs the HEVC Video Extensions to play";
                s.HasLoadFailed = true;
                hadHevcFailure.Add(s);
            }
        }
        if (hadHevcFailure.Count > 0)
        {
            _ = ShowHeicExtensionsModalAsync(hadHevcFailure, isVideo: true);
        }
    }
}
