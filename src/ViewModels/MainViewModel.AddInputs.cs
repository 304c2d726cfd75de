using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DralaFen.App.Models;
using DralaFen.App.Services;
using DralaFen.App.Views;

namespace DralaFen.App.ViewModels;

public partial class MainViewModel : ObservableObject
{
    [RelayCommand]
    private void OpenWallpaperDialog(InputSlot? slot)
    {
        if (slot is null) return;
        var current = _mediaRenderer.RenderSlotForCapture(slot);
        if (current is null)
        {
            MessageDialogs.CaptureFailed(System.Windows.Application.Current.MainWindow);
            return;
        }
        var dialog = new WallpaperDialog(current, slot, _wallpaperService)
        {
            Owner = System.Windows.Application.Current.MainWindow
        };
        if (dialog.ShowDialog() == true)
        {
            // The session flags are set only when the apply left a revert record;
            // without one there is nothing to restore from.
            if (dialog.RevertStateAvailable)
            {
                WallpaperChangedThisSession = true;
                System.Diagnostics.Trace.WriteLine("[WALLPAPER] OpenWallpaperDialog: WallpaperChangedThisSession=true");

                // Record whether this apply modified the taskbar.
                if (dialog.TaskbarWasModified)
                {
                    TaskbarChangedThisSession = true;
                    System.Diagnostics.Trace.WriteLine("[WALLPAPER] OpenWallpaperDialog: TaskbarChangedThisSession=true");
                }
            }
            else
            {
                System.Diagnostics.Trace.WriteLine("[WALLPAPER] OpenWallpaperDialog: wallpaper applied but NO revert record exists — session flags NOT set; the restore option will not be offered (nothing to restore from).");
            }
        }
        else
        {
            System.Diagnostics.Trace.WriteLine("[WALLPAPER] OpenWallpaperDialog: dialog.ShowDialog() returned false — session flags NOT set");
        }

        System.Diagnostics.Trace.WriteLine($"[DIAG] OpenWallpaperDialog final state: WallpaperChangedThisSession={WallpaperChangedThisSession}, " +
                                           $"TaskbarChangedThisSession={TaskbarChangedThisSession}");
    }

    [RelayCommand]
    private void AddSolidColour(AddColourArgs args)
    {
        var slot = _inputSlotService.OccupySlot(args.Hex, InputType.SolidColour);
        if (slot is null)
        {
            InputCapReached?.Invoke();
            return;
        }
        slot.SolidColourHex = args.Hex;
        slot.MonogramLines = args.Lines;
        // The authoring canvas travels with the creation; fall back to 1920x1080
        // when none was supplied.
        slot.MonogramDesignCanvas = args.DesignCanvas.Item1 > 0 && args.DesignCanvas.Item2 > 0
            ? args.DesignCanvas
            : (1920, 1080);
        // The card is rendered for the audience aspect and canvas so it matches
        // what the audience display shows.
        var (vw, vh) = _mediaRenderer.AudienceCanvasSize;
        var (cw, ch) = slot.MonogramDesignCanvas;
        slot.CurrentThumbnailSource = ThumbnailHelper.CreateSolidColourBitmap(
            args.Hex, args.Lines, AudienceAspectRatio, vw, vh, cw, ch);
    }

    [RelayCommand]
    private void AddInput(AddInputArgs args)
    {
        // Solid colours take hex and monogram text, not a file path, so they cannot go through the
        // file import.
        if (args.Type == InputType.SolidColour) return; // use AddSolidColourCommand instead
        if (string.IsNullOrEmpty(args.FilePath)) return;
        ImportMultipleFiles(new[] { args.FilePath });
    }

