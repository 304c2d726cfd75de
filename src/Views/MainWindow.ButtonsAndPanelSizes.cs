/*
 * Sizes the main window's preview and display panels and handles the buttons on those panels and
 * on the input tiles. The expand buttons share one set of press fields: a press starts a gesture,
 * mouse moves turn it into a drag past the system threshold, and the release either snaps the
 * button to the nearest edge of its panel body or opens the slot's web page. Tile, settings,
 * rename, add-input and playback handlers mostly hand the chosen slot to a MainViewModel command
 * or a dialog. ApplyPanelSizes runs on window and panel-area size changes: it splits the width
 * between the two panels, shrinks chrome rows in three vertical stages on a small screen, writes
 * the panel sizes, keeps the expand buttons inside their panels, and blocks the nested calls its
 * own UpdateLayout causes.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shell;
using System.Windows.Threading;
using DralaFen.App.Models;
using DralaFen.App.Services;
using DralaFen.App.ViewModels;

namespace DralaFen.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Animates a button from its current Canvas position to the nearest edge of the container over
    /// 200 ms. Both Canvas coordinates must already be numbers; the drag path that calls it has set
    /// them.
    /// </summary>
    private static void SnapToNearestEdge(Button button, FrameworkElement container)
    {
        double snapLeft  = Canvas.GetLeft(button);
        double snapTop   = Canvas.GetTop(button);
        // Actual sizes, so the button and container must have been laid out for the distances to
        // mean anything.
        double w         = button.ActualWidth, h = button.ActualHeight;
        double cw        = container.ActualWidth, ch = container.ActualHeight;
        double bcx       = snapLeft + w / 2, bcy = snapTop + h / 2;
        // Distance from the button's centre to each edge. For a 32×32 button at (700,100) in an
        // 800×450 body the centre is (716,116), giving left 716, right 84, top 116, bottom 334, so
        // the right edge wins.
        double dL = bcx, dR = cw - bcx, dT = bcy, dB = ch - bcy;
        // On ties the if-chain below picks left, then right, then top, then bottom.
        double min = Math.Min(Math.Min(dL, dR), Math.Min(dT, dB));

        double targetLeft, targetTop;
        string edge;
        // The axis along the chosen edge keeps its position but is clamped into the container; in
        // the example above the target is (768,100).
        if (min == dL)      { targetLeft = 0;      targetTop = Math.Max(0, Math.Min(ch - h, snapTop));  edge = "left";   }
        else if (min == dR) { targetLeft = cw - w;  targetTop = Math.Max(0, Math.Min(ch - h, snapTop));  edge = "right";  }
        else if (min == dT) { targetLeft = Math.Max(0, Math.Min(cw - w, snapLeft)); targetTop = 0;        edge = "top";    }
        else                { targetLeft = Math.Max(0, Math.Min(cw - w, snapLeft)); targetTop = ch - h;    edge = "bottom"; }

        Trace.WriteLine($"[WEBVIEW] Snap computation: button={button.Name}, center=({bcx:F0},{bcy:F0}), " +
                        $"distLeft={dL:F0} distRight={dR:F0} distTop={dT:F0} distBottom={dB:F0}, " +
                        $"nearestEdge={edge}, target=({targetLeft:F0},{targetTop:F0})");
        Trace.WriteLine($"[WEBVIEW] Snap animation start: button={button.Name}, from=({snapLeft:F0},{snapTop:F0}), " +
                        $"to=({targetLeft:F0},{targetTop:F0}), duration=200ms");

        // A single easing instance is shared by both animations.
        var ease = new System.Windows.Media.Animation.CubicEase
            { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut };
        // FillBehavior.Stop drops the animated value at the end; without the Completed handlers
        // below the button would jump back to its start position.
        var animL = new System.Windows.Media.Animation.DoubleAnimation(
            snapLeft, targetLeft, TimeSpan.FromMilliseconds(200))
            { EasingFunction = ease,
              FillBehavior = System.Windows.Media.Animation.FillBehavior.Stop };
        var animT = new System.Windows.Media.Animation.DoubleAnimation(
            snapTop, targetTop, TimeSpan.FromMilliseconds(200))
            { EasingFunction = ease,
              FillBehavior = System.Windows.Media.Animation.FillBehavior.Stop };
        // Detaches the animation clock and writes the target as the local value, so later drags
        // and ApplyPanelSizes read the snapped position from Canvas.GetLeft.
        animL.Completed += (_, _) =>
        {
            button.BeginAnimation(Canvas.LeftProperty, null);
            Canvas.SetLeft(button, targetLeft);
        };
        // Same handover for the vertical axis; each axis finishes on its own Completed event.
        animT.Completed += (_, _) =>
        {
            button.BeginAnimation(Canvas.TopProperty, null);
            Canvas.SetTop(button, targetTop);
        };
        // Both animations start together and run for the same 200 ms.
        button.BeginAnimation(Canvas.LeftProperty, animL);
        button.BeginAnimation(Canvas.TopProperty, animT);
    }

    // ── Expand buttons: a drag moves the button about its panel and snaps it to the nearest edge;
    // a plain click opens the panel's web page in the expand popup ──

    /// <summary>Where the press landed, in the panel body's coordinates.</summary>
    private Point _expandPressPoint;
    /// <summary>
    /// The button's Canvas position at the press; drag offsets are added to these, not to the live
    /// position.
    /// </summary>
    private double _expandPressLeft;
    /// <summary>
    /// Vertical counterpart of _expandPressLeft.
    /// </summary>
    private double _expandPressTop;
    /// <summary>True once the pointer has passed the drag threshold since the press.</summary>
    private bool _expandDragging;

    /// <summary>
    /// The display panel's expand button works within ProgramBody and opens the live slot.
    /// </summary>
    private void ExpandBtn_MouseDown(object sender, MouseButtonEventArgs e) => BeginExpandPress(ExpandBtn, ProgramBody, e);
    private void ExpandBtn_MouseMove(object sender, MouseEventArgs e) => TrackExpandDrag(ExpandBtn, ProgramBody, e);
    private void ExpandBtn_MouseUp(object sender, MouseButtonEventArgs e) =>
        EndExpandPress(ExpandBtn, ProgramBody, ((MainViewModel)DataContext).LiveSlot, e);
    /// <summary>
    /// Capture loss is routed to the drag-abandon path so an interrupted drag still ends on an
    /// edge.
    /// </summary>
    private void ExpandBtn_LostMouseCapture(object sender, MouseEventArgs e) => AbandonExpandDrag(ExpandBtn, ProgramBody);

    /// <summary>
    /// The preview panel's expand button works within PreviewBody and opens the preview slot.
    /// </summary>
    private void PreviewExpandBtn_MouseDown(object sender, MouseButtonEventArgs e) => BeginExpandPress(PreviewExpandBtn, PreviewBody, e);
    private void PreviewExpandBtn_MouseMove(object sender, MouseEventArgs e) => TrackExpandDrag(PreviewExpandBtn, PreviewBody, e);
    private void PreviewExpandBtn_MouseUp(object sender, MouseButtonEventArgs e) =>
        EndExpandPress(PreviewExpandBtn, PreviewBody, ((MainViewModel)DataContext).PreviewSlot, e);
    private void PreviewExpandBtn_LostMouseCapture(object sender, MouseEventArgs e) => AbandonExpandDrag(PreviewExpandBtn, PreviewBody);

    /// <summary>
    /// Starts a press on an expand button. Only one press is tracked at a time, since both buttons
    /// write the same fields.
    /// </summary>
    private void BeginExpandPress(Button button, FrameworkElement body, MouseButtonEventArgs e)
    {
        // Stored in body coordinates so the delta stays correct while the button itself moves
        // under the pointer.
        _expandPressPoint = e.GetPosition(body);
        // A button never placed yet has NaN coordinates; ApplyPanelSizes places it on the next pass.
        double left = Canvas.GetLeft(button), top = Canvas.GetTop(button);
        // An unplaced button counts as sitting at 0 for the drag arithmetic.
        _expandPressLeft = double.IsNaN(left) ? 0 : left;
        _expandPressTop = double.IsNaN(top) ? 0 : top;
        // Every new press starts as a click until the pointer travels past the threshold.
        _expandDragging = false;
        // Captured so the release reaches the button even when the pointer has left it.
        button.CaptureMouse();
        // Marks the press handled so it routes no further.
        e.Handled = true;
    }

    /// <summary>
    /// Moves the button with the pointer once the press has become a drag.
    /// </summary>
    private void TrackExpandDrag(Button button, FrameworkElement body, MouseEventArgs e)
    {
        // Moves without this button's capture, or with the left button up, are ignored.
        if (!button.IsMouseCaptured || e.LeftButton != MouseButtonState.Pressed) return;
        // Offset from the press point, in the same body coordinates as the press.
        Vector delta = e.GetPosition(body) - _expandPressPoint;
        // Below the system drag threshold the press is still a click.
        if (!_expandDragging
            && Math.Abs(delta.X) <= SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(delta.Y) <= SystemParameters.MinimumVerticalDragDistance)
            return;
        // Once set, it stays set for the rest of the press, so moving back near the start still
        // moves the button.
        _expandDragging = true;
        // Held inside the body while it follows the pointer.
        Canvas.SetLeft(button, Math.Max(0, Math.Min(body.ActualWidth - button.ActualWidth, _expandPressLeft + delta.X)));
        Canvas.SetTop(button, Math.Max(0, Math.Min(body.ActualHeight - button.ActualHeight, _expandPressTop + delta.Y)));
        e.Handled = true;
    }

    /// <summary>
    /// Ends a press: a drag snaps the button, anything else counts as a click and opens the expand
    /// popup for the slot.
    /// </summary>
    private void EndExpandPress(Button button, FrameworkElement body, InputSlot? slot, MouseButtonEventArgs e)
    {
        // A release without capture belongs to no press started here and is ignored.
        if (!button.IsMouseCaptured) return;
        // Read before clearing, because the capture release below can re-enter AbandonExpandDrag.
        bool dragged = _expandDragging;
        // Cleared before the capture is released, so the LostMouseCapture that follows snaps nothing.
        _expandDragging = false;
        button.ReleaseMouseCapture();
        e.Handled = true;
        // A drag never opens the popup; the button only snaps.
        if (dragged)
        {
            SnapToNearestEdge(button, body);
            return;
        }
        // Slot numbers are shown one-based; a null slot is logged as "none" and still passed to
        // the command.
        Trace.WriteLine($"[WEBVIEW] {button.Name} clicked: slot={(slot is null ? "none" : (slot.SlotIndex + 1).ToString())}");
        ((MainViewModel)DataContext).OpenWebBrowserExpandPopupCommand.Execute(slot);
    }

    /// <summary>Capture lost mid-drag (another window took the mouse): the button still snaps.</summary>
    private void AbandonExpandDrag(Button button, FrameworkElement body)
    {
        // A plain press that loses capture has nothing to snap.
        if (!_expandDragging) return;
        // Cleared first so a second capture loss cannot snap twice.
        _expandDragging = false;
        SnapToNearestEdge(button, body);
    }

    /// <summary>
    /// Left-click on an input tile: an offline camera goes to reconnect, everything else loads into
    /// preview unless the extensions-failure check takes over.
    /// </summary>
    private void TileBorder_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Clicks on a border whose data context is not a slot do nothing.
        if (((Border)sender).DataContext is not InputSlot slot) return;
        var vm = (MainViewModel)DataContext;
        // A camera note takes priority over loading the slot into preview.
        if (slot.HasCameraNote) { OpenCameraReconnect(slot); return; }
        // A failed extensions install blocks web-browser input actions
        // until the operator retries it.
        if (!vm.TryBlockExtensionsFailure(slot.SlotIndex))
            vm.LoadPreviewCommand.Execute(slot.SlotIndex);
    }

    /// <summary>
    /// Opens the camera picker in reconnect mode for a slot whose camera is offline.
    /// On success the slot is reconnected to the chosen camera; the slot
    /// and all its data are preserved.
    /// </summary>
    private void OpenCameraReconnect(InputSlot slot)
    {
        // The picker is given the slot, which the class doc says puts it in reconnect mode.
        var vm = (MainViewModel)DataContext;
        var dialog = new CameraPickerDialog(slot) { Owner = this };
        // Reconnects only when the dialog returned true and a device was chosen; a true result
        // with no device falls through to the clear and cancel checks.
        if (dialog.ShowDialog() == true && dialog.SelectedDevice is { } dev)
        {
            // A "no audio" choice is passed as null id and name rather than as its own values.
            var audio = dialog.SelectedAudio;
            // The device handle the picker opened is handed over with the reconnect arguments.
            vm.ReconnectCameraInputCommand.Execute(new ReconnectCameraArgs(slot, new AddCameraArgs(
                dev.DevicePath, dev.Backend, dev.Name, dialog.HandedOverHandle,
                audio.IsNoAudio ? null : audio.Id, audio.IsNoAudio ? null : audio.Name)));
            return;
        }

        // The offline camera never recovered and the operator closed the picker.
        // The explicit "Clear Slot" choice ends here by removing the offline
        // source and its slot — identical to right-click Clear Slot. A bare
        // Cancel keeps everything, so the camera can still be reconnected later.
        if (dialog.ClearSlotRequested)
        {
            Trace.WriteLine($"[CAMERA] Reconnect closed with no camera — clearing slot {slot.SlotIndex}");
            // Clears by slot index through the same command the context menu uses.
            vm.CloseSlotCommand.Execute(slot.SlotIndex);
            return;
        }

        // Reached on a bare cancel, or on OK with no device and no clear request.
        Trace.WriteLine("[CAMERA] Reconnect cancelled — the slot is unchanged");
    }

    /// <summary>
    /// Mutes the clicked tile's unassigned web slot through the view model.
    /// </summary>
    private void TileAudioWarningBtn_Click(object sender, RoutedEventArgs e)
    {
        // Senders without a slot context are ignored, and the event is then left unhandled.
        if ((sender as FrameworkElement)?.DataContext is not InputSlot slot) return;
        ((MainViewModel)DataContext).MuteUnassignedWebSlotCommand.Execute(slot.SlotIndex);
        // Handled so the click routes no further up the tile.
        e.Handled = true;
    }

    private void TileSettingsBtn_Click(object sender, RoutedEventArgs e)
    {
        // Handled so the click does not also select the tile into preview.
        e.Handled = true;
        // A settings button without a slot context still marks the click handled.
        if ((sender as FrameworkElement)?.DataContext is InputSlot slot)
            OpenInputSettings(slot, "tile");
    }

    /// <summary>
    /// The preview slot may be null; OpenInputSettings returns for that.
    /// </summary>
    private void PreviewSettingsBtn_Click(object sender, RoutedEventArgs e) =>
        OpenInputSettings(((MainViewModel)DataContext).PreviewSlot, "preview panel");

    private void DisplaySettingsBtn_Click(object sender, RoutedEventArgs e) =>
        OpenInputSettings(((MainViewModel)DataContext).LiveSlot, "display panel");

    /// <summary>
    /// Opens the input settings dialog over this window for one slot. OK has written the slot, so
    /// the panels showing it are re-rendered; Cancel leaves everything as it was.
    /// </summary>
    private void OpenInputSettings(InputSlot? slot, string via)
    {
        // Empty or unoccupied slots open no dialog.
        if (slot is null || !slot.IsOccupied) return;
        var vm = (MainViewModel)DataContext;
        Trace.WriteLine($"[OPEN] Input settings REQUESTED: slot={slot.SlotIndex + 1} via {via}");
        // The dialog also gets the view model's eco-mode flag.
        var dialog = new InputSettingsDialog(slot, vm.IsEcoMode) { Owner = this };
        // Only an OK result re-renders the slot; any other result leaves the view model untouched.
        if (dialog.ShowDialog() == true)
            vm.RefreshSlot(slot);
    }


    /// <summary>
    /// Opens the add-input popup; each entry below closes it first.
    /// </summary>
    private void AddButton_Click(object sender, RoutedEventArgs e)
        => AddPopup.IsOpen = true;

    /// <summary>
    /// Adds one or more media files as inputs.
    /// </summary>
    private void PopupFile_Click(object sender, RoutedEventArgs e)
    {
        // Closed before the cap check, so the popup is gone even when the cap toast shows.
        AddPopup.IsOpen = false;
        var vm = (MainViewModel)DataContext;
        // At the input cap no dialog opens; the toast is the only result.
        if (vm.IsAtInputCap) { ShowInputCapToast(); return; }
        // The first filter entry joins every extension from the typed entries after it, so it is
        // the default view.
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title       = "Add input",
            Multiselect = true,
            Filter      =
                "All supported|*.jpg;*.jpeg;*.png;*.gif;*.webp;*.bmp;*.heic;*.heif;*.mp4;*.mov;*.avi;*.mkv;*.wmv;*.m4v;*.mp3;*.wav;*.m4a;*.aac;*.wma;*.flac;*.pptx;*.pptm;*.ppsx;*.ppsm;*.potx;*.potm;*.ppt;*.pps;*.pdf|" +
                "Images|*.jpg;*.jpeg;*.png;*.gif;*.webp;*.bmp;*.heic;*.heif|" +
                "Videos|*.mp4;*.mov;*.avi;*.mkv;*.wmv;*.m4v|" +
                "Audio|*.mp3;*.wav;*.m4a;*.aac;*.wma;*.flac|" +
                "Presentations|*.pptx;*.pptm;*.ppsx;*.ppsm;*.potx;*.potm;*.ppt;*.pps|PDF|*.pdf",
        };
        // All chosen files go to the view model in one call.
        if (dlg.ShowDialog() == true)
            vm.ImportMultipleFiles(dlg.FileNames);
    }

    /// <summary>
    /// Adds a folder as a single image-folder input.
    /// </summary>
    private void PopupFolder_Click(object sender, RoutedEventArgs e)
    {
        AddPopup.IsOpen = false;
        var vm = (MainViewModel)DataContext;
        if (vm.IsAtInputCap) { ShowInputCapToast(); return; }
        // OpenFolderDialog returns one folder, so exactly one input is requested.
        var dlg = new Microsoft.Win32.OpenFolderDialog { Title = "Select image folder" };
        if (dlg.ShowDialog() == true)
            vm.AddInputCommand.Execute(new AddInputArgs(dlg.FolderName, InputType.ImageFolder));
    }

    /// <summary>
    /// Adds a solid-colour input built in the colour and monogram dialog.
    /// </summary>
    private void PopupColour_Click(object sender, RoutedEventArgs e)
    {
        AddPopup.IsOpen = false;
        var vm = (MainViewModel)DataContext;
        if (vm.IsAtInputCap) { ShowInputCapToast(); return; }
        var dlg = new ColourMonogramDialog { Owner = this };
        if (dlg.ShowDialog() == true)
            vm.AddSolidColourCommand.Execute(
                new AddColourArgs(dlg.SelectedHex, dlg.MonogramLines, dlg.DesignCanvas));
    }

    /// <summary>
    /// Adds a web-browser input; no dialog opens here.
    /// </summary>
    private void PopupWebBrowser_Click(object sender, RoutedEventArgs e)
    {
        AddPopup.IsOpen = false;
        var vm = (MainViewModel)DataContext;
        if (vm.IsAtInputCap) { ShowInputCapToast(); return; }
        // The command receives null as its parameter.
        vm.AddWebBrowserInputCommand.Execute(null);
    }

    /// <summary>
    /// Adds a camera input chosen in the camera picker.
    /// </summary>
    private void PopupCamera_Click(object sender, RoutedEventArgs e)
    {
        AddPopup.IsOpen = false;
        var clickSw = Stopwatch.StartNew();
        Trace.WriteLine("[OPEN] Camera picker REQUESTED");
        var vm = (MainViewModel)DataContext;
        // At the cap the picker never opens.
        if (vm.IsAtInputCap) { ShowInputCapToast(); return; }
        var dialog = new CameraPickerDialog { Owner = this };
        var confirmed = dialog.ShowDialog() == true;
        // Cancel or a missing device creates no slot.
        if (!confirmed || dialog.SelectedDevice is not { } device) { Trace.WriteLine("[CAMERA] Add cancelled — no slot created"); return; }
        // The picker already holds the opened device as HandedOverHandle —
        // the slot adopts it rather than reopening the device.
        var audio = dialog.SelectedAudio;
        // Same argument shape as the reconnect path, with "no audio" passed as nulls.
        vm.AddCameraInputCommand.Execute(new AddCameraArgs(
            device.DevicePath, device.Backend, device.Name, dialog.HandedOverHandle,
            audio.IsNoAudio ? null : audio.Id, audio.IsNoAudio ? null : audio.Name));

        DecideThirdCameraToast();
    }

    /// <summary>
    /// Opens the rename popup under the given element, editing the slot's current name.
    /// </summary>
    private void ShowRenamePopup(FrameworkElement anchor, InputSlot slot)
    {
        // CommitRename and the Escape path read and clear this field.
        _renamingSlot = slot;
        RenameBox.Text = slot.DisplayName;
        RenamePopup.PlacementTarget = anchor;
        RenamePopup.Placement       = PlacementMode.Bottom;
        RenamePopup.IsOpen          = true;
        // Focus first, then select all, so typing replaces the whole old name.
        RenameBox.Focus();
        RenameBox.SelectAll();
    }

    /// <summary>
    /// Writes the trimmed name back to the slot. Empty or unchanged names are dropped, and in every
    /// case the popup closes and the slot is forgotten.
    /// </summary>
    private void CommitRename()
    {
        // Calls with no slot being renamed are no-ops; this covers a LostFocus arriving after
        // Enter has already committed.
        if (_renamingSlot is null) return;
        // Whitespace-only input trims to empty and is ignored.
        var name = RenameBox.Text.Trim();
        if (!string.IsNullOrEmpty(name) && name != _renamingSlot.DisplayName)
        {
            _renamingSlot.DisplayName = name;
            ((MainViewModel)DataContext).RefreshSlot(_renamingSlot);
        }
        RenamePopup.IsOpen = false;
        _renamingSlot = null;
    }

    /// <summary>
    /// Renames the tile's slot with the popup anchored under the pen button.
    /// </summary>
    private void TilePenBtn_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is InputSlot slot)
            ShowRenamePopup((FrameworkElement)sender, slot);
        // Handled whether or not a slot was found.
        e.Handled = true;
    }

    /// <summary>
    /// Renames the preview slot, anchored under the preview rename button.
    /// </summary>
    private void PreviewRenameBtn_Click(object sender, RoutedEventArgs e)
    {
        var slot = ((MainViewModel)DataContext).PreviewSlot;
        if (slot is not null) ShowRenamePopup(PreviewRenameBtn, slot);
        e.Handled = true;
    }

    /// <summary>
    /// Renames the live slot, anchored under the display rename button.
    /// </summary>
    private void DisplayRenameBtn_Click(object sender, RoutedEventArgs e)
    {
        var slot = ((MainViewModel)DataContext).LiveSlot;
        if (slot is not null) ShowRenamePopup(DisplayRenameBtn, slot);
        e.Handled = true;
    }

    // The preview panel's playback buttons act on the preview slot through the view model's
    // slot commands; nothing they do reaches the output.
    private void PreviewRestartBtn_Click(object sender, RoutedEventArgs e)
    {
        var vm = (MainViewModel)DataContext;
        // Each playback button passes the preview slot's index; with no preview slot nothing
        // happens.
        if (vm.PreviewSlot is { } slot) vm.RestartSlideCommand.Execute(slot.SlotIndex);
    }

    private void PreviewPrevBtn_Click(object sender, RoutedEventArgs e)
    {
        var vm = (MainViewModel)DataContext;
        if (vm.PreviewSlot is { } slot) vm.PrevSlideCommand.Execute(slot.SlotIndex);
    }

    private void PreviewNextBtn_Click(object sender, RoutedEventArgs e)
    {
        var vm = (MainViewModel)DataContext;
        if (vm.PreviewSlot is { } slot) vm.NextSlideCommand.Execute(slot.SlotIndex);
    }

    /// <summary>
    /// Shared by the slide and the folder auto-advance buttons; the command tells the two apart by
    /// the slot's type, and the sender only names the button in the trace.
    /// </summary>
    private void PreviewAutoAdvanceBtn_Click(object sender, RoutedEventArgs e)
    {
        var vm = (MainViewModel)DataContext;
        if (vm.PreviewSlot is not { } slot) return;
        // Tells the two shared buttons apart by reference; any other sender is logged as "slide".
        string mode = ReferenceEquals(sender, PreviewFolderAutoAdvanceBtn) ? "folder" : "slide";
        // Logs the state before the toggle, so was=true means auto-advance is being turned off.
        Trace.WriteLine($"[PREVIEW] Auto-advance ({mode}) toggled: slot={slot.SlotIndex + 1}, was={slot.IsAutoAdvancing}");
        vm.ToggleAutoAdvanceCommand.Execute(slot.SlotIndex);
    }

    /// <summary>Sets the preview slot's picture as the desktop background (the wallpaper dialog).</summary>
    private void PreviewBackgroundBtn_Click(object sender, RoutedEventArgs e)
    {
        var vm = (MainViewModel)DataContext;
        // The preview slot is passed as is, null included.
        vm.OpenWallpaperDialogCommand.Execute(vm.PreviewSlot);
    }

    /// <summary>
    /// Enter commits the name; Escape closes the popup and forgets the slot without writing
    /// anything.
    /// </summary>
    private void RenameBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)  { CommitRename(); e.Handled = true; }
        if (e.Key == Key.Escape) { RenamePopup.IsOpen = false; _renamingSlot = null; e.Handled = true; }
    }

    /// <summary>
    /// Leaving the box also commits, so clicking away keeps the edit.
    /// </summary>
    private void RenameBox_LostFocus(object sender, RoutedEventArgs e) => CommitRename();

    /// <summary>
    /// True when obj or any visual ancestor is of type T; the walk starts at obj itself and stops
    /// at the tree root.
    /// </summary>
    private static bool IsDescendantOf<T>(DependencyObject obj) where T : DependencyObject
    {
        while (obj != null) { if (obj is T) return true; obj = VisualTreeHelper.GetParent(obj); }
        return false;
    }

    // ------------------------------------------------------------------ ApplyPanelSizes

    // Full heights of the chrome rows the vertical stages shrink on a small screen (the rows start
    // at these: _titleBarH, _headerRowH, _badgeRowH, _inputsRowH).
    private const double TitleFull = 44d;
    /// <summary>
    /// Full height of the preview and display panel headers; it is also used as the expand buttons'
    /// size when they are clamped.
    /// </summary>
    private const double HeaderFull = 32d;
    /// <summary>
    /// Full badge row height, also the lower bound of the timer font size.
    /// </summary>
    private const double BadgeFull = 24d;
    /// <summary>
    /// Full height of the tile strip's label row, drained to 0 by stage 2.
    /// </summary>
    private const double LabelRowFull = 22d;
    // The display column's share beside the preview's 1, the live-frame stroke width, and the
    // drop bar's gap from a tile.
    private const double DisplayColumnShare = 1.5d;

    /// <summary>
    /// The slot being renamed; null when the rename popup is not in use.
    /// </summary>
    private InputSlot? _renamingSlot;
    /// <summary>
    /// Counts every ApplyPanelSizes call, suppressed ones included, for the trace.
    /// </summary>
    private int _applyPanelSizesEntries;
    /// <summary>
    /// Counts only the calls that got past both suppression checks.
    /// </summary>
    private int _applyPanelSizesComputed;
    /// <summary>
    /// Set only around the UpdateLayout call, so size changes raised inside it return early.
    /// </summary>
    private bool _applyPanelSizesReentry;
    /// <summary>
    /// Small-screen flag of the last completed pass, part of the unchanged-inputs check.
    /// </summary>
    private bool _lastAppliedSmall;
    /// <summary>The window height at which no stage has to give anything (see VerticalFullFloor).</summary>
    private double _verticalFullFloorH;

    /// <summary>
    /// Scales the timer and speaker-notes fonts of both panels to their body heights and each
    /// slot's percentages.
    /// </summary>
    internal void RefreshTimerFontSizes()
    {
        if (DataContext is not MainViewModel vm) return;
        // Skipped while the body has no height yet, so fonts are never set from a zero size.
        if (ProgramBody.ActualHeight > 0)
        {
            // With no live slot the timer uses 20%.
            double liveTimerPct = vm.LiveSlot?.TimerFontSizePercent ?? 20.0;
            // Font size = live container height × slot's timer font size %
            var mainTimerFontSize = Math.Max(BadgeFull, ProgramBody.ActualHeight * liveTimerPct / 100.0);
            // Example: a 400-high body at 20% gives 80 px; a 100-high body gives 20, raised to the
            // 24 floor.
            DisplayTimerOverlay.FontSize = mainTimerFontSize;
            Trace.WriteLine(
                $"[TIMER] Timer rendering on target: target=display panel, " +
                $"container={ProgramBody.ActualWidth:F0}×{ProgramBody.ActualHeight:F0}, " +
                $"fontSizePercent={liveTimerPct:F1}%, computedFontSize={mainTimerFontSize:F1}px");

            double liveNotesPct = vm.LiveSlot?.SpeakerNotesFontSizePercent ?? 5.0;
            // Notes default to 5% with an 8 px floor; a 400-high body gives 20 px.
            double liveNotesFontPx = Math.Max(8.0, ProgramBody.ActualHeight * liveNotesPct / 100.0);
            DisplaySpeakerNotesOverlay.FontSize = liveNotesFontPx;
        }
        if (PreviewBody.ActualHeight > 0)
        {
            double previewTimerPct = vm.PreviewSlot?.TimerFontSizePercent ?? 20.0;
            // Same sizing for the preview body, from the preview slot's percentages.
            double previewFontSize = Math.Max(BadgeFull, PreviewBody.ActualHeight * previewTimerPct / 100.0);
            PreviewTimerOverlay.FontSize = previewFontSize;
            Trace.WriteLine(
                $"[TIMER] Timer rendering on target: target=preview panel, " +
                $"container={PreviewBody.ActualWidth:F0}×{PreviewBody.ActualHeight:F0}, " +
                $"fontSizePercent={previewTimerPct:F1}%, computedFontSize={previewFontSize:F1}px");

            double previewNotesPct = vm.PreviewSlot?.SpeakerNotesFontSizePercent ?? 5.0;
            double previewNotesFontPx = Math.Max(8.0, PreviewBody.ActualHeight * previewNotesPct / 100.0);
            PreviewSpeakerNotesOverlay.FontSize = previewNotesFontPx;
        }
    }

    /// <summary>
    /// The narrower of the panel area and the main body grid, so panels are sized to the space both
    /// allow.
    /// </summary>
    private double EffectivePanelAreaWidth =>
        Math.Min(PanelArea.ActualWidth, MainBodyGrid.ActualWidth);

    /// <summary>
    /// Both size changes run the same pass; the unchanged-inputs check stops it when nothing
    /// relevant moved.
    /// </summary>
    private void PanelArea_SizeChanged(object sender, SizeChangedEventArgs e) => ApplyPanelSizes();
    private void Window_SizeChanged(object sender, SizeChangedEventArgs e) => ApplyPanelSizes();

    /// <summary>
    /// Public entry; force skips the unchanged-inputs check but not the re-entry guard.
    /// </summary>
    internal void ApplyPanelSizes(bool force = false) => ApplyPanelSizes(EffectivePanelAreaWidth, PanelArea.ActualHeight, force);

    /// <summary>
    /// Computes and writes both panel sizes for width w and height h. Widths come from a 1 : 1.5
    /// column split with a preview floor, heights from the audience aspect ratio after the vertical
    /// stages have shrunk chrome rows.
    /// </summary>
    private void ApplyPanelSizes(double w, double h, bool force = false)
    {
        const double TransitionW   = 110;
        const double PanelPad      = 12;
        const double PreviewFloorW = 470;
        const double PreviewCardW  = 482;
        const double DisplayCardW  = 575;
        const double DisplayFloorW = 560;
        const double MinGutter     = 2;

        // Counted before any check, so the trace shows how many calls were suppressed.
        _applyPanelSizesEntries++;
        // UpdateLayout below re-raises SizeChanged while this pass is still running.
        if (_applyPanelSizesReentry)
        {
            Trace.WriteLine($"[LAYOUT] ApplyPanelSizes SUPPRESSED (re-entrant from UpdateLayout) " +
                            $"entries={_applyPanelSizesEntries} computed={_applyPanelSizesComputed}");
            return;
        }

        // Without a MainViewModel the panels use 16:9.
        double ratio = (DataContext as MainViewModel)?.AudienceAspectRatio ?? 16.0 / 9.0;
        double barH  = DisplayControlBar.ActualHeight;
        double rowH  = DisplayControlsRow.ActualHeight;
        bool   small = SmallScreenApp;
        // Every input the pass depends on is compared; the _lastApplied values are written only at
        // the end of a pass that reached the sizing, so an early return below leaves the next call
        // to recompute.
        if (!force && w == _lastAppliedW && h == _lastAppliedH && ratio == _lastAppliedRatio
            && barH == _lastAppliedBarH && rowH == _lastAppliedRowH && small == _lastAppliedSmall)
        {
            Trace.WriteLine($"[LAYOUT] ApplyPanelSizes SUPPRESSED (inputs unchanged: {w:F0}×{h:F0} ratio={ratio:F4}) " +
                            $"entries={_applyPanelSizesEntries} computed={_applyPanelSizesComputed}");
            return;
        }
        _applyPanelSizesComputed++;
        Trace.WriteLine($"[LAYOUT] ApplyPanelSizes: audienceAspect={ratio:F4} (source: MainViewModel.AudienceAspectRatio) " +
                        $"w={w:F0} (PanelArea={PanelArea.ActualWidth:F0}, MainBodyGrid={MainBodyGrid.ActualWidth:F0}) h={h:F0} " +
                        $"force={force} entries={_applyPanelSizesEntries} computed={_applyPanelSizesComputed}");

        // Horizontal split: preview takes 1 share, display 1.5 shares.
        double available      = w - TransitionW - 4;
        // Example: w=1400 gives available 1286, preview column 1286/2.5−12 = 502.4 and display
        // 1286×1.5/2.5−12 = 759.6.
        double previewColumn  = available / 2.5 - PanelPad;
        // When the preview column would fall under 470 it is held there and the display takes what
        // is left: at w=1200, available 1086, preview 470 and display 1086−482−12 = 592.
        bool   previewAtFloor = previewColumn < PreviewFloorW;
        double previewMaxW    = previewAtFloor ? PreviewFloorW : previewColumn;
        double displayMaxW    = previewAtFloor
            ? available - PreviewCardW - PanelPad
            : available * DisplayColumnShare / 2.5 - PanelPad;
        // Too narrow for either panel: nothing is written this pass.
        if (previewMaxW <= 0 || displayMaxW <= 0) return;
        Trace.WriteLine($"[LAYOUT] Column weights: previewMaxW={previewMaxW + PanelPad:F0} displayMaxW={displayMaxW + PanelPad:F0} " +
                        $"colRatio={displayMaxW / previewMaxW:F3}");

        // Vertical ladder: how far the display panel falls short of its floor height,
        // and how much each stage of chrome gives up to cover it.
        double rootH       = RootGrid.ActualHeight;
        double titleMin    = TitleBarMinimumHeight();
        double headerMin   = PanelHeaderMinimumHeight();
        double fixedRowH   = 65;
        // Height left for the display panel after the full title bar, the bar and row heights and
        // fixed allowances are taken from the root height.
        double slack       = rootH - TitleFull - 170 - fixedRowH - barH - rowH;
        // Floor height for the display panel at the audience ratio; 560 at 16:9 gives 315.
        double floorPanelH = DisplayFloorW / ratio;
        double titleGive   = TitleFull - titleMin;
        double headerGive  = HeaderFull - headerMin;
        double tileHeaderMin  = TileHeaderMinimumHeight();
        double tileHeaderGive = TileBands.HeaderFull - tileHeaderMin;
        // Stage 1 can give the title, panel-header and tile-header heights down to their measured
        // minimums.
        double stage1Give  = titleGive + headerGive + tileHeaderGive;
        double stage2Give  = 46;
        // Zero while the root grid has no height, so a pass before first layout shrinks nothing.
        double deficit     = rootH > 0 ? Math.Max(0, floorPanelH - slack) : 0;
        // Window height at which no stage needs to give; read only by TraceVerticalLadder.
        _verticalFullFloorH = 214 + fixedRowH + barH + rowH + floorPanelH;
        // Stages run only in small-screen mode; elsewhere every row keeps its full height.
        if (!SmallScreenApp) deficit = 0;

        bool   stage1 = deficit > 0;
        bool   stage2 = deficit > stage1Give;
        // Fraction of stage 1 used, 0 to 1; a zero give gives 0 and avoids dividing by zero.
        double t1 = stage1Give > 0 ? Math.Min(1, deficit / stage1Give) : 0;
        double titleH  = TitleFull - titleGive * t1;
        double headerH = HeaderFull - headerGive * t1;
        // Stage 2 takes only what stage 1 could not. Example: stage1Give 20 and deficit 30 give
        // t1=1 and t2 = 10/46 ≈ 0.22, so the badge drops from 24 to about 18.8.
        double t2 = stage2Give > 0 ? Math.Min(1, Math.Max(0, deficit - stage1Give) / stage2Give) : 0;
        double badgeH    = BadgeFull * (1 - t2);
        // Badges and the label row drain proportionally and reach 0 when t2 is 1.
        double labelRowH = LabelRowFull * (1 - t2);

        double gapGive   = 4;
        double thumbGive = 19;
        double padGive   = 6;
        double stage3Give = gapGive + thumbGive + padGive;
        // Stage 3 starts only once stages 1 and 2 are fully spent, and can give 29 more.
        bool   stage3 = deficit > stage1Give + stage2Give;
        double t3 = stage3Give > 0 ? Math.Min(1, Math.Max(0, deficit - stage1Give - stage2Give) / stage3Give) : 0;
        // The tile header shrinks with stage 1, its thumbnail, slide band and gap with stage 3.
        double tileHeaderH = TileBands.HeaderFull - tileHeaderGive * t1;
        double thumbH      = TileBands.ThumbFull - thumbGive * t3;
        double captionH    = TileBands.SlideFull - 4 * t3;
        double spacerH     = TileBands.SlideGapFull - 2 * t3;
        // The fixed BadgeFull term stands for the tile's controls band, which ApplyVerticalStages
        // writes as ControlsFull.
        double tileH       = tileHeaderH + thumbH + BadgeFull + captionH + spacerH;
        // Row height is the tile plus a 6 gap that stage 3 reduces by up to 4.
        double tileRowH    = tileH + 6 - gapGive * t3;
        // Written before the panel sizes so the header and badge heights used below match the rows
        // on screen.
        bool reapply = ApplyVerticalStages(stage1, stage2, stage3, titleH, headerH, badgeH, labelRowH,
                                           tileRowH, tileHeaderH, thumbH, captionH, spacerH, deficit);

        // Header and badge heights taken from each panel's height, plus 2.
        double panelChromeH = badgeH + headerH + 2;
        double previewMaxH  = h - panelChromeH;
        // The display panel also loses its control bar, the controls row and 7 more.
        double displayMaxH  = h - panelChromeH - 4 - 3 - barH - rowH;
        // No height left for a panel: nothing is written this pass.
        if (previewMaxH <= 0 || displayMaxH <= 0) return;

        // Each panel fits its column box at the audience ratio, limited by whichever of width or
        // height runs out first.
        double previewH = Math.Min(previewMaxH, previewMaxW / ratio);
        double previewW = previewH * ratio;
        double displayH = Math.Min(displayMaxH, displayMaxW / ratio);
        double displayW = displayH * ratio;
        // The display panel stays at least 1.1× the preview panel.
        double previewCap = Math.Max(displayW / 1.1, Math.Min(PreviewFloorW, displayW));
        if (previewW > previewCap)
        {
            previewW = previewCap;
            // Height follows the capped width to keep the aspect ratio.
            previewH = previewW / ratio;
        }
        Trace.WriteLine($"[LAYOUT] Panel sized: preview  col={previewMaxW:F0}×{previewMaxH:F0} " +
                        $"→ panel={previewW:F0}×{previewH:F0} " +
                        $"leftover=({previewMaxW - previewW:F0}h, {previewMaxH - previewH:F0}v)");
        Trace.WriteLine($"[LAYOUT] Panel sized: display  col={displayMaxW:F0}×{displayMaxH:F0} " +
                        $"→ panel={displayW:F0}×{displayH:F0} " +
                        $"leftover=({displayMaxW - displayW:F0}h, {displayMaxH - displayH:F0}v)");
        Trace.WriteLine($"[LAYOUT] Panel ratio: display/preview={(displayW + PanelPad) / (previewW + PanelPad):F3} (min 1.10 required)");

        // Recorded only after a full computation, for the unchanged-inputs check.
        _lastAppliedW      = w;
        _lastAppliedH      = h;
        _lastAppliedRatio  = ratio;
        _lastAppliedBarH   = barH;
        _lastAppliedRowH   = rowH;
        _lastAppliedSmall  = small;

        // Publishes the display panel size to the view model.
        if (DataContext is MainViewModel vm)
        {
            vm.DisplayPanelActualWidth  = displayW;
            vm.DisplayPanelActualHeight = displayH;
        }

        // A unit is never narrower than its control card: a 400-wide preview panel plus 12 still
        // takes a 482-wide unit.
        double previewUnitW  = Math.Max(previewW + PanelPad, PreviewCardW);
        double displayUnitW  = Math.Max(displayW + PanelPad, DisplayCardW);
        // True when the card, not the panel, sets the unit's width.
        bool   previewByCard = previewUnitW > previewW + PanelPad;
        bool   displayByCard = displayUnitW > displayW + PanelPad;
        Trace.WriteLine($"[LAYOUT] Unit width: preview panel={previewW + PanelPad:F0} card={PreviewCardW:F0} " +
                        $"→ unit={previewUnitW:F0} governedBy={(previewByCard ? "CARD" : "PANEL")}; " +
                        $"display panel={displayW + PanelPad:F0} card={DisplayCardW:F0} " +
                        $"→ unit={displayUnitW:F0} governedBy={(displayByCard ? "CARD" : "PANEL")}");

        // Unit widths go on the groups; the panel widths go on the bodies and borders.
        PreviewPanelGroup.Width  = previewUnitW;
        PreviewBody.Height       = previewH;
        PreviewBody.Width        = previewW;
        DisplayPanelUnit.Width   = displayUnitW;
        ProgramBody.Height       = displayH;
        ProgramBody.Width        = displayW;
        PreviewPanelBorder.Width = previewW;
        DisplayPanelBorder.Width = displayW;

        Trace.WriteLine($"[LAYOUT] Control bar heights: display={DisplayControlBar.ActualHeight:F0}px " +
                        $"preview={PreviewControlBar.ActualHeight:F0}px (both must be constant across input types)");
        Trace.WriteLine($"[PREVIEW] Control bar sized: barH={PreviewControlBar.ActualHeight:F0} " +
                        $"(outside panel border — previewBodyH={previewH:F0} unchanged, " +
                        $"displayBodyH={displayH:F0} unchanged, transition col=110px fixed)");

        // Keep the expand buttons inside their panels; unplaced ones go top-right.
        if (ExpandBtn is not null)
        {
            double left = Canvas.GetLeft(ExpandBtn);
            bool unplaced = double.IsNaN(left);
            Canvas.SetLeft(ExpandBtn, unplaced ? displayW - HeaderFull - PanelPad : Math.Max(0, Math.Min(left, displayW - HeaderFull)));
            double top = Canvas.GetTop(ExpandBtn);
            Canvas.SetTop(ExpandBtn, unplaced ? PanelPad : Math.Max(0, Math.Min(top, displayH - HeaderFull)));
        }
        if (PreviewExpandBtn is not null)
        {
            double left = Canvas.GetLeft(PreviewExpandBtn);
            bool unplaced = double.IsNaN(left);
            Canvas.SetLeft(PreviewExpandBtn, unplaced ? previewW - HeaderFull - PanelPad : Math.Max(0, Math.Min(left, previewW - HeaderFull)));
            double top = Canvas.GetTop(PreviewExpandBtn);
            Canvas.SetTop(PreviewExpandBtn, unplaced ? PanelPad : Math.Max(0, Math.Min(top, previewH - HeaderFull)));
        }

        // The preview unit, the fixed 110 transition column and the display unit make up the
        // group.
        double groupW = previewUnitW + TransitionW + displayUnitW;
        // Equal side gutters, never under 2. Example: w=1400 with units 515 and 772 gives group
        // 1397 and gutter 2 rather than 1.5.
        double gutter = Math.Max(MinGutter, (w - groupW) / 2);
        Trace.WriteLine($"[LAYOUT] Panel group: windowW={w:F0}, preview={previewUnitW:F0}, transition=110, " +
                        $"display={displayUnitW:F0}, groupW={groupW:F0}, leftPad={gutter:F0}, rightPad={gutter:F0}");
        Trace.WriteLine($"[LAYOUT] Side margins: windowW={w:F0}, groupW={groupW:F0}, leftMargin={gutter:F0}, rightMargin={gutter:F0} (min={MinGutter:F0})");
        // A gutter within 0.5 of its floor means the width now comes out of the panels.
        bool atFloor = gutter <= 2.5;
        Trace.WriteLine($"[LAYOUT] Gutter collapse: gutter={gutter:F1} floor={MinGutter:F0} " +
                        $"atFloor={atFloor} panelsGovernedBy={(atFloor ? "WIDTH (panels now shrinking)" : "HEIGHT (gutters still absorbing)")}");

        // Guards the nested SizeChanged calls that UpdateLayout raises; the finally block clears
        // the flag even if layout throws.
        _applyPanelSizesReentry = true;
        try
        {
            UpdateLayout();
        }
        finally
        {
            _applyPanelSizesReentry = false;
        }

        // Changed chrome heights only take effect after layout, so one more forced pass runs at
        // Loaded priority with the settled sizes.
        if (reapply)
            Dispatcher.BeginInvoke(new Action(() => ApplyPanelSizes(true)), DispatcherPriority.Loaded);

        // The display frame outline is told whether the card sets the display unit's width.
        UpdateDisplayFrameOutline(displayByCard);
        TraceHorizontalLadder(w, previewUnitW, displayUnitW, groupW, gutter, MinGutter, previewByCard, displayByCard);
        TraceVerticalLadder(h, ratio, previewW, previewH, displayW, displayH, PreviewFloorW, DisplayFloorW);
    }

    /// <summary>
    /// Applies the vertical ladder's heights: stage 1 shrinks the title bar, the panel headers and
    /// the tile headers, stage 2 the panel badges and the tile-strip label row, stage 3 the tile's
    /// thumbnail, slide band and gaps. Returns true when any height changed, since those settle only
    /// after layout and the caller then runs one more pass.
    /// </summary>
    private bool ApplyVerticalStages(bool stage1, bool stage2, bool stage3, double titleH, double headerH,
        double badgeH, double labelRowH, double tileRowH, double tileHeaderH, double thumbH,
        double captionH, double spacerH, double deficit)
    {
        // Writes each stage's heights and reports whether any stored row height moved.
        bool changed = false;
        // The title bar goes first so the window caption height can follow it in the same pass.
        if (ApplyChromeHeight(ref _titleBarH, titleH, TitlebarGrid))
        {
            changed = true;
            // The caption band that drags the window follows the title bar's height.
            if (WindowChrome.GetWindowChrome(this) is { } chrome)
                chrome.CaptionHeight = _titleBarH;
        }
        // The non-short-circuit |= makes every row apply even after an earlier one reported a
        // change.
        changed |= ApplyChromeHeight(ref _headerRowH, headerH, PreviewHeaderGrid, DisplayHeaderGrid);
        changed |= ApplyChromeHeight(ref _badgeRowH, badgeH, PreviewBadge, DisplayBadge);
        changed |= ApplyChromeHeight(ref _inputsRowH, labelRowH, TileStripLabelRow);
        // The tile's controls band never shrinks.
        changed |= Tile.Set(tileRowH, tileHeaderH, thumbH, TileBands.ControlsFull, captionH, spacerH);
        if (changed)
            Trace.WriteLine($"[LAYOUT] Vertical stages: deficit={deficit:F1} stage1={stage1} stage2={stage2} stage3={stage3} → " +
                            $"title={titleH:F1} header={headerH:F1} badge={badgeH:F1} labelRow={labelRowH:F1} " +
                            $"tileRow={tileRowH:F1} (header={tileHeaderH:F1} thumb={thumbH:F1} slide={captionH:F1} gap={spacerH:F1})");
        return changed;
    }

    /// <summary>Sets a chrome row's height on its elements; true when the row's height moved.</summary>
    private static bool ApplyChromeHeight(ref double current, double value, params FrameworkElement[] elements)
    {
        // Writes the height to each element that is unset (NaN) or differs by at least 0.01, even
        // when the stored row value has not moved.
        foreach (var element in elements)
        {
            if (double.IsNaN(element.Height) || Math.Abs(element.Height - value) >= 0.01)
                element.Height = value;
        }
        // The return value follows only the stored row value, so element-only corrections do not
        // trigger another pass.
        if (Math.Abs(current - value) < 0.01) return false;
        current = value;
        return true;
    }

    /// <summary>The title bar can give up height down to its tallest control.</summary>
    private double TitleBarMinimumHeight()
    {
        // If measuring finds nothing, the minimum is 0 and the whole 44 can be given.
        double tallest = 0;
        MeasureMaxChildHeight(TitlebarGrid, ref tallest);
        // Capped at TitleFull so the give is never negative.
        return Math.Min(TitleFull, tallest);
    }

    /// <summary>The panel headers can give up height down to their tallest control.</summary>
    private double PanelHeaderMinimumHeight()
    {
        // One minimum covers both panel headers, so both shrink to the taller of the two.
        double tallest = 0;
        MeasureMaxChildHeight(PreviewHeaderGrid, ref tallest);
        MeasureMaxChildHeight(DisplayHeaderGrid, ref tallest);
        return Math.Min(HeaderFull, tallest);
    }

    /// <summary>
    /// A tile's header holds its name and its rename and settings buttons, and can give up height
    /// down to the tallest button the tiles show. With no tile laid out there is nothing to
    /// measure, and the header keeps its full height.
    /// </summary>
    private double TileHeaderMinimumHeight()
    {
        // Depth-first walk of the tile scroll viewer's visual tree using an explicit stack.
        double tallest = 0;
        var pending = new Stack<DependencyObject>();
        pending.Push(TileScrollViewer);
        while (pending.Count > 0)
        {
            var node = pending.Pop();
            // A tile's buttons carry its slot; the scroll viewer's own repeat buttons do not.
            if (node is ButtonBase button)
            {
                // Only buttons whose context is a slot count; an explicit Height wins over the
                // measured desired height.
                if (button.DataContext is InputSlot)
                    tallest = Math.Max(tallest, double.IsNaN(button.Height) ? button.DesiredSize.Height : button.Height);
                // A button's own visual children are not searched.
                continue;
            }
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++)
                pending.Push(VisualTreeHelper.GetChild(node, i));
        }
        // Capped at the full header height; with no slot buttons found the header keeps its full
        // height.
        return tallest > 0 ? Math.Min(TileBands.HeaderFull, tallest) : TileBands.HeaderFull;
    }

    /// <summary>
    /// Names the horizontal rung the layout stands on: the side gutters absorbing the width, the
    /// panels shrinking once the gutters are at their floor, or the control cards holding the units
    /// at their width.
    /// </summary>
    private static void TraceHorizontalLadder(double w, double previewUnitW, double displayUnitW, double groupW,
        double gutter, double minGutter, bool previewByCard, bool displayByCard)
    {
        // Gutters more than 0.5 over their floor count as rung 1; otherwise rung 3 if either card
        // sets its unit's width, else rung 2.
        string rung = gutter > minGutter + 0.5
            ? "1 · gutters absorb"
            : previewByCard || displayByCard
                ? $"3 · cards hold ({(previewByCard ? "preview" : "")}{(previewByCard && displayByCard ? "+" : "")}{(displayByCard ? "display" : "")})"
                : "2 · panels shrink";
        // Reports how far the group is wider than the window, which happens when the cards hold
        // the units wider than the window allows.
        string overflow = groupW > w ? $", group overflows the window by {groupW - w:F0}" : "";
        Trace.WriteLine($"[LADDER] Horizontal rung {rung}: window={w:F0} preview unit={previewUnitW:F0} " +
                        $"transition=110 display unit={displayUnitW:F0} group={groupW:F0} gutter={gutter:F1}{overflow}");
    }

    /// <summary>
    /// Names the vertical rung: the panels against their floors at the audience ratio, and the
    /// chrome heights the stages left.
    /// </summary>
    private void TraceVerticalLadder(double h, double ratio, double previewW, double previewH, double displayW,
        double displayH, double previewFloorW, double displayFloorW)
    {
        // The 0.5 margin keeps rounding from marking a panel as under its floor.
        bool displayUnderFloor = displayW < displayFloorW - 0.5;
        bool previewUnderFloor = previewW < previewFloorW - 0.5;
        // Reads the chrome heights stored by the last pass: any shrunk title, header or tile
        // header means a stage is active, and the thumbnail, then the badge decide whether it is
        // stage 3, 2 or 1.
        string rung = _titleBarH < TitleFull || _headerRowH < HeaderFull || Tile.HeaderH < TileBands.HeaderFull
            ? Tile.ThumbH < TileBands.ThumbFull ? "stage 3 (tile thumbnails shrinking)"
              : _badgeRowH < BadgeFull ? "stage 2 (badges and labels draining)" : "stage 1 (title and headers shrinking)"
            : "full (no stage gives)";
        Trace.WriteLine($"[LADDER] Vertical {rung}: panelArea h={h:F0} ratio={ratio:F4} smallScreen={SmallScreenApp} " +
                        $"display={displayW:F0}×{displayH:F0} (floor {displayFloorW:F0}×{displayFloorW / ratio:F0}{(displayUnderFloor ? ", UNDER" : "")}) " +
                        $"preview={previewW:F0}×{previewH:F0} (floor {previewFloorW:F0}{(previewUnderFloor ? ", UNDER" : "")}) " +
                        $"chrome title={_titleBarH:F1} header={_headerRowH:F1} badge={_badgeRowH:F1} labels={_inputsRowH:F1} " +
                        $"tileRow={Tile.RowH:F1} fullFloorH={_verticalFullFloorH:F0}");
    }
}
