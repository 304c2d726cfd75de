/*
 * Implements the per-slot commands behind the panel buttons: audio mute, fade toggle, loading a
 * slot into Preview or Program Out, slide navigation, restart, play/pause, drag reordering and
 * preset saving. Every command takes a slot index into `_inputSlotService.Slots` and works on the
 * shared `LiveSlot` and `PreviewSlot` selections. Panel changes follow a fixed order: clean up the
 * slot being replaced, then switch the selection through the slot service, then raise property
 * changes and wire callbacks, and only then render content and refresh outputs. Audio slots have
 * no MediaElement, so they are driven through `AudioPlaybackService`, while video slots use
 * `ActiveMediaElement` directly.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DralaFen.App.Models;
using DralaFen.App.Services;
using DralaFen.App.Views;

namespace DralaFen.App.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Flips `AudioEnabled` and pushes the new mute state to the backend that matches the slot
    /// type: `AudioPlaybackService` for Audio, `CameraAudioService` for Camera, and otherwise the
    /// slot's MediaElement if it has one. The index is used directly on `Slots` and is not
    /// range-checked.
    /// </summary>
    [RelayCommand]
    private void ToggleAudio(int index)
    {
        var slot = _inputSlotService.Slots[index];
        slot.AudioEnabled = !slot.AudioEnabled;

        // The three backends are exclusive, but the WebView block below is a separate `if`. A
        // WebView slot that also holds a MediaElement gets both mutes.
        if (slot.Type == InputType.Audio)
        {
            AudioPlaybackService.SetMuted(slot, !slot.AudioEnabled);
        }
        else if (slot.Type == InputType.Camera)
        {
            CameraAudioService.SetMuted(slot, !slot.AudioEnabled);
        }
        else if (slot.ActiveMediaElement != null)
        {
            slot.ActiveMediaElement.IsMuted = !slot.AudioEnabled;
        }

        // WebView audio mute/unmute via CefSharp
        if (slot.Type == InputType.WebView && slot.WebBrowserInstanceId.HasValue)
        {
            // Needs a browser instance id. A WebView slot without one only has its flag flipped.
            CefSharpService.SetAudioMuted(slot.WebBrowserInstanceId.Value, !slot.AudioEnabled);
            System.Diagnostics.Trace.WriteLine($"[WEBVIEW] SetAudioMuted called: guid={slot.WebBrowserInstanceId.Value}, muted={!slot.AudioEnabled}, source=ToggleAudio");
            System.Diagnostics.Trace.WriteLine($"[WEBVIEW] AudioEnabled changed for WebView slot: slot={slot.SlotIndex}, guid={slot.WebBrowserInstanceId.Value}, AudioEnabled={slot.AudioEnabled}");
        }

        // Muting the live display -> show the unmute toast (audible video content only).
        var isLive = ReferenceEquals(slot, LiveSlot);
        // The toast needs all four conditions: the slot is live, it was just muted, it is playing,
        // and it is Video, FolderVideo or Audio. Unmuting never raises it, because `AudioEnabled`
        // is then true.
        if (isLive && !slot.AudioEnabled && slot.IsVideoPlaying && slot.Type is InputType.Video or InputType.FolderVideo or InputType.Audio)
            RaiseUnmuteDisplayToast();
    }

    /// <summary>
    /// Unmute the current Program-Out slot's audio if it is currently muted.
    /// No-op otherwise.
    /// </summary>
    public void UnmuteLiveDisplay()
    {
        // Routes through the command rather than setting the flag, so every backend gets the same
        // mute handling as the button.
        var slot = LiveSlot;
        if (slot is null) return;
        if (slot.AudioEnabled) return;               // already unmuted
        // `AudioEnabled` is false here, so the toggle makes it true. The toast check then fails,
        // so no toast is shown.
        ToggleAudioCommand.Execute(slot.SlotIndex);  // unmutes
    }

    /// <summary>
    /// Mute the current Program-Out slot's audio if it is currently unmuted.
    /// </summary>
    public void MuteLiveDisplay()
    {
        var slot = LiveSlot;
        if (slot is null) return;
        if (!slot.AudioEnabled) return;             // already muted
        // Because this goes through `ToggleAudio`, muting a playing live video from here also
        // raises the unmute toast.
        ToggleAudioCommand.Execute(slot.SlotIndex); // mutes
    }

    /// <summary>
    /// Only flips the flag. Nothing is repainted, so the new setting applies to the next transition
    /// that reads it.
    /// </summary>
    [RelayCommand]
    private void ToggleTransition(int index)
    {
        var slot = _inputSlotService.Slots[index];
        slot.UseFadeTransition = !slot.UseFadeTransition;
    }

    /// <summary>
    /// Rejects empty slots, slots already on either panel, and unavailable slots before any state
    /// is touched. After that it retires the old preview, switches the selection, pauses the
    /// incoming slot and renders it.
    /// </summary>
    [RelayCommand]
    private void LoadPreview(int index)
    {
        var slot = _inputSlotService.Slots[index];
        if (!slot.IsOccupied) return;
        if (slot.IsLive || slot.IsPreview) return;
        if (BlockPanelLoadIfUnavailable(slot)) return;
        
        // Both values must be read before anything changes. `SetPreview` replaces `PreviewSlot`,
        // and the sync step below sets `IsVideoPlaying` to false.
        var oldPreview = PreviewSlot;
        var wasPlaying = slot.IsVideoPlaying;

        // Video trace — capture outgoing preview state BEFORE SetPreview mutates
        // anything.
        if (oldPreview is { Type: InputType.Video or InputType.FolderVideo })
        {
            System.Diagnostics.Trace.WriteLine(
                $"[VTRACE] {System.DateTime.Now:HH:mm:ss.fff} | slot={oldPreview.SlotIndex + 1} | type={oldPreview.Type} | id=#{oldPreview.ActiveMediaElement?.GetHashCode():X} | surface=Preview panel | DISPLACED-FROM-PREVIEW" +
                $" | IsAutoAdvancing={oldPreview.IsAutoAdvancing}, IsVideoPlaying={oldPreview.IsVideoPlaying}, IsMediaReady={oldPreview.IsMediaReady}, mePos={oldPreview.ActiveMediaElement?.Position.TotalSeconds:F3}, VP={oldPreview.VideoPosition:F3}");
        }

        // Auto-advance cleanup on displaced preview slot.
        // A slot displaced from preview cannot be on AUTO — it was never actually transitioned to live.
        if (oldPreview != null && oldPreview.IsAutoAdvancing)
        {
            // Stops only the preview panel's timer. The live panel's timer keeps running.
            StopPanelTimer(preview: true);
            oldPreview.IsAutoAdvancing = false;
            System.Diagnostics.Trace.WriteLine(
                $"[VTRACE] {System.DateTime.Now:HH:mm:ss.fff} | slot={oldPreview.SlotIndex + 1} | type={oldPreview.Type} | id=#{oldPreview.ActiveMediaElement?.GetHashCode():X} | surface=- | AutoAdvance-CLEARED(displaced-from-preview)" +
                $" | timerStopped=True, liveSlotAutoAdvancing={LiveSlot?.IsAutoAdvancing ?? false}");
        }

        // Clear FolderVideo callback on displaced preview slot.
        if (oldPreview != null)
            oldPreview.OnFolderVideoEnded = null;

        // Video-leak guard. The displaced preview slot may still be playing;
        // pause it here so it stops invisibly. Audio has no MediaElement, so it
        // is paused through AudioPlaybackService.
        if (oldPreview is { IsLive: false, IsVideoPlaying: true })
        {
            // Only a displaced slot that is not also live is paused, so a slot still showing on
            // Program Out keeps playing.
            if (oldPreview.Type == InputType.Audio)
            {
                AudioPlaybackService.Pause(oldPreview);
                // The flag is cleared by hand because pausing the player does not change the
                // slot's bookkeeping.
                oldPreview.IsVideoPlaying = false;
                System.Diagnostics.Trace.WriteLine(
                    $"[VTRACE] {System.DateTime.Now:HH:mm:ss.fff} | slot={oldPreview.SlotIndex + 1} | type={oldPreview.Type} | id=#{oldPreview.ActiveMediaElement?.GetHashCode():X} | surface=- | Pause(displaced-from-preview) | leak-guard");
            }
            else if (oldPreview.ActiveMediaElement != null)
            {
                oldPreview.ActiveMediaElement.Pause();
                oldPreview.IsVideoPlaying = false;
                System.Diagnostics.Trace.WriteLine(
                    $"[VTRACE] {System.DateTime.Now:HH:mm:ss.fff} | slot={oldPreview.SlotIndex + 1} | type={oldPreview.Type} | id=#{oldPreview.ActiveMediaElement?.GetHashCode():X} | surface=- | Pause(displaced-from-preview) | leak-guard");
            }
        }

        // `PreviewSlot` is read again after `SetPreview`, so the callbacks and web navigation
        // state attach to the newly chosen preview.
        _inputSlotService.SetPreview(index);
        OnPropertyChanged(nameof(PreviewSlot));
        WireSlotCallbacks(PreviewSlot);
        UpdatePreviewWebNavState(PreviewSlot);

        // A playing incoming slot is paused: Audio through the service, other types through their
        // MediaElement. `IsVideoPlaying` is cleared for both by the sync step below.
        if (slot.Type == InputType.Audio && wasPlaying)
        {
            System.Diagnostics.Trace.WriteLine(
                $"[VTRACE] {System.DateTime.Now:HH:mm:ss.fff} | slot={slot.SlotIndex + 1} | type=Audio | surface=- | Pause(LoadPreview-into-preview)" +
                $" | IsVideoPlayingBefore=true");
            AudioPlaybackService.Pause(slot);
            System.Diagnostics.Trace.WriteLine(
                $"[VTRACE] {System.DateTime.Now:HH:mm:ss.fff} | slot={slot.SlotIndex + 1} | type=Audio | surface=- | Pause(LoadPreview-into-preview)-done");
        }
        else if (slot.ActiveMediaElement != null && wasPlaying)
        {
            // Pause the incoming slot so it doesn't play off-screen and leak into Program Out.
            var me = slot.ActiveMediaElement;
            int meId = me.GetHashCode();
            string typeStr = slot.Type == InputType.Video ? "Video" : "FolderVideo";
            System.Diagnostics.Trace.WriteLine(
                $"[VTRACE] {System.DateTime.Now:HH:mm:ss.fff} | slot={slot.SlotIndex + 1} | type={typeStr} | id=#{meId:X} | surface=- | Pause(LoadPreview-into-preview)" +
                $" | IsVideoPlayingBefore=true | posBefore={me.Position.TotalSeconds:F3}");
            me.Pause();
            System.Diagnostics.Trace.WriteLine(
                $"[VTRACE] {System.DateTime.Now:HH:mm:ss.fff} | slot={slot.SlotIndex + 1} | type={typeStr} | id=#{meId:X} | surface=- | Pause(LoadPreview-into-preview)-done" +
                $" | posAfter={me.Position.TotalSeconds:F3}");
        }

        // Media slots always enter Preview paused. `AutoPlayOnLoad` is cleared so that rendering
        // does not start playback. `preservedAutoPlay` is only used in the trace line.
        if (slot.Type is InputType.Video or InputType.FolderVideo or InputType.Audio)
        {
            var preservedAutoPlay = slot.AutoPlayOnLoad;
            slot.IsVideoPlaying = false;
            slot.AutoPlayOnLoad = false;
            System.Diagnostics.Trace.WriteLine(
                $"[VTRACE] {System.DateTime.Now:HH:mm:ss.fff} | slot={slot.SlotIndex + 1} | type={(slot.Type == InputType.Video ? "Video" : "FolderVideo")} | id=#{slot.ActiveMediaElement?.GetHashCode():X} | surface=- | IsVideoPlaying-SYNC(LoadPreview-entry)" +
                $" | IsVideoPlayingBefore={wasPlaying} | IsVideoPlayingAfter=false | AutoPlayOnLoadBefore={preservedAutoPlay} | AutoPlayOnLoadAfter=false");
        }

        // ME-reuse fast path: if the slot already holds a warm MediaElement for
        // its current item, show that element directly instead of rebuilding it.
        if (TryReuseWarmMe(slot, out var liveMe))
        {
            System.Diagnostics.Trace.WriteLine(
                $"[VTRACE] {System.DateTime.Now:HH:mm:ss.fff} | slot={slot.SlotIndex + 1} | type={(slot.Type == InputType.Video ? "Video" : "FolderVideo")} | id=#{liveMe.GetHashCode():X} | surface=Preview panel | ME-REUSE(LoadPreview)" +
                $" | IsMediaReady={slot.IsMediaReady}, IsVideoPlaying={slot.IsVideoPlaying}, VideoPosition={slot.VideoPosition:F3}");
            PreviewContent = liveMe;
            VideoFailTraceService.NoteReuse("LoadPreview", slot, liveMe);
        }
        else
        {
            // The reason is only for the trace. A missing MediaElement is checked first, then
            // whether the current item is a reusable file; otherwise the element holds some other
            // item.
            var reuseReason = slot.ActiveMediaElement == null
                ? "no ME"
                : CurrentMediaItemPath(slot) == null
                    ? "current item not a reusable media file"
                    : "ME holds a different item";
            System.Diagnostics.Trace.WriteLine(
                $"[VTRACE] {System.DateTime.Now:HH:mm:ss.fff} | slot={slot.SlotIndex + 1} | type={slot.Type} | id=#{slot.ActiveMediaElement?.GetHashCode():X} | surface=Preview panel | ME-BUILD(LoadPreview)" +
                $" | reason={reuseReason}");
            // The slow path builds fresh content for the new preview slot.
            PreviewContent = _mediaRenderer.RenderSlot(PreviewSlot);
        }

        // Runs after `PreviewContent` is set, so it acts on the content now shown in the panel.
        AutoMutePreviewIfNeeded(slot);
        if (slot.Type is InputType.Video or InputType.FolderVideo)
        {
            double? evMePos = slot.ActiveMediaElement?.Position.TotalSeconds;
            System.Diagnostics.Trace.WriteLine(
                $"[VTRACE] {System.DateTime.Now:HH:mm:ss.fff} | slot={slot.SlotIndex + 1} | type={slot.Type} | id=#{slot.ActiveMediaElement?.GetHashCode():X} | surface=Preview panel | LoadPreview-EXIT" +
                $" | IsAutoAdvancing={slot.IsAutoAdvancing}, IsVideoPlaying={slot.IsVideoPlaying}, IsMediaReady={slot.IsMediaReady}, mePos={evMePos:F3}, VP={slot.VideoPosition:F3}");
        }
    }

    /// <summary>
    /// Uses the same guards as `LoadPreview`. It retires the outgoing live slot's auto-advance,
    /// switches the selection, repaints Program Out, and only then refreshes the output windows.
    /// </summary>
    [RelayCommand]
    private void LoadProgram(int index)
    {
        var slot = _inputSlotService.Slots[index];
        if (!slot.IsOccupied) return;
        if (slot.IsLive || slot.IsPreview) return;
        if (BlockPanelLoadIfUnavailable(slot)) return;
        
        var oldLive = LiveSlot;

        // Stop live slot's auto-advance timer and callback before replacing it.
        // A slot replaced on live cannot be on AUTO.
        StopPanelTimer(preview: false);
        if (oldLive != null)
        {
            oldLive.IsAutoAdvancing = false;
            oldLive.OnFolderVideoEnded = null;
        }

        // Auto-play on switch arms only Video and Audio, not FolderVideo, and is suppressed while
        // a preset is loading.
        if (IsAutoPlayOnSwitch && !IsPresetLoading && slot.Type is InputType.Video or InputType.Audio)
            slot.AutoPlayOnLoad = true;

        _inputSlotService.SetLive(index);
        WireSlotCallbacks(LiveSlot);
        // Must fire here, before RefreshOutput(), so the output windows see the new live slot.
        OnPropertyChanged(nameof(LiveSlot));
        // Both navigation states are refreshed after the live change, not only the live one.
        UpdateWebNavState(LiveSlot);
        UpdatePreviewWebNavState(PreviewSlot);
        UpdateProgramContent();
        UpdateVideoTimecodeTimer();

        // Auto-advance starts only after the new content and timecode timer are in place. It also
        // covers PowerPoint, and skips a slot that is already advancing so the toggle cannot
        // switch it off.
        if (IsAutoPlayOnSwitch && !IsPresetLoading && LiveSlot is { Type: InputType.Video or InputType.Audio or InputType.PowerPoint } && !LiveSlot.IsAutoAdvancing)
            ToggleAutoAdvanceCommand.Execute(LiveSlot.SlotIndex);

        RefreshOutput();
    }

    [RelayCommand]
    private void PrevSlide(int index)
    {
        var slot = _inputSlotService.Slots[index];
        // A null or empty slide list gives 0, and the command then leaves the slide index alone.
        var count = slot.SlideImagePaths?.Count ?? 0;
        if (count == 0) return;
        // Steps back and wraps. With 5 slides, index 0 becomes 4 and index 3 becomes 2.
        slot.CurrentSlideIndex = slot.CurrentSlideIndex <= 0 ? count - 1 : slot.CurrentSlideIndex - 1;
        RepaintNavigatedSlot(slot);
    }

    [RelayCommand]
    private void NextSlide(int index)
    {
        var slot = _inputSlotService.Slots[index];
        var count = slot.SlideImagePaths?.Count ?? 0;
        if (count == 0) return;
        // Steps forward and wraps. With 5 slides, index 4 becomes 0 and index 1 becomes 2.
        slot.CurrentSlideIndex = slot.CurrentSlideIndex >= count - 1 ? 0 : slot.CurrentSlideIndex + 1;
        RepaintNavigatedSlot(slot);
    }

    /// <summary>
    /// Resets the slide index to 0 for every slot type, rewinds any media to the start paused, and
    /// then repaints only the panel that shows the slot.
    /// </summary>
    [RelayCommand]
    private void RestartSlide(int index)
    {
        var slot = _inputSlotService.Slots[index];
        slot.CurrentSlideIndex = 0;

        if (slot.Type == InputType.Audio)
        {
            // Seeks before pausing. `VideoPosition` is then zeroed by hand so the slot's tracked
            // position matches the player.
            AudioPlaybackService.Seek(slot, TimeSpan.Zero);
            AudioPlaybackService.Pause(slot);
            slot.IsVideoPlaying = false;
            slot.VideoPosition = 0;
        }
        else if (slot.ActiveMediaElement != null)
        {
            // RestartSlide seek + pause on both video types.
            var restartMe = slot.ActiveMediaElement;
            int restartMeId = restartMe.GetHashCode();
            string restartTypeStr = slot.Type == InputType.Video ? "Video" : "FolderVideo";
            System.Diagnostics.Trace.WriteLine(
                $"[VTRACE] {System.DateTime.Now:HH:mm:ss.fff} | slot={slot.SlotIndex + 1} | type={restartTypeStr} | id=#{restartMeId:X} | surface=- | SEEK-zero(RestartSlide)" +
                $" | posBefore={restartMe.Position.TotalSeconds:F3}");
            // Same order as for audio: rewind, pause, then sync `IsVideoPlaying` and
            // `VideoPosition`.
            slot.ActiveMediaElement.Position = TimeSpan.Zero;
            VideoFailTraceService.NotePositionWrite(restartMe, "SEEK-zero(RestartSlide)", TimeSpan.Zero);
            System.Diagnostics.Trace.WriteLine(
                $"[VTRACE] {System.DateTime.Now:HH:mm:ss.fff} | slot={slot.SlotIndex + 1} | type={restartTypeStr} | id=#{restartMeId:X} | surface=- | Pause(RestartSlide)" +
                $" | posBefore={restartMe.Position.TotalSeconds:F3}");
            slot.ActiveMediaElement.Pause();
            System.Diagnostics.Trace.WriteLine(
                $"[VTRACE] {System.DateTime.Now:HH:mm:ss.fff} | slot={slot.SlotIndex + 1} | type={restartTypeStr} | id=#{restartMeId:X} | surface=- | Pause(RestartSlide)-done" +
                $" | posAfter={restartMe.Position.TotalSeconds:F3}");
            slot.IsVideoPlaying = false;
            slot.VideoPosition = 0;
        }

        // Repaint whichever panel(s) actually display this slot.
        var isLive = ReferenceEquals(slot, LiveSlot);
        var isPreview = ReferenceEquals(slot, PreviewSlot);

        // A live slot gets the full Program Out repaint, including the timecode timer and the
        // output windows.
        if (isLive)
        {
            System.Diagnostics.Trace.WriteLine($"[PREVIEW] Restart repainted: live panel, slot={slot.SlotIndex + 1}");
            FadeOrUpdateProgramContent(slot);
            UpdateVideoTimecodeTimer();
            RefreshOutput();
        }
        else if (isPreview)
        {
            // Video and audio in the preview panel have nothing further to
            // repaint: restart already seeked them to 0.
            System.Diagnostics.Trace.WriteLine($"[PREVIEW] Restart repainted: preview panel, slot={slot.SlotIndex + 1}");
            // FolderVideo is not in this exclusion, so a folder-video slot in Preview is still
            // repainted.
            if (slot.Type is not (InputType.Video or InputType.Audio))
            {
                // Other slot types: re-arm folder-video auto-advance, then
                // repaint the preview content.
                if (slot.IsAutoAdvancing && slot.Type == InputType.ImageFolder && IsFolderVideoItem(slot))
                    slot.AutoPlayOnLoad = true;
                FadeOrUpdatePreviewContent(slot);
            }
            UpdateVideoTimecodeTimer();
        }
        else
        {
            // A slot on neither panel only has its state reset above.
            System.Diagnostics.Trace.WriteLine($"[PREVIEW] Restart: slot={slot.SlotIndex + 1} is neither live nor preview — no panel update");
        }
    }

    /// <summary>
    /// Toggles playback based on the slot's `IsVideoPlaying` flag, not on the player's real state,
    /// and updates the flag to match.
    /// </summary>
    [RelayCommand]
    private void TogglePlayPause(int index)
    {
        var slot = _inputSlotService.Slots[index];

        if (slot.Type == InputType.Audio)
        {
            // An Audio slot with nothing open is ignored and its flag is left unchanged.
            if (!AudioPlaybackService.IsOpen(slot))
                return;

            if (slot.IsVideoPlaying)
            {
                AudioPlaybackService.Pause(slot);
                slot.IsVideoPlaying = false;
            }
            else
            {
                AudioPlaybackService.Play(slot);
                slot.IsVideoPlaying = true;
            }
            return;
        }

        // Non-audio slots without a MediaElement are ignored.
        if (slot.ActiveMediaElement == null) return;
        // TogglePlayPause (Play/Pause button). Fires for both
        // live and preview panel toggles since both bind to ActiveMediaElement.
        var tpMe = slot.ActiveMediaElement;
        int tpMeId = tpMe.GetHashCode();
        string tpTypeStr = slot.Type == InputType.Video ? "Video" : "FolderVideo";
        if (slot.IsVideoPlaying)
        {
            System.Diagnostics.Trace.WriteLine(
                $"[VTRACE] {System.DateTime.Now:HH:mm:ss.fff} | slot={slot.SlotIndex + 1} | type={tpTypeStr} | id=#{tpMeId:X} | surface=- | Pause(TogglePlayPause)" +
                $" | posBefore={tpMe.Position.TotalSeconds:F3}");
            // Logged before `Pause` is called, so the note is recorded even if the call fails.
            VideoFailTraceService.NoteTransportOnFailed("Pause", "Pause(TogglePlayPause)", slot, tpMe);
            slot.ActiveMediaElement.Pause();
            System.Diagnostics.Trace.WriteLine(
                $"[VTRACE] {System.DateTime.Now:HH:mm:ss.fff} | slot={slot.SlotIndex + 1} | type={tpTypeStr} | id=#{tpMeId:X} | surface=- | Pause(TogglePlayPause)-done" +
                $" | posAfter={tpMe.Position.TotalSeconds:F3}");
            slot.IsVideoPlaying = false;
        }
        else
        {
            // If the video is at its natural end, seek back to the start before
            // playing (mirrors RestartSlide).
            if (tpMe.NaturalDuration.HasTimeSpan &&
                tpMe.Position >= tpMe.NaturalDuration.TimeSpan - TimeSpan.FromMilliseconds(250))
            {
                // Uses a 250 ms margin. With a known duration of 60.000 s, a position of 59.800 s
                // (at least 59.750) rewinds to 0, while 59.700 s plays on from where it is. With
                // an unknown duration it never rewinds.
                System.Diagnostics.Trace.WriteLine(
                    $"[VTRACE] {System.DateTime.Now:HH:mm:ss.fff} | slot={slot.SlotIndex + 1} | type={tpTypeStr} | id=#{tpMeId:X} | surface=- | SEEK-zero(near-end)" +
                    $" | posBefore={tpMe.Position.TotalSeconds:F3}");
                tpMe.Position = TimeSpan.Zero;
                VideoFailTraceService.NotePositionWrite(tpMe, "SEEK-zero(near-end,TogglePlayPause)", TimeSpan.Zero);
            }
            System.Diagnostics.Trace.WriteLine(
                $"[VTRACE] {System.DateTime.Now:HH:mm:ss.fff} | slot={slot.SlotIndex + 1} | type={tpTypeStr} | id=#{tpMeId:X} | surface=- | Play(TogglePlayPause)" +
                $" | posBefore={tpMe.Position.TotalSeconds:F3}");
            VideoFailTraceService.NoteTransportOnFailed("Play", "Play(TogglePlayPause)", slot, tpMe);
            tpMe.Play();
            System.Diagnostics.Trace.WriteLine(
                $"[VTRACE] {System.DateTime.Now:HH:mm:ss.fff} | slot={slot.SlotIndex + 1} | type={tpTypeStr} | id=#{tpMeId:X} | surface=- | Play(TogglePlayPause)-done" +
                $" | posAfter={tpMe.Position.TotalSeconds:F3}");
            // The flag is set after `Play()` is called, whatever the player does next.
            slot.IsVideoPlaying = true;
        }
    }

    /// <summary>
    /// Moves a slot from one index to another and re-attaches file watching and locking to the
    /// slots' new positions.
    /// </summary>
    [RelayCommand]
    private void ReorderSlot(ReorderArgs args)
    {
        // Moving a slot onto itself changes nothing, so watches and locks are left alone.
        if (args.SourceIndex == args.TargetIndex) return;

        // Only indices between source and target move. For example, moving 2 to 5 shifts 2 through
        // 5, so only those four are unwatched and unlocked before the reorder.
        var lo = Math.Min(args.SourceIndex, args.TargetIndex);
        var hi = Math.Max(args.SourceIndex, args.TargetIndex);
        for (var i = lo; i <= hi; i++)
        {
            _fileWatchService.UnwatchSlot(i);
            _fileLockService.UnlockSlot(i);
        }

        // The reorder happens after the range is released, so watches and locks tied to old
        // indices never outlive the move.
        _inputSlotService.ReorderSlot(args.SourceIndex, args.TargetIndex);
        // The live slot's callbacks are wired again once slots have moved.
        WireSlotCallbacks(LiveSlot);

        for (var i = lo; i <= hi; i++)
        {
            var slot = _inputSlotService.Slots[i];
            if (!slot.IsOccupied) continue;
            _fileWatchService.WatchSlot(slot);
            // A PowerPoint slot is locked only once it has slide images. Every other occupied type
            // is always locked.
            if (slot.Type != InputType.PowerPoint || slot.SlideImagePaths != null)
                _fileLockService.LockSlot(slot);
        }

        // Both selections are announced again because the live and preview slots may now sit at
        // different indices.
        OnPropertyChanged(nameof(LiveSlot));
        OnPropertyChanged(nameof(PreviewSlot));
        UpdateWebNavState(LiveSlot);
        UpdatePreviewWebNavState(PreviewSlot);
        RefreshPanels();
        RefreshOutput();
    }

    /// <summary>
    /// Saves over the current preset file if there is one. Otherwise it falls back to the Save As
    /// dialog.
    /// </summary>
    [RelayCommand]
    private void SavePreset()
    {
        if (!string.IsNullOrEmpty(CurrentPresetFilePath))
        {
            DoSavePreset(CurrentPresetFilePath, showToast: true);
            return;
        }
        SaveAsPreset();
    }

    [RelayCommand]
    private void SaveAsPreset()
    {
        // Opens in the last folder used, or the desktop if none, and suggests the current preset's
        // name or the default name.
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Save Preset",
            Filter = "DralaFen Preset (*.vids)|*.vids",
            DefaultExt = ".vids",
            InitialDirectory = _lastUsedFolder
				?? Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
			FileName = !string.IsNullOrEmpty(CurrentPresetFilePath)
				? Path.GetFileNameWithoutExtension(CurrentPresetFilePath)
				: "dralafen-show"
		};
		System.Diagnostics.Trace.WriteLine(
			$"[PRESET] SaveAs dialog InitialDirectory='{dlg.InitialDirectory}'");
        // Cancelling returns before any state changes, so the current path and folder are kept.
        if (dlg.ShowDialog(Application.Current.MainWindow) != true) return;
        // The folder and path are stored before saving, so later plain saves write to this file.
        _lastUsedFolder = Path.GetDirectoryName(dlg.FileName);
        CurrentPresetFilePath = dlg.FileName;
        DoSavePreset(dlg.FileName, showToast: true);
    }
}
