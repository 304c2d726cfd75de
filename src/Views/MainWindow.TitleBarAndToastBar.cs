using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Win32;
using DralaFen.App.Services;
using DralaFen.App.ViewModels;

namespace DralaFen.App.Views;

public partial class MainWindow : Window
{
    // MARK: - Pre-licence close/IPC confirmation suppression

    /// <summary>
    /// Called by <see cref="App"/> when the licence check fails at startup and DralaFen
    /// is shutting itself down. At that point the main window is still at its empty default
    /// state, so showing "Close without saving?" would be confusing — there is nothing to save.
    /// This flips <see cref="_closeConfirmed"/> so closing skips the confirmation.
    /// </summary>
    internal void SuppressCloseConfirmation()
    {
        System.Diagnostics.Trace.WriteLine(
            "[PRESET] Close confirmation suppressed — a licence refusal at startup, with nothing loaded to save.");
        _closeConfirmed = true;
    }

    // MARK: - Trial title-bar pill

    /// <summary>
    /// Shows or hides the title-bar "Free trial" mini-badge to match the current licence
    /// verdict. Visible whenever the operator is trialling; when seven days or fewer remain it
    /// shows "Free trial · N day(s) left". Clicking the pill opens the pricing page
    /// (<see cref="TrialPill_Click"/>).
    /// </summary>
    internal void RefreshLicencePill()
    {
        var verdict = App.StartupLicenceVerdict;
        if (!LicencePlan.IsTrial(verdict))
        {
            TrialPill.Visibility = Visibility.Collapsed;
            return;
        }

        if (verdict.LicenceDaysLeft is { } daysLeft && daysLeft <= 7)
        {
            var days = Math.Max(1, (int)Math.Ceiling(daysLeft));
            TrialPillText.Text = $"Free trial · {days} day{(days == 1 ? "" : "s")} left";
        }
        else
        {
            TrialPillText.Text = "Free trial";
        }
        TrialPill.Visibility = Visibility.Visible;
        System.Diagnostics.Trace.WriteLine($"[LICENCE-PLAN] Title-bar pill → '{TrialPillText.Text}'.");
    }

    /// <summary>
    /// The title-bar pill — opens the pricing page in the browser.
    /// </summary>
    private void TrialPill_Click(object sender, MouseButtonEventArgs e)
    {
        AppUrls.Open("https://vendor.example/#pricing", "title-bar trial pill");
    }

    // MARK: - Bring to foreground

    /// <summary>
    /// Restores the window if it is minimised, activates <paramref name="activate"/> (or this
    /// window) and asks for it to become the foreground window, falling back to
    /// <see cref="StealForeground"/> when the plain request is refused. The [FOREGROUND] line
    /// logs the prior window state, target type, HWND and whether the raise succeeded.
    /// </summary>
    private void BringToForeground(Window? activate = null)
    {
        var restoredFrom = WindowState;
        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }

        // Falls back to this window when no dialog is given, so a bare call raises the operator
        // window itself.
        var target = activate ?? this;
        var hwnd = new WindowInteropHelper(target).Handle;
        target.Activate();
        // A plain SetForegroundWindow can be refused when another process owns the foreground; the
        // attach path below is only tried after that refusal.
        var raised = SetForegroundWindow(hwnd);
        if (!raised)
        {
            raised = StealForeground(hwnd);
        }

