using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using DralaFen.App.Models;
using DralaFen.App.Services;
using DralaFen.App.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace DralaFen.App.ViewModels;

public partial class MainViewModel : ObservableObject
{
    private void ReloadMissingSlot(InputSlot slot, string newPath)
    {
        // Clear missing flag and update path
        slot.FilePath = newPath;
        // The missing flag and cached bitmap are cleared before watching and loading, so the old
        // file's image is not reused for the new path.
        slot.IsMissingFile = false;
        slot.CachedImagePath = null;
        slot.CachedImageBitmap = null;
        slot.DisplayName = System.IO.Path.GetFileName(newPath);

        // Update type from new file extension (skip for folders — they have no extension)
        if (slot.Type != InputType.ImageFolder)
        {
            // An unrecognised extension keeps the slot's previous type rather than setting
            // Unknown.
            var detectedType = DetermineTypeFromExtension(newPath);
            if (detectedType != InputType.Unknown)
                slot.Type = detectedType;
        }

        // Start file watcher for the new file
        _fileWatchService.WatchSlot(slot);

        // Lock the new file
        _fileLockService.LockSlot(slot);

        // Load content based on type
        if (slot.Type == InputType.ImageFolder)
        {
            // Each folder scan gets a fresh token stored on the slot, so a later cancel targets
            // this scan.
            var folderCts = new CancellationTokenSource();
            slot.LoadCts = folderCts;
            // The panels showing the slot are re-rendered once its slides are listed.
            _ = ThumbnailHelper.ScanFolderAsync(slot, HandleFolderHeicIssueAsync, folderCts.Token, HandleFolderCloudFilesSkipped)
                .ContinueWith(_ => RefreshSlot(slot), TaskScheduler.FromCurrentSynchronizationContext());
        }
        else if (slot.Type == InputType.PowerPoint)
        {
            slot.IsQueuedForLoad = true;
            slot.LoadingProgress = null;
            slot.HasLoadFailed = false;
            _pptxLoadQueue.Enqueue(newPath);
            // Decks load one at a time. If a load is already running, this path waits in the queue
            // and is picked up later.
            if (!_pptxLoadInProgress)
                ProcessNextPptxInQueue();
        }
        else if (slot.Type == InputType.Pdf)
        {
            // PDF pages are exported again from the new file, as LoadPdfFile does.
            var pdfCts = new CancellationTokenSource();
            slot.LoadCts = pdfCts;
            _ = ThumbnailHelper.LoadPdfAsync(slot, () => RefreshSlot(slot), pdfCts.Token, AudienceScreenForSlides());
        }
        else if (slot.Type == InputType.Image)
        {
            // Images get their thumbnail synchronously. Videos load theirs in the background, not
            // awaited.
            slot.CurrentThumbnailSource = ThumbnailHelper.LoadImageThumbnail(newPath, slot);
        }
        else if (slot.Type == InputType.Video)
        {
            _ = ThumbnailHelper.LoadVideoThumbnailAsync(slot);
        }

        // Refresh runs last so the panels render with the new type, path and content.
        RefreshSlot(slot);
    }

    /// <summary>
    /// When display output is already active and auto-mute is enabled, mutes this
    /// slot's audio so the new preview is silent from the moment it appears.
    /// The user can manually unmute if they want to monitor playback in preview.
    /// </summary>
    private void AutoMutePreviewIfNeeded(InputSlot slot)
    {
        // Both the active display and the setting are required. Otherwise the slot keeps its audio
        // state untouched.
        if (!IsDisplayActive || !AutoMutePreviewWhenDisplayActive) return;

        // Only media types (video, audio, folder slideshow) carry audio.
        if (slot.Type != InputType.Video
            && slot.Type != InputType.ImageFolder
            && slot.Type != InputType.Audio)
            return;

        // Clear the per-slot AudioEnabled flag too, not just the runtime
        // mute, so the saved state matches what the operator hears.
        slot.AudioEnabled = false;

        // Audio slots are muted through the playback service; other media
        // slots mute their media element directly.
        if (slot.Type == InputType.Audio)
            AudioPlaybackService.SetMuted(slot, true);
        else if (slot.ActiveMediaElement != null)
            slot.ActiveMediaElement.IsMuted = true;

        // The toast takes this slot's colour before it is raised, so it never shows the previous
        // slot's accent.
        UpdateToastColors(slot.Color);
        AutoMuteTriggered?.Invoke();
    }

