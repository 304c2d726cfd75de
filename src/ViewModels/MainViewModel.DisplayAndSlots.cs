using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DralaFen.App.Models;
using DralaFen.App.Services;
using DralaFen.App.Views;

namespace DralaFen.App.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Arms a one-shot timer that will speak the monitor-state toast once the
    /// HDMI handshake has actually happened. Anything still ticking from a
    /// previous event is superseded — the last event is the one that counts.
    ///
    /// The clauses decided when the timer *fires*, not here: sound feedback
    /// arrives asynchronously on its own thread, so the audio-change lookback
    /// needs to extend through the whole settle window rather than being sampled
    /// against "now" at arm time.
    /// </summary>
    private void ScheduleMonitorStateToast(string via, bool connected)
    {
        // These fields are read only when the timer fires, so a re-arm overwrites the pending
        // event's direction and source.
        _monitorToastConnected = connected;
        _monitorToastVia = via;
        _monitorToastArmedAt = DateTime.UtcNow;

        _monitorToastTimer?.Stop();
        // A fresh timer is built on every arm, and the previous one is stopped first. A burst of
        // monitor events therefore yields one toast, from the last event, one settle delay after
        // that event.
        _monitorToastTimer = new DispatcherTimer(DispatcherPriority.Normal)
        {
            Interval = MonitorToastSettleDelay
        };
        _monitorToastTimer.Tick += (_, _) => FireMonitorStateToast();
        _monitorToastTimer.Start();

        SoundTraceService.Log($"MONITORTOAST armed ({via}) — reporting in " +
                              $"{MonitorToastSettleDelay.TotalMilliseconds:0} ms. " +
                              $"audioChangePending='{_lastAudioChangeTo ?? "(none yet)"}' " +
                              $"age={(_lastAudioChangeTo != null ? $"{(DateTime.UtcNow - _lastAudioChangeAt).TotalMilliseconds:0}ms" : "-")}. " +
                              $"A second monitor event inside the window RESTARTS this timer rather than queueing a toast.");
    }

    /// <summary>
    /// Test-only entry point that fires the monitor-state toast synchronously.
    /// Routes through <see cref="FireMonitorStateToast"/> so the test exercises
    /// the same decision logic and the same value-posting path a real monitor
    /// event would hit.
    /// </summary>
    internal void FireMonitorStateToastForHarness(bool connected)
    {
        _monitorToastConnected = connected;
        _monitorToastVia = "harness";
        _monitorToastArmedAt = DateTime.UtcNow;
        FireMonitorStateToast();
    }

    private void FireMonitorStateToast()
    {
        // The timer is stopped and cleared before anything else, so this one-shot never ticks
        // twice. The harness path, which has no timer, also clears any timer still pending.
        _monitorToastTimer?.Stop();
        _monitorToastTimer = null;

        // The age is measured from arm time, not from the tick. A tick that the UI thread delayed
        // therefore shows up as elapsed time beyond the settle delay.
        var elapsed = DateTime.UtcNow - _monitorToastArmedAt;
        if (elapsed > AudioChangeLookback)
        {
            // We reached this only because the UI thread was starved for the whole
            // settle window. Every audio-change clause has almost certainly aged out
            // by now.
            SoundTraceService.Log(
                $"🔴 MONITORTOAST OVERRUN — arm→fire was {elapsed.TotalMilliseconds:0} ms, past the " +
                $"{AudioChangeLookback.TotalMilliseconds:0} ms audio lookback. ANY audio change for this " +
                $"event has already aged out and the clause will be missing. Raise the lookback or drop its " +
                $"age test — see the box on AudioChangeLookback. The UI thread was busy this long.");
        }

        // The audio clause is taken when the toast fires, not when it was armed, so an audio
        // change arriving during the settle window is still counted.
        var audioClause = TakeRecentAudioChange();
        var audioNow = SoundTraceService.ReadLiveDefaultRenderName();

        SoundTraceService.Log(
            $"MONITORTOAST firing ({_monitorToastVia}) — connected={_monitorToastConnected} " +
            $"audioClause='{audioClause ?? "(none)"}' audioNowLive='{audioNow ?? "(unread)"}' " +
            $"ftb={IsFtbActive} armToFire={elapsed.TotalMilliseconds:0}ms " +
            $"(settle={MonitorToastSettleDelay.TotalMilliseconds:0}ms, lookback={AudioChangeLookback.TotalMilliseconds:0}ms)");

        // Two independent clauses on this toast — audio and FTB. Both are always
        // reported; the receiver of MonitorStateToastRequested decides how they
        // are delivered.
        var audioSwitched = audioClause != null;

        // If no recent change was taken, the current live default render device is reported
        // instead. audioSwitched stays false in that case, so the receiver can tell the two apart.
        // Both may be null.
        var audioDevice = audioClause ?? audioNow;

        MonitorStateToastRequested?.Invoke(
            _monitorToastConnected ? "Monitor connected" : "Monitor disconnected",
            audioDevice,
            audioSwitched,
            IsFtbActive);
    }

    private void OnDisplaySettingsChanged(object? sender, EventArgs e)
    {
        // SystemEvents raises this on a non-UI thread. The work is marshalled to the dispatcher at
        // Send priority so it runs ahead of queued UI work. Every field and property below is
        // touched only on the UI thread.
        System.Windows.Application.Current?.Dispatcher.InvokeAsync(() =>
        {
            // Pull the freshest count and resolution-derived state from the service.
            var newSecondaryCount = _displayService.SecondaryDisplayCount();
            // The previous count is captured before the new one is stored. Comparing the two is
            // the only way this handler tells connect from disconnect; an equal count, such as a
            // move or resolution change, takes neither branch.
            var oldSecondaryCount = _knownSecondaryCount;
            _knownSecondaryCount = newSecondaryCount;
            HasSecondaryDisplay  = newSecondaryCount > 0;

            // Re-classify the topology on every settings change and raise the
            // event when it actually moved.
            var oldTopology = CurrentTopology;
            var newTopology = _displayService.GetTopology();
            CurrentTopology = newTopology;
            Trace.WriteLine(
                $"[TOPOLOGY] Settings change re-query: topology {oldTopology}→{newTopology} " +
                $"(secondary count {oldSecondaryCount}→{newSecondaryCount})");
            // The event is raised only on an actual change, and always after CurrentTopology
            // already holds the new value.
            if (newTopology != oldTopology)
            {
                DisplayTopologyChanged?.Invoke(oldTopology, newTopology);
            }

            // Refresh monitor list for the dropdown.
            DisplayDropdownItems.Clear();
            foreach (var item in _displayService.GetAvailableDisplays())
                DisplayDropdownItems.Add(item);

            // Update the media-canvas size on every settings change (independent
            // of the active-toggle state) so the operator's first Display Active
            // toggle after connecting a cable gets the right aspect.
            AudienceAspectRatio = _displayService.GetAudienceAspectRatio();
            _mediaRenderer.AudienceCanvasSize = _displayService.GetAudienceCanvasSize();
            Trace.WriteLine($"[ASPECT] AudienceAspectRatio updated to {AudienceAspectRatio:F4} (count {oldSecondaryCount}→{newSecondaryCount}), " +
                            $"AudienceCanvasSize={_mediaRenderer.AudienceCanvasSize.Item1}×{_mediaRenderer.AudienceCanvasSize.Item2}");
            ReReadSlidesIfScreenGrew("display settings changed");

            // Resize every loaded browser to the audience monitor's own dimensions
            // — see ResizeWebBrowsersToAudience. Monitor MOVE-only changes need
            // this too, since the secondary display's bounds can change without
            // a count change.
            ResizeWebBrowsersToAudience("display change");

            // Only a rise in the secondary count is treated as a connect, so going from 1 to 2
            // monitors also takes this path.
            if (newSecondaryCount > oldSecondaryCount)
            {
                // Connection event. Force both toggles ON so the operator's first
                // observable signal is the audience output blanking.
                Trace.WriteLine($"[OUTPUT] Monitor connect detected at {DateTime.Now:HH:mm:ss.fff}: " +
                                $"secondary count {oldSecondaryCount}→{newSecondaryCount}; " +
                                $"forcing Display Active=ON, FTB=ON");
                // FTB is raised before Display Active, so the output comes up blanked rather than
                // briefly showing content.
                IsFtbActive = true;
                IsDisplayActive = true;

                // Force the main window onto whatever monitor is now considered
                // primary, so the audience window lands on the monitor that is
                // NOT the operator's one.
                var mainWindow = System.Windows.Application.Current?.MainWindow;
                if (mainWindow is not null)
                {
                    // The main window must be placed first, because the audience choice below
                    // excludes the monitor the main window is on.
                    _displayService.MoveWindowToPrimary(mainWindow);
                    Trace.WriteLine($"[OUTPUT] VidSwitchr main window force-positioned to primary monitor " +
                                    $"at {DateTime.Now:HH:mm:ss.fff}");
                }

                // Hot-plug path: secondary display just appeared. Choose the
                // audience monitor NOW (rather than at OutputWindow construction)
                // and use its own width/height directly for the canvas size, so
                // the media canvas matches the actual audience monitor's aspect.
                var audience = mainWindow is not null
                    ? _displayService.ChooseAudienceMonitor(mainWindow)
                    : null;

                // "Audience" is exactly one monitor that is NOT the operator's one.
                // When none is found, stand down: treat the switcher as a single
                // display.
                if (audience is null)
                {
                    Trace.WriteLine($"[DISPLAY] Hot-plug activation stood down: no audience monitor distinct from main window; " +
                                    $"IsDisplayActive=false at {DateTime.Now:HH:mm:ss.fff}");
                    if (_outputWindow is not null)
                        _displayService.MoveOffScreen(_outputWindow);
                    IsDisplayActive = false;
                }
                else
                {
                    // A zero height falls back to 16:9 to avoid dividing by zero. For example,
                    // 1920×1080 gives 1.7778.
                    AudienceAspectRatio = audience.Height > 0
                        ? (double)audience.Width / audience.Height
                        : 16.0 / 9.0;
                    _mediaRenderer.AudienceCanvasSize = (audience.Width, audience.Height);
                    Trace.WriteLine($"[DISPLAY] Hot-plug audience canvas set from chosen monitor " +
                                    $"DISPLAY{audience.AudienceIndex + 1}: {audience.Width}×{audience.Height} " +
                                    $"ratio={AudienceAspectRatio:F4}");

                    // Slides are bitmaps rendered at the size of the audience
                    // monitor that was attached when the deck loaded. Bigger canvas
                    // → re-render. Done before UpdateContent so that call paints the
                    // full-size live slide.
                    ReReadSlidesIfScreenGrew("audience monitor connected");
                    // And web: the measurement only becomes trustworthy once the
                    // canvas has been fixed above.
                    ResizeWebBrowsersToAudience("hot-plug audience monitor");

                    if (_outputWindow is not null)
                    {
                        // Content is pushed before the window is positioned, so the live slot is
                        // painted at the new canvas size by the time the window lands on the
                        // audience monitor.
                        _outputWindow.UpdateContent(LiveSlot, true);
                        _displayService.PositionOnChosenDisplay(_outputWindow, audience);
                    }
                }

                // When the setting is off, FTB was only raised for the span of this handler. It is
                // released after the output has been positioned.
                if (!_appSettings.FtbOnMonitorReconnect)
                {
                    // Reveal latch OFF (the default): release FTB now — the audience
                    // sees the content promptly after the second monitor connects.
                    IsFtbActive = false;
                    Trace.WriteLine("[OUTPUT] Reconnect FTB latch is OFF (default) — FTB released after the " +
                                    "reveal blackout; the audience sees content now.");
                }
                else
                {
                    Trace.WriteLine("[OUTPUT] Reconnect FTB latch is ON — FTB stays up; " +
                                    "the operator reveals the audience screen deliberately.");
                }

                ScheduleMonitorStateToast("monitor connected", connected: true);
            }
            else if (newSecondaryCount < oldSecondaryCount)
            {
                Trace.WriteLine($"[OUTPUT] Monitor disconnect detected at {DateTime.Now:HH:mm:ss.fff}: " +
                                $"secondary count {oldSecondaryCount}→{newSecondaryCount}; " +
                                $"forcing Display Active=OFF, FTB=ON");
                // On disconnect the output window is moved off screen rather than closed, so it
                // can be positioned again on the next connect.
                if (_outputWindow is not null)
                    _displayService.MoveOffScreen(_outputWindow);
                IsDisplayActive = false;
                // Disconnect latch: default OFF; ON raises FTB and holds it for
                // the whole absence.
                if (_appSettings.FtbOnMonitorDisconnect)
                {
                    IsFtbActive = true;
                    Trace.WriteLine("[OUTPUT] Disconnect FTB latch is ON — FTB raised and held.");
                }
                else
                {
                    Trace.WriteLine("[OUTPUT] Disconnect FTB latch is OFF (default) — FTB NOT raised. " +
                                    "The reveal blackout on the next connect is what protects the audience.");
                }
                ScheduleMonitorStateToast("monitor disconnected", connected: false);
            }
        }, DispatcherPriority.Send);
    }

    private void OnPowerModeChanged(object sender, PowerModeChangedEventArgs e)
    {
        // Only Resume is acted on. Suspend and status changes are ignored.
        if (e.Mode != PowerModes.Resume) return;

        // This call is made synchronously on the event's thread, before the UI work is queued.
        AudioPlaybackService.NotifySystemResume();

        System.Windows.Application.Current?.Dispatcher.InvokeAsync(() =>
        {
            Trace.WriteLine("[POWER] System resume — activating FTB and muting live audio (fail-safe)");
            // FTB is raised unconditionally on resume, whatever the latch settings are.
            IsFtbActive = true;
            MuteLiveDisplay();
        });
    }

    public void CancelContentLoadsForShutdown()
    {
        // Only occupied slots are cancelled, and cancellation is cooperative, so loads may still
        // finish after this returns.
        foreach (var slot in Slots.Where(s => s.IsOccupied))
            slot.LoadCts?.Cancel();

        _pptxLoadQueue.Clear();

        if (ThumbnailHelper.IsPptxExportInFlight)
        {
            Trace.WriteLine("[SHUTDOWN] Cancelling in-flight PPTX COM export before exit…");
            // This blocks the caller for up to one second.
            var released = ThumbnailHelper.WaitForPptxExportToRelease(TimeSpan.FromSeconds(1));
            Trace.WriteLine(released
                ? "[SHUTDOWN] PPTX COM export cancelled and released cleanly before exit"
                : "[SHUTDOWN] PPTX COM export did not release within 1s — a stranded POWERPNT.EXE is possible");
        }
    }

    public void CleanupOutput()
    {
        // Handlers are detached from the static SystemEvents and CefSharpService events first.
        // Otherwise those events would keep this instance alive and could call into it after the
        // services below are disposed.
        Microsoft.Win32.SystemEvents.DisplaySettingsChanged -= OnDisplaySettingsChanged;
        Microsoft.Win32.SystemEvents.PowerModeChanged -= OnPowerModeChanged;
        CefSharpService.AddressChanged -= OnWebViewAddressChanged;
        CefSharpService.NavigationStateChanged -= OnNavigationStateChanged;
        _fileWatchService.Dispose();
        _fileLockService.Dispose();
        _statusBarService.Stop();
        _outputWindow?.Close();
        _outputWindow = null;
    }

    [RelayCommand]
    private void ToggleAutoAdvance(int index)
    {
        var slot = _inputSlotService.Slots[index];
        if (slot.IsAutoAdvancing)
        {
            StopAutoAdvance(slot);
            if (slot.Type == InputType.ImageFolder && slot.ActiveMediaElement is not null)
            {
                var p = slot.ActiveMediaElement;
                // Position is logged before and after Pause so the trace shows whether Pause moved
                // the playhead.
                Trace.WriteLine($"[VTRACE] {DateTime.Now:HH:mm:ss.fff} | slot={slot.SlotIndex + 1} | type=FolderVideo | id=#{p.GetHashCode():X} | surface=- | Pause(ToggleAutoAdvance-stop)" +
                                $" | posBefore={p.Position.TotalSeconds:F3}");
                slot.ActiveMediaElement.Pause();
                Trace.WriteLine($"[VTRACE] {DateTime.Now:HH:mm:ss.fff} | slot={slot.SlotIndex + 1} | type=FolderVideo | id=#{p.GetHashCode():X} | surface=- | Pause(ToggleAutoAdvance-stop)-done" +
                                $" | posAfter={p.Position.TotalSeconds:F3}");
                slot.IsVideoPlaying = false;
            }
        }
        else
        {
            StartAutoAdvance(slot);
            if (slot.Type == InputType.ImageFolder && slot.ActiveMediaElement is not null)
            {
                var outEl = slot.ActiveMediaElement;
                // IsVideoPlaying is set before any branch, including the pending-load branch where
                // playback has not started yet.
                slot.IsVideoPlaying = true;
                if (slot.IsMediaReady && slot.IsPreview)
                {
                    // Manual play (▶ button) of a Preview video's first clip.
                    Trace.WriteLine($"[VTRACE] {DateTime.Now:HH:mm:ss.fff} | slot={slot.SlotIndex + 1} | type=FolderVideo | id=#{outEl.GetHashCode():X} | surface=- | Play(manual-preview-direct)" +
                                    $" | posBefore={outEl.Position.TotalSeconds:F3}, VideoPosition={slot.VideoPosition:F3}, IsVideoPlaying=true");
                    // Explicit Pause() before Play because the auto-advance
                    // pipeline has a history of "open but not playing" failures.
                    outEl.Pause();
                    VideoFailTraceService.NoteTransportOnFailed("Play", "Play(manual-preview-direct)", slot, outEl);
                    outEl.Play();
                    if (slot.VideoPosition > 0)
                    {
                        // The seek happens only when the duration is known and the target is
                        // strictly inside it, so a saved position at or past the end leaves the
                        // clip at its start.
                        var nd = outEl.NaturalDuration;
                        if (nd.HasTimeSpan)
                        {
                            var target = TimeSpan.FromSeconds(slot.VideoPosition);
                            if (target < nd.TimeSpan)
                            {
                                // This seek comes after Play.
                                outEl.Position = target;
                                VideoFailTraceService.NotePositionWrite(outEl, "SEEK-AFTER-PLAY(manual-preview)", target);
                                Trace.WriteLine($"[VTRACE] {DateTime.Now:HH:mm:ss.fff} | slot={slot.SlotIndex + 1} | type=FolderVideo | id=#{outEl.GetHashCode():X} | surface=- | SEEK-AFTER-PLAY(manual-preview)" +
                                                $" | seekTo={slot.VideoPosition:F3}, posAfterSeek={outEl.Position.TotalSeconds:F3}");
                            }
                        }
                    }
                    Trace.WriteLine($"[VTRACE] {DateTime.Now:HH:mm:ss.fff} | slot={slot.SlotIndex + 1} | type=FolderVideo | id=#{outEl.GetHashCode():X} | surface=- | Play(manual-preview-direct)-done" +
                                    $" | posAfter={outEl.Position.TotalSeconds:F3}");
                }
                else if (slot.IsMediaReady)
                {
                    // Replaying only rewinds when within 250 ms of the end. For example, with a
                    // 10.000 s clip, any position at or after 9.750 s restarts at zero, while
                    // 9.700 s resumes where it is.
                    if (outEl.NaturalDuration.HasTimeSpan &&
                        outEl.Position >= outEl.NaturalDuration.TimeSpan - TimeSpan.FromMilliseconds(250))
                    {
                        // Restart from the beginning only if within 250ms of the end.
                        Trace.WriteLine($"[VTRACE] {DateTime.Now:HH:mm:ss.fff} | slot={slot.SlotIndex + 1} | type=FolderVideo | id=#{outEl.GetHashCode():X} | surface=- | SEEK-zero(near-end,AutoAdvance-start)" +
                                        $" | posBefore={outEl.Position.TotalSeconds:F3}, dur={outEl.NaturalDuration.TimeSpan.TotalSeconds:F3}");
                        outEl.Position = TimeSpan.Zero;
                        VideoFailTraceService.NotePositionWrite(outEl, "SEEK-zero(near-end,AutoAdvance-start)", TimeSpan.Zero);
                    }
                    Trace.WriteLine($"[VTRACE] {DateTime.Now:HH:mm:ss.fff} | slot={slot.SlotIndex + 1} | type=FolderVideo | id=#{outEl.GetHashCode():X} | surface=- | Play(AutoAdvance-start,ready)" +
                                    $" | posBefore={outEl.Position.TotalSeconds:F3}, IsPreview={slot.IsPreview}");
                    VideoFailTraceService.NoteTransportOnFailed("Play", "Play(AutoAdvance-start,ready)", slot, outEl);
                    outEl.Play();
                    Trace.WriteLine($"[VTRACE] {DateTime.Now:HH:mm:ss.fff} | slot={slot.SlotIndex + 1} | type=FolderVideo | id=#{outEl.GetHashCode():X} | surface=- | Play(AutoAdvance-start,ready)-done" +
                                    $" | posAfter={outEl.Position.TotalSeconds:F3}, IsPreview={slot.IsPreview}");
                }
                else if (slot.IsPreview)
                {
                    // Defensive: IsMediaReady may be false on a Preview browse-open
                    // (MediaElement.MediaOpened not fired yet at the time the
                    // operator clicked ▶). Play directly anyway — Preview should
                    // always play when the operator requests it, even before
                    // MediaOpened lands.
                    Trace.WriteLine($"[VTRACE] {DateTime.Now:HH:mm:ss.fff} | slot={slot.SlotIndex + 1} | type=FolderVideo | id=#{outEl.GetHashCode():X} | surface=- | Play(manual-preview-direct,pending-open)" +
                                    $" | posBefore={outEl.Position.TotalSeconds:F3}, IsVideoPlaying=true, VideoPosition={slot.VideoPosition:F3}");
                    VideoFailTraceService.NoteTransportOnFailed("Play", "Play(manual-preview-direct,pending-open)", slot, outEl);
                    outEl.Play();
                    Trace.WriteLine($"[VTRACE] {DateTime.Now:HH:mm:ss.fff} | slot={slot.SlotIndex + 1} | type=FolderVideo | id=#{outEl.GetHashCode():X} | surface=- | Play(manual-preview-direct,pending-open)-done" +
                                    $" | posAfter={outEl.Position.TotalSeconds:F3}");
                }
                else
                {
                    // Live surface with media still loading — preserve the
                    // queued-auto-play semantics so MediaOpened arrival drives
                    // the actual Play (otherwise we'd Play against an unloaded
                    // source and silently miss when MediaOpened lands).
                    slot.AutoPlayOnLoad = true;
                    Trace.WriteLine($"[VTRACE] {DateTime.Now:HH:mm:ss.fff} | slot={slot.SlotIndex + 1} | type=FolderVideo | id=#{outEl.GetHashCode():X} | surface=- | AutoAdvance-start-SIGNALED(pending-load)" +
                                    $" | pos={outEl.Position.TotalSeconds:F3}, IsPreview={slot.IsPreview}");
                }
            }
        }
        UpdateVideoTimecodeTimer();
    }

    [RelayCommand]
    private void CloseSlot(int index)
    {
        var isLive = _inputSlotService.LiveSlotIndex == index;
        var isPreview = _inputSlotService.PreviewSlotIndex == index;
        var slot = _inputSlotService.Slots[index];
        // The load is cancelled and its token dropped before anything else, so a load still in
        // flight is cancelled before the slot's resources are torn down below.
        slot.LoadCts?.Cancel();
        slot.LoadCts = null;
        // Remove any queued (not-yet-started) PPTX load for this slot so the background
        // worker doesn't attempt to load a file that's no longer in the slot.
        if (slot.IsQueuedForLoad)
        {
            var removedPath = slot.FilePath;
            if (_pptxLoadQueue.Count > 0)
            {
                // ToArray snapshots the queue so it can be filtered; the path match ignores case.
                // Every entry equal to the closed slot's path is dropped, so a duplicate path
                // queued for another slot is dropped as well. The remaining entries keep their
                // order when re-enqueued.
                var remaining = _pptxLoadQueue.ToArray()
                    .Where(p => !string.Equals(p, removedPath, StringComparison.OrdinalIgnoreCase))
                    .ToArray();
                _pptxLoadQueue.Clear();
                foreach (var item in remaining)
                    _pptxLoadQueue.Enqueue(item);
            }
        }
        _slideReReads.Remove(slot);
        if (slot.IsAutoAdvancing) StopAutoAdvance(slot);
        slot.OnFolderVideoEnded = null;
        _liveFailureToasted.Remove(slot);
        _unavailableWarnSuppressed.Remove(slot);
        // Release the audio playback for an audio slot.
        if (slot.Type == InputType.Audio) AudioPlaybackService.Close(slot);
        if (slot.ActiveMediaElement is not null)
        {
            var meHash = slot.ActiveMediaElement.GetHashCode();
            var typeStr = slot.Type == InputType.Video ? "Video"
                : slot.Type == InputType.ImageFolder ? "FolderVideo"
                : slot.Type.ToString();
            Trace.WriteLine($"[VTRACE] {DateTime.Now:HH:mm:ss.fff} | slot={slot.SlotIndex + 1} | type={typeStr} | id=#{meHash:X} | surface=- | Stop(CloseSlot)" +
                            $" | pos={slot.ActiveMediaElement.Position.TotalSeconds:F3}");
            slot.ActiveMediaElement.Stop();
            // The source is cleared after Stop so the media element releases the file before the
            // file lock is dropped further down.
            slot.ActiveMediaElement.Source = null;
        }
        slot.ActiveMediaElement = null;
        if (slot.WebBrowserInstanceId is Guid wbGuid)
        {
            CefSharpService.DisposeBrowser(wbGuid);
        }

        if (slot.CameraInstanceId is Guid camGuid)
        {
            CameraCaptureService.Release(camGuid);
            slot.CameraInstanceId = null;
        }

        if (slot.Type == InputType.Camera)
            CameraAudioService.Close(slot);

        // Watches and locks are keyed by slot index, and ClearSlot shifts every later slot down by
        // one. So every index from here to the end is released before the removal and re-acquired
        // against the shifted slots afterwards. Closing slot 2 of 5 unwatches 2..4, then watches
        // the new 2..3.
        var countBeforeClear = _inputSlotService.Slots.Count;
        for (var i = index; i < countBeforeClear; i++)
        {
            _fileWatchService.UnwatchSlot(i);
            _fileLockService.UnlockSlot(i);
        }

        _inputSlotService.ClearSlot(index);

        // This loop reads the count after ClearSlot, so it covers one index fewer than the release
        // loop above. A PowerPoint slot whose slide images are still null is watched but not
        // locked.
        for (var i = index; i < _inputSlotService.Slots.Count; i++)
        {
            var reindexed = _inputSlotService.Slots[i];
            _fileWatchService.WatchSlot(reindexed);
            if (reindexed.Type != InputType.PowerPoint || reindexed.SlideImagePaths != null)
                _fileLockService.LockSlot(reindexed);
        }

        // These notifications are raised after ClearSlot, because LiveSlot and PreviewSlot resolve
        // through indices that may have shifted.
        OnPropertyChanged(nameof(LiveSlot));
        OnPropertyChanged(nameof(PreviewSlot));
        UpdateWebNavState(LiveSlot);
        UpdatePreviewWebNavState(PreviewSlot);
        if (isPreview) PreviewContent = null;
        if (isLive)
        {
            UpdateProgramContent();
            // The audience screen drops the closed input along with the program panel.
            RefreshOutput();
        }
    }

    [RelayCommand]
    private void ToggleLoop(int index)
    {
        var slot = _inputSlotService.Slots[index];
        slot.LoopEnabled = !slot.LoopEnabled;

        if (slot.LoopEnabled && slot.Type == InputType.ImageFolder)
        {
            var count = slot.SlideImagePaths?.Count ?? 0;
            // When loop is turned on while the slot sits on its last image, it rewinds to the
            // first. With 5 images, index 4 becomes 0, and the program output refreshes only if
            // this slot is live. Turning loop off never moves the index.
            if (count > 0 && slot.CurrentSlideIndex >= count - 1)
            {
                slot.CurrentSlideIndex = 0;
                if (LiveSlot == slot)
                {
                    UpdateProgramContent();
                    RefreshOutput();
                }
            }
        }
    }
}
