using System.Diagnostics;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using DralaFen.App.Services;
using DralaFen.App.ViewModels;

namespace DralaFen.App.Views;

public partial class SettingsWindow : Window
{
    private readonly SettingsDraft _draft;
    private readonly Button[] _navButtons;
    private readonly FrameworkElement[] _panes;
    private string? _capturingAction;

    // Support tab — the draft survives a window close; the send is a one-shot.
    private static string SupportDraftDescription = "";
    private bool _sendingReport;

    public SettingsWindow(MainViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        _draft = new SettingsDraft(App.AppSettings, () => vm.SelectedAudioOutputDevice);
        UnsavedIndicator.DataContext = _draft;
        GeneralPane.DataContext = _draft;
        SwitchingPane.DataContext = _draft;
        HotkeysPane.DataContext = _draft;
        // The footer's build line binds BuildIdentity on this window; the rest of the footer
        // follows the view model's update state.
        BuildIdentityText.DataContext = this;

        // Both arrays must list the tabs in the same order, because SelectTab pairs them by index.
        _navButtons = [GeneralTabBtn, SwitchingTabBtn, HotkeysTabBtn, LicenseTabBtn, SupportTabBtn];
        _panes = [GeneralPane, SwitchingPane, HotkeysPane, LicensePane, SupportPane];
        for (int i = 0; i < _navButtons.Length; i++)
        {
            // Each closure captures its own copy of the index. Capturing the loop variable i would
            // make every button select index 5.
            int index = i;
            _navButtons[i].Click += (_, _) => SelectTab(index);
        }

        // Paste-ready identity block: app version and Windows edition only. No machine id, name or
        // licence key.
        SupportIdentityLine.Text = "DralaFen " + EnvironmentInfo.AppVersion + " · "
            + EnvironmentInfo.WindowsEdition;
        // The static draft is restored into the box. That raises TextChanged, which also sets the
        // Send button's enabled state.
        SupportDescriptionBox.Text = SupportDraftDescription;

        RefreshLicensePane();
        // The seat-list fetch starts here: the constructor never awaits it and the call sits in a
        // try/catch, so the licence facts above are on screen before Keygen answers, and a timeout
        // or failure leaves the pane exactly as it was.
        // Closed: every exit path of the window reaches it.
        Closed += (_, _) => _seatListCts.Cancel();
        // The result is not awaited. The async void method catches its own exceptions and draws
        // the list when it returns.
        LoadSeatListAsync();

        InitAudioTest();
        SelectTab(0);
    }

    /// <summary>The running build's "version · date · commit" line, shown in the footer.</summary>
    public string BuildIdentity => BuildInfo.IdentityLine;

    /// <summary>The uncommitted draft, so the main window can preview the Title card live.</summary>
    internal SettingsDraft Draft => _draft;

    /// <summary>How long the window is on screen before the Licence tab's "Check now" is pressed.</summary>
    private static readonly TimeSpan LicenceCheckNowPressDelay = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Opens the window selected on the Licence tab (IN-07 "Open DralaFen Settings"). Fires
    /// <see cref="ButtonBase.Click"/> on "Check now" once the window has painted, so the operator
    /// sees the button they are being pointed at — and its own in-progress/failure states — rather
    /// than an inference.
    /// </summary>
    internal void OpenOnLicenceAndCheckNow()
    {
        // The tab is selected and the timer started only after the first paint, so the operator
        // sees the window before Check now is pressed.
        ContentRendered += (_, _) =>
        {
            SelectTab(Array.IndexOf(_navButtons, LicenseTabBtn));
            Trace.WriteLine(
                $"[LICENCE-TOAST] Opened Settings → License from the offline toast. Pressing " +
                $"the pane's own 'Check now' in {LicenceCheckNowPressDelay.TotalSeconds:0.#}s " +
                $"so the operator sees the window arrive first.");

            // The same button runs the same refresh it always did: this only decides WHEN, and the
            // operator sees Settings' own 'Check now …' state with nothing of its behaviour changed.
            // The timer is stopped if the window is closed first.
            DispatcherTimer press = new() { Interval = LicenceCheckNowPressDelay };
            // Closing stops the timer. The IsVisible check inside the Tick still covers a Tick
            // already queued before the close.
            Closed += (_, _) => press.Stop();
            press.Tick += (_, _) =>
            {
                // The timer is stopped first, so the press happens at most once.
                press.Stop();
                if (!IsVisible)
                {
                    Trace.WriteLine(
                        "[LICENCE-TOAST] The 'Check now' hand-off was abandoned — Settings was closed " +
                        "inside the 1s gap. Nothing was pressed.");
                    return;
                }

                Trace.WriteLine("[LICENCE-TOAST] Pressing Settings' own 'Check now' now.");
                // Raising ClickEvent runs CheckNow_Click exactly as a real click would, with its
                // own disabled and result states.
                CheckNowBtn.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            };
            press.Start();
        };
    }

    /// <summary>
    /// Opens the window selected on the Support tab (the status-bar "DralaFen vX.Y.Z" link).
    /// <para>
    /// The link sits in the main window's status bar, so the operator can reach this pane without
    /// knowing where it lives. Lands on the tab rather than drafting a mailto: the pane already
    /// sends the report itself.
    /// </para>
    /// </summary>
    internal void OpenOnSupport()
    {
        SelectTab(Array.IndexOf(_navButtons, SupportTabBtn));
        Trace.WriteLine("[BUGREPORT] Opened Settings → Support from the status-bar link.");
    }

    /// <summary>
    /// Opens on General and scrolls to AUDIO OUTPUT: this path comes from the volume toast, and an
    /// operator who gets here wants the device picker in front of them.
    /// </summary>
    internal void OpenOnAudioOutput()
    {
        SelectTab(Array.IndexOf(_navButtons, GeneralTabBtn));
        // On Loaded: before the window has been laid out there is nothing to scroll to.
        Loaded += (_, _) => AudioOutputGroup.BringIntoView();
        Trace.WriteLine("[VOLUME] Opened Settings → General → AUDIO OUTPUT from the volume toast.");
    }

    private void SupportDescription_TextChanged(object sender, RoutedEventArgs e)
    {
        // The static field keeps the typed text across window instances, so a closed and reopened
        // Settings shows the same draft.
        SupportDraftDescription = SupportDescriptionBox.Text;
        // The button stays disabled during a send and whenever the text is blank.
        SendReportBtn.IsEnabled = !_sendingReport
            && !string.IsNullOrWhiteSpace(SupportDescriptionBox.Text);
    }

    private async void SendReport_Click(object sender, RoutedEventArgs e)
    {
        // The flag is set before the first await. A second Click during the send returns here.
        if (_sendingReport) return; // Enter and a click landing together cannot post twice
        if (string.IsNullOrWhiteSpace(SupportDescriptionBox.Text)) return;

        _sendingReport = true;
        SendReportBtn.IsEnabled = false;
        SendReportBtn.Content = "Sending…"; // Send stays greyed while the report is in flight
        SupportResultText.Visibility = Visibility.Collapsed;

        var result = await BugReportService.SubmitAsync(SupportDescriptionBox.Text);

        var sent = result.Outcome == BugReportService.Outcome.Sent;
        // A queued report with a saved path counts as captured just as a sent one does.
        var captured = sent || result.SavedPath is not null;
        SupportResultText.Text = sent
            ? "Report sent. Thank you — we'll take a look."
            : result.SavedPath is not null
                ? "No connection — your report is saved and will send itself later."
                : "Couldn't save the report.";
        SupportResultText.Foreground = new SolidColorBrush(sent
            ? Color.FromRgb(0x27, 0xAE, 0x60) // green — same family as the licence-check ✓ states
            : Color.FromRgb(0xE0, 0x90, 0x3A)); // amber
        SupportResultText.Visibility = Visibility.Visible;

        Trace.WriteLine($"[BUGREPORT] Support tab send → {result.Outcome}, " +
                        $"path={(result.SavedPath is not null ? $"'{result.SavedPath}'" : "(none)")}, captured={captured}.");
        // The flag clears before the text is emptied below. The TextChanged that follows then
        // recomputes the button from the new text.
        _sendingReport = false;

        // Clear the draft only once the report is safe somewhere (sent, or queued on disk). If neither
        // happened the text stays, so the operator's write-up is not lost.
        if (captured) SupportDescriptionBox.Text = "";
        SendReportBtn.Content = "Send report";
        SendReportBtn.IsEnabled = !string.IsNullOrWhiteSpace(SupportDescriptionBox.Text);
    }

