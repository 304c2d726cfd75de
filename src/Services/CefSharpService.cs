using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CefSharp;
using CefSharp.Handler;
using CefSharp.OffScreen;

namespace DralaFen.App.Services;

/// <summary>
/// Shared CefSharp OffScreen singleton.
///
/// One Cef.Initialize() call shared across all browser slots for the entire process
/// lifetime. ChromiumWebBrowser instances are created on demand per slot.
///
/// Paint method: WindowlessRenderingEnabled=true + ChromiumWebBrowser handle enqueues
/// Paint events; BufferHandle is a native block of 32-bit BGRA pixels valid only during
/// the event handler, so we copy into a byte[] then post to the UI thread.
/// </summary>
internal static partial class CefSharpService
{
    private static bool _initialized;
    private static string? _sessionCachePath;
    private const string SessionCachePrefix = "DralaFen-CefSharp-";

    /// <summary>
    /// Watchdog bound on <see cref="Shutdown"/>. Cef.Shutdown() has no timeout of its own
    /// and never returns when a CEF thread is wedged. When the watchdog fires, the process
    /// ends so the single-instance mutex handle is released and the next launch is not
    /// routed to a zombie.
    /// </summary>
    private static readonly TimeSpan ShutdownWatchdog = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Session caches live per-process (name carries an 8-hex GUID fragment), so a cache
    /// left behind by a wedged shutdown is never reused. Sweep only what is clearly
    /// abandoned: untouched for a day, never this session's, skipped if anything holds it.
    /// </summary>
    private static readonly TimeSpan OrphanedCacheMinAge = TimeSpan.FromDays(1);

    // ------------------------------------------------------------------
    // Public API
    // ------------------------------------------------------------------

    /// <summary>
    /// Raised on the UI thread when a browser's address bar changes (main frame navigation).
    /// Key: browser GUID. Value: the new URL.
    /// </summary>
    public static event Action<Guid, string>? AddressChanged;

    /// <summary>
    /// Raised on the UI thread when a browser finishes loading and its navigation state
    /// (BackEnabled / ForwardEnabled) may have changed.
    /// Key: browser GUID. Values: (canGoBack, canGoForward).
    /// </summary>
    public static event Action<Guid, bool, bool>? NavigationStateChanged;

    /// <summary>
    /// Raised on the CEF thread when a browser's render process terminates.
    /// Key: browser GUID. Value: CefTerminationStatus (Crashed, Terminated, etc.).
    /// </summary>
    public static event Action<Guid, CefTerminationStatus>? RenderProcessCrashed;

    /// <summary>
    /// Ensure CefSharp is initialized exactly once per process.
    /// Safe to call multiple times; subsequent calls are no-ops.
    /// </summary>
    public static void EnsureInitialized()
    {
        // The flag is set before Cef.Initialize runs. If initialization throws, later calls return
        // at once and do not retry.
        if (_initialized) return;
        _initialized = true;

        Trace.WriteLine("[WEBVIEW] CefSharp lazy init: initializing now");
        // Each process gets its own cache folder. The prefix plus the first 8 hex characters of a
        // new GUID give a name like "DralaFen-CefSharp-1a2b3c4d", so a folder left by an
        // earlier run is never reused.
        _sessionCachePath = Path.Combine(Path.GetTempPath(), SessionCachePrefix + Guid.NewGuid().ToString("N")[..8]);
        var settings = new CefSettings
        {
            WindowlessRenderingEnabled = true,
            CachePath = _sessionCachePath,
            LogSeverity = LogSeverity.Disable,
            LogFile = string.Empty,
        };

        // Disable GPU acceleration; software rasterization is used for windowless rendering.
        settings.CefCommandLineArgs.Add("disable-gpu", "1");
        settings.CefCommandLineArgs.Add("disable-gpu-compositing", "1");

        // Disable Chromium's built-in crash reporter and Breakpad.
        settings.CefCommandLineArgs.Add("disable-crash-reporter", "1");
        settings.CefCommandLineArgs.Add("disable-breakpad", "1");

        // Allow audio to play without a prior user gesture. Muted elements are always
        // allowed to play, so a muted browser tile is unaffected.
        settings.CefCommandLineArgs.Add("autoplay-policy", "no-user-gesture-required");
        // Any process-wide mute switch is removed, so per-browser host mute is the only mute
        // control.
        settings.CefCommandLineArgs.Remove("mute-audio");

        // Run the network service inside the browser process so the CefSharp subprocesses
        // do not trigger firewall prompts.
        if (settings.CefCommandLineArgs.ContainsKey("enable-features"))
            settings.CefCommandLineArgs["enable-features"] = settings.CefCommandLineArgs["enable-features"] + ",NetworkServiceInProcess";
        else
            settings.CefCommandLineArgs.Add("enable-features", "NetworkServiceInProcess");
        Trace.WriteLine("[WEBVIEW] Subprocess firewall mitigation: NetworkServiceInProcess enabled");

        // Force CSS prefers-color-scheme: light in all rendered pages.
        // force-light-mode=1 is Chromium's global light-mode switch;
        // blink-settings=preferredColorScheme=1 is the Blink-engine equivalent.
        settings.CefCommandLineArgs.Add("force-light-mode", "1");
        // This switch is extended the same way, so other Blink settings are kept.
        if (settings.CefCommandLineArgs.ContainsKey("blink-settings"))
            settings.CefCommandLineArgs["blink-settings"] = settings.CefCommandLineArgs["blink-settings"] + ",preferredColorScheme=1";
        else
            settings.CefCommandLineArgs.Add("blink-settings", "preferredColorScheme=1");
        Trace.WriteLine("[WEBVIEW] Color scheme flags applied: force-light-mode=1, blink-settings=preferredColorScheme=1");

        var cmdLineArgs = string.Join(", ", settings.CefCommandLineArgs.Select(kv => $"{kv.Key}={kv.Value}"));
        Trace.WriteLine($"[WEBVIEW] CefCommandLineArgs at init: {cmdLineArgs}");

        // With the dependency check on, missing CEF runtime files make initialization fail here
        // instead of later.
        var ok = Cef.Initialize(settings, performDependencyCheck: true, browserProcessHandler: null);
        Trace.WriteLine(ok
            ? $"[WEBVIEW] CefSharp init completed: CefSharp {Cef.CefSharpVersion}, Chromium {Cef.ChromiumVersion}, cache={_sessionCachePath}"
            : "[WEBVIEW] CefSharp init FAILED");

        if (!ok)
            throw new InvalidOperationException("CefSharp initialization failed.");
    }

