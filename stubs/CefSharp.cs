// Stand-in for CefSharp (embedded Chromium, offscreen), which this machine can't have: the types and
// members the app calls, doing nothing a real browser would. No browser is ever created, so a
// ChromiumWebBrowser never becomes initialized, GetBrowser() returns null and no event is ever raised.

using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace CefSharp
{
    public static class Cef
    {
        /// <summary>
        /// There is no engine to start, so this reports success and the app's code runs on; the
        /// browsers it then makes never load or paint.
        /// </summary>
        public static bool Initialize(CefSettings settings, bool performDependencyCheck,
            IBrowserProcessHandler? browserProcessHandler) => true;

        /// <summary>
        /// This does nothing here, whereas CefSharp's Shutdown shuts down the Chromium engine and
        /// is meant to be called once, on the thread that called Initialize.
        /// </summary>
        public static void Shutdown() { }

        /// <summary>
        /// This gives an empty string here, and so does ChromiumVersion below, whereas CefSharp
        /// reports the version numbers of its own library and of the bundled Chromium.
        /// </summary>
        public static string CefSharpVersion => string.Empty;

        public static string ChromiumVersion => string.Empty;
    }

    public sealed class CefSettings
    {
        public bool WindowlessRenderingEnabled { get; set; }
        public string CachePath { get; set; } = string.Empty;
        public LogSeverity LogSeverity { get; set; }
        public string LogFile { get; set; } = string.Empty;
        public IDictionary<string, string> CefCommandLineArgs { get; } = new Dictionary<string, string>();
    }

    public enum LogSeverity
    {
        Disable,
    }

    public interface IBrowserSettings
    {
    }

    public sealed class BrowserSettings : IBrowserSettings
    {
        public int WindowlessFrameRate { get; set; }
    }

    public interface IWebBrowser
    {
        IBrowser? GetBrowser();
    }

    public interface IBrowser
    {
        IFrame? MainFrame { get; }
        bool CanGoBack { get; }
        bool CanGoForward { get; }
        IBrowserHost? GetHost();
        List<string> GetFrameIdentifiers();
        IFrame? GetFrameByIdentifier(string identifier);
        void GoBack();
        void GoForward();
        void Reload();
    }

    public interface IFrame
    {
        bool IsMain { get; }
        string Url { get; }
        void ExecuteJavaScriptAsync(string code);
        Task EvaluateScriptAsync(string script);
    }

    public interface IBrowserHost
    {
        bool IsAudioMuted { get; }
        void SetAudioMuted(bool mute);
        void SetZoomLevel(double zoomLevel);
        void WasResized();
        void ExecuteDevToolsMethod(int messageId, string method, IDictionary<string, object> parameters);
        void SendMouseClickEvent(MouseEvent mouseEvent, MouseButtonType mouseButtonType, bool mouseUp, int clickCount);
        void SendMouseMoveEvent(MouseEvent mouseEvent, bool mouseLeave);
        void SendMouseWheelEvent(MouseEvent mouseEvent, int deltaX, int deltaY);
        void SendKeyEvent(KeyEvent keyEvent);
        void SendFocusEvent(bool setFocus);
    }

    public interface IPopupFeatures
    {
    }

    public interface IWindowInfo
    {
    }

    public interface IBrowserProcessHandler
    {
    }

    public interface IRequestHandler
    {
        void OnRenderProcessTerminated(IWebBrowser chromiumWebBrowser, IBrowser browser,
            CefTerminationStatus status, int errorCode, string errorMessage);
    }

    public interface ILifeSpanHandler
    {
        bool OnBeforePopup(IWebBrowser chromiumWebBrowser, IBrowser browser,
            IFrame frame, string targetUrl, string targetFrameName,
            WindowOpenDisposition targetDisposition, bool userGesture,
            IPopupFeatures popupFeatures, IWindowInfo windowInfo,
            IBrowserSettings browserSettings, ref bool noJavascriptAccess,
            out IWebBrowser? newBrowser);

        void OnAfterCreated(IWebBrowser chromiumWebBrowser, IBrowser browser);

        bool DoClose(IWebBrowser chromiumWebBrowser, IBrowser browser);

        void OnBeforeClose(IWebBrowser chromiumWebBrowser, IBrowser browser);
    }

    public interface IPermissionHandler
    {
        bool OnRequestMediaAccessPermission(IWebBrowser chromiumWebBrowser, IBrowser browser,
            IFrame frame, string requestingOrigin, MediaAccessPermissionType requestedPermissions,
            IMediaAccessCallback callback);

        void OnDismissPermissionPrompt(IWebBrowser chromiumWebBrowser, IBrowser browser,
            ulong promptId, PermissionRequestResult result);

        bool OnShowPermissionPrompt(IWebBrowser chromiumWebBrowser, IBrowser browser,
            ulong promptId, string requestingOrigin, PermissionRequestType requestedPermissions,
            IPermissionPromptCallback callback);
    }

    public interface IMediaAccessCallback
    {
        void Continue(MediaAccessPermissionType allowedPermissions);
        void Cancel();
    }

    public interface IPermissionPromptCallback
    {
        void Continue(PermissionRequestResult result);
    }

    public struct MouseEvent
    {
        /// <summary>
        /// The coordinates and modifiers are dropped here, whereas CefSharp's MouseEvent keeps them
        /// in its X, Y and Modifiers fields.
        /// </summary>
        public MouseEvent(int x, int y, CefEventFlags modifiers) { }
    }

    public struct KeyEvent
    {
        public int WindowsKeyCode { get; set; }
        public KeyEventType Type { get; set; }
        public CefEventFlags Modifiers { get; set; }
    }

    [Flags]
    public enum CefEventFlags
    {
        None = 0,
        ShiftDown = 1 << 0,
        ControlDown = 1 << 1,
        AltDown = 1 << 2,
        CapsLockOn = 1 << 3,
    }

    /// <summary>
    /// This has no Middle member, so Right is 1 here, whereas CefSharp numbers it 2, after Left and
    /// Middle.
    /// </summary>
    public enum MouseButtonType
    {
        Left,
        Right,
    }

    /// <summary>
    /// This lacks CefSharp's KeyDown member, so KeyUp and Char take smaller numbers here than in
    /// CefSharp.
    /// </summary>
    public enum KeyEventType
    {
        RawKeyDown,
        KeyUp,
        Char,
    }

    /// <summary>The app names no member; it only carries and prints the value.</summary>
    public enum CefTerminationStatus
    {
    }

    public enum WindowOpenDisposition
    {
        NewForegroundTab,
        NewBackgroundTab,
    }

    public enum PermissionRequestResult
    {
        Accept,
        Deny,
    }

    [Flags]
    public enum MediaAccessPermissionType
    {
        None = 0,
        DeviceAudioCapture = 1 << 0,
        DeviceVideoCapture = 1 << 1,
        DesktopAudioCapture = 1 << 2,
        DesktopVideoCapture = 1 << 3,
    }

    [Flags]
    public enum PermissionRequestType
    {
        None = 0,
        ArSession = 1 << 0,
        CameraPanTiltZoom = 1 << 1,
        CameraStream = 1 << 2,
        CapturedSurfaceControl = 1 << 3,
        Clipboard = 1 << 4,
        TopLevelStorageAccess = 1 << 5,
        DiskQuota = 1 << 6,
        LocalFonts = 1 << 7,
        Geolocation = 1 << 8,
        HandTracking = 1 << 9,
        IdentityProvider = 1 << 10,
        IdleDetection = 1 << 11,
        MicStream = 1 << 12,
        MidiSysex = 1 << 13,
        MultipleDownloads = 1 << 14,
        Notifications = 1 << 15,
        KeyboardLock = 1 << 16,
        PointerLock = 1 << 17,
        ProtectedMediaIdentifier = 1 << 18,
        RegisterProtocolHandler = 1 << 19,
        StorageAccess = 1 << 20,
        VrSession = 1 << 21,
        WebAppInstallation = 1 << 22,
        WindowManagement = 1 << 23,
        FileSystemAccess = 1 << 24,
        LocalNetwork = 1 << 25,
        LocalNetworkAccess = 1 << 26,
        LoopbackNetwork = 1 << 27,
    }

    public sealed class AddressChangedEventArgs : EventArgs
    {
        public string Address { get; } = string.Empty;
    }

    public sealed class LoadingStateChangedEventArgs : EventArgs
    {
        public IBrowser Browser { get; } = null!;
        public bool CanGoBack { get; }
        public bool CanGoForward { get; }
        public bool IsLoading { get; }
    }

    public sealed class FrameLoadStartEventArgs : EventArgs
    {
        public IFrame Frame { get; } = null!;
    }

    public static class WebBrowserExtensions
    {
        /// <summary>The host of the browser, or null while there is no browser (always, here).</summary>
        public static IBrowserHost? GetBrowserHost(this IWebBrowser browser) => browser.GetBrowser()?.GetHost();

        /// <summary>Runs the script in the main frame, if there is one (never, here).</summary>
        public static void ExecuteScriptAsync(this IWebBrowser browser, string script)
            => browser.GetBrowser()?.MainFrame?.ExecuteJavaScriptAsync(script);
    }
}

