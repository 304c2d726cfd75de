/*
 * Reconnects disconnected camera slots when a camera device arrives, and turns the audience output
 * window on or off. WireCameraRecovery subscribes OnCameraArrivedForRecovery to
 * CameraDeviceWatcher.DeviceArrived. On each arrival the handler picks out the waiting slots,
 * enumerates cameras on a pool thread and posts Reconnect back to the UI dispatcher for each slot
 * it can match. ToggleDisplay treats the current IsDisplayActive value as the requested state.
 * Turning on can be refused, which sets IsDisplayActive back to false; otherwise it sizes the
 * audience canvas from one chosen monitor, refreshes content and positions the window there.
 * Turning off moves the window off-screen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Threading;
using DralaFen.App.Models;
using DralaFen.App.Services;
using DralaFen.App.Views;
using Syncfusion.PdfToImageConverter;
using Syncfusion.Presentation;
using System.Diagnostics;
using FlashCap;
using CommunityToolkit.Mvvm.Messaging;

namespace DralaFen.App.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Set by WireCameraRecovery so DeviceArrived gets only one subscription.
    /// </summary>
    private bool _cameraRecoveryWired;
    private bool _writingObservedCameraFormat;
    private readonly InputSlotService _inputSlotService;
    private readonly AudioLevelService _audioLevelService;
    private readonly AudioOutputService _audioOutputService;
    private readonly VolumeWatchService _volumeWatchService;
    private readonly AppSettingsService _appSettings;

    private bool _suppressAudioOutputSelection;
    private string _lastDefaultAudioOutputId;
    private DispatcherTimer _notificationSilencePoll;
    private DateTime? _notificationLoudSince;
    private bool _notificationToastFired;

    private bool _appSettingsLoaded;
    private readonly StatusBarService _statusBarService;
    private readonly DisplayService _displayService;
    private readonly FileWatchService _fileWatchService;
    private readonly FileLockService _fileLockService;
    private readonly WallpaperService _wallpaperService;
    /// <summary>
    /// ToggleDisplay uses this window in both branches without a null check, so it must exist
    /// before the command runs.
    /// </summary>
    private OutputWindow _outputWindow;
    private Window _expandPopupWindow;
    private DispatcherTimer _liveAutoAdvanceTimer;
    private DispatcherTimer _previewAutoAdvanceTimer;
    private DispatcherTimer _videoTimecodeTimer;
    private DispatcherTimer _timerTickTimer;
    private DispatcherTimer _timerFlashTimer;
    private int _timerTickCount;
    private bool _pptxLoadInProgress;
    private static string _lastUsedFolder;
    private int _knownSecondaryCount;
    private bool _webBrowserMultiSlotWarningSuppressedThisSession;

    private const int FolderProbeAhead = 5;
    private DispatcherTimer _fileSweepTimer;
    private bool _fileSweepInFlight;
    private List<UnavailableWarning> _pendingUnavailableWarnings;
    private DispatcherTimer _monitorToastTimer;
    private bool _monitorToastConnected;
    private string _monitorToastVia;
    private DateTime _monitorToastArmedAt;
    private string _lastAudioChangeTo;

    // Camera failure recovery: when a device announces itself, reconnect any
    // disconnected camera slot that was waiting for it. Wired once only.
    internal void WireCameraRecovery()
    {
        // A second subscription would make each arrival enumerate and queue reconnects twice.
        if (_cameraRecoveryWired)
            return;
        _cameraRecoveryWired = true;
        CameraDeviceWatcher.DeviceArrived += OnCameraArrivedForRecovery;
    }

    private void OnCameraArrivedForRecovery(string key)
    {
        // The slot list is snapshotted with ToList on the raising thread, so the background task
        // works on a fixed list. Only occupied camera slots with no open handle and a NotConnected
        // failure qualify. Slots that failed for any other reason are not retried here. The key is
        // used only for tracing.
        var waiting = _inputSlotService.Slots
            .Where(s => s.IsOccupied && s.Type == InputType.Camera
                && !s.CameraInstanceId.HasValue
                && s.CameraFailure == CameraFailure.NotConnected)
            .ToList();
        // With nothing waiting, device enumeration is skipped.
        if (waiting.Count == 0)
            return;

        Trace.WriteLine($"[CAMFAIL] arrival '{key}' — {waiting.Count} disconnected camera slot(s) may want it");

        // Enumeration runs on the thread pool. Each match is posted with BeginInvoke, so slot
        // changes and capture opening happen on the UI thread. If Application.Current is null,
        // nothing is posted.
        Task.Run(() =>
        {
            var devices = CameraDeviceService.Enumerate();
            foreach (var slot in waiting)
            {
                // Prefer the remembered device path, then fall back to the name.
                var match = devices.FirstOrDefault(c =>
                        !string.IsNullOrEmpty(slot.CameraDevicePath) &&
                        string.Equals(c.DevicePath, slot.CameraDevicePath, StringComparison.OrdinalIgnoreCase))
                    ?? devices.FirstOrDefault(c =>
                        !string.IsNullOrEmpty(slot.CameraDeviceName) &&
                        string.Equals(c.Name, slot.CameraDeviceName, StringComparison.OrdinalIgnoreCase));
                // The slot stays NotConnected and waits for a later arrival event.
                if (match == null)
                {
                    Trace.WriteLine($"[CAMFAIL] slot {slot.SlotIndex + 1} '{slot.CameraDeviceName}' — " +
                        $"announced but not enumerable yet; staying disconnected");
                    continue;
                }
                Application.Current?.Dispatcher.BeginInvoke(new Action(() => Reconnect(slot, match)));
            }
        });
    }

    /// <summary>
    /// Opens capture for a matched device and clears the slot's failure. It must run on the UI
    /// thread, as posted by OnCameraArrivedForRecovery.
    /// </summary>
    private void Reconnect(InputSlot slot, CameraDeviceInfo info)
    {
        // Two arrivals can each queue a reconnect for the same slot before either runs. This
        // recheck lets only the first open a handle.
        if (slot.CameraInstanceId.HasValue)
            return;

        // Records the enumerated path and name, so a later recovery matches the device actually in
        // use.
        slot.CameraDevicePath = info.DevicePath;
        slot.CameraDeviceName = info.Name;
        Guid handle = CameraCaptureService.Open(info, slot, null);
        AttachCameraHandle(slot, handle, info.Name);
        // Camera audio is reopened only when the slot has a remembered endpoint id.
        if (!string.IsNullOrEmpty(slot.CameraAudioEndpointId))
            CameraAudioService.Open(slot, slot.CameraAudioEndpointId);
        // The failure is cleared only after the handle is attached. RefreshSlot comes last, so the
        // refresh shows the recovered state.
        CameraCaptureService.ApplyFailureToSlot(slot, CameraFailure.None, null);
        RefreshSlot(slot);
        Trace.WriteLine($"[CAMFAIL] slot {slot.SlotIndex + 1} RECOVERED on arrival: '{info.Name}' " +
            $"handle={slot.CameraInstanceId}");
    }

    // Display toggle
    [RelayCommand]
    private void ToggleDisplay()
    {
        Trace.WriteLine($"[OUTPUT] ToggleDisplay entry: IsDisplayActive={IsDisplayActive}, " +
            $"win.IsVisible={_outputWindow?.IsVisible}, " +
            $"win.Top={_outputWindow?.Top:F0}, win.Left={_outputWindow?.Left:F0}, " +
            $"win.Width={_outputWindow?.Width:F0}, win.Height={_outputWindow?.Height:F0}, " +
            $"win.WindowState={_outputWindow?.WindowState}; " +
            $"timestamp={DateTime.Now:HH:mm:ss.fff}");
        // Clear the per-activation LayoutUpdated trace log so the trace
        // covers only this activation.
        _outputWindow?.ResetLayoutUpdatedLog();
        // [PAINT] arm the paint tracker before the output window is updated.
        _outputWindow?.BeginPaintTracking();
        // Here IsDisplayActive already holds the requested state. True means turn the output on.
        if (IsDisplayActive)
        {
            var topo = _displayService.GetTopology();
            // The topology is stored even when the activation is then refused.
            CurrentTopology = topo;
            if (topo == DisplayTopology.Clone ||
                !_displayService.HasSecondaryDisplay())
            {
                DisplayActivationRefusal reason = topo == DisplayTopology.Clone
                    ? DisplayActivationRefusal.CloneActive
                    : DisplayActivationRefusal.NoSecondaryDisplay;
                DisplayRefusalReason = reason;
                Trace.WriteLine(
                    $"[TOPOLOGY] ToggleDisplay ON refused: reason={reason}, topology={topo}, " +
                    $"secondaryCount={_displayService.SecondaryDisplayCount()}; " +
                    $"reverting IsDisplayActive=false; timestamp={DateTime.Now:HH:mm:ss.fff}");
                DisplayActivationRefused?.Invoke(reason);
                // Reverting after raising the event leaves the property showing that the output is
                // off. Refusals return before the exit trace.
                IsDisplayActive = false;
                return;
            }
            // Clears the reason left by any earlier refusal.
            DisplayRefusalReason = DisplayActivationRefusal.None;

            // Pick the audience monitor once, up front — its pixel size drives
            // the audience aspect ratio and the render size below.
            var win = Application.Current.MainWindow;
            // A missing main window is handled the same as no distinct audience monitor.
            var target = win != null ? _displayService.ChooseAudienceMonitor(win) : null;
            if (target == null)
            {
                // No physical screen distinct from the operator window —
                // refuse like any other monitor problem.
                DisplayRefusalReason = DisplayActivationRefusal.NoSecondaryDisplay;
                Trace.WriteLine(
                    $"[DISPLAY] ToggleDisplay ON refused: no audience monitor " +
                    $"distinct from main window; reverting IsDisplayActive=false; " +
                    $"timestamp={DateTime.Now:HH:mm:ss.fff}");
                DisplayActivationRefused?.Invoke(DisplayActivationRefusal.NoSecondaryDisplay);
                IsDisplayActive = false;
                return;
            }
            // Example: a 1920×1080 monitor gives 1920/1080 ≈ 1.7778. A zero height falls back to
            // 16/9 instead of dividing by zero.
            AudienceAspectRatio = target.Height > 0 ? (double)target.Width / target.Height : 16.0 / 9.0;

            // Size the audience-render pixel buffer to match the chosen
            // monitor's pixel dimensions.
            _mediaRenderer.AudienceCanvasSize = (target.Width, target.Height);
            Trace.WriteLine($"[DISPLAY] Audience canvas set from chosen monitor DISPLAY{target.AudienceIndex + 1}: {target.Width}×{target.Height} ratio={AudienceAspectRatio:F4}");

            // If the audience screen grew, re-read the slide decks at the true size.
            ReReadSlidesIfScreenGrew("display activation");

            // Resize the web browser slots to the audience size.
            ResizeWebBrowsersToAudience("display activation");

            // Log the live slot's pipeline state at activation time.
            var liveSlot = LiveSlot;
            // Every live-slot field is read null-safely, so this trace also works when no slot is
            // live.
            Trace.WriteLine($"[PIPELINE] ToggleDisplay ON entry: " +
                $"slot={(liveSlot != null ? (object)(liveSlot.SlotIndex + 1) : "null")}, " +
                $"Zoom={liveSlot?.Zoom:F2} ZoomH={liveSlot?.ZoomH:F2} ZoomV={liveSlot?.ZoomV:F2}, " +
                $"ShiftH={liveSlot?.ShiftH:F1} ShiftV={liveSlot?.ShiftV:F1}, " +
                $"Rotate={liveSlot?.Rotate:F1}, " +
                $"Crop=T{liveSlot?.CropTop:F0}/B{liveSlot?.CropBottom:F0}/L{liveSlot?.CropLeft:F0}/R{liveSlot?.CropRight:F0}, " +
                $"FitMode={liveSlot?.FitMode}; " +
                $"timestamp={DateTime.Now:HH:mm:ss.fff}");

            Trace.WriteLine($"[OUTPUT] ToggleDisplay ON: calling UpdateContent; " +
                $"LiveSlot={(LiveSlot != null ? (object)(LiveSlot.SlotIndex + 1) : "null")}, " +
                $"IsFtbActive={IsFtbActive}; timestamp={DateTime.Now:HH:mm:ss.fff}");
            Trace.WriteLine($"[PIPELINE] ToggleDisplay ON: calling UpdateContent; timestamp={DateTime.Now:HH:mm:ss.fff}");
            // Content is pushed before the window is moved. The same target chosen above is then
            // used for positioning, so the canvas size, aspect ratio and window placement all
            // refer to one monitor.
            _outputWindow.UpdateContent(LiveSlot, IsFtbActive);
            Trace.WriteLine($"[OUTPUT] ToggleDisplay ON: UpdateContent done; timestamp={DateTime.Now:HH:mm:ss.fff}");
            Trace.WriteLine($"[PIPELINE] ToggleDisplay ON: UpdateContent returned; timestamp={DateTime.Now:HH:mm:ss.fff}");
            Trace.WriteLine($"[OUTPUT] ToggleDisplay ON: calling PositionOnChosenDisplay; " +
                $"win.Top={_outputWindow.Top:F0}, win.Left={_outputWindow.Left:F0}, " +
                $"win.Width={_outputWindow.Width:F0}, win.Height={_outputWindow.Height:F0}, " +
                $"win.WindowState={_outputWindow.WindowState}; " +
                $"timestamp={DateTime.Now:HH:mm:ss.fff}");
            Trace.WriteLine($"[PIPELINE] ToggleDisplay ON: calling PositionOnChosenDisplay; timestamp={DateTime.Now:HH:mm:ss.fff}");
            _displayService.PositionOnChosenDisplay(_outputWindow, target); // uses the monitor chosen above
            Trace.WriteLine($"[OUTPUT] ToggleDisplay ON: PositionOnChosenDisplay done; " +
                $"win.Top={_outputWindow.Top:F0}, win.Left={_outputWindow.Left:F0}, " +
                $"win.Width={_outputWindow.Width:F0}, win.Height={_outputWindow.Height:F0}, " +
                $"win.WindowState={_outputWindow.WindowState}; " +
                $"timestamp={DateTime.Now:HH:mm:ss.fff}");
            Trace.WriteLine($"[PIPELINE] ToggleDisplay ON: PositionOnChosenDisplay returned; timestamp={DateTime.Now:HH:mm:ss.fff}");
        }
        else
        {
            // Move off-screen instead of hiding the window.
            Trace.WriteLine($"[PAINT] ToggleDisplay OFF entry: " +
                $"win.WindowState={_outputWindow.WindowState}, " +
                $"win.Top={_outputWindow.Top:F0}, win.Left={_outputWindow.Left:F0}; " +
                $"timestamp={DateTime.Now:HH:mm:ss.fff}");
            Trace.WriteLine($"[OUTPUT] ToggleDisplay OFF: calling MoveOffScreen; " +
                $"win.Top={_outputWindow.Top:F0}, win.Left={_outputWindow.Left:F0}, " +
                $"win.WindowState={_outputWindow.WindowState}; " +
                $"timestamp={DateTime.Now:HH:mm:ss.fff}");
            Trace.WriteLine($"[PAINT] ToggleDisplay OFF: calling MoveOffScreen; timestamp={DateTime.Now:HH:mm:ss.fff}");
            // The off path makes no topology check. It leaves AudienceAspectRatio and the canvas
            // size as last set, and the next activation sets them again from the monitor it
            // chooses.
            _displayService.MoveOffScreen(_outputWindow);
            Trace.WriteLine($"[OUTPUT] ToggleDisplay OFF: MoveOffScreen done; " +
                $"win.Top={_outputWindow.Top:F0}, win.Left={_outputWindow.Left:F0}, " +
                $"win.WindowState={_outputWindow.WindowState}; " +
                $"timestamp={DateTime.Now:HH:mm:ss.fff}");
            Trace.WriteLine($"[PAINT] ToggleDisplay OFF: MoveOffScreen returned; " +
                $"win.Top={_outputWindow.Top:F0}, win.Left={_outputWindow.Left:F0}, " +
                $"win.WindowState={_outputWindow.WindowState}; " +
                $"timestamp={DateTime.Now:HH:mm:ss.fff}");
            // The window is not closed — it stays alive for re-activation.
        }
        // Reached only after a completed activation or a deactivation, since both refusal paths
        // return early.
        Trace.WriteLine($"[OUTPUT] ToggleDisplay exit: IsDisplayActive={IsDisplayActive}, " +
            $"win.IsVisible={_outputWindow?.IsVisible}, " +
            $"win.Top={_outputWindow?.Top:F0}, win.Left={_outputWindow?.Left:F0}, " +
            $"win.Width={_outputWindow?.Width:F0}, win.Height={_outputWindow?.Height:F0}, " +
            $"win.WindowState={_outputWindow?.WindowState}; " +
            $"timestamp={DateTime.Now:HH:mm:ss.fff}");
    }
}