    /// <summary>
    /// Raised on Ctrl+Shift+A — the developer tool for sealing the aspect-preserving Title-card
    /// scaling. The window closes (Cancel semantics, so no unsaved state) and MainWindow opens the
    /// harness.
    /// </summary>
    internal bool AspectHarnessRequested { get; private set; }

    /// <summary>
    /// Raised on Ctrl+Shift+T — the trigger panel for the licence toast, a developer entry
    /// point like Ctrl+Shift+A. The window closes with Cancel semantics and the panel is opened by
    /// MainWindow once this window has closed.
    /// </summary>
    internal bool ToastTriggerPanelRequested { get; private set; }

    /// <summary>
    /// Raised by the Licence pane's "Sign out this device" (MainWindow.SettingsButton_Click runs the
    /// flow once the window has closed). A lease question only — the activation is untouched.
    /// </summary>
    internal bool SignOutRequested { get; private set; }

    /// <summary>
    /// Raised by "Rerun Tutorial". As <see cref="AspectHarnessRequested"/> it is an in-window action:
    /// the window closes (Cancel semantics, so no unsaved state) and MainWindow.OpenSettings runs the
    /// tutorial once the dialog has closed.
    /// </summary>
    internal bool TutorialRerunRequested { get; private set; }

    private void SignOutThisDevice_Click(object sender, RoutedEventArgs e)
    {
        Trace.WriteLine(
            "[LICENCE] Sign out this device pressed — closing Settings (Cancel semantics), the flow " +
            "continues in MainWindow.SettingsButton_Click.");
        SignOutRequested = true;
        // Going through Cancel discards the draft and sets DialogResult false. The caller reads
        // SignOutRequested after the window has closed.
        Cancel_Click(sender, e);
    }

    // ---- Tabs ----

    private void SelectTab(int index)
    {
        for (int i = 0; i < _navButtons.Length; i++)
        {
            bool active = i == index;
            SetNavActive(_navButtons[i], active);
            _panes[i].Visibility = active ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    private static void SetNavActive(Button btn, bool active)
    {
        btn.Foreground = new SolidColorBrush(active ? Colors.White : Color.FromRgb(102, 102, 102));
        btn.BorderBrush = new SolidColorBrush(active ? Color.FromRgb(39, 174, 96) : Colors.Transparent);
        btn.Background = new SolidColorBrush(active ? Color.FromRgb(46, 46, 46) : Colors.Transparent);
    }

    /// <summary>
    /// A frozen brush can be shared as a static and read from any thread.
    /// </summary>
    private static SolidColorBrush CreateFrozenBrush(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }

    // ---- Output audio device — Test sound: in-memory state, resets on window reopen ----

    private enum AudioTestState { Neutral, ArmedChange, Applied }

    private const string AudioTestArmedText = "Press again to change the output to this device.";
    private const string AudioTestAppliedText = "Press again to play a test sound.";
    private const string AudioTestExpiredText = "Timed out. Press Test sound to start again.";
    private const string AudioTestSwitchFailedText = "Windows did not switch to this device. Press Test sound to try again.";

    private AudioTestState _audioTestState;
    private string? _audioTestDeviceId;          // the device a pending/applied change was armed for
    private DispatcherTimer? _audioTestExpiry;   // 10 s countdown dropping the sequence to Neutral
    private static readonly TimeSpan AudioTestExpiry = TimeSpan.FromSeconds(10);

    // Frozen: a singleton brush with a dispatcher affinity is a latent cross-thread trap, so the
    // static one is frozen.
    private static readonly SolidColorBrush AudioTestOrange = CreateFrozenBrush(0xE6, 0x7E, 0x22);
    private static readonly SolidColorBrush AudioTestYellow =
        AppBrushes.AudioTestYellow; // frozen in AppBrushes

    // Meter: decays on the UI timer, not on callbacks, so it falls to zero if samples stop.
    private const float AudioMeterDecayPerTick = 0.85f; // ≈0.67 s of hold at 40 ms
    private EndpointPeakMeter? _endpointMeter;
    private float _audioMeterShown;
    private bool _audioMeterFailing;

    // Blocks further Test sound presses while a switch is awaiting its read-back re-check.
    private bool _audioTestBusy;

    // ---- Audio-output volume — its own zone, independent of the test-sound state machine ----
    // The slider is not part of the device pick: it writes the main output's master volume
    // immediately, with no Apply and no confirm-or-undo beat.
    private MasterVolumeControl? _masterVolume;
    private OutputWarmHold? _warmHold;

    /// <summary>The name of the main output the warm hold last pinned — the hold re-pins only when this
    /// changes.</summary>
    private string? _warmHoldDeviceName;

    /// <summary>True while <see cref="AudioVolumeSlider"/> is being set from the device data rather than
    /// by the operator, so the ValueChanged the assignment raises does not write the level back out.</summary>
    private bool _applyingExternalVolume;

    /// <summary>The coalesced WRITE-BACK path: the slider ticks at ~60 Hz and only the last position
    /// of a burst reaches Core Audio. Latest value wins.</summary>
    private float? _pendingVolume;

    /// <summary>Debounces <see cref="_pendingVolume"/>; created on the first slider move.</summary>
    private DispatcherTimer? _volumeWriteTimer;

    // The armed clicker target and the live output, kept so the dropdown can follow Windows.
    // Both are INTENT IDs — the Id of the pick, which on the Windows default can be a synthetic
    // <see cref="AppSettings.SystemDefaultIdPrefix"/> one, not a real endpoint.
    private string? _audioDropdownDeviceId;
    private string? _audioLiveDeviceId;

    /// <summary>
    /// Set while Settings applies its own commit — the Test sound switch, its roll-back, or Apply.
    /// The output-change apply runs on the UI thread, so the live-output handler sees every one of
    /// those synchronously and must not mistake them for an outside change.
    /// </summary>
    private bool _audioOwnSwitch;

    private void InitAudioTest()
    {
        // The expiry timer is created before SetAudioTestState is first called at the end of this
        // method, which relies on it existing.
        _audioTestExpiry = new DispatcherTimer { Interval = AudioTestExpiry };
        _audioTestExpiry.Tick += (_, _) =>
        {
            _audioTestExpiry.Stop();
            Trace.WriteLine($"[AUDIOTEST] {_audioTestState} expired after {AudioTestExpiry.TotalSeconds:F0} s → Neutral");
            SetAudioTestState(AudioTestState.Neutral, AudioTestExpiredText);
        };

        try
        {
            // The meter posts samples through this window's Dispatcher, so OnAudioMeterSample runs
            // on the UI thread.
            _endpointMeter = new EndpointPeakMeter(Dispatcher, OnAudioMeterSample);
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[AUDIOTEST] meter could not start: {ex.GetType().Name}: {ex.Message}");
            AudioTestMeter.NoSignal = true; // a dead meter measures nothing — say so rather than ride at zero
        }

        // Tracked from construction (not first Applied) so the dropdown's fallback always has a
        // floor: the intent id the device list was built under, else the first committed device.
        _audioDropdownDeviceId = _draft.SelectedAudioDevice?.Id;
        if (DataContext is MainViewModel audioVm)
        {
            audioVm.AudioOutputDevices.CollectionChanged += OnAudioDevicesRebuilt;
            // Each handler added to the long-lived view model is removed on Closed, so a closed
            // window stays neither referenced nor called.
            Closed += (_, _) => audioVm.AudioOutputDevices.CollectionChanged -= OnAudioDevicesRebuilt;

            // Outside-change detection reads the LIVE output through MainViewModel — the window
            // never opens its own CoreAudioClient (forbidden while the window is open).
            _audioLiveDeviceId = audioVm.SelectedAudioOutputDevice?.Id;
            audioVm.PropertyChanged += OnLiveAudioOutputChanged;
            Closed += (_, _) => audioVm.PropertyChanged -= OnLiveAudioOutputChanged;
        }

        // The volume control never shares the meter's endpoint. If it cannot start, the slider is
        // disabled.
        _warmHold = new OutputWarmHold();
        try
        {
            _masterVolume = new MasterVolumeControl(Dispatcher, OnMasterVolumeChanged);
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[AUDIOTEST] volume control could not start: {ex.GetType().Name}: {ex.Message}");
            // With the control dead, the ValueChanged handler also returns early because
            // _masterVolume is null.
            AudioVolumeSlider.IsEnabled = false; // a dead control writes nothing
        }

        Closed += (_, _) =>
        {
            _audioTestExpiry.Stop();
            // Stopping the ding in Closed keeps a callback from reaching a window that is gone.
            TestDingPlayer.StopCurrent(); // no ding may outlive its window into a callback on a closed UI
            _endpointMeter?.Dispose();
            // The cost every teardown must be able to show.
            Trace.WriteLine($"[AUDIOTEST] Settings closed — meter cost: {_endpointMeter?.DescribeCost() ?? "never started"}; " +
                            $"volume: {_masterVolume?.DescribeCost() ?? "never started"}");

            // Flush rather than cancel: one final write, then the endpoint lets go.
            _volumeWriteTimer?.Stop();
            // A level still waiting in the debounce is written now, so the last drag position is
            // not lost on close.
            if (_pendingVolume is { } pending) _masterVolume?.SetLevel(pending);
            _masterVolume?.Dispose();
            // The warm hold is disposed after the volume control's final write.
            _warmHold?.Dispose(); // last by choice
        };

        SetAudioTestState(AudioTestState.Neutral, "");
    }

    /// <summary>
    /// The control's only entry point for the operator's hand: every SET goes through here first.
    /// <para>
    /// The write is coalesced rather than applied per tick. A 40 ms debounce makes the backlog a
    /// fraction of a drag, and "latest value wins" is what a dragged slider means anyway. Each write
    /// is still one bounded call.
    /// </para>
    /// </summary>
    private void AudioVolumeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // An assignment from OnMasterVolumeChanged raises ValueChanged too. The flag stops that
        // device value from being written back out.
        if (_applyingExternalVolume || _masterVolume is null) return; // a snap to the device value, or no endpoint

        _pendingVolume = (float)e.NewValue;
        if (_volumeWriteTimer is null)
        {
            _volumeWriteTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(40) }; // timers belong to the UI thread
            _volumeWriteTimer.Tick += (_, _) =>
            {
                _volumeWriteTimer.Stop();
                // Nothing pending means the burst was a single move that was already written when
                // the timer started.
                if (_pendingVolume is not { } value) return;
                _pendingVolume = null;
                _masterVolume?.SetLevel(value);
            };
        }
        // A stopped timer means this is the first move of a burst. It is written at once and the
        // timer starts a 40 ms window. Moves inside that window only update the pending value, and
        // the Tick writes the last one. Each Tick stops the timer, so the next move after a quiet
        // spell writes at once again.
        if (!_volumeWriteTimer.IsEnabled)
        {
            // First write of a burst applies now: a single click or step should not wait out the
            // debounce. Only a run of ticks waits.
            _masterVolume.SetLevel(_pendingVolume.Value);
            _pendingVolume = null;
            _volumeWriteTimer.Start();
        }
    }

