/*
 * Loads media into input slots and keeps the Preview and Program panels in step as that media
 * loads, fails or is navigated. The file extension picks the input type. Folder scans, PDF loads
 * and PowerPoint exports run in the background and call back to lock the file and repaint
 * whichever panel shows the slot. PowerPoint loads and slide re-exports share one path queue,
 * _pptxLoadQueue, drained by a single loop guarded by _pptxLoadInProgress; _slideReReads marks
 * which queued paths are re-exports rather than first loads. A slot must be occupied and flagged
 * before its path is queued, because the drain loop finds slots by path.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using DralaFen.App.Models;
using DralaFen.App.Services;
using DralaFen.App.Views;

namespace DralaFen.App.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Shows the "HEIC extensions required" dialog for the given failed slots. When the
    /// required extension turns out to be installed already, the dialog is not shown and
    /// video slots get the generic failure message instead; otherwise the extension status
    /// is refreshed after the dialog closes and the slots are reloaded.
    /// </summary>
    private async Task ShowHeicExtensionsModalAsync(List<InputSlot> failedSlots, bool isVideo = false)
    {
        // ConfigureAwait(true) resumes on the UI thread, which the dialog, the slot properties and
        // the panel content all need.
        var status = await HeicExtensionDetectionService.CheckInstalledAsync().ConfigureAwait(true);
        // Video failures depend on the HEVC extension and image failures on the HEIF extension, so
        // only the relevant flag decides whether the dialog is shown.
        var alreadyInstalled = isVideo ? status.HevcInstalled : status.HeifInstalled;
        if (alreadyInstalled)
        {
            // The HEVC/HEIF extension is active, so this failure is NOT a missing codec and the
            // codec modal must not be presented. Video slots get the codec-neutral failure message.
            foreach (var slot in failedSlots)
            {
                // Only video slots flagged as HEVC failures are reworded; image slots and other
                // video failures keep their existing message.
                if (isVideo && slot.IsHevcCodecFailure)
                {
                    slot.IsHevcCodecFailure = false;
                    slot.LoadFailureMessage = MediaRendererService.GenericVideoFailureMessageForSlot(slot);
                }
            }
            Trace.WriteLine(
                $"[VFAIL] modal: SUPPRESSED — {(isVideo ? "HEVC" : "HEIF")} extension is already installed, " +
                $"so this failure is not a missing codec; {failedSlots.Count} slot(s) keep their failure " +
                $"state, the tile wording is corrected to the generic message and the failed-input toast stands");
            // Returns without reloading, so every slot stays in its failed state.
            return;
        }
        Trace.WriteLine(
            $"[VFAIL] modal: shown (isVideo={isVideo}, slots={failedSlots.Count}, " +
            $"heif={status.HeifInstalled}, hevc={status.HevcInstalled}) — the extension is genuinely absent");
        // Both current flags are passed so the dialog can reflect which extensions are present.
        var dialog = new HeicExtensionsDialog(status.HeifInstalled, status.HevcInstalled, isVideo: isVideo)
        {
            Owner = Application.Current.MainWindow
        };
        // ShowDialog blocks until the dialog closes, so the refresh and reload below run only
        // after the operator has acted.
        dialog.ShowDialog();

        // Refresh the cache from the live store state after the operator's action
        // (install / skip / close).
        var refreshed = await HeicExtensionDetectionService.RefreshAsync().ConfigureAwait(true);
        Trace.WriteLine(
            $"[VFAIL] cache: refreshed after the extensions modal closed — heif={refreshed.HeifInstalled}, " +
            $"hevc={refreshed.HevcInstalled} (was heif={status.HeifInstalled}, hevc={status.HevcInstalled})" +
            (refreshed.HevcInstalled != status.HevcInstalled || refreshed.HeifInstalled != status.HeifInstalled
                ? "  🔑 CHANGED — the operator installed something while the modal was open"
                : "  — unchanged"));

        // The reload is attempted for every slot that has a file path, whether or not the
        // refreshed status changed.
        foreach (var slot in failedSlots)
        {
            if (!string.IsNullOrEmpty(slot.FilePath))
            {
                // Failure state is cleared before the reload so the tile and panels stop showing
                // the old error while the file is read again.
                slot.HasLoadFailed = false;
                slot.LoadFailureMessage = null;

                if (isVideo)
                {
                    slot.IsHevcCodecFailure = false;
                    // The video thumbnail loads in the background without being awaited; the
                    // panels are re-rendered right away from the cleared state.
                    _ = ThumbnailHelper.LoadVideoThumbnailAsync(slot);
                    if (PreviewSlot == slot)
                        PreviewContent = _mediaRenderer.RenderSlot(slot);
                    if (LiveSlot == slot)
                    {
                        // Program content is rebuilt before RefreshOutput so the output picks up
                        // the new element.
                        UpdateProgramContent();
                        RefreshOutput();
                    }
                }
                else
                {
                    // Image thumbnails reload synchronously, in contrast to the video path.
                    slot.CurrentThumbnailSource = ThumbnailHelper.LoadImageThumbnail(slot.FilePath, slot);
                }
            }
        }
    }

    // Returns false when the user did not choose to skip the HEIC files — the slot is closed
    // and the caller must skip every input-side consequence of the import.
    private async Task<bool> HandleFolderHeicIssueAsync(InputSlot slot, int heicCount, int totalCount)
    {
        // Called by ThumbnailHelper.ScanFolderAsync through the callback set up in OccupyAndWatch
        // when a scanned folder contains HEIC files.
        var status = await HeicExtensionDetectionService.CheckInstalledAsync().ConfigureAwait(true);
        // skippableCount is nonzero only when the folder also holds non-HEIC files. Example: 3 HEIC
        // among 10 files gives 3; 5 of 5 gives 0.
        var skippableCount = totalCount > heicCount ? heicCount : 0;

        // heicCount and skippableCount let the dialog offer a skip only when the folder has other
        // files; if every file is HEIC, skippableCount is 0.
        var dialog = new HeicExtensionsDialog(status.HeifInstalled, status.HevcInstalled, heicCount,
            skippableCount)
        {
            Owner = Application.Current.MainWindow
        };
        dialog.ShowDialog();

        // Only an explicit skip keeps the folder slot; closing or installing through the dialog
        // closes the slot and returns false.
        if (dialog.SkipRequested) return true;
        CloseSlot(slot.SlotIndex);
        return false;
    }

    /// <summary>
    /// A failed image slot counts as an extension failure only by its .heic/.heif extension,
    /// compared case-insensitively (for example "Photo.HEIC" gives ".heic" and true). A failed
    /// video slot counts only if flagged as an HEVC codec failure, and every other type gives
    /// false.
    /// </summary>
    private static bool IsExtensionsFailure(InputSlot slot)
    {
        if (!slot.HasLoadFailed) return false;
        if (slot.Type == InputType.Video) return slot.IsHevcCodecFailure;
        if (slot.Type != InputType.Image) return false;
        var ext = Path.GetExtension(slot.FilePath ?? "").ToLowerInvariant();
        return ext == ".heic" || ext == ".heif";
    }

    /// <summary>
    /// Returns true when the slot failed for lack of an extension and the modal has been started,
    /// so the caller can stop its own handling; index must be valid for Slots.
    /// </summary>
    public bool TryBlockExtensionsFailure(int index)
    {
        var slot = _inputSlotService.Slots[index];
        if (!IsExtensionsFailure(slot)) return false;

        // The modal task is not awaited, so this returns true before the dialog closes or the
        // reload runs.
        _ = ShowHeicExtensionsModalAsync(new List<InputSlot> { slot },
            isVideo: slot.Type == InputType.Video);
        return true;
    }

    /// <summary>
    /// Matches the extension after lowercasing, so ".JPG" and ".jpg" map alike. A path with no
    /// extension or an unlisted one gives Unknown, and ImageFolder is never produced here.
    /// </summary>
    private static InputType DetermineTypeFromExtension(string filePath)
    {
        return Path.GetExtension(filePath).ToLowerInvariant() switch
        {
            ".png" or ".jpg" or ".gif" or ".bmp" or ".jpeg" or ".webp"
                or ".heic" or ".heif" => InputType.Image,
            ".mp4" or ".mov" or ".mkv" or ".wmv" or ".m4v" or ".avi" => InputType.Video,
            ".wav" or ".mp3" or ".m4a" or ".wma" or ".aac" or ".flac" => InputType.Audio,
            ".ppt" or ".pps" or ".pptx" or ".ppsx" or ".potx" or ".pptm" or ".ppsm" or ".potm"
                => InputType.PowerPoint,
            ".pdf" => InputType.Pdf,
            _ => InputType.Unknown
        };
    }

    /// <summary>
    /// Returns null when OccupySlot yields no slot, and then nothing is watched or locked. Unlike
    /// the PowerPoint and PDF paths, the file is locked at once rather than after a successful
    /// load.
    /// </summary>
    private InputSlot OccupyAndWatch(string displayName, InputType type, string filePath)
    {
        var slot = _inputSlotService.OccupySlot(displayName, type, filePath);
        if (slot == null)
            return null;
        _fileWatchService.WatchSlot(slot);
        _fileLockService.LockSlot(slot);

        if (type == InputType.ImageFolder)
        {
            // The token source is stored on the slot so the folder scan can be cancelled through
            // slot.LoadCts.
            var cts = new CancellationTokenSource();
            slot.LoadCts = cts;
            // ContinueWith without options runs RefreshSlot on the UI context whether the scan
            // finished, faulted or was cancelled.
            _ = ThumbnailHelper.ScanFolderAsync(slot,
                (s, heicCount, totalCount) => HandleFolderHeicIssueAsync(s, heicCount, totalCount),
                cts.Token,
                cloudFilesSkipped: HandleFolderCloudFilesSkipped)
                // A panel that took the slot before its slides were listed is re-rendered.
                .ContinueWith(_ => RefreshSlot(slot), TaskScheduler.FromCurrentSynchronizationContext());
        }

        return slot;
    }

    /// <summary>
    /// Logs the online-only files that the folder scan left out and lists them for the operator in
    /// a dialog owned by the main window.
    /// </summary>
    private void HandleFolderCloudFilesSkipped(InputSlot slot, List<string> cloudFiles)
    {
        Trace.WriteLine(
            $"[CLOUD] Folder '{slot.DisplayName}': {cloudFiles.Count} online-only file(s) not added");
        CloudFilesDialog.ShowForFolder(Application.Current.MainWindow, slot.DisplayName, cloudFiles);
    }

    /// <summary>
    /// The file is watched now but locked only in the load callback, once the export has succeeded.
    /// The queue holds paths, and IsQueuedForLoad is what lets ProcessNextPptxInQueue match the
    /// path back to this slot.
    /// </summary>
    private void QueuePptxLoad(string filePath)
    {
        var displayName = Path.GetFileName(filePath);
        var slot = _inputSlotService.OccupySlot(displayName, InputType.PowerPoint, filePath);
        if (slot == null) return;

        _fileWatchService.WatchSlot(slot);

        var cts = new CancellationTokenSource();
        slot.LoadCts = cts;
        slot.IsQueuedForLoad = true;
        _pptxLoadQueue.Enqueue(filePath);

        // If the queue isn't already being drained, start it
        if (!_pptxLoadInProgress)
            _ = ProcessNextPptxInQueue();
    }

    /// <summary>
    /// The PDF load is not queued. The slot is rendered in its loading state right away, and the
    /// callback repaints it once LoadPdfFile's background load completes.
    /// </summary>
    private void LoadPdfFile(string filePath)
    {
        var displayName = Path.GetFileName(filePath);
        var slot = _inputSlotService.OccupySlot(displayName, InputType.Pdf, filePath);
        if (slot == null) return;

        _fileWatchService.WatchSlot(slot);
        var cts = new CancellationTokenSource();
        slot.LoadCts = cts;
        if (PreviewSlot == slot)
            PreviewContent = _mediaRenderer.RenderSlot(slot);
        if (LiveSlot == slot)
        {
            UpdateProgramContent();
            RefreshOutput();
        }

        // The callback locks the file only when the load succeeded, then repaints any panel
        // showing the slot and checks whether the audience screen grew while it loaded.
        _ = ThumbnailHelper.LoadPdfAsync(slot, () =>
        {
            if (!slot.HasLoadFailed)
                _fileLockService.LockSlot(slot);
            if (PreviewSlot == slot)
                PreviewContent = _mediaRenderer.RenderSlot(slot);
            if (LiveSlot == slot)
            {
                UpdateProgramContent();
                RefreshOutput();
            }
            ReReadSlidesIfScreenGrew("PDF loaded");
        }, cts.Token, AudienceScreenForSlides());
    }

    /// <summary>
    /// Drains the shared queue one path at a time, awaiting each export so that only one runs at a
    /// time. The flag is set first so QueuePptxLoad and ReReadSlidesIfScreenGrew do not start a
    /// second drain loop.
    /// </summary>
    private async Task ProcessNextPptxInQueue()
    {
        _pptxLoadInProgress = true;
        while (_pptxLoadQueue.Count > 0)
        {
            var filePath = _pptxLoadQueue.Dequeue();

            // Screen-resize re-read: the slot keeps its old slide list bound for the whole
            // re-export; ReReadSlideSlotAsync swaps it at the end.
            var reRead = _slideReReads.FirstOrDefault(s => string.Equals(s.FilePath, filePath, StringComparison.OrdinalIgnoreCase));
            // A path listed in _slideReReads is a re-export and is checked before first loads; a
            // re-read slot that was closed meanwhile is skipped.
            if (reRead != null)
            {
                if (reRead.IsOccupied)
                    await ReReadSlideSlotAsync(reRead);
                // The entry is removed even if the slot was not re-exported, so the slot can be
                // queued again later.
                _slideReReads.Remove(reRead);
                continue;
            }

            // The slot is found by occupied state, the queued flag and a case-insensitive path
            // match. If it was closed before its turn, nothing matches and the path is dropped.
            var slot = _inputSlotService.Slots.FirstOrDefault(s =>
                s.IsOccupied && s.IsQueuedForLoad && string.Equals(s.FilePath, filePath, StringComparison.OrdinalIgnoreCase));
            if (slot == null) continue;

            // The flag is cleared before the repaint so Preview and Program redraw the slot as no
            // longer queued.
            slot.IsQueuedForLoad = false;
            if (PreviewSlot == slot)
                PreviewContent = _mediaRenderer.RenderSlot(slot);
            if (LiveSlot == slot)
            {
                UpdateProgramContent();
                RefreshOutput();
            }

            // The slot's token is used if it still has one, otherwise the export runs without
            // cancellation.
            var token = slot.LoadCts?.Token ?? CancellationToken.None;
            var screen = AudienceScreenForSlides();
            await ThumbnailHelper.LoadPptxAsync(slot, () =>
            {
                if (!slot.HasLoadFailed)
                    _fileLockService.LockSlot(slot);
                if (PreviewSlot == slot)
                    PreviewContent = _mediaRenderer.RenderSlot(slot);
                if (LiveSlot == slot)
                {
                    UpdateProgramContent();
                    RefreshOutput();
                }
            }, token, screen);

            // Clear load token and resolve any waiting pre-queue preset task.
            slot.LoadCts = null;
            // A preset waiting on this slot is released only after its export has finished;
            // TrySetResult does nothing if the task is already complete.
            if (_pptxPresetTaskMap.TryGetValue(slot, out var tcs))
            {
                _pptxPresetTaskMap.Remove(slot);
                tcs.TrySetResult();
            }
        }
        // The flag is cleared before the re-read check so that, if it queues new re-exports, the
        // check can start a fresh drain.
        _pptxLoadInProgress = false;
        ReReadSlidesIfScreenGrew("PPTX queue drained");
    }

    /// <summary>
    /// Target slide-canvas size for the audience display, or null when no secondary display
    /// is attached.
    /// </summary>
    private (int Width, int Height)? AudienceScreenForSlides()
    {
        // Callers pass the resulting null to the loaders when there is no audience display.
        if (!_displayService.HasSecondaryDisplay()) return null;
        return _mediaRenderer.AudienceCanvasSize;
    }

    /// <summary>
    /// Queues a full re-export for every loaded Slide Show/Document slot whose slide images are
    /// smaller than they would be shown on the current audience screen. Each slot is queued for
    /// re-read at most once at a time. Old image dirs are deleted only after the re-export, so
    /// images already being shown stay valid until the swap.
    /// </summary>
    private void ReReadSlidesIfScreenGrew(string reason)
    {
        // With no secondary display there is nothing to compare against, so no slot is re-read.
        var screen = AudienceScreenForSlides();
        if (screen is not { } target) return;
        var (targetW, targetH) = target;

        foreach (var slot in _inputSlotService.Slots)
        {
            var isPpt = slot.Type == InputType.PowerPoint;
            var isPdf = slot.Type == InputType.Pdf;
            // Slots that are empty, not PowerPoint or PDF, failed, still queued or still loading
            // are left alone.
            if (!slot.IsOccupied || (!isPpt && !isPdf)
                || slot.HasLoadFailed || slot.IsQueuedForLoad || slot.LoadingProgress != null)
                continue;
            if (isPpt && slot.LoadCts != null) continue; // PPTX export in flight, slot not queued (transient)
            // A slot already awaiting re-export is not queued twice.
            if (_slideReReads.Contains(slot)) continue;
            var paths = slot.SlideImagePaths;
            if (paths == null || paths.Count == 0) continue;
            // Only the first slide image that still exists is measured, and its size is taken for
            // the whole slot.
            var first = paths.FirstOrDefault(File.Exists);
            if (first == null) continue;

            int w, h;
            try
            {
                using (var fs = File.OpenRead(first))
                {
                    // Only the first frame's pixel size is read; DelayCreation defers building the
                    // image itself.
                    var frame = BitmapDecoder.Create(fs, BitmapCreateOptions.DelayCreation,
                        BitmapCacheOption.None).Frames[0];
                    w = frame.PixelWidth; h = frame.PixelHeight;
                }
            }
            catch
            {
                // A slide image that cannot be opened or decoded causes the slot to be skipped
                // rather than re-exported.
                continue;
            }

            // scale fits the slide inside the screen while keeping its aspect ratio. For example,
            // 1280×720 slides on a 1920×1080 screen give scale 1.5, width 1920 > 1280, so the slot
            // is re-read. 1920×1080 slides on 1280×1024 give scale 0.667, width 1280, so the
            // slides are kept.
            var scale = Math.Min((double)targetW / w, (double)targetH / h);
            var needsReRead = (int)Math.Round(w * scale) > w;
            Trace.WriteLine($"[{(isPdf ? "PDF" : "PPTX")}] Re-read check ({reason}): slot {slot.SlotIndex + 1} slides {w}×{h}, " +
                            $"audience screen {targetW}×{targetH} → {(needsReRead ? "re-read at the bigger size" : "keep")}");
            if (needsReRead)
            {
                // PDF paths also go through the PowerPoint queue here; the drain loop recognises
                // them through _slideReReads.
                _slideReReads.Add(slot);
                _pptxLoadQueue.Enqueue(slot.FilePath);
            }
        }

        // A new drain starts only when something is waiting and no loop is already running.
        if (_slideReReads.Count > 0 && !_pptxLoadInProgress)
            _ = ProcessNextPptxInQueue();
    }

    /// <summary>
    /// Re-exports one Slide Show or PDF slot's slide images at the audience window's current size.
    /// Preview/program bindings are refreshed when the new files are assigned; the old image
    /// directory is deleted afterwards (best-effort).
    /// </summary>
    private async Task ReReadSlideSlotAsync(InputSlot slot)
    {
        // The old directory is captured before the export because the re-export may point
        // SlideTempDirectory at new files.
        var cts = new CancellationTokenSource();
        var oldDir = slot.SlideTempDirectory;
        slot.LoadCts = cts;
        var screen = AudienceScreenForSlides();
        // PDFs are re-exported with the PDF exporter, and PowerPoint files with PowerPoint or
        // Syncfusion depending on UsesPowerPointForPptx.
        var ok = slot.Type is InputType.Pdf
            ? await ThumbnailHelper.ReExportPdfAsync(slot, screen, cts.Token)
            : (ThumbnailHelper.UsesPowerPointForPptx()
                ? await ThumbnailHelper.ReExportPptxAsync(slot, screen, cts.Token)
                : await ThumbnailHelper.ReExportPptxViaSyncfusionAsync(slot, screen, cts.Token));
        // LoadCts is cleared only if it is still this re-export's source, so a token set by
        // another load in the meantime is kept.
        if (slot.LoadCts == cts)
            slot.LoadCts = null;

        if (!ok) return; // not re-exported — the old images stay
        // The panels are repainted only after a successful export, once the new slide files are
        // assigned.
        if (PreviewSlot == slot)
            PreviewContent = _mediaRenderer.RenderSlot(slot);
        if (LiveSlot == slot)
        {
            UpdateProgramContent();
            RefreshOutput();
        }
        // The old directory is deleted only when it differs, case-insensitively, from the
        // directory now in use, so the images being shown are never removed.
        if (oldDir != null && !string.Equals(oldDir, slot.SlideTempDirectory, StringComparison.OrdinalIgnoreCase))
        {
            try { Directory.Delete(oldDir, recursive: true); }
            catch
            {
                // Best-effort clean-up of superseded slide images.
            }
        }
    }

    /// <summary>
    /// A warm MediaElement from TryReuseWarmMe is reused when available; otherwise LiveSlot is
    /// rendered anew, which can be null.
    /// </summary>
    private void UpdateProgramContent()
    {
        var updateProgramReused = TryReuseWarmMe(LiveSlot, out var updateProgramElement);
        ProgramContent = updateProgramReused ? updateProgramElement : _mediaRenderer.RenderSlot(LiveSlot);
        if (updateProgramReused) VideoFailTraceService.NoteReuse("UpdateProgramContent", LiveSlot, updateProgramElement);
        var updateProgramSlot = LiveSlot;
        // The failed-input toast is raised on every program update while the live slot is in a
        // failed state.
        if (updateProgramSlot != null && updateProgramSlot.HasLoadFailed)
            RaiseInputFailedToast(updateProgramSlot, wasLive: true);

        // ★ [VTRACE] Trace the live slot and the program surface's MediaElement identity on
        // every program-content change.
        var me = LiveSlot?.ActiveMediaElement;
        // ImageFolder slots are logged as FolderVideo, and a missing live slot as "null".
        var vtraceType = LiveSlot?.Type == InputType.Video ? "Video"
            : LiveSlot?.Type == InputType.ImageFolder ? "FolderVideo" : LiveSlot?.Type.ToString() ?? "null";
        Trace.WriteLine($"[VTRACE] {System.DateTime.Now:HH:mm:ss.fff} | slot=" +
                        $"{LiveSlot?.SlotIndex + 1} | type={vtraceType} | id=#{me?.GetHashCode():X} " +
                        $"| surface=Program panel | " +
                        $"{(updateProgramReused ? "ME-REUSE(UpdateProgramContent)" : "CONTENT-ASSIGNED")} | IsMediaReady={LiveSlot?.IsMediaReady}, " +
                        $"IsVideoPlaying={LiveSlot?.IsVideoPlaying}, " +
                        $"VideoPosition={LiveSlot?.VideoPosition:F3}");
    }

    /// <summary>
    /// The fade path is used only for image, image-folder and PowerPoint slots with
    /// UseFadeTransition and a subscriber to the fade event; anything else cuts at once.
    /// </summary>
    private void FadeOrUpdatePreviewContent(InputSlot slot)
    {
        var cross = slot.UseFadeTransition
            && slot.Type is InputType.Image or InputType.ImageFolder or InputType.PowerPoint;
        if (cross && PreviewPanelCrossFadeRequested != null)
        {
            Trace.WriteLine($"[PREVIEW] Navigation fade path: slot={slot.SlotIndex + 1}, type={slot.Type}");
            // The content is assigned only when the fade handler invokes this callback, so the
            // swap happens at the moment the fade chooses.
            PreviewPanelCrossFadeRequested(() =>
            {
                var reused = TryReuseWarmMe(slot, out var element);
                PreviewContent = reused ? element : _mediaRenderer.RenderSlot(slot);
                if (reused) VideoFailTraceService.NoteReuse("FadeOrUpdatePreviewContent(fade)", slot, element);
                // ★ [VTRACE] See UpdateProgramContent for log fields.
                var me = slot.ActiveMediaElement;
                var type = slot.Type == InputType.Video ? "Video"
                    : slot.Type == InputType.ImageFolder ? "FolderVideo" : slot.Type.ToString();
                Trace.WriteLine($"[VTRACE] {System.DateTime.Now:HH:mm:ss.fff} | slot=" +
                                $"{slot.SlotIndex + 1} | type={type} | id=#{me?.GetHashCode():X} " +
                                $"| surface=Preview panel | " +
                                $"{(reused ? "ME-REUSE(fade)" : "CONTENT-ASSIGNED(fade)")} | IsMediaReady={slot.IsMediaReady}, " +
                                $"IsVideoPlaying={slot.IsVideoPlaying}, " +
                                $"VideoPosition={slot.VideoPosition:F3}");
            });
            return;
        }

        Trace.WriteLine($"[PREVIEW] Navigation cut path: slot={slot.SlotIndex + 1}, type={slot.Type}");
        // The cut path reuses a warm MediaElement when one is available, just as the fade callback
        // does.
        var cutReused = TryReuseWarmMe(slot, out var cutElement);
        PreviewContent = cutReused ? cutElement : _mediaRenderer.RenderSlot(slot);
        if (cutReused) VideoFailTraceService.NoteReuse("FadeOrUpdatePreviewContent(cut)", slot, cutElement);
        // ★ [VTRACE] See UpdateProgramContent for log fields.
        {
            var me = slot.ActiveMediaElement;
            var type = slot.Type == InputType.Video ? "Video"
                : slot.Type == InputType.ImageFolder ? "FolderVideo" : slot.Type.ToString();
            Trace.WriteLine($"[VTRACE] {System.DateTime.Now:HH:mm:ss.fff} | slot=" +
                            $"{slot.SlotIndex + 1} | type={type} | id=#{me?.GetHashCode():X} " +
                            $"| surface=Preview panel | " +
                            $"{(cutReused ? "ME-REUSE(cut)" : "CONTENT-ASSIGNED(cut)")} | IsMediaReady={slot.IsMediaReady}, " +
                            $"IsVideoPlaying={slot.IsVideoPlaying}, " +
                            $"VideoPosition={slot.VideoPosition:F3}");
        }
    }

    /// <summary>
    /// Unlike the preview, a program fade also requires the slot to be the live one. Either way
    /// UpdateProgramContent renders LiveSlot, not the slot argument.
    /// </summary>
    private void FadeOrUpdateProgramContent(InputSlot slot)
    {
        var cross = slot == LiveSlot && slot.UseFadeTransition
            && slot.Type is InputType.Image or InputType.ImageFolder or InputType.PowerPoint;
        if (cross && DisplayPanelCrossFadeRequested != null)
            DisplayPanelCrossFadeRequested(UpdateProgramContent);
        else
            UpdateProgramContent();
    }

    /// <summary>
    /// If the slot is both live and in preview, only the live branch runs and the Preview panel is
    /// not repainted.
    /// </summary>
    private void RepaintNavigatedSlot(InputSlot slot)
    {
        var onPreview = slot == PreviewSlot;
        var onLive = slot == LiveSlot;
        if (onLive)
        {
            Trace.WriteLine($"[PREVIEW] Navigation repainted: live panel, slot={slot.SlotIndex + 1}");
            // See TakeLive — keep auto-advance on the audible folder-video path.
            if (slot.IsAutoAdvancing && slot.Type == InputType.ImageFolder && IsFolderVideoItem(slot))
                slot.AutoPlayOnLoad = true;
            // AutoPlayOnLoad is set before the repaint so the new render sees the autoplay intent.
            FadeOrUpdateProgramContent(slot);
            UpdateVideoTimecodeTimer();

            if (slot.Type == InputType.ImageFolder)
            {
                // See TakeLive — same subtlety for the navigation path.
                var liveFolderPlayingNow = slot.IsAutoAdvancing && slot.ActiveMediaElement != null;
                // IsVideoPlaying is set to true only while auto-advancing with an active
                // MediaElement; the trace is written only when that value changes.
                if (slot.IsVideoPlaying != liveFolderPlayingNow)
                    Trace.WriteLine($"[VTRACE] {System.DateTime.Now:HH:mm:ss.fff} | slot=" +
                                    $"{slot.SlotIndex + 1} | type=FolderVideo | id=#" +
                                    $"{slot.ActiveMediaElement?.GetHashCode():X} | surface=- | IsVideoPlaying-SYNC(RepaintNavigatedSlot-live)" +
                                    $" | {slot.IsVideoPlaying}→{liveFolderPlayingNow}, IsAutoAdvancing={slot.IsAutoAdvancing}, " +
                                    $"hasME={slot.ActiveMediaElement != null}");
                slot.IsVideoPlaying = liveFolderPlayingNow;
            }

            // The output refresh follows the live repaint; the preview branch does not touch the
            // output.
            RefreshOutput();
        }
        else if (onPreview)
        {
            // Make the independence of Program and Preview visible: a preview navigation
            // must leave the live slot's MediaElement untouched.
            if (LiveSlot?.Type == InputType.ImageFolder && LiveSlot.ActiveMediaElement != null)
                Trace.WriteLine($"[PREVIEW] Guard OK: preview nav on slot={slot.SlotIndex + 1} — " +
                                $"LiveSlot={LiveSlot.SlotIndex + 1} has active ME, NOT touching it");
            Trace.WriteLine($"[PREVIEW] Navigation repainted: preview panel, slot={slot.SlotIndex + 1}");
            // See TakeLive — the autoplay intent is re-armed for every audible
            // folder-video item navigated to.
            if (slot.IsAutoAdvancing && slot.Type == InputType.ImageFolder && IsFolderVideoItem(slot))
                slot.AutoPlayOnLoad = true;
            // As on the live side, the autoplay intent is set before the preview repaint.
            FadeOrUpdatePreviewContent(slot);
            UpdateVideoTimecodeTimer();

            if (slot.Type == InputType.ImageFolder)
            {
                // See TakeLive — same subtlety for the navigation path.
                var previewFolderPlayingNow = slot.IsAutoAdvancing && slot.ActiveMediaElement != null;
                if (slot.IsVideoPlaying != previewFolderPlayingNow)
                    Trace.WriteLine($"[VTRACE] {System.DateTime.Now:HH:mm:ss.fff} | slot=" +
                                    $"{slot.SlotIndex + 1} | type=FolderVideo | id=#" +
                                    $"{slot.ActiveMediaElement?.GetHashCode():X} | surface=- | IsVideoPlaying-SYNC(RepaintNavigatedSlot-preview)" +
                                    $" | {slot.IsVideoPlaying}→{previewFolderPlayingNow}, IsAutoAdvancing={slot.IsAutoAdvancing}, " +
                                    $"hasME={slot.ActiveMediaElement != null}");
                // The preview slot's playing flag is kept in step the same way as the live slot's.
                slot.IsVideoPlaying = previewFolderPlayingNow;
            }
        }
        else
        {
            // Only the log entry is written; neither panel nor the output is updated.
            Trace.WriteLine($"[PREVIEW] Navigation: slot={slot.SlotIndex + 1} is neither live nor preview — no panel update");
        }
    }

    /// <summary>
    /// Video and audio slots return their file path. Folder slots return the current slide, clamped
    /// to the list, so with 3 paths an index of 5 gives paths[2]. A null slot, an empty folder or
    /// any other type gives null.
    /// </summary>
    private static string? CurrentMediaItemPath(InputSlot? slot) => slot?.Type switch
    {
        InputType.Video or InputType.Audio => slot.FilePath,
        InputType.ImageFolder => slot.SlideImagePaths is { Count: > 0 } paths
            ? paths[Math.Clamp(slot.CurrentSlideIndex, 0, paths.Count - 1)]
            : null,
        _ => null
    };
}