    /// <summary>
    /// Create an offscreen browser for the given slot and URL.
    /// Returns the generated browser GUID; caller stores it on SourceSlot.
    /// The browser always starts on "about:blank"; a non-blank URL is loaded once the
    /// browser has been initialized.
    /// </summary>
    public static Guid CreateBrowser(int width, int height, string url = "about:blank")
    {
        var id = Guid.NewGuid();
        // Paint events are capped at 30 frames per second per browser.
        var bs = new BrowserSettings { WindowlessFrameRate = 30 };

        // Always start on about:blank — the real URL is loaded after initialization.
        var cefBrowser = new ChromiumWebBrowser("about:blank", bs,
            automaticallyCreateBrowser: true);
        cefBrowser.Size = new System.Drawing.Size(width, height);

        var wb = new WriteableBitmap(width, height, 96, 96, PixelFormats.Bgra32, null);

        var entry = new BrowserEntry
        {
            Browser = cefBrowser,
            Bitmap = wb,
            BitmapW = width,
            BitmapH = height,
            IsMuted = true,
            PendingMuted = true,
        };
        // Only a real target URL is deferred. An empty string or "about:blank" (in any case)
        // leaves PendingUrl null, so initialization triggers no second load.
        if (!string.IsNullOrEmpty(url) && !url.Equals("about:blank", StringComparison.OrdinalIgnoreCase))
            entry.PendingUrl = url;

        Trace.WriteLine($"[WEBVIEW] CreateBrowser: id={id}, size={width}×{height}, stageUrl={url} (starts at about:blank)");

        // The entry is registered before any event is wired, because handlers look the browser up
        // by id and would otherwise find nothing on an early callback.
        _instances[id] = entry;

        cefBrowser.Paint += (_, e) => OnBrowserPaint(id, e);

        cefBrowser.AddressChanged += (_, e) =>
        {
            var newAddress = e.Address;
            Trace.WriteLine($"[WEBVIEW] AddressChanged raw event: id={id}, newAddress={newAddress}");
            Application.Current?.Dispatcher.InvokeAsync(() =>
            {
                Trace.WriteLine($"[WEBVIEW] AddressChanged event received (UI thread): id={id}, newUrl={newAddress}");
                AddressChanged?.Invoke(id, newAddress);
            }, DispatcherPriority.Normal);
        };

        cefBrowser.LoadingStateChanged += (_, e) =>
        {
            if (e.IsLoading) return;
            bool canBack = e.CanGoBack, canFwd = e.CanGoForward;
            var url = e.Browser.MainFrame?.Url ?? "";
            if (_instances.TryGetValue(id, out var entry))
            {
                Trace.WriteLine($"[WEBVIEW] LoadingStateChanged (load complete): id={id}, url={url}, " +
                    $"canGoBack={canBack}, canGoForward={canFwd}, isMuted={entry.IsMuted}");
                if (entry.IsMuted)
                {
                    // Mute is applied again to the host after every completed load, so a
                    // navigation cannot leave a muted tile audible.
                    entry.Browser.GetBrowserHost()?.SetAudioMuted(true);
                    Trace.WriteLine($"[WEBVIEW] Mute re-applied after page load: id={id}");
                }
                // The volume script is injected only when volume is below full. At 1.0 the page's
                // own levels are left alone.
                if (entry.Volume < 0.9999f) InjectVolumeScript(entry);
                if (entry.ZoomPercent is < 99.99 or > 100.01)
                {
                    // CEF zoom levels are exponential with a factor of 1.2 per step, so level =
                    // log(percent/100) / log(1.2). Worked numbers: 100% gives 0, 120% gives 1,
                    // 150% gives about 2.224, and 50% gives about -3.802. The 99.99–100.01 band
                    // skips the call when no zoom is set, so a page load never resets a zoom the
                    // page applied itself.
                    var level = Math.Log(entry.ZoomPercent / 100.0) / Math.Log(1.2);
                    entry.Browser.GetBrowserHost()?.SetZoomLevel(level);
                }
            }
            else
            {
                Trace.WriteLine($"[WEBVIEW] LoadingStateChanged (load complete): id={id}, url={url}, " +
                    $"canGoBack={canBack}, canGoForward={canFwd}");
            }
            Application.Current?.Dispatcher.InvokeAsync(() =>
            {
                Trace.WriteLine($"[WEBVIEW] NavigationStateChanged raised (UI thread): id={id}, " +
                    $"canGoBack={canBack}, canGoForward={canFwd}");
                NavigationStateChanged?.Invoke(id, canBack, canFwd);
            }, DispatcherPriority.Normal);
        };

        // Apply deferred mute on first browser init (mute before first audio).
        cefBrowser.BrowserInitialized += (_, _) =>
        {
            if (!_instances.TryGetValue(id, out var entry)) return;
            var host = entry.Browser.GetBrowserHost();
            bool defaultMuted = host?.IsAudioMuted ?? false;
            Trace.WriteLine($"[WEBVIEW] Browser initialized: id={id}, default IsAudioMuted={defaultMuted}");
            // The pending mute is consumed exactly once and then cleared. Later changes go
            // straight to the host through SetAudioMuted.
            if (entry.PendingMuted is { } pm)
            {
                host?.SetAudioMuted(pm);
                bool after = host?.IsAudioMuted ?? false;
                Trace.WriteLine($"[WEBVIEW] Applied pending mute on init: id={id}, muted={entry.PendingMuted.Value}, IsAudioMuted readback={after}");
                entry.PendingMuted = null;
            }
            if (entry.ZoomPercent is < 99.99 or > 100.01)
            {
                var level = Math.Log(entry.ZoomPercent / 100.0) / Math.Log(1.2);
                host?.SetZoomLevel(level);
                Trace.WriteLine($"[WEBVIEW] Applied zoom on init: id={id}, zoomPercent={entry.ZoomPercent:F0}%, level={level:F4}");
            }
            // The deferred URL is loaded only after mute and zoom are in place, so the real page
            // starts muted and at the stored zoom.
            if (entry.PendingUrl is { } pendingNav)
            {
                entry.Browser.Load(pendingNav);
                Trace.WriteLine($"[WEBVIEW] Applied pending URL on init: id={id}, url={pendingNav}");
                entry.PendingUrl = null;
            }

            // CDP Emulation.setEmulatedMedia — forces prefers-color-scheme: light at the
            // DevTools Protocol layer; complements the force-light-mode and blink-settings
            // command-line args.
            host?.ExecuteDevToolsMethod(0, "Emulation.setEmulatedMedia", new Dictionary<string, object>
            {
                ["features"] = new List<Dictionary<string, object>>
                {
                    new() { ["name"] = "prefers-color-scheme", ["value"] = "light" }
                }
            });
            Trace.WriteLine($"[WEBVIEW] CDP Emulation.setEmulatedMedia applied: id={id}, prefers-color-scheme=light");
        };

        // Inject mute JS at FrameLoadStart to cover post-creation AND post-navigation audio.
        cefBrowser.FrameLoadStart += (_, fle) =>
        {
            if (_instances.TryGetValue(id, out var e)) // capture: safe on background frame thread
            {
                // Inject for all frames — audio/video can appear in iframes too.
                fle.Frame.ExecuteJavaScriptAsync(BuildMuteScript(e.IsMuted));
                if (e.IsMuted) Trace.WriteLine($"[WEBVIEW] Mute enforcer injected at frame load start: id={id}, mainFrame={fle.Frame.IsMain}");
            }
            // The color-scheme override goes only into the main frame. The mute script above goes
            // into every frame.
            if (!fle.Frame.IsMain) return;

            // Override matchMedia for prefers-color-scheme queries only; all other
            // queries still run through the real implementation.
            fle.Frame.ExecuteJavaScriptAsync(
                "(function(){var o=window.matchMedia.bind(window);" +
                "window.matchMedia=function(q){" +
                    "if(q==='(prefers-color-scheme: dark)')return{matches:false,media:q,onchange:null,addEventListener:function(){},removeEventListener:function(){},dispatchEvent:function(){return true;}};" +
                    "if(q==='(prefers-color-scheme: light)')return{matches:true,media:q,onchange:null,addEventListener:function(){},removeEventListener:function(){},dispatchEvent:function(){return true;}};" +
                    "return o(q);" +
                "}})();");
            Trace.WriteLine($"[WEBVIEW] Color scheme JS override injected: id={id}");
        };

        cefBrowser.PermissionHandler = new PermissionHandler(id);

        // Suppress popup windows — new-tab navigations are redirected into the current browser.
        cefBrowser.LifeSpanHandler = new LifeSpanHandler(id);

        // Detect render-process crashes and notify the caller via RenderProcessCrashed.
        cefBrowser.RequestHandler = new RenderCrashHandler(id);

        Trace.WriteLine($"[WEBVIEW] Browser created: id={id}, size={width}×{height}, startUrl=about:blank, pendingUrl={entry.PendingUrl ?? "(none)"}]");
        return id;
    }

    /// <summary>
    /// Tag a browser instance with the hex color of its slot (e.g. "#676767").
    /// Used by the permission approval dialog to match the slot theme.
    /// </summary>
    public static void SetBrowserSlotColor(Guid id, string color)
    {
        if (_instances.TryGetValue(id, out var e)) e.SlotColor = color;
    }

    /// <summary>
    /// Returns the WriteableBitmap for a browser instance, or null if not found.
    /// </summary>
    public static WriteableBitmap? GetWriteableBitmap(Guid id)
    {
        return _instances.TryGetValue(id, out var e) ? e.Bitmap : null;
    }

    /// <summary>Returns the current WriteableBitmap pixel dimensions for a browser instance.</summary>
    public static (int Width, int Height) GetBrowserDimensions(Guid id)
    {
        // An unknown id reports (0, 0).
        return _instances.TryGetValue(id, out var e) ? (e.BitmapW, e.BitmapH) : (0, 0);
    }

    /// <summary>
    /// Registers a callback invoked on the UI thread each time a new WriteableBitmap is allocated
    /// for this browser instance (i.e., when the CEF viewport size changes).
    /// The callback should re-read the bitmap and update its Background brush.
    /// </summary>
    public static void SetOnBitmapReplaced(Guid id, Action callback)
    {
        if (_instances.TryGetValue(id, out var e)) e.SetBitmapReplacedListener(callback);
    }

    /// <summary>Adds a bitmap-replaced callback alongside any existing ones. The caller must call
    /// <see cref="RemoveBitmapReplacedCallback"/> on teardown to prevent accumulation.</summary>
    public static void AddBitmapReplacedCallback(Guid id, Action callback)
    {
        if (_instances.TryGetValue(id, out var e)) e.AddBitmapReplacedListener(callback);
    }

