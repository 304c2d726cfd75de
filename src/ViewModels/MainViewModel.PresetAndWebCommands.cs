using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using System.Diagnostics;
using DralaFen.App.Models;
using DralaFen.App.Services;
using DralaFen.App.Views;
using System.IO;

namespace DralaFen.App.ViewModels;

/// <summary>
/// Main application view model. Owns the input slots, preview, program,
/// and preset state.
/// </summary>
public partial class MainViewModel : ObservableObject
{
    #region Preset Commands

    [RelayCommand]
    private async Task OpenPreset()
    {
        var dlg = new OpenFileDialog
        {
            Title = "Open Preset",
            Filter = "DralaFen Preset (*.vids)|*.vids",
            DefaultExt = ".vids",
            InitialDirectory = _lastUsedFolder ?? Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)
        };

        Trace.WriteLine($"[PRESET] Open dialog InitialDirectory='{dlg.InitialDirectory}'");
        // A cancelled or closed dialog returns false or null, and either one stops the open.
        if (dlg.ShowDialog(Application.Current.MainWindow) != true) return;

        // The chosen folder becomes the starting folder for the next open or save dialog.
        _lastUsedFolder = System.IO.Path.GetDirectoryName(dlg.FileName);
        await LoadPresetFromFile(dlg.FileName);
    }

    [RelayCommand]
    /// <summary>
    /// Clear Show with confirmation.
    /// - If the preset is dirty, asks whether to clear, optionally saving first.
    /// - If the preset is clean but slots have content, asks for confirmation.
    /// - If everything is empty, does nothing.
    /// </summary>
    private void ClearShow()
    {
        // A dirty preset always gets the save-or-clear dialog, even when every slot is empty.
        if (IsPresetDirty)
        {
            var dialog = new ConfirmClearDialog { Owner = Application.Current.MainWindow };
            if (dialog.ShowDialog() != true) return;
            // If Save and Clear is chosen but the save dialog is cancelled, nothing is cleared.
            if (dialog.Action == ConfirmClearAction.SaveAndClear && !TrySaveForClear()) return;
        }
        else if (!Slots.Any(s => s.IsOccupied))
        {
            // Clean and empty — Clear command should already be disabled, but guard anyway
            return;
        }
        else
        {
            Trace.WriteLine($"[PRESET] Clear clicked: clean state + inputs exist → showing confirmation");
            var result = MessageDialogs.ClearShow(Application.Current.MainWindow);
            Trace.WriteLine($"[PRESET] Clear confirmation: user chose {result}");
            if (result != MessageDialogResult.Yes) return;
        }

        Trace.WriteLine($"[PRESET] Clearing all slots, panel assignments, file path");

        // Close each occupied slot via its existing close command
        for (int i = Slots.Count - 1; i >= 0; i--)
        {
            // Only occupied slots are closed. Walking from the last index down means the closing
            // pass does not skip slots.
            if (Slots[i].IsOccupied)
                CloseSlotCommand.Execute(i);
        }

        // Empty both panels.
        PreviewContent = null;
        ProgramContent = null;
        // With no file path, the next save has to ask for a location.
        CurrentPresetFilePath = null;
        IsPresetDirty = false;
        // Nothing read from the cleared document is kept for a later save.
        LoadedDocumentUnknownFields = null;
        Trace.WriteLine($"[PRESET] Slots cleared, panel assignments cleared, file path cleared");
    }

    /// <summary>
    /// Save the current preset without showing a dialog if we already have a file path.
    /// Returns true if saved successfully.
    /// </summary>
    private bool TrySaveForClear()
    {
        // When the preset already has a file, it is saved there without a dialog.
        if (!string.IsNullOrEmpty(CurrentPresetFilePath))
        {
            DoSavePreset(CurrentPresetFilePath, false);
            return true;
        }

        var dlg = new SaveFileDialog
        {
            Title = "Save Preset",
            Filter = "DralaFen Preset (*.vids)|*.vids",
            DefaultExt = ".vids",
            FileName = "dralafen-show",
            InitialDirectory = _lastUsedFolder ?? Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)
        };

        if (dlg.ShowDialog(Application.Current.MainWindow) != true) return false;

        _lastUsedFolder = System.IO.Path.GetDirectoryName(dlg.FileName);
        // The path is recorded before saving, so later saves and auto-saves go to the same file.
        CurrentPresetFilePath = dlg.FileName;
        DoSavePreset(dlg.FileName, false);
        return true;
    }

    [RelayCommand]
    private void LocateMissingFile(int index)
    {
        var slot = Slots[index];
        // Locating applies only to slots flagged missing. The command does nothing for any other
        // slot.
        if (!slot.IsMissingFile) return;
        Trace.WriteLine($"[PRESET] Locate dialog opened: slot={index}, path='{slot.FilePath}'");

        // Determine initial directory for dialog
        string initialDir = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        // The old folder is used only if it still exists. Otherwise the dialog opens at the
        // desktop.
        if (!string.IsNullOrEmpty(slot.FilePath))
        {
            var dir = System.IO.Path.GetDirectoryName(slot.FilePath);
            if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
                initialDir = dir;
        }

        // ImageFolder gets a folder dialog, everything else gets a file picker
        // with a type-specific filter.
        string? newPath = null;

        if (slot.Type == InputType.ImageFolder)
        {
            var folderDlg = new OpenFolderDialog
            {
                Title = "Locate missing folder",
            };
            if (folderDlg.ShowDialog(Application.Current.MainWindow) != true)
            {
                Trace.WriteLine($"[PRESET] Locate cancelled: slot={index}");
                return;
            }
            newPath = folderDlg.FolderName;
        }
        else
        {
            string filter = slot.Type switch
            {
                InputType.Image       => "Images|*.jpg;*.jpeg;*.png;*.gif;*.webp;*.bmp",
                InputType.Video       => "Videos|*.mp4;*.mov;*.avi;*.mkv;*.wmv;*.m4v",
                InputType.Audio       => "Audio|*.mp3;*.wav;*.m4a;*.aac;*.wma;*.flac",
                InputType.PowerPoint  => "Presentations|*.pptx;*.pptm;*.ppsx;*.ppsm;*.potx;*.potm;*.ppt;*.pps",
                InputType.Pdf         => "PDF|*.pdf",
                _                     => "All files|*.*"
            };
            var dlg = new OpenFileDialog
            {
                Title = "Locate missing file",
                Filter = filter,
                InitialDirectory = initialDir,
            };
            // Pre-fill the expected filename in the dialog
            if (!string.IsNullOrEmpty(slot.FilePath))
                dlg.FileName = System.IO.Path.GetFileName(slot.FilePath);

            if (dlg.ShowDialog(Application.Current.MainWindow) != true)
            {
                Trace.WriteLine($"[PRESET] Locate cancelled: slot={index}");
                return;
            }
            newPath = dlg.FileName;
        }

        // Filename mismatch warning — offer to proceed (rename use case).
        // Folders don't have an expected filename to validate against.
        if (slot.Type != InputType.ImageFolder && !string.IsNullOrEmpty(slot.FilePath))
        {
            // Only the file name and extension are compared. A different folder is the expected
            // reason to locate a file.
            string expectedName = System.IO.Path.GetFileName(slot.FilePath);
            string pickedName = System.IO.Path.GetFileName(newPath);
            // Names are compared without regard to case, so "Clip.MP4" against "clip.mp4" raises
            // no prompt.
            if (!string.Equals(expectedName, pickedName, StringComparison.OrdinalIgnoreCase))
            {
                var result = MessageDialogs.RelinkMismatch(Application.Current.MainWindow, pickedName, expectedName);
                // Any answer other than Yes leaves the slot unchanged and still missing.
                if (result != MessageDialogResult.Yes)
                {
                    Trace.WriteLine($"[PRESET] Locate mismatch declined: slot={index}, expected='{expectedName}', picked='{pickedName}'");
                    return;
                }
                Trace.WriteLine($"[PRESET] Locate mismatch confirmed (rename): slot={index}, expected='{expectedName}', picked='{pickedName}'");
            }
        }

        // An absent old path is logged as an empty string.
        string oldPath = slot.FilePath ?? "";
        Trace.WriteLine($"[PRESET] Locate succeeded: slot={index}, old='{oldPath}', new='{newPath}'");

        // Reload the missing slot
        ReloadMissingSlot(slot, newPath);

        // Also relink other missing slots whose file sits in the same directory,
        // matched by file name and extension.
        string? relocatedDirectory = System.IO.Path.GetDirectoryName(newPath);
        if (!string.IsNullOrEmpty(relocatedDirectory) && Directory.Exists(relocatedDirectory))
        {
            // Loops over a copy of the list, so the loop does not depend on the live collection
            // while slots are reloaded.
            var others = Slots.ToList(); // snapshot
            foreach (var s in others)
            {
                // Skip both the slot Locate just fixed and anything not eligible
                if (ReferenceEquals(s, slot)) continue;
                // Only slots still flagged missing are relinked. Slots that are online or already
                // fixed are left alone.
                if (!s.IsMissingFile) continue;
                if (string.IsNullOrEmpty(s.FilePath)) continue;
                // ImageFolder slots have directory paths as FilePath — never eligible for file auto-relink.
                if (s.Type == InputType.ImageFolder) continue;

                string targetFile = System.IO.Path.GetFileName(s.FilePath);
                if (string.IsNullOrEmpty(targetFile)) continue;

                // With the located file at D:\Media\a.mp4 and another slot expecting C:\Old\b.mp4,
                // the candidate is D:\Media\b.mp4. It is used only if that file exists.
                string candidate = System.IO.Path.Combine(relocatedDirectory, targetFile);
                if (!File.Exists(candidate)) continue;

                Trace.WriteLine($"[PRESET] Locate auto-relink: slot={s.SlotIndex}, name+ext='{targetFile}' " +
                    $"found in located folder '{relocatedDirectory}', old='{s.FilePath}'");
                ReloadMissingSlot(s, candidate);
            }
        }

        // Auto-save after locate if a preset file is already open.
        if (!string.IsNullOrEmpty(CurrentPresetFilePath))
        {
            // Saving right away keeps the relinked paths in the open preset file.
            Trace.WriteLine($"[PRESET] Locate: auto-saving to '{CurrentPresetFilePath}'");
            DoSavePreset(CurrentPresetFilePath, false);
        }
        else
        {
            // Not saved anywhere yet — operator must Save As later
            Trace.WriteLine($"[PRESET] Locate: no preset file — dirty, operator must save manually");
        }

        Trace.WriteLine("[PRESET] Toast: File located");
        FileLocated?.Invoke();
    }
    #endregion

    #region WebView Tools

    /// <summary>
    /// Navigate Live WebView back.
    /// </summary>
    [RelayCommand]
    private void WebGoBack()
    {
        var liveSlot = LiveSlot;
        // Returns quietly when nothing is live or the live input has no browser instance.
        if (liveSlot?.WebBrowserInstanceId == null) return;
        System.Diagnostics.Trace.WriteLine($"[WEBVIEW] WebGoBack command: slot={liveSlot.SlotIndex}, guid={liveSlot.WebBrowserInstanceId.Value}");
        CefSharpService.GoBack(liveSlot.WebBrowserInstanceId.Value);
    }

    /// <summary>
    /// Navigate Live WebView forward.
    /// </summary>
    [RelayCommand]
    private void WebGoForward()
    {
        var liveSlot = LiveSlot;
        if (liveSlot?.WebBrowserInstanceId == null) return;
        System.Diagnostics.Trace.WriteLine($"[WEBVIEW] WebGoForward command: slot={liveSlot.SlotIndex}, guid={liveSlot.WebBrowserInstanceId.Value}");
        CefSharpService.GoForward(liveSlot.WebBrowserInstanceId.Value);
    }

    /// <summary>
    /// Reload Live WebView.
    /// </summary>
    [RelayCommand]
    private void WebReload()
    {
        var liveSlot = LiveSlot;
        if (liveSlot?.WebBrowserInstanceId == null) return;
        System.Diagnostics.Trace.WriteLine($"[WEBVIEW] WebReload command: slot={liveSlot.SlotIndex}, guid={liveSlot.WebBrowserInstanceId.Value}");
        CefSharpService.Reload(liveSlot.WebBrowserInstanceId.Value);
    }

    /// <summary>
    /// Navigate Preview WebView back.
    /// </summary>
    [RelayCommand]
    private void WebGoBackPreview()
    {
        // Same guard as the live commands, applied to the preview input.
        var previewSlot = PreviewSlot;
        if (previewSlot?.WebBrowserInstanceId == null) return;
        System.Diagnostics.Trace.WriteLine($"[WEBVIEW] WebGoBackPreview command: slot={previewSlot.SlotIndex}, guid={previewSlot.WebBrowserInstanceId.Value}");
        CefSharpService.GoBack(previewSlot.WebBrowserInstanceId.Value);
    }

    /// <summary>
    /// Navigate Preview WebView forward.
    /// </summary>
    [RelayCommand]
    private void WebGoForwardPreview()
    {
        var previewSlot = PreviewSlot;
        if (previewSlot?.WebBrowserInstanceId == null) return;
        System.Diagnostics.Trace.WriteLine($"[WEBVIEW] WebGoForwardPreview command: slot={previewSlot.SlotIndex}, guid={previewSlot.WebBrowserInstanceId.Value}");
        CefSharpService.GoForward(previewSlot.WebBrowserInstanceId.Value);
    }

    /// <summary>
    /// Reload Preview WebView.
    /// </summary>
    [RelayCommand]
    private void WebReloadPreview()
    {
        var previewSlot = PreviewSlot;
        if (previewSlot?.WebBrowserInstanceId == null) return;
        System.Diagnostics.Trace.WriteLine($"[WEBVIEW] WebReloadPreview command: slot={previewSlot.SlotIndex}, guid={previewSlot.WebBrowserInstanceId.Value}");
        CefSharpService.Reload(previewSlot.WebBrowserInstanceId.Value);
    }

    /// <summary>
    /// WebView Zoom In button.
    /// Increments slot.WebViewZoomPercent by 10%, clamped to 300%.
    /// </summary>
    [RelayCommand]
    private void WebViewZoomIn(int index)
    {
        var slot = _inputSlotService.Slots[index];
        // Only web inputs with a live browser instance can zoom. The pattern also binds that
        // instance's id for the call below.
        if (slot.Type != InputType.WebView || slot.WebBrowserInstanceId is not { } id) return;
        double old = slot.WebViewZoomPercent;
        // Steps of 10 are capped at 300. From 295 the next value is 300. At 300 the next value
        // equals the old one, so the check below returns without calling the browser.
        double next = Math.Min(300.0, old + 10.0);
        // A change under half a percent counts as no change, so a capped press sends no zoom call
        // and writes no log line.
        if (Math.Abs(next - old) < 0.5) return;
        slot.WebViewZoomPercent = next;
        CefSharpService.SetZoomLevel(id, next);
        System.Diagnostics.Trace.WriteLine($"[WEBVIEW] ZoomIn: slot={slot.SlotIndex}, guid={id}, {old:F0}%→{next:F0}%");
    }

    /// <summary>
    /// WebView Zoom Out button.
    /// Decrements slot.WebViewZoomPercent by 10%, clamped to 50%.
    /// </summary>
    [RelayCommand]
    private void WebViewZoomOut(int index)
    {
        var slot = _inputSlotService.Slots[index];
        if (slot.Type != InputType.WebView || slot.WebBrowserInstanceId is not { } id) return;
        double old = slot.WebViewZoomPercent;
        // Steps of 10 stop at 50. From 55 the next value is 50, and at 50 nothing changes.
        double next = Math.Max(50.0, old - 10.0);
        if (Math.Abs(next - old) < 0.5) return;
        slot.WebViewZoomPercent = next;
        CefSharpService.SetZoomLevel(id, next);
        System.Diagnostics.Trace.WriteLine($"[WEBVIEW] ZoomOut: slot={slot.SlotIndex}, guid={id}, {old:F0}%→{next:F0}%");
    }
    #endregion

    #region Switch-time safety refusal

    /// <summary>
    /// True when <paramref name="slot"/> must not be sent to air because its file is missing
    /// or online-only, as flagged on the slot or found by a bounded probe.
    /// On refusal, flags the slot, raises the toast request, and returns true.
    /// Never refuses while a preset is loading, for types that are not probed, or when the
    /// probe times out.
    /// </summary>
    private bool BlockPanelLoadIfUnavailable(InputSlot slot)
    {
        // No input is refused while a preset is loading, so a load never fails part way because of
        // a slow or missing file.
        if (IsPresetLoading) return false;
        switch (slot.Type)
        {
            // ImageFolder is the only slot type whose FilePath is a directory;
            // its current slide is probed separately below.
            case InputType.ImageFolder: break;
            case InputType.Image: case InputType.Video: case InputType.Audio: break;
            default: return false;
        }
        // The stored flags are checked before any probe, so a slot already known to be missing or
        // online-only is refused without touching the disk.
        if (slot.IsMissingFile) { RefuseUnavailable(slot, missing: true); return true; }
        if (slot.IsCloudOnly) { RefuseUnavailable(slot, missing: false); return true; }
        // A null result (empty path, timeout or error) matches neither state, so the input is
        // allowed through.
        var state = TryProbeBounded(slot.FilePath);
        if (state == FileState.Missing) { RefuseUnavailable(slot, missing: true); return true; }
        if (state == FileState.OnlineOnly) { RefuseUnavailable(slot, missing: false); return true; }
        // For an image folder the directory passed the probe above, but the slide that would be
        // shown is probed too.
        if (slot.Type == InputType.ImageFolder)
        {
            var slides = slot.SlideImagePaths;
            if (slides is { Count: > 0 })
            {
                // Keeps an out-of-range slide index inside the list. With 5 slides, an index of 7
                // becomes 4 and an index of -1 becomes 0.
                int idx = Math.Clamp(slot.CurrentSlideIndex, 0, slides.Count - 1);
                // Only an online-only slide refuses the folder. A slide probed as missing does
                // not.
                if (TryProbeBounded(slides[idx]) == FileState.OnlineOnly)
                {
                    RefuseUnavailable(slot, missing: false);
                    return true;
                }
            }
        }
        return false;
    }

    private void RefuseUnavailable(InputSlot slot, bool missing)
    {
        // SlotIndex is zero-based and the operator sees one-based numbers, so slot 0 is named
        // "Input 1".
        int number = slot.SlotIndex + 1;
        // Setting the flag here means the next switch to this input is refused at the flag check,
        // before any probe.
        if (missing) slot.IsMissingFile = true; else slot.IsCloudOnly = true;
        Trace.WriteLine($"[CLOUD] Switch-time re-check REFUSED input {number}: {(missing ? "missing" : "online-only")} ('{slot.FilePath}')");
        InputUnavailableToastRequested?.Invoke(InputUnavailableMessage(number, missing));
    }

    /// <summary>
    /// Toast text for a refusal — names the slot as the operator sees it ("Input N").
    /// </summary>
    internal static string InputUnavailableMessage(int inputNumber, bool missing)
    {
        return missing
            ? $"\"Input {inputNumber}\" file not found"
            : $"\"Input {inputNumber}\" is no longer on this computer";
    }

    /// <summary>
    /// Probes the file on a worker thread with a hard time bound. Returns null for an empty
    /// path, on timeout, or on error; never blocks the caller past the bound.
    /// </summary>
    private static FileState? TryProbeBounded(string? path, int timeoutMs = 250)
    {
        if (string.IsNullOrEmpty(path)) return null;
        try
        {
            var task = Task.Run(() => CloudFileService.Probe(path));
            // Wait returns false when the bound passes, and null is returned so the caller does
            // not refuse. The probe task keeps running in the background and its result is
            // dropped. If Probe throws, Wait raises an AggregateException, which the catch below
            // turns into null.
            return task.Wait(timeoutMs) ? task.Result : (FileState?)null;
        }
        catch { return null; }
    }
    #endregion
}
