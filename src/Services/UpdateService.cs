using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Velopack;
using Velopack.Locators;

namespace DralaFen.App.Services;

/// <summary>
/// The update scheduler. It runs a background check, then a silent
/// download. The staged update is applied when the app exits
/// (<see cref="ApplyAtExit"/>). There is no silent install mid-session: a
/// restart on a rig feeding a live broadcast is not acceptable.
///
/// Hand-off to the UI layer: <see cref="UpdateAvailableChanged"/> drives
/// the update button's state. Events fire on a threadpool thread
/// (System.Threading.Timer callback), so the UI subscriber marshals.
/// Nothing here touches WPF.
///
/// Failure posture: every fault is a Trace line and a retry at the next
/// interval. Nothing surfaces to the broadcaster.
/// </summary>
internal static class UpdateService
{
    /// <summary>Velopack falls back to a full download once more than this
    /// many deltas would be needed.</summary>
    private const int MaxDeltasBeforeFallback = 10;

    /// <summary>When the first update check runs unless the test switch
    /// overrides it.</summary>
    private static readonly TimeSpan DefaultFirstCheckDelay = TimeSpan.FromSeconds(30);

    /// <summary>Resolved once on first use; the default whenever the
    /// override is absent or unparseable.</summary>
    private static readonly TimeSpan FirstCheckDelay = ResolveFirstCheckDelay();

    /// <summary>Steady-state cadence after the first check.</summary>
    private static readonly TimeSpan CheckInterval = TimeSpan.FromHours(6);

    /// <summary>TEST SWITCH: the first check runs after the given number of
    /// seconds, if it is positive. When it is absent or unparseable, the
    /// fallback is <see cref="DefaultFirstCheckDelay"/>.</summary>
    private static TimeSpan ResolveFirstCheckDelay()
    {
        // Read once, through the static initializer of FirstCheckDelay, so changing the variable
        // later in the session has no effect.
        var raw = Environment.GetEnvironmentVariable("DRALAFEN_UPDATE_FIRST_CHECK_SECONDS");
        if (string.IsNullOrWhiteSpace(raw))
        {
            return DefaultFirstCheckDelay;
        }
        // Zero and negative values are rejected as well as non-numbers; both fall back to the
        // default.
        if (!int.TryParse(raw, out var seconds) || seconds <= 0)
        {
            Trace.WriteLine($"[UPDATE] 🔬 DRALAFEN_UPDATE_FIRST_CHECK_SECONDS='{raw}' is not a positive " +
                            $"integer — ignored, first check stays at {DescribeSchedule(DefaultFirstCheckDelay)}");
            return DefaultFirstCheckDelay;
        }
        Trace.WriteLine($"[UPDATE] 🔬 TEST SWITCH ACTIVE: first check in {seconds}s instead of " +
                        $"{DescribeSchedule(DefaultFirstCheckDelay)} (DRALAFEN_UPDATE_FIRST_CHECK_SECONDS). " +
                        "Only the first check moves; the check interval does not.");
        return TimeSpan.FromSeconds(seconds);
    }

    /// <summary>Formats a schedule beat for the log line, in minutes when
    /// it is minute-scale.</summary>
    private static string DescribeSchedule(TimeSpan span) =>
        span.TotalMinutes >= 1 ? $"{span.TotalMinutes:0} min" : $"{span.TotalSeconds:0} s";

    /// <summary>
    /// The lock guards only the start-once flag; the other fields are read and written without it.
    /// </summary>
    private static readonly object _sync = new();
    private static UpdateManager? _manager;
    private static Timer? _checkTimer;
    private static UpdateInfo? _pending;
    private static bool _downloading;
    private static bool _started;

    /// <summary>
    /// Raised with true the moment a NEWER release is known, before its
    /// download starts. Raised with false when the download begins and
    /// again after it succeeds. A FAILED download re-announces true while
    /// the pending info survives.
    /// </summary>
    internal static event Action<bool>? UpdateAvailableChanged;

    /// <summary>Background-download percent, 0-100.</summary>
    internal static event Action<int>? DownloadProgressChanged;

