using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace DralaFen.App.Services;

/// <summary>
/// Stops the Windows "ding" when the operator clicks a window that a modal dialog has disabled.
/// Windows plays it from the default handling of WM_SETCURSOR when the hit test says HTERROR and
/// a button went down; answering that message ourselves keeps the room silent. The optional
/// callback runs instead, so the main window can lift the modal that blocks it.
/// </summary>
internal static class ModalDingSuppressor
{
    private const int WM_SETCURSOR = 0x0020;
    private const int HTERROR = -2;
    private const int WM_LBUTTONDOWN = 0x0201;
    private const int WM_RBUTTONDOWN = 0x0204;
    private const int WM_MBUTTONDOWN = 0x0207;

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool IsWindowEnabled(nint hWnd);

    private static readonly object Gate = new();
    private static readonly List<(nint Hwnd, string Name)> Hooked = new();

    /// <summary>
    /// Hooks the window's message loop. The window must already have its handle
    /// (SourceInitialized or later). <paramref name="onBlockedClick"/> runs on the UI thread after
    /// a swallowed click.
    /// </summary>
    public static void Install(Window window, Action? onBlockedClick)
    {
        var name = window.GetType().Name;
        var source = PresentationSource.FromVisual(window) as HwndSource;
        if (source is null)
        {
            SoundTraceService.NoteHookInstalled(name, false, "no HWND yet");
            return;
        }

        var hwnd = source.Handle;
        source.AddHook((nint h, int msg, nint wParam, nint lParam, ref bool handled) =>
        {
            if (msg != WM_SETCURSOR)
                return 0;
            // LOWORD of lParam is the hit test, HIWORD the mouse message that caused it.
            var hitTest = unchecked((short)(lParam.ToInt64() & 0xFFFF));
            var mouseMsg = (int)((lParam.ToInt64() >> 16) & 0xFFFF);
            if (hitTest != HTERROR
                || mouseMsg is not (WM_LBUTTONDOWN or WM_RBUTTONDOWN or WM_MBUTTONDOWN))
                return 0;
            handled = true;
            onBlockedClick?.Invoke();
            // TRUE: the cursor message is answered, so the default handler never beeps.
            return 1;
        });
        source.Disposed += (_, _) =>
        {
            lock (Gate)
                Hooked.RemoveAll(w => w.Hwnd == hwnd);
        };
        lock (Gate)
            Hooked.Add((hwnd, name));
        SoundTraceService.NoteHookInstalled(name, true);
    }

    /// <summary>
    /// True while every hooked window is enabled — no modal is up, so the hook has nothing to
    /// swallow. Reads the window state through Win32, so any thread may ask.
    /// </summary>
    public static bool TracedAllEnabled()
    {
        lock (Gate)
            return Hooked.TrueForAll(w => IsWindowEnabled(w.Hwnd));
    }
}
