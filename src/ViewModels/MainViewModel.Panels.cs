using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DralaFen.App.Models;
using DralaFen.App.Services;
using Microsoft.Win32;
using DralaFen.App.Views;
using Windows.Media.Capture;
using Path = System.IO.Path;

namespace DralaFen.App.ViewModels;

public partial class MainViewModel : ObservableObject
{
    // ── Slot-rebind gate ────────────────────────────────────────────────────
    // Returns true AND the slot's live ME if the slot is video-backed AND
    // that ME already has Source == requested path, so the reload can be skipped
    // (the player keeps its initialised Source reference).
    private static bool TryReuseWarmMe(InputSlot? slot, out MediaElement? me)
    {
        // A slot that is not video-backed leaves me null, so reuse is false whatever path is
        // requested.
        me = slot?.Type is InputType.Video or InputType.ImageFolder
            ? slot.ActiveMediaElement : null;
        // slot is passed with the null-forgiving operator; a null preview slot reaches
        // CurrentMediaItemPath as null.
        string? requested = CurrentMediaItemPath(slot!);
        // The match is on LocalPath, case-insensitive, so a Source that differs only in letter
        // case still counts as warm.
        bool reuse = me?.Source != null && requested != null
            && string.Equals(me.Source.LocalPath, requested, StringComparison.OrdinalIgnoreCase);
        // On a miss the out value is cleared, so callers can test warmMe alone instead of the
        // return value.
        if (!reuse) me = null;
        return reuse;
    }

    // ── Panel rendering ───────────────────────────────────────────────────────

