/*
 * Runs the WPF application's startup and shutdown: a named mutex keeps one primary instance, and
 * later launches forward a .vids path to it over a named pipe and then exit. The primary sets up
 * trace logging and session services, then verifies the licence offline behind the splash before
 * MainWindow is built, so the recorded slot cap is in place when the window's view model is
 * created. Local flags shared by closures make the key gate open only after both the fly-in
 * sequence has completed and the splash has closed, whether the launch was gated from the start or
 * a background online refresh armed a late gate through _requestLateGate. Sign-out, verdict
 * re-adoption, the HKCU .vids association for an installed layout, and on-launch wallpaper
 * recovery also live here. OnExit restores the sound settings and shuts services down, but only in
 * the primary instance.
 */
using System.IO;
using System.IO.Pipes;
using System.Windows;
using DralaFen.App.Services;
using DralaFen.App.Views;
using Microsoft.Win32;

namespace DralaFen.App;

public partial class App : Application
{
    public App()
    {
        // Runs in the constructor, which comes before OnStartup, so the component library is
        // licensed before any window is created.
        Syncfusion.Licensing.SyncfusionLicenseProvider.RegisterLicense(SyncfusionLicenseKey);
    }

    private const string SyncfusionLicenseKey = "YOUR_SYNCFUSION_LICENSE_KEY";

    /// <summary>
    /// Declared for RegisterFileAssociation, which calls it once after writing the association keys
    /// so that Explorer refreshes its icons.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("shell32.dll")]
    private static extern void SHChangeNotify(int wEventId, int uFlags, nint dwItem1, nint dwItem2);

    /// <summary>
    /// Created when the type initialises and shared for the whole process; startup wallpaper
    /// recovery and every licence path read and write through these two instances.
    /// </summary>
    public static WallpaperService WallpaperService { get; } = new();
    internal static AppSettingsService AppSettings { get; } = new();

    // Single-instance
    private static System.Threading.Mutex? _singleInstanceMutex;
    /// <summary>
    /// Copied from the mutex's createdNew flag. OnExit uses it to decide whether to run the primary
    /// teardown, including sound restore and the mutex release.
    /// </summary>
    private static bool _isPrimaryInstance;

    // Environment snapshot — built before the splash shows.
    private static DralaFen.App.Services.EnvironmentSnapshotService? _environmentSnapshot;

    // FIX-LATEGATE. Installed by OnStartup once the splash window and
    // MainWindow both exist. When a refusal lands on an ungated launch,
    // this raises the gate on the calm path — once the splash is gone and
    // the fly-in has finished.
    private static System.Action? _requestLateGate;

    /// <summary>
    /// Lets ShowStartupCrashPromptIfDue run at most once per process, whether it is reached from
    /// the splash fade or from RunStartupGate.
    /// </summary>
    private static bool _crashPromptDone;

    // One row per notch of a standard wheel.
    private const double ComboWheelRowsPerNotch = 1d;

    /// <summary>
    /// At most one of these two is set per launch: the path when the .vids argument exists on disk,
    /// the error when it does not. Both stay null when there is no .vids argument.
    /// </summary>
    public static string? PendingPresetPath { get; private set; }
    public static string? PendingPresetError { get; private set; }

    /// <summary>
    /// Replaced by the startup check, post-gate adoption, sign-out and ReadoptVerdictAfterRefresh,
    /// so it holds the most recent offline verdict and not only the one from startup.
    /// </summary>
    public static DralaFen.App.Services.LicenceVerdict StartupLicenceVerdict { get; private set; }
    public static DralaFen.App.Services.OnlineLicenceResult? LatestOnlineResult { get; private set; }

    internal static void RecordOnlineResult(DralaFen.App.Services.OnlineLicenceResult result)
    {
        // Only stores the result and traces its state. Callers decide when an online answer counts
        // as the latest one.
        LatestOnlineResult = result;
        System.Diagnostics.Trace.WriteLine(
            $"[LICENCE] Latest online result recorded: state={result.State} " +
            "— this is what the offline toast pair re-tests on every 5-hour tick.");
    }

