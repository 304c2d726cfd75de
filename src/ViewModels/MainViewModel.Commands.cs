/*
 * Swaps the Preview and Live input slots and handles the timer and speaker-notes dialogs and timer
 * pause toggles for the slot in each role. SwitchMedia captures both slots before the swap, pauses
 * the outgoing source now or defers the pause, and delegates the swap to the slot service. It then
 * rewires callbacks and raises change notifications, and plays the change as a switch transition,
 * a cross-fade or an instant refresh. Both transition paths end in one shared terminal action,
 * which clears the in-flight flag and applies a deferred pause once. The timer commands snapshot
 * the matching canvas, seed a TimerDialog from the slot, and write the result back only on OK; the
 * Preview variants never push to the output window.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using DralaFen.App.Models;
using DralaFen.App.Services;
using DralaFen.App.Views;
using CommunityToolkit.Mvvm.Input;

namespace DralaFen.App.ViewModels;

public partial class MainViewModel
{
    /// <summary>
    /// Swaps the Preview and Live slots. Pauses the outgoing source (deferred to the transition
    /// terminal while a switch transition runs), then runs the configured switch transition, the
    /// cross-fade panel or an instant refresh.
    /// </summary>
    [RelayCommand]
    private void SwitchMedia()
    {
        // Captured before the swap, because LiveSlot and PreviewSlot are read again after the slot
        // service switches them.
        var outgoing = LiveSlot;
        var incoming = PreviewSlot;

        // Returns before any state changes, so when the incoming slot is blocked nothing is
        // paused, stopped or rewired.
        if (incoming != null && BlockPanelLoadIfUnavailable(incoming)) return;

        System.Diagnostics.Trace.WriteLine(
            $"[VTRACE] {DateTime.Now:HH:mm:ss.fff} | SWITCH-MEDIA-ENTRY" +
            $" | out=slot{outgoing?.SlotIndex + 1} type={outgoing?.Type}" +
            $" ME=#{outgoing?.ActiveMediaElement?.GetHashCode():X}" +
            $" pos={outgoing?.ActiveMediaElement?.Position.TotalSeconds:F3}" +
            $" VP={outgoing?.VideoPosition:F3} IsPlaying={outgoing?.IsVideoPlaying} IsReady={outgoing?.IsMediaReady}" +
            $" | in=slot{incoming?.SlotIndex + 1} type={incoming?.Type}" +
            $" ME=#{incoming?.ActiveMediaElement?.GetHashCode():X}" +
            $" VP={incoming?.VideoPosition:F3} IsPlaying={incoming?.IsVideoPlaying} IsReady={incoming?.IsMediaReady}");

        // Computed before the pause step so that deferring the pause and running the transition
        // follow the same decision. If this is true but no switch-transition handler is attached,
        // the pause is still deferred and is then applied by the direct terminal call at the end.
        bool transitionsActive = SwitchTransitionsEnabled
            && SelectedSwitchTransitionStyle != SwitchTransitionStyle.None;

        // Stop auto-advance before switching.
        StopAutoAdvanceAll();

        // Drop the outgoing slot's folder-video end callback.
        if (outgoing != null)
            outgoing.OnFolderVideoEnded = null;

        // ── Pause the outgoing slot's ME ───────────────────────────────────────
        // Deferred: when a transition is about to run, the outgoing video keeps playing inside
        // the cover; the pause is applied at the transition terminal.
        MediaElement? deferredPauseMe = null;
        // Set only together with deferredPauseMe, which is why the deferred action can use the
        // null-forgiving operator on it.
        InputSlot? deferredPauseSlot = null;
        // Audio is paused at once even when a transition will run; only a MediaElement-backed
        // source can keep playing under the cover.
        if (outgoing?.Type == InputType.Audio)
        {
            System.Diagnostics.Trace.WriteLine(
                $"[VTRACE] {DateTime.Now:HH:mm:ss.fff} | slot={outgoing.SlotIndex + 1} | type=Audio" +
                $" | surface=Program panel | Pause(SwitchMedia)");
            // The service pauses the audio; the flag below keeps the slot's state in step with it.
            AudioPlaybackService.Pause(outgoing);
            outgoing.IsVideoPlaying = false;
        }
        else if (outgoing?.ActiveMediaElement != null)
        {
            // The hash identifies this MediaElement instance in the trace lines, so the same
            // element can be followed across the switch.
            var outMe     = outgoing.ActiveMediaElement;
            var outMeHash = outMe.GetHashCode();
            System.Diagnostics.Trace.WriteLine(
                $"[VTRACE] {DateTime.Now:HH:mm:ss.fff} | slot={outgoing.SlotIndex + 1} | type={(outgoing.Type == InputType.Video ? "Video" : "FolderVideo")}" +
                $" | id=#{outMeHash:X} | surface=Program panel | Pause(SwitchMedia)" +
                $" | posBefore={outMe.Position.TotalSeconds:F3}");
            // Deferring keeps the outgoing picture moving under the transition; an immediate pause
            // would freeze it for the length of the cover.
            if (transitionsActive)
            {
                deferredPauseMe = outMe;
                deferredPauseSlot = outgoing;
                System.Diagnostics.Trace.WriteLine(
                    $"[TRANS] outgoing ME pause deferred: slot={outgoing.SlotIndex + 1}, ME=#{outMeHash:X} — keeps playing inside the cover");
            }
            else
            {
                // With no transition the element is paused here, and the "done" trace records the
                // position after the pause.
                outgoing.ActiveMediaElement.Pause();
                System.Diagnostics.Trace.WriteLine(
                    $"[VTRACE] {DateTime.Now:HH:mm:ss.fff} | slot={outgoing.SlotIndex + 1} | type={(outgoing.Type == InputType.Video ? "Video" : "FolderVideo")}" +
                    $" | id=#{outMeHash:X} | surface=Program panel | Pause(SwitchMedia)-done" +
                    $" | posAfter={outMe.Position.TotalSeconds:F3}");
            }
            // Cleared on both paths, so the slot reports not playing even while a deferred element
            // still runs until the terminal.
            outgoing.IsVideoPlaying = false;
        }

        // Applies the deferred outgoing-ME pause exactly once.
        bool deferredPauseApplied = false;
        // The terminal can be reached more than once, since it is passed to both switchTransition
        // and RefreshOutputWithSwitchTransition. The captured flag makes the second call a no-op.
        var applyOutgoingPause = new Action(() =>
        {
            // Returns when the pause was already applied or when nothing was deferred (audio, no
            // element, or no transition).
            if (deferredPauseApplied || deferredPauseMe == null) return;
            // Set before Pause so that a re-entrant call during the pause cannot pause the element
            // twice.
            deferredPauseApplied = true;
            System.Diagnostics.Trace.WriteLine(
                $"[TRANS] deferred outgoing pause applied: slot={deferredPauseSlot!.SlotIndex + 1}, " +
                $"ME=#{deferredPauseMe.GetHashCode():X}, pos={deferredPauseMe.Position.TotalSeconds:F3}");
            deferredPauseMe.Pause();
        });

        // ── Switch-transition terminal completion ──────────────────────────────
        var onSwitchTerminal = new Action(() =>
        {
            // Clears the in-flight flag first, so the switch counts as finished even if the pause
            // that follows throws.
            SetSwitchInFlight(false);
            applyOutgoingPause();
        });

        // Covers Video and Audio only. The flag is set before the swap and the panel refresh, so
        // it is already in place when the incoming slot loads as Live.
        bool autoPlayOnSwitch = IsAutoPlayOnSwitch
                                && incoming != null
                                && incoming.Type is InputType.Video or InputType.Audio;
        if (autoPlayOnSwitch)
            incoming!.AutoPlayOnLoad = true;

        // Sources that use the fade transition get the cross-fade panel.
        bool fadePanel = incoming?.UseFadeTransition == true
            && incoming.Type is InputType.Video or InputType.FolderVideo or InputType.Audio or InputType.YouTube;

        System.Diagnostics.Trace.WriteLine(
            $"[TRANSITION] SwitchMedia entered: from=slot{outgoing?.SlotIndex + 1 ?? 0}, " +
            $"to=slot{incoming?.SlotIndex + 1 ?? 0}, fadePanel={fadePanel}; " +
            $"{DateTime.Now:HH:mm:ss.fff}");

        // Performs the swap; every line after this that reads LiveSlot or PreviewSlot sees the new
        // assignment.
        _inputSlotService.SwitchMedia();
        // Both slots are rewired because each has changed role, and the outgoing slot's
        // folder-video end callback was already dropped above.
        WireSlotCallbacks(LiveSlot);
        WireSlotCallbacks(PreviewSlot);
        // String-named notifications refresh the bindings on both slot properties after the
        // service changed them underneath.
        OnPropertyChanged("LiveSlot");
        OnPropertyChanged("PreviewSlot");

        // Live and Preview each get their own web navigation state update.
        UpdateWebNavState(LiveSlot);
        UpdatePreviewWebNavState(PreviewSlot);

        // Set only on the switch-transition path; it decides at the end whether the output refresh
        // runs with the transition or the terminal is called directly.
        bool visualTransitionStarted = false;
        // Copied into a local so the deferred output refresh uses the style in force at the press,
        // even if the selection changes before the dispatcher runs it.
        var transitionStyle = SelectedSwitchTransitionStyle;

        // The property pattern copies the handler into a local and checks it for null in one step.
        if (transitionsActive
            && DisplayPanelSwitchTransitionRequested is { } switchTransition)
        {
            System.Diagnostics.Trace.WriteLine(
                $"[TRANS] switch transition start: style={transitionStyle}, " +
                "surfaces=Program panel+Output window, " +
                $"out=slot{outgoing?.SlotIndex + 1 ?? 0}({outgoing?.Type.ToString() ?? "none"}), " +
                $"in=slot{incoming?.SlotIndex + 1 ?? 0}({incoming?.Type.ToString() ?? "none"}), " +
                $"deferredPause={deferredPauseMe != null}; {DateTime.Now:HH:mm:ss.fff}");

            // The visual transition starts at the button press; onSwitchTerminal (deferred pause)
            // fires when the transition completes.
            SetSwitchInFlight(true);
            // Receives the pre-swap outgoing slot, RefreshPanels to run at the cut, and the
            // terminal to run when the transition completes.
            switchTransition(
                transitionStyle,
                outgoing,
                new Action(RefreshPanels),
                onSwitchTerminal);
            // Only this path leaves the terminal for the transition to call; the other two
            // branches reach the direct call at the end.
            visualTransitionStarted = true;
        }
        else if (fadePanel && DisplayPanelCrossFadeRequested != null)
        {
            // No switch transition: the cross-fade panel covers the switch instead of an instant cut.
            SetSwitchInFlight(false);
            System.Diagnostics.Trace.WriteLine(
                $"[TRANSITION] DisplayPanelCrossFadeRequested fired: {DateTime.Now:HH:mm:ss.fff}");
            // The cross-fade handler receives RefreshPanels, so the panel content changes under
            // the fade instead of cutting.
            DisplayPanelCrossFadeRequested?.Invoke(new Action(RefreshPanels));
        }
        else
        {
            SetSwitchInFlight(false);
            // Instant path: the panels refresh synchronously with no cover.
            RefreshPanels();
        }
        System.Diagnostics.Trace.WriteLine(
            $"[VTRACE] {DateTime.Now:HH:mm:ss.fff} | SWITCH-MEDIA-POST-REFRESH" +
            $" | live=slot{LiveSlot?.SlotIndex + 1} ME=#{LiveSlot?.ActiveMediaElement?.GetHashCode():X}" +
            $" IsReady={LiveSlot?.IsMediaReady} IsPlaying={LiveSlot?.IsVideoPlaying} VP={LiveSlot?.VideoPosition:F3}" +
            $" | preview=slot{PreviewSlot?.SlotIndex + 1} ME=#{PreviewSlot?.ActiveMediaElement?.GetHashCode():X}" +
            $" IsReady={PreviewSlot?.IsMediaReady} IsPlaying={PreviewSlot?.IsVideoPlaying} VP={PreviewSlot?.VideoPosition:F3}");
        // Runs after the panel refresh so the timecode timer reflects the new Live slot.
        UpdateVideoTimecodeTimer();

        // Autoplay on switch: turn on auto-advance for the new Live slot if it isn't advancing yet.
        if (IsAutoPlayOnSwitch && LiveSlot != null
            && LiveSlot.Type is InputType.Video or InputType.FolderVideo or InputType.YouTube
            && !LiveSlot.IsAutoAdvancing)
        {
            // The command is a toggle, so the IsAutoAdvancing check keeps it from switching off an
            // advance that is already running. Audio is not in this type set, unlike the autoplay
            // flag set before the swap.
            ToggleAutoAdvanceCommand.Execute(LiveSlot.SlotIndex);
        }

        if (PreviewSlot != null)
        {
            // Applied to the slot that has just become Preview.
            AutoMutePreviewIfNeeded(PreviewSlot);
        }

        // A visual transition refreshes the output with the transition; otherwise the deferred
        // pause is applied now and the output is refreshed plainly.
        if (visualTransitionStarted)
        {
            // Queued at Render priority, so the output refresh runs after the work already queued
            // at higher priority. The returned operation is discarded.
            _ = System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                // The terminal given here is the same instance given to switchTransition, so the
                // shared guard limits the pause to one.
                RefreshOutputWithSwitchTransition(transitionStyle, outgoing, onSwitchTerminal);
            }, System.Windows.Threading.DispatcherPriority.Render);
        }
        else
        {
            // Direct terminal: clears the in-flight flag and applies a pause that was deferred but
            // had no transition to run it.
            onSwitchTerminal();
            // The plain output refresh is queued after the terminal, so the outgoing element is
            // already paused when it runs.
            _ = System.Windows.Application.Current.Dispatcher.InvokeAsync(RefreshOutput, System.Windows.Threading.DispatcherPriority.Render);
        }
    }

    // ── Timer commands ────────────────────────────────────────────────────────

    /// <summary>
    /// Opens the timer dialog for the live slot and applies the result on OK. Clearing is done
    /// by entering "00:00" — no separate button required.
    /// </summary>
    [RelayCommand]
    private void OpenTimerDialog()
    {
        // Read once, so later changes to LiveSlot do not redirect the writes made after the dialog
        // closes.
        var slot = LiveSlot;
        // Without a Live slot no dialog opens.
        if (slot == null) return;

        // Tells the dialog whether a timer existed when it opened; the duration below is 0 when it
        // did not.
        var dlg = new TimerDialog { Owner = Application.Current.MainWindow, HadTimerAtOpen = slot.TimerEnabled };

        // Snapshot the Program canvas (ProgramContentControl) for the dialog.
        BitmapSource? slotSnapshot = null;
        string snapSource = "none";
        // Any failure in the capture leaves the snapshot null, and the dialog is opened without
        // one.
        try
        {
            var mainWindow = Application.Current.MainWindow as MainWindow;
            if (mainWindow != null)
            {
                var progCC = mainWindow.ProgramContentControl;
                // Truncated to whole pixels; for example 640.7 × 360.4 becomes 640 × 360.
                int pw = (int)progCC.ActualWidth, ph = (int)progCC.ActualHeight;
                // RenderTargetBitmap needs a positive size; a control that has not been laid out
                // reports zero.
                if (pw > 0 && ph > 0)
                {
                    // At 96 DPI one device-independent unit maps to one pixel, so the bitmap
                    // matches the control's on-screen size.
                    var rtb = new RenderTargetBitmap(pw, ph, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                    rtb.Render(progCC);
                    // Freezing makes the bitmap read-only, so the dialog can hold it without it
                    // changing.
                    rtb.Freeze();
                    slotSnapshot = rtb;
                    snapSource = $"ProgramContentControl {pw}×{ph}";
                }
                else snapSource = $"ProgramContentControl ActualSize=({pw},{ph}) — zero dimensions";
            }
            else snapSource = "MainWindow cast failed";
        }
        catch (Exception ex)
        {
            // Only the message is kept for the trace; the exception goes no further.
            snapSource = "RTB error: " + ex.Message;
        }
        System.Diagnostics.Trace.WriteLine($"[TIMER] Canvas snapshot captured: source={snapSource}, success={slotSnapshot != null}");

        dlg.SetSlotSnapshot(slotSnapshot);

        // Any mode other than CountUp is shown as "Countdown".
        string modeName = slot.TimerMode == TimerMode.CountUp ? "CountUp" : "Countdown";
        // A disabled timer is shown with duration 0, so the dialog opens empty instead of showing
        // a stale duration.
        dlg.SetValues(
            slot.TimerEnabled ? slot.TimerDurationSeconds : 0,
            slot.TimerTextColor, modeName,
            slot.TimerPositionXPercent, slot.TimerPositionYPercent,
            slot.TimerFontSizePercent, slot.TimerFontFamily,
            slot.SpeakerNotesText, slot.SpeakerNotesFontFamily,
            slot.SpeakerNotesFontSizePercent, slot.SpeakerNotesPositionXPercent,
            slot.SpeakerNotesPositionYPercent);

        // Cancel or closing the dialog (false or null) returns before anything is written to the
        // slot.
        if (dlg.ShowDialog() != true) return;

        // Each font property is written from its own dialog value, so the timer and the notes
        // fonts stay independent.
        slot.TimerFontFamily               = dlg.TimerFontFamily;
        // The font and notes values are written before the duration check, so they are saved even
        // when the timer is cleared or was never on.
        slot.TimerFontSizePercent          = dlg.TimerFontSizePercent;
        slot.SpeakerNotesText              = dlg.SpeakerNotesText;
        slot.SpeakerNotesFontFamily        = dlg.SpeakerNotesFontFamily;
        slot.SpeakerNotesFontSizePercent   = dlg.SpeakerNotesFontSizePercent;
        slot.SpeakerNotesPositionXPercent  = dlg.SpeakerNotesPositionXPercent;
        slot.SpeakerNotesPositionYPercent  = dlg.SpeakerNotesPositionYPercent;

        System.Diagnostics.Trace.WriteLine($"[TIMER] Font selected: target=timer, font={dlg.TimerFontFamily}");
        System.Diagnostics.Trace.WriteLine($"[TIMER] Font selected: target=speaker notes, font={dlg.SpeakerNotesFontFamily}");
        // Long notes are cut to their first 30 characters plus "..." in the trace.
        System.Diagnostics.Trace.WriteLine(
            $"[TIMER] Speaker notes text changed: text='{(dlg.SpeakerNotesText.Length > 30 ? dlg.SpeakerNotesText[..30] + "..." : dlg.SpeakerNotesText)}', visible={slot.HasSpeakerNotes}");

        // Runs before the clear branch, so notes reach the output window whether or not a timer is
        // set.
        PushSpeakerNotesToOutputWindow();   // push update to output window regardless

        // A total of 0 means "no timer", so entering "00:00" clears the timer.
        if (dlg.TotalSeconds <= 0)
        {
            // When the timer was already off, none of its fields change; only the notes written
            // above take effect.
            if (slot.TimerEnabled)
            {
                // Resets every timer field to its defaults (Countdown, white, position 0,0), so a
                // later new timer starts from a clean state.
                slot.TimerEnabled          = false;
                slot.TimerDurationSeconds  = 0;
                slot.TimerRemainingSeconds = 0;
                slot.TimerIsPaused         = false;
                slot.TimerMode             = TimerMode.Countdown;
                slot.TimerTextColor        = "White";
                slot.TimerPositionXPercent = 0;
                slot.TimerPositionYPercent = 0;

                System.Diagnostics.Trace.WriteLine($"[TIMER] Timer cleared: slot={slot.SlotIndex}, name='{slot.DisplayName}'");
                // Only sent when a timer was actually removed, so the output window drops it.
                PushTimerToOutputWindow();
            }

            // Notes also affect the font sizes: recompute unconditionally.
                System.Windows.Application.Current.Dispatcher.BeginInvoke(
                    System.Windows.Threading.DispatcherPriority.Render,
                    new Action(() =>
                    {
                        if (Application.Current.MainWindow is MainWindow mainWindow)
                            mainWindow.RefreshTimerFontSizes();
                    }));
            // Returns before EnsureTimerTickRunning, so clearing never starts the tick.
            return;
        }

        // Read before being overwritten, for the created-or-edited trace below.
        int oldDuration = slot.TimerDurationSeconds;
        bool wasEnabled = slot.TimerEnabled;
        // Any selection other than "CountUp" is treated as Countdown.
        var newMode = dlg.SelectedMode == "CountUp" ? TimerMode.CountUp : TimerMode.Countdown;

        slot.TimerEnabled          = true;
        slot.TimerMode             = newMode;
        slot.TimerDurationSeconds  = dlg.TotalSeconds;
        // A count-up starts at 0 and a countdown at the full duration; for example 90 s gives
        // remaining 90 as a countdown and 0 as a count-up. OK on an existing timer therefore
        // restarts it, so one at 30 s of 90 goes back to 90.
        slot.TimerRemainingSeconds = newMode == TimerMode.CountUp ? 0 : dlg.TotalSeconds;
        slot.TimerTextColor        = dlg.SelectedTextColor;
        // Saving always leaves the timer running, even if it was paused before.
        slot.TimerIsPaused         = false;
        slot.TimerPositionXPercent = dlg.PositionXPercent;
        slot.TimerPositionYPercent = dlg.PositionYPercent;

        if (!wasEnabled)
            System.Diagnostics.Trace.WriteLine(
                $"[TIMER] Timer created: slot={slot.SlotIndex}, name='{slot.DisplayName}', " +
                $"duration={dlg.TotalSeconds}s, mode={dlg.SelectedMode}, color={dlg.SelectedTextColor}");
        else
            System.Diagnostics.Trace.WriteLine(
                $"[TIMER] Timer edited: slot={slot.SlotIndex}, " +
                $"oldDuration={oldDuration}s, newDuration={dlg.TotalSeconds}s, mode={dlg.SelectedMode}");
        System.Diagnostics.Trace.WriteLine(
            $"[TIMER] Position applied on OK: slot={slot.SlotIndex}, " +
            $"posX={dlg.PositionXPercent:F1}%, posY={dlg.PositionYPercent:F1}%");

        // Started before the push, so the output window gets a timer that is already ticking.
        EnsureTimerTickRunning();
        PushTimerToOutputWindow();
        // Recompute the timer font sizes once the new values have rendered.
        System.Windows.Application.Current.Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Render,
            new Action(() =>
            {
                // Deferred to Render priority so the font sizes are measured after the new values
                // are applied.
                if (Application.Current.MainWindow is MainWindow mainWindow)
                    mainWindow.RefreshTimerFontSizes();
            }));
    }

    /// <summary>Toggles the freeze on the live slot's timer. No-op when the timer is off.</summary>
    [RelayCommand]
    private void ToggleTimerPlayPause()
    {
        var slot = LiveSlot;
        // Covers both cases, a missing Live slot and a timer that is off, with one comparison.
        if (slot?.TimerEnabled != true) return;

        slot.TimerIsPaused = !slot.TimerIsPaused;
        System.Diagnostics.Trace.WriteLine(
            $"[TIMER] Timer {(slot.TimerIsPaused ? "paused" : "resumed")}: " +
            $"slot={slot.SlotIndex}, value={slot.TimerRemainingSeconds:F0}s, mode={slot.TimerMode}");

        // Only resuming needs the tick; pausing leaves the tick as it is and just sets the flag.
        if (!slot.TimerIsPaused)
            EnsureTimerTickRunning();

        // Sent on both pause and resume, so the output window shows the frozen or running state.
        PushTimerToOutputWindow();
    }

    // ── PREVIEW timer commands (no output-window updates) ────────────────────

    [RelayCommand]
    private void OpenTimerDialogPreview()
    {
        // Same flow as OpenTimerDialog but for the Preview slot; nothing here reaches the output
        // window, including the speaker notes.
        var slot = PreviewSlot;
        if (slot == null) return;

        // HadTimerAtOpen reflects the Preview slot's timer.
        var dlg = new TimerDialog { Owner = Application.Current.MainWindow, HadTimerAtOpen = slot.TimerEnabled };

        // Snapshot the Preview canvas (PreviewContentControl), symmetric to the Program capture
        // in OpenTimerDialog.
        BitmapSource? slotSnapshot = null;
        string snapSource = "none";
        try
        {
            var mainWindow = Application.Current.MainWindow as MainWindow;
            if (mainWindow != null)
            {
                var prevCC = mainWindow.PreviewContentControl;
                int pw = (int)prevCC.ActualWidth, ph = (int)prevCC.ActualHeight;
                if (pw > 0 && ph > 0)
                {
                    var rtb = new RenderTargetBitmap(pw, ph, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                    rtb.Render(prevCC);
                    // Frozen for the same reason as the Program snapshot.
                    rtb.Freeze();
                    slotSnapshot = rtb;
                    snapSource = $"PreviewContentControl {pw}×{ph}";
                }
                else snapSource = $"PreviewContentControl ActualSize=({pw},{ph}) — zero dimensions";
            }
            else snapSource = "MainWindow cast failed";
        }
        catch (Exception ex)
        {
            snapSource = "RTB error: " + ex.Message;
        }
        System.Diagnostics.Trace.WriteLine($"[TIMER] Canvas snapshot captured (preview): source={snapSource}, success={slotSnapshot != null}");

        dlg.SetSlotSnapshot(slotSnapshot);

        string modeName = slot.TimerMode == TimerMode.CountUp ? "CountUp" : "Countdown";
        dlg.SetValues(
            slot.TimerEnabled ? slot.TimerDurationSeconds : 0,
            slot.TimerTextColor, modeName,
            slot.TimerPositionXPercent, slot.TimerPositionYPercent,
            slot.TimerFontSizePercent, slot.TimerFontFamily,
            slot.SpeakerNotesText, slot.SpeakerNotesFontFamily,
            slot.SpeakerNotesFontSizePercent, slot.SpeakerNotesPositionXPercent,
            slot.SpeakerNotesPositionYPercent);

        // Cancel leaves the Preview slot untouched.
        if (dlg.ShowDialog() != true) return;

        // Per-role font values — see the note in OpenTimerDialog.
        slot.TimerFontFamily               = dlg.TimerFontFamily;
        slot.TimerFontSizePercent          = dlg.TimerFontSizePercent;
        slot.SpeakerNotesText              = dlg.SpeakerNotesText;
        slot.SpeakerNotesFontFamily        = dlg.SpeakerNotesFontFamily;
        slot.SpeakerNotesFontSizePercent   = dlg.SpeakerNotesFontSizePercent;
        slot.SpeakerNotesPositionXPercent  = dlg.SpeakerNotesPositionXPercent;
        slot.SpeakerNotesPositionYPercent  = dlg.SpeakerNotesPositionYPercent;

        System.Diagnostics.Trace.WriteLine(
            $"[TIMER] (preview) Font selected: timer={dlg.TimerFontFamily}, notes={dlg.SpeakerNotesFontFamily}");

        // The clear rule is the same as for Live; an already-off timer changes nothing beyond the
        // notes.
        if (dlg.TotalSeconds <= 0)
        {
            if (slot.TimerEnabled)
            {
                slot.TimerEnabled          = false;
                slot.TimerDurationSeconds  = 0;
                slot.TimerRemainingSeconds = 0;
                slot.TimerIsPaused         = false;
                slot.TimerMode             = TimerMode.Countdown;
                slot.TimerTextColor        = "White";
                slot.TimerPositionXPercent = 0;
                slot.TimerPositionYPercent = 0;

                System.Diagnostics.Trace.WriteLine($"[TIMER] Timer cleared (preview): slot={slot.SlotIndex}, name='{slot.DisplayName}'");
                // No PushTimerToOutputWindow — preview timers don't reach output.
            }

            // Notes also affect the font sizes: recompute unconditionally.
                System.Windows.Application.Current.Dispatcher.BeginInvoke(
                    System.Windows.Threading.DispatcherPriority.Render,
                    new Action(() =>
                    {
                        if (Application.Current.MainWindow is MainWindow mainWindow)
                            mainWindow.RefreshTimerFontSizes();
                    }));
            return;
        }

        int oldDuration = slot.TimerDurationSeconds;
        bool wasEnabled = slot.TimerEnabled;
        var newModePrev = dlg.SelectedMode == "CountUp" ? TimerMode.CountUp : TimerMode.Countdown;

        slot.TimerEnabled          = true;
        slot.TimerMode             = newModePrev;
        slot.TimerDurationSeconds  = dlg.TotalSeconds;
        // Starting values follow the same rule as for Live: 0 for a count-up, the full duration
        // for a countdown.
        slot.TimerRemainingSeconds = newModePrev == TimerMode.CountUp ? 0 : dlg.TotalSeconds;
        slot.TimerTextColor        = dlg.SelectedTextColor;
        slot.TimerIsPaused         = false;
        slot.TimerPositionXPercent = dlg.PositionXPercent;
        slot.TimerPositionYPercent = dlg.PositionYPercent;

        System.Diagnostics.Trace.WriteLine(wasEnabled
            ? $"[TIMER] Timer edited (preview): slot={slot.SlotIndex}, oldDuration={oldDuration}s, newDuration={dlg.TotalSeconds}s, mode={dlg.SelectedMode}"
            : $"[TIMER] Timer created (preview): slot={slot.SlotIndex}, name='{slot.DisplayName}', duration={dlg.TotalSeconds}s, mode={dlg.SelectedMode}, color={dlg.SelectedTextColor}");

        // The shared tick is started for Preview timers too, so they count while the slot waits in
        // Preview.
        EnsureTimerTickRunning();
        // No PushTimerToOutputWindow — preview timers don't reach output.
        System.Windows.Application.Current.Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Render,
            new Action(() =>
            {
                if (Application.Current.MainWindow is MainWindow mainWindow)
                    mainWindow.RefreshTimerFontSizes();
            }));
    }

    /// <summary>
    /// Pause toggle for the Preview slot's timer; it follows ToggleTimerPlayPause but sends nothing
    /// to the output window.
    /// </summary>
    [RelayCommand]
    private void ToggleTimerPlayPausePreview()
    {
        var slot = PreviewSlot;
        // No Preview slot, or a timer that is off, makes this a no-op.
        if (slot?.TimerEnabled != true) return;

        slot.TimerIsPaused = !slot.TimerIsPaused;
        System.Diagnostics.Trace.WriteLine(
            $"[TIMER] Timer {(slot.TimerIsPaused ? "paused" : "resumed")} (preview): " +
            $"slot={slot.SlotIndex}, value={slot.TimerRemainingSeconds:F0}s, mode={slot.TimerMode}");

        // As for Live, only a resume makes sure the tick is running.
        if (!slot.TimerIsPaused) EnsureTimerTickRunning();
        // No PushTimerToOutputWindow — preview timers don't reach output.
    }
}
