using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DralaFen.App.Models;
using DralaFen.App.Services;
using DralaFen.App.ViewModels;

namespace DralaFen.App.Views;

/// <summary>
/// A larger window onto a web input's page, for working the page with mouse and keyboard. It
/// shows the browser's own bitmap, so every panel that shows the page stays in step, and sends
/// its input to that browser. The browser keeps its size: the page is scaled to the window.
/// </summary>
public sealed class WebBrowserExpandPopup : Window
{
    // The popup opens at up to this share of the work area, in the page's own aspect.
    private const double WorkAreaShare = 0.85;

    private readonly Guid _id;
    private readonly Image _page = new()
    {
        Stretch = Stretch.Uniform,
        Focusable = true,
        HorizontalAlignment = HorizontalAlignment.Stretch,
        VerticalAlignment = VerticalAlignment.Stretch,
    };

    /// <summary>True from the moment the popup starts closing, so it is not closed twice.</summary>
    public bool IsClosing { get; private set; }

    public WebBrowserExpandPopup(InputSlot slot, MainViewModel viewModel)
    {
        _id = slot.WebBrowserInstanceId!.Value;
        DataContext = viewModel;
        Title = slot.DisplayName;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        Background = Brushes.Black;
        Content = _page;

        var (bw, bh) = CefSharpService.GetBrowserDimensions(_id);
        var work = SystemParameters.WorkArea;
        double scale = bw > 0 && bh > 0
            ? Math.Min(work.Width * WorkAreaShare / bw, work.Height * WorkAreaShare / bh)
            : 1.0;
        Width = bw > 0 ? bw * scale : work.Width * WorkAreaShare;
        Height = bh > 0 ? bh * scale : work.Height * WorkAreaShare;

        RebindFrame();
        WireInput();

        Loaded += (_, _) => _page.Focus();
        Closing += (_, _) => IsClosing = true;
        Closed += (_, _) => CefSharpService.SetFocus(_id, false);
        Trace.WriteLine($"[WEBVIEW] Expand popup built: guid={_id}, browser={bw}×{bh}, window={Width:F0}×{Height:F0}");
    }

    /// <summary>Shows the browser's current bitmap; a resized browser paints into a new one.</summary>
    internal void RebindFrame()
    {
        _page.Source = CefSharpService.GetWriteableBitmap(_id);
        Trace.WriteLine($"[WEBVIEW] Expand popup rebound to the browser bitmap: guid={_id}");
    }

    private void WireInput()
    {
        _page.MouseLeftButtonDown += (_, e) =>
        {
            _page.Focus();
            // Capture keeps the button-up with the page when the pointer leaves the window.
            _page.CaptureMouse();
            var (x, y) = ToBrowser(e.GetPosition(_page));
            CefSharpService.SendMouseClick(_id, x, y, false, false, e.ClickCount);
        };
        _page.MouseLeftButtonUp += (_, e) =>
        {
            _page.ReleaseMouseCapture();
            var (x, y) = ToBrowser(e.GetPosition(_page));
            CefSharpService.SendMouseClick(_id, x, y, false, true, e.ClickCount);
        };
        _page.MouseRightButtonDown += (_, e) =>
        {
            _page.Focus();
            var (x, y) = ToBrowser(e.GetPosition(_page));
            CefSharpService.SendMouseClick(_id, x, y, true, false, 1);
        };
        _page.MouseRightButtonUp += (_, e) =>
        {
            var (x, y) = ToBrowser(e.GetPosition(_page));
            CefSharpService.SendMouseClick(_id, x, y, true, true, 1);
        };
        _page.MouseMove += (_, e) =>
        {
            var (x, y) = ToBrowser(e.GetPosition(_page));
            CefSharpService.SendMouseMove(_id, x, y);
        };
        _page.MouseWheel += (_, e) =>
        {
            var (x, y) = ToBrowser(e.GetPosition(_page));
            CefSharpService.SendMouseWheel(_id, x, y, e.Delta);
        };
        _page.GotFocus += (_, _) => CefSharpService.SetFocus(_id, true);
        _page.LostFocus += (_, _) => CefSharpService.SetFocus(_id, false);
        // Keys go to the page as virtual-key codes with the typed character, as the main window
        // sends them; the window itself keeps none of them, so Tab and the arrows move within the
        // page. A handled key raises no TextInput, so the character is sent from here.
        _page.PreviewKeyDown += (_, e) =>
        {
            var key = e.Key == Key.System ? e.SystemKey : e.Key;
            var mods = MainWindow.GetCefModifiers();
            CefSharpService.SendKey(_id, KeyInterop.VirtualKeyFromKey(key), true, mods);
            if (MainWindow.GetCharFromKey(key) is { } ch) CefSharpService.SendChar(_id, ch, mods);
            e.Handled = true;
        };
        _page.PreviewKeyUp += (_, e) =>
        {
            CefSharpService.SendKey(_id, KeyInterop.VirtualKeyFromKey(e.Key == Key.System ? e.SystemKey : e.Key), false);
            e.Handled = true;
        };
    }

    // Image coordinates to browser pixels. A uniform image is laid out at the page's own aspect,
    // so its size maps straight onto the browser's.
    private (int X, int Y) ToBrowser(Point pt)
    {
        var (bw, bh) = CefSharpService.GetBrowserDimensions(_id);
        var sx = _page.ActualWidth > 0 ? bw / _page.ActualWidth : 1;
        var sy = _page.ActualHeight > 0 ? bh / _page.ActualHeight : 1;
        return ((int)(pt.X * sx), (int)(pt.Y * sy));
    }
}