    /// <summary>Removes a callback previously registered with <see cref="AddBitmapReplacedCallback"/>.</summary>
    public static void RemoveBitmapReplacedCallback(Guid id, Action callback)
    {
        if (_instances.TryGetValue(id, out var e)) e.RemoveBitmapReplacedListener(callback);
    }

    /// <summary>
    /// Resize a browser's offscreen surface.
    /// </summary>
    public static void ResizeBrowser(Guid id, int width, int height)
    {
        if (!_instances.TryGetValue(id, out var entry)) return;
        entry.Browser.Size = new System.Drawing.Size(width, height);
        // Before initialization only Size is set, and that size is used when the browser is
        // created. WasResized is only valid on an initialized host.
        if (entry.Browser.IsBrowserInitialized)
            entry.Browser.GetBrowserHost()?.WasResized();
        Trace.WriteLine($"[WEBVIEW] Browser resized: id={id}, new size={width}×{height}");
    }

    /// <summary>
    /// Dispose a browser instance and remove it from the singleton registry.
    /// </summary>
    public static void DisposeBrowser(Guid id)
    {
        // The entry is removed before the browser is disposed, so callbacks that arrive later fail
        // their registry lookup and return.
        if (!_instances.TryRemove(id, out var entry)) return;
        entry.Browser.Dispose();
        // Cached permission answers live only as long as the slot. Reopening a slot asks the
        // operator again.
        bool permCleared = _permCache.Remove(id);
        bool mediaPermCleared = _mediaPermCache.Remove(id);
        Trace.WriteLine($"[WEBVIEW] Permission cache cleared on slot close: id={id}, permEntries={(permCleared ? 1 : 0)}, mediaPermEntries={(mediaPermCleared ? 1 : 0)}");
        Trace.WriteLine($"[WEBVIEW] Browser disposed: id={id}");
    }

    /// <summary>
    /// Forward a mouse click (press or release) to the specified browser.
    /// x, y are in WriteableBitmap bitmap pixel coordinates.
    /// isRight=true for right-click (context menu); clickCount=2 for double-click.
    /// </summary>
    public static void SendMouseClick(Guid id, int x, int y, bool isRight, bool isUp, int clickCount = 1)
    {
        if (!_instances.TryGetValue(id, out var entry) ||
            !entry.Browser.IsBrowserInitialized) return;
        var button = isRight ? MouseButtonType.Right : MouseButtonType.Left;
        entry.Browser.GetBrowser()?.GetHost()?.SendMouseClickEvent(
            new MouseEvent(x, y, CefEventFlags.None), button, isUp, clickCount);
    }

    /// <summary>
    /// Forward a mouse-move event to the specified browser.
    /// x, y are in WriteableBitmap bitmap pixel coordinates.
    /// </summary>
    public static void SendMouseMove(Guid id, int x, int y)
    {
        if (!_instances.TryGetValue(id, out var entry) ||
            !entry.Browser.IsBrowserInitialized) return;
        entry.Browser.GetBrowser()?.GetHost()?.SendMouseMoveEvent(
            new MouseEvent(x, y, CefEventFlags.None), mouseLeave: false);
    }

    /// <summary>
    /// Forward a mouse-wheel event to the specified browser.
    /// deltaY is the raw WPF wheel delta (typically ±120 per notch), scrolling the page vertically.
    /// </summary>
    public static void SendMouseWheel(Guid id, int x, int y, int deltaY)
    {
        if (!_instances.TryGetValue(id, out var entry) ||
            !entry.Browser.IsBrowserInitialized) return;
        entry.Browser.GetBrowser()?.GetHost()?.SendMouseWheelEvent(
            new MouseEvent(x, y, CefEventFlags.None), deltaX: 0, deltaY: deltaY);
    }

    /// <summary>
    /// Forward a key event (keydown or keyup) to the specified browser.
    /// </summary>
    public static void SendKey(Guid id, int windowsKeyCode, bool isDown, CefEventFlags modifiers = CefEventFlags.None)
    {
        if (!_instances.TryGetValue(id, out var entry) ||
            !entry.Browser.IsBrowserInitialized) return;
        entry.Browser.GetBrowser()?.GetHost()?.SendKeyEvent(new KeyEvent
        {
            WindowsKeyCode = windowsKeyCode,
            Type = isDown ? KeyEventType.RawKeyDown : KeyEventType.KeyUp,
            Modifiers = modifiers
        });
    }

    /// <summary>
    /// Forward a character (KeyEventType.Char) event to the specified browser.
    /// Used to deliver WM_CHAR-equivalent input for typing in text fields.
    /// </summary>
    public static void SendChar(Guid id, char character, CefEventFlags modifiers = CefEventFlags.None)
    {
        if (!_instances.TryGetValue(id, out var entry) ||
            !entry.Browser.IsBrowserInitialized) return;
        entry.Browser.GetBrowser()?.GetHost()?.SendKeyEvent(new KeyEvent
        {
            WindowsKeyCode = (int)character,
            Type = KeyEventType.Char,
            Modifiers = modifiers
        });
        Trace.WriteLine($"[WEBVIEW] Char sent to browser: id={id}, char='{character}' (0x{(int)character:X2})");
    }

    public static void ExitFullscreenIfActive(Guid id)
    {
        if (!_instances.TryGetValue(id, out var entry) ||
            !entry.Browser.IsBrowserInitialized) return;
        entry.Browser.GetBrowser()?.MainFrame?.EvaluateScriptAsync(
            "if(document.fullscreenElement){document.exitFullscreen();}");
        Trace.WriteLine($"[WEBVIEW] ExitFullscreenIfActive injected: id={id}");
    }

    /// <summary>
    /// Fire CefSharp.IBrowserHost.SendFocusEvent on the specified browser.
    /// </summary>
    public static void SetFocus(Guid id, bool focused)
    {
        if (!_instances.TryGetValue(id, out var entry) ||
            !entry.Browser.IsBrowserInitialized) return;
        entry.Browser.GetBrowser()?.GetHost()?.SendFocusEvent(focused);
        Trace.WriteLine($"[WEBVIEW] SetFocus (SendFocusEvent): id={id}, focused={focused}");
    }

    /// <summary>
    /// Set per-browser volume via HTML5 media element injection.
    /// </summary>
    public static void SetAudioVolume(Guid id, float volume)
    {
        if (!_instances.TryGetValue(id, out var entry)) return;
        // Volume is clamped to 0..1. A request of 1.5 is stored as 1.0, and -0.2 as 0.0.
        entry.Volume = Math.Clamp(volume, 0f, 1f);
        if (entry.Browser.IsBrowserInitialized) InjectVolumeScript(entry);
        Trace.WriteLine($"[WEBVIEW] SetAudioVolume: id={id}, volume={entry.Volume:F2}, method=JS injection");
    }

    /// <summary>Read the last requested volume for a browser instance.</summary>
    public static float GetAudioVolume(Guid id)
    {
        // An unknown id reports full volume, the same as the default for a new entry.
        return _instances.TryGetValue(id, out var e) ? e.Volume : 1f;
    }

    public static void SetAudioMuted(Guid id, bool muted)
    {
        bool found = _instances.TryGetValue(id, out var entry);
        bool initialized = found && entry!.Browser.IsBrowserInitialized;
        Trace.WriteLine($"[WEBVIEW] Entering SetAudioMuted: id={id}, requestedMuted={muted}, browserFound={found}, browserInitialized={initialized}");
        if (!found) return;
        // The requested state is stored even before initialization, so later page loads and frame
        // loads enforce it.
        entry!.IsMuted = muted;
        if (!initialized)
        {
            entry.PendingMuted = muted;
            Trace.WriteLine($"[WEBVIEW] SetAudioMuted deferred (browser not yet initialized): id={id}, pendingMuted={muted}");
            return;
        }
        entry.Browser.GetBrowserHost()?.SetAudioMuted(muted);
        // Also inject JS to mute <audio>/<video> elements in all frames.
        InjectMuteScript(entry);
        Trace.WriteLine($"[WEBVIEW] SetAudioMuted after host call: id={id}, requested muted={muted}, isMuted stored={entry.IsMuted}");
    }

    public static void SetZoomLevel(Guid id, double zoomPercent)
    {
        if (!_instances.TryGetValue(id, out var entry)) return;
        // Zoom is clamped to 10–500%. At the limits the level is about -12.63 at 10% and about
        // 8.83 at 500%.
        entry.ZoomPercent = Math.Clamp(zoomPercent, 10.0, 500.0);
        bool initialized = entry.Browser.IsBrowserInitialized;
        Trace.WriteLine($"[WEBVIEW] SetZoomLevel: id={id}, zoomPercent={entry.ZoomPercent:F0}%, browserInitialized={initialized}");
        if (!initialized) return;
        var level = Math.Log(entry.ZoomPercent / 100.0) / Math.Log(1.2);
        entry.Browser.GetBrowserHost()?.SetZoomLevel(level);
        Trace.WriteLine($"[WEBVIEW] SetZoomLevel applied: id={id}, zoomPercent={entry.ZoomPercent:F0}%, level={level:F4}");
    }