    /// <summary>
    /// Renders preview and program content from the current slot assignments.
    /// All callers must call RefreshOutput() separately after this.
    /// </summary>
    private void RefreshPanels()
    {
        InputSlot? live    = LiveSlot;
        InputSlot? preview = PreviewSlot;

        System.Diagnostics.Trace.WriteLine(
            $"[VTRACE] {DateTime.Now:HH:mm:ss.fff} | slot=- | surface=- | RefreshPanels-ENTRY" +
            $" | live=slot{live?.SlotIndex + 1}" +
            $" ME=#{live?.ActiveMediaElement?.GetHashCode():X}" +
            $" IsReady={live?.IsMediaReady} IsPlaying={live?.IsVideoPlaying}" +
            $" VP={live?.VideoPosition:F3}" +
            $" | preview=slot{preview?.SlotIndex + 1}" +
            $" ME=#{preview?.ActiveMediaElement?.GetHashCode():X}" +
            $" IsReady={preview?.IsMediaReady} IsPlaying={preview?.IsVideoPlaying}");

        // Detect the live ME already hosted by the preview panel: only one panel can host a shared ME
        MediaElement? liveMe = live?.Type is InputType.Video or InputType.ImageFolder
            ? live.ActiveMediaElement : null;
        // A reference check, not an equality check: only the very same element object sitting in
        // the preview panel counts as shared.
        bool sameReused = liveMe != null && ReferenceEquals(PreviewContent, liveMe);

        if (sameReused)
        {
            // Transfer: live wins program panel, preview gets its own content
            VideoFailTraceService.NoteReuse("RefreshPanels(preview→program)", live!, liveMe!);

            // Capture pre-transfer states for trace labeling before mutating properties
            string liveTypeStr = live!.Type == InputType.Video ? "Video" : "FolderVideo";
            string? prevTypeStr = preview?.Type is InputType.Video or InputType.ImageFolder
                ? (preview.Type == InputType.Video ? "Video" : "FolderVideo")
                : null;
            MediaElement? prevMe = preview?.Type is InputType.Video or InputType.ImageFolder
                ? preview.ActiveMediaElement : null;

            // Diagnostic [VTRACE]: shared ME transfer trace, logged before ProgramContent is cleared.
            System.Diagnostics.Trace.WriteLine(
                $"[VTRACE] {DateTime.Now:HH:mm:ss.fff} | slot={live.SlotIndex + 1} | type={liveTypeStr} | id=#{liveMe!.GetHashCode():X} | surface=Program panel | ME-REUSE(preview→program)" +
                $" | IsMediaReady={live.IsMediaReady}, IsVideoPlaying={live.IsVideoPlaying}, VideoPosition={live.VideoPosition:F3}");

            // The program panel must let go of its content before the shared element moves,
            // because a WPF element can have only one visual parent.
            ProgramContent = null;   // Detach the program panel before re-assigning the shared ME

            if (prevMe != null)
            {
                System.Diagnostics.Trace.WriteLine(
                    $"[VTRACE] {DateTime.Now:HH:mm:ss.fff} | slot={preview!.SlotIndex + 1} | type={prevTypeStr} | id=#{prevMe.GetHashCode():X} | surface=Preview panel | ME-REUSE(program→preview)" +
                    $" | IsMediaReady={preview.IsMediaReady}, IsVideoPlaying={preview.IsVideoPlaying}, VideoPosition={preview.VideoPosition:F3}");

                // Preview gets back its own element rather than a fresh render, so that element
                // keeps its loaded Source and position.
                PreviewContent = prevMe; // Transfer ME back to preview
            }
            else
            {
                // The preview is not video-backed or has no element, so it is rendered fresh from
                // the slot.
                PreviewContent = _mediaRenderer.RenderSlot(preview);

                string pvPrevType = preview?.Type == InputType.Video ? "Video"
                    : preview?.Type == InputType.ImageFolder ? "FolderVideo"
                    : preview?.Type.ToString() ?? "null";
                System.Diagnostics.Trace.WriteLine(
                    $"[VTRACE] {DateTime.Now:HH:mm:ss.fff} | slot={preview?.SlotIndex + 1} | type={pvPrevType} | id=#{preview?.ActiveMediaElement?.GetHashCode():X} | surface=Preview panel | CONTENT-ASSIGNED(RefreshPanels)" +
                    $" | IsMediaReady={preview?.IsMediaReady}, IsVideoPlaying={preview?.IsVideoPlaying}, VideoPosition={preview?.VideoPosition:F3}");
            }

            // The live element is placed only after the preview assignment, so it is already free
            // of the preview panel when program takes it.
            ProgramContent = liveMe;
            // UpdateProgramContent is skipped on this path; ProgramContent has just been set
            // directly.
            return; // Don't run the usual assign-both logic
        }

        // ── Video slot-rebind gate ────
        // A re-rendered slot whose ME already carries the requested Source is
        // re-presented as-is — no Source reload.
        if (TryReuseWarmMe(preview, out MediaElement? warmMe))
        {
            // The warm element may still be the program panel's content, so program is cleared
            // before preview takes it, for the same single-parent reason.
            ProgramContent = null;
        }
        // Reusing the warm element avoids a RenderSlot call that would reload its Source and
        // restart playback.
        PreviewContent = warmMe != null
            ? warmMe : _mediaRenderer.RenderSlot(preview);
        if (warmMe != null) VideoFailTraceService.NoteReuse("RefreshPanels(preview)", preview, warmMe);

        // Trace for non-shared case — assign to preview panel
        MediaElement? prevAssignedMe = preview?.ActiveMediaElement;
        string paPrevType = preview?.Type == InputType.Video ? "Video"
            : preview?.Type == InputType.ImageFolder ? "FolderVideo"
            : preview?.Type.ToString() ?? "null";
        System.Diagnostics.Trace.WriteLine(
            $"[VTRACE] {DateTime.Now:HH:mm:ss.fff} | slot={preview?.SlotIndex + 1} | type={paPrevType} | id=#{prevAssignedMe?.GetHashCode():X} | surface=Preview panel | {(warmMe != null ? "ME-REUSE(RefreshPanels)" : "CONTENT-ASSIGNED(RefreshPanels)")}" +
            $" | IsMediaReady={preview?.IsMediaReady}, IsVideoPlaying={preview?.IsVideoPlaying}, VideoPosition={preview?.VideoPosition:F3}");

        // Program is updated after preview, so an element preview has just taken is not pushed to
        // program at the same time.
        UpdateProgramContent();
    }

