using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using DralaFen.App.Services;

namespace DralaFen.App.Views;

public partial class MainWindow
{
    // MARK: - Licence card and offline toasts
    //
    // One Border (LicenceToast) carries every licence card:
    //   * Activated — right after the gate is passed, held LicenceActivatedHold, then it goes.
    //   * Expiring  — the licence itself ends within LicenceExpiryNoticeDays; shown once,
    //                 LicenceToastDelay after the window goes live.
    //   * the offline pair, CheckDueSoon / CheckNeeded — the offline lease is running out because
    //     DralaFen has not reached the licence server. First asked OfflineToastFirstDelay after
    //     the window goes live, then every OfflineToastRepeatDelay; each tick re-tests
    //     App.LatestOnlineResult, so a session that reached the server says nothing.

    /// <summary>A licence that ends within this many days gets the expiry card.</summary>
    private const double LicenceExpiryNoticeDays = 30;

    /// <summary>A lease with less than this many days left asks for a check soon.</summary>
    private const double LeaseCheckDueDays = 7;

    /// <summary>Under this many days the check is needed now.</summary>
    private const double LeaseCheckNeededDays = 1;

    private enum LicenceCardKind
    {
        None,
        Activated,
        Expiring,
        CheckDueSoon,
        CheckNeeded,
    }

    private LicenceCardKind _licenceCardKind;
    private DispatcherTimer? _licenceCardTimer;
    private DispatcherTimer? _offlineToastTimer;

    /// <summary>
    /// Arms the expiry card and the offline toast pair once the window is live with no gate over
    /// it. A launch that passed the gate has already had its Activated card, so its expiry card is
    /// not repeated. Arming twice does nothing.
    /// </summary>
    internal void StartLicenceToastSchedule(string via)
    {
        if (_offlineToastTimer is not null)
            return;

        if (!App.LicenceAdoptedThisLaunch)
        {
            _licenceCardTimer = new DispatcherTimer { Interval = LicenceToastDelay };
            _licenceCardTimer.Tick += (_, _) =>
            {
                _licenceCardTimer?.Stop();
                _licenceCardTimer = null;
                if (IsGateOpen)
                {
                    Trace.WriteLine("[LICENCE-TOAST] Licence card due, but the gate is up — the gate speaks for the licence; no card.");
                    return;
                }
                // Only the expiry card is due here; the offline pair has its own schedule below,
                // which first asks whether this session already reached the server.
                if (ExpiringKind(App.StartupLicenceVerdict, out var why) == LicenceCardKind.Expiring)
                    ShowLicenceCardKind(LicenceCardKind.Expiring, App.StartupLicenceVerdict, why);
                else
                    Trace.WriteLine($"[LICENCE-TOAST] No expiry card: {why}.");
            };
            _licenceCardTimer.Start();
        }

        ArmOfflineToastTimer(OfflineToastFirstDelay, via);
    }

    /// <summary>
    /// Shows the card the verdict calls for. <paramref name="now"/> is the licence activated just
    /// now (the gate was passed): the Activated card. Otherwise the expiry card when the licence
    /// ends soon, else the offline pair when the lease runs short; else nothing.
    /// </summary>
    internal void ShowLicenceCard(LicenceVerdict verdict, bool now)
    {
        string why;
        var kind = now ? LicenceCardKind.Activated : ExpiringKind(verdict, out why);
        if (kind == LicenceCardKind.None)
            kind = LeaseKind(verdict, out why);
        else
            why = now ? "activated just now" : "the licence ends soon";

        if (kind == LicenceCardKind.None)
        {
            Trace.WriteLine($"[LICENCE-TOAST] No licence card: {why}.");
            return;
        }
        ShowLicenceCardKind(kind, verdict, why);
    }

    /// <summary>
    /// After a check that may have reached the server (Settings' Check now): an offline toast on
    /// screen goes once the check says the lease is fine, or changes to the card that now applies.
    /// </summary>
    internal void RefreshOfflineToastAfterCheck(string via)
    {
        if (!IsOfflineKind(_licenceCardKind) || LicenceToast.Visibility != Visibility.Visible)
        {
            Trace.WriteLine($"[LICENCE-TOAST] '{via}' — no offline toast on screen, nothing to refresh.");
            return;
        }

        var kind = OfflineKindNow(out var why);
        if (kind == LicenceCardKind.None)
        {
            DismissLicenceToast($"{via}: {why}");
            return;
        }
        if (kind != _licenceCardKind)
        {
            ShowLicenceCardKind(kind, App.StartupLicenceVerdict, why);
            return;
        }
        Trace.WriteLine($"[LICENCE-TOAST] '{via}' — the offline toast stands ({why}).");
    }

