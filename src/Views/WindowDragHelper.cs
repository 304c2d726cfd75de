using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace DralaFen.App.Views;

/// <summary>
/// Shared helper for custom-chrome window dragging on WPF.
///
/// Uses Win32 GetCursorPos for screen-absolute cursor tracking in physical
/// pixels and converts to WPF DIPs with the window's composition transform.
///
/// Usage in any Window's MouseLeftButtonDown handler:
///   WindowDragHelper.BeginDrag(this, e);
/// </summary>
internal static class WindowDragHelper
{
    [StructLayout(LayoutKind.Sequential)]
    private struct POINT { public int X, Y; }

    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out POINT pt);

    /// <summary>
    /// Starts a DPI-correct window drag. Reads the physical cursor position
    /// directly from Win32 on every MouseMove.
    ///
    /// Window.Left/Top are in WPF DIPs. Raw GetCursorPos returns physical pixels.
    /// We scale by the composition transform to get back into WPF DIPs.
    /// </summary>
    public static void BeginDrag(Window window, MouseButtonEventArgs e)
    {
        // Only a press starts a drag, so a stray call on release attaches nothing.
        if (e.ButtonState != MouseButtonState.Pressed) return;

        // Get cursor position in physical pixels.
        if (!GetCursorPos(out POINT startCursor)) return;

        // At drag start, capture where the cursor is relative to the window
        // in the same physical-pixel space.
        var source = PresentationSource.FromVisual(window);
        if (source?.CompositionTarget == null) return;

        double dpiX = source.CompositionTarget.TransformToDevice.M11; // e.g. 1.25
        double dpiY = source.CompositionTarget.TransformToDevice.M22;

        // Offset: physical cursor position minus window origin in physical pixels.
        double offsetX = startCursor.X - (window.Left * dpiX);
        double offsetY = startCursor.Y - (window.Top * dpiY);

        // Declared before assignment so Detach and the lambdas can refer to each other.
        MouseEventHandler? onMove = null;
        MouseButtonEventHandler? onUp = null;
        MouseEventHandler? onLostCapture = null;

        // Every exit path funnels here so all three handlers are removed together and capture is
        // released only if this window still holds it.
        void Detach()
        {
            window.MouseMove -= onMove!;
            window.MouseLeftButtonUp -= onUp!;
            window.LostMouseCapture -= onLostCapture!;
            if (Mouse.Captured == window)
                window.ReleaseMouseCapture();
        }

        onMove = (_, args) =>
        {
            // A release missed while capture was off still ends the drag on the next move.
            if (args.LeftButton != MouseButtonState.Pressed)
            {
                Detach();
                return;
            }

            // Raw cursor position in physical pixels.
            if (!GetCursorPos(out POINT cursor)) return;

            // Convert back to WPF DIPs using the current composition transform.
            var src = PresentationSource.FromVisual(window);
            // The transform is re-read on every move so a window dragged onto a monitor with a
            // different scale converts with that monitor's factor.
            var transform = src?.CompositionTarget?.TransformFromDevice;
            if (transform == null) { Detach(); return; }

            var m = transform.Value;
            // Offset was fixed at drag start, so the grab point stays under the cursor; e.g.
            // cursor 1250, offset 50, scale 0.8 gives Left 960.
            window.Left = (cursor.X - offsetX) * m.M11;
            window.Top = (cursor.Y - offsetY) * m.M22;
        };

        onUp = (_, _) => Detach();
        onLostCapture = (_, _) => Detach();

        window.MouseMove += onMove;
        window.MouseLeftButtonUp += onUp;
        window.LostMouseCapture += onLostCapture;

        // Without capture, moves outside the window would be lost; if capture fails, the handlers
        // are removed at once.
        if (!window.CaptureMouse())
            Detach();
    }
}