    /// <summary>
    /// Pushes current content state to the output window.
    /// Calls UpdateContentFaded() for freeze-frame Fade/Flash after a slot
    /// switch; UpdateContent() otherwise.
    /// </summary>
    private void RefreshOutput()
    {
        Trace.WriteLine(
            $"[OUTPUT] RefreshOutput: " +
            $"LiveSlot={(LiveSlot != null ? (object)(LiveSlot.SlotIndex + 1) : "null")}, " +
            $"win.IsVisible={_outputWindow?.IsVisible}, " +
            $"win.Top={_outputWindow?.Top:F0}, win.Left={_outputWindow?.Left:F0}; " +
            $"timestamp={DateTime.Now:HH:mm:ss.fff}");
        // A fade-decided live slot of an image-like input type keeps the fade on refresh.
        if ((LiveSlot?.UseFadeTransition ?? false)
            && LiveSlot!.Type is InputType.Image or InputType.ImageFolder or InputType.Url)
        {
            // Fade/Flash after a switch — fade live only, preview stays live
            _outputWindow?.UpdateContentFaded(LiveSlot, IsFtbActive);
            // The harness mirror gets the same call as the output window, so both show the same
            // frame.
            MirrorToHarness(w => w.UpdateContentFaded(LiveSlot, IsFtbActive));
        }
        else
        {
            _outputWindow?.UpdateContent(LiveSlot, IsFtbActive);
            MirrorToHarness(w => w.UpdateContent(LiveSlot, IsFtbActive));
        }
        // Push current timer state to the output window so it can show
        // the timer immediately when a slot is switched while the timer is running.
        PushTimerToOutputWindow();
        PushSpeakerNotesToOutputWindow();
    }

    /// <summary>
    /// Output path for a switch commit. Fires the Fade / Flash overlay (or plain
    /// cut) and invokes <paramref name="onTerminal"/> when the transition ends;
    /// without an output window it is invoked at once.
    /// </summary>
    private void RefreshOutputWithSwitchTransition(
        SwitchTransitionStyle style, InputSlot? outgoing, Action onTerminal)
    {
        Trace.WriteLine(
            $"[TRANS] RefreshOutputWithSwitchTransition: style={style}, " +
            $"live=slot{(LiveSlot != null ? (object)(LiveSlot.SlotIndex + 1) : "null")}, " +
            $"out=slot{(outgoing != null ? (object)(outgoing.SlotIndex + 1) : "null")}, " +
            $"win.IsVisible={_outputWindow?.IsVisible}; timestamp={DateTime.Now:HH:mm:ss.fff}");
        // With no output window no transition will ever end, so onTerminal is run at once;
        // otherwise the caller's commit would never finish.
        if (_outputWindow == null)
        {
            onTerminal();
            // The harness gets an empty callback, so onTerminal runs once, from the output window
            // or from the branch above, never from the harness.
            MirrorToHarness(w => w.UpdateContentWithSwitchTransition(
                LiveSlot, IsFtbActive, outgoing, style, () => { }));
            return;
        }
        _outputWindow.UpdateContentWithSwitchTransition(
            LiveSlot, IsFtbActive, outgoing, style, onTerminal);
        MirrorToHarness(w => w.UpdateContentWithSwitchTransition(
            LiveSlot, IsFtbActive, outgoing, style, () => { }));
        PushTimerToOutputWindow();
        PushSpeakerNotesToOutputWindow();
    }

    // ── Auto-advance ──────────────────────────────────────────────────────────

