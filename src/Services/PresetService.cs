/*
 * Saves the show as indented JSON and rebuilds it from such a file. Saving copies each occupied
 * slot into a PresetSlot, using per-type rules for which fields get written. Applying closes every
 * slot and sets IsFtbActive if a display is active. It then re-adds each saved input through the
 * view model, copies its settings back with Restore, and loads program and preview. Folder scans
 * and deck loads finish later: their continuations share the `reported` flag, which decides
 * whether a change or skip goes into the returned lists or straight to the view model.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using DralaFen.App.Models;
using DralaFen.App.ViewModels;

namespace DralaFen.App.Services;

/// <summary>
/// Saves the show to a .vids file (JSON of <see cref="Preset"/>) and restores it. Fields this
/// build does not know ride along in each object's Extra, so a load-and-save keeps them.
/// Restoring goes through the view model's …ForPreset helpers, so each input is built the same
/// way as when the operator adds it.
/// </summary>
public class PresetService
{
    /// <summary>
    /// One options instance serves both save and load; WriteIndented affects only writing.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>
    /// How long a load waits for folder scans and slide exports before it reports. Anything
    /// finishing later is reported by itself (<see cref="MainViewModel.NotifyContentChanged"/>,
    /// <see cref="MainViewModel.NotifyDeferredLoadSkipped"/>).
    /// </summary>
    private static readonly TimeSpan PendingLoadWait = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Only occupied slots are written, each keeping its own SlotIndex, so a show with slots 0 and
    /// 3 filled stores two entries numbered 0 and 3.
    /// </summary>
    public Preset CaptureFromCurrentState(MainViewModel vm)
    {
        // Extra carries back the unknown top-level fields of the document last loaded.
        var preset = new Preset
        {
            Version = Preset.SupportedSchemaVersion,
            AppVersion = BuildInfo.Version,
            SavedAt = DateTime.Now,
            Extra = vm.LoadedDocumentUnknownFields,
        };
        foreach (var s in vm.Slots.Where(s => s.IsOccupied))
            preset.Slots.Add(Capture(s));
        return preset;
    }

    /// <summary>
    /// Per-type fields are gated: colour and canvas size only for SolidColour, with Color written
    /// as empty and the canvas as 0 otherwise. Slide count is kept only for PowerPoint and Pdf,
    /// bare file names only for ImageFolder (CompareFolder uses these later), backend only for
    /// Camera, and URL only for WebView.
    /// </summary>
    private static PresetSlot Capture(InputSlot s) => new()
    {
        SlotId = s.SlotId,
        SlotIndex = s.SlotIndex,
        Type = s.Type.ToString(),
        DisplayName = s.DisplayName,
        FilePath = string.IsNullOrEmpty(s.FilePath) ? null : s.FilePath,
        Color = s.Type == InputType.SolidColour ? s.SolidColourHex : string.Empty,
        SolidColourHex = s.Type == InputType.SolidColour ? s.SolidColourHex : null,
        // The older parallel lists are written beside the full line data for builds that read only them.
        MonogramLines = s.MonogramLines?.Select(l => l.Text).ToList(),
        MonogramFonts = s.MonogramLines?.Select(l => l.FontFamily).ToList(),
        MonogramLineData = s.MonogramLines,
        MonogramDesignCanvasW = s.Type == InputType.SolidColour ? s.MonogramDesignCanvas.W : 0,
        MonogramDesignCanvasH = s.Type == InputType.SolidColour ? s.MonogramDesignCanvas.H : 0,
        BackgroundFillHex = s.BackgroundFillHex,
        MonogramSpacing = s.MonogramSpacing,
        MonogramBackgroundWhite = s.MonogramBackgroundWhite,
        ShiftH = s.ShiftH,
        ShiftV = s.ShiftV,
        Rotate = s.Rotate,
        CropTop = s.CropTop,
        CropBottom = s.CropBottom,
        CropLeft = s.CropLeft,
        CropRight = s.CropRight,
        Zoom = s.Zoom,
        ZoomH = s.ZoomH,
        ZoomV = s.ZoomV,
        FitMode = s.FitMode.ToString(),
        LoopEnabled = s.LoopEnabled,
        AudioEnabled = s.AudioEnabled,
        CurrentSlideIndex = s.CurrentSlideIndex,
        IsLive = s.IsLive,
        IsPreview = s.IsPreview,
        SavedSlideCount = s.Type is InputType.PowerPoint or InputType.Pdf ? s.SlideImagePaths?.Count : null,
        SavedFileNames = s.Type == InputType.ImageFolder ? s.SlideImagePaths?.Select(p => Path.GetFileName(p)).ToList() : null,
        RecoveredVideoDurationSeconds = s.CachedVideoDurationSeconds,
        RecoveredVideoFrameRate = s.CachedVideoFrameRate,
        CameraDevicePath = s.CameraDevicePath,
        CameraBackend = s.Type == InputType.Camera ? s.CameraBackend.ToString() : null,
        CameraDeviceName = s.CameraDeviceName,
        CameraFormatLabel = s.CameraFormatLabel,
        CameraAudioEndpointId = s.CameraAudioEndpointId,
        CameraAudioDeviceName = s.CameraAudioDeviceName,
        WebViewUrl = s.Type == InputType.WebView ? s.WebViewUrl : null,
        WebBrowserResolutionW = s.WebBrowserResolutionW,
        WebBrowserResolutionH = s.WebBrowserResolutionH,
        WebViewZoomPercent = s.WebViewZoomPercent,
        TimerEnabled = s.TimerEnabled,
        TimerDurationSeconds = s.TimerDurationSeconds,
        TimerRemainingSeconds = s.TimerRemainingSeconds,
        TimerIsPaused = s.TimerIsPaused,
        TimerPositionXPercent = s.TimerPositionXPercent,
        TimerPositionYPercent = s.TimerPositionYPercent,
        UseFadeTransition = s.UseFadeTransition,
        AutoAdvanceSeconds = s.AutoAdvanceSeconds,
        TimerMode = s.TimerMode.ToString(),
        TimerTextColor = s.TimerTextColor,
        TimerFontSizePercent = s.TimerFontSizePercent,
        TimerFontFamily = s.TimerFontFamily,
        SpeakerNotesText = s.SpeakerNotesText,
        SpeakerNotesFontFamily = s.SpeakerNotesFontFamily,
        SpeakerNotesFontSizePercent = s.SpeakerNotesFontSizePercent,
        SpeakerNotesPositionYPercent = s.SpeakerNotesPositionYPercent,
        SpeakerNotesPositionXPercent = s.SpeakerNotesPositionXPercent,
        Extra = s.UnknownFields,
    };

    /// <summary>
    /// Overwrites any existing file; write errors reach the caller.
    /// </summary>
    public void SaveToFile(Preset preset, string filePath) =>
        File.WriteAllText(filePath, JsonSerializer.Serialize(preset, JsonOptions));

    /// <summary>The show in the file; null when the file holds a JSON null. Throws when it is not a show.</summary>
    public Preset? LoadFromFile(string filePath) =>
        JsonSerializer.Deserialize<Preset>(File.ReadAllText(filePath), JsonOptions);

    /// <summary>
    /// Replaces the current show with <paramref name="preset"/>. Returns the inputs whose content
    /// changed since the show was saved and the inputs that could not be brought back.
    /// </summary>
    public async Task<(List<ContentChangeInfo> changes, List<SkippedInputInfo> skipped)> ApplyPresetToCurrentState(
        Preset preset, MainViewModel vm)
    {
        // Both lists are filled by the loop and by continuations that finish before the wait below
        // ends.
        var changes = new List<ContentChangeInfo>();
        var skipped = new List<SkippedInputInfo>();

        // Walking from the last index down keeps the lower indices valid if closing a slot removes
        // it from Slots.
        for (int i = vm.Slots.Count - 1; i >= 0; i--)
            if (vm.Slots[i].IsOccupied)
                vm.CloseSlotCommand.Execute(i);

        // The audience must not watch the show being rebuilt.
        bool raisedFtb = vm.IsDisplayActive && !vm.IsFtbActive;
        // Only a raise made here is reported at the end; IsFtbActive is never lowered by this
        // method.
        if (raisedFtb)
            vm.IsFtbActive = true;

        // Slide decks and folders finish loading after their slot exists; each check reports
        // into the lists while the load is still reporting, and by itself after that.
        bool reported = false;
        // Check schedules its report on the captured synchronization context, so this method must
        // start on a thread that has one, such as the UI thread.
        var pending = new List<Task>();
        // The continuation reads `reported` when it runs, not when it is scheduled, so a load that
        // ends after the wait gets late = true.
        void Check(Task loading, Action<bool> report) =>
            pending.Add(loading.ContinueWith(_ => report(reported), TaskScheduler.FromCurrentSynchronizationContext()));

        // Cameras are enumerated at most once per apply, and only if a camera input is saved.
        List<CameraDeviceInfo>? cameras = null;
        // The first saved slot marked live wins; a slot marked both live and preview counts only
        // as live.
        InputSlot? live = null, preview = null;
        // Inputs are re-added in saved index order, with the view model choosing where each new
        // slot goes.
        foreach (var ps in preset.Slots.OrderBy(p => p.SlotIndex))
        {
            // An unrecognised type name becomes Unknown and falls to the default case, which skips
            // it.
            var type = Enum.TryParse(ps.Type, out InputType t) ? t : InputType.Unknown;
            // With no display name, the file name is used; with neither, the name is empty.
            string name = string.IsNullOrEmpty(ps.DisplayName) ? Path.GetFileName(ps.FilePath ?? "") : ps.DisplayName;
            SkippedInputInfo Skip(string reason, bool capacity = false) =>
                new(ps.SlotIndex, Path.GetFileName(ps.FilePath ?? ""), name, Type: type) { Reason = reason, IsCapacity = capacity };

            // The cap is checked before each input, so once it is reached every remaining saved
            // input is listed as a capacity skip.
            if (vm.IsAtInputCap)
            {
                skipped.Add(Skip("the show has more inputs than this licence allows", capacity: true));
                continue;
            }

            InputSlot? slot;
            switch (type)
            {
                case InputType.Image or InputType.Video or InputType.Audio or InputType.Pdf
                    or InputType.PowerPoint or InputType.ImageFolder:
                {
                    var path = ps.FilePath ?? "";
                    // A missing file still gets a placeholder slot that is restored like any
                    // other; a file that is only online is skipped without a slot.
                    var state = CloudFileService.Probe(path);
                    if (state == FileState.Missing)
                    {
                        slot = vm.ImportMissingSlot(name, type, path);
                        break;
                    }
                    if (state == FileState.OnlineOnly)
                    {
                        skipped.Add(Skip(MainViewModel.UnavailableReasons.FileOnline));
                        continue;
                    }
                    // Folders and decks return their loading task; the comparison runs only when
                    // the slot exists, and for folders only when file names were saved.
                    if (type == InputType.ImageFolder)
                    {
                        var (folder, scan) = vm.ImportFolderForPreset(path);
                        slot = folder;
                        if (folder != null && ps.SavedFileNames != null)
                            Check(scan, late => CompareFolder(vm, folder, ps.SavedFileNames, changes, late));
                    }
                    else if (type == InputType.PowerPoint)
                    {
                        var (deck, load) = vm.ImportPptxForPreset(path);
                        slot = deck;
                        if (deck != null)
                            Check(load, late => CompareDeck(vm, deck, ps.SavedSlideCount, changes, skipped, late));
                    }
                    else
                    {
                        // Other file types go through the ordinary import, and the last slot is
                        // taken as the new one only if the slot count grew.
                        int before = vm.Slots.Count;
                        vm.ImportMultipleFiles(new[] { path });
                        slot = vm.Slots.Count > before ? vm.Slots[^1] : null;
                    }
                    break;
                }
                case InputType.WebView:
                    slot = vm.AddWebBrowserInputForPreset();
                    break;
                case InputType.Camera:
                {
                    cameras ??= CameraDeviceService.Enumerate().ToList();
                    // A camera is matched by device path first, then by name, both
                    // case-insensitively; with no match, the saved path and name are passed on
                    // with no resolved device.
                    var resolved = cameras.FirstOrDefault(c => !string.IsNullOrEmpty(ps.CameraDevicePath)
                            && string.Equals(c.DevicePath, ps.CameraDevicePath, StringComparison.OrdinalIgnoreCase))
                        ?? cameras.FirstOrDefault(c => !string.IsNullOrEmpty(ps.CameraDeviceName)
                            && string.Equals(c.Name, ps.CameraDeviceName, StringComparison.OrdinalIgnoreCase));
                    // An unparseable backend falls back to the enum's default value.
                    var backend = Enum.TryParse(ps.CameraBackend, out CameraBackend b) ? b : default;
                    slot = vm.AddCameraInputForPreset(resolved?.DevicePath ?? ps.CameraDevicePath ?? "", backend,
                        resolved?.Name ?? ps.CameraDeviceName ?? name, ResolveAudioEndpoint(ps),
                        ps.CameraAudioDeviceName, resolved, ps.CameraFormatLabel);
                    break;
                }
                case InputType.SolidColour:
                {
                    int before = vm.Slots.Count;
                    // SolidColourHex wins, then Color, then black; a file with only Color
                    // "#FF0000" restores red.
                    string hex = ps.SolidColourHex ?? (string.IsNullOrEmpty(ps.Color) ? "#000000" : ps.Color);
                    vm.AddSolidColourCommand.Execute(new AddColourArgs(hex, MonogramLinesOf(ps),
                        (ps.MonogramDesignCanvasW, ps.MonogramDesignCanvasH)));
                    slot = vm.Slots.Count > before ? vm.Slots[^1] : null;
                    break;
                }
                default:
                    // Reached by Unknown and any type not listed above.
                    skipped.Add(Skip($"this version of DralaFen can't show a \"{ps.Type}\" input"));
                    continue;
            }

            if (slot is null)
            {
                skipped.Add(Skip("it couldn't be added"));
                continue;
            }
            // Settings are restored only after the slot exists, so they override whatever the add
            // set up.
            Restore(slot, ps, name);
            if (ps.IsLive) live ??= slot;
            else if (ps.IsPreview) preview ??= slot;
        }

        // Program and preview are loaded only after every input has been added, program first.
        if (live != null) vm.LoadProgramCommand.Execute(live.SlotIndex);
        if (preview != null) vm.LoadPreviewCommand.Execute(preview.SlotIndex);

        // Waits at most PendingLoadWait; WhenAny does not rethrow a faulted load.
        if (pending.Count > 0)
            await Task.WhenAny(Task.WhenAll(pending), Task.Delay(PendingLoadWait));
        // From here on, continuations still running report through the view model's notify methods
        // instead of the returned lists.
        reported = true;

        if (raisedFtb)
            vm.NotifyPresetLoadRaisedFtb();
        Trace.WriteLine($"[PRESET] Applied: {vm.Slots.Count} input(s) restored, {skipped.Count} skipped, " +
            $"{changes.Count} changed, {pending.Count(p => !p.IsCompleted)} still loading");
        return (changes, skipped);
    }

    /// <summary>Puts a restored slot's saved settings back on it.</summary>
    private static void Restore(InputSlot slot, PresetSlot ps, string name)
    {
        // The saved SlotId and unknown fields replace those the add gave the slot.
        slot.SlotId = ps.SlotId;
        slot.UnknownFields = ps.Extra;
        slot.DisplayName = name;
        slot.ShiftH = ps.ShiftH;
        slot.ShiftV = ps.ShiftV;
        slot.Rotate = ps.Rotate;
        slot.CropTop = ps.CropTop;
        slot.CropBottom = ps.CropBottom;
        slot.CropLeft = ps.CropLeft;
        slot.CropRight = ps.CropRight;
        slot.Zoom = ps.Zoom;
        slot.ZoomH = ps.ZoomH;
        slot.ZoomV = ps.ZoomV;
        // An unparseable FitMode leaves the slot's current fit unchanged.
        if (Enum.TryParse(ps.FitMode, out SlotFitMode fit)) slot.FitMode = fit;
        slot.LoopEnabled = ps.LoopEnabled;
        slot.CurrentSlideIndex = ps.CurrentSlideIndex;
        slot.UseFadeTransition = ps.UseFadeTransition;
        slot.AutoAdvanceSeconds = ps.AutoAdvanceSeconds;
        // A null fill in the file keeps the slot's current fill.
        if (ps.BackgroundFillHex != null) slot.BackgroundFillHex = ps.BackgroundFillHex;
        slot.MonogramSpacing = ps.MonogramSpacing;
        slot.MonogramBackgroundWhite = ps.MonogramBackgroundWhite;
        // A saved frame rate always replaces the cached one, but a saved duration fills in only
        // when the slot has none yet.
        if (ps.RecoveredVideoFrameRate is double fps) slot.CachedVideoFrameRate = fps;
        if (ps.RecoveredVideoDurationSeconds is double seconds && slot.CachedVideoDurationSeconds is null)
            slot.CachedVideoDurationSeconds = seconds;

        slot.TimerEnabled = ps.TimerEnabled;
        // An unreadable timer mode falls back to Countdown.
        slot.TimerMode = Enum.TryParse(ps.TimerMode, out TimerMode mode) ? mode : TimerMode.Countdown;
        slot.TimerDurationSeconds = ps.TimerDurationSeconds;
        slot.TimerRemainingSeconds = ps.TimerRemainingSeconds;
        // A show opens with its timers held where they were saved, as its auto-advance opens
        // paused; the operator resumes them.
        slot.TimerIsPaused = ps.TimerIsPaused || ps.TimerEnabled;
        slot.TimerPositionXPercent = ps.TimerPositionXPercent;
        slot.TimerPositionYPercent = ps.TimerPositionYPercent;
        slot.TimerTextColor = ps.TimerTextColor;
        slot.TimerFontSizePercent = ps.TimerFontSizePercent;
        slot.TimerFontFamily = ps.TimerFontFamily;
        slot.SpeakerNotesText = ps.SpeakerNotesText;
        slot.SpeakerNotesFontFamily = ps.SpeakerNotesFontFamily;
        slot.SpeakerNotesFontSizePercent = ps.SpeakerNotesFontSizePercent;
        slot.SpeakerNotesPositionXPercent = ps.SpeakerNotesPositionXPercent;
        slot.SpeakerNotesPositionYPercent = ps.SpeakerNotesPositionYPercent;

        // Set before the switch, which reads it to mute the browser or camera.
        slot.AudioEnabled = ps.AudioEnabled;
        switch (slot.Type)
        {
            // Applied only when the browser instance has an id; a blank saved URL keeps the slot's
            // URL, and with none the page goes to about:blank.
            case InputType.WebView when slot.WebBrowserInstanceId is Guid id:
                slot.WebViewZoomPercent = ps.WebViewZoomPercent;
                CefSharpService.SetZoomLevel(id, slot.WebViewZoomPercent);
                CefSharpService.SetAudioMuted(id, !slot.AudioEnabled);
                if (!string.IsNullOrWhiteSpace(ps.WebViewUrl)) slot.WebViewUrl = ps.WebViewUrl;
                CefSharpService.Navigate(id, slot.WebViewUrl ?? "about:blank");
                break;
            case InputType.Camera:
                // Camera audio opens muted; a slot saved audible is unmuted again.
                CameraAudioService.SetMuted(slot, !slot.AudioEnabled);
                break;
        }
    }

    /// <summary>The saved monogram lines; older files only have the parallel text and font lists.</summary>
    private static List<MonogramLine> MonogramLinesOf(PresetSlot ps)
    {
        // The full line data wins over the parallel lists when present.
        if (ps.MonogramLineData is { } full) return full;
        var lines = new List<MonogramLine>();
        // The text list sets the line count; lines past the end of the font list keep
        // MonogramLine's default font.
        for (int i = 0; i < (ps.MonogramLines?.Count ?? 0); i++)
        {
            var line = new MonogramLine { Text = ps.MonogramLines![i] };
            if (ps.MonogramFonts is { } fonts && i < fonts.Count) line.FontFamily = fonts[i];
            lines.Add(line);
        }
        return lines;
    }

    /// <summary>The saved audio endpoint, or the present endpoint with the saved device's name.</summary>
    private static string? ResolveAudioEndpoint(PresetSlot ps)
    {
        // Nothing saved means no endpoint, so null is passed on.
        if (string.IsNullOrEmpty(ps.CameraAudioEndpointId) && string.IsNullOrEmpty(ps.CameraAudioDeviceName))
            return null;
        var endpoints = AudioCaptureDeviceService.Enumerate();
        // Tries an exact id match, then a case-insensitive name match, and finally returns the
        // saved id even when no present endpoint has it.
        return endpoints.FirstOrDefault(e => e.Id == ps.CameraAudioEndpointId)?.Id
            ?? endpoints.FirstOrDefault(e => string.Equals(e.Name, ps.CameraAudioDeviceName, StringComparison.OrdinalIgnoreCase))?.Id
            ?? ps.CameraAudioEndpointId;
    }

    /// <summary>
    /// Compares file names case-insensitively as sets: saved [a.jpg, b.jpg] against now [b.jpg,
    /// c.jpg] gives added c.jpg, removed a.jpg, counts 2 and 2. A slot closed before the scan ends
    /// reports nothing.
    /// </summary>
    private static void CompareFolder(MainViewModel vm, InputSlot slot, List<string> saved,
        List<ContentChangeInfo> changes, bool late)
    {
        if (!slot.IsOccupied || slot.SlideImagePaths is not { } paths) return;
        var now = paths.Select(p => Path.GetFileName(p)).ToList();
        var added = now.Except(saved, StringComparer.OrdinalIgnoreCase).ToList();
        var removed = saved.Except(now, StringComparer.OrdinalIgnoreCase).ToList();
        if (added.Count == 0 && removed.Count == 0) return;
        var change = new ContentChangeInfo
        {
            IsPptx = false,
            SavedCount = saved.Count,
            CurrentCount = now.Count,
            AddedFiles = added,
            RemovedFiles = removed,
            DisplayName = slot.DisplayName,
        };
        // A late result goes to the view model; an early one joins the returned list.
        if (late) vm.NotifyContentChanged(change);
        else changes.Add(change);
    }

    /// <summary>
    /// A deck whose load failed is reported as skipped rather than changed. With no saved count, or
    /// an equal one, nothing is reported; saved 12 against current 10 reports a change.
    /// </summary>
    private static void CompareDeck(MainViewModel vm, InputSlot slot, int? savedCount,
        List<ContentChangeInfo> changes, List<SkippedInputInfo> skipped, bool late)
    {
        if (!slot.IsOccupied) return;
        if (slot.HasLoadFailed)
        {
            var skip = new SkippedInputInfo(slot.SlotIndex, Path.GetFileName(slot.FilePath), slot.DisplayName,
                InputKind.Pptx, InputType.PowerPoint)
            { Reason = slot.LoadFailureMessage ?? "its slides couldn't be made" };
            if (late) vm.NotifyDeferredLoadSkipped(skip);
            else skipped.Add(skip);
            return;
        }
        int current = slot.SlideImagePaths?.Count ?? 0;
        // An unloaded slide list counts as 0.
        if (savedCount is not int saved || saved == current) return;
        var change = new ContentChangeInfo
        {
            IsPptx = true,
            SavedCount = saved,
            CurrentCount = current,
            DisplayName = slot.DisplayName,
        };
        if (late) vm.NotifyContentChanged(change);
        else changes.Add(change);
    }
}
