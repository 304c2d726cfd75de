using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;
using DralaFen.App.Views;

namespace DralaFen.App.Services;

/// <summary>
/// Decides whether the once-only welcome Tutorial appears after startup.
/// It deliberately does NOTHING ELSE: it never writes a Settings flag.
///
/// A static manager owns its own timer and holds the owner window it was
/// armed with. <see cref="Arm"/> runs on the UI thread.
///
/// Two named beats:
///   - <see cref="ShowDelay"/>: a short pause after the window shows. A
///     tutorial overlapping a window that is still painting is just a
///     second popup.
///   - <see cref="WaitRetry"/>: how often the decision pass re-checks while
///     an owned modal is open. It POLLS; it does not subscribe to the
///     modal's <see cref="Window.Closed"/>. A successful show CANCELS this
///     timer.
/// </summary>
internal static class TutorialTrigger
{
    /// <summary>Beat between arming and showing at startup. A tutorial
    /// overlapping the not-yet-painted window reads as a second
    /// popup.</summary>
    private static readonly TimeSpan ShowDelay = TimeSpan.FromSeconds(2);

    /// <summary>
    /// How often the WAITING outcome re-runs the decision pass. It applies
    /// only while an owned modal <see cref="Window"/> is open. It POLLS
    /// instead of subscribing to that modal's <see cref="Window.Closed"/>.
    /// </summary>
    private static readonly TimeSpan WaitRetry = TimeSpan.FromSeconds(1);

    /// <summary>The feature flag. It is kept close to the mechanism rather
    /// than in Settings, because it is not a user preference. Shipped
    /// on.</summary>
    private static readonly bool Enabled = true;

    /// <summary>
    /// The three fields below describe one pending arming; Cancel and Arm reset them together.
    /// </summary>
    private static DispatcherTimer? _timer;
    private static Window? _owner;
    private static bool _waitLogged;

    /// <summary>
    /// The once-only show. It is called AFTER the window has shown, on the
    /// UI thread, because the decision timer is a UI dispatcher timer. It
    /// swallows its own faults: a tutorial bug must never reach the user as
    /// a broken app.
    /// </summary>
    internal static void Arm(Window owner, string via)
    {
        try
        {
            if (!Enabled)
            {
                Trace.WriteLine($"[TUTORIAL] Not armed ({via}) — FeatureFlags.TutorialEnabled is false.");
                return;
            }

            // Cancelling first unhooks the previous owner's Closing handler, so re-arming never
            // leaves two handlers or two timers.
            Cancel("re-armed"); // the method is idempotent
            _owner = owner;
            _via = via;
            _waitLogged = false;
            _timer = new DispatcherTimer { Interval = ShowDelay };
            _timer.Tick += (_, _) => Decide();
            _timer.Start();
            // Paired with the unhook in Cancel; every path that ends the timer goes through
            // Cancel, so the handler lives exactly as long as the timer.
            owner.Closing += OwnerClosing;
            Trace.WriteLine($"[TUTORIAL] Armed ({via}) — showing in {ShowDelay.TotalSeconds:0} s.");
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[TUTORIAL] Arming threw and was swallowed: {ex.GetType().Name}: {ex.Message}. The app is unaffected.");
        }
    }

    private static void OwnerClosing(object? sender, CancelEventArgs e)
    {
        // Without this, a pending tutorial would ask a window to open in the
        // middle of shutdown.
        Cancel("the owner is closing");
    }

    /// <summary>
    /// With no timer this returns before touching _owner, so a second Cancel is harmless.
    /// </summary>
    private static void Cancel(string why)
    {
        if (_timer is null)
        {
            return;
        }

        _timer.Stop();
        _timer = null;
        if (_owner is not null)
        {
            _owner.Closing -= OwnerClosing;
        }

        Trace.WriteLine($"[TUTORIAL] Timer cancelled — {why}.");
        _owner = null;
    }

    /// <summary>
    /// The single decision pass, on the UI thread. It re-checks the live
    /// state, then shows, waits or cancels. A bug here leaves a stopped
    /// timer and a log line; it can never take the app down with it.
    /// </summary>
    private static void Decide()
    {
        try
        {
            // Stopping first means a slow or faulting pass never gets a second tick queued behind
            // it; only the wait branch restarts it.
            _timer?.Stop();
            var owner = _owner;
            // IsLoaded false covers an owner that has already been unloaded while the timer was
            // pending.
            if (owner is null || !owner.IsLoaded)
            {
                Cancel("the owner is gone");
                return;
            }

            // Re-check the flag at fire time.
            if (!Enabled)
            {
                Cancel("the feature flag is off at fire time");
                return;
            }

            // An owned modal that is currently open blocks the show.
            var modal = owner is MainWindow main ? MainWindow.FindActiveOwnedModal(main) : null;
            if (modal is not null)
            {
                // The wait is logged once per arming, not on every one-second re-check.
                if (!_waitLogged)
                {
                    _waitLogged = true;
                    Trace.WriteLine($"[TUTORIAL] Waiting — '{modal.GetType().Name}' is open. " +
                                    $"Re-checking every {WaitRetry.TotalSeconds:0} s until it closes; " +
                                    "not skipped, not cancelled.");
                }

                // Poll until the modal is gone, then show. The stopped timer
                // is restarted at the retry interval.
                if (_timer is not null)
                {
                    _timer.Interval = WaitRetry;
                    _timer.Start();
                }
                return;
            }

            // Cancel runs before Show so the timer and Closing handler are gone even if Show
            // throws.
            Cancel("firing");
            Show(owner);
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[TUTORIAL] The decision pass threw and was swallowed: {ex.GetType().Name}: {ex.Message}. The app is unaffected.");
            Cancel("the decision pass faulted");
        }
    }

    private static void Show(Window owner)
    {
        TutorialWindow.ShowOver(owner, showConfirmOnClose: true, via: _via);
    }

    /// <summary>
    /// Set by Arm before any timer exists, so Show always sees the label of the most recent arming.
    /// </summary>
    private static string _via = "";
}