    private void StartAutoAdvance(InputSlot slot)
    {
        // A slot in both panels counts as preview, so its timer goes into the preview field.
        bool isPreview = slot == PreviewSlot;
        bool isLive    = slot == LiveSlot;

        // If the slot isn't visible in either panel, skip timer management
        if (!isPreview && !isLive) return;

        // The old panel timer is stopped before the seconds check, so setting AutoAdvanceSeconds
        // to zero or less also stops advancing.
        StopPanelTimer(isPreview);

        if (slot.AutoAdvanceSeconds <= 0) return;

        // Flag the slot so the card overlay can show
        slot.IsAutoAdvancing = true;

        // The countdown lives in the closure; with a one-second tick, AutoAdvanceSeconds = 5
        // advances on the fifth tick.
        int secondsLeft = slot.AutoAdvanceSeconds;
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        timer.Tick += (_, _) =>
        {
            // While a folder slot shows a video item the countdown is held at full; that video's
            // end advances through OnFolderVideoEnded.
            if (slot.Type == InputType.ImageFolder && IsFolderVideoItem(slot))
            {
                secondsLeft = slot.AutoAdvanceSeconds;
                return;
            }

            secondsLeft--;
            if (secondsLeft > 0) return;

            // The reset re-reads AutoAdvanceSeconds, so a change made while running applies from
            // the next cycle.
            secondsLeft = slot.AutoAdvanceSeconds; // reset for next cycle

            // With no slide paths count is 0, the end check never passes, and the timer keeps
            // advancing.
            int count = slot.SlideImagePaths?.Count ?? 0;

            // Last item with loop OFF: stop auto-advance.
            if (count > 0 && slot.CurrentSlideIndex >= count - 1 && !slot.LoopEnabled)
            {
                StopAutoAdvance(slot);
                return;
            }

            // Arm AutoPlayOnLoad before advancing so a video item starts playing when loaded.
            slot.AutoPlayOnLoad = true;

            // The command gets the slot index, not the slot, so it acts on whatever slot holds
            // that index when the tick fires.
            NextSlideCommand.Execute(slot.SlotIndex);
        };

        // Only one timer per panel is kept; StopPanelTimer above already stopped any earlier timer
        // for this panel.
        if (isPreview) _previewAutoAdvanceTimer = timer;
        else           _liveAutoAdvanceTimer    = timer;

        timer.Start();
    }

    private void StopAutoAdvance(InputSlot slot)
    {
        // The flag is cleared first, even when the slot is in neither panel.
        slot.IsAutoAdvancing = false; // always clear the card overlay flag

        if (slot == PreviewSlot)  { StopPanelTimer(preview: true);  return; }
        // Preview is checked first, matching StartAutoAdvance, so a slot in both panels stops the
        // preview timer.
        if (slot == LiveSlot)     { StopPanelTimer(preview: false); return; }

        // Slot not visible in either panel — stop both as a safe fallback
        StopPanelTimer(preview: true);
        // A slot in neither panel cannot be matched to a timer, so both panel timers are stopped.
        StopPanelTimer(preview: false);
    }

    private void StopPanelTimer(bool preview)
    {
        // The field is nulled after Stop, so a later stop is a no-op and a fresh start builds a
        // new timer.
        if (preview) { _previewAutoAdvanceTimer?.Stop(); _previewAutoAdvanceTimer = null; }
        else         { _liveAutoAdvanceTimer?.Stop();    _liveAutoAdvanceTimer    = null; }
    }

    private void StopAutoAdvanceAll()
    {
        StopPanelTimer(preview: true);
        StopPanelTimer(preview: false);
        // Every slot's overlay flag is cleared, including slots not shown in either panel.
        foreach (InputSlot slot in _inputSlotService.Slots)
            slot.IsAutoAdvancing = false;
    }

    // ── Slot upgrade wiring ───────────────────────────────────────────────────