    /// <summary>Raised with true when a background download starts, and
    /// with false on completion OR failure.</summary>
    internal static event Action<bool>? DownloadingChanged;

    /// <summary>
    /// Arms the scheduler. It constructs the manager for the given feed and
    /// schedules the first check. A build that is not Velopack-installed is
    /// a quiet no-op.
    /// </summary>
    internal static void Start(string feedUrlOrPath)
    {
        // The flag is set before construction, so a failed or non-installed Start still blocks
        // every later Start call.
        lock (_sync)
        {
            if (_started)
            {
                Trace.WriteLine("[UPDATE] Start called twice — ignored");
                return;
            }
            _started = true;
        }

        try
        {
            // If construction throws, _manager stays null, which every other member treats as
            // "updates off".
            _manager = new UpdateManager(
                feedUrlOrPath,
                new UpdateOptions { MaximumDeltasBeforeFallback = MaxDeltasBeforeFallback },
                locator: null);  // null = auto-locate from our own install
        }
        catch (Exception ex)
        {
            // An odd install must not take the app down.
            Trace.WriteLine($"[UPDATE] UpdateManager could not be constructed — updates disabled this session: {ex.GetType().Name}: {ex.Message}");
            return;
        }

        // A non-installed build keeps _manager set, so ApplyAtExit still runs and finds nothing
        // staged.
        if (!_manager.IsInstalled)
        {
            Trace.WriteLine("[UPDATE] Not an installed build — update checks disabled this session");
            return;
        }

        // Two beats: the first check at FirstCheckDelay, then every
        // CheckInterval.
        Trace.WriteLine(
            "[UPDATE] Scheduler armed: first check in " + DescribeSchedule(FirstCheckDelay) +
            ", then every " + CheckInterval.TotalHours.ToString("0") + " h. " +
            "No download gate (#111). Feed: " + feedUrlOrPath);
        // The returned task is discarded; CheckAsync catches its own check failures, and
        // DownloadAsync catches download failures, so no fault leaves the callback.
        _checkTimer = new Timer(_ => _ = CheckAsync(),
            null, FirstCheckDelay, CheckInterval);
    }

    /// <summary>
    /// Operator trigger: when a release is already pending and nothing is
    /// downloading, it starts the same silent download that the background
    /// check uses. Otherwise it logs and does nothing.
    /// </summary>
    internal static void StartDownloadNow()
    {
        // Copied once so the null test and the download use the same pending release even if a
        // check replaces it meanwhile.
        var info = _pending;
        if (info is null || _downloading || _manager is null)
        {
            Trace.WriteLine($"[UPDATE] manual download ignored (pending={info is not null}, downloading={_downloading})");
            return;
        }
        Trace.WriteLine("[UPDATE] manual download requested from IN-21 — starting now (same DownloadAsync as the automatic route)");
        // Not awaited: the call returns at once and the download continues in the background with
        // its own error handling.
        DownloadAsync(_manager, info);
    }