namespace CefSharp.OffScreen
{
    public sealed class OnPaintEventArgs : EventArgs
    {
        public bool IsPopup { get; }
        public int Width { get; }
        public int Height { get; }
        public IntPtr BufferHandle { get; }
    }

    /// <summary>
    /// An offscreen browser that never comes to be: it is never initialized, has no underlying
    /// browser, loads nothing and raises none of its events.
    /// </summary>
    public sealed class ChromiumWebBrowser : IWebBrowser, IDisposable
    {
        /// <summary>
        /// All three arguments are ignored here, whereas in CefSharp the address is the first page
        /// loaded and true as the last argument creates the browser at once.
        /// </summary>
        public ChromiumWebBrowser(string address, IBrowserSettings browserSettings, bool automaticallyCreateBrowser) { }

        public System.Drawing.Size Size { get; set; }

        public bool IsBrowserInitialized => false;

        public IRequestHandler? RequestHandler { get; set; }
        public ILifeSpanHandler? LifeSpanHandler { get; set; }
        public IPermissionHandler? PermissionHandler { get; set; }

        // Never raised: subscribing and unsubscribing are accepted and kept nowhere.
        public event EventHandler<OnPaintEventArgs>? Paint { add { } remove { } }
        public event EventHandler<AddressChangedEventArgs>? AddressChanged { add { } remove { } }
        public event EventHandler<LoadingStateChangedEventArgs>? LoadingStateChanged { add { } remove { } }
        public event EventHandler? BrowserInitialized { add { } remove { } }
        public event EventHandler<FrameLoadStartEventArgs>? FrameLoadStart { add { } remove { } }

        public IBrowser? GetBrowser() => null;

        public void Load(string url) { }

        public void Dispose() { }
    }
}

namespace CefSharp.Handler
{
    /// <summary>A request handler whose hooks do nothing until overridden.</summary>
    public class RequestHandler : IRequestHandler
    {
        protected virtual void OnRenderProcessTerminated(IWebBrowser chromiumWebBrowser, IBrowser browser,
            CefTerminationStatus status, int errorCode, string errorMessage) { }

        void IRequestHandler.OnRenderProcessTerminated(IWebBrowser chromiumWebBrowser, IBrowser browser,
            CefTerminationStatus status, int errorCode, string errorMessage)
            => OnRenderProcessTerminated(chromiumWebBrowser, browser, status, errorCode, errorMessage);
    }
}

namespace CefSharp.Wpf
{
    // The app imports this namespace but calls nothing in it; this type only makes it exist.
    internal static class NamespacePlaceholder
    {
    }
}