    private void UpdateToastColors(string? colorHex)
    {
        // The out values are used even when derivation fails; they then hold the neutral fallback
        // pair.
        if (!SlotColor.TryGetToastColors(colorHex, out var bg, out var border))
            // The fallback pair is neutral, so a failed derivation never shows
            // another slot's accent.
            Trace.WriteLine($"[SLOTCOLOR] ⚠ Toast colour derivation failed for '{colorHex ?? "(null)"}' — " +
                $"falling back to the neutral {bg}/{border}. The toast will not show " +
                $"a slot accent, but it will NOT show the previous slot's either.");

        // New brushes are assigned on every call, so the property change notifies bindings even if
        // the colours are equal.
        ToastBackgroundBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(bg));
        ToastBorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(border));
    }

    private void RaiseUnmuteDisplayToast()
    {
        // With no live slot, null is passed and the neutral fallback colours are used.
        UpdateDisplayMuteToastColors(LiveSlot?.Color);
        UnmuteDisplayToastRequested?.Invoke();
    }

    /// <summary>
    /// Derives toast accent colours for the "Output Muted — Unmute Display?" pill
    /// from the live slot's colour.
    ///
    /// Distinct helper from <see cref="UpdateToastColors"/> on purpose: the two
    /// pills are independent and can both be on screen at the same time, so each
    /// keeps its own brushes.
    /// </summary>
    private void UpdateDisplayMuteToastColors(string? colorHex)
    {
        if (!SlotColor.TryGetToastColors(colorHex, out var bg, out var border))
            // As above: neutral fallback.
            Trace.WriteLine($"[SLOTCOLOR] ⚠ Display-mute toast colour derivation failed for " +
                $"'{colorHex ?? "(null)"}' — falling back to the neutral {bg}/{border}.");

        DisplayMuteToastBackgroundBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(bg));
        DisplayMuteToastBorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(border));
    }

    private static bool SuppressAddressWrite(InputSlot slot, Guid id, string newUrl)
    {
        // about:blank is a staging address shown while a page loads. Recording it would overwrite
        // the URL that recovery and saving rely on.
        if (string.Equals(newUrl, "about:blank", StringComparison.OrdinalIgnoreCase))
        {
            Trace.WriteLine($"[WEBVIEW] AddressChanged not recorded: id={id}, newUrl={newUrl}, slot={slot.SlotIndex} — " +
                $"staging address, keeping WebViewUrl='{slot.WebViewUrl}'");
            return true;
        }
        if (slot.WebViewRecoveryHalted)
        {
            Trace.WriteLine($"[WEBVIEW] AddressChanged not recorded: id={id}, newUrl={newUrl}, slot={slot.SlotIndex} — " +
                $"recovery is halted, so this is the fallback page; keeping WebViewUrl='{slot.WebViewUrl}'");
            return true;
        }
        return false;
    }

    private void OnWebViewAddressChanged(Guid id, string newUrl)
    {
        // Match id to whichever slot is currently displaying this browser and
        // update that slot's WebViewUrl so it reflects actual navigation, not
        // the URL the user typed.
        var live = LiveSlot;
        // The live panel is checked first. If the same browser id matched both panels, only the
        // live slot's URL would be updated.
        if (live != null && live.WebBrowserInstanceId == id)
        {
            if (SuppressAddressWrite(live, id, newUrl)) return;
            Trace.WriteLine($"[WEBVIEW] AddressChanged event received: id={id}, newUrl={newUrl}, updated LiveSlot.WebViewUrl (slot={live.SlotIndex})");
            live.WebViewUrl = newUrl;
            return;
        }
        var preview = PreviewSlot;
        if (preview != null && preview.WebBrowserInstanceId == id)
        {
            if (SuppressAddressWrite(preview, id, newUrl)) return;
            Trace.WriteLine($"[WEBVIEW] AddressChanged event received: id={id}, newUrl={newUrl}, updated PreviewSlot.WebViewUrl (slot={preview.SlotIndex})");
            preview.WebViewUrl = newUrl;
        }
    }

    private void OnNavigationStateChanged(Guid id, bool canGoBack, bool canGoForward)
    {
        // Push back/forward enabled state to whichever panel is showing
        // this browser.
        var live = LiveSlot;
        // Same precedence as address changes: live wins, and only the matching panel's buttons
        // change.
        if (live != null && live.WebBrowserInstanceId == id)
        {
            Trace.WriteLine($"[WEBVIEW] NavigationStateChanged received: id={id}, canGoBack={canGoBack}, canGoForward={canGoForward}, slot={live.SlotIndex} (live)");
            LiveSlotCanGoBack = canGoBack;
            LiveSlotCanGoForward = canGoForward;
            return;
        }
        var preview = PreviewSlot;
        if (preview != null && preview.WebBrowserInstanceId == id)
        {
            Trace.WriteLine($"[WEBVIEW] NavigationStateChanged received: id={id}, canGoBack={canGoBack}, canGoForward={canGoForward}, slot={preview.SlotIndex} (preview)");
            PreviewSlotCanGoBack = canGoBack;
            PreviewSlotCanGoForward = canGoForward;
        }
    }

    private void UpdateWebNavState(InputSlot? slot)
    {
        // A slot that is not a web input, or has no browser, always shows both navigation buttons
        // disabled.
        if (slot == null ||
            slot.WebBrowserInstanceId == null ||
            slot.Type != InputType.WebView)
        {
            LiveSlotCanGoBack = false;
            LiveSlotCanGoForward = false;
            return;
        }
        var id = slot.WebBrowserInstanceId.Value;
        LiveSlotCanGoBack = CefSharpService.CanGoBack(id);
        LiveSlotCanGoForward = CefSharpService.CanGoForward(id);
    }

    private void UpdatePreviewWebNavState(InputSlot? slot)
    {
        if (slot == null ||
            slot.WebBrowserInstanceId == null ||
            slot.Type != InputType.WebView)
        {
            PreviewSlotCanGoBack = false;
            PreviewSlotCanGoForward = false;
            return;
        }
        var id = slot.WebBrowserInstanceId.Value;
        PreviewSlotCanGoBack = CefSharpService.CanGoBack(id);
        PreviewSlotCanGoForward = CefSharpService.CanGoForward(id);
    }

    private (int width, int height) ComputeWebBrowserDimensions()
    {
        // Derive the browser resolution from the current audience aspect ratio:
        // width is max(1920, aspect × 1080) and the height is recomputed from
        // that width. Both are rounded up to even numbers.
        var ar = AudienceAspectRatio;
        // With the audience ratio at 16:9 (about 1.778), this gives 1920×1080. At 4:3 the width
        // stays at the 1920 floor and the height becomes 1440. At 2.35 the width is 2538 and the
        // height is 1080.
        int w = Math.Max(1920, (int)Math.Round(ar * 1080));
        // Odd values are bumped up by one, never down, so the result can only grow. For example, a
        // width of 2519 becomes 2520.
        if (w % 2 != 0) w++;
        // The height comes from the already rounded width. This keeps w/h as close as possible to
        // the audience ratio after the even rounding.
        int h = (int)Math.Round(w / ar);
        if (h % 2 != 0) h++;
        return (w, h);
    }

    /// <summary>
    /// Walk every live WebView browser and resize to the current audience's
    /// recommended dimensions.
    /// </summary>
    private void ResizeWebBrowsersToAudience(string reason)
    {
        var (w, h) = ComputeWebBrowserDimensions();
        // Only occupied web slots that hold a browser are resized. Every one gets the same
        // dimensions.
        foreach (var slot in _inputSlotService.Slots.Where(s => s.IsOccupied && s.Type == InputType.WebView && s.WebBrowserInstanceId != null))
        {
            CefSharpService.ResizeBrowser(slot.WebBrowserInstanceId!.Value, w, h);
            Trace.WriteLine($"[WEBVIEW] Resized browser on {reason}: slot={slot.SlotIndex}, dims={w}×{h}");
        }
    }

    private void OnCefSharpRenderProcessCrashed(Guid id, CefSharp.CefTerminationStatus status)
    {
        // Crash notifications arrive off the UI thread; hop to the UI dispatcher
        // before touching slot state or showing dialogs.
        Application.Current?.Dispatcher.InvokeAsync(() => HandleWebViewCrash(id, status));
    }

    /// <summary>
    /// Message for the input-failed toast. A live failure notes that FTB was
    /// enabled; a preview failure does not, since the audience is unaffected.
    /// A blank display name falls back to "Input n".
    /// </summary>
    internal static string InputFailedMessage(string? displayName, int inputNumber, bool wasLive)
    {
        // A null, empty or whitespace name becomes "Input n" (1-based). Other names are trimmed
        // before quoting.
        string name = string.IsNullOrWhiteSpace(displayName) ? $"Input {inputNumber}" : displayName.Trim();
        return wasLive ? $"\"{name}\" failed | FTB enabled" : $"\"{name}\" failed";
    }

    /// <summary>
    /// Raises the input-failed toast. For a live input, FTB is set (never toggled
    /// and never cleared here) so the operator's indicators match the audience.
    /// </summary>
    private void RaiseInputFailedToast(InputSlot slot, bool wasLive)
    {
        // One alert per failed state: a slot already in the set is not toasted again.
        if (!_liveFailureToasted.Add(slot))
            return;
        // FTB is only set, never toggled. If the operator already had it up, it is left alone.
        if (wasLive && !IsFtbActive)
        {
            IsFtbActive = true;
            Trace.WriteLine($"[OUTPUT] Live input {slot.SlotIndex + 1} failed — FTB raised so the operator's " +
                $"indicators match the audience, which SetOutputContent had already blacked");
        }
        else if (wasLive)
        {
            Trace.WriteLine($"[OUTPUT] Live input {slot.SlotIndex + 1} failed — FTB already up, left as the operator set it");
        }
        else Trace.WriteLine($"[OUTPUT] Preview input {slot.SlotIndex + 1} failed — audience unaffected, no FTB");
        InputFailedToastRequested?.Invoke(
            InputFailedMessage(slot.DisplayName, slot.SlotIndex + 1, wasLive), wasLive);
    }

    private void HandleWebViewCrash(Guid id, CefSharp.CefTerminationStatus status)
    {
        // A crash from a browser no slot owns any more, such as one already replaced, is only
        // logged.
        var slot = Slots.FirstOrDefault(s => s.WebBrowserInstanceId == id);
        if (slot == null)
        {
            Trace.WriteLine($"[WEBVIEW] Crash detected but no matching slot: guid={id}, status={status}");
            return;
        }

        // Track crash rate in a sliding 30s window. A window without crashes
        // lifts an earlier recovery halt, so the lockout is bounded.
        slot.WebViewCrashTimes.RemoveAll(t => (DateTime.UtcNow - t).TotalSeconds > 30);
        // A halt lifts only when this crash arrives after 30 quiet seconds. Nothing lifts it while
        // the slot stays crash-free.
        if (slot.WebViewCrashTimes.Count == 0 && slot.WebViewRecoveryHalted)
        {
            slot.WebViewRecoveryHalted = false;
            Trace.WriteLine($"[WEBVIEW] Recovery halt lifted (30s quiet): guid={id}, slot={slot.SlotIndex}");
        }
        slot.WebViewCrashTimes.Add(DateTime.UtcNow);
        int crashCount = slot.WebViewCrashTimes.Count;

        // Recovery halted after a recrash loop → just record the crash.
        if (slot.WebViewRecoveryHalted)
        {
            Trace.WriteLine($"[WEBVIEW] Crash ignored — recovery halted after a recrash loop: guid={id}, " +
                $"slot={slot.SlotIndex}, crashCount={crashCount}");
            return;
        }

        // Panel membership is captured before any dialog or recovery, so the logs and FTB decision
        // reflect where the slot was when it crashed.
        bool wasLiveBefore = LiveSlot == slot;
        bool wasPreview = PreviewSlot == slot;

        Trace.WriteLine($"[WEBVIEW] Crash detected: guid={id}, slot={slot.SlotIndex}, " +
            $"panel={(wasLiveBefore ? "display" : (wasPreview ? "preview" : "none"))}, " +
            $"crashCount={crashCount}, status={status}");

        // FTB covers crashes of the live panel — set before any dialog so a
        // modal can't delay it. Preview-panel crashes don't set FTB since the
        // audience is unaffected.
        if (wasLiveBefore && !IsFtbActive)
        {
            IsFtbActive = true;
            WebViewCrashedWithFtb?.Invoke();
            Trace.WriteLine($"[WEBVIEW] FTB auto-activated: guid={id}");
        }

        var owner = Application.Current.MainWindow;
        MessageDialogs.WebViewCrashed(owner, wasLiveBefore, slot.SlotIndex + 1, slot.DisplayName);

        Trace.WriteLine($"[WEBVIEW] Crash recovery started: guid={id}, slot={slot.SlotIndex}, wasLive={wasLiveBefore}");

        // ── Old browser cleanup ──────────────────────────────────────────────
        CefSharpService.DisposeBrowser(id);

        // A slot with no positive stored resolution recovers at 1920×1080.
        int w = slot.WebBrowserResolutionW > 0 ? slot.WebBrowserResolutionW : 1920;
        int h = slot.WebBrowserResolutionH > 0 ? slot.WebBrowserResolutionH : 1080;

        // ── Pick a recovery URL ──────────────────────────────────────────────
        // Honour the user's saved URL whenever it's set. A slot without a URL,
        // or one in a recrash loop, recovers to the fallback page instead.
        bool recrashLoop = crashCount >= 3;

        string url;
        if (recrashLoop)
        {
            // A recrash loop always uses the fallback page, even when a saved URL exists, so the
            // page that keeps crashing is not reloaded.
            url = "https://www.google.com";
            // Halt further attempts so a page that keeps crashing its renderer
            // doesn't recover into the same crash forever.
            slot.WebViewRecoveryHalted = true;
        }
        else if (!string.IsNullOrWhiteSpace(slot.WebViewUrl))
        {
            url = slot.WebViewUrl!;
        }
        else
        {
            url = "https://www.google.com";
        }

        var newId = CefSharpService.CreateBrowser(w, h, url);
        // Events from the old id no longer match any slot after this point. Later address,
        // navigation and crash events are routed by newId.
        slot.WebBrowserInstanceId = newId;
        CefSharpService.SetOnBitmapReplaced(newId, () => RefreshSlot(slot));
        // The recovered browser starts muted, like a freshly added one, whatever the old browser's
        // mute state was.
        CefSharpService.SetAudioMuted(newId, true);
        CefSharpService.SetBrowserSlotColor(newId, slot.Color);

        RefreshSlot(slot);

        Trace.WriteLine($"[WEBVIEW] Crash recovery completed: oldGuid={id}, newGuid={newId}, " +
            $"url={url}, dims={w}×{h}");

        // The loop dialog is shown only after the fallback browser exists, so the panel has
        // content while the operator reads it.
        if (recrashLoop)
        {
            Trace.WriteLine($"[WEBVIEW] Recrash loop detected: oldGuid={id}, count={crashCount} in 30s, " +
                $"fallback={url}, recovery halted — further crashes on this slot are ignored " +
                $"until it goes 30s without one");
            MessageDialogs.WebViewCrashLoop(owner, slot.SlotIndex + 1, slot.DisplayName);
        }
    }

    public void RefreshSlot(InputSlot slot)
    {
        bool isPreview = PreviewSlot == slot;
        bool isLive = LiveSlot == slot;

        // Regenerate solid colour bitmap before rendering so the preview shows
        // the new colour immediately after the model update. Sized to the
        // audience canvas so the bitmap keeps the audience aspect ratio.
        if (slot.Type == InputType.SolidColour)
        {
            // The solid bitmap is sized to the audience canvas so it keeps the audience aspect
            // ratio.
            var (cw, ch) = _mediaRenderer.AudienceCanvasSize;
            // Monogram lines are laid out in their design canvas units.
            var (dw, dh) = slot.MonogramDesignCanvas;
            slot.CurrentThumbnailSource = ThumbnailHelper.CreateSolidColourBitmap(
                slot.SolidColourHex, slot.MonogramLines, AudienceAspectRatio, cw, ch, dw, dh);
        }

        // A live slot's fill is pushed to the Output window's background.
        if (isLive)
            _outputWindow?.SetBackgroundFill(slot);

        // When the transform can be applied in place, playback is left
        // untouched and no re-render is needed.
        if (_mediaRenderer.UpdateSlotTransforms(slot))
        {
            Trace.WriteLine($"[TRANSFORM] RefreshSlot: slot={slot.SlotIndex + 1}, transform applied in-place, playback preserved, " +
                $"fill={slot.BackgroundFillHex} pushed to output");
            return;
        }

        // Re-render the preview content so the panel reflects the updated selection
        if (isPreview)
            PreviewContent = _mediaRenderer.RenderSlot(slot);

        // Re-render live content and explicitly refresh the Output panel, since
        // the rendered element may be the same instance as before.
        if (isLive)
        {
            // Live content is re-rendered and the output explicitly refreshed, because the element
            // may be the same instance.
            UpdateProgramContent();
            RefreshOutput();
        }

        Trace.WriteLine($"[TRANSFORM] RefreshSlot: slot={slot.SlotIndex + 1}, isPreview={isPreview}, isLive={isLive}");
    }

    /// <summary>
    /// Adds a web browser input slot at audience-derived dimensions for preset load.
    /// </summary>
    public InputSlot? AddWebBrowserInputForPreset()
    {
        // Use the same aspect-ratio-aware formula as the runtime add path.
        var (w, h) = ComputeWebBrowserDimensions();
        var slot = _inputSlotService.AddWebViewInput(w, h);

        if (slot?.WebBrowserInstanceId != null)
        {
            var guid = slot.WebBrowserInstanceId.Value;
            CefSharpService.SetOnBitmapReplaced(guid, () => RefreshSlot(slot));
            CefSharpService.SetAudioMuted(guid, true);
            CefSharpService.SetBrowserSlotColor(guid, slot.Color);
            // Apply persisted zoom.
            CefSharpService.SetZoomLevel(guid, slot.WebViewZoomPercent);
            Trace.WriteLine($"[WEBVIEW] AddWebBrowserInputForPreset: slot={slot.SlotIndex}, currentDims={w}×{h}, guid={guid}");
        }

        return slot;
    }

    /// <summary>
    /// Loads a preset file, restoring all slot assignments from it.
    /// </summary>
    public async Task LoadPresetFromFile(string filePath)
    {
        Preset? preset;
        try { preset = _presetService.LoadFromFile(filePath); }
        catch (Exception ex)
        {
            MessageDialogs.LoadFailed(Application.Current.MainWindow, ex.Message);
            return;
        }
        // A null preset ends the load silently, with no dialog and no state change.
        if (preset == null) return;

        CurrentPresetFilePath = filePath;
        // Capture unknown fields from the loaded document so the next save
        // preserves fields the preset writers don't manage.
        LoadedDocumentUnknownFields = preset.Extra;

        // A newer schema is loaded anyway — announce, never refuse.
        if (preset.Version > 1)
        {
            Trace.WriteLine(
                $"[PRESET] Show declares schema v{preset.Version}, this build understands " +
                $"v1 (written by DralaFen {preset.AppVersion ?? "unknown"}). " +
                $"Loading anyway — unknown settings are ignored, never a refusal.");
            NewerShowSchemaToastRequested?.Invoke();
        }

        // Enter preset-loading mode before the slots are restored.
        IsPresetLoading = true;

        (List<ContentChangeInfo> changes, List<SkippedInputInfo> skipped) result;
        try
        {
            result = await _presetService.ApplyPresetToCurrentState(preset, this);
        }
        catch (Exception ex)
        {
            // If applying the preset fails, close every slot, clear the preset
            // state and tell the user the file can't be used.
            Trace.WriteLine($"[PRESET] ApplyPresetToCurrentState failed: {ex.GetType().Name}: {ex.Message}");
            // On failure every occupied slot is closed, so no partially restored show remains.
            // Preset path, dirty flag and unknown fields are reset with them.
            for (int i = Slots.Count - 1; i >= 0; i--)
                if (Slots[i].IsOccupied)
                    CloseSlotCommand.Execute(i);
            PreviewContent = null;
            ProgramContent = null;
            CurrentPresetFilePath = null;
            IsPresetDirty = false;
            LoadedDocumentUnknownFields = null;
            MessageDialogs.ShowFileUnusable(Application.Current.MainWindow);
            return;
        }
        finally
        {
            // Clear on both branches so a normal manual edit after load isn't
            // locked out.
            IsPresetLoading = false;
        }

        var changedList = result.changes;

        // Force all auto-advance slots to paused state after loading a preset.
        // This ensures a known, stable state regardless of what the .vids file contained.
        StopAutoAdvanceAll();
        foreach (var slot in Slots.Where(s => s.IsOccupied && (s.Type == InputType.PowerPoint || s.Type == InputType.ImageFolder)))
            Trace.WriteLine($"[PRESET] Paused on load: slot {slot.SlotIndex + 1}, type={slot.Type}, IsAutoAdvancing set to false");

        // Loading resets dirty state — the preset on disk is now the source of truth
        IsPresetDirty = false;

        var skippedList = result.skipped;
        if (skippedList.Count > 0)
        {
            Trace.WriteLine($"[PRESET] Load finished with {skippedList.Count} skipped input(s); {Slots.Count(s => s.IsOccupied)} loaded");
            // The skipped-inputs dialog comes before the content-changed dialogs. Each is modal,
            // so they appear one after another.
            SkippedInputsDialog.Show(Application.Current.MainWindow, skippedList, MaxInputSlots);
        }

        // If any slots had content changes, mark as dirty so the user knows to re-save
        if (changedList.Count > 0)
        {
            Trace.WriteLine($"[PRESET] Content changes detected in {changedList.Count} slot(s) — marking preset dirty");
            IsPresetDirty = true;
        }

        // Show content-changed dialogs
        foreach (var change in changedList)
        {
            Trace.WriteLine($"[PRESET] Content changed: slot='{change.DisplayName}', isPptx={change.IsPptx}");
            var dialog = new ContentChangedDialog(change) { Owner = Application.Current.MainWindow };
            dialog.ShowDialog();
        }
    }

    /// <summary>
    /// Reports a content change discovered after the load dialog — late image-folder
    /// scan or PPTX render. While live it routes to a toast (never a modal on top of
    /// the signal); otherwise it shows the dialog immediately. Marks the preset dirty.
    /// </summary>
    public void NotifyContentChanged(ContentChangeInfo change)
    {
        // The preset is marked dirty on both paths, before choosing toast or modal.
        IsPresetDirty = true;
        // While the display is active, a toast is used so no modal covers the live signal.
        if (IsDisplayActive)
        {
            Trace.WriteLine($"[PRESET] Late content change while live → toast: '{change.DisplayName}'");
            ContentChangedToastRequested?.Invoke(FormatContentChangeMessage(change));
            return;
        }
        Trace.WriteLine($"[PRESET] Late content change (not live) → modal: '{change.DisplayName}'");
        var dialog = new ContentChangedDialog(change) { Owner = Application.Current.MainWindow };
        dialog.ShowDialog();
    }

    /// <summary>
    /// Reports a load-deferred skip that surfaces after preset load. While live it
    /// routes to the skip toast; otherwise it opens the same skipped-inputs dialog
    /// the load flow uses.
    /// </summary>
    public void NotifyDeferredLoadSkipped(SkippedInputInfo skip)
    {
        // Same routing rule as content changes, but a skip does not mark the preset dirty.
        if (IsDisplayActive)
        {
            Trace.WriteLine($"[PRESET] Late load skip while live → toast: '{skip.DisplayName}'");
            DeferredLoadSkippedToastRequested?.Invoke(skip);
            return;
        }
        SkippedInputsDialog.Show(Application.Current.MainWindow, new List<SkippedInputInfo> { skip }, 0);
    }

    /// <summary>
    /// Called when a preset load ended with FTB up; raises the matching toast.
    /// </summary>
    public void NotifyPresetLoadRaisedFtb()
    {
        Trace.WriteLine("[PRESET] Preset load raised FTB → toast");
        PresetLoadRaisedFtb?.Invoke();
    }

    /// <summary>
    /// Late-change toast wording. A PowerPoint change names the slide-count change;
    /// an image folder change names the folder and says its contents changed.
    /// </summary>
    internal static string FormatContentChangeMessage(ContentChangeInfo c)
    {
        return c.IsPptx
            ? $"\"{c.DisplayName}\" slide count changed since the show was saved ({c.SavedCount} → {c.CurrentCount})."
            : $"\"{c.DisplayName}\" contents changed since the show was saved.";
    }

    /// <summary>
    /// Late-open skip toast wording — the toast carries the name and reason only.
    /// </summary>
    internal static string FormatDeferredLoadSkippedMessage(SkippedInputInfo skip)
    {
        return $"{skip.DisplayName} couldn't be loaded — {skip.Reason}";
    }

    /// <summary>
    /// Imports a folder for preset loading. The folder already exists on disk (source of truth).
    /// </summary>
    public (InputSlot? slot, Task scanTask) ImportFolderForPreset(string folderPath)
    {
        var slot = _inputSlotService.OccupySlot(Path.GetFileName(folderPath), InputType.ImageFolder, folderPath);
        // With no slot occupied, a completed task is returned so the caller can await both results
        // uniformly.
        if (slot == null) return (null, Task.CompletedTask);

        _fileWatchService.WatchSlot(slot);
        _fileLockService.LockSlot(slot);

        var folderCts = new CancellationTokenSource();
        slot.LoadCts = folderCts;
        // Null callbacks mean no HEIC or cloud-file prompts during preset load.
        // The slot may already be on a panel when its scan ends, so the panel is re-rendered then.
        var scanTask = ThumbnailHelper.ScanFolderAsync(slot, null, folderCts.Token, null)
            .ContinueWith(_ => RefreshSlot(slot), TaskScheduler.FromCurrentSynchronizationContext());

        return (slot, scanTask);
    }

    /// <summary>
    /// Imports a PPTX for preset loading. The PPTX already exists on disk (source of truth).
    /// </summary>
    public (InputSlot? slot, Task loadTask) ImportPptxForPreset(string filePath)
    {
        var name = Path.GetFileName(filePath);
        var slot = _inputSlotService.OccupySlot(name, InputType.PowerPoint, filePath);
        if (slot == null) return (null, Task.CompletedTask);

        Trace.WriteLine($"[PRESET] PPTX render triggered during preset load: slot {slot.SlotIndex + 1}, path='{filePath}'");

        _fileWatchService.WatchSlot(slot);

        // Per-slot CTS so the load can be cancelled.
        var cts = new CancellationTokenSource();
        slot.LoadCts = cts;

        // Queue for serialized loading
        slot.IsQueuedForLoad = true;
        // Continuations run asynchronously, so completing this task from the queue does not run
        // the preset loader inline.
        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // The map is keyed by slot, and a second import into the same slot replaces the earlier
        // completion source.
        _pptxPresetTaskMap[slot] = tcs;
        _pptxLoadQueue.Enqueue(filePath);
        // As with reloads, decks render one at a time; this only starts the queue when it is idle.
        if (!_pptxLoadInProgress)
            ProcessNextPptxInQueue();

        return (slot, tcs.Task);
    }

    /// <summary>
    /// Saves the current state to a preset file.
    /// </summary>
    public void SavePresetToPath(string filePath)
    {
        DoSavePreset(filePath, false);
    }

    /// <summary>
    /// Creates a missing-file slot for preset loading (the file doesn't exist on disk).
    /// The slot has IsMissingFile=true.
    /// </summary>
    public InputSlot? ImportMissingSlot(string displayName, InputType type, string filePath)
    {
        var slot = _inputSlotService.OccupySlot(displayName, type, filePath);
        if (slot == null) return null;

        // The slot is occupied with its saved path but flagged missing, so it can later be
        // reloaded with a new path.
        slot.IsMissingFile = true;
        Trace.WriteLine($"[PRESET] Created missing-file slot: index={slot.SlotIndex}, type={type}, path='{filePath}'");

        return slot;
    }

    internal bool MonitorToastWindowOpen => _monitorToastTimer != null;

    /// <summary>
    /// Logging-only. Records the most recently observed Windows default audio
    /// render endpoint change so the next monitor toast can name the likely cause.
    /// </summary>
    internal void RecordAudioDefaultChange(string friendlyName)
    {
        // UTC is used so the age check in TakeRecentAudioChange is not affected by local clock
        // shifts.
        _lastAudioChangeTo = friendlyName;
        _lastAudioChangeAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Returns and clears the recent audio default change, IF and ONLY IF it
    /// happened within <see cref="AudioChangeLookback"/>. Clearing on read is
    /// deliberate — each monitor disconnect should claim the change once.
    /// A change older than the lookback is dropped and traced, so a too-short
    /// lookback can be told apart from an absent change.
    /// </summary>
    private string? TakeRecentAudioChange()
    {
        // A change is claimed once and cleared on read, so only one monitor toast names it.
        var name = _lastAudioChangeTo;
        if (name == null) return null;
        var age = DateTime.UtcNow - _lastAudioChangeAt;
        // A change exactly as old as the lookback still counts; only older ones are dropped and
        // cleared.
        if (age > AudioChangeLookback)
        {
            SoundTraceService.Log(
                $"🔴 AUDIOCLAUSE DROPPED — '{name}' is {age.TotalMilliseconds:0} ms old, past the " +
                $"{AudioChangeLookback.TotalMilliseconds:0} ms lookback. The monitor toast will NOT " +
                $"name the audio change. THIS IS THE LOOKBACK BEING TOO SHORT, not an absent change.");
            _lastAudioChangeTo = null;
            return null;
        }
        _lastAudioChangeTo = null;
        return name;
    }
}