    // The slider's value snaps to the device level reported back, so the slider always reflects
    // what the endpoint is actually at. A drag in progress is not overwritten.
    private void OnMasterVolumeChanged(float level, bool muted, string? deviceName)
    {
        // A null device name means there is no main output, so the slider is disabled until one
        // reports back.
        AudioVolumeSlider.IsEnabled = deviceName is not null;

        // The warm-output hold follows the main output. Re-pinned only on a change of default; no
        // main output holds nothing.
        if (deviceName != _warmHoldDeviceName)
        {
            _warmHoldDeviceName = deviceName;
            _warmHold?.HoldCurrentDefault(deviceName is null ? "no main output"
                                                             : $"main output is now '{deviceName}'");
        }

        // While the mouse has the slider captured the operator's drag wins. A later report sets
        // the value once the drag ends.
        if (AudioVolumeSlider.IsMouseCaptureWithin) return; // mid-drag: the next write returns the truth
        _applyingExternalVolume = true;
        // The finally clears the flag even if setting Value throws, so later operator moves are
        // still written.
        try { AudioVolumeSlider.Value = level; } finally { _applyingExternalVolume = false; }
    }

    /// <summary>
    /// Feeds the meter. A failed read is shown as NO SIGNAL (grey), never as a reassuring flat zero.
    /// </summary>
    private void OnAudioMeterSample(bool readOk, float peak)
    {
        if (!readOk)
        {
            // Only the first failure of a run is traced, so a dead meter does not flood the log.
            if (!_audioMeterFailing)
                Trace.WriteLine("[AUDIOTEST] meter read FAILED → no-signal grey");
            _audioMeterFailing = true;
            _audioMeterShown = 0f;
            AudioTestMeter.NoSignal = true;
            return;
        }
        if (_audioMeterFailing)
            Trace.WriteLine($"[AUDIOTEST] meter read recovered → zones ('{_endpointMeter?.DeviceName}')");
        _audioMeterFailing = false;
        AudioTestMeter.NoSignal = false;

        // Peak-hold with decay.
        _audioMeterShown = peak > _audioMeterShown ? peak : _audioMeterShown * AudioMeterDecayPerTick;
        AudioTestMeter.Level = _audioMeterShown;
    }