    [RelayCommand]
    private void OpenWebBrowserExpandPopup(InputSlot? slot)
    {
        if (slot is null || !slot.WebBrowserInstanceId.HasValue) return;
        // Only one expand popup may exist at a time; a second click while one is open does
        // nothing.
        if (_expandPopupWindow is not null) return; // already expanded

        var id = slot.WebBrowserInstanceId.Value;
        System.Diagnostics.Trace.WriteLine($"[WEBVIEW] Expand clicked: slot={slot.SlotIndex}, guid={id}");

        var mainWindow = System.Windows.Application.Current.MainWindow;

        // Added beside the per-slot repaint callback registered at creation, which keeps the tile
        // and panels fresh, for as long as the popup is open; the Closed handler removes it.
        Action onBitmapReplaced = () =>
        {
            // The popup's Image is bound to the browser's bitmap; a resized browser paints into
            // a new one, so the popup is pointed at it.
            if (_expandPopupWindow is WebBrowserExpandPopup open)
                open.RebindFrame();
        };
        CefSharpService.AddBitmapReplacedCallback(id, onBitmapReplaced);

        // Swap Display to placeholder.
        bool isLive = LiveSlot == slot;
        var liveGuid = LiveSlot?.WebBrowserInstanceId;

        System.Diagnostics.Trace.WriteLine(
            $"[WEBVIEW] Popup open: popupSlot={slot.SlotIndex}, popupGuid={id}, " +
            $"liveSlot={LiveSlot?.SlotIndex.ToString() ?? "none"}, liveGuid={liveGuid?.ToString() ?? "none"}, " +
            $"placeholderVisible={isLive}");

        if (isLive)
        {
            // The live output shows the placeholder while the page is open in the popup.
            ProgramContent = CreateExpandPlaceholder();
        }

        var popup = new WebBrowserExpandPopup(slot, this)
        {
            Owner = mainWindow,
            MinWidth = 480,
            MinHeight = 360
        };

        IsWebBrowserExpandPopupOpen = true;
        ExpandedPopupSlot = slot;
        _expandPopupWindow = popup;

        // The main window stays disabled while the popup is open, which makes the popup behave
        // modally even though it is opened with Show.
        if (mainWindow is not null)
            mainWindow.IsEnabled = false;

        // Unhooks the repaint callback, re-enables the main window and clears the popup state in
        // that order, so a second expand is allowed again only after this window is gone.
        popup.Closed += (_, _) =>
        {
            CefSharpService.RemoveBitmapReplacedCallback(id, onBitmapReplaced);

            if (mainWindow is not null)
                mainWindow.IsEnabled = true;

            IsWebBrowserExpandPopupOpen = false;
            ExpandedPopupSlot = null;
            _expandPopupWindow = null;

            // If slot was live, Display content is restored from LiveSlot.
            if (isLive)
            {
                // Clear the placeholder by recomputing ProgramContent from LiveSlot.
                UpdateProgramContent();
            }

            System.Diagnostics.Trace.WriteLine($"[WEBVIEW] PopupClosed: guid={id}");
        };

        popup.Show();
        popup.Activate();

        System.Diagnostics.Trace.WriteLine($"[WEBVIEW] Popup opened: guid={id}, Activate called for caret focus");
    }

