/*
 * Runs the main window's trial toast schedule, tears down fired toasts, drives the live and
 * preview URL bars and volume sliders, commits timer text boxes, and hooks window messages. The
 * trial toast is chained one showing at a time: SyncTrialLadderToastSchedule arms a
 * DispatcherTimer, each tick runs DecideTrialLadderToast, which shows the toast and re-arms with
 * the repeat delay until the startup licence verdict is no longer a trial. Both URL bars share
 * ResolveUrl and the _webFocusTarget field, which records which browser panel should hold keyboard
 * focus. The message hook is installed in OnSourceInitialized and handles clicks while the window
 * is disabled, horizontal wheel scrolling, sizing limits, display changes and the size-move loop.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace DralaFen.App.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Clears every fired toast and restores the operator state saved when they fired.
        /// Idempotent — safe to call from multiple paths.
        /// </summary>
        private void TeardownFiredToasts(string via)
        {
            // Stopping and nulling the pending teardown timer first means a scheduled teardown
            // cannot run again after this one; on a second call the null-conditional makes this a
            // no-op.
            _toastPanelTeardownTimer?.Stop();
            _toastPanelTeardownTimer = null;
            if (DataContext is ViewModels.MainViewModel vmTeardown)
            {
                // The flag is cleared before the brushes are written back, so a repeated call
                // skips this block and leaves the current brushes alone; brushes are restored only
                // when a save actually happened.
                if (_panelTintSaved)
                {
                    _panelTintSaved = false;
                    vmTeardown.ToastBackgroundBrush = (SolidColorBrush?)_savedToastBackground;
                    vmTeardown.ToastBorderBrush = (SolidColorBrush?)_savedToastBorder;
                    vmTeardown.DisplayMuteToastBackgroundBrush = (SolidColorBrush?)_savedMuteBackground;
                    vmTeardown.DisplayMuteToastBorderBrush = (SolidColorBrush?)_savedMuteBorder;
                    // Dropping the saved references lets the next save start from a clean slate
                    // instead of restoring stale brushes.
                    _savedToastBackground = _savedToastBorder = _savedMuteBackground = _savedMuteBorder = null;
                }
                // Same guard pattern for topology, secondary-display and preset-loading state:
                // only a real save is restored, and only once.
                if (_panelVmStateSaved)
                {
                    _panelVmStateSaved = false;
                    vmTeardown.CurrentTopology = _savedTopology;
                    vmTeardown.HasSecondaryDisplay = _savedHasSecondary;
                    vmTeardown.IsPresetLoading = _savedIsPresetLoading;
                }
                // Checked before the loop below collapses the volume toast, because afterwards its
                // visibility no longer shows whether it was on screen; the view model is told it
                // left only when it really was visible.
                if (VolumeToast.Visibility == Visibility.Visible)
                    vmTeardown.NotifyVolumeToastLeftScreen("trigger panel teardown");
            }
            _autoMuteToastVisible = false;
            _unmuteToastVisible = false;
            // Each of the six toasts gets its timer stopped, its opacity animation removed,
            // opacity zeroed and layout collapsed. Passing null to BeginAnimation clears the
            // running animation; without that, a fade in progress would keep overriding the local
            // Opacity = 0.
            foreach (var stale in new[] { PresetSavedToast, AutoMuteToast, UnmuteDisplayToast, LicenceToast, TrialLadderToast, VolumeToast })
            {
                StopToastTimer(stale);
                stale.BeginAnimation(OpacityProperty, null);
                stale.Opacity = 0;
                stale.Visibility = Visibility.Collapsed;
            }
            // Anchor goes with the toasts it was sized for.
            RefreshToastHeightCap();
            System.Diagnostics.Trace.WriteLine($"[TOASTPANEL] Fired toasts cleared and operator state restored ({via}).");
        }

        /// <summary>The trial toast's next showing; null while no schedule runs.</summary>
        private System.Windows.Threading.DispatcherTimer? _trialToastTimer;

        /// <summary>
        /// Drives the trial toast's schedule from the licence verdict. An active trial arms the
        /// schedule if it isn't already running; a paid verdict stops it and dismisses any trial
        /// toast still on screen.
        /// </summary>
        private void SyncTrialLadderToastSchedule(string via)
        {
            // The verdict is read on every call, so a verdict changed mid-session is picked up the
            // next time this runs.
            var isTrial = Services.LicencePlan.IsTrial(App.StartupLicenceVerdict);

            // Non-trial path: ends any running schedule, hides a visible trial toast, and returns
            // without arming.
            if (!isTrial)
            {
                if (_trialToastTimer is not null)
                {
                    _trialToastTimer.Stop();
                    _trialToastTimer = null;
                    System.Diagnostics.Trace.WriteLine(
                        $"[TRIAL-LADDER] T7 schedule STOPPED ({via}) — this is no longer a trial.");
                }

                if (TrialLadderToast.Visibility == Visibility.Visible)
                    DismissTrialLadderToast("plan changed to paid");
                return;
            }

            // Already armed: returning here keeps repeated syncs from restarting the countdown to
            // the first showing.
            if (_trialToastTimer is not null) return;
            ArmTrialToastTimer(TrialToastFirstDelay, via);
        }

        /// <summary>
        /// Replaces any existing timer with a fresh one, stopping the old one first so two timers
        /// never tick at once. The tick handler stops this timer itself, so each arm yields at most
        /// one showing.
        /// </summary>
        private void ArmTrialToastTimer(TimeSpan delay, string via)
        {
            _trialToastTimer?.Stop();
            _trialToastTimer = new System.Windows.Threading.DispatcherTimer { Interval = delay };
            _trialToastTimer.Tick += (_, _) => DecideTrialLadderToast();
            _trialToastTimer.Start();
            System.Diagnostics.Trace.WriteLine(
                $"[TRIAL-LADDER] T7 armed for {delay.TotalMinutes:0.#} min ({via}). " +
                $"Per-session only — nothing about this is persisted.");
        }

        /// <summary>
        /// Stops the timer first so the same DispatcherTimer cannot tick again while this decides.
        /// If the verdict is still a trial, the toast is shown and a new timer is chained with the
        /// repeat delay: first showing after TrialToastFirstDelay, then one per
        /// TrialToastRepeatDelay, whether or not the previous toast was dismissed.
        /// </summary>
        private void DecideTrialLadderToast()
        {
            _trialToastTimer?.Stop();

            if (!Services.LicencePlan.IsTrial(App.StartupLicenceVerdict))
            {
                System.Diagnostics.Trace.WriteLine(
                    "[TRIAL-LADDER] T7 fired but the licence is no longer a trial — not shown, schedule ended.");
                // Nulling the field lets SyncTrialLadderToastSchedule arm a new schedule if a
                // later verdict is a trial again.
                _trialToastTimer = null;
                return;
            }

            ShowTrialLadderToast();
            ArmTrialToastTimer(TrialToastRepeatDelay, "chained from the toast just shown");
            System.Diagnostics.Trace.WriteLine(
                "[TRIAL-LADDER] T7 shown (✕-dismiss only, no auto-fade). ⚠️ Fired over whatever is on " +
                "screen, including a running show — intentional.");
        }

        /// <summary>
        /// ReleaseToastCollapse runs before the toast is made visible, undoing any collapse begun
        /// by an earlier dismiss; the 200 ms fade always starts from 0, so a repeat showing over a
        /// visible toast restarts its fade-in.
        /// </summary>
        private void ShowTrialLadderToast()
        {
            ReleaseToastCollapse(TrialLadderToast);
            TrialLadderToast.Visibility = Visibility.Visible;
            TrialLadderToast.BeginAnimation(OpacityProperty,
                new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200)));
        }

        /// <summary>
        /// Fades from 1 to 0 over 400 ms, the same span given to BeginToastCollapse; the timer is
        /// not touched, so the next showing stays armed.
        /// </summary>
        private void DismissTrialLadderToast(string via)
        {
            BeginToastCollapse(TrialLadderToast, TimeSpan.FromMilliseconds(400));
            var fade = new System.Windows.Media.Animation.DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(400));
            // Collapsing only when the fade completes keeps the toast in layout while it fades
            // out.
            fade.Completed += (_, _) => TrialLadderToast.Visibility = Visibility.Collapsed;
            TrialLadderToast.BeginAnimation(OpacityProperty, fade);
            System.Diagnostics.Trace.WriteLine(
                $"[TRIAL-LADDER] T7 dismissed ({via}). The next one is already armed — dismissing does not end the schedule.");
        }

        private void TrialLadderToastClose_Click(object sender, RoutedEventArgs e)
        {
            DismissTrialLadderToast("✕");
        }

        private void TrialLadderToastAction_Click(object sender, RoutedEventArgs e)
        {
            // The second argument names the surface that asked; each caller in this window passes
            // its own.
            Services.AppUrls.Open("https://shop.example/#pricing", "T7 free-trial toast 'See plans'");
        }

        /// <summary>
        /// The trial-only locked tile's one job: a discovery path to the plans, nothing more.
        /// Deliberately not the paid "All input slots are full" path.
        /// </summary>
        private void TrialLockedTile_Click(object sender, RoutedEventArgs e)
        {
            Services.AppUrls.Open("https://shop.example/#pricing", "trial locked tile 'See plans'");
        }

        /// <summary>
        /// ShowDialog blocks until the dialog closes, with this window as owner, so WantsPlans is
        /// read only after the user has chosen and the plans page opens only once the dialog is
        /// gone.
        /// </summary>
        private void ShowTrialInputCapDialog()
        {
            System.Diagnostics.Trace.WriteLine(
                "[TRIAL-LADDER] Fifth-input attempt on a TRIAL licence → modal dialog (the paid 'All input slots are full' toast is deliberately not shown).");

            var dialog = new TrialInputCapDialog { Owner = this };
            dialog.ShowDialog();

            if (dialog.WantsPlans)
                Services.AppUrls.Open("https://shop.example/#pricing", "trial fifth-input dialog 'See plans'");
        }

        /// <summary>
        /// The licence verdict can change mid-session. Refresh the VM's trial surfaces and
        /// re-sync the trial toast schedule against the current verdict.
        /// </summary>
        internal void RefreshTrialSurfaces(string via)
        {
            // The view model refreshes before the schedule resyncs; if DataContext is not a
            // MainViewModel, only the schedule is synced.
            if (DataContext is ViewModels.MainViewModel vm)
                vm.RefreshTrialSurfaces(via);

            SyncTrialLadderToastSchedule(via);
        }

        private void DisplayUrlBar_GotFocus(object sender, RoutedEventArgs e)
        {
            // Take keyboard focus away from the browser while the URL bar is being edited.
            var inputVM = DataContext as ViewModels.MainViewModel;
            var live = inputVM?.LiveSlot;
            if (live?.WebBrowserInstanceId is { } id)
                Services.CefSharpService.SetFocus(id, false);
            // Clearing the target records that neither browser panel should reclaim focus while
            // the text box holds it.
            _webFocusTarget = WebFocusPanel.None;

            if (sender is TextBox tb)
            {
                // Selecting the whole address lets typing replace it outright.
                tb.SelectAll();
                System.Diagnostics.Trace.WriteLine($"[WEBVIEW] URL bar focus gained: slot={live?.SlotIndex}, guid={live?.WebBrowserInstanceId}, text='{tb.Text}'");
            }
        }

        private void DisplayUrlBar_LostFocus(object sender, RoutedEventArgs e)
        {
            // Focus loss deliberately restores nothing; it is only logged.
            var vm = DataContext as ViewModels.MainViewModel;
            var live = vm?.LiveSlot;

            if (sender is TextBox tb)
            {
                System.Diagnostics.Trace.WriteLine($"[WEBVIEW] URL bar focus lost: slot={live?.SlotIndex}, guid={live?.WebBrowserInstanceId}, text='{tb.Text}'");
            }
        }

        // A first click focuses the URL bar and selects its whole text instead of placing the caret.
        private void DisplayUrlBar_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is not TextBox tb) return;
            // Once the bar has focus, clicks pass through so the caret can be placed or text
            // drag-selected normally.
            if (tb.IsKeyboardFocused) return;
            // Handling the tunnelling event stops the TextBox from placing the caret, which would
            // otherwise undo the SelectAll below.
            e.Handled = true;
            tb.Focus();
            tb.SelectAll();
        }

        private void DisplayUrlBar_KeyDown(object sender, KeyEventArgs e)
        {
            if (sender is not TextBox tb)
                return;

            var vm = DataContext as ViewModels.MainViewModel;
            var live = vm?.LiveSlot;

            // Blank text and text ResolveUrl rejects are swallowed without navigating or moving
            // focus, so the bar stays in edit.
            if (e.Key == Key.Enter)
            {
                var raw = tb.Text;
                System.Diagnostics.Trace.WriteLine($"[WEBVIEW] URL bar Enter pressed: raw='{raw}'");

                if (string.IsNullOrWhiteSpace(raw))
                {
                    e.Handled = true;
                    return;
                }

                var resolved = ResolveUrl(raw);
                if (resolved is null)
                {
                    e.Handled = true;
                    return;
                }

                System.Diagnostics.Trace.WriteLine($"[WEBVIEW] URL bar Enter: resolved='{resolved}', navigation triggered");

                // Navigation needs a live slot with a browser instance; without one the resolved
                // address is dropped, but focus still moves below.
                if (live is not null && live.WebBrowserInstanceId is { } instanceId)
                    Services.CefSharpService.Navigate(instanceId, resolved);

                // Hand focus back to the program body and the browser behind it.
                _webFocusTarget = WebFocusPanel.Display;
                Keyboard.Focus(ProgramBody);

                if (live?.WebBrowserInstanceId is { } armId)
                    Services.CefSharpService.SetFocus(armId, true);

                e.Handled = true;
                return;
            }

            // Escape navigates nowhere; with no live slot the bar is emptied, then web focus is
            // released.
            if (e.Key == Key.Escape)
            {
                var previousText = tb.Text;

                // Revert to the slot's stored URL.
                tb.Text = live?.WebViewUrl ?? "";

                System.Diagnostics.Trace.WriteLine($"[WEBVIEW] URL bar Escape pressed: previous='{previousText}', reverted='{tb.Text}'");

                ReleaseWebFocus("display URL bar cancelled with Escape");
                e.Handled = true;
            }
        }

        /// <summary>
        /// Checks run in order: explicit http/https scheme, www prefix, a single token that looks
        /// like a host or IPv4 address, a single token with a colon, and finally a Google search.
        /// Returns null only for empty or scheme-only input, which the callers treat as do nothing.
        /// </summary>
        private static string? ResolveUrl(string raw)
        {
            var trimmed = raw.Trim();
            if (string.IsNullOrEmpty(trimmed))
            {
                System.Diagnostics.Trace.WriteLine("[WEBVIEW] ResolveUrl: empty input → no-op");
                return null;
            }

            if (trimmed.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                trimmed.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                if (trimmed.Length <= "https://".Length)
                {
                    System.Diagnostics.Trace.WriteLine($"[WEBVIEW] ResolveUrl: '{trimmed}' → scheme-only → no-op");
                    return null;
                }
                System.Diagnostics.Trace.WriteLine($"[WEBVIEW] ResolveUrl: '{trimmed}' → branch=direct URL → '{trimmed}'");
                return trimmed;
            }

            if (trimmed.StartsWith("www.", StringComparison.OrdinalIgnoreCase))
            {
                var prefixed = "https://" + trimmed;
                System.Diagnostics.Trace.WriteLine($"[WEBVIEW] ResolveUrl: '{trimmed}' → branch=prepend https (www prefix) → '{prefixed}'");
                return prefixed;
            }

            // Heuristic: no spaces and looks DNS-like (hostname + 2+ letter TLD, or IPv4 + port).
            // Reject any DNS-shaped input whose "TLD" isn't a plausible TLD: 2+ letters (.com,
            // .io, .museum) or a 1–3 digit IPv4 octet for literal addresses. Anything else
            // falls to the Google-search fallback below.
            if (!trimmed.Contains(' '))
            {
                var lastDot = trimmed.LastIndexOf('.');
                // Requires a dot that is neither first nor last: ".com" (dot at 0) and "site."
                // (dot at the end) skip this test and fall through to the colon check or the
                // search.
                if (lastDot > 0 && lastDot < trimmed.Length - 1)
                {
                    var tld = trimmed.Substring(lastDot + 1);
                    // If a colon exists after the last dot, it's a port — strip it before checking.
                    var portColon = tld.IndexOf(':');
                    if (portColon >= 0) tld = tld.Substring(0, portColon);

                    // Accepts 2 to 24 letters: "news.site.uk" passes with "uk", but "file.c" fails
                    // with one letter and, having no colon, becomes a search.
                    bool tldLooksLikeTld = tld.Length >= 2 && tld.Length <= 24 && System.Linq.Enumerable.All(tld, char.IsLetter);
                    bool tldLooksLikeIpv4Octet = tld.Length >= 1 && tld.Length <= 3 && System.Linq.Enumerable.All(tld, char.IsDigit);

                    if (tldLooksLikeTld || tldLooksLikeIpv4Octet)
                    {
                        var prefixed = "https://" + trimmed;
                        System.Diagnostics.Trace.WriteLine($"[WEBVIEW] ResolveUrl: '{trimmed}' → branch=prepend https ({(tldLooksLikeTld ? "tld" : "ip octet")}) → '{prefixed}'");
                        return prefixed;
                    }
                }
                // Single-token-with-colon (e.g. "host:8080") is also treated as URL-shaped.
                if (trimmed.Contains(':'))
                {
                    var prefixed = "https://" + trimmed;
                    System.Diagnostics.Trace.WriteLine($"[WEBVIEW] ResolveUrl: '{trimmed}' → branch=prepend https (colon/port) → '{prefixed}'");
                    return prefixed;
                }
            }

            // EscapeDataString percent-encodes spaces and reserved characters such as & and #, so
            // the text stays one query value: "hello world" gives q=hello%20world.
            var encoded = Uri.EscapeDataString(trimmed);
            var searchUrl = "https://www.google.com/search?q=" + encoded;
            System.Diagnostics.Trace.WriteLine($"[WEBVIEW] ResolveUrl: '{trimmed}' → branch=Google search → '{searchUrl}'");
            return searchUrl;
        }

        /// <summary>
        /// Mirrors the display URL bar for the preview slot: the preview browser loses focus and
        /// the target is cleared.
        /// </summary>
        private void PreviewUrlBar_GotFocus(object sender, RoutedEventArgs e)
        {
            var vm = DataContext as ViewModels.MainViewModel;
            var preview = vm?.PreviewSlot;

            if (preview is not null && preview.WebBrowserInstanceId is { } id)
                Services.CefSharpService.SetFocus(id, false);
            _webFocusTarget = WebFocusPanel.None;

            if (sender is TextBox tb)
            {
                tb.SelectAll();
                System.Diagnostics.Trace.WriteLine($"[PREVIEW] URL bar focus gained: slot={preview?.SlotIndex}, guid={preview?.WebBrowserInstanceId}, text='{tb.Text}'");
            }
        }

        private void PreviewUrlBar_LostFocus(object sender, RoutedEventArgs e)
        {
            var vm = DataContext as ViewModels.MainViewModel;
            var preview = vm?.PreviewSlot;

            if (sender is TextBox tb)
            {
                System.Diagnostics.Trace.WriteLine($"[PREVIEW] URL bar focus lost: slot={preview?.SlotIndex}, guid={preview?.WebBrowserInstanceId}, text='{tb.Text}'");
            }
        }

        /// <summary>
        /// Same first-click select-all behaviour as the display URL bar.
        /// </summary>
        private void PreviewUrlBar_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is not TextBox tb) return;
            if (tb.IsKeyboardFocused) return;
            e.Handled = true;
            tb.Focus();
            tb.SelectAll();
        }

        /// <summary>
        /// Same Enter and Escape handling as the display bar, but navigation and focus go to the
        /// preview slot and PreviewBody, with Preview as the focus target.
        /// </summary>
        private void PreviewUrlBar_KeyDown(object sender, KeyEventArgs e)
        {
            if (sender is not TextBox tb)
                return;

            var vm = DataContext as ViewModels.MainViewModel;
            var preview = vm?.PreviewSlot;

            if (e.Key == Key.Enter)
            {
                var raw = tb.Text;
                System.Diagnostics.Trace.WriteLine($"[PREVIEW] URL bar Enter pressed: raw='{raw}'");

                if (string.IsNullOrWhiteSpace(raw))
                {
                    e.Handled = true;
                    return;
                }

                var resolved = ResolveUrl(raw);
                if (resolved is null)
                {
                    e.Handled = true;
                    return;
                }

                System.Diagnostics.Trace.WriteLine($"[PREVIEW] URL bar Enter: resolved='{resolved}', navigation triggered");

                if (preview is not null && preview.WebBrowserInstanceId is { } instanceId)
                    Services.CefSharpService.Navigate(instanceId, resolved);

                _webFocusTarget = WebFocusPanel.Preview;
                Keyboard.Focus(PreviewBody);

                if (preview?.WebBrowserInstanceId is { } armId)
                    Services.CefSharpService.SetFocus(armId, true);

                e.Handled = true;
                return;
            }

            if (e.Key == Key.Escape)
            {
                var previousText = tb.Text;
                tb.Text = preview?.WebViewUrl ?? "";
                System.Diagnostics.Trace.WriteLine($"[PREVIEW] URL bar Escape pressed: previous='{previousText}', reverted='{tb.Text}'");
                ReleaseWebFocus("preview URL bar cancelled with Escape");
                e.Handled = true;
            }
        }

        /// <summary>
        /// Routes the slider by input type: WebView goes to the browser instance as a float, Audio
        /// and Camera go through their services, and any other type with an active MediaElement has
        /// its Volume set directly. With no preview slot nothing changes.
        /// </summary>
        private void PreviewVolumeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            var vm = DataContext as ViewModels.MainViewModel;
            var preview = vm?.PreviewSlot;
            if (preview is null) return;

            if (preview.Type == Models.InputType.WebView)
            {
                if (preview.WebBrowserInstanceId is { } id)
                    Services.CefSharpService.SetAudioVolume(id, (float)e.NewValue);
                System.Diagnostics.Trace.WriteLine($"[PREVIEW] Volume: slot={preview.SlotIndex}, type=WebView, volume={e.NewValue:F2}, method=JS injection");
                // Returning early keeps the WebView case out of the shared log line below, which
                // it has already logged in its own form.
                return;
            }
            else if (preview.Type == Models.InputType.Audio)
            {
                Services.AudioPlaybackService.SetVolume(preview, e.NewValue);
            }
            else if (preview.Type == Models.InputType.Camera)
            {
                Services.CameraAudioService.SetVolume(preview, e.NewValue);
            }
            else if (preview.ActiveMediaElement != null)
            {
                preview.ActiveMediaElement.Volume = e.NewValue;
            }
            // Written for every non-WebView type, including one with no active MediaElement where
            // nothing was changed.
            System.Diagnostics.Trace.WriteLine($"[PREVIEW] Volume: slot={preview.SlotIndex}, type={preview.Type}, volume={e.NewValue:F2}");
        }

        /// <summary>
        /// UpdateSource pushes the typed text to the bound property now, so the value commits on
        /// Enter even if the binding would otherwise wait for focus loss; with no binding the
        /// null-conditional skips the commit but focus still moves.
        /// </summary>
        private void PreviewTimerTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                if (sender is TextBox tb)
                {
                    tb.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
                    // Focus is moved on and then cleared so the box stops taking keystrokes after
                    // the commit.
                    tb.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                    Keyboard.ClearFocus();
                    System.Diagnostics.Trace.WriteLine($"[PREVIEW] AutoAdvance committed via Enter: value={tb.Text}");
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Commits again on focus loss so a value typed without pressing Enter is kept; ClearFocus
        /// runs even when the sender is not a TextBox.
        /// </summary>
        private void PreviewTimerTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox tb)
            {
                tb.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
                System.Diagnostics.Trace.WriteLine($"[PREVIEW] AutoAdvance committed via LostFocus: value={tb.Text}");
            }
            Keyboard.ClearFocus();
        }

        /// <summary>
        /// Same routing as the preview slider, applied to the live slot, without the early return
        /// or the shared log line.
        /// </summary>
        private void DisplayVolumeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            var vm = DataContext as ViewModels.MainViewModel;
            var live = vm?.LiveSlot;
            if (live is null) return;

            if (live.Type == Models.InputType.WebView)
            {
                if (live.WebBrowserInstanceId is { } id)
                    Services.CefSharpService.SetAudioVolume(id, (float)e.NewValue);
                System.Diagnostics.Trace.WriteLine($"[WEBVIEW] SetAudioVolume called: guid={live.WebBrowserInstanceId}, volume={e.NewValue:F2}, method=JS injection");
            }
            else if (live.Type == Models.InputType.Audio)
            {
                Services.AudioPlaybackService.SetVolume(live, e.NewValue);
            }
            else if (live.Type == Models.InputType.Camera)
            {
                Services.CameraAudioService.SetVolume(live, e.NewValue);
            }
            else if (live.ActiveMediaElement != null)
            {
                live.ActiveMediaElement.Volume = e.NewValue;
            }
        }

        /// <summary>
        /// Selecting all lets a typed value replace the old one instead of being inserted into it.
        /// </summary>
        private void TimerTextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            ((TextBox)sender).SelectAll();
        }

        private void TimerTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter && sender is TextBox tb)
            {
                // Commit pending edit then defocus.
                tb.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
                tb.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                Keyboard.ClearFocus();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Commits on focus loss, matching the Enter path, so leaving the box by mouse or Tab keeps
        /// the value.
        /// </summary>
        private void TimerTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox tb)
                tb.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
            Keyboard.ClearFocus();
        }

        /// <summary>
        /// No auto-fade: the toast stays until its close button or a toast teardown removes it.
        /// </summary>
        private void ShowVolumeToast()
        {
            ReleaseToastCollapse(VolumeToast);
            VolumeToast.Visibility = Visibility.Visible;
            VolumeToast.BeginAnimation(OpacityProperty,
                new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200)));
            System.Diagnostics.Trace.WriteLine("[VOLUME] Toast shown (✕-only, no auto-fade) — system sound is low or muted.");
        }

        private void DismissVolumeToast(string via)
        {
            // The visibility guard makes a dismiss with no toast on screen a no-op, so the view
            // model is not told about a toast that was never up.
            if (VolumeToast.Visibility != Visibility.Visible) return;
            BeginToastCollapse(VolumeToast, TimeSpan.FromMilliseconds(400));
            var fade = new System.Windows.Media.Animation.DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(400));
            fade.Completed += (_, _) =>
            {
                VolumeToast.Visibility = Visibility.Collapsed;
                RefreshToastHeightCap(); // the envelope may now widen
            };
            VolumeToast.BeginAnimation(OpacityProperty, fade);
            (DataContext as ViewModels.MainViewModel)?.NotifyVolumeToastLeftScreen(via);
            System.Diagnostics.Trace.WriteLine($"[VOLUME] Toast dismissed via {via}.");
        }

        private void VolumeToastAction_Click(object sender, RoutedEventArgs e)
        {
            // Opens the Settings Audio Output section, which hosts the in-app volume slider.
            // Opening the page resolves nothing: the toast stays up.
            System.Diagnostics.Trace.WriteLine("[VOLUME] Open sound settings: opening Settings → General → AUDIO OUTPUT (the in-app volume slider). 🔴 Opening the page resolves nothing — the toast stays up.");
            // Only the audio output section is requested; the licence check and support tab stay
            // off.
            OpenSettings(licenceCheckNow: false, supportTab: false, audioOutput: true);
        }

        private void VolumeToastClose_Click(object sender, RoutedEventArgs e)
        {
            DismissVolumeToast("✕");
        }

        /// <summary>
        /// The window handle exists from this point, so the message hook is added here after the
        /// base call; if the source is not an HwndSource, the null-conditional skips the hook.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            var source = System.Windows.PresentationSource.FromVisual(this) as System.Windows.Interop.HwndSource;
            source?.AddHook(WndProc);
            // Install the modal-ding-suppression filter with this window as the modal host.
            Services.ModalDingSuppressor.Install(this, RaiseActiveModalToForeground);
            // Evaluates the small-screen layout once at launch; display and setting changes
            // request it again from the hook.
            RequestSmallScreenEvaluation("launch");
        }

        /// <summary>
        /// Returns zero for every message except the eaten mouse activation; each branch sets
        /// handled only when it fully owns the message.
        /// </summary>
        private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
        {
            // The window is disabled while a popup is open. Popups are gathered into a list before
            // any is closed, so closing does not happen while enumerating OwnedWindows; only the
            // first popup not already closing is closed, and the click is eaten even if none was.
            if (msg == WM_MOUSEACTIVATE && !IsEnabled)
            {
                // Click on the disabled main window: close the first open expand popup and
                // eat the click so the main window isn't activated.
                var openPopups = new System.Collections.Generic.List<WebBrowserExpandPopup>();
                foreach (var ow in OwnedWindows)
                    if (ow is WebBrowserExpandPopup p) openPopups.Add(p);
                foreach (var popup in openPopups)
                {
                    if (!popup.IsClosing)
                    {
                        System.Diagnostics.Trace.WriteLine("[WEBVIEW] Outside-click close path triggered: MA_NOACTIVATEANDEAT on main window — popup closing");
                        popup.Close();
                        break;
                    }
                }
                System.Diagnostics.Trace.WriteLine("[WEBVIEW] Main window click suppressed (popup open): WM_MOUSEACTIVATE eaten");
                handled = true;
                return new nint(MA_NOACTIVATEANDEAT);
            }
            if (msg == WM_MOUSEHWHEEL)
            {
                // The high word of wParam is the signed tilt delta; casting to short keeps the
                // sign, so a high word of 0xFF88 becomes -120. The screen coordinates are cast the
                // same way so positions on monitors left of or above the primary stay negative.
                var delta = (short)((wParam >> 16) & 0xFFFF);
                var screenX = (short)(lParam & 0xFFFF);
                var screenY = (short)((lParam >> 16) & 0xFFFF);
                var point = new Point(screenX, screenY);
                var local = TileStripGrid.PointFromScreen(point);
                // The scroll is taken only when the pointer is over the tile strip; anywhere else
                // the message goes on to default handling.
                if (TileStripGrid.InputHitTest(local) != null)
                {
                    // The raw delta becomes the offset change, so a delta of 120 moves the strip
                    // 120 units right and -120 moves it left.
                    TileScrollViewer.ScrollToHorizontalOffset(TileScrollViewer.HorizontalOffset + delta);
                    handled = true;
                }
            }
            else if (msg == WM_GETMINMAXINFO)
            {
                // HandleGetMinMaxInfo fills in the sizing limits, and marking the message handled
                // keeps default processing from overwriting them.
                HandleGetMinMaxInfo(hwnd, lParam);
                handled = true;
            }
            else if (msg == WM_SETTINGCHANGE || msg == WM_DISPLAYCHANGE)
            {
                // Work area or monitor layout changed: recompute taskbar handling once the
                // dispatcher gets to it, refresh the boundary clip on a display change, and
                // re-evaluate the small-screen layout.
                Dispatcher.BeginInvoke(new Action(OnTaskbarSettingChanged));
                // Only a display change refreshes the boundary clip; a setting change just
                // requeues taskbar handling and the layout check.
                if (msg == WM_DISPLAYCHANGE) OnBoundaryClipDisplayChange();
                RequestSmallScreenEvaluation(msg == WM_DISPLAYCHANGE ? "WM_DISPLAYCHANGE" : "WM_SETTINGCHANGE");
            }
            else if (msg == WM_WINDOWPOSCHANGED)
            {
                // Recomputed after every position or size change so the clip follows the window.
                RecomputeBoundaryClip(hwnd, ClipTrigger.PosChanged);
            }
            else if (msg == WM_ENTERSIZEMOVE)
            {
                // Marks the user's move or resize loop so other code can tell a drag is in
                // progress.
                _inSizeMoveLoop = true;
            }
            else if (msg == WM_EXITSIZEMOVE)
            {
                // Boundary clip backstop on pointer release, before the gate reclaims focus.
                RecomputeBoundaryClip(hwnd, ClipTrigger.ExitSizeMove);
                _inSizeMoveLoop = false;
                // Focus goes back to the gate only after the drag ends and the flag is cleared.
                if (IsGateOpen)
                    ReturnFocusToGate("caption drag ended");
            }
            return nint.Zero;
        }
    }
}