    private void WireSlotCallbacks(InputSlot slot)
    {
        if (slot == null) return;

        // Only image-folder slots get the end-of-video handler; any other type has it set to null,
        // clearing an earlier one.
        slot.OnFolderVideoEnded = slot.Type == InputType.ImageFolder
            ? () =>
            {
                int count = slot.SlideImagePaths?.Count ?? 0;
                // The same end rule as the timer tick: the last item with loop off stops instead
                // of advancing.
                if (count > 0 && slot.CurrentSlideIndex >= count - 1 && !slot.LoopEnabled)
                {
                    StopAutoAdvance(slot);
                    return;
                }
                slot.AutoPlayOnLoad = true;
                NextSlideCommand.Execute(slot.SlotIndex);
            }
            : null;

        // Media load failures re-render the affected panels, raise an
        // input-failure toast and, for codec failures, the HEVC modal.
        slot.OnMediaLoadFailed = () =>
        {
            bool isLive    = LiveSlot    == slot;
            bool isPreview = PreviewSlot == slot;

            // Preview-panel render path: restore preview thumbnail.
            if (isPreview)
            {
                // The failed slot is re-rendered for preview, so the panel stops showing the
                // failed element.
                PreviewContent = _mediaRenderer.RenderSlot(slot);
            }

            // Live-panel render path: refresh program panel and output window.
            if (isLive)
            {
                UpdateProgramContent();
                // The output window is refreshed only for the live slot; the program panel and the
                // output must show the same failure state.
                RefreshOutput();
            }

            if ((isLive || isPreview))
            {
                // A slot in neither panel raises no toast.
                RaiseInputFailedToast(slot, isLive);
            }

            // HEVC codec modal ONLY if it's a true codec failure.
            if (slot.Type == InputType.Video && slot.IsHevcCodecFailure && !IsPresetLoading)
            {
                Trace.WriteLine($"[VFAIL] modal: requested (isVideo=" + (slot.Type == InputType.Video) + ", slot=" + (slot.SlotIndex + 1) + ", file='" + (Path.GetFileName(slot.FilePath) ?? "null") + "') — the extension check decides");
                // The result is not awaited, so the failure handler returns before the modal is
                // closed.
                ShowHeicExtensionsModalAsync(new List<InputSlot> { slot }, true);
            }
        };

    }

    /// <summary>
    /// Starts the timecode timer while either panel shows audio or a video-backed
    /// slot with a media element; stops it otherwise.
    /// </summary>
    private void UpdateVideoTimecodeTimer()
    {
        // True for any live audio slot and any live video-backed slot with an element, looped or
        // not.
        bool liveNeedsTimecode    = LiveSlot?.Type    == InputType.Audio
            || (LiveSlot?.Type    is (InputType.Video or InputType.ImageFolder)
                && LiveSlot.ActiveMediaElement != null);
        bool previewNeedsTimecode = PreviewSlot?.Type == InputType.Audio
            || (PreviewSlot?.Type is (InputType.Video or InputType.ImageFolder)
                && PreviewSlot.ActiveMediaElement != null);

        if (liveNeedsTimecode || previewNeedsTimecode)
        {
            // An existing timer is left running, so repeated calls never add a second Tick
            // handler.
            if (_videoTimecodeTimer == null)
            {
                _videoTimecodeTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
                _videoTimecodeTimer.Tick += (_, _) => RefreshVideoTimecode();
                _videoTimecodeTimer.Start();
            }
        }
        else
        {
            // The timer is dropped when neither panel needs it, so no ticks run with no media on
            // screen.
            _videoTimecodeTimer?.Stop();
            _videoTimecodeTimer = null;
        }
    }