    private async Task CommitAudioTestSwitchAsync(MainViewModel vm, AudioOutputDevice target)
    {
        // The expiry is stopped so the 10 s countdown cannot drop the row to Neutral in the middle
        // of the commit and re-check.
        _audioTestExpiry?.Stop();
        var previous = vm.SelectedAudioOutputDevice;
        var pressStart = Stopwatch.GetTimestamp();
        // Setting the view model's device raises its PropertyChanged synchronously on this thread.
        // The flag makes OnLiveAudioOutputChanged treat that event as this window's own switch and
        // not an outside change.
        _audioOwnSwitch = true; // a switch we commit is not an outside change
        // The finally clears the flag even if the setter throws, so a later real outside change is
        // not ignored.
        try { vm.SelectedAudioOutputDevice = target; }
        finally { _audioOwnSwitch = false; }

        // The switch's own cost on the UI thread.
        var pressMs = (Stopwatch.GetTimestamp() - pressStart) * 1000.0 / Stopwatch.Frequency;

        // Read-back confirmation: the change is only "Applied" once both the console and the
        // multimedia default read back as the target's exact id. A mismatch is read again once,
        // 300 ms later, before being believed; only a SECOND mismatch drops to Neutral.
        // Read-back only — no force path.
        var (console, multimedia) = EndpointPeakMeter.ReadDefaultRenderIds();
        // Both the console and the multimedia default must equal the target's intent id. One role
        // still on the old device counts as not switched.
        var confirmed = console == target.Id && multimedia == target.Id;
        if (!confirmed)
        {
            // The busy flag covers the 300 ms await, so a press during the re-check returns at the
            // top of AudioTestBtn_Click without starting a second commit.
            _audioTestBusy = true; // block further presses while the re-check is pending
            try
            {
                Trace.WriteLine($"[AUDIOTEST] press 2 — read-back does not match yet (console={console ?? "none"}, " +
                                $"multimedia={multimedia ?? "none"}); re-checking in 300 ms");
                await Task.Delay(300);
                (console, multimedia) = EndpointPeakMeter.ReadDefaultRenderIds();
                confirmed = console == target.Id && multimedia == target.Id;
            }
            finally { _audioTestBusy = false; }
        }

        if (confirmed)
        {
            Trace.WriteLine($"[AUDIOTEST] press 2 — output switched to '{target.FriendlyName}' at {DateTime.Now:HH:mm:ss.fff}, " +
                            $"confirmed by live read-back (switch {pressMs:F1} ms on the UI thread)");
            // The draft recomputes its dirty state against the output that has now changed.
            _draft.RefreshDirty();
            SetAudioTestState(AudioTestState.Applied, AudioTestAppliedText);
            // The next press plays the test sound.
        }
        else
        {
            Trace.WriteLine($"[AUDIOTEST] press 2 — Windows did NOT switch to '{target.FriendlyName}' " +
                            $"(console={console ?? "none"}, multimedia={multimedia ?? "none"}, target={target.Id}) → Neutral, not advanced");
            // On a failed switch the previous device is put back, again flagged as this window's
            // own switch. With no previous device there is nothing to restore.
            if (previous is not null)
            {
                _audioOwnSwitch = true;
                try { vm.SelectedAudioOutputDevice = previous; }
                finally { _audioOwnSwitch = false; }
            }
            SetAudioTestState(AudioTestState.Neutral, AudioTestSwitchFailedText);
        }
    }

    // Press 1 ARMS; press 2 PERFORMS the single switch and confirms it by read-back; press 3 plays the
    // ding (TestDingPlayer). With no pending change, a press plays the ding straight away.
    private async void AudioTestBtn_Click(object sender, RoutedEventArgs e)
    {
        // A press while a switch is awaiting its read-back is ignored.
        if (_audioTestBusy) return;
        if (DataContext is not MainViewModel vm) return;

        switch (_audioTestState)
        {
            case AudioTestState.Neutral:
                // A press from Neutral only arms a change when the draft has a pending pick.
                // Otherwise it plays the ding at once.
                if (_draft.PendingAudioDeviceChanged &&
                    _draft.SelectedAudioDevice is { } armTarget)
                {
                    // The armed id is what press 2 compares against, so a different selection in
                    // between cancels the switch.
                    _audioTestDeviceId = armTarget.Id;
                    Trace.WriteLine($"[AUDIOTEST] press 1 — armed to change the output to '{armTarget.FriendlyName}'");
                    SetAudioTestState(AudioTestState.ArmedChange, AudioTestArmedText);
                }
                else
                {
                    Trace.WriteLine($"[AUDIOTEST] press — playing the test ding ({_audioTestState})");
                    TestDingPlayer.Play();
                    SetAudioTestState(AudioTestState.Neutral, "");
                }
                break;

            case AudioTestState.ArmedChange:
                // A null selection or a different id means the armed target is gone or was
                // replaced. The output is left as it is.
                if (_draft.SelectedAudioDevice is not { } commitTarget ||
                    commitTarget.Id != _audioTestDeviceId)
                {
                    // Target vanished while armed (device removed while Settings was open). Drop to
                    // Neutral so the button follows the new selection; never switch a device that
                    // is no longer in the list.
                    Trace.WriteLine("[AUDIOTEST] press 2 — the armed device is no longer selected (removed?) → Neutral, output untouched");
                    SetAudioTestState(AudioTestState.Neutral, "");
                    break;
                }
                await CommitAudioTestSwitchAsync(vm, commitTarget);
                break;

            case AudioTestState.Applied:
                Trace.WriteLine($"[AUDIOTEST] press — playing the test ding ({_audioTestState})");
                TestDingPlayer.Play();
                SetAudioTestState(AudioTestState.Neutral, "");
                break;
        }
    }

    // ---- Dropdown vs armed target ----

    /// <summary>
    /// A device-list rebuild (hot-plug refresh, startup) replaces the entries, the combo loses its
    /// selection, and nothing used to notice — so Apply quietly did nothing until the operator
    /// re-picked. Re-select by the id the list was built under.
    /// </summary>
    private void OnAudioDevicesRebuilt(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // Only Add notifications carry new entries to re-select from. A Reset or Remove leaves the
        // combo empty until the matching Add arrives.
        if (e.Action != System.Collections.Specialized.NotifyCollectionChangedAction.Add) return;
        // An existing selection is never overridden, and with no remembered id there is nothing to
        // match.
        if (_draft.SelectedAudioDevice is not null || _audioDropdownDeviceId is null) return;

        // NewItems can be null, so an empty array stands in and the loop simply does nothing.
        foreach (var item in e.NewItems ?? Array.Empty<object>())
        {
            if (item is AudioOutputDevice device && device.Id == _audioDropdownDeviceId)
            {
                _draft.SelectedAudioDevice = device;
                Trace.WriteLine($"[AUDIOTEST] device list rebuilt — dropdown re-selected '{device.FriendlyName}'");
                return;
            }
        }
    }

