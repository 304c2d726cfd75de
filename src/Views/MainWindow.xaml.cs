using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using DralaFen.App.Services;
using DralaFen.App.ViewModels;
using DralaFen.App.Models;

namespace DralaFen.App.Views
{
    /// <summary>
    /// The camera-health toasts and the camera-privacy card, the dialogue-gallery harness rows, and the
    /// drag-and-drop handlers for file drops and tile reordering.
    /// </summary>
    public partial class MainWindow
    {
        /// <summary>
        /// Formats a rectangle as its two corners followed by width×height; for example, Left=10,
        /// Top=20, Right=110, Bottom=70 gives "(10,20)→(110,70) 100×50".
        /// </summary>
        private static string FmtClipRect(RECT r) => $"({r.Left},{r.Top})→({r.Right},{r.Bottom}) {r.Right - r.Left}×{r.Bottom - r.Top}";

        /// <summary>The name of the Windows camera privacy setting — it differs between Windows releases, so the
        /// card names exactly what the button opens on this machine.</summary>
        internal static string CameraPrivacySettingName => Environment.OSVersion.Version.Build >= 22000
            ? "Let desktop apps access your camera"
            : "Allow desktop apps to access your camera";

        private void ShowCameraBlockedToast()
        {
            CameraBlockedToastSubtext.Text =
                $"Turn on \"{CameraPrivacySettingName}\"";
            // Release any pending collapse so the card is shown at its full height.
            ReleaseToastCollapse(CameraBlockedToast);

            // Made visible before the fade starts, because an opacity animation on a collapsed
            // element shows nothing.
            CameraBlockedToast.Visibility = Visibility.Visible;
            CameraBlockedToast.BeginAnimation(OpacityProperty,
                new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200)));
            Trace.WriteLine($"[CAMBLOCK] T5 shown (✕-only, no auto-fade) — setting name: \"{CameraPrivacySettingName}\"");
        }

        /// <summary>The only two ways this card leaves: the operator closed it, or the setting it's about came good.
        /// A no-op while the card is already down — so calling it from a status transition that never showed the card is always safe.</summary>
        private void DismissCameraBlockedToast(string via)
        {
            // The early return keeps a second dismissal from starting another collapse and fade on
            // a card that is already gone.
            if (CameraBlockedToast.Visibility != Visibility.Visible)
                return;

            BeginToastCollapse(CameraBlockedToast, TimeSpan.FromMilliseconds(400));   // the dismissal SLIDES back to height 0
            var fade = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(400));

            // Collapsing waits for the fade to finish, so the card stays in layout while it fades
            // out. The height cap is refreshed only after the card has left layout.
            fade.Completed += (_, _) =>
            {
                CameraBlockedToast.Visibility = Visibility.Collapsed;
                RefreshToastHeightCap();
            };
            // The 400 ms fade matches the 400 ms collapse, so the height and opacity finish
            // together.
            CameraBlockedToast.BeginAnimation(OpacityProperty, fade);
            Trace.WriteLine($"[CAMBLOCK] T5 dismissed via {via}.");
        }

        private void CameraBlockedToastAction_Click(object sender, RoutedEventArgs e)
        {
            CameraPrivacyService.OpenSettingsPage();   // The card deliberately stays up until the setting comes good or it is closed.
            Trace.WriteLine("[CAMBLOCK] Open camera settings pressed — the card deliberately stays up.");
        }

        private void CameraBlockedToastClose_Click(object? sender, RoutedEventArgs e) => DismissCameraBlockedToast("✕");

        // The toast's horizontal padding (both sides) and the glyph column beside its text.
        private const double ToastPaddingH = 36d;
        private const double ToastGlyphCol = 28d;

        /// <summary>
        /// The toast's text width — `ToastWidth` minus the toast's own margins, padding and border,
        /// minus one glyph column when there's a glyph.
        /// </summary>
        private double ToastTextWidth(bool hasGlyph)
        {
            // The 3 and 1 are fixed pixel allowances for the toast's own margins and border,
            // beside the padding and glyph column named as values. If the toast template changes
            // its margins or border, these numbers must change with it or headlines will be cut
            // too short or wrap.
            return ((double)FindResource("ToastWidth")) - 3 - ToastPaddingH - 1
                    - (hasGlyph ? ToastGlyphCol : 0);
        }

        /// <summary>
        /// The widest headline a camera toast can show without wrapping onto a second line — `format` must put the
        /// name first. Binary-searches the longest cut of the name that still fits the toast's text area, and ends
        /// a cut name with "…".
        /// </summary>
        private string FitHeadline(string format, string? name, bool hasGlyph)
        {
            // A null name is treated as empty, so the format still produces a sentence with empty
            // quotes rather than throwing.
            var nm = name ?? "";
            var full = string.Format(format, nm);
            double w = ToastTextWidth(hasGlyph);
            // The uncut headline is returned as is when it fits; the "…" only appears when a cut
            // was needed.
            if (Fits(full, w)) return full;
            // The search is over how many leading characters of the name survive: lo is a count
            // known to fit (0 at worst), hi an upper bound. If even zero characters plus "…" does
            // not fit, lo stays 0 and the headline keeps only the "…".
            int lo = 0, hi = nm.Length;
            while (lo < hi)                                // Longest cut that still fits.
            {
                // Rounding up makes mid always greater than lo, so "lo = mid" always moves and the
                // loop ends. With lo=3 and hi=4, mid is 4 rather than 3, which avoids spinning
                // forever.
                int mid = (lo + hi + 1) / 2;
                if (Fits(string.Format(format, nm[..mid] + "…"), w)) lo = mid;
                else hi = mid - 1;
            }
            // Rebuilt from the final lo because the last string tried in the loop may have been
            // one that did not fit.
            string headline = string.Format(format, nm[..lo] + "…");
            Trace.WriteLine($"[CAMTOAST] name cut {nm.Length} → {lo} chars at {w:F0}px (glyph={hasGlyph}): '{headline}'");
            return headline;
        }

        /// <summary>Does this statement fit the toast's text area at its width — one line, no wrap?</summary>
        private bool Fits(string s, double width)
        {
            var face = PresetToastTextBlock;   // FontFamily / Size live on the TextBlock — reuse its typeface.
            // MaxTextWidth makes FormattedText wrap at the toast's text width, so fitting is
            // judged by the resulting height, not the width. Trimming is off so overflow shows up
            // as another line instead of being hidden.
            var ft = new FormattedText(s, System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                new Typeface(face.FontFamily, face.FontStyle, face.FontWeight, face.FontStretch),
                face.FontSize, Brushes.White,             // Just a vehicle for Height.
                VisualTreeHelper.GetDpi(this).PixelsPerDip)
            { MaxTextWidth = width, LineHeight = 18, Trimming = TextTrimming.None };
            // With LineHeight fixed at 18, one line measures 18 and two measure 36, so this bound
            // admits at most two lines. The extra 0.5 absorbs rounding in the layout.
            return ft.Height <= 36.5;
        }

        /// <summary>
        /// The camera-health toasts: shown when a slot's failure kind changes, red while the camera needs
        /// attention, grey once it's back.
        /// </summary>
        private void ShowCameraDisconnectedToast(string? inputName) =>
            ShowInfoToast(
                FitHeadline("\"{0}\" disconnected - Reconnects when plugged back in", inputName, hasGlyph: true),
                TimeSpan.FromSeconds(8),
                accent: InfoToastFtbAccent, glyph: ToastGlyph.CameraOff);

        private void ShowCameraReconnectedToast(string? inputName) =>
            ShowInfoToast(FitHeadline("\"{0}\" reconnected", inputName, hasGlyph: true),
                TimeSpan.FromSeconds(5),
                accent: null, glyph: ToastGlyph.Camera);

        /// <summary>
        /// The app name is joined into the format string rather than passed as an argument. Braces
        /// in an app name are therefore doubled so string.Format reads them as literal text.
        /// </summary>
        private void ShowCameraInUseToast(string? inputName, string app) =>
            // This toast's job is to say which app holds the camera.
            ShowInfoToast(FitHeadline("\"{0}\" is in use by " + EscapeFormatBraces(app) + " - Close " + EscapeFormatBraces(app) + " and try again", inputName, hasGlyph: false),
                TimeSpan.FromSeconds(8), glyph: ToastGlyph.None);

        private static string EscapeFormatBraces(string s) => s.Replace("{", "{{").Replace("}", "}}");

        private void ShowCameraInUseUnknownToast(string? inputName) =>
            // The holder app's name couldn't be read — this must NOT read "in use by " with the name dropped.
            ShowInfoToast(FitHeadline("\"{0}\" is in use by another app - Close it and try again", inputName, hasGlyph: false),
                TimeSpan.FromSeconds(8), glyph: ToastGlyph.None);

        /// <summary>
        /// The subtext tells them WHAT to do, not just what's wrong.
        /// </summary>
        private void ShowCameraHardwareLimitToast(string? inputName) =>
            ShowInfoToast(FitHeadline("\"{0}\" could not start", inputName, hasGlyph: false),
                TimeSpan.FromSeconds(8), subtext: "Try another USB port", glyph: ToastGlyph.None);

        /// <summary>
        /// A pairing fault, not a camera fault: the camera works, its audio isn't reaching the output.
        /// </summary>
        private void ShowCameraAudioFailedToast(string? inputName) =>
            ShowInfoToast(
                "Camera audio pairing failed",
                TimeSpan.FromSeconds(8), accent: InfoToastFtbAccent,
                subtext: $"No audio connected to \"{inputName}\"", glyph: ToastGlyph.None);

        /// <summary>
        /// Informs the operator that three or more cameras are running, since each one adds processing load.
        /// </summary>
        private void ShowThirdCameraToast(int cameraCount) =>
            ShowInfoToast($"{cameraCount} cameras running", TimeSpan.FromSeconds(8), accent: InfoToastDefaultAccent,
                subtext: "Each camera adds processing load | Slower computers may struggle", glyph: ToastGlyph.None);

        /// <summary>
        /// Decides after an add commits whether the third-camera toast is due.
        /// </summary>
        private void DecideThirdCameraToast()
        {
            var vm = (MainViewModel)DataContext;
            // Counts every camera slot after the add, so the toast repeats on each later camera
            // add while three or more are present, not only on the third.
            int cameras = vm.Slots.Count(s => s.Type == InputType.Camera);
            if (cameras >= 3) ShowThirdCameraToast(cameras);
        }

        private void WireCameraFailureToasts()
        {
            // The transition event can fire off the UI thread — route it through the dispatcher.
            CameraCaptureService.SlotFailureTransition += (slot, fromV, toV) =>
                Dispatcher.BeginInvoke(new Action(() => RouteCameraFailureToast(slot, fromV, toV)));
        }

        /// <summary>
        /// Runs on the UI thread, through the dispatcher hop in WireCameraFailureToasts, because it
        /// touches toast elements.
        /// </summary>
        private void RouteCameraFailureToast(Models.InputSlot slot, CameraFailure fromV, CameraFailure toV)
        {
            string label = slot.DisplayName;
            Trace.WriteLine($"[CAMTOAST] slot={slot.SlotIndex + 1} '{label}' {fromV} -> {toV}");

            // Evaluated from the old value: the privacy card is dismissed the moment the slot leaves the blocked state.
            if (fromV == CameraFailure.BlockedByWindows && toV != CameraFailure.BlockedByWindows)
                DismissCameraBlockedToast("the setting came good");

            // One toast per transition; a transition with no new operator-visible meaning is silent.
            switch (toV)
            {
                case CameraFailure.NotConnected:
                    ShowCameraDisconnectedToast(label);
                    break;

                // A return to None gives a toast only after a disconnect. Recovery from in-use, a
                // hardware limit or lost audio passes silently.
                case CameraFailure.None:
                    if (fromV == CameraFailure.NotConnected)
                        ShowCameraReconnectedToast(label);
                    break;

                case CameraFailure.InUseByAnotherApp:
                    // A null/blank holder keeps "in use by another app" rather than the sentence breaking.
                    if (string.IsNullOrWhiteSpace(slot.CameraFailureHolder))
                        ShowCameraInUseUnknownToast(label);
                    else
                        ShowCameraInUseToast(label, slot.CameraFailureHolder);
                    break;

                case CameraFailure.HardwareLimit:
                    ShowCameraHardwareLimitToast(label);
                    break;

                // The privacy card has no per-slot text, so a second slot becoming blocked
                // re-shows the same card.
                case CameraFailure.BlockedByWindows:
                    ShowCameraBlockedToast();
                    break;

                case CameraFailure.AudioDeviceLost:
                    ShowCameraAudioFailedToast(label);
                    break;
            }
        }

        /// <summary>Rows for the Developer Tools dialogue gallery: every message dialogue, licence dialogue and settings
        /// surface the app can show, each summoned with sample data exactly as it appears in production.</summary>
        private void BuildDialogTriggerRows(Action<string> header, Action<string, Action> trigger)
        {
            // The cast assumes DataContext is already the MainViewModel when the gallery is built;
            // anything else throws here.
            var vm = (MainViewModel)DataContext;

            // ---- Message dialogs --------------------------------------
            header("MESSAGE DIALOG — 14 surfaces (one shell, real producers)");

            trigger("Wallpaper change from previous session",
                () => MessageDialogs.WallpaperRevert(this));
            trigger("Open Show — replace current",
                () => MessageDialogs.OpenShow(this, "MyShow.vids"));
            trigger("Unsaved Changes — save before opening",
                () => MessageDialogs.UnsavedChangesBeforeOpen(this));
            trigger("File Missing — slot will be cleared",
                () => MessageDialogs.FileMissing(this, "First dance.mp4", 1));
            trigger("Save Failed",
                () => MessageDialogs.SaveFailed(this, "Access to the path is denied."));
            trigger("WebView Crashed — FTB enabled (live)",
                () => MessageDialogs.WebViewCrashed(this, wasLive: true, slotNumber: 1, displayName: "Web Browser 1"));
            trigger("Web Browser slot crashed (not live)",
                () => MessageDialogs.WebViewCrashed(this, wasLive: false, slotNumber: 2, displayName: "Web Browser 2"));
            trigger("Web Browser repeatedly crashed",
                () => MessageDialogs.WebViewCrashLoop(this, slotNumber: 2, displayName: "Web Browser 2"));
            trigger("Clear current show",
                () => MessageDialogs.ClearShow(this));
            trigger("File doesn't match (relink)",
                () => MessageDialogs.RelinkMismatch(this, pickedName: "Ceremony-final.mp4", expectedName: "Ceremony.mp4"));
            trigger("Load Failed — could not read",
                () => MessageDialogs.LoadFailed(this, "The file is in use by another process."));
            trigger("Load Failed — damaged / incompatible",
                () => MessageDialogs.ShowFileUnusable(this));
            trigger("Import Summary — some skipped",
                () => MessageDialogs.ImportSummary(this, loaded: 4, skipped:["Clip.mov (unsupported)", "Notes.docx (unsupported)"]));
            trigger("Capture failed (wallpaper)",
                () => MessageDialogs.CaptureFailed(this));

            // ---- Confirm / close = same ShowMessageDialog (same shell) --
            header("CONFIRM & CLOSE — 5 surfaces");
            trigger("Clear show — unsaved confirmation",
                () => new ConfirmClearDialog { Owner = this }.ShowDialog());
            trigger("Close — clean",
                () => ShowConfirmClose(isDisplayActive: false, isPresetDirty: false));
            trigger("Close — display is LIVE",
                () => ShowConfirmClose(isDisplayActive: true, isPresetDirty: false));
            trigger("Close — unsaved show (dirty)",
                () => ShowConfirmClose(isDisplayActive: false, isPresetDirty: true));
            trigger("Close — revert wallpaper + taskbar",
                () => ShowConfirmClose(isDisplayActive: false, wallpaperChanged: true, taskbarChanged: true, isPresetDirty: false));

            // ---- Crash prompt -----------------------------------------
            header("CRASH PROMPT — 1 surface");
            trigger("DralaFen closed unexpectedly",
                () => CrashReportDialog.ShowFromPanel(this));

            // ---- Show load & import -----------------------------------
            header("SHOW LOAD & IMPORT — 15 surfaces");
            trigger("Content changed — PPTX slide count",
                () => ShowDialogOwned(new ContentChangedDialog(new ContentChangeInfo
                    { DisplayName = "Slides.pptx", IsPptx = true, SavedCount = 12, CurrentCount = 14 })));
            trigger("Content changed — folder contents",
                () => ShowDialogOwned(new ContentChangedDialog(new ContentChangeInfo
                    { DisplayName = "Holiday photos",
                      AddedFiles =["IMG_0041.jpg", "IMG_0042.jpg"], RemovedFiles =["IMG_0007.jpg"] })));
            trigger("Skipped inputs — trial at cap (O1)",
                () => SkippedInputsDialog.ShowFor(this, SampleSkips(cap: true),
                        vm.MaxInputSlots, isTrial: true));
            trigger("Skipped inputs — paid at cap (O1)",
                () => SkippedInputsDialog.ShowFor(this, SampleSkips(cap: true),
                        vm.MaxInputSlots, isTrial: false));
            trigger("Skipped inputs — not a cap skip",
                () => SkippedInputsDialog.ShowFor(this, SampleSkips(cap: false),
                        vm.MaxInputSlots, isTrial: false));
            trigger("Online-only — one file",
                () => CloudFilesDialog.ShowForFiles(this,["C:\\Shows\\Ceremony.mp4"]));
            trigger("Online-only — several files",
                () => CloudFilesDialog.ShowForFiles(this,["C:\\Shows\\Ceremony.mp4",
                                                            "C:\\Shows\\Speeches.mp4",
                                                            "C:\\Shows\\Exit.mp4"]));
            trigger("Online-only — inside a folder",
                () => CloudFilesDialog.ShowForFolder(this, "Holiday photos",
                        ["C:\\Photos\\IMG_0041.jpg", "C:\\Photos\\IMG_0042.jpg"]));
            trigger("HEIC — single photo",
                () => ShowHeicSurface(heicCount: 0, skippableCount: 0, isVideo: false));
            trigger("HEIC — folder, some skippable",
                () => ShowHeicSurface(heicCount: 6, skippableCount: 4, isVideo: false));
            trigger("HEIC — folder, all HEIC (no skip)",
                () => ShowHeicSurface(heicCount: 6, skippableCount: 0, isVideo: false));
            trigger("HEVC — video codec missing",
                () => ShowHeicSurface(heicCount: 0, skippableCount: 0, isVideo: true));
            trigger("Input unavailable (10-min sweep)",
                () => ShowDialogOwned(new InputUnavailableDialog(1, "First dance",
                        "it's stored online and isn't on this computer",["C:\\Shows\\First dance.mp4"])));
            trigger("Web Browser multi-slot warning",
                () => ShowDialogOwned(new MultiSlotWarningDialog(
                        HardwareInfoService.TotalPhysicalMemoryGB)));
            trigger("Web permission request",
                () => ShowDialogOwned(new WebPermissionDialog("meet.google.com",
                        "Microphone, Camera", Models.SlotColor.Palette[0])));

            // ---- Licence dialogs --------------------------------------
            header("LICENCE DIALOGS — 5 surfaces");
            trigger("Fifth input on a trial (T-dialog)",
                () => ShowDialogOwned(new TrialInputCapDialog()));
            trigger("Sign out — confirm",
                () => SignOutDialog.ConfirmSignOut(this));
            trigger("Sign out — need internet",
                () => SignOutDialog.NeedInternet(this));
            // BusyDialog steps, summoned with a sample busy job.
            trigger("Sign out — busy: checking",
                () => SignOutDialog.Checking<bool>(this, PanelBusyWork));
            trigger("Sign out — busy: signing out",
                () => SignOutDialog.SigningOut<bool>(this, PanelBusyWork));

            // ---- The Key-Gate flow — every state, opened in HARNESS MODE.
            header($"KEY-GATE — {KeyGateSurfaces.All.Length} surfaces (12 states + 3 message variants)");
            foreach (var gate in KeyGateSurfaces.All)
            {
                // Each row's lambda receives its own copy of the surface it opens.
                var captured = gate;
                trigger($"{KeyGateSurfaces.IdOf(captured)}  ·  {KeyGateSurfaces.NameOf(captured)}",
                    () => ShowGateSurface(captured));
            }

            // ---- Editors & settings -----------------------------------
            header("EDITORS & SETTINGS — 5 surfaces");
            trigger("Settings — General",
                () => OpenSettings(false, false, false));
            trigger("Settings — Support tab",
                () => OpenSettings(false, true, false));
            trigger("Input settings (synthetic slot)",
                () => ShowDialogOwned(new InputSettingsDialog(PanelSampleSlot(), vm.IsEcoMode)));
            trigger("Timer & speaker notes",
                () => ShowDialogOwned(new TimerDialog()));
            trigger("Colour / monogram editor",
                () => ShowDialogOwned(new ColourMonogramDialog()));
        }

        private void ShowDialogOwned(Window dlg)
        {
            dlg.Owner = this;
            dlg.ShowDialog();
        }

        private void ShowConfirmClose(bool isDisplayActive, bool wallpaperChanged = false,
            bool taskbarChanged = false, bool isPresetDirty = false)
        {
            ShowDialogOwned(new ConfirmCloseDialog(isDisplayActive, wallpaperChanged, taskbarChanged, isPresetDirty));
        }

        /// <summary>
        /// Shows the HEIC/HEVC extensions dialogue in the combination the gallery row requests. The installed state
        /// is re-checked on every press, never read from an earlier snapshot.
        ///
        /// `heicCount` &gt; 0 means a folder; `skippableCount` &gt; 0 with it means some of those files will be skipped.
        /// </summary>
        private async void ShowHeicSurface(int heicCount, int skippableCount, bool isVideo)
        {
            // The await resumes on the UI thread, so the dialog can be created and owned by this
            // window straight after.
            var reload = await HeicExtensionDetectionService.CheckInstalledAsync();
            ShowDialogOwned(new HeicExtensionsDialog(reload.HeifInstalled, reload.HevcInstalled, heicCount,
                skippableCount, isVideo));
        }

        /// <summary>
        /// Shows one Key-Gate window in HARNESS MODE, staged with sample data by <see cref="KeyGateSurfaces.Apply"/>.
        /// The window's close returns here.
        /// </summary>
        private void ShowGateSurface(KeyGateSurfaces.Surface surface)
        {
            var gate = new KeyGateWindow { HarnessMode = true, Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner };
            KeyGateSurfaces.Apply(gate, surface);
            Trace.WriteLine($"[TOASTPANEL] Key-Gate {KeyGateSurfaces.IdOf(surface)} shown in HARNESS MODE — "
                            + "no network, no seat, no machine.lic, and its close returns here.");
            gate.ShowDialog();
        }

        /// <summary>Sample busy work for the sign-out rows: keeps the busy step on screen for six seconds.</summary>
        private static async Task<bool> PanelBusyWork(CancellationToken ct)
        {
            // Cancelling the token ends the delay with an OperationCanceledException rather than
            // returning false.
            await Task.Delay(TimeSpan.FromSeconds(6), ct);
            return true;
        }

        private static List<SkippedInputInfo> SampleSkips(bool cap) => cap
            ? [new SkippedInputInfo { DisplayName = "Reception loop.mp4", Reason = "the show has more inputs than your plan allows", IsCapacity = true },
               new SkippedInputInfo { DisplayName = "Cake cutting.mp4", Reason = "the show has more inputs than your plan allows", IsCapacity = true }]
            : [new SkippedInputInfo { DisplayName = "Speeches.mp4", Reason = "the file couldn't be found" }];

        private static Models.InputSlot PanelSampleSlot() => new()
        {
            SlotIndex = 0,
            DisplayName = "Sample input",
            Type = Models.InputType.Video
        };

        /// <summary>The tile pressed for a reorder drag, until the drag starts or the press ends.</summary>
        private InputSlot? _draggedSlot;
        /// <summary>Where the tile press landed, in window coordinates.</summary>
        private Point _dragStartPoint;

        private void Grid_DragOver(object sender, DragEventArgs e)
        {
            // While a licence gate is open, drags over the window are refused so files cannot be
            // dropped in behind the gate.
            if (IsGateOpen)
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
                return;
            }
            // Only file drops are accepted here; any other data shows the no-drop cursor.
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }

        private void Grid_Drop(object sender, DragEventArgs e)
        {
            if (IsGateOpen)
            {
                Trace.WriteLine("[GATELOCK] Drop on the title bar refused — a licence gate is open.");
                e.Effects = DragDropEffects.None;
                e.Handled = true;
                return;
            }
            // Non-file data is ignored, so a tile reorder drag released here imports nothing.
            if (e.Data.GetData(DataFormats.FileDrop) is not string[] files)
                return;
            ((MainViewModel)DataContext).ImportMultipleFiles(files);
        }

        private void TileStrip_Drop(object sender, DragEventArgs e)
        {
            // Only file drops are handled here. A reorder drop is left unhandled so it can
            // continue routing to other handlers.
            if (e.Data.GetData(DataFormats.FileDrop) is string[] files)
            {
                ((MainViewModel)DataContext).ImportMultipleFiles(files);
                e.Handled = true;
            }
        }

        private void TileStrip_DragOver(object sender, DragEventArgs e)
        {
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }

        private void Workspace_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Releasing the button anywhere in the workspace clears a pending drag, so a later
            // move cannot start a drag from a stale press.
            _draggedSlot = null;
        }

        private void Tile_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A press on one of the tile's buttons never starts a reorder drag.
            if (IsDescendantOf<Button>(e.OriginalSource as DependencyObject))
            {
                _draggedSlot = null;
                return;
            }
            // The press point is recorded in window coordinates, the same frame Tile_MouseMove
            // measures in, so the delta compares like with like.
            _dragStartPoint = e.GetPosition(this);
            _draggedSlot = (sender as Border)?.DataContext as InputSlot;
        }

        private void Tile_MouseMove(object sender, MouseEventArgs e)
        {
            // A move without the left button held means the press ended elsewhere, so the pending
            // drag is dropped.
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                _draggedSlot = null;
                return;
            }
            if (_draggedSlot == null)
                return;

            Vector delta = e.GetPosition(this) - _dragStartPoint;
            // A drag starts only once the pointer passes the system drag threshold on either axis,
            // so a plain click on a tile never begins a reorder.
            if (Math.Abs(delta.X) <= SystemParameters.MinimumHorizontalDragDistance
                && Math.Abs(delta.Y) <= SystemParameters.MinimumVerticalDragDistance)
                return;

            if (sender is not Border tile)
                return;

            var slot = _draggedSlot;
            // Cleared before DoDragDrop, which blocks until the drop ends, so moves reaching this
            // handler during or after the drag cannot start a second one.
            _draggedSlot = null;
            Keyboard.ClearFocus();
            // Mouse capture is released and keyboard focus cleared before the drag begins, so the
            // element holding them does not interfere with the drag.
            Mouse.Capture(null);
            try
            {
                DragDrop.DoDragDrop(tile, slot, DragDropEffects.Move);
            }
            finally
            {
                // In the finally block the indicator is hidden even when the drag is cancelled or
                // throws, so no insertion bar is left on screen.
                DragDropIndicator.Visibility = Visibility.Collapsed;
                Trace.WriteLine("[REORDER] Drag ended — insertion indicator cleared.");
            }
        }

        private void Tile_DragOver(object sender, DragEventArgs e)
        {
            // File drops take priority over reordering and never show the insertion bar.
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.Copy;
                e.Handled = true;
                return;
            }
            e.Effects = e.Data.GetData(typeof(InputSlot)) is InputSlot ? DragDropEffects.Move : DragDropEffects.None;
            e.Handled = true;
            // Only a dragged InputSlot gets an insertion bar; other data is refused without one.
            if (e.Data.GetData(typeof(InputSlot)) is not InputSlot)
                return;

            if (sender is not FrameworkElement target)
                return;

            try
            {
                // The insertion bar sits after the tile when the cursor is on its right half, before it otherwise.
                Point pos = e.GetPosition(target);
                bool after = pos.X >= target.ActualWidth / 2;
                // The tile's left edge in strip coordinates, so the bar is placed in the same
                // coordinate space as its Margin.
                double left = target.TransformToAncestor(TileStripGrid).Transform(new Point(0, 0)).X;
                double x = after ? left + target.ActualWidth + DisplayColumnShare : left - 4.5;
                // Clamped between 0 and the strip width minus 3, so the bar stays inside the strip
                // at both ends.
                x = Math.Max(0, Math.Min(TileStripGrid.ActualWidth - 3, x));
                DragDropIndicator.Margin = new Thickness(x, 0, 0, 0);
                DragDropIndicator.Visibility = Visibility.Visible;
            }
            catch
            {
                // TransformToAncestor throws when the tile is not a descendant of TileStripGrid;
                // the bar is then hidden instead of being left at an old position.
                DragDropIndicator.Visibility = Visibility.Collapsed;
            }
        }
    }
}