    private void LicenceToastAction_Click(object sender, RoutedEventArgs e)
    {
        switch (_licenceCardKind)
        {
            case LicenceCardKind.Expiring:
                AppUrls.Open("https://www.product.example/#pricing", "licence card 'Renew'");
                break;
            case LicenceCardKind.CheckDueSoon:
            case LicenceCardKind.CheckNeeded:
                // Settings presses its own Check now; its re-adoption comes back through
                // RefreshOfflineToastAfterCheck, which takes the toast down when the check passes.
                Trace.WriteLine("[LICENCE-TOAST] 'Check now' on the offline toast → Settings → License, Check now.");
                OpenSettings(licenceCheckNow: true);
                break;
            default:
                Trace.WriteLine($"[LICENCE-TOAST] Action pressed on the {_licenceCardKind} card, which has none.");
                break;
        }
    }

    private void LicenceToastClose_Click(object sender, RoutedEventArgs e)
    {
        DismissLicenceToast("✕");
    }

    private void ArmOfflineToastTimer(TimeSpan delay, string via)
    {
        _offlineToastTimer?.Stop();
        _offlineToastTimer = new DispatcherTimer { Interval = delay };
        _offlineToastTimer.Tick += (_, _) => DecideOfflineToast();
        _offlineToastTimer.Start();
        Trace.WriteLine($"[LICENCE-TOAST] Offline toast check armed for {delay.TotalMinutes:0.#} min ({via}).");
    }

    private void DecideOfflineToast()
    {
        // The next tick is armed first, so nothing below can end the schedule.
        ArmOfflineToastTimer(OfflineToastRepeatDelay, "chained from the check just run");
        if (IsGateOpen)
        {
            Trace.WriteLine("[LICENCE-TOAST] Offline check skipped — the gate is up.");
            return;
        }

        var kind = OfflineKindNow(out var why);
        if (kind == LicenceCardKind.None)
        {
            Trace.WriteLine($"[LICENCE-TOAST] No offline toast: {why}.");
            if (IsOfflineKind(_licenceCardKind))
                DismissLicenceToast(why);
            return;
        }
        ShowLicenceCardKind(kind, App.StartupLicenceVerdict, why);
    }

    /// <summary>The offline pair's decision: nothing while this session's latest online answer
    /// was Valid, else what the lease on record says.</summary>
    private static LicenceCardKind OfflineKindNow(out string why)
    {
        if (App.LatestOnlineResult is { State: OnlineLicenceState.Valid })
        {
            why = "the latest online check this session was Valid";
            return LicenceCardKind.None;
        }
        return LeaseKind(App.StartupLicenceVerdict, out why);
    }

    private static LicenceCardKind ExpiringKind(LicenceVerdict? verdict, out string why)
    {
        if (verdict is null || verdict.State != LicenceState.Valid)
        {
            why = "no valid verdict";
            return LicenceCardKind.None;
        }
        if (LicencePlan.IsTrial(verdict))
        {
            why = "a trial's end is the trial pill's and the trial toast's to tell";
            return LicenceCardKind.None;
        }
        if (verdict.AutoRenew)
        {
            why = "the licence renews by itself";
            return LicenceCardKind.None;
        }
        var days = DaysLeft(verdict.LicenceExpiry, verdict.LicenceDaysLeft);
        if (days is not { } left || left <= 0 || left > LicenceExpiryNoticeDays)
        {
            why = days is null ? "the licence has no expiry" : $"the licence has {days:0.#} days left";
            return LicenceCardKind.None;
        }
        why = $"the licence ends in {left:0.#} days";
        return LicenceCardKind.Expiring;
    }

    private static LicenceCardKind LeaseKind(LicenceVerdict? verdict, out string why)
    {
        if (verdict is null || verdict.State != LicenceState.Valid)
        {
            why = "no valid verdict";
            return LicenceCardKind.None;
        }
        if (DaysLeft(verdict.FileExpiry, verdict.FileDaysLeft) is not { } left)
        {
            why = "the lease has no expiry";
            return LicenceCardKind.None;
        }
        // A lease cut short by the licence's own end cannot be extended by a check; the expiry
        // card speaks for it.
        if (verdict.FileExpiry is { } leaseEnd && verdict.LicenceExpiry is { } licenceEnd
            && (licenceEnd - leaseEnd).Duration() <= OfflineLeaseClampTolerance)
        {
            why = "the lease ends with the licence";
            return LicenceCardKind.None;
        }
        if (left >= LeaseCheckDueDays)
        {
            why = $"the lease has {left:0.#} days left";
            return LicenceCardKind.None;
        }
        why = $"the lease has {left:0.#} days left and no check reached the server";
        return left < LeaseCheckNeededDays ? LicenceCardKind.CheckNeeded : LicenceCardKind.CheckDueSoon;
    }

