using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace DralaFen.App.Views;

/// <summary>
/// Keeps a dialog inside the work area of the monitor it belongs to.
/// </summary>
internal static class DialogFit
{
    private const uint SWP_NOMOVE = 0x0002;
    private const uint SWP_NOZORDER = 0x0004;
    private const uint SWP_NOACTIVATE = 0x0010;

    [DllImport("user32.dll")] private static extern bool SetWindowPos(
        nint hWnd, nint after, int x, int y, int cx, int cy, uint flags);
    [DllImport("user32.dll")] private static extern bool GetWindowRect(nint hWnd, out RECT rect);
    [DllImport("user32.dll")] private static extern uint GetDpiForWindow(nint hWnd);

    /// <summary>
    /// The dialog's monitor work area; falls back to the owner's, then to the primary monitor.
    /// </summary>
    public static Rect WorkArea(Window dialog)
    {
        // Fallback order: the dialog's own monitor, then the owner's monitor, then the primary
        // monitor's work area.
        if (MainWindow.TryGetWorkArea(dialog, out var work)) return work;
        if (dialog.Owner != null && MainWindow.TryGetWorkArea(dialog.Owner, out work)) return work;
        return SystemParameters.WorkArea;
    }

    /// <summary>
    /// Height the dialog may take: the work area height, capped at 672 DIPs while the aspect
    /// harness is open.
    /// </summary>
    public static double AvailableHeight(Window dialog)
    {
        var available = WorkArea(dialog).Height;
        // While the aspect harness is open, the height never exceeds 672 DIPs, even on a taller
        // monitor.
        if (AspectHarness.IsOpen) available = Math.Min(available, 672);
        return available;
    }

    /// <summary>
    /// Desired height of the dialog's content measured at its actual width, plus the dialog's
    /// own non-content chrome.
    /// </summary>
    public static double NeededHeight(Window dialog)
    {
        dialog.UpdateLayout();
        if (dialog.Content is not FrameworkElement host)
            return dialog.ActualHeight;
        // Measuring at the current width with unlimited height gives the full height that wrapped
        // text wants, not the currently clamped height.
        host.Measure(new Size(host.ActualWidth, double.PositiveInfinity));
        // Chrome is the window height minus the content height. Example: window 300, content 260,
        // desired content 500 gives 500 + 40 = 540.
        var height = host.DesiredSize.Height + (dialog.ActualHeight - host.ActualHeight);
        // Leave the dialog in the measure state the caller expects.
        host.InvalidateMeasure();
        dialog.UpdateLayout();
        return height;
    }

    /// <summary>
    /// Caps <c>MaxHeight</c> at the available height. A <c>MinHeight</c> taller than that is
    /// lowered to it, and a window that already has a handle is resized in physical pixels to
    /// the exact work height.
    /// </summary>
    public static void ClampHeight(Window dialog)
    {
        var available = AvailableHeight(dialog);
        // A zero or negative work area is ignored, so MaxHeight is never set to 0.
        if (available <= 0) return;

        dialog.MaxHeight = available;
        // Only a MinHeight above the available height triggers the compact path. Otherwise only
        // MaxHeight changes.
        var compact = dialog.MinHeight > available;
        if (compact)
        {
            dialog.MinHeight = available;
            var hwnd = new WindowInteropHelper(dialog).Handle;
            // Before the window has a handle, lowering MinHeight alone has to suffice.
            if (hwnd != IntPtr.Zero && GetWindowRect(hwnd, out var rect))
            {
                // GetDpiForWindow returns DPI, where 96 means 100% scaling. Example: 144 DPI gives
                // a factor of 1.5, so 600 DIPs becomes 900 physical pixels. The width comes from
                // the current rect, so it is kept.
                var dpi = GetDpiForWindow(hwnd) / 96.0;
                SetWindowPos(hwnd, IntPtr.Zero, 0, 0, rect.Right - rect.Left,
                    (int)Math.Round(available * dpi), SWP_NOMOVE | SWP_NOZORDER | SWP_NOACTIVATE);
            }
        }

        Trace.WriteLine($"[LAYOUT] {dialog.GetType().Name} height clamp: available={available:F0} " +
                        $"(work area {WorkArea(dialog).Height:F0}, harness {(AspectHarness.IsOpen ? "open" : "closed")}), " +
                        $"MaxHeight={dialog.MaxHeight:F0}" +
                        (compact ? $", MinHeight dropped to {available:F0} (compact)" : ""));
    }

    /// <summary>
    /// Moves the dialog fully inside its work area. Logs only when something was out of bounds.
    /// </summary>
    public static void KeepInsideWorkArea(Window dialog)
    {
        var work = WorkArea(dialog);
        if (work.Height <= 0 || dialog.ActualHeight <= 0) return;
        // Max wins over Min. A dialog taller than the work area is pinned to work.Top, so its top
        // edge stays reachable. Example: work 0–800, height 900 gives top = max(0, −100) = 0.
        var top = Math.Max(work.Top, Math.Min(dialog.Top, work.Bottom - dialog.ActualHeight));
        var left = Math.Max(work.Left, Math.Min(dialog.Left, work.Right - dialog.ActualWidth));
        // Differences of half a pixel or less are treated as rounding, so they cause no move and
        // no log line.
        if (Math.Abs(top - dialog.Top) <= 0.5 && Math.Abs(left - dialog.Left) <= 0.5) return;
        Trace.WriteLine($"[LAYOUT] {dialog.GetType().Name} nudged into the work area: " +
                        $"({dialog.Left:F0},{dialog.Top:F0}) → ({left:F0},{top:F0}), " +
                        $"size={dialog.ActualWidth:F0}×{dialog.ActualHeight:F0}, work={work.Width:F0}×{work.Height:F0}");
        dialog.Top = top;
        dialog.Left = left;
    }

    /// <summary>
    /// The fields follow the Win32 RECT order of left, top, right, bottom. GetWindowRect fills them
    /// in that sequence.
    /// </summary>
    private struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }
}