    private void RefreshVideoTimecode()
    {
        // The LIVE pills are left alone while the scrubber is being dragged;
        // the PREVIEW pills check the preview slot's own drag flag.
        if (!IsScrubberDragging)
        {
            // LiveSlot pills.
            InputSlot? liveSlot = LiveSlot;
            if (liveSlot != null && liveSlot.Type == InputType.Audio && liveSlot.IsMediaReady)
            {
                double audioLiveSec = AudioPlaybackService.GetPosition(liveSlot);
                var audioLivePos = TimeSpan.FromSeconds(audioLiveSec);
                var audioLiveDur = TimeSpan.FromSeconds(liveSlot.VideoDurationSeconds);
                liveSlot.VideoElapsedText  = $"{(int)audioLivePos.TotalMinutes}:{audioLivePos.Seconds:D2}";
                liveSlot.VideoDurationText = audioLiveDur > TimeSpan.Zero
                    ? $"{(int)audioLiveDur.TotalMinutes}:{audioLiveDur.Seconds:D2}" : "0:00";
                // IsTimerUpdating brackets the VideoPosition write so handlers can tell a timer
                // update from a user seek.
                liveSlot.IsTimerUpdating   = true;
                liveSlot.VideoPosition     = audioLiveSec;
                liveSlot.IsTimerUpdating   = false;
            }
            // me is read from LiveSlot again, so a live audio slot with an element also goes
            // through the video branch.
            MediaElement? me = LiveSlot?.ActiveMediaElement;
            // Until the media is ready Position can read zero, so no write is made and the last
            // VideoPosition is kept.
            if (me != null && liveSlot != null && liveSlot.IsMediaReady)
            {
                int meId = me.GetHashCode();
                string typeStr = liveSlot.Type == InputType.Video ? "Video" : "FolderVideo";

                TimeSpan pos = me.Position;
                // The slot's own duration comes first; NaturalDuration is used only when that is
                // zero or less, and zero is used when neither is known.
                TimeSpan dur = liveSlot.VideoDurationSeconds > 0
                    ? TimeSpan.FromSeconds(liveSlot.VideoDurationSeconds)
                    : (me.NaturalDuration.HasTimeSpan ? me.NaturalDuration.TimeSpan : TimeSpan.Zero);

                System.Diagnostics.Trace.WriteLine(
                    $"[VTRACE] {DateTime.Now:HH:mm:ss.fff} | slot={liveSlot.SlotIndex + 1} | type={typeStr} | id=#{meId:X} | TIMECODE-READ(live)" +
                    $" | pos={pos.TotalSeconds:F3}, VideoPosition_before={liveSlot.VideoPosition:F3}" +
                    (pos.TotalSeconds == 0 ? " | ***POSITION-ZERO***" : ""));

                VideoFailTraceService.ObserveTimecode(true, liveSlot, me, pos.TotalSeconds);

                // Write [VIDEO] text values
                liveSlot.VideoElapsedText  = $"{(int)pos.TotalMinutes}:{pos.Seconds:D2}";
                liveSlot.VideoDurationText = dur > TimeSpan.Zero
                    ? $"{(int)dur.TotalMinutes}:{dur.Seconds:D2}" : "0:00";

                liveSlot.IsTimerUpdating = true;
                liveSlot.VideoPosition   = pos.TotalSeconds;
                liveSlot.IsTimerUpdating = false;

                System.Diagnostics.Trace.WriteLine(
                    $"[VTRACE] {DateTime.Now:HH:mm:ss.fff} | slot={liveSlot.SlotIndex + 1} | type={typeStr} | id=#{meId:X} | VideoPosition-WRITE(timer,live)" +
                    $" | written={pos.TotalSeconds:F3}" +
                    (pos.TotalSeconds == 0 ? " | ***ZERO-WRITE***" : ""));
            }
            else if (me != null && liveSlot is { } ls2)
            {
                string typeStr = ls2.Type == InputType.Video ? "Video" : "FolderVideo";
                System.Diagnostics.Trace.WriteLine(
                    $"[VTRACE] {DateTime.Now:HH:mm:ss.fff} | slot={liveSlot.SlotIndex + 1} | type={typeStr} | id=#{me.GetHashCode():X} | TIMECODE-SKIPPED(live,IsMediaReady=false)" +
                    $" | VideoPosition_preserved={ls2.VideoPosition:F3}");
            }
        }

        // PreviewSlot — [PREVIEW] strip and PreviewSlot.VideoPosition.
        // The Audio branch reads AudioPlaybackService for both the strip text and the position.
        InputSlot? previewSlot = PreviewSlot;
        // The preview audio branch also skips while this slot's scrubber is dragged or its media
        // is not ready.
        if (previewSlot != null && previewSlot.Type == InputType.Audio &&
            !previewSlot.IsScrubberDragging && previewSlot.IsMediaReady)
        {
            double audioPrevSec = AudioPlaybackService.GetPosition(previewSlot);
            var audioPrevPos = TimeSpan.FromSeconds(audioPrevSec);
            var audioPrevDur = TimeSpan.FromSeconds(previewSlot.VideoDurationSeconds);
            previewSlot.VideoElapsedText  = $"{(int)audioPrevPos.TotalMinutes}:{audioPrevPos.Seconds:D2}";
            previewSlot.VideoDurationText = audioPrevDur > TimeSpan.Zero
                ? $"{(int)audioPrevDur.TotalMinutes}:{audioPrevDur.Seconds:D2}" : "0:00";
            previewSlot.IsTimerUpdating   = true;
            previewSlot.VideoPosition     = audioPrevSec;
            previewSlot.IsTimerUpdating   = false;
        }
        MediaElement? prevMe = PreviewSlot?.ActiveMediaElement;
        if (prevMe != null && previewSlot != null && !previewSlot.IsScrubberDragging && previewSlot.IsMediaReady)
        {
            int prevMeId = prevMe.GetHashCode();
            string prevTypeStr = previewSlot.Type == InputType.Video ? "Video" : "FolderVideo";

            TimeSpan pos = prevMe.Position;
            TimeSpan dur = previewSlot.VideoDurationSeconds > 0
                ? TimeSpan.FromSeconds(previewSlot.VideoDurationSeconds)
                : (prevMe.NaturalDuration.HasTimeSpan ? prevMe.NaturalDuration.TimeSpan : TimeSpan.Zero);

            System.Diagnostics.Trace.WriteLine(
                $"[VTRACE] {DateTime.Now:HH:mm:ss.fff} | slot={previewSlot.SlotIndex + 1} | type={prevTypeStr} | id=#{prevMeId:X} | TIMECODE-READ(preview)" +
                $" | pos={pos.TotalSeconds:F3}, VideoPosition_before={previewSlot.VideoPosition:F3}" +
                (pos.TotalSeconds == 0 ? " | ***POSITION-ZERO***" : ""));

            VideoFailTraceService.ObserveTimecode(false, previewSlot, prevMe, pos.TotalSeconds);

            // Write [PREVIEW] text values
            previewSlot.VideoElapsedText  = $"{(int)pos.TotalMinutes}:{pos.Seconds:D2}";
            previewSlot.VideoDurationText = dur > TimeSpan.Zero
                ? $"{(int)dur.TotalMinutes}:{dur.Seconds:D2}" : "0:00";

            previewSlot.IsTimerUpdating = true;
            previewSlot.VideoPosition   = pos.TotalSeconds;
            previewSlot.IsTimerUpdating = false;

            System.Diagnostics.Trace.WriteLine(
                $"[VTRACE] {DateTime.Now:HH:mm:ss.fff} | slot={previewSlot.SlotIndex + 1} | type={prevTypeStr} | id=#{prevMeId:X} | VideoPosition-WRITE(timer,preview)" +
                $" | written={pos.TotalSeconds:F3}" +
                (pos.TotalSeconds == 0 ? " | ***ZERO-WRITE***" : ""));
        }
        else if (prevMe != null && previewSlot is { } ps2)
        {
            string prevTypeStr = ps2.Type == InputType.Video ? "Video" : "FolderVideo";
            System.Diagnostics.Trace.WriteLine(
                $"[VTRACE] {DateTime.Now:HH:mm:ss.fff} | slot={previewSlot.SlotIndex + 1} | type={prevTypeStr} | id=#{prevMe.GetHashCode():X} | TIMECODE-SKIPPED(preview,IsMediaReady=false)" +
                $" | VideoPosition_preserved={ps2.VideoPosition:F3}");
        }
    }