    /// <summary>Days until <paramref name="when"/> from now; the recorded count where there is no date.</summary>
    private static double? DaysLeft(DateTimeOffset? when, double? recorded) =>
        when is { } w ? (w - DateTimeOffset.Now).TotalDays : recorded;

    private static bool IsOfflineKind(LicenceCardKind kind) =>
        kind is LicenceCardKind.CheckDueSoon or LicenceCardKind.CheckNeeded;

    private void ShowLicenceCardKind(LicenceCardKind kind, LicenceVerdict verdict, string why)
    {
        var (icon, title, body, action, urgent) = kind switch
        {
            LicenceCardKind.Activated => ActivatedText(verdict),
            LicenceCardKind.Expiring => ExpiringText(verdict),
            LicenceCardKind.CheckDueSoon => ("WifiOff", "Licence check due soon",
                $"Connect to the internet within {Math.Max(1, (int)Math.Floor(DaysLeft(verdict.FileExpiry, verdict.FileDaysLeft) ?? 1))} days so DralaFen can check your licence.",
                (string?)"Check now", false),
            _ => ("WifiOff", "Licence check needed",
                "Connect to the internet and check your licence now, or DralaFen will ask for it at the next start.",
                (string?)"Check now", true),
        };

        LicenceToastIcon.Data = (Geometry)FindResource("Ic" + icon);
        LicenceToastIcon.Stroke = new SolidColorBrush((Color)ColorConverter.ConvertFromString(urgent ? "#E0903A" : "#c0c0c5"));
        LicenceToastIconDot.Visibility = urgent ? Visibility.Visible : Visibility.Collapsed;
        LicenceToastTitle.Text = title;
        LicenceToastBody.Text = body;
        LicenceToastAction.Content = action;
        LicenceToastAction.Visibility = action is null ? Visibility.Collapsed : Visibility.Visible;
        _licenceCardKind = kind;

        StopToastTimer(LicenceToast);
        ReleaseToastCollapse(LicenceToast);
        LicenceToast.Visibility = Visibility.Visible;
        LicenceToast.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200)));
        // Only the Activated card goes by itself; every other card waits for its ✕ or its action.
        if (kind == LicenceCardKind.Activated)
            StartToastTimer(LicenceToast, LicenceActivatedHold, () => DismissLicenceToast("activated card held"));
        Trace.WriteLine($"[LICENCE-TOAST] {kind} card shown — '{title}' ({why}).");
    }

    private static (string Icon, string Title, string Body, string? Action, bool Urgent) ActivatedText(LicenceVerdict verdict)
    {
        var ends = verdict.LicenceExpiry?.ToLocalTime();
        if (LicencePlan.IsTrial(verdict))
            return ("Clock", "Free trial activated",
                ends is { } trialEnd ? $"Your free trial runs until {trialEnd:d MMMM}." : "Your free trial is ready.",
                null, false);
        return ("Lock", "Licence activated",
            ends is { } paidEnd ? $"Valid until {paidEnd:d MMMM yyyy}." : "This licence doesn't expire.",
            null, false);
    }

    private static (string Icon, string Title, string Body, string? Action, bool Urgent) ExpiringText(LicenceVerdict verdict)
    {
        var ends = (verdict.LicenceExpiry ?? DateTimeOffset.Now.AddDays(verdict.LicenceDaysLeft ?? 0)).ToLocalTime();
        var days = (ends.Date - DateTime.Today).Days;
        var when = days switch
        {
            <= 0 => "today",
            1 => "tomorrow",
            _ => $"in {days} days",
        };
        return ("Clock", $"Your licence expires {when}",
            $"Renew before {ends:d MMMM} to keep running shows with DralaFen.",
            "Renew", days <= 1);
    }

    private void DismissLicenceToast(string via)
    {
        _licenceCardKind = LicenceCardKind.None;
        StopToastTimer(LicenceToast);
        if (LicenceToast.Visibility != Visibility.Visible)
            return;
        BeginToastCollapse(LicenceToast, TimeSpan.FromMilliseconds(400));
        var fade = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(400));
        fade.Completed += (_, _) =>
        {
            LicenceToast.Visibility = Visibility.Collapsed;
            RefreshToastHeightCap();
        };
        LicenceToast.BeginAnimation(OpacityProperty, fade);
        Trace.WriteLine($"[LICENCE-TOAST] Licence card dismissed ({via}).");
    }
}
