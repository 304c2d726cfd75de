/*
 * Runs the per-slot on-screen timers and pushes the live slot's timer and speaker-notes overlays
 * to the output window. A one-second dispatcher tick moves every enabled, unpaused slot toward its
 * target, counting up to its duration or down to zero. A half-second flash timer flips
 * TimerFlashOn while any slot reports TimerIsAtZero. After each tick or flip, the live slot's
 * timer state is sent to the output window and passed through MirrorToHarness. The file also
 * declares source-generated observable properties for display, update, performance and navigation
 * state.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using Application = System.Windows.Application;
using ComboBox = System.Windows.Controls.ComboBox;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FlashCap;
using DralaFen.App.Models;
using DralaFen.App.Services;
using DralaFen.App.Views;

namespace DralaFen.App.ViewModels;

public partial class MainViewModel : ObservableObject
{
    // ------------------------------------------------------------------
    // Timer tick — called once per second on the dispatcher thread
    // ------------------------------------------------------------------

    internal void PushTimerToOutputWindow()
    {
        // Without an output window nothing is pushed, including the harness mirror.
        if (_outputWindow == null) return;

        var liveSlot = LiveSlot;
        bool atZero = liveSlot?.TimerIsAtZero ?? false;
        // While the live slot sits at zero, visibility follows TimerFlashOn, so the 0.5 s flash
        // toggling makes the overlay blink; otherwise it shows steadily. With no live slot the
        // first test fails, so visible is false.
        bool visible = liveSlot?.TimerEnabled == true
                       && !IsFtbActive  // hide timer when FTB is active
                       && (!atZero || TimerFlashOn);   // hide on off-phase of flash
        // These fallbacks apply only when there is no live slot, and then the overlay is hidden
        // anyway.
        string text  = liveSlot?.TimerDisplayText ?? "00:00";
        string color = liveSlot?.TimerTextColor ?? "White";
        double posX  = liveSlot?.TimerPositionXPercent ?? 0;
        double posY  = liveSlot?.TimerPositionYPercent ?? 0;
        double fontPct = liveSlot?.TimerFontSizePercent ?? 20;
        string fontFamily = liveSlot?.TimerFontFamily ?? "Courier New";

        _outputWindow.UpdateTimerOverlay(text, color, visible, posX, posY, fontPct, fontFamily);
        // The lambda captures the same computed values, so the mirror gets exactly what the output
        // window received.
        MirrorToHarness(ow => ow.UpdateTimerOverlay(text, color, visible, posX, posY, fontPct, fontFamily));
    }

    internal void PushSpeakerNotesToOutputWindow()
    {
        if (_outputWindow == null) return;

        var liveSlot = LiveSlot;
        // The notes overlay reuses the live slot's timer text color rather than a color of its
        // own.
        bool visible = liveSlot?.HasSpeakerNotes == true && !IsFtbActive;
        string text = liveSlot?.SpeakerNotesText ?? string.Empty;
        string color = liveSlot?.TimerTextColor ?? "White";
        double posX = liveSlot?.SpeakerNotesPositionXPercent ?? 0;
        double posY = liveSlot?.SpeakerNotesPositionYPercent ?? -25;
        double fontPct = liveSlot?.SpeakerNotesFontSizePercent ?? 5;
        string fontFamily = liveSlot?.SpeakerNotesFontFamily ?? "Segoe UI";

        _outputWindow.UpdateSpeakerNotesOverlay(text, color, visible, posX, posY, fontPct, fontFamily);
        MirrorToHarness(ow => ow.UpdateSpeakerNotesOverlay(text, color, visible, posX, posY, fontPct, fontFamily));
        Trace.WriteLine("[TIMER] Speaker notes rendering on target: target=output, " +
                        $"visible={visible}, font={fontFamily}, fontSizePercent={fontPct:F1}%");
    }

    /// <summary>
    /// The timer is created once and reused. Tick is subscribed only at creation, so repeated calls
    /// never add duplicate handlers. Start is called only when the timer is stopped.
    /// </summary>
    private void EnsureTimerTickRunning()
    {
        if (_timerTickTimer == null)
        {
            _timerTickTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1)
            };
            _timerTickTimer.Tick += OnTimerTick;
        }
        if (!_timerTickTimer.IsEnabled)
            _timerTickTimer.Start();
    }

    /// <summary>
    /// This follows the same lazy pattern at a 0.5 s interval, so one full on/off blink lasts one
    /// second.
    /// </summary>
    private void EnsureFlashTimerRunning()
    {
        if (_timerFlashTimer == null)
        {
            _timerFlashTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(0.5)
            };
            _timerFlashTimer.Tick += OnFlashTimerTick;
        }
        if (!_timerFlashTimer.IsEnabled)
            _timerFlashTimer.Start();
    }

    private void OnTimerTick(object? sender, EventArgs e)
    {
        // The counter only throttles trace output to every tenth tick.
        _timerTickCount++;
        // Iterate all slots that have the timer enabled and are not paused
        bool anyRunning = false;
        foreach (var slot in Slots)
        {
            if (!slot.TimerEnabled || slot.TimerIsPaused) continue;

            // In count-up mode TimerRemainingSeconds holds elapsed time and the target is
            // TimerDurationSeconds. In countdown mode the target is zero.
            bool isAtTarget = slot.TimerMode == TimerMode.CountUp
                ? (slot.TimerRemainingSeconds >= slot.TimerDurationSeconds)
                : (slot.TimerRemainingSeconds <= 0);

            // A slot already at its target still counts as running. The tick timer therefore keeps
            // going until every slot is disabled or paused.
            anyRunning = true;
            if (isAtTarget) continue;

            double oldValue = slot.TimerRemainingSeconds;

            if (slot.TimerMode == TimerMode.CountUp)
            {
                // The value is clamped to the duration. For example, with duration 90 and value
                // 89.5, Min(90, 90.5) gives 90, which reaches the target on this tick and starts
                // the flash.
                slot.TimerRemainingSeconds = Math.Min((double)slot.TimerDurationSeconds,
                                                       slot.TimerRemainingSeconds + 1);
                if (slot.TimerRemainingSeconds >= slot.TimerDurationSeconds)
                {
                    Trace.WriteLine($"[TIMER] Timer reached target: slot={slot.SlotIndex}, " +
                                    $"name='{slot.DisplayName}', target={slot.TimerDurationSeconds}s, flash started");
                    EnsureFlashTimerRunning();
                }
                else if (_timerTickCount % 10 == 0)
                {
                    Trace.WriteLine($"[TIMER] Timer tick (count-up): slot={slot.SlotIndex}, " +
                                    $"elapsed={slot.TimerRemainingSeconds:F0}s");
                }
            }
            else // CountDown
            {
                // The value is clamped at zero, so 0.4 becomes 0. The oldValue > 0 check makes the
                // trace and the flash start fire only on the tick that crosses to zero.
                slot.TimerRemainingSeconds = Math.Max(0, slot.TimerRemainingSeconds - 1);
                if (oldValue > 0 && slot.TimerRemainingSeconds <= 0)
                {
                    Trace.WriteLine($"[TIMER] Timer reached zero: slot={slot.SlotIndex}, " +
                                    $"name='{slot.DisplayName}', flash started");
                    EnsureFlashTimerRunning();
                }
                else if (_timerTickCount % 10 == 0)
                {
                    Trace.WriteLine($"[TIMER] Timer tick (countdown): slot={slot.SlotIndex}, " +
                                    $"remaining={slot.TimerRemainingSeconds:F0}s");
                }
            }
        }

        // If any slot is at target and the flash timer is not yet running, start it
        if (Slots.Any(s => s.TimerIsAtZero))
            EnsureFlashTimerRunning();

        // The tick timer stops itself here, and EnsureTimerTickRunning must be called again to
        // resume ticking.
        if (!anyRunning)
            _timerTickTimer?.Stop();

        // Always re-publish timer at Program output after every tick
        PushTimerToOutputWindow();
    }

    private void OnFlashTimerTick(object? sender, EventArgs e)
    {
        // Toggle flash state every 0.5 s
        TimerFlashOn = !TimerFlashOn;
        // The overlay is pushed after the toggle so the new flash phase is shown immediately.
        PushTimerToOutputWindow();

        // Stop flashing when nothing is at zero or timer was disabled/reset
        if (!Slots.Any(s => s.TimerIsAtZero))
        {
            // Flashing ends once no slot is at zero, which covers a slot being reset, disabled or
            // having moved off its target.
            _timerFlashTimer?.Stop();
            // Resetting to on means a later zero shows the overlay until the first toggle, 0.5 s
            // after the flash timer restarts.
            TimerFlashOn = true;
        }
    }

    /// <summary>
    /// Each [ObservableProperty] field becomes a generated public property that raises
    /// PropertyChanged when its value changes.
    /// </summary>
    [ObservableProperty]
    private AudioOutputDevice? _selectedAudioOutputDevice;

    [ObservableProperty]
    private bool _hideEcoButton;

    [ObservableProperty]
    private bool _switchTransitionsEnabled;

    [ObservableProperty]
    private SwitchTransitionStyle _selectedSwitchTransitionStyle = SwitchTransitionStyle.Random;

    [ObservableProperty]
    private bool _isDisplayActive;

    [ObservableProperty]
    private bool _isUpdateAvailable;

    [ObservableProperty]
    private bool _isUpdateDownloading;

    [ObservableProperty]
    private int _updateDownloadPercent;

    [ObservableProperty]
    private bool _isFtbActive;

    /// <summary>
    /// Changing eco mode also raises change notification for MeterUseSnakeForVideo, so bindings to
    /// that derived value refresh.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MeterUseSnakeForVideo))]
    private bool _isEcoMode;

    /// <summary>
    /// Real audio levels also feed MeterUseSnakeForVideo, so this change re-notifies that property
    /// as well.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MeterUseSnakeForVideo))]
    private bool _realAudioLevelsEnabled = true;

    [ObservableProperty]
    private bool _isPresetLoading;

    [ObservableProperty]
    private UIElement? _previewContent;

    [ObservableProperty]
    private UIElement? _programContent;

    [ObservableProperty]
    private int _currentFps;

    [ObservableProperty]
    private int _renderTimeMs;

    [ObservableProperty]
    private int _gpuMemoryPercent;

    [ObservableProperty]
    private int _cpuPercent;

    [ObservableProperty]
    private int _totalPercent;

    [ObservableProperty]
    private bool _wallpaperChangedThisSession;

    [ObservableProperty]
    private bool _taskbarChangedThisSession;

    [ObservableProperty]
    private bool _isAutoPlayOnSwitch = true;

    [ObservableProperty]
    private bool _autoMutePreviewWhenDisplayActive = true;

    [ObservableProperty]
    private bool _liveSlotCanGoBack;

    [ObservableProperty]
    private bool _liveSlotCanGoForward;

    [ObservableProperty]
    private bool _previewSlotCanGoBack;

    [ObservableProperty]
    private bool _previewSlotCanGoForward;
}