    // ── File-missing handler ──────────────────────────────────────────────────

    private void OnFileMissing(int slotIndex, string filePath)
    {
        // Invoke runs this on the UI thread and blocks the calling thread until the dialog closes
        // and the slot is closed.
        Application.Current.Dispatcher.Invoke(() =>
        {
            MessageDialogs.FileMissing(Application.Current.MainWindow,
                Path.GetFileName(filePath), slotIndex + 1);
            // The slot is closed only after the user closes the dialog.
            CloseSlotCommand.Execute(slotIndex);
        });
    }

    // ── Helpers ───────────────────────────────────────────────────────────────

    private static bool IsFolderVideoItem(InputSlot slot)
    {
        var paths = slot.SlideImagePaths;
        if (paths == null || paths.Count == 0) return false;
        // An out-of-range index is clamped, so the check still looks at the first or last path
        // rather than throwing.
        int idx = Math.Clamp(slot.CurrentSlideIndex, 0, paths.Count - 1);
        return _videoExts.Contains(Path.GetExtension(paths[idx]));
    }

    // ── Dirty tracking setup ──────────────────────────────────────────────────

    private void SetupDirtyTracking()
    {
        // Slots already present are wired here; slots added later are wired in
        // OnSlotsCollectionChanged.
        Slots.CollectionChanged += OnSlotsCollectionChanged;
        foreach (InputSlot slot in Slots)
            slot.PropertyChanged += OnSlotPropertyChanged;
    }