    /// <summary>The Windows-side default changed while the window is open. The dropdown follows
    /// (updating the draft never calls SelectedAudioOutputDevice, so no switch is issued) and any
    /// pending/applied selection is dropped. Bound via MainViewModel's seam — never its own capture client.</summary>
    private void OnLiveAudioOutputChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(MainViewModel.SelectedAudioOutputDevice)) return;
        if (sender is not MainViewModel vm) return;

        var newDevice = vm.SelectedAudioOutputDevice;
        var previousLive = _audioLiveDeviceId;
        _audioLiveDeviceId = newDevice?.Id;

        // The live id is updated before this return, so the next comparison is against what is
        // current now, even for this window's own switches.
        if (_audioOwnSwitch || previousLive == newDevice?.Id) return; // ours, or no actual change

        // Resolve by the INTENT id — never by CoreAudioId. A synthetic reset-to-default
        // entry has CoreAudioId == null, so an equality lookup on CoreAudioId can only ever match
        // "turned off"; matching "default" by accident is the v1.2.6 class of mistake.
        AudioOutputDevice? matched = null;
        if (newDevice is not null)
        {
            foreach (var device in vm.AudioOutputDevices)
            {
                if (device.Id == newDevice.Id)
                {
                    matched = device;
                    break;
                }
            }
        }
        // A live device not in the configured list is still shown, using the view model's own
        // instance.
        matched ??= newDevice; // a non-configured device is shown as the live output, selectable

        var selectedNow = _draft.SelectedAudioDevice;
        // A pending pick is a selection that differed from the previous live output, captured
        // before the draft is overwritten below. It only shapes the trace text.
        var pendingPick = selectedNow is not null && selectedNow.Id != previousLive;
        var testOutcome = _audioTestState;
        var rowOutcome = testOutcome != AudioTestState.Neutral;
        // Any armed or applied row is dropped, because its target no longer matches what Windows
        // is doing.
        if (rowOutcome) SetAudioTestState(AudioTestState.Neutral, "");

        // The dropdown's fallback id follows the new live output, so a later rebuild re-selects
        // this one.
        _audioDropdownDeviceId = matched?.Id;
        // Updating the draft's value never calls vm.SelectedAudioOutputDevice (no switch), but it
        // re-evaluates PendingAudioDeviceChanged, which would otherwise go stale.
        _draft.SelectedAudioDevice = matched;
        _draft.RefreshDirty();
        Trace.WriteLine($"[AUDIOTEST] output changed outside the app → dropdown follows to '{matched?.FriendlyName ?? "(none)"}' " +
                        $"(was showing '{selectedNow?.FriendlyName ?? "(none)"}'; " +
                        $"{(rowOutcome ? $"row was {testOutcome} → Neutral" : pendingPick ? (selectedNow?.Id == matched?.Id ? "the unpressed pick is now the live output" : "unpressed pick dropped → Neutral") : "no pick pending")}; " +
                        "no switch issued)");
    }

    private void AudioOutputCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Remember the explicit pick, so a later rebuild can restore it by id.
        if (AudioOutputCombo.SelectedItem is AudioOutputDevice picked)
            _audioDropdownDeviceId = picked.Id;

        // The id above is remembered even in Neutral. The state machine is only checked for an
        // armed or applied row.
        if (_audioTestState == AudioTestState.Neutral) return;

        // Selecting the already-applied device (dropdown displays the switched target) keeps it.
        if (AudioOutputCombo.SelectedItem is not AudioOutputDevice selected) return;
        // Selecting the armed or applied target again keeps the sequence running.
        if (selected.Id == _audioTestDeviceId) return; // re-selecting the applied target

        Trace.WriteLine($"[AUDIOTEST] dropdown changed to '{selected.FriendlyName}' mid-sequence → Neutral");
        SetAudioTestState(AudioTestState.Neutral, "");
    }

    /// <summary>
    /// Single owner of the row's state, its copy, and its border. The colour is recomputed HERE from
    /// the state — never reconstructed from the text — so reverting to Neutral cannot leave the
    /// previous mode's border behind. All mutation is on the UI thread.
    /// </summary>
    private void SetAudioTestState(AudioTestState state, string text)
    {
        _audioTestState = state;
        // Neutral forgets the armed device, so a later press cannot reuse a stale target.
        if (state == AudioTestState.Neutral) _audioTestDeviceId = null;

        // Every state first clears its brushes back to the theme, then applies its own. That is
        // why Neutral shows no leftover orange or yellow.
        AudioOutputCombo.ClearValue(Control.BorderBrushProperty); // back to the themed default
        AudioTestBtn.ClearValue(Control.BorderBrushProperty);
        AudioTestBtn.ClearValue(Control.ForegroundProperty);
        AudioTestStateText.ClearValue(TextBlock.ForegroundProperty);
        switch (state)
        {
            case AudioTestState.ArmedChange:
                AudioOutputCombo.BorderBrush = AudioTestOrange;
                AudioTestBtn.BorderBrush = AudioTestOrange;
                AudioTestStateText.Foreground = AudioTestOrange;
                break;
            case AudioTestState.Applied:
                AudioTestBtn.BorderBrush = AudioTestYellow;
                AudioTestBtn.Foreground = AudioTestYellow;
                AudioTestStateText.Foreground = AudioTestYellow;
                break;
        }

        AudioTestStateText.Text = text;
        // Each state change restarts the 10 s countdown from zero. Neutral leaves it stopped.
        _audioTestExpiry?.Stop();
        if (state != AudioTestState.Neutral) _audioTestExpiry?.Start();
    }

    private void Apply_Click(object sender, RoutedEventArgs e)
    {
        _draft.Commit();
        CommitAudioOutputDevice();
        // Setting DialogResult closes the dialog. The draft is committed and the output switched
        // before that.
        DialogResult = true;
    }

    /// <summary>
    /// PC output is controlled by Apply — not by selection and not by Test sound.
    /// A stale selection — the device left between the pick and Apply — leaves the system default
    /// exactly as it is.
    /// </summary>
    private void CommitAudioOutputDevice()
    {
        if (DataContext is not MainViewModel vm) return;

        if (_draft.SelectedAudioDevice is not { } target)
        {
            Trace.WriteLine("[SETTINGS] Apply: no pending audio device (the selected one was removed before Apply). The system default is left exactly as it is.");
            return;
        }

        // Compared by intent id against the live output.
        if (string.Equals(target.Id, vm.SelectedAudioOutputDevice?.Id, StringComparison.Ordinal))
            return; // already following this output — no-op

        Trace.WriteLine($"[SETTINGS] Apply: switching the Windows default output to '{target.FriendlyName}'.");
        _audioOwnSwitch = true; // an Apply on the UI thread produces this event synchronously
        try { vm.SelectedAudioOutputDevice = target; }
        finally { _audioOwnSwitch = false; }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // Every close path, Escape, the title-bar ✕ and the requested actions included, discards
        // the draft.
        _draft.Discard();
        DialogResult = false;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Cancel_Click(sender, e);

    private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        => WindowDragHelper.BeginDrag(this, e);

    // ---- Hotkeys tab ----

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        // This runs only for keys not handled in PreviewKeyDown. An Escape that ends a hotkey
        // capture never closes the window.
        if (e.Key == Key.Escape) Cancel_Click(sender, e);
    }

    private void AssignHotkey_Click(object sender, RoutedEventArgs e)
    {
        _capturingAction = (string)((FrameworkElement)sender).Tag;
        HideHotkeyNote();
        HotkeyCaptureHint.Text =
            $"Press a key to bind \"{SettingsDraft.DisplayName(_capturingAction)}\"…  (Esc cancels)";
    }

    private void ShowHotkeyNote(string text)
    {
        HotkeyNote.Text = text;
        HotkeyNote.Visibility = Visibility.Visible;
    }

    private void HideHotkeyNote() => HotkeyNote.Visibility = Visibility.Collapsed;

    private void ClearHotkey_Click(object sender, RoutedEventArgs e)
    {
        _draft.ClearAction((string)((FrameworkElement)sender).Tag);
        // The capture hint is reset only when a capture was armed.
        if (_capturingAction is not null)
        {
            _capturingAction = null;
            ResetHotkeyHint();
        }
    }

    private void RemoveHotkeyChip_Click(object sender, RoutedEventArgs e)
    {
        if (((FrameworkElement)sender).Tag is not HotkeyChip chip) return;
        Trace.WriteLine($"[CLICKER] Settings: removed key '{chip.Key}' from action '{chip.Action}'");
        _draft.RemoveKey(chip.Action, chip.Key);
    }

    private void ResetClickerKeys_Click(object sender, RoutedEventArgs e)
    {
        _draft.ResetClickerKeys();
        HideHotkeyNote();
        Trace.WriteLine($"[CLICKER] Settings: clicker keys reset to defaults " +
                        $"(Next={_draft.HotkeyNext}, Back={_draft.HotkeyBack}, FTB={_draft.HotkeyFadeToBlack})");
        if (_capturingAction is not null)
        {
            _capturingAction = null;
            ResetHotkeyHint();
        }
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Ctrl+Shift+A opens the aspect harness (developer tool). Must run before the capture mode
        // below — while a hotkey row is armed the chord would otherwise bind "a" to that action —
        // so an A press is never captured as a hotkey.
        if (e.Key == Key.A &&
            Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift))
        {
            e.Handled = true;
            // Armed capture is ended first, so the hint is reset before the window closes.
            if (_capturingAction is not null)
            {
                _capturingAction = null;
                ResetHotkeyHint();
            }

            // The harness SIMULATES an audience display on the operator's own monitor. With a real
            // audience display connected it would layer a second audience window on top of it.
            // So: no secondary, no harness.
            if (DataContext is MainViewModel { HasSecondaryDisplay: true })
            {
                Trace.WriteLine("[ASPECTSIM] Ctrl+Shift+A refused: an audience display is connected");
                MessageBox.Show(this,
                    "The aspect harness simulates an audience display, so it can only run when no " +
                    "audience display is connected.\n\nDisconnect the audience monitor and try again.",
                    "Aspect harness unavailable", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            AspectHarnessRequested = true;
            Trace.WriteLine("[ASPECTSIM] Ctrl+Shift+A in Settings — closing Settings, opening harness");
            Cancel_Click(sender, e);
            return;
        }

        // Ctrl+Shift+T opens the toast trigger panel (developer tool — same handling as A
        // above). The window closes with Cancel semantics and MainWindow.OpenSettings opens the
        // panel once the dialog has closed (ToastTriggerPanelRequested).
        if (e.Key == Key.T &&
            Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift))
        {
            e.Handled = true;
            if (_capturingAction is not null)
            {
                _capturingAction = null;
                ResetHotkeyHint();
            }

            ToastTriggerPanelRequested = true;
            Trace.WriteLine("[TOASTPANEL] Ctrl+Shift+T in Settings — closing Settings, opening the toast trigger panel");
            Cancel_Click(sender, e);
            return;
        }

        // Without an armed action, keys pass on untouched to Window_KeyDown and the controls.
        if (_capturingAction is null) return;

        // For Alt combinations WPF reports Key.System and puts the real key in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key; // Alt combos arrive as Key.System
        // A modifier on its own neither binds nor ends capture. The next real key does.
        if (IsModifierKey(key))
        {
            e.Handled = true;
            return; // modifier pressed alone — keep waiting for the actual key
        }

        e.Handled = true;
        // Escape ends capture without binding anything. It is marked handled here, so it does not
        // reach the window's Cancel.
        if (key != Key.Escape)
        {
            var name = KeyNames.Display(key);
            // Unified namespace: binding a key that lives on another row MOVES it there —
            // it must never land on two rows. The note below names where it came from.
            var movedFrom = _draft.AddKey(_capturingAction, name);
            Trace.WriteLine($"[CLICKER] Settings: bound key '{name}' to action '{_capturingAction}'" +
                            (movedFrom is not null ? $" (moved from '{movedFrom}')" : ""));
            if (movedFrom is not null)
                ShowHotkeyNote($"Moved {name} from {movedFrom}.");
        }

        _capturingAction = null;
        ResetHotkeyHint();
    }

    private static bool IsModifierKey(Key k) => k is
        Key.LeftCtrl or Key.RightCtrl or
        Key.LeftAlt or Key.RightAlt or
        Key.LeftShift or Key.RightShift or
        Key.LWin or Key.RWin or
        Key.System;

    private void ResetHotkeyHint() =>
        HotkeyCaptureHint.Text = "Click Assign, then press a key. Esc cancels capture. Bindings save on Apply.";

    // ---- Settings tab — Rerun Tutorial ----

    private void RerunTutorial_Click(object sender, RoutedEventArgs e)
    {
        Trace.WriteLine("[TUTORIAL] Rerun Tutorial pressed — closing Settings (Cancel semantics); " +
                        "MainWindow.OpenSettings opens the tutorial once this window has closed.");
        TutorialRerunRequested = true;
        Cancel_Click(sender, e);
    }

    // ---- License tab ----

    // ---------- Licence tab status.
    //
    // The header carries the LICENCE's STATE, and the verdict already holds all of it: kind
    // (LicencePlan.IsTrial) and the expiry facts (LicenceExpiry + LicenceDaysLeft). The expiry
    // sentence is derived from those facts, in ONE sentence, always.
    //
    // Source split per field:
    //   * status line          -> verdict, in-process (below)
    //   * the per-machine list -> Keygen /machines (LoadSeatListAsync)
    //   * the seat count       -> the verdict's MachinesInUse / MaxMachines, recounted from the
    //                             rows once the list has loaded.
    // ----------
    private void RefreshLicensePane()
    {
        // Startup verdict: identical facts whether launched from the licence window or a saved key.
        var verdict = App.StartupLicenceVerdict;

        var isTrial = LicencePlan.IsTrial(verdict);
        LicenseStatusText.Text = isTrial ? "Trial" : "Paid";
        LicenseStatusText.Foreground = new SolidColorBrush(isTrial
            ? Color.FromRgb(0xE0, 0x90, 0x3A) // amber
            : Color.FromRgb(0x27, 0xAE, 0x60)); // green
        LicenseKeyBox.Text = App.AppSettings.LicenceKey ?? "";
        // Expiry line: derived from the verdict's own expiry facts, so it always agrees with the
        // trial language above. Hidden when the licence has no expiry date.
        if (verdict?.LicenceExpiry is { } expiry)
        {
            var left = verdict.LicenceDaysLeft;
            // Fractional days round up and never show below 1 while any time is left: 0.2 days
            // left reads "in 1 day", 2.1 reads "in 3 days". Zero, negative or missing days read
            // "today".
            var daysWord = left is not null && left > 0
                ? $"in {Math.Max(1, (int)Math.Ceiling(left.Value))} day{((int)Math.Ceiling(left.Value) == 1 ? "" : "s")}"
                : "today";
            LicenseExpiryText.Text = $"Expires {daysWord}  ·  {expiry.ToLocalTime():d MMMM yyyy}";
            LicenseExpiryText.Visibility = Visibility.Visible;
        }
        else
        {
            LicenseExpiryText.Visibility = Visibility.Collapsed;
        }

        // The device list only applies to a licence key; without one the bottom row gets its own
        // divider instead.
        var paidLicence = !string.IsNullOrWhiteSpace(App.AppSettings.LicenceKey);
        // The list section is only shown with a licence key, which is also the only case in which
        // LoadSeatListAsync fetches.
        DeviceListSection.Visibility = paidLicence ? Visibility.Visible : Visibility.Collapsed;
        LicenseBottomRow.BorderThickness = paidLicence ? new Thickness(0) : new Thickness(0, 0.5, 0, 0);
        LicenseBottomRow.Margin = paidLicence ? new Thickness(0, 18, 0, 0) : new Thickness(0, 22, 0, 0);
        LicenseBottomRow.Padding = paidLicence ? new Thickness(0) : new Thickness(0, 20, 0, 0);

        // Headline number from the verdict (an immutable snapshot).
        ShowSeatCount(verdict?.MachinesInUse, verdict?.MaxMachines);

        LicencePlan.LogPlan("Settings License tab", verdict);
    }

    private void ShowSeatCount(int? inUse, int? max)
    {
        // No MachinesInUse means the count is unknown, so the line is hidden rather than shown as
        // zero.
        if (inUse is not { } uses)
        {
            // Unknown is unknown: no count — never "0 of 0 seats".
            SeatCountText.Visibility = Visibility.Collapsed;
            return;
        }

        // A missing cap is shown as 1, so 2 machines in use on a verdict with no MaxMachines reads
        // "2 of 1 seat".
        var cap = max ?? 1;
        SeatCountText.Text = $"{uses} of {cap} seat{(cap == 1 ? "" : "s")}";
        SeatCountText.Visibility = Visibility.Visible;
    }

    private void CopyLicense_Click(object sender, RoutedEventArgs e)
    {
        // An empty or blank key copies nothing and shows no tick.
        if (string.IsNullOrWhiteSpace(LicenseKeyBox.Text)) return; // nothing loaded, nothing to flash

        // The flash is real confirmation, so it only follows a SUCCESSFUL copy.
        try
        {
            // A clipboard failure skips the ✓ flash, so the tick only appears after the text was
            // actually placed.
            System.Windows.Clipboard.SetText(LicenseKeyBox.Text);
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[SETTINGS] Copy licence key failed: {ex.GetType().Name}: {ex.Message}. No ✓ shown.");
            return;
        }

        ((Storyboard)Resources["KeyCopiedFlash"]).Begin(this, true);
    }

    private void BillingAndRenewal_Click(object sender, RoutedEventArgs e)
        => AppUrls.Open("https://www.product.example/#pricing", "Settings 'Billing and renewal'"); // EXT-8

    private async void CheckNow_Click(object sender, RoutedEventArgs e)
    {
        // Greyed while the check runs, so it cannot be pressed twice.
        CheckNowBtn.IsEnabled = false;
        CheckNowBtn.Content = "Checking…";
        CheckNowResultText.Visibility = Visibility.Collapsed;

        // Interactive action → hard network refresh (INSTALL-1C): re-validate this device's
        // activation and rewrite license.lic on success. A transient failure changes nothing.
        var refreshed = await new LicenceService().RefreshOnlineAsync(App.AppSettings.LicenceKey);

        // Adopt the fresh facts BEFORE rendering anything that reads the verdict: the tab's copy,
        // expiry and seat count all come from App.StartupLicenceVerdict. A FAILED refresh writes
        // nothing, so a previously valid licence stays usable and untouched. Ordered before the
        // seat-list fetch: that await is the seconds-long one.
        App.ReadoptVerdictAfterRefresh("Settings 'Check now'");
        RefreshLicensePane();

        // A previous failure's note must not outlive the click that clears it.
        SeatListFailure.Visibility = Visibility.Collapsed;
        // Reload the device detail the same way a first load does. Fire-and-forget — same posture
        // as construction, and it owns its own cancellation + failure presentation.
        LoadSeatListAsync();

        // LeaseWriteFailed counts as a successful check, but only Valid with the file rewritten
        // earns the green "refreshed for offline use" line.
        var succeeded = refreshed.State is OnlineLicenceState.Valid or OnlineLicenceState.LeaseWriteFailed;
        // The green claim means licence on disk. On LeaseWriteFailed the server said valid but the
        // file was NOT rewritten, so the message is reworded there, not just left green over it.
        var refreshedOnDisk = refreshed.State == OnlineLicenceState.Valid && refreshed.FileWritten;
        CheckNowResultText.Text = refreshedOnDisk
            ? "Licence checked and refreshed for offline use."
            : succeeded
                ? "Licence checked, but not refreshed for offline use."
                : "Couldn't check your licence right now. Your existing licence is unchanged.";
        CheckNowResultText.Foreground = new SolidColorBrush(refreshedOnDisk
            ? Color.FromRgb(0x27, 0xAE, 0x60)
            : Color.FromRgb(0xE0, 0x90, 0x3A)); // amber — transient, not an error
        CheckNowResultText.Visibility = Visibility.Visible;

        Trace.WriteLine($"[LICENCE] Settings 'Check now' → {refreshed.State} " +
                        $"(validate='{refreshed.ValidationCode}', file={(refreshed.FileWritten ? "rewritten" : "unchanged")}).");

        CheckNowBtn.Content = "Check now";
        CheckNowBtn.IsEnabled = true;
    }

    // ---- Licence tab — machines in use ----

    /// <summary>
    /// Cancels an in-flight seat-list call when the window closes.
    /// <para>
    /// Every exit path reaches <c>Closed</c> — Apply and Cancel both set <c>DialogResult</c> and
    /// close, <c>Close_Click</c> goes through Cancel, and <c>Window_KeyDown</c> also only calls
    /// Cancel — so this one point covers them all.
    /// </para>
    /// </summary>
    private readonly CancellationTokenSource _seatListCts = new();

    /// <summary>The last rendered rows, kept so the seat headline can be recounted when one is
    /// signed out (the number must agree with the rows it is shown beside).</summary>
    private IReadOnlyList<SeatRow> _seatRows = Array.Empty<SeatRow>();

    /// <summary>
    /// Loads the per-machine list the Licence tab renders (each activated machine with its own
    /// Sign out). Network work only — never disk. Any failure or cancellation leaves the pane
    /// exactly as it was, and a failed call surfaces no exception.
    /// </summary>
    private async void LoadSeatListAsync()
    {
        var licenceKey = App.AppSettings.LicenceKey;
        // Without a licence key there is no list to fetch, and the pane keeps the state
        // RefreshLicensePane gave it.
        if (string.IsNullOrWhiteSpace(licenceKey)) return;

        SetSeatSpinner(true);
        MachineListResult fetched;
        try
        {
            // The token is cancelled from Closed, so a fetch still running when the window shuts
            // ends here or is discarded by the check below.
            var res = await new LicenceService().ListMachinesAsync(licenceKey, _seatListCts.Token);
            fetched = res;
        }
        catch (Exception ex)
        {
            // Every exception, cancellation included, is turned into the Unreachable result, so
            // this fire-and-forget method never throws out of its async void body.
            Trace.WriteLine($"[LICENCE] Seat list threw: {ex.GetType().Name}: {ex.Message}. Treated as unreachable.");
            fetched = MachineListResult.Unreachable;
        }

        // The window was closed while the call was in flight. The spinner and the pane are left
        // alone because the window is already gone.
        if (_seatListCts.IsCancellationRequested) return; // closed mid-flight — touch nothing
        SetSeatSpinner(false);
        ApplySeatList(fetched);
    }

    private void ApplySeatList(MachineListResult result)
    {
        if (!result.Reached)
        {
            SeatListBox.Visibility = Visibility.Collapsed;
            SeatListFailure.Visibility = Visibility.Visible;
            Trace.WriteLine("[LICENCE] Seat list — could not reach Keygen. The rest of the tab is unaffected.");
            return;
        }

        // The last row has no bottom divider, so the list's own border is not doubled. A machine
        // with an empty name is shown as "This computer".
        var rows = result.Machines.Select((m, i) => new SeatRow
        {
            Id = m.Id,
            Name = m.Name.Length > 0 ? m.Name : "This computer",
            Meta = DescribeSeat(m),
            IsThisMachine = m.IsThisMachine,
            Divider = i == result.Machines.Count - 1 ? new Thickness(0) : new Thickness(0, 0, 0, 0.5)
        }).ToList();

        _seatRows = rows;
        SeatList.ItemsSource = rows;
        SeatListFailure.Visibility = Visibility.Collapsed;
        // Never a list box over an absent list.
        SeatListBox.Visibility = rows.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        RecountSeats();
        Trace.WriteLine($"[LICENCE] Seat list — {rows.Count} row(s) rendered, {rows.Count(r => !r.IsThisMachine)} with a Sign out button.");
    }

    /// <summary>
    /// Recounts the seat headline from the rendered rows, so the number agrees with the rows it is
    /// shown beside.
    /// </summary>
    /// <remarks>
    /// In-process count only (UI thread — <see cref="_seatRows"/> is UI-thread state). Nothing is
    /// persisted and no Keygen write follows from it.
    /// </remarks>
    private void RecountSeats()
    {
        // An empty or not-yet-loaded list keeps the verdict's count rather than replacing it with
        // a zero.
        if (_seatRows.Count == 0) return;
        // Counts every rendered row not marked SignedOut, this computer's row included, so a row
        // greyed by its own Sign out drops the headline at once. With 3 rows and one signed out
        // the line reads "2 of 3 seats" when the verdict's MaxMachines is 3.
        ShowSeatCount(_seatRows.Count(r => !r.SignedOut), App.StartupLicenceVerdict?.MaxMachines);
    }

    /// <summary>
    /// A seat's own Sign out (C9.2): releases that one machine's seat server-side, leaving the
    /// local key and lease exactly where they are. The row is confirmed in place — never removed
    /// — so the decision stays checkable.
    /// </summary>
    private async void SeatSignOut_Click(object sender, RoutedEventArgs e)
    {
        // The row comes from the button's DataContext, which the SeatList item template sets to a
        // SeatRow.
        if (sender is not Button { DataContext: SeatRow row }) return;
        if (row.IsThisMachine || row.SignedOut || row.Busy) return; // disabled already — belt and braces
        if (row.Id.Length == 0)
        {
            Trace.WriteLine("[LICENCE] Per-row sign out ignored — that row carries no machine id.");
            return;
        }

        var licenceKey = App.AppSettings.LicenceKey;
        var licence = new LicenceService();

        // Probe first, every time (VS-008): releasing a seat is a write that needs the service to be
        // reachable. A refusal is reported as such rather than folded into "offline" — a rejected
        // key is the SERVICE answering, not the network failing.
        while (true)
        {
            var reach = SignOutDialog.Checking(this, ct =>
                licence.CanReachServiceAsync(licenceKey, ct));
            if (reach == LicenceService.ReachResult.Reachable) break;
            if (reach is null)
            {
                Trace.WriteLine($"[LICENCE] Per-row sign out abandoned at the pre-flight (machine={row.Id}) — nothing changed.");
                return;
            }
            if (reach == LicenceService.ReachResult.Refused)
            {
                Trace.WriteLine($"[LICENCE] Per-row sign out (machine={row.Id}) — the probe was REFUSED, not " +
                                $"unreachable: Keygen rejected the key as a credential. There is no local route " +
                                $"for another machine's seat, so today's offline card stands (VS-008).");
            }
            if (SignOutDialog.NeedInternet(this)) continue;
            Trace.WriteLine($"[LICENCE] Per-row sign out abandoned at the offline card (machine={row.Id}) — nothing changed.");
            return;
        }

        // Busy is set before the first await so a second click on the same row returns at the
        // guard above while the request is in flight.
        row.Busy = true;
        // The row greys and the headline drops before the server answers. A refusal sets both back
        // below.
        row.SignedOut = true; // optimistic, reverted on refusal — never persisted
        RecountSeats();
        // An older Check now result would otherwise stay beside a sign-out that has not been
        // decided yet.
        CheckNowResultText.Visibility = Visibility.Collapsed;

        bool ok;
        try
        {
            var result = await licence.DeactivateMachineAsync(licenceKey, row.Id, _seatListCts.Token);
            // AlreadyGone counts as success because the seat is released either way.
            ok = result is LicenceService.DeactivateResult.Removed or LicenceService.DeactivateResult.AlreadyGone;
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[LICENCE] Per-row sign out threw: {ex.GetType().Name}: {ex.Message}. Treated as refused.");
            ok = false;
        }

        // The request shares the seat-list token, so a close mid-request leaves the row as it is
        // in this window, which is gone.
        if (_seatListCts.IsCancellationRequested) return; // window closed mid-flight — touch nothing

        row.Busy = false;
        if (ok)
        {
            Trace.WriteLine($"[LICENCE] Per-row sign out — machine={row.Id} released. The local lease is untouched; this row is confirmed in place and is not persisted.");
            // The optimistic SignedOut flag and recount stand as the confirmed state, so nothing
            // more is drawn.
            return; // the headline already decremented when the row greyed
        }

        row.SignedOut = false; // roll back — the server still has this seat
        RecountSeats();
        CheckNowResultText.Text = "Couldn't sign that computer out right now. Nothing was changed.";
        CheckNowResultText.Foreground = new SolidColorBrush(Color.FromRgb(0xE0, 0x90, 0x3A));
        CheckNowResultText.Visibility = Visibility.Visible;
        Trace.WriteLine($"[LICENCE] Per-row sign out — machine={row.Id} REFUSED after a passing pre-flight. " +
                        $"Row un-dimmed, count restored, nothing changed on the server or on disk.");
    }

    /// <summary>
    /// The row's meta line: "In use now" for this computer; for another one its last check-in,
    /// else when it was added, else nothing.
    /// </summary>
    private static string DescribeSeat(LicenceMachine m)
    {
        // Another machine shows its LastCheckOut first, then its Created date, then an empty line,
        // which MetaVisibility collapses.
        if (!m.IsThisMachine)
            return m.LastCheckOut is { } checkedOut ? $"Last checked in {WhenWord(checkedOut)}"
                 : m.Created is { } added ? $"Added {WhenWord(added)}"
                 : "";

        return "In use now";
    }

    private static string WhenWord(DateTimeOffset when)
    {
        var local = when.ToLocalTime();
        var nowLocal = DateTime.Today;
        // Whole calendar days between the local date of the timestamp and today. Zero gives
        // "today", one gives "yesterday", and anything else, a future date included, gives the day
        // and month.
        var days = (nowLocal - local.Date).Days;
        return days switch
        {
            0 => "today",
            1 => "yesterday",
            _ => local.ToString("d MMMM"),
        };
    }

    /// <summary>
    /// Shows or hides the refresh spinner. An infinite rotation on the RotateTransform set in XAML;
    /// stopping clears the animation and resets the angle, so the at-rest spinner is truly at rest
    /// and restarting is reproducible.
    /// </summary>
    private void SetSeatSpinner(bool spinning)
    {
        SeatSpinner.Visibility = spinning ? Visibility.Visible : Visibility.Collapsed;

        if (spinning)
        {
            var rotation = new DoubleAnimation(0, 360, new Duration(TimeSpan.FromSeconds(1)))
            {
                // A linear sweep reads as "working"; easing in and out makes it look like the
                // spinner is pausing at the end of every turn.
                EasingFunction = null,
                RepeatBehavior = RepeatBehavior.Forever
            };
            // BeginAnimation replaces any animation already running on Angle, so calling this
            // twice does not stack rotations.
            SeatSpinnerRotation.BeginAnimation(RotateTransform.AngleProperty, rotation);
        }
        else
        {
            // Removing the animation first lets the local Angle of 0 take effect. While the
            // animation runs it would hide a plain set.
            SeatSpinnerRotation.BeginAnimation(RotateTransform.AngleProperty, null);
            SeatSpinnerRotation.Angle = 0;
        }
    }

    private void Window_Deactivated(object sender, EventArgs e)
    {
        // Opacity dips to 0.55 over 80 ms and reverses back. FillBehavior.Stop then releases the
        // property back to its normal value.
        var dip = new DoubleAnimation(1, 0.55, TimeSpan.FromMilliseconds(80))
        {
            AutoReverse = true,
            FillBehavior = FillBehavior.Stop
        };
        BeginAnimation(OpacityProperty, dip);
    }

    /// <summary>One machine row, as the Licence tab lists it.</summary>
    internal sealed class SeatRow : System.ComponentModel.INotifyPropertyChanged
    {
        public System.Windows.Visibility MetaVisibility =>
            Meta.Length == 0 ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;

        private bool _signedOut;
        public bool SignedOut
        {
            get => _signedOut;
            set
            {
                // Setting the same value again raises nothing.
                if (_signedOut == value) return;
                _signedOut = value;
                Raise(nameof(SignedOut));
                // Every visual that depends on SignedOut is raised with it.
                Raise(nameof(RowOpacity));
                Raise(nameof(SignOutVisibility));
                Raise(nameof(SignedOutVisibility));
            }
        }

        /// <summary>Guards the in-flight request; plain state, nothing rendered.</summary>
        public bool Busy { get; set; }

        /// <summary>Collapsed on this computer's own row and on a row already signed out.</summary>
        public System.Windows.Visibility SignOutVisibility => IsThisMachine || SignedOut
            ? System.Windows.Visibility.Collapsed
            : System.Windows.Visibility.Visible;

        /// <summary>The confirmation text the dimmed row explains itself with; XAML has no NOT.</summary>
        public System.Windows.Visibility SignedOutVisibility => !IsThisMachine && SignedOut
            ? System.Windows.Visibility.Visible
            : System.Windows.Visibility.Collapsed;

        /// <summary>
        /// This matches the 0.55 dip used for the window and stands for the greyed signed-out row.
        /// </summary>
        public double RowOpacity => SignedOut ? 0.55 : 1.0;

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

        private void Raise(string name) =>
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));

        public string Id { get; init; } = "";
        public string Name { get; init; } = "";
        public string Meta { get; init; } = "";
        public bool IsThisMachine { get; init; }
        public System.Windows.Thickness Divider { get; init; }
    }
    // ---- In-place upgrade status ----

    // Manual trigger only: the download starts when this is pressed.
    private void UpdateDownloadButton_Click(object sender, RoutedEventArgs e)
    {
        Trace.WriteLine("[UPDATE] IN-21 Download pressed — manual start");
        UpdateService.StartDownloadNow();
    }
}