    /// <summary>
    /// Set to true only by AdoptPostGateVerdict, which means a gate was satisfied this launch, even
    /// if the re-verify afterwards did not return Valid.
    /// </summary>
    public static bool LicenceAdoptedThisLaunch { get; private set; }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // The debug log sits in the temp folder and is rewritten at each launch, starting with the
        // build identity line. A failed write is ignored so that logging can never block startup.
        var debugLogPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "dralafen-debug.log");
        try
        {
            System.IO.File.WriteAllText(debugLogPath, BuildInfo.QualifiedIdentityLine + Environment.NewLine);
        }
        catch
        {
        }
        System.Diagnostics.Trace.Listeners.Add(new System.Diagnostics.TextWriterTraceListener(debugLogPath));
        // Flushing every write keeps the last lines on disk even if the process dies without a
        // clean exit.
        System.Diagnostics.Trace.AutoFlush = true;
        VideoFailTraceService.Install();
        VelopackTraceLogger.ReplayIntoTrace();
        // The exception hooks are installed before the mutex check, so a crash in a secondary
        // instance is logged too.
        HookGlobalExceptionLogging();

        // initiallyOwned is true and createdNew reports whether this process created the named
        // mutex. If it is false, another instance already holds it, and this launch forwards its
        // argument and shuts down before starting any service.
        _singleInstanceMutex = new System.Threading.Mutex(true, "DralaFen.SingleInstance", out var createdNew);
        _isPrimaryInstance = createdNew;
        if (!createdNew)
        {
            // Forwards the first argument ending in .vids, or an empty string when there is none.
            // The primary still receives one line either way and passes it on to HandleIpcPath.
            var forwardedPath = Array.Find(e.Args, a => a.EndsWith(".vids", StringComparison.OrdinalIgnoreCase)) ?? "";
            System.Diagnostics.Trace.WriteLine($"[IPC] Secondary instance: routing path='{forwardedPath}' to primary");
            SendPathToPrimary(forwardedPath);
            Shutdown();
            return;
        }

        System.Diagnostics.Trace.WriteLine("[IPC] Primary instance: mutex acquired, starting pipe server");
        // The pipe server loop runs on the thread pool for the life of the process and is never
        // awaited.
        Task.Run(RunPipeServerAsync);
        CefSharpService.SweepOrphanedCachesAsync();
        BugReportService.MigrateLegacyReports();
        _environmentSnapshot = new EnvironmentSnapshotService(new DisplayService());
        _environmentSnapshot.Start();
        // Only the primary reaches this point, and only the primary restores these settings in
        // OnExit, so a disable here always has a matching restore.
        SystemBeepService.DisableForSession(AppSettings);
        DeviceSoundService.DisableForSession(AppSettings);
        // Sound tracing is optional, so a failure is logged and startup continues without it.
        try
        {
            SoundTraceService.LogEnv(_isPrimaryInstance);
            SoundTraceService.StartHeartbeat();
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.WriteLine(
                $"[SND] trace start FAILED ({ex.GetType().Name}: {ex.Message}) — " +
                "continuing without it. Nothing else is affected.");
        }
        KeepAwakeService.Acquire();
        RegisterFileAssociation();
        SliderTrackDrag.Install();

        // The same search as the secondary path, but here null means no preset. The file's
        // existence is checked once now: an existing file is queued for loading, and a missing one
        // is reported after the window is live.
        var presetArg = Array.Find(e.Args, a => a.EndsWith(".vids", StringComparison.OrdinalIgnoreCase));
        if (presetArg != null)
        {
            var exists = System.IO.File.Exists(presetArg);
            System.Diagnostics.Trace.WriteLine($"[PRESET] Command-line arg detected: '{presetArg}', exists={exists}");
            if (exists)
                PendingPresetPath = presetArg;
            else
                PendingPresetError = presetArg;
        }

        // The revert state is read before the splash and kept in fields until
        // DoStartupWallpaperRecovery runs after the fade, which is the point where a dialog can be
        // shown.
        _hadPendingRevertAtStartup = WallpaperService.HasPendingRevert();
        if (_hadPendingRevertAtStartup)
            _pendingRevertAtStartup = WallpaperService.LoadRevertState();

        var splash = new SplashWindow();
        splash.Show();

        // Synchronous and offline, on the UI thread while the splash shows. It must come before
        // new MainWindow so that the slot cap it records is the one the window opens with.
        RunStartupLicenceCheck();

        var seatRefused = SeatRefusalMarker.IsSet;
        var suspended = LicenceRefusalMarker.SuspendedIsSet;
        var notFound = LicenceRefusalMarker.NotFoundIsSet;
        var licenceRefused = suspended | notFound;
        // The non-short-circuit | evaluates every operand. The launch is gated if the verdict is
        // invalid or any refusal marker from an earlier launch is set. gateReason takes the first
        // match in order: verdict, suspended, not found, seat. For example, a valid verdict with
        // only NotFoundIsSet true traces the not-found reason.
        var gated = !LicenceService.IsVerdictValid(StartupLicenceVerdict) | seatRefused | licenceRefused;
        var gateReason = !LicenceService.IsVerdictValid(StartupLicenceVerdict)
            ? "the verdict itself"
            : suspended
                ? "licence SUSPENDED, answered by Keygen on an earlier launch — the lease is still valid (FIX-GATE-3 ③)"
                : notFound
                    ? "licence NOT FOUND, answered by Keygen on an earlier launch — the lease is still valid (FIX-GATE-3 ③)"
                    : "seat refused by Keygen on an earlier launch — the lease is still valid";
        System.Diagnostics.Trace.WriteLine(gated
            ? $"[LICENCE] 🔒 GATED ({gateReason}) — MainWindow will open and play its fly-in, then the gate opens over it."
            : "[LICENCE] Not gated — normal startup.");

        var main = new MainWindow();
        MainWindow = main;
        // A gated launch holds the queued preset; RunStartupGate releases it only after the gate
        // is cleared. An ungated launch is not held.
        main.HoldStartupPresetForGate = gated;
        main.QueueStartupPreset(PendingPresetPath);
        // A gated window starts in the Normal state and is maximised by RunStartupGate once the
        // gate is cleared.
        if (gated)
            main.WindowState = WindowState.Normal;

        // These four flags are captured by the closures below. All of them are set on the UI
        // thread, from window events or from work posted to the dispatcher.
        var sequenceDone = false;
        var splashGone = false;
        var gateStarted = false;
        var lateRefusal = false;

        void TryStartGate()
        {
            // This runs only when a gate is wanted (a gated launch or a late refusal), has not
            // already started, the fly-in sequence is done and the splash is closed. Each of the
            // three triggers calls it, so whichever arrives last starts the gate, and it starts
            // exactly once.
            if ((!gated && !lateRefusal) || gateStarted || !sequenceDone || !splashGone)
                return;
            gateStarted = true;
            // Queued at Background priority so that pending layout and rendering finish before the
            // modal gate opens. A gated launch takes RunStartupGate for the full resume path; a
            // late refusal only raises the gate.
            main.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (gated)
                {
                    RunStartupGate(main);
                    return;
                }
                RaiseLicenceGate(main);
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        _requestLateGate = () =>
        {
            // Repeated requests are ignored once lateRefusal is set. StartOnlineLicenceRefresh
            // posts this closure to the dispatcher, so the flags are still touched only on the UI
            // thread.
            if (lateRefusal)
                return;
            lateRefusal = true;
            System.Diagnostics.Trace.WriteLine("[LICENCE] 🔒 A late refusal armed the gate — it will open once the splash is gone and the fly-in has finished, not immediately (FIX-LATEGATE).");
            TryStartGate();
        };

        main.StartupSequenceCompleted += () =>
        {
            sequenceDone = true;
            // An ungated launch is live from here; a gated one waits for RunStartupGate.
            if (!gated)
            {
                // A missing preset and the toast schedule are started here only for an ungated
                // launch. RunStartupGate does the same for a gated one after the gate is cleared.
                if (PendingPresetError is { } missingPreset)
                    main.ReportMissingStartupPreset(missingPreset);
                main.StartLicenceToastSchedule("startup");
            }
            TryStartGate();
        };

        main.Loaded += (_, _) =>
        {
            // The fly-in starts from the splash logo's screen rectangle when it can be measured,
            // and uses null otherwise.
            Rect? logoRect = TryGetSplashLogoScreenRect(splash, out var rect) ? rect : null;
            main.PlayStartupFlyIn(logoRect);
            // A 200 ms fade of the splash opacity from 1 to 0. When it completes, the splash is
            // closed, the main window is activated and splashGone is set.
            var fade = new System.Windows.Media.Animation.DoubleAnimation(1d, 0d, TimeSpan.FromMilliseconds(200));
            fade.Completed += (_, _) =>
            {
                splash.Close();
                main.Activate();
                splashGone = true;
                TryStartGate();
                // Wallpaper recovery and the crash prompt wait until the splash is gone. The crash
                // prompt is skipped when the launch is gated or a gate has already started, and
                // RunStartupGate shows it after a startup gate is cleared.
                main.Dispatcher.BeginInvoke(new Action(() =>
                {
                    DoStartupWallpaperRecovery();
                    if (!gated && !gateStarted)
                        ShowStartupCrashPromptIfDue(main);
                }), System.Windows.Threading.DispatcherPriority.Background);
            };
            splash.BeginAnimation(UIElement.OpacityProperty, fade);
        };

        // Showing the window raises Loaded, which starts the fly-in and the splash fade above.
        main.Show();

        // A gated launch skips the background refresh and leaves the network to the gate window.
        if (gated)
            System.Diagnostics.Trace.WriteLine("[LICENCE] Online refresh skipped — a gated launch hands the network to the gate.");
        else
            StartOnlineLicenceRefresh();

        HeicExtensionDetectionService.CheckInstalledAsync().ContinueWith(t =>
        {
            // IsFaulted is checked before reading t.Result, because reading Result on a faulted
            // task would throw inside the continuation. The outcome is only traced.
            var line = !t.IsFaulted
                ? $"[VFAIL] cache: startup warm-up done — heif={t.Result.HeifInstalled}, hevc={t.Result.HevcInstalled}"
                : "[VFAIL] cache: startup warm-up FAILED (" + t.Exception?.GetBaseException().GetType().Name + ") — LastKnownStatus stays null and every failure falls back to the async correction";
            System.Diagnostics.Trace.WriteLine(line);
        }, TaskScheduler.Default);

        const string productionUpdateFeed = "https://updates.vendor.example/";
        var feedOverride = Environment.GetEnvironmentVariable("DRALAFEN_UPDATE_FEED");
        // A blank or whitespace-only environment value counts as unset, and the built-in
        // production feed is used instead. The crash endpoint below follows the same rule.
        var hasFeedOverride = !string.IsNullOrWhiteSpace(feedOverride);
        var updateFeed = hasFeedOverride ? feedOverride! : productionUpdateFeed;
        System.Diagnostics.Trace.WriteLine(hasFeedOverride
            ? $"[UPDATE] 🔬 FEED OVERRIDE ACTIVE: '{updateFeed}' instead of the production host '{productionUpdateFeed}' (DRALAFEN_UPDATE_FEED)"
            : $"[UPDATE] Feed: production host '{updateFeed}' (AppUrls.UpdateFeed; DRALAFEN_UPDATE_FEED unset)");

        const string productionCrashIntake = "https://api.vendor.example/crash";
        var endpointOverride = Environment.GetEnvironmentVariable("DRALAFEN_BUGREPORT_ENDPOINT");
        var hasEndpointOverride = !string.IsNullOrWhiteSpace(endpointOverride);
        var crashEndpoint = hasEndpointOverride ? endpointOverride! : productionCrashIntake;
        System.Diagnostics.Trace.WriteLine(hasEndpointOverride
            ? $"[BUGREPORT] 🔬 ENDPOINT OVERRIDE ACTIVE: '{crashEndpoint}' instead of the production host '{productionCrashIntake}' (DRALAFEN_BUGREPORT_ENDPOINT)"
            : $"[BUGREPORT] Endpoint: production host '{crashEndpoint}' (AppUrls.CrashIntake; DRALAFEN_BUGREPORT_ENDPOINT unset)");
        // The endpoint is configured before the queue drain starts, so queued reports go to the
        // endpoint chosen here.
        BugReportService.ConfigureEndpoint(crashEndpoint);
        BugReportService.StartQueueDrain();

        var updateVm = main.DataContext as DralaFen.App.ViewModels.MainViewModel;
        if (updateVm != null)
        {
            // Each handler posts its value to the UI thread before setting the view-model
            // property. The update scheduler starts only when the window's DataContext is a
            // MainViewModel; otherwise no update checks run this launch.
            UpdateService.UpdateAvailableChanged += v => Dispatcher.InvokeAsync(() => updateVm.IsUpdateAvailable = v);
            UpdateService.DownloadingChanged += v => Dispatcher.InvokeAsync(() => updateVm.IsUpdateDownloading = v);
            UpdateService.DownloadProgressChanged += p => Dispatcher.InvokeAsync(() => updateVm.UpdateDownloadPercent = p);
            UpdateService.Start(updateFeed);
            return;
        }
        System.Diagnostics.Trace.WriteLine("[UPDATE] Scheduler not started — no MainViewModel to bind IN-21 state to.");
    }

    /// <summary>
    /// Used for both a gated startup and a late refusal. It returns false when the gate is refused
    /// and true after the entered key and a fresh verdict have been adopted.
    /// </summary>
    private bool RaiseLicenceGate(MainWindow main)
    {
        var verdict = StartupLicenceVerdict;
        // SuspendedIsSet takes priority over NotFoundIsSet. When neither is set, null lets the
        // gate choose its own state from the verdict.
        DralaFen.App.Models.KeyGateState? forcedState = LicenceRefusalMarker.SuspendedIsSet
            ? DralaFen.App.Models.KeyGateState.B3LicenceCancelled
            : LicenceRefusalMarker.NotFoundIsSet
                ? DralaFen.App.Models.KeyGateState.A2KeyEntered
                : null;
        if (forcedState.HasValue)
        {
            System.Diagnostics.Trace.WriteLine(
                $"[LICENCE] 🔒 A licence refusal is on record — forcing the gate onto {forcedState} (FIX-GATE-3 ③). The lease on disk is still valid and is " +
                "NOT touched; only this launch's decision changes.");
        }

        // ShutdownDirectly is passed as the exit mode, and the seat-refusal marker is passed
        // separately from the forced state.
        var outcome = KeyGateWindow.ShowOver(main, verdict, AppSettings.LicenceKey,
            KeyGateWindow.KeyGateExit.ShutdownDirectly, forcedState, SeatRefusalMarker.IsSet);
        if (!outcome.Satisfied)
        {
            System.Diagnostics.Trace.WriteLine("[LICENCE] 🔒 The gate was refused — the app is shutting down, not returning to MainWindow.");
            return false;
        }

        AdoptPostGateVerdict(outcome.EnteredKey);
        System.Diagnostics.Trace.WriteLine(
            "[LICENCE] ✅ Gate cleared — MainWindow is live again" +
            (outcome.DidOnlineRefresh ? " (the gate performed this launch's online refresh)" : "") + ".");
        return true;
    }

    /// <summary>
    /// Order matters here: the window is maximised and the held preset released only after a
    /// satisfied gate. The missing-preset report, toast schedule, crash prompt and tutorial then
    /// run just as an ungated launch would run them. If the gate is refused, none of these steps
    /// run.
    /// </summary>
    private void RunStartupGate(MainWindow main)
    {
        if (!RaiseLicenceGate(main))
            return;
        main.WindowState = WindowState.Maximized;
        main.ReleaseStartupPreset();
        if (PendingPresetError is { } missingPreset)
            main.ReportMissingStartupPreset(missingPreset);
        main.StartLicenceToastSchedule("startup gate satisfied");
        ShowStartupCrashPromptIfDue(main);
        TutorialTrigger.Arm(main, "startup gate satisfied");
    }

    private static void ShowStartupCrashPromptIfDue(MainWindow main)
    {
        if (_crashPromptDone)
            return;
        // The flag is set before the check, so even a throwing check or dialog will not cause a
        // second attempt later.
        _crashPromptDone = true;
        try
        {
            if (!CrashPromptService.HasUnhandledCrashes())
            {
                System.Diagnostics.Trace.WriteLine("[CRASHPROMPT] No unhandled crash entries — no prompt this launch.");
                return;
            }
            System.Diagnostics.Trace.WriteLine("[CRASHPROMPT] Unhandled crash entries found — showing the crash prompt (launch-only, blocking, one click before work starts).");
            CrashReportDialog.ShowAtLaunch(main);
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.WriteLine(
                $"[CRASHPROMPT] Crash prompt flow threw and was swallowed: {ex.GetType().Name}: {ex.Message}. Startup continues untouched.");
        }
    }

    /// <summary>
    /// Sign-out runs in five steps: connectivity probe, confirm, seat release, lease deletion and
    /// re-verify, then a gate loop over the still-loaded session. Every cancel before the seat
    /// release leaves the key, lease and session unchanged.
    /// </summary>
    internal static void RunSignOutFlow(MainWindow main)
    {
        System.Diagnostics.Trace.WriteLine("[LICENCE] ── Sign-out flow ENTERED (the continuation after Settings' ShowDialog ran). ──");
        var key = AppSettings.LicenceKey;
        var licence = new LicenceService();
        var keyGone = false;
        var licenceSuspended = false;

        while (true)
        {
            System.Diagnostics.Trace.WriteLine("[LICENCE] Sign-out step 1/5 — connectivity pre-flight starting.");
            // A null result means the operator cancelled the check. Reachable leaves the loop and
            // continues to the confirm step.
            var reach = SignOutDialog.Checking<LicenceService.ReachResult>(main, ct => licence.CanReachServiceAsync(key, ct));
            System.Diagnostics.Trace.WriteLine(
                "[LICENCE] Sign-out step 1/5 — pre-flight returned " + (reach?.ToString() ?? "CANCELLED") + ".");
            if (reach == LicenceService.ReachResult.Reachable)
                break;
            if (!reach.HasValue)
            {
                System.Diagnostics.Trace.WriteLine("[LICENCE] Sign-out abandoned at the pre-flight — nothing changed.");
                return;
            }
            // Refused is not enough to act on, so validate is asked for the real reason.
            // KeyNotFound takes the local route without any server call, and LicenceSuspended
            // continues with the seat release still attempted. Any other answer, or an unreachable
            // result, falls through to the offline card.
            if (reach == LicenceService.ReachResult.Refused)
            {
                System.Diagnostics.Trace.WriteLine("[LICENCE] Sign-out step 1/5 — the probe was REFUSED (the key was rejected as a credential), which is NOT yet permission to do anything. Asking validate for the authoritative reason.");
                var onlineState = SignOutDialog.Checking<OnlineLicenceState>(main, async ct =>
                {
                    var result = await licence.RefreshOnlineAsync(key, ct);
                    return result.State;
                });
                if (!onlineState.HasValue)
                {
                    System.Diagnostics.Trace.WriteLine("[LICENCE] Sign-out abandoned during the authoritative check — nothing changed.");
                    return;
                }
                if (onlineState == OnlineLicenceState.KeyNotFound)
                {
                    System.Diagnostics.Trace.WriteLine("[LICENCE] 🔓 Sign-out step 1/5 — validate answered NOT_FOUND: this licence no longer exists, so there is no seat to release and no server call to make. Taking the LOCAL sign-out route (VS-008).");
                    keyGone = true;
                    break;
                }
                if (onlineState == OnlineLicenceState.LicenceSuspended)
                {
                    System.Diagnostics.Trace.WriteLine("[LICENCE] 🔓 Sign-out step 1/5 — validate answered SUSPENDED: the licence exists and grants nothing (FIX-GATE-3 ②). This is an ANSWER, not an unreachable server, so the local sign-out proceeds and the gate below opens on B3. The seat release is still attempted — the licence is real.");
                    licenceSuspended = true;
                    break;
                }
                System.Diagnostics.Trace.WriteLine(
                    $"[LICENCE] Sign-out step 1/5 — validate answered {onlineState}, which is neither the " +
                    "NOT_FOUND nor the SUSPENDED arm. Keeping today's behaviour exactly: the offline " +
                    "card, and no local sign-out.");
            }
            // The offline card returning true repeats the probe. Returning false abandons sign-out
            // with nothing changed.
            if (!SignOutDialog.NeedInternet(main))
            {
                System.Diagnostics.Trace.WriteLine("[LICENCE] Sign-out abandoned at the offline card — nothing changed.");
                return;
            }
        }

        System.Diagnostics.Trace.WriteLine("[LICENCE] Sign-out step 2/5 — showing the confirm card.");
        if (!SignOutDialog.ConfirmSignOut(main))
        {
            System.Diagnostics.Trace.WriteLine("[LICENCE] Sign-out step 2/5 — CANCELLED at the confirm. No seat released, no file touched, no gate shown; the session is untouched.");
            return;
        }

        LicenceService.SignOutResult? signOut;
        if (keyGone)
        {
            // On the local route no request is sent, and the result is set to KeyGone so that it
            // counts as completed below.
            signOut = LicenceService.SignOutResult.KeyGone;
            System.Diagnostics.Trace.WriteLine("[LICENCE] Sign-out step 3/5 — SKIPPED (VS-008 local route): the licence no longer exists, so no seat release was attempted and nothing was sent. Proceeding to the same teardown a released seat uses.");
        }
        else
        {
            System.Diagnostics.Trace.WriteLine("[LICENCE] Sign-out step 3/5 — releasing this device's seat.");
            // A null result means the release was cancelled while in flight.
            signOut = SignOutDialog.SigningOut<LicenceService.SignOutResult>(main, ct => licence.SignOutThisDeviceAsync(key, ct));
            System.Diagnostics.Trace.WriteLine(
                "[LICENCE] Sign-out step 3/5 — seat release returned " +
                (signOut?.ToString() ?? "CANCELLED (the request was abandoned in flight)") + ".");
        }

        // AlreadyGone counts as completed and only adds this trace. No seat-refusal marker is
        // written here.
        if (signOut == LicenceService.SignOutResult.AlreadyGone)
        {
            System.Diagnostics.Trace.WriteLine("[LICENCE] Sign-out step 3/5 — AlreadyGone: no machine on the licence matches this fingerprint, so no seat was released. NOT recording a seat refusal (FIX-GATE-3 ①) — the operator asked to LEAVE, so the gate below opens on the enter-your-key card and stays there until they choose to come back.");
        }

        if (licenceSuspended)
        {
            System.Diagnostics.Trace.WriteLine(
                "[LICENCE] Sign-out step 3/5 — SUSPENDED licence: the seat release was attempted and " +
                $"Keygen answered '{signOut?.ToString() ?? "cancelled/none"}'. 🔑 Recorded for a possible " +
                "reinstatement and NOT acted on — the sign-out proceeds either way (FIX-GATE-3 ②).");
            // For a suspended licence, the release result is replaced with LicenceSuspended, so
            // the sign-out completes whatever the server said. For example, a cancelled release
            // still completes the sign-out.
            signOut = LicenceService.SignOutResult.LicenceSuspended;
        }

        var completed = signOut is LicenceService.SignOutResult.Released
            or LicenceService.SignOutResult.AlreadyGone
            or LicenceService.SignOutResult.KeyGone
            or LicenceService.SignOutResult.LicenceSuspended;
        // Anything else, including a cancel (null), stops here with the lease kept. The offline
        // card is shown only when a result actually came back.
        if (!completed)
        {
            System.Diagnostics.Trace.WriteLine(
                $"[LICENCE] Sign-out did not complete ({signOut?.ToString() ?? "cancelled"}) — the seat " +
                "was not released (or its fate is unknown), the lease is untouched and the session " +
                "continues unchanged.");
            if (signOut.HasValue)
                SignOutDialog.NeedInternet(main);
            return;
        }

        // The lease file is deleted first, and then verification runs again, so the verdict shown
        // by the gate reflects a device with no lease.
        var deleted = LicenceService.DeleteMachineFile();
        StartupLicenceVerdict = new LicenceService().Verify(AppSettings.LicenceKey);
        System.Diagnostics.Trace.WriteLine(
            $"[LICENCE] Sign-out step 4/5 — machine.lic delete={deleted}, file now {(System.IO.File.Exists(LicenceService.MachineFilePath) ? "STILL PRESENT 🔴" : "gone")}.");
        System.Diagnostics.Trace.WriteLine(
            $"[LICENCE] 🔓 Signed out ({signOut}). Verdict is now {StartupLicenceVerdict.State} — " +
            "showing the gate over the live session; the show stays loaded behind it.");

        // A suspended licence forces the gate onto the cancelled-licence card. Otherwise the gate
        // chooses its state from the verdict.
        DralaFen.App.Models.KeyGateState? forcedState = licenceSuspended
            ? DralaFen.App.Models.KeyGateState.B3LicenceCancelled
            : null;
        while (true)
        {
            System.Diagnostics.Trace.WriteLine(
                "[LICENCE] Sign-out step 5/5 — showing the gate" + (forcedState.HasValue ? $" forced onto {forcedState}" : "") + ".");
            // The seat-refusal flag is not passed on the local route, because that licence no
            // longer exists.
            var seatRefused = !keyGone && SeatRefusalMarker.IsSet;
            var outcome = KeyGateWindow.ShowOver(main, StartupLicenceVerdict, AppSettings.LicenceKey,
                KeyGateWindow.KeyGateExit.ReturnToCaller, forcedState, seatRefused);
            if (outcome.Satisfied)
            {
                AdoptPostGateVerdict(outcome.EnteredKey);
                // A satisfied gate with no machine.lic on disk is treated as a failure. The gate
                // is shown again, forced onto A6, and the loop continues.
                if (!System.IO.File.Exists(LicenceService.MachineFilePath))
                {
                    System.Diagnostics.Trace.WriteLine("[LICENCE] 🔴 The gate reported SATISFIED but no machine.lic was written — the checkout was skipped (clamped ttl) or its write failed. On the sign-out path there is no older lease to fall back on, so this is a FAILURE: the gate stays up on A6 and says so. Nothing is unlocked.");
                    forcedState = DralaFen.App.Models.KeyGateState.A6ServiceUnavailable;
                    continue;
                }
                System.Diagnostics.Trace.WriteLine("[LICENCE] ✅ Signed back in with a lease on disk — the session resumes exactly as it was; no input was unloaded and OutputWindow was never touched.");
                TutorialTrigger.Arm(main, "sign-out gate satisfied");
                return;
            }
            // If the operator leaves the gate, the app closes through the normal save prompt. If
            // the close is cancelled, the loop shows the gate again, so the session never resumes
            // without a lease.
            if (main.RequestCloseWithPrompt())
            {
                System.Diagnostics.Trace.WriteLine("[LICENCE] The gate was left and the close was confirmed — the app is closing through the normal path.");
                return;
            }
            System.Diagnostics.Trace.WriteLine("[LICENCE] The close was cancelled at the save prompt — re-locking with the gate.");
        }
    }

    /// <summary>
    /// Re-runs offline verification after an online check, identified by via, records the new cap
    /// and refreshes the window's licence surfaces. Any exception keeps the previous verdict and
    /// cap.
    /// </summary>
    internal static void ReadoptVerdictAfterRefresh(string via)
    {
        try
        {
            var verdict = new LicenceService().Verify(AppSettings.LicenceKey);
            StartupLicenceVerdict = verdict;
            LicensedCapacity.RecordLicenceMaxSlots(verdict.MaxSlots, LicenceService.MaxSlotsUsable(verdict));
            LicencePlan.LogPlan(via, verdict);
            if (Current.MainWindow is MainWindow window)
            {
                window.RefreshLicencePill();
                window.RefreshTrialSurfaces(via);
                window.RefreshOfflineToastAfterCheck(via);
            }
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.WriteLine(
                $"[LICENCE] Re-adoption after '{via}' threw and was swallowed: {ex.GetType().Name}: {ex.Message}. The previous verdict stands.");
        }
    }

    private static void AdoptPostGateVerdict(string? enteredKey)
    {
        try
        {
            // A blank entered key keeps the saved key. The verdict is then re-verified from the
            // settings, so the saved key and the verdict always match.
            if (!string.IsNullOrWhiteSpace(enteredKey))
                AppSettings.LicenceKey = enteredKey;
            var verdict = new LicenceService().Verify(AppSettings.LicenceKey);
            StartupLicenceVerdict = verdict;
            // The cap is recorded after the view model already exists, and the trace says the rack
            // re-caps through EffectiveMaxSlotsChanged.
            LicensedCapacity.RecordLicenceMaxSlots(verdict.MaxSlots, LicenceService.MaxSlotsUsable(verdict));
            LicenceAdoptedThisLaunch = true;
            System.Diagnostics.Trace.WriteLine(
                $"[LICENCE] ✅ Gate satisfied. Re-verified after the checkout: state={verdict.State}, " +
                $"maxSlots={verdict.MaxSlots} ({(verdict.MaxSlotsWasRead ? "from the licence" : "DEFAULTED")}), " +
                $"effective cap {LicensedCapacity.EffectiveMaxSlots} — recorded after the ctor, so the rack " +
                "is re-capped through EffectiveMaxSlotsChanged; the [SLOTCAP] lines below are the outcome.");
            LicencePlan.LogPlan("post-gate adoption", verdict);
            if (Current.MainWindow is MainWindow window)
            {
                window.RefreshLicencePill();
                window.RefreshTrialSurfaces("post-gate adoption");
                // The gate passes only on a Valid online answer, so this is a licence activated
                // just now.
                if (LicenceService.IsVerdictValid(verdict))
                    window.ShowLicenceCard(verdict, now: true);
            }
            // A non-Valid re-verify after a passed gate is only traced. The app is not gated again
            // this launch.
            if (verdict.State != LicenceState.Valid)
            {
                System.Diagnostics.Trace.WriteLine(
                    $"[LICENCE] 🔴 The gate PASSED but the re-verify says {verdict.State} " +
                    $"({verdict.Detail}). Continuing on last known good — startup is not re-gated.");
            }
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.WriteLine(
                $"[LICENCE] Post-gate adoption threw and was swallowed: {ex.GetType().Name}: {ex.Message}. " +
                "The pre-gate verdict and cap stand; the window opens normally.");
        }
    }

    private static void RunStartupLicenceCheck()
    {
        // "u" is the universal sortable format. DescribeDays formats with up to two decimals, so
        // 12.5 gives "12.5 days remaining" and 30.0 gives "30 days remaining".
        static string Describe(DateTimeOffset? when) => when is { } w ? w.ToString("u") : "(none)";
        static string DescribeDays(double? days) => days is { } d ? $"{d:0.##} days remaining" : "no expiry";

        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            var verdict = new LicenceService().Verify(AppSettings.LicenceKey);
            StartupLicenceVerdict = verdict;
            LicensedCapacity.RecordLicenceMaxSlots(verdict.MaxSlots, LicenceService.MaxSlotsUsable(verdict));
            // The stopwatch stops before the trace lines, so the elapsed time covers only
            // verification and cap recording.
            stopwatch.Stop();
            System.Diagnostics.Trace.WriteLine("[LICENCE] ─── offline verification ──────────────────────────────");
            System.Diagnostics.Trace.WriteLine($"[LICENCE] state          : {verdict.State}");
            System.Diagnostics.Trace.WriteLine("[LICENCE] detail         : " + verdict.Detail);
            System.Diagnostics.Trace.WriteLine("[LICENCE] machine file   : " + LicenceService.MachineFilePath);
            System.Diagnostics.Trace.WriteLine("[LICENCE] fingerprint    : " + (LicenceService.ComputeFingerprint() ?? "(unavailable)"));
            System.Diagnostics.Trace.WriteLine($"[LICENCE] lease expiry   : {Describe(verdict.FileExpiry)} ({DescribeDays(verdict.FileDaysLeft)})");
            System.Diagnostics.Trace.WriteLine($"[LICENCE] licence expiry : {Describe(verdict.LicenceExpiry)} ({DescribeDays(verdict.LicenceDaysLeft)})");
            System.Diagnostics.Trace.WriteLine(
                $"[LICENCE] maxSlots       : {verdict.MaxSlots} " +
                $"({(verdict.MaxSlotsWasRead ? "read from the licence" : "DEFAULTED — not read; fallback is 100")})");
            System.Diagnostics.Trace.WriteLine(
                $"[LICENCE] slot cap       : effective {LicensedCapacity.EffectiveMaxSlots} " +
                $"(source: {(LicensedCapacity.CameFromLicence ? "licence" : "default")}, " +
                "default 8, ceiling 100) " +
                "— recorded BEFORE MainViewModel's ctor reads it, so this is the cap the rack OPENS " +
                "with. ⚠\uFE0F Not necessarily the cap in force later: a gate, a sign-out or Check now " +
                "re-adopts and the rack follows (LicensedCapacity.EffectiveMaxSlotsChanged)");
            System.Diagnostics.Trace.WriteLine(
                $"[LICENCE] elapsed        : {stopwatch.Elapsed.TotalMilliseconds:0.##}ms " +
                "(offline only, on the UI thread, behind the splash)");
            System.Diagnostics.Trace.WriteLine("[LICENCE] gate           : " + (LicenceService.IsVerdictValid(verdict)
                ? "PASSES — no gate window is constructed"
                : "🔒 BLOCKS — MainWindow opens and plays its fly-in, then the Key-Gate opens modally over it"));
            System.Diagnostics.Trace.WriteLine("[LICENCE] ──────────────────────────────────────────────────────");
        }
        catch (Exception ex)
        {
            // On a throw, StartupLicenceVerdict is not assigned here, so OnStartup gates on
            // whatever value it already held.
            stopwatch.Stop();
            System.Diagnostics.Trace.WriteLine(
                $"[LICENCE] Verification block threw and was swallowed after {stopwatch.Elapsed.TotalMilliseconds:0.##}ms: {ex.GetType().Name}: {ex.Message}");
            System.Diagnostics.Trace.WriteLine("[LICENCE] Falling through to LAST KNOWN GOOD — cap stays at the default 8; the window opens normally.");
        }
    }

    private static void StartOnlineLicenceRefresh()
    {
        // Runs on the thread pool so the network round trip never blocks the UI.
        Task.Run(async () =>
        {
            try
            {
                DralaFen.App.Services.OnlineLicenceResult online =
                    await new DralaFen.App.Services.LicenceService()
                        .RefreshOnlineAsync(AppSettings.LicenceKey);
                LogOnlineLicenceResult(online);

                // The refusal markers are read after the online answer. Any one of them set counts
                // as a refusal for this launch.
                var refused = SeatRefusalMarker.IsSet
                              || LicenceRefusalMarker.SuspendedIsSet
                              || LicenceRefusalMarker.NotFoundIsSet;
                // The hook is posted to the dispatcher, so the late-gate flags change only on the
                // UI thread. Current? covers the case where the application object is already
                // gone.
                var requestLateGate = refused ? _requestLateGate : null;
                if (requestLateGate != null)
                {
                    System.Diagnostics.Trace.WriteLine("[LICENCE] 🔒 The online answer is a REFUSAL and this launch was ungated — arming the late gate (FIX-LATEGATE).");
                    // The gate itself opens later, only once TryStartGate's conditions hold.
                    Current?.Dispatcher.BeginInvoke(requestLateGate);
                }
                else if (refused)
                {
                    System.Diagnostics.Trace.WriteLine("[LICENCE] ⚠\uFE0F The online answer is a REFUSAL but no late-gate hook is installed — this launch stays open. The next one will gate.");
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(
                    $"[LICENCE] Online block threw and was swallowed: {ex.GetType().Name}: {ex.Message}");
            }
        });
    }

    private static void LogOnlineLicenceResult(DralaFen.App.Services.OnlineLicenceResult r)
    {
        System.Diagnostics.Trace.WriteLine("[LICENCE] ─── online attempt (Stage 1b) ───────────────────────────");
        System.Diagnostics.Trace.WriteLine($"[LICENCE] attempt        : {(r.ValidationSent ? "ATTEMPTED" : "SKIPPED — never reached the wire")}");
        System.Diagnostics.Trace.WriteLine($"[LICENCE] state          : {r.State}");
        System.Diagnostics.Trace.WriteLine($"[LICENCE] validate       : {(r.ValidationSent ? $"valid={r.ValidationValid}, code='{r.ValidationCode}'" : "not sent")}");
        System.Diagnostics.Trace.WriteLine($"[LICENCE] licence id     : {r.LicenceId ?? "(none)"}");
        System.Diagnostics.Trace.WriteLine($"[LICENCE] licence expiry : {(r.LicenceExpiry is { } lx ? lx.ToString("u") : "(none — lifetime or unknown)")}");
        System.Diagnostics.Trace.WriteLine($"[LICENCE] maxSlots seen  : {(r.MaxSlots is { } ms ? ms.ToString() : "(absent)")} (observed only — the online path still writes no cap; InputSlotService.MaxSlots is settable as of step 5a but the effective cap stays 8, and the raise is 5c)");
        System.Diagnostics.Trace.WriteLine($"[LICENCE] activate       : {r.ActivationStep}");
        System.Diagnostics.Trace.WriteLine($"[LICENCE] machine id     : {r.MachineId ?? "(none)"}");
        // The ttl is shown in seconds and in days, dividing by 86400. For example, 1209600 s
        // traces as "1209600s (14 days)".
        System.Diagnostics.Trace.WriteLine($"[LICENCE] ttl            : {(r.TtlSeconds is { } ttl ? $"{ttl}s ({ttl / 86400.0:0.##} days)" : "(no checkout)")}");
        System.Diagnostics.Trace.WriteLine($"[LICENCE] ttl clamp      : {(r.TtlClamp.Length > 0 ? r.TtlClamp : "n/a — checkout not reached")}");
        System.Diagnostics.Trace.WriteLine($"[LICENCE] checkout       : {(r.CheckedOut ? "certificate received" : "not performed")}");
        System.Diagnostics.Trace.WriteLine($"[LICENCE] machine file   : {(r.FileWritten ? "REWRITTEN from this checkout" : "left as it was")}");
        System.Diagnostics.Trace.WriteLine($"[LICENCE] final verdict  : from the {r.Source.ToUpperInvariant()}");
        System.Diagnostics.Trace.WriteLine($"[LICENCE] elapsed        : {r.ElapsedMs}ms (per-request 5s, whole-sequence budget 10s, no retries)");
        System.Diagnostics.Trace.WriteLine($"[LICENCE] detail         : {(r.Detail.Length > 0 ? r.Detail : "(none)")}");
        System.Diagnostics.Trace.WriteLine($"[LICENCE] licence log    : {DralaFen.App.Services.LicenceService.LicenceLogPath}");
        System.Diagnostics.Trace.WriteLine("[LICENCE] gates nothing this stage (Stage 1b is revalidation only)");
        System.Diagnostics.Trace.WriteLine("[LICENCE] ──────────────────────────────────────────────────────");
    }

    public static string CrashLogPath => AppSettingsService.CrashLogPath;

    /// <summary>
    /// Logs unhandled exceptions to the crash log before the app terminates.
    /// Covers UI-thread, async-void, and unobserved-task exceptions.
    /// </summary>
    private void HookGlobalExceptionLogging()
    {
        // 1. UI thread exceptions — most common for async void / dispatcher work
        DispatcherUnhandledException += (_, e) =>
        {
            // The handler only logs, and Handled stays false, so the exception still ends the app
            // after the crash log is written.
            LogFatal("DispatcherUnhandledException", e.Exception);
        };

        // 2. AppDomain exceptions — background thread crashes
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            LogFatal("AppDomain.UnhandledException", e.ExceptionObject as Exception);
        };

        // 3. Unobserved Task exceptions — fire-and-forget tasks that blow up
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            LogFatal("UnobservedTaskException", e.Exception);
            e.SetObserved(); // prevent double-crash
        };
    }

    private static void LogFatal(string source, Exception? ex)
    {
        // The trace is flushed before the crash-log append, so the trace line is on disk even if
        // that append fails.
        var message = $"[FATAL] {DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {source}: {ex}";
        System.Diagnostics.Trace.WriteLine(message);
        System.Diagnostics.Trace.Flush();
        CrashLogService.AppendEntry("[FATAL]", source, detail: "", ex: ex);
    }

    private static bool TryGetSplashLogoScreenRect(Window splash, out Rect rect)
    {
        rect = default;
        // Takes the first ContentControl in the splash's visual tree. A zero size means it has not
        // been laid out yet, and then no rectangle is returned.
        var logoHost = FindVisualChild<System.Windows.Controls.ContentControl>(splash);
        if (logoHost == null || logoHost.ActualWidth <= 0 || logoHost.ActualHeight <= 0)
            return false;
        // Both corners are converted to screen coordinates, so the rectangle is independent of the
        // splash window's position.
        var topLeft = logoHost.PointToScreen(new Point(0, 0));
        var bottomRight = logoHost.PointToScreen(new Point(logoHost.ActualWidth, logoHost.ActualHeight));
        rect = new Rect(topLeft, bottomRight);
        return true;
    }

    private static T? FindVisualChild<T>(DependencyObject root) where T : DependencyObject
    {
        // A depth-first pre-order search: each child is tested before its subtree, and the first
        // match found wins. It returns null when no element matches.
        var count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < count; i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(root, i);
            if (child is T typed)
                return typed;
            var nested = FindVisualChild<T>(child);
            if (nested != null)
                return nested;
        }
        return null;
    }

    private static void RegisterFileAssociation()
    {
        try
        {
            // An empty module path skips registration, because no command could be built without
            // it.
            var exePath = System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName;
            if (string.IsNullOrEmpty(exePath))
            {
                System.Diagnostics.Trace.WriteLine("[FILEASSOC] Could not determine exe path — skipping registration");
                return;
            }

            // Under the installed Velopack layout the main exe lives
            // in current\ with a sibling Update.exe at the root; Explorer/IPC
            // must target the stub there, which always re-resolves to the
            // latest installed version.
            //
            // When the layout is NOT an installed layout we must not
            // write global HKCU associations at all. Skip the entire
            // registration block (including SetValue/SHChangeNotify) and return.
            // No .vids association is claimed; Explorer double-click is the only
            // affected surface for that copy.
            var associationTarget = ResolveAssociationTarget(exePath);
            // Only a root stub in an installed layout is registered. A copy run from anywhere else
            // writes nothing and sends no broadcast.
            if (associationTarget == null)
            {
                System.Diagnostics.Trace.WriteLine(
                    $"[FILEASSOC] Not an installed layout (running from '{exePath}') — skipping registration entirely: " +
                    "no keys written, no SHChangeNotify, no stale-ProgID cleanup. " +
                    "A non-installed copy does not claim .vids; only Explorer double-click is affected.");
                return;
            }

            // For example, "C:\App\DralaFen.exe" "%1". The quotes keep paths that contain
            // spaces in one piece.
            var openCommand = $"\"{associationTarget}\" \"%1\"";

            // Check if already registered with current exe — skip write if so
            var existingCommand = Microsoft.Win32.Registry.GetValue(
                @"HKEY_CURRENT_USER\Software\Classes\DralaFen.Preset\shell\open\command",
                "",
                null) as string;

            // Compare the exe the registered command actually launches against
            // the exe we are about to register — path only, never arguments.
            var registeredExe = ExtractExePathFromCommand(existingCommand);
            var resolvedTarget = associationTarget;
            // The comparison uses the full path, ignoring case, on both sides, so quoting or
            // relative forms of the same exe count as a match.
            var commandPointsAtCurrentExe = registeredExe != null
                                            && resolvedTarget != null
                                            && string.Equals(registeredExe, NormalizeExePath(resolvedTarget), StringComparison.OrdinalIgnoreCase);

            // Also verify the DefaultIcon value too. The command
            // check above keeps the same skip-when-current behaviour for
            // a registered command path; the icon check separately
            // detects the stale-ICO case the helper above can't see.
            var runningExeDir = System.IO.Path.GetDirectoryName(exePath);
            // The icon path is built from the running exe's folder (current\ in an installed
            // layout), not from the stub's folder. For example, C:\X\current\DralaFen.exe expects
            // "C:\X\current\vids.ico,0".
            var expectedIconPath = runningExeDir != null
                ? $"{System.IO.Path.Combine(runningExeDir, "vids.ico")},0"
                : null;
            var existingIcon = Microsoft.Win32.Registry.GetValue(
                @"HKEY_CURRENT_USER\Software\Classes\DralaFen.Preset\DefaultIcon",
                "",
                null) as string;
            // A plain string comparison, so it is case-sensitive and exact, unlike the command
            // check above.
            var iconMatchesCurrentExe = existingIcon == expectedIconPath;

            // The keys are rewritten only when the command or the icon differs; when both match,
            // the registry is left alone.
            if (commandPointsAtCurrentExe && iconMatchesCurrentExe)
            {
                System.Diagnostics.Trace.WriteLine("[FILEASSOC] Registration check — registered exe matches current exe, no update needed");
                return;
            }

            System.Diagnostics.Trace.WriteLine(
                $"[FILEASSOC] Self-heal: re-registering — registeredExe='{registeredExe ?? "(none)"}', " +
                $"resolvedTarget='{NormalizeExePath(resolvedTarget!)}', commandMatches={commandPointsAtCurrentExe}, " +
                $"iconMatches={existingIcon == expectedIconPath}");

            // The EXE was renamed VidSwitchr → DralaFen, which leaves one
            // HKCU\Software\Classes\VidSwitchr.Preset ProgID key orphaned per
            // existing install.
            try
            {
                // throwOnMissingSubKey is false, so a missing key is not an error. A failure here
                // is traced and the new keys are still written.
                Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(
                    @"Software\Classes\VidSwitchr.Preset", throwOnMissingSubKey: false);
                System.Diagnostics.Trace.WriteLine("[FILEASSOC] Removed stale VidSwitchr.Preset ProgID key (if present)");
            }
            catch (Exception cleanEx)
            {
                System.Diagnostics.Trace.WriteLine($"[FILEASSOC] Stale ProgID cleanup skipped: {cleanEx.Message}");
            }

            // The extension points at the ProgID, and the ProgID carries the display name, the
            // open command and, when a folder is known, the icon.
            Microsoft.Win32.Registry.SetValue(@"HKEY_CURRENT_USER\Software\Classes\.vids", "", "DralaFen.Preset");
            Microsoft.Win32.Registry.SetValue(
                @"HKEY_CURRENT_USER\Software\Classes\DralaFen.Preset",
                "",
                "DralaFen Show",
                Microsoft.Win32.RegistryValueKind.String);
            Microsoft.Win32.Registry.SetValue(@"HKEY_CURRENT_USER\Software\Classes\DralaFen.Preset\shell\open\command", "", openCommand);
            if (expectedIconPath != null)
            {
                Microsoft.Win32.Registry.SetValue(
                    @"HKEY_CURRENT_USER\Software\Classes\DralaFen.Preset\DefaultIcon",
                    "",
                    expectedIconPath,
                    Microsoft.Win32.RegistryValueKind.String);
            }

            System.Diagnostics.Trace.WriteLine(
                $"[FILEASSOC] Registry keys written: runningExe='{exePath}', target='{associationTarget}', " +
                $"command='{openCommand}', icon='{expectedIconPath}'");

            // Notify Explorer that associations changed so it doesn't
            // keep stale source icons around until shell restart.
            // SHCNE_ASSOCCHANGED = 0x08000000, SHCNF_IDLIST = 0x0000.
            SHChangeNotify(0x08000000, 0, IntPtr.Zero, IntPtr.Zero);
            System.Diagnostics.Trace.WriteLine("[FILEASSOC] SHChangeNotify broadcast");
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.WriteLine($"[FILEASSOC] Registration failed: {ex.Message}");
        }
    }

    // Strict installed-layout gate used by RegisterFileAssociation.
    //
    // Returns the root stub when — and only when — all three installed
    // conditions hold:
    //   1. exePath's directory name is "current" (OrdinalIgnoreCase)
    //   2. parent directory contains Update.exe
    //   3. a stub with the exe's file name exists in that parent directory
    //
    // Returns null when the layout is not an installed layout. The caller
    // must skip its entire registration block (including SetValue and
    // SHChangeNotify) rather than fall back to exePath.
    private static string? ResolveAssociationTarget(string exePath)
    {
        try
        {
            // For example, C:\X\current\DralaFen.exe gives dir C:\X\current, appRoot C:\X and stub
            // C:\X\DralaFen.exe. All three checks must pass before the stub is returned.
            var dir = System.IO.Path.GetDirectoryName(exePath);
            if (dir == null)
                return null;
            var dirName = System.IO.Path.GetFileName(dir);
            if (!string.Equals(dirName, "current", StringComparison.OrdinalIgnoreCase))
                return null;
            var appRoot = System.IO.Path.GetDirectoryName(dir);
            if (appRoot == null)
                return null;
            var updateExe = System.IO.Path.Combine(appRoot, "Update.exe");
            if (!System.IO.File.Exists(updateExe))
                return null;
            var rootStub = System.IO.Path.Combine(appRoot, System.IO.Path.GetFileName(exePath));
            if (!System.IO.File.Exists(rootStub))
                return null;
            System.Diagnostics.Trace.WriteLine(
                $"[FILEASSOC] Installed layout detected — association target resolved to root stub '{rootStub}'");
            return rootStub;
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.WriteLine(
                $"[FILEASSOC] Stub resolution failed ({ex.Message}) — treating as NOT installed, registration will be skipped");
            return null;
        }
    }

    // Extract the exe path the registered shell\open\command value launches,
    // handling quoted and unquoted forms. Returns null when the value cannot
    // be parsed into an exe path.
    private static string? ExtractExePathFromCommand(string? command)
    {
        // A quoted command takes the text between the first two quotes, so "C:\A B\x.exe" "%1"
        // yields C:\A B\x.exe. An unquoted command is cut at the first space, so C:\x.exe %1
        // yields C:\x.exe.
        if (string.IsNullOrWhiteSpace(command))
            return null;
        var trimmed = command.Trim();
        string exe;
        if (trimmed.StartsWith("\"", StringComparison.Ordinal))
        {
            var closing = trimmed.IndexOf('"', 1);
            // IndexOf returns -1 when there is no closing quote and 1 for an empty pair "", and
            // both are rejected here.
            if (closing <= 1)
                return null;
            exe = trimmed.Substring(1, closing - 1);
        }
        else
        {
            var space = trimmed.IndexOf(' ');
            exe = space < 0 ? trimmed : trimmed.Substring(0, space);
        }
        return NormalizeExePath(exe);
    }

    private static string? NormalizeExePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return null;
        // Surrounding whitespace and quotes are removed, then GetFullPath resolves relative or
        // dotted forms. A path that GetFullPath rejects is returned trimmed, so the comparison
        // still has something to test.
        var trimmed = path.Trim().Trim('"');
        try
        {
            return System.IO.Path.GetFullPath(trimmed);
        }
        catch
        {
            return trimmed;
        }
    }

    /// <summary>True if startup already ran on-launch wallpaper recovery this process.</summary>
    private bool _recoveryDone;
    /// <summary>
    /// Both are filled in OnStartup before the splash appears and only read by
    /// DoStartupWallpaperRecovery.
    /// </summary>
    private bool _hadPendingRevertAtStartup;
    private WallpaperRevertState? _pendingRevertAtStartup;

    /// <summary>
    /// On-launch recovery of a pending wallpaper revert. Runs ONCE, after the
    /// splash has faded: offers to restore the original wallpaper, deletes the
    /// revert state and cleans up old wallpapers last.
    /// </summary>
    private void DoStartupWallpaperRecovery()
    {
        // The done flag is set before any work, so a second call does nothing even if the first
        // one threw.
        if (_recoveryDone) return;
        _recoveryDone = true;

        if (!_hadPendingRevertAtStartup)
        {
            WallpaperService.CleanupOldWallpapers();
            return;
        }

        var state = _pendingRevertAtStartup;
        // Stale-revert detection: compare current OS wallpaper against
        // saved OriginalPath. Skip dialog if desktop already shows
        // original wallpaper (operator changed wallpaper outside the app).
        if (state == null || WallpaperService.CurrentDesktopMatchesOriginal(state))
        {
            System.Diagnostics.Trace.WriteLine(
                "[WALLPAPER] Startup recovery: revert-state stale (desktop already matches original) — discarding, no dialog");
            WallpaperService.DeleteRevertState();
            WallpaperService.CleanupOldWallpapers();
            return;
        }

        // Whatever answer the operator gives, the revert state is deleted and old wallpapers are
        // cleaned up afterwards. Only Yes restores the original wallpaper.
        var revert = MessageDialogs.WallpaperRevert(MainWindow);
        if (revert == MessageDialogResult.Yes)
        {
            WallpaperService.RestoreFromRevertState(state);
            System.Diagnostics.Trace.WriteLine("[WALLPAPER] Startup recovery: reverted wallpaper");
        }

        WallpaperService.DeleteRevertState();
        WallpaperService.CleanupOldWallpapers();
    }

    static void SendPathToPrimary(string path)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", "DralaFen.IPC", PipeDirection.Out);
            // Waits up to 2000 ms for the primary. A failure is only traced, and the caller shuts
            // down either way.
            client.Connect(2000);
            using var writer = new StreamWriter(client) { AutoFlush = true };
            // Sends exactly one line, which the primary reads with ReadLineAsync.
            writer.WriteLine(path);
            System.Diagnostics.Trace.WriteLine($"[IPC] Secondary: path sent to primary: '{path}'");
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.WriteLine($"[IPC] Secondary: failed to reach primary: {ex.Message}");
        }
    }

    // ---------- PIPE SERVER ----------

    static async Task RunPipeServerAsync()
    {
        System.Diagnostics.Trace.WriteLine("[IPC] Primary: pipe server loop started");
        while (true)
        {
            try
            {
                // A new server is created for each connection, and -1 allows the maximum number of
                // server instances. Each connection is read for one line, and a closed stream
                // gives an empty path.
                using var server = new NamedPipeServerStream("DralaFen.IPC", PipeDirection.In,
                    -1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                await server.WaitForConnectionAsync();

                using var reader = new StreamReader(server);
                var path = await reader.ReadLineAsync() ?? "";

                System.Diagnostics.Trace.WriteLine($"[IPC] Primary: received path='{path}'");

                // Sync path into MainWindow on UI thread
                await Current.Dispatcher.InvokeAsync(() =>
                {
                    if (Current.MainWindow is MainWindow mw)
                        mw.HandleIpcPath(path);
                });
            }
            catch (Exception ex)
            {
                // Any error is traced and the loop creates a fresh server, so one bad connection
                // does not stop IPC.
                System.Diagnostics.Trace.WriteLine($"[IPC] Primary: pipe server error: {ex.Message}");
            }
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // The session summaries are logged first, while the services are still alive.
        DralaFen.App.Services.VideoFailTraceService.LogSessionSummary();
        DralaFen.App.Services.SoundTraceService.LogSnapshot(
            $"OnExit entered, isPrimaryInstance={_isPrimaryInstance}");

        // Stop the heartbeat FIRST, before the teardown below
        // that releases whatever it might be reading.
        DralaFen.App.Services.SoundTraceService.StopHeartbeat();

        // Restore the Windows keyboard beep if we killed it this session.
        // Must run BEFORE the mutex release and any other teardown, because
        // the beep state is what the operator actually cares about restoring.
        if (_isPrimaryInstance)
        {
            DralaFen.App.Services.SystemBeepService.RestoreForExit(AppSettings);
            // Device-tone restore runs in the same pre-teardown window, for
            // the same reason.
            DralaFen.App.Services.DeviceSoundService.RestoreForExit(AppSettings);
            DralaFen.App.Services.SoundTraceService.LogSnapshot(
                "after RestoreForExit + DeviceSoundService restore");
            // Stop the topology watcher + sweep timer. No-op if the build died
            // before MainWindow ever resolved (_environmentSnapshot is null).
            _environmentSnapshot?.Dispose();
            // Shut down any NAudio output device still held.
            (MainWindow?.DataContext as DralaFen.App.ViewModels.MainViewModel)?.ShutdownAudioOutput();
            // Silent /finalize hand-off: only if the installed-layout gate
            // passes and a ready version exists.
            DralaFen.App.Services.UpdateService.Stop();
            DralaFen.App.Services.UpdateService.ApplyAtExit();
            // Release the thread execution state we requested at startup.
            DralaFen.App.Services.KeepAwakeService.Release();
            CameraCaptureService.Shutdown();
            CameraAudioService.Shutdown();
            CefSharpService.Shutdown();

            // Only the primary owns the mutex. Any exception from releasing it is ignored, and
            // Dispose below runs for both primary and secondary instances.
            try { _singleInstanceMutex?.ReleaseMutex(); } catch { }
        }
        else
        {
            System.Diagnostics.Trace.WriteLine("[IPC] Secondary instance exiting — primary teardown skipped (no shared state touched)");
        }
        _singleInstanceMutex?.Dispose();

        base.OnExit(e);
    }

    // Wheel anywhere over the combo's open list scrolls THE LIST, never
    // the window, and never changes the highlighted item.
    private void ComboPopupScroller_PreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
    {
        // A zero delta, or a sender that is not a ScrollViewer, leaves the event unhandled.
        if (sender is not System.Windows.Controls.ScrollViewer scroller || e.Delta == 0)
        {
            return;
        }
        // Marking the event handled stops it from bubbling up to the window, so the window does
        // not scroll.
        e.Handled = true;
        // One row per notch of a standard wheel.
        var rowsPerNotch = e.Delta > 0 ? -ComboWheelRowsPerNotch : ComboWheelRowsPerNotch;
        // Only the sign of Delta is used. A Delta of 120 moves the offset by -1 (up), and -240
        // still moves it by +1 (down).
        scroller.ScrollToVerticalOffset(scroller.VerticalOffset + rowsPerNotch);
    }
}