    private static UIElement CreateExpandPlaceholder()
    {
        var textBlock = new System.Windows.Controls.TextBlock
        {
            Text = "Open in popup",
            Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x55, 0x55, 0x55)),
            FontSize = 11,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        return new System.Windows.Controls.Border
        {
            Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x0D, 0x0D, 0x0D)),
            Child = textBlock
        };
    }

    [RelayCommand]
    private void AddWebBrowserInput()
    {
        int currentWebViewCount = Slots.Count(s => s.Type == InputType.WebView && s.IsOccupied);
        int threshold = HardwareInfoService.GetWebBrowserSlotWarningThreshold();

        System.Diagnostics.Trace.WriteLine($"[WEBVIEW] Multi-slot threshold check: currentCount={currentWebViewCount}, threshold={threshold}, " +
            $"suppressed={_webBrowserMultiSlotWarningSuppressedThisSession}");

        // The warning fires when adding this browser would reach the threshold, not only exceed
        // it: with a threshold of 4 and 3 browsers already open, the fourth add shows the dialog.
        if (currentWebViewCount + 1 >= threshold && !_webBrowserMultiSlotWarningSuppressedThisSession)
        {
            var totalRamGB = HardwareInfoService.TotalPhysicalMemoryGB;
            System.Diagnostics.Trace.WriteLine($"[WEBVIEW] Multi-slot warning dialog shown: RAM={totalRamGB:F1}GB, threshold={threshold}");

            var dlg = new MultiSlotWarningDialog(totalRamGB)
            {
                Owner = System.Windows.Application.Current.MainWindow
            };
            dlg.ShowDialog();

            if (dlg.DontWarnAgain)
            {
                // Suppression lasts only for this session; unticking the box leaves the warning
                // active for the next add.
                _webBrowserMultiSlotWarningSuppressedThisSession = true;
            }

            System.Diagnostics.Trace.WriteLine($"[WEBVIEW] Multi-slot warning dismissed: suppressCheckbox={dlg.DontWarnAgain}");
        }

        // The threshold check and the warning dialog run before the slot is taken, so the dialog
        // can appear even when the add then fails at the input cap.
        var dims = ComputeWebBrowserDimensions();
        var slot = _inputSlotService.AddWebViewInput(dims.width, dims.height);
        if (slot is null)
        {
            InputCapReached?.Invoke();
            return;
        }

        if (slot.WebBrowserInstanceId.HasValue)
        {
            var id = slot.WebBrowserInstanceId.Value;

            CefSharpService.SetOnBitmapReplaced(id, () =>
            {
                RefreshSlot(slot);
            });
            // Mute, border colour and zoom are applied before Navigate, so the first page load
            // already runs under the slot's settings.
            CefSharpService.SetAudioMuted(id, !slot.AudioEnabled);
            System.Diagnostics.Trace.WriteLine($"[WEBVIEW] SetAudioMuted called: guid={id}, muted={!slot.AudioEnabled}, source=SlotCreation");
            // Apply the per-slot border colour.
            CefSharpService.SetBrowserSlotColor(id, slot.Color);
            // Apply the per-slot zoom.
            CefSharpService.SetZoomLevel(id, slot.WebViewZoomPercent);
            System.Diagnostics.Trace.WriteLine($"[WEBVIEW] SetZoomLevel called: guid={id}, zoom={slot.WebViewZoomPercent:F0}%, source=SlotCreation");
            CefSharpService.Navigate(id, slot.WebViewUrl);
            System.Diagnostics.Trace.WriteLine($"[WEBVIEW] Navigate called: guid={id}, url={slot.WebViewUrl}, source=SlotCreation");
        }

        System.Diagnostics.Trace.WriteLine(
            $"[WEBVIEW] AddWebBrowserInput: slot={slot.SlotIndex}, dims={dims.width}×{dims.height}, audioEnabled={slot.AudioEnabled}");
    }

    [RelayCommand]
    private void AddCameraInput(AddCameraArgs args)
    {
        // A handle that arrives already open is released when the slot cap was
        // hit, rather than leaking a camera we won't use.
        var slot = _inputSlotService.AddCameraInput(
            args.DevicePath, args.Backend, args.DeviceName, args.AudioEndpointId, args.AudioDeviceName);
        if (slot is null)
        {
            // A handle passed in must be released here because no slot will ever own it.
            if (args.Handle is { } unusedHandle) CameraCaptureService.Release(unusedHandle);
            InputCapReached?.Invoke();
            return;
        }
        WireCameraSlot(slot, args);
    }

    /// <summary>
    /// Everything a camera slot needs once it exists: open the device by path when
    /// no handle was passed in, attach the capture, subscribe to the failure/format
    /// observers and open the WASAPI mirror.
    /// </summary>
    private void WireCameraSlot(InputSlot slot, AddCameraArgs args)
    {
        Guid? handle = args.Handle;
        // Without a handle, the device is looked up by path, compared case-insensitively; if
        // nothing matches, handle stays null and the slot is marked not connected.
        if (handle is null)
        {
            var resolved = CameraDeviceService.Enumerate().FirstOrDefault(d =>
                string.Equals(d.DevicePath, args.DevicePath, StringComparison.OrdinalIgnoreCase));
            if (resolved is not null)
                handle = CameraCaptureService.Open(resolved, slot, null);
        }
        AttachCameraHandle(slot, handle, args.DeviceName);
        // Audio is opened whenever an endpoint is set, even when no video handle could be
        // obtained.
        if (slot.CameraAudioEndpointId is not null)
            CameraAudioService.Open(slot, slot.CameraAudioEndpointId);
        System.Diagnostics.Trace.WriteLine(
            $"[CAMERA] AddCameraInput: slot={slot.SlotIndex}, name='{slot.DisplayName}', " +
            $"handle={slot.CameraInstanceId}, format={slot.CameraFormatLabel ?? "(pending)"}, " +
            $"audioEnabled={slot.AudioEnabled}, " +
            $"audio={(slot.CameraAudioEndpointId is null ? "(no audio)" : slot.CameraAudioDeviceName)}");
    }

    /// <summary>
    /// Preset load: create a camera slot bound by device path. A device that was not
    /// resolved this session leaves the slot marked not connected; the rest of the
    /// preset is unaffected. <paramref name="savedFormatLabel"/> is the format the
    /// slot recorded when the preset was saved and is tried first when the device
    /// still offers it; otherwise the open falls back to its own format ladder.
    /// </summary>
    public InputSlot? AddCameraInputForPreset(
        string devicePath, CameraBackend backend, string deviceName, string? audioEndpointId, string? audioDeviceName,
        CameraDeviceInfo? resolved, string? savedFormatLabel = null)
    {
        // A null path becomes an empty string and a null name becomes "USB Camera" before the slot
        // is taken.
        var slot = _inputSlotService.AddCameraInput(
            devicePath ?? "", backend,
            deviceName ?? "USB Camera", audioEndpointId, audioDeviceName);
        // At the input cap, null is returned and no device is opened.
        if (slot is null) return null;

        FlashCap.VideoCharacteristics? preferred = null;
        // A saved format is tried only when the device was resolved and a label was recorded;
        // otherwise preferred stays null and Open picks its own format.
        if (resolved is not null && !string.IsNullOrEmpty(savedFormatLabel))
        {
            preferred = CameraDeviceService.FindByLabel(resolved.Formats, savedFormatLabel);
            System.Diagnostics.Trace.WriteLine(preferred is not null
                ? $"[CAMFORMAT] load: restoring the saved format '{savedFormatLabel}' for '{resolved.Name}'"
                : $"[CAMFORMAT] load: saved format '{savedFormatLabel}' is NOT offered by '{resolved.Name}' — falling back to the ladder");
        }
        Guid? handle = resolved is null ? null : CameraCaptureService.Open(resolved, slot, preferred);
        AttachCameraHandle(slot, handle, deviceName);
        // Unlike WireCameraSlot, preset load opens audio only when the video handle opened.
        if (handle is not null && !string.IsNullOrEmpty(audioEndpointId))
            CameraAudioService.Open(slot, audioEndpointId);
        System.Diagnostics.Trace.WriteLine(
            $"[CAMERA] AddCameraInputForPreset: slot={slot.SlotIndex}, name='{slot.DisplayName}', " +
            $"connected={handle is not null}, audio={(audioEndpointId is null ? "(no audio)" : audioDeviceName)}");
        return slot;
    }

    /// <summary>
    /// Bind a resolved capture handle (or its absence) to a camera slot. Shared
    /// by preset load and camera wiring.
    /// </summary>
    private void AttachCameraHandle(InputSlot slot, Guid? handle, string deviceName)
    {
        if (handle is not null)
        {
            slot.CameraInstanceId = handle.Value;
            CameraCaptureService.AttachSlot(handle.Value, slot);
            CameraCaptureService.SetOnBitmapReplaced(handle.Value, () => { RefreshSlot(slot); });
            // Repaint the slot whenever its failure state changes.
            void OnFailureChanged(InputSlot failed)
            {
                if (!ReferenceEquals(failed, slot)) return;
                RefreshSlot(slot);
            }
            CameraCaptureService.SlotFailureChanged += OnFailureChanged;
            // Relabel the slot with the format the device actually delivers; the
            // flag marks the write as observed rather than made by the operator.
            void OnFormatObserved(InputSlot observed)
            {
                // A slot whose handle was cleared, for example during a reconnect, ignores late
                // format events.
                if (!ReferenceEquals(observed, slot) || slot.CameraInstanceId is not { } h) return;
                var actual = CameraCaptureService.GetFormatLabel(h);
                if (actual == slot.CameraFormatLabel) return; // the common case — nothing changed
                // The flag is set only for the duration of this assignment so that property-change
                // handlers can tell an observed format from an operator choice; finally clears it
                // even if the setter throws.
                _writingObservedCameraFormat = true;
                try { slot.CameraFormatLabel = actual; }
                finally { _writingObservedCameraFormat = false; }
                System.Diagnostics.Trace.WriteLine(
                    $"[CAMFORMAT] slot {slot.SlotIndex + 1} label → '{actual}' (what the device delivers)");
            }
            CameraCaptureService.SlotFormatObserved += OnFormatObserved;
            // Record what the device delivers.
            slot.CameraFormatLabel = CameraCaptureService.GetFormatLabel(handle.Value);
        }
        else
        {
            // No openable handle: the slot exists, bound by device path, but is
            // marked not connected, silently.
            System.Diagnostics.Trace.WriteLine($"[CAMERA] no handle for '{deviceName}' — slot marked not connected (silently)");
            slot.CameraFailure = CameraFailure.NotConnected;
            // A null holder means there is nothing to reconnect to.
            slot.CameraFailureHolder = null;   // terminal: nothing to reconnect to
            slot.HasLoadFailed = true;
        }
    }

    [RelayCommand]
    private void ReconnectCameraInput(ReconnectCameraArgs r)
    {
        var slot = r.Slot;
        var args = r.Args;
        // The replacement Open replaces the handle: release the dead (unplugged)
        // one first so exactly one capture exists per slot.
        if (slot.CameraInstanceId is { } old)
        {
            CameraCaptureService.Release(old);
            slot.CameraInstanceId = null;
        }
        // ...and the old audio mirror, else a reconnect stacks a second one onto this slot.
        CameraAudioService.Close(slot);
        // The args describe the device being opened, which may differ from the one
        // the slot held: take its path, backend, names and audio endpoint, and mute
        // the slot's audio until the operator enables it again.
        slot.CameraDevicePath = args.DevicePath;
        slot.CameraBackend = args.Backend;
        slot.CameraDeviceName = args.DeviceName;
        slot.CameraAudioEndpointId = args.AudioEndpointId;
        slot.CameraAudioDeviceName = args.AudioDeviceName;
        // Reconnect always mutes the slot, whatever its audio state was before.
        slot.AudioEnabled = false;
        slot.CameraFailure = CameraFailure.None;
        slot.CameraFailureHolder = null;
        slot.HasLoadFailed = false;
        // When the caller already holds a handle, reopen it if it failed.
        if (args.Handle is { } reused
            && CameraCaptureService.ReopenIfFailed(reused))
        {
            System.Diagnostics.Trace.WriteLine(
                $"[CAMERA] ReconnectCameraInput: slot={slot.SlotIndex} redialled the device");
        }
        // WireCameraSlot (NOT bare AttachCameraHandle): a reconnect to a device
        // that IS present must also mirror its WASAPI audio.
        WireCameraSlot(slot, args);
        RefreshSlot(slot); // repaint now, not on the first qualifying frame
        System.Diagnostics.Trace.WriteLine(
            $"[CAMERA] ReconnectCameraInput: slot={slot.SlotIndex}, name='{slot.DisplayName}', " +
            $"device='{args.DeviceName}', handle={slot.CameraInstanceId}, re-muted, failure cleared");
    }

    /// <summary>
    /// Handles a click on a WebView tile's speaker glyph: mutes the slot and
    /// updates its CEF mute via CefSharpService.
    /// </summary>
    [RelayCommand]
    private void MuteUnassignedWebSlot(int slotIndex)
    {
        var slot = _inputSlotService.Slots.FirstOrDefault(s => s.SlotIndex == slotIndex);
        // Indices that match no slot, and slots that are not web views, are ignored.
        if (slot is null || slot.Type != InputType.WebView)
            return;
        System.Diagnostics.Trace.WriteLine($"[WEBVIEW] Tile speaker glyph clicked: slot={slot.WebBrowserInstanceId}, slot muted");
        slot.AudioEnabled = false;
        // The slot is muted even when it has no browser instance; only the CEF mute call needs
        // one.
        if (slot.WebBrowserInstanceId is { } id)
        {
            CefSharpService.SetAudioMuted(id, true);
            System.Diagnostics.Trace.WriteLine($"[WEBVIEW] SetAudioMuted called: guid={id}, muted=true, source=TileAudioWarningClick");
        }
    }

    [RelayCommand]
    private void ToggleFtb()
    {
        IsFtbActive = !IsFtbActive;
    }

    public bool TransitionsEnabled => true;

    public event System.Action? AutoMuteTriggered;

    public event System.Action? PresetSaved;

    public event System.Action? FileLocated;

    public event System.Action? InputCapReached;

    public event System.Action? WebViewCrashedWithFtb;

    public event System.Action? MonitorDisconnectedWithFtb;

    public event System.Action<string, string, bool, bool>? MonitorStateToastRequested;

    /// <summary>
    /// Collective deferred-load toast: raised when inputs were skipped while loading a preset.
    /// </summary>
    public event System.Action<DralaFen.App.Models.SkippedInputInfo>? DeferredLoadSkippedToastRequested;

    public event System.Action? PresetLoadRaisedFtb;

    public event System.Action? UnmuteDisplayToastRequested;

    public event System.Action? UnmuteDisplayToastDismissRequested;

    public event System.Action? NotificationSilenceToastRequested;

    public event System.Action<string>? AudioOutputChangedToastRequested;

    public event System.Action? VolumeToastRequested;

    public event System.Action? VolumeToastResolved;

    public event System.Action<string, bool>? InputFailedToastRequested;

    public event System.Action<string>? InputUnavailableToastRequested;

    /// <summary>An assigned input's content changed underneath its label; the
    /// argument is the already-formatted toast message.</summary>
    public event System.Action<string>? ContentChangedToastRequested;

    /// <summary>Raised when a preset was written by a newer app build.</summary>
    public event System.Action? NewerShowSchemaToastRequested;

    /// <summary>Root fields of the loaded document that this build does not
    /// recognise, held as raw JSON elements.</summary>
    public Dictionary<string, System.Text.Json.JsonElement>? LoadedDocumentUnknownFields { get; set; }

    public event System.Action<System.Action>? DisplayPanelCrossFadeRequested;
    public event System.Action<DralaFen.App.Models.SwitchTransitionStyle, DralaFen.App.Models.InputSlot?, System.Action, System.Action>? DisplayPanelSwitchTransitionRequested;
    public event System.Action<System.Action>? PreviewPanelCrossFadeRequested;
    public event System.Action<DisplayTopology, DisplayTopology>? DisplayTopologyChanged;
    public event System.Action<DisplayActivationRefusal>? DisplayActivationRefused;

    public bool IsScrubberDragging { get; set; }

    public string? CurrentPresetFileName
    {
        get
        {
            // With no path and no unsaved changes, there is no preset name to show, so null is
            // returned.
            if (CurrentPresetFilePath is null && !IsPresetDirty)
                return null;
            // An unsaved new preset shows as Untitled with the dirty star.
            if (CurrentPresetFilePath is null)
                return "— Untitled*";
            var name = System.IO.Path.GetFileName(CurrentPresetFilePath);
            return IsPresetDirty ? $"— {name}*" : $"— {name}";
        }
    }

    public string WindowTitle
    {
        get
        {
            // Same rules as CurrentPresetFileName, with the application name prefixed.
            if (CurrentPresetFilePath is null && !IsPresetDirty)
                return "DralaFen";
            if (CurrentPresetFilePath is null)
                return "DralaFen — Untitled*";

            var name = System.IO.Path.GetFileName(CurrentPresetFilePath);
            return IsPresetDirty
                ? $"DralaFen — {name}*"
                : $"DralaFen — {name}";
        }
    }

    public System.Collections.ObjectModel.ObservableCollection<InputSlot> Slots => _inputSlotService.Slots;
    /// <summary>
    /// The cap is reached when the service has no free slot left to offer.
    /// </summary>
    public bool IsAtInputCap => _inputSlotService.GetNextFreeSlot() is null;

    /// <summary>
    /// True when running a trial and every input slot is taken; the locked tile
    /// is shown only then.
    /// </summary>
    public bool IsTrialAtCap =>
        LicencePlan.IsTrial(App.StartupLicenceVerdict) && IsAtInputCap;

    /// <summary>
    /// Refresh trial-gated UI after the licence verdict changes. Safe pre-window too.
    /// </summary>
    public void RefreshTrialSurfaces(string via)
    {
        System.Diagnostics.Trace.WriteLine(
            $"[TRIAL-LADDER] Re-evaluating after '{via}': {LicencePlan.Describe(App.StartupLicenceVerdict)}, " +
            $"slots {Slots.Count}/{_inputSlotService.MaxSlots} → " +
            $"lockedTile={(IsTrialAtCap ? "SHOWN" : "hidden")}.");
        // IsTrialAtCap is computed, so nothing raises its change notice unless it is raised here.
        OnPropertyChanged(nameof(IsTrialAtCap));
        TrialPlanChanged?.Invoke();
    }

    /// <summary>
    /// Raised when trial-gated surfaces must be refreshed beyond
    /// <see cref="IsTrialAtCap"/>'s own notification.
    /// </summary>
    public event System.Action? TrialPlanChanged;

    public int MaxInputSlots => _inputSlotService.MaxSlots;

    public InputSlot? LiveSlot
    {
        get
        {
            var idx = _inputSlotService.LiveSlotIndex;
            // An index that is null, negative or past the end of Slots gives null rather than
            // throwing.
            return idx is int i && i >= 0 && i < _inputSlotService.Slots.Count ? _inputSlotService.Slots[i] : null;
        }
    }

    public InputSlot? PreviewSlot
    {
        get
        {
            var idx = _inputSlotService.PreviewSlotIndex;
            // Same bounds rule as LiveSlot.
            return idx is int i && i >= 0 && i < _inputSlotService.Slots.Count ? _inputSlotService.Slots[i] : null;
        }
    }
}