        Trace.WriteLine(
            $"[FOREGROUND] restoredFrom={restoredFrom} target={target.GetType().Name} " +
            $"hwnd=0x{hwnd.ToInt64():X} raised={raised} IsActive={target.IsActive}");
    }

    /// <summary>
    /// Force <paramref name="hwnd"/> to the foreground by transiently attaching this thread's
    /// input queue to the current foreground window's thread, so <see cref="SetForegroundWindow"/>
    /// is honoured. When there is nothing to attach to, or the attach is refused, it falls back
    /// to a plain <see cref="SetForegroundWindow"/> (the try/finally always detaches so the
    /// foreground thread's input queue is never left tied to us).
    /// </summary>
    private static bool StealForeground(IntPtr hwnd)
    {
        // A window with no handle yet cannot be raised, so the attempt reports failure without
        // touching any input queues.
        if (hwnd == IntPtr.Zero) return false;

        var currentTid = GetCurrentThreadId();
        var foreground = GetForegroundWindow();
        // The thread id is read from whatever window currently holds the foreground; zero here
        // means there was none to read.
        var foregroundTid = GetWindowThreadProcessId(foreground, out _);

        if (foregroundTid == 0 || foregroundTid == currentTid)
        {
            // Nothing to attach to (no foreground window, or it's our own thread) — plain attempt.
            return SetForegroundWindow(hwnd);
        }

        // If attaching is refused there is nothing to detach, so this returns before the
        // try/finally below.
        if (!AttachThreadInput(currentTid, foregroundTid, fAttach: true))
        {
            return SetForegroundWindow(hwnd);
        }

        try
        {
            // Raising the window's z-order while attached lets the following SetForegroundWindow
            // be honoured by the foreground thread.
            BringWindowToTop(hwnd);
            return SetForegroundWindow(hwnd);
        }
        finally
        {
            // Always detaches, even if raising throws, so the other thread's input queue is never
            // left joined to this one.
            AttachThreadInput(currentTid, foregroundTid, fAttach: false);
        }
    }

    /// <summary>True while a modal lift is queued, so repeated clicks queue no second one.</summary>
    private bool _raisingModal;

    /// <summary>
    /// Lifts the deepest visible, enabled window owned by this window to the foreground.
    /// The lift is deferred via the dispatcher so it happens after the current input has
    /// been processed (and avoids re-entrancy).
    /// </summary>
    internal void RaiseActiveModalToForeground()
    {
        // Re-entrancy guard.
        if (_raisingModal) return;
        // The flag is set before the deferred work is queued and cleared only when it has run, so
        // repeated clicks while one lift is pending queue nothing more.
        _raisingModal = true;
        Dispatcher.BeginInvoke(() =>
        {
            try
            {
                // Searched inside the deferred callback, so the owned-window tree is read as it
                // stands once the current input has been processed.
                var modal = FindActiveOwnedModal(this);
                if (modal is null) return;
                Trace.WriteLine(
                    $"[Z-ORDER] Locked operator window clicked → lifting '{modal.GetType().Name}' and " +
                    $"its owner to the foreground.");
                BringToForeground(modal);
            }
            finally
            {
                _raisingModal = false;
            }
        });
    }

    /// <summary>
    /// Depth-first walk of <paramref name="root"/>'s owned-window tree. Returns the most deeply
    /// nested owned window that has a handle, is visible and is enabled, or null if none.
    /// </summary>
    internal static Window? FindActiveOwnedModal(Window root)
    {
        foreach (Window child in root.OwnedWindows)
        {
            // Children are searched before their parent is checked, so a dialog opened from
            // another dialog wins over its owner.
            var deeper = FindActiveOwnedModal(child);
            if (deeper is not null) return deeper;
            // No deeper candidate — return this child if it's a visible, enabled window.
            var hwnd = new WindowInteropHelper(child).Handle;
            // A window without a handle has never been shown; a disabled one is itself blocked by
            // a dialog it owns, so neither can take input.
            if (hwnd != IntPtr.Zero && child.IsVisible && IsWindowEnabled(hwnd))
            {
                return child;
            }
        }
        return null;
    }

    // MARK: - Preset Save on Close

    /// <summary>
    /// Prompts for a save location and writes the preset to disk.
    /// Returns true if saved, false if the user cancelled the dialog.
    /// </summary>
    private bool TrySavePresetForClose(MainViewModel vm)
    {
        // With a preset path already set this overwrites that file without asking and counts as
        // saved.
        if (!string.IsNullOrEmpty(vm.CurrentPresetFilePath))
        {
            vm.SavePresetToPath(vm.CurrentPresetFilePath);
            return true;
        }

        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title            = "Save Preset",
            Filter           = "DralaFen Preset (*.vids)|*.vids",
            DefaultExt       = ".vids",
            FileName         = "dralafen-show",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
        };

        // ShowDialog returns null or false when cancelled, so anything but true counts as the user
        // backing out.
        if (dialog.ShowDialog(this) != true)
            return false;

        // The chosen path is stored before writing, so later saves go silently to the same file.
        vm.CurrentPresetFilePath = dialog.FileName;
        vm.SavePresetToPath(dialog.FileName);
        return true;
    }

    // MARK: - Caption Button Handlers

    private void Window_StateChanged(object sender, EventArgs e)
    {
        // Clear any MaxWidth/MaxHeight clamp whenever the window is not maximised.
        if (WindowState != WindowState.Maximized)
        {
            // Positive infinity removes any size limit, so a clamp set while maximised does not
            // shrink the restored window.
            MaxWidth  = double.PositiveInfinity;
            MaxHeight = double.PositiveInfinity;
        }
    }

    private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        => WindowState = WindowState.Minimized;

    private void MaximizeRestoreButton_Click(object sender, RoutedEventArgs e)
        => WindowState = WindowState == WindowState.Maximized
            ? WindowState.Normal
            : WindowState.Maximized;

    private void CloseButton_Click(object sender, RoutedEventArgs e)
        => Close();

    /// <summary>
    /// Opens Settings from the title-bar button.
    /// </summary>
    private void SettingsButton_Click(object sender, RoutedEventArgs e) => OpenSettings();

    /// <summary>
    /// The "Report a bug" link under the display panel: the bug report form is on Settings' Support tab.
    /// </summary>
    private void BugReportLink_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        OpenSettings(supportTab: true);
    }

    /// <summary>
    /// Shows or hides the status bar. Its container keeps its place, so the panels above do not
    /// move; the link names what the next click does.
    /// </summary>
    private void StatusBarToggleLink_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        bool show = StatusBar.Visibility != Visibility.Visible;
        StatusBar.Visibility = show ? Visibility.Visible : Visibility.Hidden;
        StatusBarToggleLink.Text = show ? "Hide status bar" : "Show status bar";
        Trace.WriteLine($"[STATUSBAR] Status bar {(show ? "shown" : "hidden")}.");
    }

    /// <summary>
    /// Opens the Settings dialog over this window. <paramref name="licenceCheckNow"/>
    /// opens on the Licence tab and re-checks it; <paramref name="supportTab"/> opens on the
    /// Support tab; <paramref name="audioOutput"/> opens on the Audio tab's audio-output section.
    /// Sign-out / rerun / harness requests flagged on the closed Settings window are honoured here.
    /// </summary>
    private void OpenSettings(bool licenceCheckNow = false, bool supportTab = false, bool audioOutput = false)
    {
        if (DataContext is not MainViewModel vm) return;

        var openSw = System.Diagnostics.Stopwatch.StartNew();
        Trace.WriteLine($"[OPEN] Settings REQUESTED (licenceCheckNow={licenceCheckNow}, supportTab={supportTab}, audioOutput={audioOutput})");
        // Setting the owner keeps Settings above this window and ties it to this window's tree for
        // the modal search above.
        var win = new SettingsWindow(vm) { Owner = this };
        win.ContentRendered += (_, _) =>
            Trace.WriteLine($"[OPEN] Settings VISIBLE after {openSw.Elapsed.TotalMilliseconds:F0} ms");
        // The tab choices are applied before ShowDialog, because ShowDialog blocks until Settings
        // closes.
        if (licenceCheckNow)
            win.OpenOnLicenceAndCheckNow();
        if (supportTab)
            win.OpenOnSupport();
        if (audioOutput)
            win.OpenOnAudioOutput();
        var result = win.ShowDialog();

        // SignOutRequested is read AFTER ShowDialog returns; traced so a hung sign-out shows
        // how the Settings window closed.
        if (win.SignOutRequested)
            Trace.WriteLine($"[LICENCE] Settings' ShowDialog RETURNED (result={result?.ToString() ?? "null"}) and SignOutRequested was read as true — handing off to App.RunSignOutFlow.");

        // The view model reloads settings only when Settings closed with a true result; a
        // cancelled dialog leaves its state untouched.
        if (result == true)
            vm.ReloadSettingsFromStore();
        if (win.AspectHarnessRequested)
            AspectHarness.Open(this);
        if (win.ToastTriggerPanelRequested)
            ShowToastTriggerPanel();
        // Sign-out runs after the other follow-ups, because everything below it still expects this
        // window to be usable.
        if (win.SignOutRequested)
            App.RunSignOutFlow(this);
        if (win.TutorialRerunRequested)
        {
            Trace.WriteLine("[TUTORIAL] Rerun requested from Settings — Settings has closed, opening at slide 1 with the ✕ confirm suppressed.");
            // Opened only after Settings has closed, so the tutorial is never stacked under the
            // Settings dialog.
            TutorialWindow.ShowOver(this, false, "Settings rerun");
        }
    }

    // MARK: - Save Button & Preview Dropdown

    /// <summary>
    /// Save button: silent save when a preset file is loaded, otherwise Save As.
    /// </summary>
    private void SaveGlyphButton_Click(object sender, RoutedEventArgs e)
    {
        var vm = (MainViewModel)DataContext;
        System.Diagnostics.Trace.WriteLine($"[PRESET] Save button clicked: CurrentPresetFilePath={vm.CurrentPresetFilePath ?? "null"}");

        // Both null and an empty path mean no preset file is loaded, so Save falls back to Save
        // As.
        if (string.IsNullOrEmpty(vm.CurrentPresetFilePath))
        {
            System.Diagnostics.Trace.WriteLine("[PRESET] No file loaded — opening Save As dialog directly");
            vm.SaveAsPresetCommand.Execute(null);
            return;
        }

        System.Diagnostics.Trace.WriteLine("[PRESET] File loaded — silent save via button click");
        // The dropdown is closed before saving so it does not stay open over the saved-preset
        // toast.
        SaveDropdownPopup.IsOpen = false;
        vm.SavePresetCommand.Execute(null);
    }

    /// <summary>Closes the save dropdown 150 ms after the pointer leaves the save area.</summary>
    private DispatcherTimer? _saveDismissTimer;

    /// <summary>
    /// Mouse enters save area — dismiss timer cancelled; dropdown opens, with or without a
    /// loaded preset file, since it also holds Open and Clear show.
    /// </summary>
    private void SaveArea_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
    {
        // Coming back within the 150 ms grace period cancels a pending dismiss, so crossing from
        // the button into the popup keeps it open.
        _saveDismissTimer?.Stop();

        System.Diagnostics.Trace.WriteLine($"[PRESET] Hover → opening dropdown: {DateTime.Now:HH:mm:ss.fff}");
        SaveDropdownPopup.IsOpen = true;
    }

    /// <summary>
    /// Mouse leaves save area — close dropdown after 150 ms safety timeout.
    /// </summary>
    private void SaveArea_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if (_saveDismissTimer is null)
        {
            // One timer is created lazily and reused; every later mouse-leave restarts it instead
            // of adding another Tick handler.
            _saveDismissTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(150),
            };
            _saveDismissTimer.Tick += (_, _) =>
            {
                // The timer stops on its first tick, so each leave closes the dropdown at most
                // once.
                _saveDismissTimer!.Stop();
                if (SaveDropdownPopup.IsOpen)
                {
                    System.Diagnostics.Trace.WriteLine($"[PRESET] Dropdown dismissed (mouse left area): {DateTime.Now:HH:mm:ss.fff}");
                    SaveDropdownPopup.IsOpen = false;
                }
            };
        }
        _saveDismissTimer.Start();
    }

    /// <summary>
    /// Dropdown Save chosen — silent save via existing overwrite path.
    /// </summary>
    private void SaveDropdown_Save_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        System.Diagnostics.Trace.WriteLine("[PRESET] Save chosen from dropdown — silent overwrite");
        SaveDropdownPopup.IsOpen = false;
        ((MainViewModel)DataContext).SavePresetCommand.Execute(null);
    }

    /// <summary>
    /// Dropdown Save As chosen — opens the file dialog.
    /// </summary>
    private void SaveDropdown_SaveAs_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        System.Diagnostics.Trace.WriteLine("[PRESET] Save As chosen from dropdown");
        SaveDropdownPopup.IsOpen = false;
        ((MainViewModel)DataContext).SaveAsPresetCommand.Execute(null);
    }

    /// <summary>
    /// Dropdown Open chosen — opens a show from a .vids file.
    /// </summary>
    private void SaveDropdown_Open_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        System.Diagnostics.Trace.WriteLine("[PRESET] Open chosen from dropdown");
        SaveDropdownPopup.IsOpen = false;
        var vm = (MainViewModel)DataContext;
        // Opening closes every slot, so unsaved changes are offered a save first.
        if (!SaveBeforeOpenIfDirty(vm)) return;
        vm.OpenPresetCommand.Execute(null);
    }

    /// <summary>
    /// Dropdown Clear show chosen — clears every input after confirmation.
    /// </summary>
    private void SaveDropdown_Clear_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        System.Diagnostics.Trace.WriteLine("[PRESET] Clear show chosen from dropdown");
        SaveDropdownPopup.IsOpen = false;
        ((MainViewModel)DataContext).ClearShowCommand.Execute(null);
    }

    // MARK: - Taskbar UserPreferenceChanged Handler

    private void OnUserPreferenceChanged(object sender, UserPreferenceChangedEventArgs e)
    {
        if (e.Category == UserPreferenceCategory.Desktop || e.Category == UserPreferenceCategory.General)
        {
            Trace.WriteLine($"[TASKBAR] UserPreferenceChanged: category={e.Category}");
            // Deferred through the dispatcher, because this event can arrive on a thread other
            // than the UI thread.
            Dispatcher.BeginInvoke(OnTaskbarSettingChanged);
            RequestSmallScreenEvaluation($"UserPreferenceChanged:{e.Category}");
        }
    }

    public async void HandleIpcPath(string path)
    {
        System.Diagnostics.Trace.WriteLine($"[IPC] HandleIpcPath: '{path}'");
        // The window is raised before the path is checked, so even an empty or missing path from
        // another instance still brings this window forward.
        BringToForeground();
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return;

        var vm = (MainViewModel)DataContext;
        var fileName = Path.GetFileName(path);
        // A preset counts as active if any slot holds an input or a file path is set, even when
        // every slot is empty.
        var hasActivePreset = vm.Slots.Any(s => s.IsOccupied) || vm.CurrentPresetFilePath is not null;

        if (hasActivePreset)
        {
            var openResult = MessageDialogs.OpenShow(this, fileName);
            // Any answer but Yes leaves the current show as it is and loads nothing.
            if (openResult != MessageDialogResult.Yes) return;

            if (!SaveBeforeOpenIfDirty(vm)) return;
        }

        await vm.LoadPresetFromFile(path);
    }

    /// <summary>
    /// Before another show is opened, offers to save unsaved changes. False stops the open.
    /// </summary>
    private bool SaveBeforeOpenIfDirty(MainViewModel vm)
    {
        if (vm.IsPresetDirty)
        {
            var saveResult = MessageDialogs.UnsavedChangesBeforeOpen(this);
            // Answering Yes but then cancelling the save dialog stops the open, so unsaved
            // work is not lost; answering No drops the unsaved changes.
            if (saveResult == MessageDialogResult.Yes && !TrySavePresetForClose(vm)) return false;
        }
        return true;
    }

    // MARK: - Wallpaper / taskbar revert on close

    /// <summary>
    /// Applies the revert choices from the close dialog: restores the saved wallpaper state,
    /// or only the taskbar auto-hide settings, then deletes the saved revert state.
    /// </summary>
    private static void ApplyRevertOnClose(ConfirmCloseDialog dialog)
    {
        Trace.WriteLine(
            $"[WALLPAPER] ApplyRevertOnClose: ShouldRevertWallpaper={dialog.ShouldRevertWallpaper}, " +
            $"ShouldRevertTaskbar={dialog.ShouldRevertTaskbar}");
        var wallpaperService = App.WallpaperService;

        // A full wallpaper revert takes precedence; the taskbar-only branch runs only when the
        // wallpaper box is unticked.
        if (dialog.ShouldRevertWallpaper)
        {
            var revertState = wallpaperService.LoadRevertState();
            Trace.WriteLine($"[WALLPAPER] Reverting wallpaper: revertState={(revertState != null ? "found" : "null — nothing to revert")}");
            if (revertState is not null)
            {
                wallpaperService.RestoreFromRevertState(revertState);
                wallpaperService.CleanupOldWallpapers(null);
            }
        }
        else if (dialog.ShouldRevertTaskbar)
        {
            var revertState = wallpaperService.LoadRevertState();
            Trace.WriteLine($"[WALLPAPER] Reverting taskbar only: revertState={(revertState != null ? "found" : "null")}");
            if (revertState is not null)
            {
                wallpaperService.SetPrimaryTaskbarAutoHide(revertState.OriginalPrimaryTaskbarAutoHide);
                wallpaperService.SetSecondaryTaskbarsAutoHide(revertState.OriginalSecondaryTaskbarsAutoHide);
            }
        }
        else
        {
            Trace.WriteLine("[WALLPAPER] ApplyRevertOnClose: neither revert checked — no action taken");
        }

        // The saved revert state is deleted whichever choice was made, including neither, so it
        // never carries over to the next session.
        wallpaperService.DeleteRevertState();
    }

    // MARK: - Inline toast notifications

    /// <summary>The toast scroller's scroll bar has its resize handler.</summary>
    private bool _toastBarHooked;
    /// <summary>True while a new toast is being brought into view, so the scroll is not read as the operator's.</summary>
    private bool _toastAutoScrollInProgress;
    /// <summary>True while the auto-mute toast is up.</summary>
    private bool _autoMuteToastVisible;

    /// <summary>
    /// Gate on the small-screen "show me what's behind" peek. Only enabled
    /// in the small-screen layout, where toasts can cover other controls.
    /// </summary>
    private bool PersistentToastPeekEnabled => SmallScreenApp;

    /// <summary>
    /// Mouse-down (left button) on a persistent toast → fade it to 0 over 200 ms so the
    /// operator can see what is behind it, pausing its dismiss timer. Hit testing is disabled
    /// while faded so clicks fall through. After 2 s, if the toast is still visible it fades
    /// back in over 300 ms and its clock resumes; if it was dismissed in the meantime, its
    /// timer entry is dropped and its opacity reset to 1.
    /// </summary>
    private void PersistentToast_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (!PersistentToastPeekEnabled) return;
        if (e.Handled) return;
        if (sender is not Border toast) return;
        // HashSet.Add returns false for a toast that is already fading, so a second press does not
        // start a second peek.
        if (!_peekingToasts.Add(toast)) return;  // already peeking; ignore repeated presses

        // The dismiss clock is paused so that time spent peeking does not count toward the toast's
        // hold time.
        if (_toastTimers.TryGetValue(toast, out var timer)) timer.Pause();

        var fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(200));
        fadeOut.Completed += (_, _) =>
        {
            // Toast is now invisible — let the operator's click fall through.
            toast.IsHitTestVisible = false;

            var postHoldWait = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            postHoldWait.Tick += (_, _) =>
            {
                postHoldWait.Stop();
                // Cleared before the visibility check, so the toast can be peeked again whichever
                // branch follows.
                _peekingToasts.Remove(toast);

                if (toast.Visibility != Visibility.Visible)
                {
                    // Dismissed during the peek — drop the paused timer entry and reset opacity.
                    _toastTimers.Remove(toast);
                    // A null animation removes the held fade-out; without that, the later Opacity
                    // = 1 would be hidden by the held value of 0.
                    toast.BeginAnimation(UIElement.OpacityProperty, null);
                    toast.Opacity = 1;
                    toast.IsHitTestVisible = true;
                    return;
                }

                toast.IsHitTestVisible = true;

                // Resumed only while the timer is still paused, since StartToastTimer may have
                // replaced it during the peek.
                if (_toastTimers.TryGetValue(toast, out var pausedTimer) && pausedTimer.IsPaused)
                    pausedTimer.Resume();

                var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(300));
                toast.BeginAnimation(UIElement.OpacityProperty, fadeIn);
            };
            postHoldWait.Start();
        };
        toast.BeginAnimation(UIElement.OpacityProperty, fadeOut);
    }

    private void StartToastTimer(Border toast, TimeSpan interval, Action onElapsed)
    {
        // Restarting a toast cancels any pending peek bookkeeping and stops the old timer, so only
        // one timer per toast can fire.
        _peekingToasts.Remove(toast);
        if (_toastTimers.TryGetValue(toast, out var existing))
            existing.Stop();

        var timer = new PausableToastTimer(interval, () =>
        {
            // The toast's entry is removed before the callback runs, so the callback can start a
            // new timer for the same toast without it being dropped.
            _toastTimers.Remove(toast);
            onElapsed();
        });
        _toastTimers[toast] = timer;
        timer.Start();
    }

    private void StopToastTimer(Border toast)
    {
        if (_toastTimers.TryGetValue(toast, out var timer))
        {
            timer.Stop();
            _toastTimers.Remove(toast);
        }
    }

    private void ReleaseToastCollapse(Border toast)
    {
        // Only toasts this window marked as collapsing are touched; calling it for any other toast
        // does nothing.
        if (!_collapsingToasts.Remove(toast)) return;

        // Remove both collapse animations so the toast returns to its natural height and margin.
        toast.BeginAnimation(FrameworkElement.HeightProperty, null);
        toast.BeginAnimation(FrameworkElement.MarginProperty, null);
    }

    private void BeginToastCollapse(Border toast, TimeSpan duration)
    {
        var height = toast.ActualHeight;
        // A toast that has not been laid out yet has zero height, so it is not marked as
        // collapsing and nothing is animated.
        if (height <= 0) return;

        _collapsingToasts.Add(toast);
        // HoldEnd keeps the height at 0 after the animation ends, until ReleaseToastCollapse
        // clears it.
        var heightAnimation = new DoubleAnimation(height, 0, duration)
        {
            FillBehavior = FillBehavior.HoldEnd,
        };
        var marginAnimation = new ThicknessAnimation(toast.Margin, new Thickness(0), duration)
        {
            FillBehavior = FillBehavior.HoldEnd,
        };
        toast.BeginAnimation(FrameworkElement.HeightProperty, heightAnimation);
        toast.BeginAnimation(FrameworkElement.MarginProperty, marginAnimation);
    }

    /// <summary>
    /// Wire the toast stack's overflow behaviour. Each toast brings itself
    /// into view when it appears (see <see cref="Toast_IsVisibleChanged"/>) unless the operator
    /// has manually scrolled within <see cref="ToastManualScrollSuppression"/>. Also sizes the
    /// scroller and primes the height cap.
    /// </summary>
    private void InitToastOverflow()
    {
        // ToList takes a copy of the children up front, so handlers are attached only to toasts
        // defined at start-up.
        foreach (var child in ToastStack.Children.OfType<FrameworkElement>().ToList())
        {
            child.IsVisibleChanged += Toast_IsVisibleChanged;
            // Height-cap refreshes are skipped while any toast is collapsing, because each
            // animation frame would otherwise change the cap.
            child.SizeChanged += (_, _) => { if (_collapsingToasts.Count == 0) RefreshToastHeightCap(); };
        }

        // Size the scroller to the toast width plus the bar gap and the scroll bar.
        ApplyToastScrollerWidth();

        RefreshToastHeightCap();
    }

    /// <summary>
    /// Sets the toast scroller's width to <c>ToastWidth + ToastBarGap</c> plus the width of its
    /// vertical scroll bar, re-running whenever the scroll bar is resized.
    /// </summary>
    private void ApplyToastScrollerWidth()
    {
        var ToastWidth = (double)FindResource("ToastWidth");

        // Locate the inner ScrollBar of the ScrollViewer. Force the template to build first.
        ToastScroller.ApplyTemplate();
        ScrollBar? ToastBar = FindVerticalScrollBar(ToastScroller);

        // The bar's resize handler is attached only once; later calls come from that same handler
        // and must not add another.
        if (ToastBar is not null && !_toastBarHooked)
        {
            _toastBarHooked = true;
            ToastBar.SizeChanged += (_, _) => ApplyToastScrollerWidth();
        }

        var ToastBarGap = (double)FindResource("ToastBarGap");
        var ToastScrollBarWidth = MeasureToastBarWidth(ToastBar);
        var want = ToastWidth + ToastBarGap + ToastScrollBarWidth;
        var diff = System.Math.Abs(ToastScroller.Width - want);
        // Changes under half a pixel are ignored, so this method re-running from the bar's own
        // resize settles instead of looping.
        if (diff < 0.5) return;

        ToastScroller.Width = want;
        Trace.WriteLine(
            $"[TOAST-STACK] Scroller width {want:0} = ToastWidth {ToastWidth:0} + gap {ToastBarGap:0} + bar {ToastScrollBarWidth:0}  " +
            $"(bar: Width={(ToastBar is null ? "n/a" : double.IsNaN(ToastBar.Width) ? "unset" : ToastBar.Width.ToString("0"))}, " +
            $"MinWidth={(ToastBar is null ? "n/a" : ToastBar.MinWidth.ToString("0"))}, " +
            $"ActualWidth={(ToastBar is null ? "n/a" : ToastBar.ActualWidth.ToString("0"))}). " +
            "🔴 If MinWidth does not match ToastScrollBarWidth the theme style is still clamping the render — Width alone never shrinks a ScrollBar.");
    }

    /// <summary>
    /// Measures the toast scroller's vertical scroll-bar width for the
    /// <see cref="ApplyToastScrollerWidth"/> sum, falling back to the system scroll-bar width
    /// when the bar is missing or has no usable size yet.
    /// </summary>
    private static double MeasureToastBarWidth(ScrollBar? bar)
    {
        if (bar is null) return SystemParameters.VerticalScrollBarWidth;
        if (bar.ActualWidth > 0) return bar.ActualWidth;    // laid out — this is THE number
        var explicitW = double.IsNaN(bar.Width) ? 0 : bar.Width;
        // Before layout, the larger of an explicit Width and MinWidth is used, with NaN (no Width
        // set) counted as 0.
        var measured = Math.Max(explicitW, bar.MinWidth);
        return measured > 0 ? measured : SystemParameters.VerticalScrollBarWidth;
    }

    private static ScrollBar? FindVerticalScrollBar(DependencyObject root)
    {
        var n = System.Windows.Media.VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < n; i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(root, i);
            // The first vertical bar found in depth-first order is returned, so a nested
            // scroller's bar could be picked if it came first.
            if (child is ScrollBar sb && sb.Orientation == Orientation.Vertical) return sb;
            var deeper = FindVerticalScrollBar(child);
            if (deeper is not null) return deeper;
        }
        return null;
    }

    /// <summary>
    /// Cap the toast scroller's height to the sum of the six
    /// tallest visible toasts (including their margins). With no visible toasts the cap is cleared.
    /// </summary>
    private void RefreshToastHeightCap()
    {
        // Margins are included so the cap matches the space taken in the stack; zero-height toasts
        // that have not been laid out are skipped.
        var heights = ToastStack.Children
            .OfType<FrameworkElement>()
            .Where(c => c.Visibility == Visibility.Visible)
            .Select(c => c.ActualHeight + c.Margin.Top + c.Margin.Bottom)
            .Where(h => h > 0)
            .OrderByDescending(h => h)
            .Take(6)
            .ToList();

        if (heights.Count == 0)
        {
            // ClearValue removes the cap instead of setting it to 0, which would hide the
            // scroller.
            ToastScroller.ClearValue(FrameworkElement.MaxHeightProperty);
            return;
        }

        ToastScroller.MaxHeight = heights.Sum();
    }

    /// <summary>
    /// True when the toast scroller is "at or near the bottom" so an auto-scroll after a new
    /// toast shows feels right. False when the operator has scrolled the stacked toasts upward —
    /// in that case we leave the scroller where the operator put it for at least
    /// <see cref="ToastManualScrollSuppression"/>.
    /// </summary>
    private bool ToastAutoScrollAllowed
    {
        get
        {
            if (ToastScroller.ScrollableHeight <= 0) return true;
            // A 1-unit tolerance counts a nearly-bottom offset as the bottom, allowing for
            // fractional scroll positions.
            var atBottom = ToastScroller.VerticalOffset >= ToastScroller.ScrollableHeight - 1.0;
            if (atBottom) return true;
            return (DateTime.Now - _lastManualToastScroll) > ToastManualScrollSuppression;
        }
    }

    private void ToastScroller_ScrollChanged(object sender, System.Windows.Controls.ScrollChangedEventArgs e)
    {
        // Scrolls caused by BringIntoView are ignored, so the app's own auto-scroll is not
        // mistaken for the operator scrolling.
        if (_toastAutoScrollInProgress) return;
        // Only treat the change as manual when the user actually moved the viewport (VerticalChange)
        // rather than because the content size changed (ExtentHeightChange).
        if (e.VerticalChange != 0 && e.ExtentHeightChange == 0)
            _lastManualToastScroll = DateTime.Now;
    }

    private void ToastScroller_PreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
    {
        // A wheel gesture counts as a manual scroll, so auto-scroll backs off for a while.
        _lastManualToastScroll = DateTime.Now;
    }

    /// <summary>Fires when a toast becomes (or stops being) visible. The
    /// height cap is refreshed, and a toast that has just appeared is brought into view unless
    /// the operator recently scrolled the stack.</summary>
    private void Toast_IsVisibleChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
    {
        if (sender is Border border) ReleaseToastCollapse(border);
        // Deferred to Loaded priority so that ActualHeight reflects the new layout before the cap
        // is summed.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () =>
        {
            RefreshToastHeightCap();

            // Only react to a toast becoming VISIBLE, and only when auto-scroll is allowed.
            if (e.NewValue is not true) return;
            if (sender is not FrameworkElement toast) return;
            if (!ToastAutoScrollAllowed)
            {
                Trace.WriteLine(
                    "[TOAST-STACK] New toast NOT scrolled into view — the operator scrolled within the " +
                    $"last {ToastManualScrollSuppression.TotalSeconds:0}s and is not at the newest end.");
                return;
            }
            _toastAutoScrollInProgress = true;
            toast.BringIntoView();
            // The flag is cleared at Background priority, after the ScrollChanged events caused by
            // BringIntoView have been handled.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, () =>
            {
                _toastAutoScrollInProgress = false;
            });
        });
    }

    private void ShowAutoMuteToast()
    {
        // While a mute toast is showing, further calls do nothing instead of restarting its hold.
        if (_autoMuteToastVisible) return;
        _autoMuteToastVisible = true;

        ReleaseToastCollapse(AutoMuteToast);
        AutoMuteToast.Visibility = Visibility.Visible;

        var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200));
        AutoMuteToast.BeginAnimation(UIElement.OpacityProperty, fadeIn);

        StartToastTimer(AutoMuteToast, ToastMinHold, () =>
        {
            // The collapse and the fade both run for 500 ms, so the space closes up as the toast
            // disappears.
            BeginToastCollapse(AutoMuteToast, TimeSpan.FromMilliseconds(500));
            var fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(500));
            fadeOut.Completed += (_, _) =>
            {
                // The flag is cleared only once the fade ends, so a new mute during the fade-out
                // is ignored.
                _autoMuteToastVisible = false;
                AutoMuteToast.Visibility = Visibility.Collapsed;
            };
            AutoMuteToast.BeginAnimation(UIElement.OpacityProperty, fadeOut);
        });
    }

    // MARK: - Info toasts

    private void ShowPresetSavedToast()
        => ShowInfoToast("Preset saved");

    private void ShowFileLocatedToast()
        => ShowInfoToast("File located");

    // Input-cap nudge: trial users get the trial input-cap dialog, everyone else the
    // slots-full toast.
    private void ShowInputCapToast()
    {
        // The licence verdict is read at the time of the call, so the choice follows the verdict
        // held at that moment.
        if (LicencePlan.IsTrial(App.StartupLicenceVerdict))
            ShowTrialInputCapDialog();
        else
            ShowSlotsFullToast();
    }

    // MARK: - Slots-full nudge after preset load

    // Toast shown when every slot is filled:
    // "All input slots are full — remove an input to add another".
    private void ShowSlotsFullToast()
        => ShowInfoToast(
            "All input slots are full",
            accent: InfoToastAmberAccent,
            subtext: "remove an input to add another");

    // FTB toasts: WebView crash and monitor disconnect both force FTB on, so they use the
    // FTB accent rather than the regular info accent.
    private void ShowWebViewCrashedFtbToast()
        => ShowInfoToast(
            "WebView crashed | FTB enabled",
            accent: InfoToastFtbAccent);

    private void ShowMonitorDisconnectedFtbToast()
        => ShowInfoToast(
            "Audience monitor disconnected — FTB activated",
            accent: InfoToastFtbAccent);
}