    /// <summary>
    /// Called while the app is closing. If an update is staged, it hands off
    /// to a SEPARATE Update.exe process via
    /// <see cref="Velopack.UpdateManager.WaitExitThenApplyUpdates"/>. That
    /// process waits for THIS process to end, then applies the update
    /// silently without restarting the app. A failure here is a Trace line;
    /// the update is then applied at the next launch. Nothing is thrown on
    /// the caller's thread.
    /// </summary>
    internal static void ApplyAtExit()
    {
        var mgr = _manager;
        // Null means Start never ran or the manager could not be built; there is nothing to apply.
        if (mgr == null) return;

        try
        {
            // The staged release comes from the manager, not from _pending, which is cleared after
            // a successful download.
            var pending = mgr.UpdatePendingRestart;
            if (pending == null)
            {
                Trace.WriteLine("[UPDATE] exit: nothing staged — no apply");
                return;
            }

            Trace.WriteLine($"[UPDATE] exit: staging apply of {pending.Version} to a SEPARATE Update.exe " +
                            $"process that waits for this PID to end. Not restarting.");
            // Silent apply, no restart, no restart arguments.
            mgr.WaitExitThenApplyUpdates(pending, true, false, null);
            Trace.WriteLine("[UPDATE] exit: Update.exe handed off — the swap happens after we die");
        }
        catch (Exception ex)
        {
            // A fault here never breaks the operator's close.
            Trace.WriteLine($"[UPDATE] exit: apply-at-exit failed and was swallowed — falling back to " +
                            $"apply at next launch: {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>Disposes the check timer; called at clean shutdown.</summary>
    internal static void Stop()
    {
        // Disposal errors are ignored so shutdown always reaches the log line and clears the
        // field.
        try { _checkTimer?.Dispose(); } catch { }
        _checkTimer = null;
        Trace.WriteLine("[UPDATE] Scheduler stopped");
    }

    /// <summary>One check cycle: check, and if an update exists, download
    /// it silently. The offer is announced BEFORE the download
    /// begins.</summary>
    private static async Task CheckAsync()
    {
        var mgr = _manager;
        // Skipping while a download runs keeps an overlapping timer tick from announcing the same
        // release twice.
        if (mgr is null || _downloading)
        {
            return;
        }

        UpdateInfo? info;
        try
        {
            info = await mgr.CheckForUpdatesAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[UPDATE] check failed (retrying next interval): {ex.GetType().Name}: {ex.Message}");
            return;
        }

        if (info is null)
        {
            Trace.WriteLine("[UPDATE] check: no update available");
            return;
        }

        // Stored before the announcement so a manual download requested in response can find it.
        _pending = info;
        Trace.WriteLine($"[UPDATE] check: {info.TargetFullRelease.Version} available " +
                        $"(current {mgr.CurrentVersion}, {info.DeltasToTarget.Length} delta(s)) — IN-21 state 2");
        // The UI subscriber marshals back to its dispatcher.
        UpdateAvailableChanged?.Invoke(true);

        await DownloadAsync(mgr, info).ConfigureAwait(false);
    }

    /// <summary>
    /// The single path from "an update is known" to "its bytes are on
    /// disk". A re-entrancy guard is followed by a silent download.
    /// Progress is reported through <see cref="DownloadProgressChanged"/>
    /// and logged in steps of 25%.
    /// </summary>
    private static async Task DownloadAsync(UpdateManager mgr, UpdateInfo info)
    {
        // This test and the set below are not atomic or locked, so the guard relies on the callers
        // rarely racing.
        if (_downloading)
        {
            return;
        }

        _downloading = true;
        // The button withdraws while the bytes flow.
        UpdateAvailableChanged?.Invoke(false);
        DownloadingChanged?.Invoke(true);
        DownloadProgressChanged?.Invoke(0);
        var sw = Stopwatch.StartNew();
        var lastLogged = -1;

        try
        {
            await mgr.DownloadUpdatesAsync(
                info,
                p =>
                {
                    DownloadProgressChanged?.Invoke(p);
                    // Logs at the first report and then whenever progress has gained 25 points
                    // since the last logged value: e.g. 0, 25, 50, 75, 100; jumps such as 0 to 60
                    // log once.
                    if (p >= lastLogged + 25)
                    {
                        lastLogged = p;
                        Trace.WriteLine($"[UPDATE] download {p}%");
                    }
                }).ConfigureAwait(false);
            // No apply here: the staged update is applied later.

            sw.Stop();
            Trace.WriteLine($"[UPDATE] download complete in {sw.ElapsedMilliseconds} ms — " +
                            $"{info.TargetFullRelease.Version} staged for next launch (IN-21 state 4: renders nothing)");
            // Cleared only on success; on failure the pending info survives so the next interval
            // or a manual request can retry it.
            _pending = null;
            UpdateAvailableChanged?.Invoke(false);
        }
        catch (Exception ex)
        {
            sw.Stop();
            Trace.WriteLine($"[UPDATE] download failed after {sw.ElapsedMilliseconds} ms (retrying next interval): {ex.GetType().Name}: {ex.Message}");
            if (_pending is not null)
            {
                UpdateAvailableChanged?.Invoke(true);
            }
        }
        finally
        {
            // Runs on both outcomes, so a failure never leaves the guard stuck and blocking every
            // later check.
            _downloading = false;
            DownloadingChanged?.Invoke(false);
        }
    }
}