    public static void Navigate(Guid id, string url)
    {
        if (!_instances.TryGetValue(id, out var entry)) return;
        Trace.WriteLine($"[WEBVIEW] Navigate: id={id}, url={url}");
        if (!entry.Browser.IsBrowserInitialized)
        {
            // Later Navigate calls before initialization overwrite one another. Only the last URL
            // is loaded.
            entry.PendingUrl = url;
            Trace.WriteLine($"[WEBVIEW] Navigate deferred (browser not initialized): id={id}, pendingUrl={url}");
            return;
        }
        entry.Browser.Load(url);
    }

    public static void GoBack(Guid id)
    {
        if (!_instances.TryGetValue(id, out var entry) || !entry.Browser.IsBrowserInitialized) return;
        var browser = entry.Browser.GetBrowser();
        Trace.WriteLine($"[WEBVIEW] GoBack: id={id}, canGoBack={browser?.CanGoBack ?? false}, currentUrl={browser?.MainFrame?.Url ?? ""}");
        browser?.GoBack();
    }

    public static void GoForward(Guid id)
    {
        if (!_instances.TryGetValue(id, out var entry) || !entry.Browser.IsBrowserInitialized) return;
        var browser = entry.Browser.GetBrowser();
        Trace.WriteLine($"[WEBVIEW] GoForward: id={id}, canGoForward={browser?.CanGoForward ?? false}, currentUrl={browser?.MainFrame?.Url ?? ""}");
        browser?.GoForward();
    }

    public static void Reload(Guid id)
    {
        if (!_instances.TryGetValue(id, out var entry) || !entry.Browser.IsBrowserInitialized) return;
        Trace.WriteLine($"[WEBVIEW] Reload: id={id}");
        entry.Browser.GetBrowser()?.Reload();
    }

    public static bool CanGoBack(Guid id)
    {
        var result = _instances.TryGetValue(id, out var entry) && entry.Browser.IsBrowserInitialized
            && entry.Browser.GetBrowser() is { CanGoBack: true };
        Trace.WriteLine($"[WEBVIEW] CanGoBack queried: id={id}, result={result}");
        return result;
    }

    public static bool CanGoForward(Guid id)
    {
        var result = _instances.TryGetValue(id, out var entry) && entry.Browser.IsBrowserInitialized
            && entry.Browser.GetBrowser() is { CanGoForward: true };
        Trace.WriteLine($"[WEBVIEW] CanGoForward queried: id={id}, result={result}");
        return result;
    }