    private void OnSlotsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.Action == NotifyCollectionChangedAction.Add && e.NewItems != null)
        {
            // Handlers are added on Add and removed on Remove, so a removed slot no longer dirties
            // the preset.
            foreach (InputSlot s in e.NewItems)
                s.PropertyChanged += OnSlotPropertyChanged;
            MarkDirty("slot added");
        }
        else if (e.Action == NotifyCollectionChangedAction.Remove && e.OldItems != null)
        {
            foreach (InputSlot s in e.OldItems)
                s.PropertyChanged -= OnSlotPropertyChanged;
            MarkDirty("slot removed");
        }
        else if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Move)
        {
            MarkDirty("slot reordered");
        }
        // The trial-cap notice is raised on every collection change, even when nothing is marked
        // dirty.
        OnPropertyChanged(nameof(IsTrialAtCap));   // cap tracks the same dimension
    }

    private void OnSlotPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A slot that recovers from a load failure may raise its failure toast again.
        if (sender is InputSlot { HasLoadFailed: false } recoveredSlot
            && e.PropertyName == nameof(InputSlot.HasLoadFailed))
            _liveFailureToasted.Remove(recoveredSlot);
        // The live slot playing while muted raises the unmute toast; unmuting dismisses it.
        if (sender is InputSlot { } liveInputSlot && liveInputSlot == LiveSlot)
        {
            // Fires only on the IsVideoPlaying change to playing, not on every property change
            // while the slot plays muted.
            bool startedPlayingMuted = e.PropertyName == nameof(InputSlot.IsVideoPlaying)
                && liveInputSlot.IsVideoPlaying
                && !liveInputSlot.AudioEnabled
                && liveInputSlot.Type is InputType.Video or InputType.ImageFolder or InputType.Audio;
            if (startedPlayingMuted)
            {
                RaiseUnmuteDisplayToast();
            }
            else if (e.PropertyName == nameof(InputSlot.AudioEnabled) && liveInputSlot.AudioEnabled)
            {
                UnmuteDisplayToastDismissRequested?.Invoke();
            }
        }

        // A null property name means all properties changed, but it is not taken as a preset
        // change.
        if (e.PropertyName == null || _nonDirtyProps.Contains(e.PropertyName))
            return;
        // Writes of the observed camera format must not dirty the preset.
        if (_writingObservedCameraFormat)
            return;
        MarkDirty("slot." + e.PropertyName + " changed");
    }

    private void MarkDirty(string reason)
    {
        // Returns early once dirty, so the trace records only the first reason since the last
        // save.
        if (IsPresetDirty)
            return;
        Trace.WriteLine("[PRESET] MarkDirty: " + reason);
        IsPresetDirty = true;
    }
    private void DoSavePreset(string filePath, bool showToast)
    {
        try
        {
            var config = _presetService.CaptureFromCurrentState(this);
            _presetService.SaveToFile(config, filePath);
            // The dirty flag is cleared only after SaveToFile returns; a failed save leaves it
            // set.
            IsPresetDirty = false;
            Trace.WriteLine("[PRESET] Saved to '" + filePath + "'");
            if (showToast)
            {
                Trace.WriteLine("[PRESET] Toast triggered for silent overwrite save");
                PresetSaved?.Invoke();
            }
        }
        catch (Exception ex)
        {
            // Save errors are shown to the user and not rethrown, so callers cannot tell the save
            // failed.
            MessageDialogs.SaveFailed(Application.Current.MainWindow, ex.Message);
        }
    }
}
