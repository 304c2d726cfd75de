/*
 * Closes the dialog and handles its keys. Ok_Click first applies a changed camera format, then
 * copies every working value and the name to the slot, plus the editor's result for a monogram
 * slot, and sets DialogResult to true. Cancel, the close button and Escape only set DialogResult
 * to false, so the working values never reach the slot. The name is committed on OK, on losing
 * focus, on Enter in a text box and on a click outside the box; a blank name keeps the old one.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DralaFen.App.Constants;
using DralaFen.App.Models;

namespace DralaFen.App.Views;

// ── Title bar, OK / Cancel, keyboard and the name field ───

public partial class InputSettingsDialog
{
    private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        WindowDragHelper.BeginDrag(this, e);
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        System.Diagnostics.Trace.WriteLine(
            $"[TRANSFORM] Slot {_slot.SlotIndex + 1} Cancel — working values discarded");
        DialogResult = false;
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        System.Diagnostics.Trace.WriteLine(
            $"[TRANSFORM] Slot {_slot.SlotIndex + 1} Cancel — working values discarded");
        DialogResult = false;
    }

    /// <summary>Write the working state to the slot, apply a changed camera format, and close.</summary>
    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // The format step compares the selection with the slot's CameraFormatLabel and updates
        // that label itself, so it runs before anything else is written.
        ApplyCameraFormatOnOk();

        System.Diagnostics.Trace.WriteLine(
            $"[TRANSFORM] OK writing transforms: ShiftH={_workingShiftH}, ShiftV={_workingShiftV} to slot {_slot.SlotIndex + 1}");
        _slot.Zoom = _workingZoom;
        _slot.ZoomH = _workingZoomH;
        _slot.ZoomV = _workingZoomV;
        _slot.ShiftH = _workingShiftH;
        _slot.ShiftV = _workingShiftV;
        _slot.Rotate = _workingRotate;
        _slot.CropTop = _workingCropTop;
        _slot.CropBottom = _workingCropBottom;
        _slot.CropLeft = _workingCropLeft;
        _slot.CropRight = _workingCropRight;
        _slot.FitMode = _workingFitMode;
        _slot.BackgroundFillHex = _workingBackgroundFillHex;
        // The name is committed here too, because the box may still have focus.
        CommitNameField();

        if (_slot.Type == InputType.SolidColour)
        {
            // GetResult returns hex, lines, spacing and white-background, in that order.
            var result = MonogramEditor.GetResult();
            _slot.SolidColourHex = result.Item1;
            _slot.MonogramLines = result.Item2;
            _slot.MonogramSpacing = result.Item3;
            _slot.MonogramBackgroundWhite = result.Item4;
            // This stores the canvas size the editor laid the monogram lines out against.
            _slot.MonogramDesignCanvas = MonogramEditor.ReferenceCanvasSize;
            System.Diagnostics.Trace.WriteLine(
                $"[MONOGRAM] OK: wrote hex={result.Item1}, lines={result.Item2?.Count ?? 0}, " +
                $"spacing={result.Item3:F1}, bgWhite={result.Item4}, " +
                $"designCanvas={_slot.MonogramDesignCanvas.Item1}×{_slot.MonogramDesignCanvas.Item2} " +
                $"to slot {_slot.SlotIndex + 1}");
        }

        System.Diagnostics.Trace.WriteLine(
            $"[SHIFT] OK click: writing slot.ShiftH = {_workingShiftH:F1}, slot.ShiftV = {_workingShiftV:F1}");
        var media = _slot.ActiveMediaElement;
        var videoState = media != null ? $"IsPlaying={_slot.IsVideoPlaying}, Position={media.Position:g}" : "n/a";
        System.Diagnostics.Trace.WriteLine(
            $"[TRANSFORM] Slot {_slot.SlotIndex + 1} OK applied: " +
            $"Zoom={_slot.Zoom:F2}, ZoomH={_slot.ZoomH:F2}, ZoomV={_slot.ZoomV:F2}, " +
            $"ShiftH={_slot.ShiftH:F1}, ShiftV={_slot.ShiftV:F1}, Rotate={_slot.Rotate:F1}, " +
            $"video state preserved: {videoState}");
        // Setting DialogResult closes the modal window.
        DialogResult = true;
    }

    private void CommitNameField()
    {
        // A name that is empty after trimming is ignored, so the slot keeps its previous name.
        var name = NameBox.Text.Trim();
        if (!string.IsNullOrEmpty(name))
            _slot.DisplayName = name;
    }

    private void NameBox_LostFocus(object sender, RoutedEventArgs e)
    {
        CommitNameField();
    }

    /// <summary>Escape cancels; Enter leaves a text box, or otherwise acts as OK.</summary>
    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            DialogResult = false;
            return;
        }
        if (e.Key == Key.Enter)
        {
            // In any TextBox, Enter only commits the name and clears focus, so it does not also
            // act as OK. Clearing focus lets a value editor's LostFocus commit its number.
            if (Keyboard.FocusedElement is TextBox)
            {
                CommitNameField();
                Keyboard.ClearFocus();
                e.Handled = true;
                return;
            }
            Ok_Click(sender, e);
            e.Handled = true;
        }
    }

    /// <summary>A click anywhere outside the name box commits the name and drops its focus.</summary>
    private void Window_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (!NameBox.IsKeyboardFocused) return;
        // This walks up the visual tree from the clicked element; a click inside the name box
        // leaves its focus alone.
        for (var node = e.OriginalSource as DependencyObject; node != null; node = VisualTreeHelper.GetParent(node))
        {
            if (node == NameBox) return;
        }
        CommitNameField();
        Keyboard.ClearFocus();
    }
}