    /// <summary>Dispose all browsers and call Cef.Shutdown() on app exit.</summary>
    public static void Shutdown()
    {
        Trace.WriteLine("[WEBVIEW] CefSharp shutdown called on app exit");

        // Armed first, before anything that can block. The watchdog ends the process
        // directly with exit code 0 so a wedged teardown still reads as a clean quit.
        using var watchdog = new Timer(_ =>
        {
            Trace.WriteLine(
                $"[WEBVIEW] 🔴 Teardown exceeded {ShutdownWatchdog.TotalSeconds:0}s — CEF is wedged. " +
                "Ending the process at exit code 0 so the mutex handle is released and the next launch is not routed to a zombie. " +
                "The session cache is left behind and the next startup sweep will reclaim it.");
            Trace.Flush();
            // Exit code 0 is deliberate, so a wedged teardown still counts as a normal quit. The
            // session cache is left for the next startup sweep.
            Environment.Exit(0);
        }, state: null, dueTime: ShutdownWatchdog, period: Timeout.InfiniteTimeSpan);

        foreach (var (browserId, entry) in _instances)
        {
            try
            {
                entry.Browser.Dispose();
                Trace.WriteLine($"[WEBVIEW] Disposed browser {browserId} during shutdown");
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"[WEBVIEW] Browser {browserId} threw on dispose during shutdown: {ex.GetType().Name}: {ex.Message}");
            }
        }
        _instances.Clear();
        if (_initialized)
        {
            // Cef.Shutdown runs after every browser has been disposed and the registry cleared,
            // because browsers still alive at that point can keep it from returning.
            try { Cef.Shutdown(); }
            catch (Exception ex) { Trace.WriteLine($"[WEBVIEW] Cef.Shutdown() threw and was swallowed: {ex.GetType().Name}: {ex.Message}. Teardown continues."); }
            if (_sessionCachePath != null)
            {
                // The cache folder is deleted only after Cef.Shutdown, since CEF holds files open
                // inside it until then. A failure is only logged, and the startup sweep reclaims
                // the folder later.
                try { Directory.Delete(_sessionCachePath, recursive: true); Trace.WriteLine($"[WEBVIEW] Session cache deleted: {_sessionCachePath}"); }
                catch (Exception ex) { Trace.WriteLine($"[WEBVIEW] Session cache delete failed: {ex.Message}"); }
            }
        }
    }

    /// <summary>
    /// Reclaims session caches that previous launches left behind (see
    /// <see cref="ShutdownWatchdog"/>). Does not depend on CEF being initialized.
    /// Runs on a worker so startup is never blocked. Anything held, recent, or unreadable
    /// is skipped. Best-effort; the caller must never await this.
    /// </summary>
    internal static void SweepOrphanedCachesAsync()
    {
        // This is fire-and-forget on the thread pool. Every exception is caught inside, so none
        // reaches an unobserved task.
        _ = Task.Run(() =>
        {
            try { SweepOrphanedCaches(); }
            catch (Exception ex)
            {
                Trace.WriteLine($"[WEBVIEW] Orphaned-cache sweep failed and was swallowed: {ex.GetType().Name}: {ex.Message}");
            }
        });
    }

    private static void SweepOrphanedCaches()
    {
        var tempRoot = Path.GetFullPath(Path.GetTempPath());
        var cutoff = DateTime.UtcNow - OrphanedCacheMinAge;
        int removed = 0, skipped = 0;
        long bytesFreed = 0L;
        foreach (var dir in Directory.EnumerateDirectories(tempRoot, SessionCachePrefix + "*"))
        {
            try
            {
                var fullPath = Path.GetFullPath(dir);
                // A malformed temp value must not be able to steer a recursive delete.
                if (!fullPath.StartsWith(tempRoot, StringComparison.OrdinalIgnoreCase))
                {
                    skipped++;
                    continue;
                }
                var info = new DirectoryInfo(fullPath);
                // Never recurse into a reparse point.
                if (info.Attributes.HasFlag(FileAttributes.ReparsePoint))
                {
                    skipped++;
                    continue;
                }
                // The current session's folder is always skipped, even if the sweep runs before or
                // during initialization.
                if (_sessionCachePath != null && string.Equals(fullPath, Path.GetFullPath(_sessionCachePath), StringComparison.OrdinalIgnoreCase))
                {
                    skipped++;
                    continue;
                }
                // Only the folder's own last-write time is checked. With a one-day minimum age, a
                // folder touched 23 hours ago is kept.
                if (info.LastWriteTimeUtc > cutoff)
                {
                    skipped++;
                    continue;
                }
                // The size is measured before deleting, for the log only. A failed measurement
                // counts as 0 bytes and does not stop the delete.
                var size = DirectorySize(info);
                Directory.Delete(fullPath, recursive: true);
                removed++;
                bytesFreed += size;
            }
            catch (Exception ex)
            {
                // In use, or a child reparse point — both common on a still-running old process.
                skipped++;
                Trace.WriteLine($"[WEBVIEW] Sweep skipped '{Path.GetFileName(dir)}': {ex.GetType().Name}: {ex.Message}");
            }
        }
        // The log line is written only when at least one prefixed folder was found.
        if (removed > 0 || skipped > 0)
            Trace.WriteLine($"[WEBVIEW] Orphaned-cache sweep: {removed} folder(s) removed, {bytesFreed / 1024.0 / 1024.0:0.#} MB reclaimed, {skipped} skipped (in use, too " +
                $"recent, or this session's). Ran on a worker — startup was never blocked.");
    }

    private static long DirectorySize(DirectoryInfo dir)
    {
        // Unreadable folders report 0 bytes, so the reclaimed total can be lower than the space
        // actually freed.
        try { return dir.EnumerateFiles("*", SearchOption.AllDirectories).Sum(static f => f.Length); }
        catch { return 0L; }
    }

    // ------------------------------------------------------------------
    // Internal helpers
    // ------------------------------------------------------------------

    /// <summary>
    /// Builds the script that mutes or unmutes all media elements in a frame. When muting,
    /// it also installs a one-time enforcer that keeps new and replayed media muted.
    /// </summary>
    private static string BuildMuteScript(bool muted)
    {
        if (!muted)
            return "(function(){window.__vidsMute=false;document.querySelectorAll('audio,video').forEach(function(el){el.muted=false;});})();";
        // The enforcer is installed once per document, guarded by __vidsMuteInit. Later calls only
        // flip __vidsMute and mute current elements, so repeated injection does not stack
        // listeners or observers.
        return "(function(){window.__vidsMute=true;if(!window.__vidsMuteInit){window.__vidsMuteInit=true;var mute=function(t){if(window.__vidsMute&&t&&'muted' in t){try{t.muted=true;}catch(e){}}};var d=Object.getOwnPropertyDescriptor(HTMLMediaElement.prototype,'muted');if(d&&d.configurable&&d.get&&d.set){Object.defineProperty(HTMLMediaElement.prototype,'muted',{configurable:true,enumerable:d.enumerable,get:function(){return window.__vidsMute?true:d.get.call(this);},set:function(v){d.set.call(this,window.__vidsMute?true:v);}});}['loadstart','play','playing','volumechange','ratechange','canplay','durationchange'].forEach(function(ev){document.addEventListener(ev,function(e){mute(e.target);},true);});var op=HTMLMediaElement.prototype.play;HTMLMediaElement.prototype.play=function(){mute(this);return op.apply(this,arguments);};var attach=function(){if(document.documentElement){new MutationObserver(function(ms){if(!window.__vidsMute)return;ms.forEach(function(m){m.addedNodes.forEach(function(n){if(n.nodeName==='AUDIO'||n.nodeName==='VIDEO'){mute(n);}else if(n.querySelectorAll){n.querySelectorAll('audio,video').forEach(mute);}});});}).observe(document.documentElement,{childList:true,subtree:true});}else{document.addEventListener('DOMContentLoaded',attach,{once:true});}};attach();}document.querySelectorAll('audio,video').forEach(function(el){el.muted=true;});})();";
    }

    private static void InjectMuteScript(BrowserEntry e)
    {
        // Every frame gets the script, as at frame load: an iframe's enforcer keeps its media
        // muted until its own frame is told.
        if (e.Browser.GetBrowser() is not { } browser) return;
        var script = BuildMuteScript(e.IsMuted);
        foreach (var frameId in browser.GetFrameIdentifiers())
            browser.GetFrameByIdentifier(frameId)?.ExecuteJavaScriptAsync(script);
    }

    /// <summary>
    /// Sets the volume of all current media elements and keeps a MutationObserver that
    /// applies it to media elements added later.
    /// </summary>
    private static void InjectVolumeScript(BrowserEntry e)
    {
        // Invariant culture keeps a dot as the decimal separator. For example, 0.5 becomes
        // "0.5000" even where the system culture would write "0,5000", which would break the
        // script.
        var vol = e.Volume.ToString("F4", CultureInfo.InvariantCulture);
        // Any earlier observer is disconnected first, so each page has one volume observer,
        // holding the latest value.
        var script = "(function(v){\n" +
            "            document.querySelectorAll('audio,video').forEach(function(el){el.volume=v;});\n" +
            "            if(window.__vidsObs){window.__vidsObs.disconnect();}\n" +
            "            window.__vidsObs=new MutationObserver(function(ms){\n" +
            "                ms.forEach(function(m){\n" +
            "                    m.addedNodes.forEach(function(n){\n" +
            "                        if(n.nodeName==='AUDIO'||n.nodeName==='VIDEO'){n.volume=v;}\n" +
            "                        else if(n.querySelectorAll){n.querySelectorAll('audio,video').forEach(function(e){e.volume=v;});}\n" +
            "                    });\n" +
            "                });\n" +
            "            });\n" +
            "            if(document.documentElement)window.__vidsObs.observe(document.documentElement,{childList:true,subtree:true});\n" +
            "        })(" + vol + ");";
        e.Browser.ExecuteScriptAsync(script);
    }

    /// <summary>
    /// Copies the CEF paint buffer and writes it into the slot's WriteableBitmap on the UI
    /// thread. Frames arriving while the previous one is still being written are dropped.
    /// </summary>
    private static void OnBrowserPaint(Guid id, OnPaintEventArgs e)
    {
        if (e.IsPopup) return;
        if (!_instances.TryGetValue(id, out var entry)) return;
        // Frames that arrive while the UI thread is still writing the previous one are dropped,
        // not queued, so at most one frame per browser is in flight. The flag is set here on the
        // CEF paint thread and cleared only in the dispatcher callback's finally block.
        if (entry.PaintInProgress) return;
        entry.PaintInProgress = true;

        int w = e.Width, h = e.Height;
        // The buffer is 32-bit BGRA, four bytes per pixel. For example, 1920×1080 gives 8,294,400
        // bytes. The buffer is reallocated only when this size changes.
        int size = w * h * 4;
        if (entry.PixelBuffer == null || entry.PixelBuffer.Length != size)
            entry.PixelBuffer = new byte[size];
        // BufferHandle is valid only while this handler runs, so the pixels must be copied before
        // the UI-thread post. The reused PixelBuffer is safe to hand over because PaintInProgress
        // blocks the next copy until the UI write has finished.
        Marshal.Copy(e.BufferHandle, entry.PixelBuffer, 0, size);
        var pixels = entry.PixelBuffer;

        Application.Current?.Dispatcher.InvokeAsync(() =>
        {
            try
            {
                bool replaced = false;
                // A size change replaces the whole WriteableBitmap instead of resizing it.
                // Subscribers hold the old instance, so they are told only after the new one has
                // its first frame written. That avoids showing a blank surface.
                if (entry.BitmapW != w || entry.BitmapH != h)
                {
                    entry.BitmapW = w;
                    entry.BitmapH = h;
                    entry.Bitmap = new WriteableBitmap(w, h, 96, 96, PixelFormats.Bgra32, null);
                    replaced = true;
                }
                // The stride is one row of BGRA bytes, w * 4. For example, 1920 wide gives 7680.
                entry.Bitmap!.WritePixels(new Int32Rect(0, 0, w, h), pixels, w * 4, 0);
                if (replaced) entry.InvokeBitmapReplaced();
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"[WEBVIEW] WritePixels error: {ex.Message}");
            }
            finally
            {
                // This is cleared in finally so a failed WritePixels still lets the next frame in.
                // Otherwise the slot would freeze on its last image.
                entry.PaintInProgress = false;
            }
        }, DispatcherPriority.Render);
    }

    // Read on CEF's paint and frame threads while the UI thread adds and removes slots.
    private static readonly ConcurrentDictionary<Guid, BrowserEntry> _instances = new();

    // Permission caches: (slot, origin, flag) → allowed, for the slot's lifetime.
    // Both the combined flags of a request and each individual flag bit are stored, so a
    // later request for any subset of already-answered flags is served from the cache.
    //
    // Two separate caches are maintained because Chromium delivers permissions through two
    // distinct CefSharp handler methods depending on the request path:
    //   OnRequestMediaAccessPermission → getUserMedia / screen capture
    //   OnShowPermissionPrompt         → browser-native permission prompts (notifications, etc.)
    // They have different flag vocabularies (MediaAccessPermissionType vs PermissionRequestType) and
    // different allow/cancel semantics (Continue(flags) vs Continue(result)).
    private static readonly Dictionary<Guid, Dictionary<(string origin, PermissionRequestType flag), bool>> _permCache = new();
    private static readonly Dictionary<Guid, Dictionary<(string origin, MediaAccessPermissionType flag), bool>> _mediaPermCache = new();

    private sealed class BrowserEntry
    {
        public required ChromiumWebBrowser Browser { get; init; }

        // Set on the CEF paint thread, cleared on the UI thread once the frame is written.
        public volatile bool PaintInProgress;

        // UI-thread callbacks invoked after a new WriteableBitmap is allocated (viewport resize).
        // Managed as a multicast delegate to support multiple independent subscribers.
        private Action? _bitmapReplacedCallbacks;

        public WriteableBitmap? Bitmap { get; set; }
        public int BitmapW { get; set; }
        public int BitmapH { get; set; }
        public byte[]? PixelBuffer { get; set; }   // reused copy target; reallocated on resize
        public double ZoomPercent { get; set; } = 100.0;
        public bool? PendingMuted { get; set; }    // non-null if mute requested before init
        public string? PendingUrl { get; set; }   // non-null if navigate requested before init
        public bool IsMuted { get; set; } = true;
        public float Volume { get; set; } = 1.0f;
        public string SlotColor { get; set; } = "#555555";

        /// <summary>Adds a UI-thread callback invoked after a new WriteableBitmap is allocated.
        /// Multiple callbacks can be registered; use <see cref="SetBitmapReplacedListener"/>
        /// for callers that only ever have one subscriber per browser instance.</summary>
        public void AddBitmapReplacedListener(Action cb) => _bitmapReplacedCallbacks += cb;

        /// <summary>Removes a previously registered UI-thread callback.</summary>
        public void RemoveBitmapReplacedListener(Action cb) => _bitmapReplacedCallbacks -= cb;

        /// <summary>Replaces the entire callback chain with a single callback.</summary>
        public void SetBitmapReplacedListener(Action cb) => _bitmapReplacedCallbacks = cb;

        /// <summary>Invokes all registered bitmap-replaced callbacks. Safe when none are registered.</summary>
        public void InvokeBitmapReplaced() => _bitmapReplacedCallbacks?.Invoke();
    }

    // Suppress all CefSharp popup windows (window.open / target=_blank). Returning true from
    // OnBeforePopup cancels the popup creation; no child browser is materialized. New-tab
    // navigations with a real URL are loaded into the current browser instead.
    private sealed class LifeSpanHandler : ILifeSpanHandler
    {
        private readonly Guid _id;

        public LifeSpanHandler(Guid id) => _id = id;

        public bool OnBeforePopup(IWebBrowser chromiumWebBrowser, IBrowser browser,
            IFrame frame, string targetUrl, string targetFrameName,
            WindowOpenDisposition targetDisposition, bool userGesture,
            IPopupFeatures popupFeatures, IWindowInfo windowInfo,
            IBrowserSettings browserSettings, ref bool noJavascriptAccess,
            out IWebBrowser? newBrowser)
        {
            newBrowser = null!;
            bool isNewTabNav = targetDisposition is WindowOpenDisposition.NewForegroundTab or WindowOpenDisposition.NewBackgroundTab;
            bool hasRealUrl      = !string.IsNullOrEmpty(targetUrl) && targetUrl != "about:blank";
            if (isNewTabNav && hasRealUrl)
            {
                Trace.WriteLine($"[WEBVIEW] Popup intercepted (redirect to current): id={_id}, " +
                    $"url={targetUrl}, disposition={targetDisposition}, userGesture={userGesture}");
                // The load is posted to the UI thread, and the browser is looked up again there,
                // since the slot may have been disposed in between.
                Application.Current?.Dispatcher.InvokeAsync(() =>
                {
                    if (CefSharpService._instances.TryGetValue(_id, out var e) && e.Browser.IsBrowserInitialized)
                        e.Browser.Load(targetUrl);
                }, DispatcherPriority.Normal);
            }
            else
            {
                Trace.WriteLine($"[WEBVIEW] Popup suppressed: id={_id}, " +
                    $"url={targetUrl}, disposition={targetDisposition}, userGesture={userGesture}");
            }
            // Returning true always cancels CEF's popup, so no child browser is created. A real
            // new-tab URL is loaded into this browser instead.
            return true;
        }
        public void OnAfterCreated(IWebBrowser chromiumWebBrowser, IBrowser browser) { }
        public bool DoClose(IWebBrowser chromiumWebBrowser, IBrowser browser) => false;
        public void OnBeforeClose(IWebBrowser chromiumWebBrowser, IBrowser browser) { }
    }

    private sealed class RenderCrashHandler : RequestHandler
    {
        private readonly Guid _id;

        public RenderCrashHandler(Guid id) => _id = id;

        protected override void OnRenderProcessTerminated(IWebBrowser chromiumWebBrowser,
            IBrowser browser, CefTerminationStatus status, int errorCode, string errorMessage)
        {
            // Crashes are reported only for browsers still registered. This event fires on the CEF
            // thread, not the UI thread.
            if (!_instances.TryGetValue(_id, out _)) return;
            Trace.WriteLine($"[WEBVIEW] Crash detected: id={_id}, status={status}");
            RenderProcessCrashed?.Invoke(_id, status);
        }
    }

    private sealed partial class PermissionHandler : IPermissionHandler
    {
        private readonly Guid _id;

        private readonly Dictionary<string, MediaBatch>  _mediaBatches  = new();
        private readonly Dictionary<string, PromptBatch> _promptBatches = new();

        private sealed class MediaBatch
        {
            public MediaAccessPermissionType Combined;
            public DispatcherTimer? Timer;
            public readonly List<IMediaAccessCallback> Cbs = new();
        }

        private sealed class PromptBatch
        {
            public PermissionRequestType Combined;
            public DispatcherTimer? Timer;
            public readonly List<IPermissionPromptCallback> Cbs = new();
        }

        public PermissionHandler(Guid id) => _id = id;

        /// <summary>
        /// Handles getUserMedia / screen-capture permission requests.
        ///
        /// - Requests that are already cached for the origin are answered at once.
        /// - Otherwise requests from the same origin are batched for 500 ms and answered
        ///   together after a single approval dialog.
        /// - URL normalization: Uri.TryCreate().GetLeftPart(Authority) so trailing-slash
        ///   or path variations on the same origin collapse to one batch entry.
        /// </summary>
        public bool OnRequestMediaAccessPermission(IWebBrowser chromiumWebBrowser, IBrowser browser,
            IFrame frame, string requestingOrigin, MediaAccessPermissionType requestedPermissions,
            IMediaAccessCallback callback)
        {
            // Returning false for an empty request leaves it to CEF's default handling.
            if (requestedPermissions == MediaAccessPermissionType.None) return false;
            var individual = IndividualMediaFlags(requestedPermissions);
            Trace.WriteLine($"[WEBVIEW] Permission request entry (media): id={_id}, rawOrigin={requestingOrigin}, " +
                $"flags=0x{(int)requestedPermissions:X} ({requestedPermissions}), individual=[{string.Join("|", individual)}]");
            Application.Current?.Dispatcher.InvokeAsync(() =>
            {
                var normOrigin = NormalizeOrigin(requestingOrigin);
                if (_mediaPermCache.TryGetValue(_id, out var cache))
                {
                    var flags = IndividualMediaFlags(requestedPermissions).ToList();
                    // If the request does not split into individual flags, the combined value is
                    // used as its own cache key.
                    if (flags.Count == 0) flags.Add(requestedPermissions);
                    // A cached answer is used only when every individual flag of the request is
                    // cached. If any flag is missing, the request goes into a batch.
                    if (flags.All(f => cache.ContainsKey((normOrigin, f))))
                    {
                        // The request is allowed only when every flag it asks for was allowed;
                        // flags answered in separate dialogs can differ.
                        var allowed = flags.All(f => cache[(normOrigin, f)]);
                        Trace.WriteLine($"[WEBVIEW] Permission cache hit (media): id={_id}, origin={normOrigin}, " +
                            $"flags=0x{(int)requestedPermissions:X}, allowed={allowed}");
                        if (allowed) callback.Continue(requestedPermissions);
                        else callback.Cancel();
                        return;
                    }
                    Trace.WriteLine($"[WEBVIEW] Permission cache miss (media): id={_id}, origin={normOrigin}, " +
                        $"flags=0x{(int)requestedPermissions:X}, uncached=[{string.Join("|", flags.Where(f => !cache.ContainsKey((normOrigin, f))))}]");
                }
                else Trace.WriteLine($"[WEBVIEW] Permission cache miss (media): id={_id}, origin={normOrigin}, no slot cache yet");

                if (!_mediaBatches.TryGetValue(normOrigin, out var batch))
                {
                    batch = new MediaBatch();
                    _mediaBatches[normOrigin] = batch;
                }
                // Requests from one origin within 500 ms are merged, so one dialog covers them
                // all. Every callback waiting in the batch gets the same answer for the combined
                // flags.
                batch.Combined |= requestedPermissions;
                batch.Cbs.Add(callback);

                // Only the first request of a batch starts the timer. Later ones join without
                // extending the 500 ms window.
                if (batch.Timer == null)
                {
                    var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
                    timer.Tick += (_, _) =>
                    {
                        timer.Stop();
                        batch.Timer = null;
                        // The batch is removed before the modal dialog opens. Requests that arrive
                        // while it is showing start a new batch instead of joining one that is
                        // already being answered.
                        _mediaBatches.Remove(normOrigin);
                        FlushMediaBatch(normOrigin, batch);
                    };
                    batch.Timer = timer;
                    timer.Start();
                    Trace.WriteLine($"[WEBVIEW] Permission batch timer started (media): id={_id}, origin={normOrigin}");
                }
                else Trace.WriteLine($"[WEBVIEW] Permission batch merged (media): id={_id}, origin={normOrigin}, " +
                    $"newFlags=0x{(int)requestedPermissions:X}, batchCombined=0x{(int)batch.Combined:X}");
            }, DispatcherPriority.Normal);
            // Returning true means the callback will be answered later on the UI thread, after the
            // cache check or batching.
            return true;
        }

        public void OnDismissPermissionPrompt(IWebBrowser chromiumWebBrowser, IBrowser browser,
            ulong promptId, PermissionRequestResult result)
        {
            // No bookkeeping needed: the batch is flushed when the 500ms timer expires.
        }

        /// <summary>
        /// Handles browser-native permission prompt requests. Mirrors the media-path batching
        /// logic but answers with PermissionRequestResult.Accept / Deny and keeps a separate cache.
        /// </summary>
        public bool OnShowPermissionPrompt(IWebBrowser chromiumWebBrowser, IBrowser browser,
            ulong promptId, string requestingOrigin, PermissionRequestType requestedPermissions,
            IPermissionPromptCallback callback)
        {
            if (requestedPermissions == PermissionRequestType.None) return false;
            var individual = IndividualPromptFlags(requestedPermissions);
            Trace.WriteLine($"[WEBVIEW] Permission request entry (prompt): id={_id}, rawOrigin={requestingOrigin}, " +
                $"flags=0x{(int)requestedPermissions:X} ({requestedPermissions}), individual=[{string.Join("|", individual)}]");
            Application.Current?.Dispatcher.InvokeAsync(() =>
            {
                var normOrigin = NormalizeOrigin(requestingOrigin);
                if (_permCache.TryGetValue(_id, out var cache))
                {
                    var flags = IndividualPromptFlags(requestedPermissions).ToList();
                    if (flags.Count == 0) flags.Add(requestedPermissions);
                    if (flags.All(f => cache.ContainsKey((normOrigin, f))))
                    {
                        var allowed = flags.All(f => cache[(normOrigin, f)]);
                        Trace.WriteLine($"[WEBVIEW] Permission cache hit (prompt): id={_id}, origin={normOrigin}, " +
                            $"flags=0x{(int)requestedPermissions:X}, allowed={allowed}");
                        callback.Continue(allowed ? PermissionRequestResult.Accept : PermissionRequestResult.Deny);
                        return;
                    }
                    Trace.WriteLine($"[WEBVIEW] Permission cache miss (prompt): id={_id}, origin={normOrigin}, " +
                        $"flags=0x{(int)requestedPermissions:X}, uncached=[{string.Join("|", flags.Where(f => !cache.ContainsKey((normOrigin, f))))}]");
                }
                else Trace.WriteLine($"[WEBVIEW] Permission cache miss (prompt): id={_id}, origin={normOrigin}, no slot cache yet");

                if (!_promptBatches.TryGetValue(normOrigin, out var batch))
                {
                    batch = new PromptBatch();
                    _promptBatches[normOrigin] = batch;
                }

                batch.Combined |= requestedPermissions;
                batch.Cbs.Add(callback);

                if (batch.Timer == null)
                {
                    var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
                    timer.Tick += (_, _) =>
                    {
                        timer.Stop();
                        batch.Timer = null;
                        // Same ordering as the media path: the batch is removed before the dialog
                        // opens, so requests arriving during it start a new batch.
                        _promptBatches.Remove(normOrigin);
                        FlushPromptBatch(normOrigin, batch);
                    };
                    batch.Timer = timer;
                    timer.Start();
                    Trace.WriteLine($"[WEBVIEW] Permission batch timer started (prompt): id={_id}, origin={normOrigin}");
                }
                else Trace.WriteLine($"[WEBVIEW] Permission batch merged (prompt): id={_id}, origin={normOrigin}, " +
                    $"newFlags=0x{(int)requestedPermissions:X}, batchCombined=0x{(int)batch.Combined:X}");
            }, DispatcherPriority.Normal);
            return true;
        }

        private void FlushMediaBatch(string normOrigin, MediaBatch batch)
        {
            // The cache is checked again at flush time, because a dialog for another batch may
            // have answered these flags while this batch waited.
            if (_mediaPermCache.TryGetValue(_id, out var existCache))
            {
                var flags = IndividualMediaFlags(batch.Combined).ToList();
                if (flags.Count == 0) flags.Add(batch.Combined);
                if (flags.All(f => existCache.ContainsKey((normOrigin, f))))
                {
                    var cachedAllowed = flags.All(f => existCache[(normOrigin, f)]);
                    Trace.WriteLine($"[WEBVIEW] Permission batch flushed from cache (media): id={_id}, origin={normOrigin}, " +
                        $"allowed={cachedAllowed}, count={batch.Cbs.Count}");
                    foreach (var cb in batch.Cbs)
                    {
                        if (cachedAllowed) cb.Continue(batch.Combined);
                        else cb.Cancel();
                    }
                    return;
                }
            }
            Trace.WriteLine($"[WEBVIEW] Permission decision shown (media): id={_id}, origin={normOrigin}, " +
                $"flags=0x{(int)batch.Combined:X} ({batch.Combined}), count={batch.Cbs.Count}");
            var domain = ExtractDomain(normOrigin);
            var perms  = FormatMediaPermissions(batch.Combined);
            // If the slot is already gone, the dialog falls back to the default slot color.
            var color  = _instances.TryGetValue(_id, out var e) ? e.SlotColor : "#555555";
            var dlg    = new Views.WebPermissionDialog(domain, perms, color)
                { Owner = Application.Current.MainWindow };
            // The dialog is modal, and every callback in the batch waits for this one answer.
            dlg.ShowDialog();
            var allowed = dlg.Allowed;

            // Store both the batch-combined flags AND each individual media-flag bit as separate keys,
            // then mirror microphone/camera into the prompt-path cache so a later prompt for the
            // same device hits the cache instead of re-showing the dialog.
            if (!_mediaPermCache.ContainsKey(_id))
                _mediaPermCache[_id] = new Dictionary<(string, MediaAccessPermissionType), bool>();
            var mediaInserted = new List<string> { $"0x{(int)batch.Combined:X}" };
            // Both the combined key and each individual flag are written, so a later request for
            // any subset of these flags is a cache hit.
            _mediaPermCache[_id][(normOrigin, batch.Combined)] = allowed;
            foreach (var flag in IndividualMediaFlags(batch.Combined))
            {
                _mediaPermCache[_id][(normOrigin, flag)] = allowed;
                mediaInserted.Add($"0x{(int)flag:X}({flag})");
            }
            Trace.WriteLine($"[WEBVIEW] Permission cache write (media): id={_id}, origin={normOrigin}, allowed={allowed}, " +
                $"keys=[{string.Join(", ", mediaInserted)}]");
            // Cross-path prompt write only for the media flags that match prompt flags (mic+camera).
            if (!_permCache.ContainsKey(_id))
                _permCache[_id] = new Dictionary<(string, PermissionRequestType), bool>();
            // Only microphone and camera have a counterpart in the prompt path. Screen capture
            // answers are not mirrored.
            if (batch.Combined.HasFlag(MediaAccessPermissionType.DeviceAudioCapture))
                _permCache[_id][(normOrigin, PermissionRequestType.MicStream)] = allowed;
            if (batch.Combined.HasFlag(MediaAccessPermissionType.DeviceVideoCapture))
                _permCache[_id][(normOrigin, PermissionRequestType.CameraStream)] = allowed;
            if (batch.Combined.HasFlag(MediaAccessPermissionType.DeviceAudioCapture) ||
                batch.Combined.HasFlag(MediaAccessPermissionType.DeviceVideoCapture))
                Trace.WriteLine($"[WEBVIEW] Permission cross-cache write (media→prompt): id={_id}, origin={normOrigin}, allowed={allowed}");

            foreach (var cb in batch.Cbs)
            {
                if (allowed) cb.Continue(batch.Combined);
                else cb.Cancel();
            }
        }

        private void FlushPromptBatch(string normOrigin, PromptBatch batch)
        {
            // The prompt cache is checked again at flush time, as in the media path.
            if (_permCache.TryGetValue(_id, out var existCache))
            {
                var flags = IndividualPromptFlags(batch.Combined).ToList();
                if (flags.Count == 0) flags.Add(batch.Combined);
                if (flags.All(f => existCache.ContainsKey((normOrigin, f))))
                {
                    var cachedAllowed = flags.All(f => existCache[(normOrigin, f)]);
                    Trace.WriteLine($"[WEBVIEW] Permission batch flushed from cache (prompt): id={_id}, origin={normOrigin}, " +
                        $"allowed={cachedAllowed}, count={batch.Cbs.Count}");
                    foreach (var cb in batch.Cbs)
                        cb.Continue(cachedAllowed ? PermissionRequestResult.Accept : PermissionRequestResult.Deny);
                    return;
                }
            }
            Trace.WriteLine($"[WEBVIEW] Permission decision shown (prompt): id={_id}, origin={normOrigin}, " +
                $"flags=0x{(int)batch.Combined:X} ({batch.Combined}), count={batch.Cbs.Count}");
            var domain = ExtractDomain(normOrigin);
            var perms  = FormatPermissions(batch.Combined);
            var color  = _instances.TryGetValue(_id, out var e) ? e.SlotColor : "#555555";
            var dlg    = new Views.WebPermissionDialog(domain, perms, color)
                { Owner = Application.Current.MainWindow };
            dlg.ShowDialog();
            var allowed = dlg.Allowed;

            // Store both the batch-combined flags AND each individual prompt-flag bit as separate keys,
            // then mirror microphone/camera into the media-path cache so a later getUserMedia()
            // call hits the cache instead of showing a second permission dialog.
            if (!_permCache.ContainsKey(_id))
                _permCache[_id] = new Dictionary<(string, PermissionRequestType), bool>();
            var promptInserted = new List<string> { $"0x{(int)batch.Combined:X}" };
            _permCache[_id][(normOrigin, batch.Combined)] = allowed;
            foreach (var flag in IndividualPromptFlags(batch.Combined))
            {
                _permCache[_id][(normOrigin, flag)] = allowed;
                promptInserted.Add($"0x{(int)flag:X}({flag})");
            }
            Trace.WriteLine($"[WEBVIEW] Permission cache write (prompt): id={_id}, origin={normOrigin}, allowed={allowed}, " +
                $"keys=[{string.Join(", ", promptInserted)}]");
            // Cross-path media write only for prompt bits that match media flags (mic+camera).
            if (!_mediaPermCache.ContainsKey(_id))
                _mediaPermCache[_id] = new Dictionary<(string, MediaAccessPermissionType), bool>();
            // Only microphone and camera are mirrored into the media cache. Other prompt
            // permissions have no media flag.
            if (batch.Combined.HasFlag(PermissionRequestType.MicStream))
                _mediaPermCache[_id][(normOrigin, MediaAccessPermissionType.DeviceAudioCapture)] = allowed;
            if (batch.Combined.HasFlag(PermissionRequestType.CameraStream))
                _mediaPermCache[_id][(normOrigin, MediaAccessPermissionType.DeviceVideoCapture)] = allowed;
            if (batch.Combined.HasFlag(PermissionRequestType.MicStream) ||
                batch.Combined.HasFlag(PermissionRequestType.CameraStream))
                Trace.WriteLine($"[WEBVIEW] Permission cross-cache write (prompt→media): id={_id}, origin={normOrigin}, allowed={allowed}");

            foreach (var cb in batch.Cbs)
                cb.Continue(allowed ? PermissionRequestResult.Accept : PermissionRequestResult.Deny);
        }

        /// <summary>
        /// Each single media flag set in <paramref name="flags"/>, lowest bit first. None is left
        /// out, so an empty request yields nothing.
        /// </summary>
        private static IEnumerable<MediaAccessPermissionType> IndividualMediaFlags(MediaAccessPermissionType flags)
            => Enum.GetValues<MediaAccessPermissionType>()
                .Where(f => f != MediaAccessPermissionType.None && flags.HasFlag(f));

        /// <summary>
        /// Each single prompt flag set in <paramref name="flags"/>, lowest bit first. None is left
        /// out, so an empty request yields nothing.
        /// </summary>
        private static IEnumerable<PermissionRequestType> IndividualPromptFlags(PermissionRequestType flags)
            => Enum.GetValues<PermissionRequestType>()
                .Where(f => f != PermissionRequestType.None && flags.HasFlag(f));

        /// <summary>
        /// Normalize a raw origin URL to scheme://host[:port] for reliable batching.
        /// </summary>
        private static string NormalizeOrigin(string origin)
        {
            // A string that is not an absolute URI is used unchanged as its own key.
            if (Uri.TryCreate(origin, UriKind.Absolute, out var u))
                return u.GetLeftPart(UriPartial.Authority);
            return origin;
        }

        /// <summary>Extract hostname from a normalized origin URL for dialog display.</summary>
        private static string ExtractDomain(string origin)
        {
            if (Uri.TryCreate(origin, UriKind.Absolute, out var u))
                return u.Host;
            return origin;
        }

        /// <summary>
        /// Format MediaAccessPermissionType flags as a human-readable string with ", " delimiter.
        /// </summary>
        private static string FormatMediaPermissions(MediaAccessPermissionType flags)
        {
            var names = new List<string>();
            if (flags.HasFlag(MediaAccessPermissionType.DeviceAudioCapture)) names.Add("Microphone");
            if (flags.HasFlag(MediaAccessPermissionType.DeviceVideoCapture)) names.Add("Camera");
            if (flags.HasFlag(MediaAccessPermissionType.DesktopAudioCapture)) names.Add("Screen Audio");
            if (flags.HasFlag(MediaAccessPermissionType.DesktopVideoCapture)) names.Add("Screen Capture");
            // Flags without a name here are left out. A request made only of such flags produces
            // an empty string.
            return string.Join(", ", names);
        }

        /// <summary>
        /// Format PermissionRequestType flags as a human-readable string with ", " delimiter.
        /// Duplicate names are collapsed.
        /// </summary>
        private static string FormatPermissions(PermissionRequestType flags)
        {
            var names = new List<string>();
            if (flags.HasFlag(PermissionRequestType.ArSession)) names.Add("AR Session");
            if (flags.HasFlag(PermissionRequestType.CameraPanTiltZoom)) names.Add("Camera (Pan/Tilt/Zoom)");
            if (flags.HasFlag(PermissionRequestType.CameraStream)) names.Add("Camera");
            if (flags.HasFlag(PermissionRequestType.CapturedSurfaceControl)) names.Add("Screen Capture Control");
            if (flags.HasFlag(PermissionRequestType.Clipboard)) names.Add("Clipboard");
            if (flags.HasFlag(PermissionRequestType.TopLevelStorageAccess)) names.Add("Storage Access");
            if (flags.HasFlag(PermissionRequestType.DiskQuota)) names.Add("Storage Quota");
            if (flags.HasFlag(PermissionRequestType.LocalFonts)) names.Add("Local Fonts");
            if (flags.HasFlag(PermissionRequestType.Geolocation)) names.Add("Location");
            if (flags.HasFlag(PermissionRequestType.HandTracking)) names.Add("Hand Tracking");
            if (flags.HasFlag(PermissionRequestType.IdentityProvider)) names.Add("Identity Provider");
            if (flags.HasFlag(PermissionRequestType.IdleDetection)) names.Add("Idle Detection");
            if (flags.HasFlag(PermissionRequestType.MicStream)) names.Add("Microphone");
            if (flags.HasFlag(PermissionRequestType.MidiSysex)) names.Add("MIDI (SysEx)");
            if (flags.HasFlag(PermissionRequestType.MultipleDownloads)) names.Add("Multiple Downloads");
            if (flags.HasFlag(PermissionRequestType.Notifications)) names.Add("Notifications");
            if (flags.HasFlag(PermissionRequestType.KeyboardLock)) names.Add("Keyboard Lock");
            if (flags.HasFlag(PermissionRequestType.PointerLock)) names.Add("Pointer Lock");
            if (flags.HasFlag(PermissionRequestType.ProtectedMediaIdentifier)) names.Add("Protected Media");
            if (flags.HasFlag(PermissionRequestType.RegisterProtocolHandler)) names.Add("Protocol Handler");
            if (flags.HasFlag(PermissionRequestType.StorageAccess)) names.Add("Storage Access");
            if (flags.HasFlag(PermissionRequestType.VrSession)) names.Add("VR Session");
            if (flags.HasFlag(PermissionRequestType.WebAppInstallation)) names.Add("Web App Installation");
            if (flags.HasFlag(PermissionRequestType.WindowManagement)) names.Add("Window Management");
            if (flags.HasFlag(PermissionRequestType.FileSystemAccess)) names.Add("File System");
            if (flags.HasFlag(PermissionRequestType.LocalNetwork)) names.Add("Local Network");
            if (flags.HasFlag(PermissionRequestType.LocalNetworkAccess)) names.Add("Local Network");
            if (flags.HasFlag(PermissionRequestType.LoopbackNetwork)) names.Add("Loopback Network");
            // Distinct is needed because StorageAccess and TopLevelStorageAccess both map to
            // "Storage Access", and LocalNetwork and LocalNetworkAccess both map to "Local
            // Network".
            return string.Join(", ", names.Distinct());
        }
    }
}
