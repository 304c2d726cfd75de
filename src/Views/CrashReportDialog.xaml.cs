using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using DralaFen.App.Services;

namespace DralaFen.App.Views;

/// <summary>
/// The launch crash prompt. The crash marker is only ever handled through
/// <see cref="CrashPromptService"/>; this class never touches it directly.
///
/// <para>
/// <b>Normal mode</b> — shown at launch when there are unhandled crash entries. Send submits an
/// automatic report whose content is the attached crash log; Not now, Escape, or just closing it
/// all decline the same way: every queued entry is marked handled.
/// </para>
///
/// <para>
/// <b>Harness mode</b> — opened from the harness trigger panel only. Send stays clickable but is
/// inert: it only logs and closes, without calling <see cref="BugReportService.SubmitAsync"/>.
/// The marker and crash log are never touched, and closing the window writes nothing.
/// </para>
/// </summary>
public partial class CrashReportDialog : Window
{
    private const string AutomaticDescription =
        "Automatic crash report — sent from the launch crash prompt. The attached crash log is the content.";

    /// <summary>True for the <see cref="ShowFromPanel"/> instance. Init-only, so stable for
    /// the instance's whole life.</summary>
    internal bool HarnessMode { get; private init; }

    // Normal mode only: every exit path funnels through MarkHandledOnce, which must mark the
    // log at most once.
    private bool _marked;
    /// <summary>
    /// Set in OnClosed. Setting DialogResult on a closed window throws InvalidOperationException,
    /// so the code after the await checks this first.
    /// </summary>
    private bool _gone;

    private CrashReportDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The real prompt at launch — modal, owned by the given window.
    /// </summary>
    internal static void ShowAtLaunch(Window owner)
    {
        var dialog = new CrashReportDialog { Owner = owner };
        // Only the Send path sets DialogResult true. Not now, Escape and the close button all give
        // false or null.
        bool send = dialog.ShowDialog() == true;
        Trace.WriteLine($"[CRASHPROMPT] Crash prompt closed — " +
                        $"{(send ? "SEND REPORT" : "declined (Not now / Escape / close)")}.");
    }

    /// <summary>
    /// The harness-panel instance — Send is inert, closing touches nothing.
    /// </summary>
    internal static void ShowFromPanel(Window owner)
    {
        Trace.WriteLine("[CRASHPROMPT] Crash prompt opened from the trigger panel in HARNESS MODE — " +
                        "the marker, the queue and the crash log are all untouched by anything it does.");
        // HarnessMode is init-only, so it can be set only here in the initializer and never
        // changes afterwards.
        var dialog = new CrashReportDialog { Owner = owner, HarnessMode = true };
        dialog.ShowDialog();
        Trace.WriteLine("[CRASHPROMPT] Harness crash prompt closed — nothing was written.");
    }

    private void NotNow_Click(object sender, RoutedEventArgs e)
    {
        MarkHandledOnce();
        DialogResult = false;
    }

    private async void SendReport_Click(object sender, RoutedEventArgs e)
    {
        // Both buttons are disabled before the await. A second click can't submit twice or decline
        // while a send is still in flight.
        NotNowButton.IsEnabled = SendReportButton.IsEnabled = false;
        // Entries are marked before submitting, so they stay handled even if SubmitAsync throws or
        // the window is closed mid-send.
        MarkHandledOnce();

        if (HarnessMode)
        {
            // No report is built or submitted — only the log line, then the dialog closes.
            Trace.WriteLine("[CRASHPROMPT] Send report — harness mode: no report built, nothing queued, " +
                            "crash log not opened. Inert by design.");
            // In harness mode _gone can only already be true if the window closed while this
            // handler ran.
            if (_gone) return;
            DialogResult = true;
            return;
        }

        try
        {
            var result = await BugReportService.SubmitAsync(AutomaticDescription);
            Trace.WriteLine($"[CRASHPROMPT] Send report → {result.Outcome}" +
                            $"{(result.SavedPath != null ? ", queued at '" + result.SavedPath + "'" : "")}.");
        }
        catch (Exception ex)
        {
            // Never let a throw here strand the user on a dialog that won't close.
            Trace.WriteLine($"[CRASHPROMPT] Send report threw and was swallowed: {ex.GetType().Name}: {ex.Message}. " +
                            "Entries stay marked handled.");
        }

        // The user may have closed the window with the close button while SubmitAsync was pending.
        if (_gone) return;
        DialogResult = true;
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        // Escape declines; the window's close button reaches OnClosed below, which marks the
        // entries handled as well.
        if (e.Key == Key.Escape)
            DialogResult = false;
    }

    /// <summary>
    /// OnClosed runs for every way the window closes, including the close button. That makes it the
    /// fallback that marks entries handled. _marked stops a second write after Not now or Send.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        _gone = true;
        MarkHandledOnce();
        base.OnClosed(e);
    }

    /// <summary>
    /// Everything — the explicit Not now, Send, and the Escape/close fallback — funnels
    /// through here so the log is marked at most once. In harness mode this only logs the exit.
    /// </summary>
    private void MarkHandledOnce()
    {
        if (HarnessMode)
        {
            Trace.WriteLine("[CRASHPROMPT] Exit in harness mode — marker NOT written, crash log not read. " +
                            "Any genuinely unhandled crash is still unhandled and will prompt on the next real launch.");
            return;
        }
        // Exits can arrive twice, once from a button and again from OnClosed. Only the first one
        // calls MarkAllHandled.
        if (_marked) return;
        _marked = true;
        CrashPromptService.MarkAllHandled();
    }
}
