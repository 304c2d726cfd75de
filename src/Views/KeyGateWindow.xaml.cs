using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using DralaFen.App.Models;
using System.Collections.Generic;
using DralaFen.App.Services;
using System.Linq;
using System;
using System.Diagnostics;
using System.Threading;

namespace DralaFen.App.Views;

// The licence gate's window: every state is the same skeleton (top region, title,
// optional message line, key field, device list, buttons, link) poured from a
// KeyGatePresentation record.
public partial class KeyGateWindow : Window
{
    public const int ValidKeyLength = 37;

    /// Set while WE write the box, so a reformat or a clear does not re-trigger the
    /// state transition below.
    private bool _suppressTextChanged;

    /// Set only for the duration of State's setter when TYPING moved the key across
    /// the A1/A2 line, so the stored-key autofill does not fire while the operator types.
    private bool _stateChangeFromTyping;

    /// The state the gate closed on. True only for the satisfied path.
    private bool _satisfied;

    /// Lets the window close. Set only by a verdict exit (success, or a return to the
    /// caller); any other close shuts the app down.
    private bool _allowClose;

    /// The check currently in flight, or null.
    private CancellationTokenSource? _checkCts;

    /// True when B4's seat list came back unreachable — the card then shows the
    /// failure line in place of the rows.
    private bool _seatListFailed;

    /// True when B4 opened from a seat refusal, so it re-checks once it is shown.
    private bool _checkOnOpen;

    /// True while the "sign that computer out" pair is running, so a second press
    /// cannot start a second deactivation.
    private bool _moveInFlight;

    /// True when the gate opened with a stored key in the box, so the box's first
    /// focus selects it all.
    private bool _selectKeyOnFirstFocus;

    /// The key under its check; null whenever no check has run.
    private string? _keyUnderCheck;

    internal bool ModelessOverOwner { get; set; }

    internal bool HarnessMode { get; set; }

    internal KeyGateExit ExitMode { get; set; }

    /// How many machines the current key's licence allows.
    public int SeatCount { get; set; } = 3;

    private KeyGatePresentation _presentation =
        KeyGatePresentation.Describe(KeyGateState.A1NoKey, 3);

    /// What the box held last, in canonical form, so a single removal of a dash can be
    /// told apart from an ordinary edit.
    private string _lastKeyText = "";

    /// The rows B4's seat list holds right now — this key's OTHER machines.
    private IReadOnlyList<SeatChoice> _seatChoices = Array.Empty<SeatChoice>();

    public KeyGateWindow()
    {
        InitializeComponent();
        ApplyPresentation(_presentation);
    }

    // --- Public state ---------------------------------------------------------

    /// <summary>
    /// The current gate state; setting it pours that state's record into every region.
    /// </summary>
    public KeyGateState State
    {
        get => _presentation.State;
        set => ApplyPresentation(KeyGatePresentation.Describe(value, SeatCount));
    }

    /// <summary>The key currently in the box.</summary>
    public string EnteredKey => KeyBox.Text;

    /// <summary>The stored key, used for the autofill and as the check's fallback.</summary>
    internal string? StoredKey { get; set; }

    /// <summary>True when an online check ran while the gate was open.</summary>
    internal bool DidOnlineRefresh { get; private set; }

    /// <summary>Writes the key box without triggering the typing transition.</summary>
    public void SetKeyText(string key)
    {
        _suppressTextChanged = true;
        KeyBox.Text = key ?? "";
        _suppressTextChanged = false;
        _lastKeyText = KeyBox.Text;
        UpdatePlaceholderVisibility();
        RefreshSubtextVisibility();
    }

    // --- Pouring the record ---------------------------------------------------

    private void ApplyPresentation(KeyGatePresentation p)
    {
        _presentation = p;

        // TOP REGION — exactly one of the two owns the row, the other is Collapsed.
        bool banner = p.TopRegion == KeyGateTopRegion.Banner;
        AccentBar.Visibility = banner ? Visibility.Collapsed : Visibility.Visible;
        Banner.Visibility    = banner ? Visibility.Visible   : Visibility.Collapsed;
        if (banner)
        {
            var (background, border, foreground) = BannerPalette(p.Banner);
            Banner.Background       = Brush(background);
            Banner.BorderBrush      = Brush(border);
            BannerText.Foreground   = Brush(foreground);
            BannerText.Text         = p.BannerText ?? "";
            BannerIcon.Stroke       = Brush(foreground);
            BannerIcon.Data         = Geometry(p.BannerIcon);
        }

        Body.Margin = p.BodyPadding;

        // Growing states size to their content. Fixed states are pinned to 364, matching the XAML,
        // and ClearValue is needed so the old fixed height does not override SizeToContent.
        if (p.GrowsWithContent)
        {
            SizeToContent = SizeToContent.Height;
            ClearValue(HeightProperty);
        }
        else
        {
            SizeToContent = SizeToContent.Manual;
            Height = 364d;
        }

        Heading.Text = p.Heading;
        Subtext.Text = p.Subtext;
        Subtext.Margin = new Thickness(0, 0, 0, p.SubtextGap);

        SetMessage(p.MessageIcon, p.MessageText, p.MessageColour);

        ApplyFieldMode(p.Field, p.FieldGap);

        // An empty box on a state that autofills gets the stored key — but never
        // because the operator typed.
        if (!_stateChangeFromTyping
            && AutofillsStoredKey(p.State)
            && KeyBox.Text.Length == 0
            && (StoredKey is { Length: > 0 } storedKey))
        {
            SetKeyText(storedKey);
        }

        RefreshSubtextVisibility();

        DeviceRegion.Visibility = p.ShowDeviceRegion ? Visibility.Visible : Visibility.Collapsed;

        ApplyButton(right: false, p.LeftButton);
        bool rightShown = p.RightButton is not null;
        RightButton.Visibility = rightShown ? Visibility.Visible : Visibility.Collapsed;
        RightButtonColumn.Width = rightShown
            ? new GridLength(1, GridUnitType.Star)
            : new GridLength(0);
        // A hidden right button also has its column set to zero width, and its spinner is stopped
        // here, so no animation keeps running on a collapsed control.
        if (rightShown)
            ApplyButton(right: true, p.RightButton!);
        else
            SetSpinning(right: true, spinning: false);

        // DEVICE LIST — only for states that show the device region.
        if (p.ShowDeviceRegion)
            ApplyDeviceList();

        // The primary button follows the key line on every state that arms it.
        SyncPrimaryToKeyField();

        LinkButton.Visibility = p.Link is not null ? Visibility.Visible : Visibility.Collapsed;
        if (p.Link is { } link)
            LinkButton.Content = link.Text;   // colour is the style's, never the record's

        string messageLine = p.MessageText is not null ? "shown (out of flow)" : "none";
        string buttons     = rightShown ? "2" : "1";
        string linkLine    = p.Link?.Url ?? "none";
        string leaveLine   = LeaveActionName(p.State);
        string heightLine  = p.GrowsWithContent ? "grows" : 364d.ToString();
        Trace.WriteLine(
            $"[KEYGATE] state={p.Id} ({p.DisplayName}), field={p.Field}, message={messageLine}, " +
            $"buttons={buttons}, link={linkLine}, leave={leaveLine}, height={heightLine}");

        // The overflow check waits until layout at Loaded priority. ActualHeight is not yet
        // current at this point.
        if (!p.GrowsWithContent)
            Dispatcher.BeginInvoke(
                new Action(() => WarnIfContentOverflows(p)),
                DispatcherPriority.Loaded);
    }

    private void ApplyDeviceList()
    {
        // In harness mode the sample rows fill in only when there are no real rows and no recorded
        // failure. That keeps the harness able to show the failure line.
        if (HarnessMode && _seatChoices.Count == 0 && !_seatListFailed)
            _seatChoices = SampleSeatChoices();

        bool hasRows = _seatChoices.Count > 0;
        DeviceList.ItemsSource = _seatChoices;
        DeviceListBox.Visibility = hasRows ? Visibility.Visible : Visibility.Collapsed;
        // The failure line shows only when there are no rows and the list could not be read. A
        // list that was read but holds no other machines shows neither the rows nor the line.
        DeviceListFailure.Visibility = !hasRows && _seatListFailed ? Visibility.Visible : Visibility.Collapsed;
        RefreshMoveButton();
    }

    /// <summary>B4's left button is live only while a row is chosen and no move is running.</summary>
    private void RefreshMoveButton()
    {
        if (!_presentation.ShowDeviceRegion)
            return;

        bool canMove = !_moveInFlight && _seatChoices.Any(r => r.IsSelected);
        // On B4, RefreshMoveButton runs after SyncPrimaryToKeyField, so the move button's state is
        // set by the seat choice and not by the key field.
        ApplyButton(right: false, _presentation.LeftButton with { IsEnabled = canMove });
    }

    private void SeatChoice_Checked(object sender, RoutedEventArgs e)
    {
        RefreshMoveButton();
    }

    /// <summary>On states that arm it, the primary button is enabled only for a complete key.</summary>
    private void SyncPrimaryToKeyField()
    {
        if (!_presentation.ArmsPrimaryOnValidKey)
            return;

        bool complete = LicenceKeyFormat.IsComplete(KeyBox.Text);
        if (_presentation.LeftButton.IsPrimary)
        {
            ApplyButton(right: false, _presentation.LeftButton with { IsEnabled = complete });
            return;
        }

        if (_presentation.RightButton is { IsPrimary: true } right)
            ApplyButton(right: true, right with { IsEnabled = complete });
    }

    /// <summary>Rows shown in harness mode, where no network is used.</summary>
    private static List<SeatChoice> SampleSeatChoices() => new()
    {
        new SeatChoice { Id = "sample-1", Name = "DESKTOP-AV01", Meta = "Last checked in today", Divider = new Thickness(0, 0, 0, 0.5) },
        new SeatChoice { Id = "sample-2", Name = "DESKTOP-AV02", Meta = "Last checked in 12 August", Divider = new Thickness(0, 0, 0, 0.5) },
        new SeatChoice { Id = "sample-3", Name = "LAPTOP-BOOTH", Meta = "Last checked in yesterday", Divider = new Thickness(0) }
    };

    /// <summary>
    /// Reads the key's machines and keeps the other ones as B4's choosable rows.
    /// A failed read marks the list unreachable.
    /// </summary>
    private async System.Threading.Tasks.Task LoadSeatChoicesAsync(string key, CancellationToken ct)
    {
        MachineListResult listing;
        try
        {
            listing = await new LicenceService().ListMachinesAsync(key, ct);
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[KEYGATE] B4 seat list threw: {ex.GetType().Name}: {ex.Message}. Treated as unreachable.");
            listing = MachineListResult.Unreachable;
        }

        // This returns without touching _seatChoices or _seatListFailed, so a superseded load
        // leaves the previous list in place.
        if (ct.IsCancellationRequested)
            return;

        _seatListFailed = !listing.Reached;
        List<LicenceMachine> others = listing.Machines.Where(m => !m.IsThisMachine).ToList();
        _seatChoices = others.Select((m, i) => new SeatChoice
        {
            Id = m.Id,
            Name = m.Name.Length > 0 ? m.Name : "This key's other computer",
            Meta = m.CheckInWords,
            Divider = i == others.Count - 1 ? new Thickness(0) : new Thickness(0, 0, 0, 0.5)
        }).ToList();

        // An empty but reached list keeps the earlier seat count instead of setting it to zero.
        if (listing.Reached && listing.Machines.Count > 0)
            SeatCount = listing.Machines.Count;

        Trace.WriteLine("[KEYGATE] B4 seat list → " +
            (listing.Reached
                ? $"{_seatChoices.Count} choosable row(s), seat count {SeatCount}"
                : "UNREACHABLE — the card shows the failure line and no rows") + ".");
    }

    /// <summary>
    /// Logs when the body's content is taller than the space the fixed-height card gives it.
    /// </summary>
    private void WarnIfContentOverflows(KeyGatePresentation p)
    {
        double available = Body.ActualHeight;
        double needed = BodyStack.ActualHeight;
        if (needed > available + 0.5)
            Trace.WriteLine(
                $"[KEYGATE] 🔴 CONTENT OVERFLOWS on {p.Id}: needs {needed:0.#}px but only " +
                $"{available:0.#}px is available inside the {364d}px card. " +
                $"Centring has stopped working and the card is clipping at BOTH ends — this will " +
                $"look like a padding bug. Raise FixedHeight or shorten the state.");
    }

    private void ApplyButton(bool right, KeyGateButton spec)
    {
        // COLOURS, NOT ORDER: primary is green, secondary is neutral grey, on either button.
        var button = right ? RightButton : LeftButton;
        var text = right ? RightButtonText : LeftButtonText;
        var iconHost = right ? RightButtonIconBox : LeftButtonIconBox;
        var icon = right ? RightButtonIcon : LeftButtonIcon;

        text.Text = spec.Text;
        button.IsEnabled = spec.IsEnabled;
        if (spec.IsPrimary)
        {
            button.Style = (Style)FindResource("GateButtonBase");
            button.Background = Brush(spec.IsEnabled ? "#27AE60" : "#1B4430");
            text.Foreground   = Brush(spec.IsEnabled ? "#0A3D1F" : "#5E7E6B");
        }
        else
        {
            button.Style = (Style)FindResource("GateButtonSecondary");
            button.Background = Brushes.Transparent;
            text.Foreground = Brush(spec.IsEnabled ? "#f2f2f7" : "#6a6a6d");
        }

        iconHost.Visibility = spec.IconKey is not null || spec.ShowSpinner ? Visibility.Visible : Visibility.Collapsed;
        if (spec.IconKey is not null)
            icon.Data = Geometry(spec.IconKey);
        else if (spec.ShowSpinner)
            icon.Data = Geometry("Spinner");
        icon.Stroke = Brush(spec.IsPrimary
            ? (spec.IsEnabled ? "#0A3D1F" : "#5E7E6B")
            : (spec.IsEnabled ? "#f2f2f7" : "#6a6a6d"));

        SetSpinning(right, spec.ShowSpinner);
    }

    /// <summary>
    /// A check IN PLACE: the card does not move — the pressed button shows "Checking…"
    /// with the spinner, and both buttons go dead together.
    /// </summary>
    private void SetCheckingInPlace(bool onRight)
    {
        // The null-forgiving operator assumes every state that checks from the right button has a
        // right button in its record.
        KeyGateButton specOn = (onRight ? _presentation.RightButton : _presentation.LeftButton)!;
        specOn = specOn with
        {
            Text        = "Checking…",
            IsEnabled   = false,
            IconKey     = null,
            ShowSpinner = true
        };
        ApplyButton(onRight, specOn);

        if (onRight)
            ApplyButton(right: false, _presentation.LeftButton with { IsEnabled = false });
        else if (_presentation.RightButton is { } right0)
            ApplyButton(right: true, right0 with { IsEnabled = false });

        Trace.WriteLine(
            $"[KEYGATE] {_presentation.Id} is checking in place — the {(onRight ? "RIGHT" : "LEFT")} " +
            $"button shows '{"Checking…"}' with the spinner, both buttons dimmed and dead. The " +
            $"card itself does not move.");
    }

    /// <summary>
    /// Shows or hides the message line; a null text hides it.
    /// </summary>
    internal void SetMessage(string? iconKey, string? text, string? colour)
    {
        bool shown = text is not null;
        MessageContent.Visibility = shown ? Visibility.Visible : Visibility.Collapsed;
        if (!shown) return;

        var brush = Brush(colour ?? "#c0c0c5");
        MessageText.Text = text;
        MessageText.Foreground = brush;
        MessageIcon.Stroke = brush;
        MessageIcon.Data = Geometry(iconKey);
    }

    private void SetSpinning(bool right, bool spinning)
    {
        var rotation = right ? RightSpinnerRotation : SpinnerRotation;
        if (spinning)
        {
            var animation = new DoubleAnimation(0, 360, TimeSpan.FromSeconds(1))
            {
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = null                       // linear
            };
            rotation.BeginAnimation(RotateTransform.AngleProperty, animation);
        }
        else
        {
            rotation.BeginAnimation(RotateTransform.AngleProperty, null);
            rotation.Angle = 0;
        }
    }

    private void ApplyFieldMode(KeyGateFieldMode mode, double gap)
    {
        FieldWrap.Visibility = mode == KeyGateFieldMode.None ? Visibility.Collapsed : Visibility.Visible;
        if (mode == KeyGateFieldMode.None) return;

        FieldBorder.Margin = new Thickness(0, 0, 0, gap);
        FieldBorder.BorderBrush = Brush(mode switch
        {
            KeyGateFieldMode.Valid     => "#27AE60",
            KeyGateFieldMode.Invalid   => "#ff6b6b",
            KeyGateFieldMode.ReadOnly  => "#2a2a2c",
            _                          => "#3a3a3c"
        });
        FieldBorder.Background = Brush(mode == KeyGateFieldMode.ReadOnly ? "#0d0d0f" : "#111113");
        KeyBox.Foreground = Brush(mode == KeyGateFieldMode.ReadOnly ? "#8a8a8f" : "#f2f2f7");
        KeyBox.IsReadOnly = mode == KeyGateFieldMode.ReadOnly;
        UpdatePlaceholderVisibility();
    }

    private void RefreshSubtextVisibility()
    {
        bool arming = _presentation.SubtextRequiresFilledKey;
        // A state without a field never counts as filled, so a subtext that requires a filled key
        // stays hidden there.
        bool filled = _presentation.Field != KeyGateFieldMode.None
                      && !string.IsNullOrEmpty(KeyBox.Text);
        Subtext.Visibility = arming && !filled ? Visibility.Collapsed : Visibility.Visible;
    }

    private void UpdatePlaceholderVisibility()
    {
        KeyPlaceholder.Visibility = string.IsNullOrEmpty(KeyBox.Text) && !KeyBox.IsKeyboardFocusWithin
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private void KeyBox_FocusChanged(object sender, RoutedEventArgs e)
    {
        UpdatePlaceholderVisibility();

        // First focus only: select the stored key whole, one dispatcher turn later so
        // the focus's own caret placement does not undo it.
        if (_selectKeyOnFirstFocus && KeyBox.IsKeyboardFocusWithin && KeyBox.Text.Length > 0)
        {
            _selectKeyOnFirstFocus = false;
            // SelectAll is queued at Input priority, so it runs after the focus has placed the
            // caret.
            Dispatcher.BeginInvoke(new Action(KeyBox.SelectAll), DispatcherPriority.Input);
        }
    }

    private static (string Background, string Border, string Foreground) BannerPalette(KeyGateBannerPalette p) => p switch
    {
        KeyGateBannerPalette.Amber => ("#3a2e12", "#6b5416", "#f5c542"),
        KeyGateBannerPalette.Red   => ("#3a1a1a", "#6b2020", "#ff6b6b"),
        KeyGateBannerPalette.Blue  => ("#12283a", "#1f4a6b", "#5aa9f5"),
        KeyGateBannerPalette.Grey  => ("#2a2a2e", "#4a4a4e", "#c0c0c5"),
        _                          => ("#2a2a2e", "#4a4a4e", "#c0c0c5")
    };

    private static SolidColorBrush Brush(string hex) => new((Color)ColorConverter.ConvertFromString(hex));

    private Geometry? Geometry(string? key) =>
        key is null ? null : (Geometry)FindResource("Ic" + key);

    // --- Key box formatting ---------------------------------------------------

    private void KeyBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_suppressTextChanged) return;

        string raw = KeyBox.Text;
        // The caret is clamped because CaretIndex can briefly run past the text length while the
        // text is being replaced.
        int caret = Math.Min(KeyBox.CaretIndex, raw.Length);
        // The caret is carried as a count of key characters, not dashes, so it can be mapped back
        // into the reformatted text. For example, with "AB-CD" and the caret at 4, the bare count
        // is 3.
        int caretBare = LicenceKeyFormat.BareCount(raw[..caret]);

        string formatted = LicenceKeyFormat.Canonical(raw);

        // A single removal that only took out a dash would come straight back in the
        // canonical form, so the character beside the dash goes instead: the one after
        // it for Delete, the one before it for Backspace.
        if (string.Equals(formatted, _lastKeyText, StringComparison.Ordinal)
            && raw.Length < _lastKeyText.Length
            && e.Changes.Count == 1)
        {
            TextChange change = e.Changes.First();
            if (change.AddedLength == 0 && change.RemovedLength == 1
                && change.Offset < _lastKeyText.Length && _lastKeyText[change.Offset] == '-')
            {
                // Delete and Backspace are told apart only by reading the keyboard at event time.
                // A dash removed by other means, such as a cut of one character, counts as
                // Backspace.
                bool forward = Keyboard.IsKeyDown(Key.Delete);
                int bareBefore = LicenceKeyFormat.BareCount(_lastKeyText[..change.Offset]);
                // For example, if 4 key characters sit before the dash, Delete removes bare index
                // 4, the character after the dash, and Backspace removes index 3, the one before
                // it. The range guard drops a Backspace at the very start.
                int removeAt = forward ? bareBefore : bareBefore - 1;
                string bare = LicenceKeyFormat.Bare(raw);
                if (removeAt >= 0 && removeAt < bare.Length)
                {
                    formatted = LicenceKeyFormat.Canonical(bare.Remove(removeAt, 1));
                    caretBare = removeAt;
                }
            }
        }

        // The box is rewritten only when the canonical form differs. This stops an endless
        // TextChanged loop, and the suppress flag blocks the re-entry from this write.
        if (!string.Equals(formatted, raw, StringComparison.Ordinal))
        {
            _suppressTextChanged = true;
            KeyBox.Text = formatted;
            _suppressTextChanged = false;
            KeyBox.CaretIndex = LicenceKeyFormat.CaretAfter(formatted, caretBare);
        }

        // _lastKeyText must always hold the canonical text. The dash rule compares against it on
        // the next edit.
        _lastKeyText = formatted;
        UpdatePlaceholderVisibility();

        // On A1/A2 a complete key means A2 and anything else A1, as one assignment to
        // State with the autofill skipped; every other state only re-arms the primary.
        switch (State)
        {
            case KeyGateState.A1NoKey:
            case KeyGateState.A2ReadyToCheck:
                KeyGateState to = LicenceKeyFormat.IsComplete(formatted)
                    ? KeyGateState.A2ReadyToCheck
                    : KeyGateState.A1NoKey;
                if (to != State)
                {
                    _stateChangeFromTyping = true;
                    // The flag is reset in finally. A throw inside the setter would otherwise
                    // leave the autofill off for good.
                    try { State = to; } finally { _stateChangeFromTyping = false; }
                }
                break;

            default:
                SyncPrimaryToKeyField();
                break;
        }
    }

    // ESCAPE leaves the screen, ENTER activates the primary button, TAB moves focus.
    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            LeaveScreen("Escape");
        }
        else if (e.Key == Key.Enter)
        {
            e.Handled = true;
            ActivatePrimaryButton("Enter");
        }
        else
        {
            base.OnPreviewKeyDown(e);   // Tab moves focus normally
        }
    }

    /// <summary>Runs the enabled primary button, if there is one; otherwise nothing runs.</summary>
    private void ActivatePrimaryButton(string via)
    {
        bool leftPrimary = _presentation.LeftButton.IsPrimary;
        // The left button is tried first. Enter runs at most one handler, and never one that is
        // disabled or hidden, which matches what a click could do.
        if (leftPrimary && LeftButton.IsEnabled)
        {
            Trace.WriteLine(
                $"[KEYGATE] {via} on {_presentation.Id} → activating the primary LEFT button " +
                $"('{_presentation.LeftButton.Text}').");
            LeftButton_Click(LeftButton, new RoutedEventArgs());
        }
        else if (_presentation.RightButton is { IsPrimary: true } right &&
                 RightButton.IsEnabled && RightButton.Visibility == Visibility.Visible)
        {
            Trace.WriteLine(
                $"[KEYGATE] {via} on {_presentation.Id} → activating the primary RIGHT button " +
                $"('{_presentation.RightButton.Text}').");
            RightButton_Click(RightButton, new RoutedEventArgs());
        }
        else
        {
            Trace.WriteLine(
                $"[KEYGATE] {via} on {_presentation.Id} — no enabled primary button, " +
                $"so nothing ran (the key is swallowed either way, to match what the " +
                $"button would do).");
        }
    }

    /// <summary>A 0.55 opacity flash and back, auto-reversing over 160ms.</summary>
    private void Pulse()
    {
        var pulse = new DoubleAnimation(1d, 0.55, TimeSpan.FromMilliseconds(80))
        {
            AutoReverse = true,
            FillBehavior = FillBehavior.Stop
        };
        BeginAnimation(OpacityProperty, pulse);
    }

    /// <summary>Pulses on deactivation, unless the gate sits modeless over an owner that is active.</summary>
    private void Window_Deactivated(object? sender, EventArgs e)
    {
        // The gate parked over an active owner does not pulse. That deactivation is the owner
        // taking focus, not the gate being left.
        if (ModelessOverOwner && Owner is { IsActive: true })
            return;   // parked over a live owner: still current, no marker
        Pulse();
    }

    /// <summary>
    /// A verdict exit (<see cref="_allowClose"/>) and harness mode may close; any other
    /// close is refused and the app shuts down instead.
    /// </summary>
    private void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // A verdict close is let through, and anything else shuts the app down. The close is
        // cancelled so the gate cannot vanish while leaving the app running behind it.
        if (_allowClose)
            return;

        if (HarnessMode)
        {
            Trace.WriteLine("[KEYGATE] Harness mode — close permitted, returning to the state browser.");
            return;
        }
        Trace.WriteLine("[KEYGATE] Close requested with the gate unsatisfied — shutting the app down.");
        e.Cancel = true;
        Application.Current.Shutdown();
    }

    // --- Button handlers ------------------------------------------------------

    /// <summary>
    /// LEFT button: runs the check on checking states, opens pricing on B2/B3, moves the
    /// licence on B4, opens the date settings on C3.
    /// </summary>
    private void LeftButton_Click(object sender, RoutedEventArgs e)
    {
        if (LeftButtonChecks(_presentation.State))
        {
            RunCheck("left button");
            return;
        }

        if (_presentation.State is KeyGateState.B2LicenceExpired or KeyGateState.B3LicenceCancelled)
        {
            AppUrls.Open("https://shop.example/#pricing", $"Key-Gate {_presentation.Id} '{_presentation.LeftButton.Text}'");
            return;
        }

        if (_presentation.State == KeyGateState.B4SeatsInUse)
        {
            MoveLicenceHere();
            return;
        }

        if (_presentation.State == KeyGateState.C3ClockWrong)
        {
            OpenDateSettings();
            return;
        }

        Trace.WriteLine(
            $"[KEYGATE] Left button pressed on {_presentation.Id} " +
            $"('{_presentation.LeftButton.Text}') — no destination yet.");
    }

    /// <summary>
    /// C3: opens Windows' own date and time settings through the shell. Nothing is written.
    /// </summary>
    private void OpenDateSettings()
    {
        const string uri = "ms-settings:dateandtime";
        try
        {
            Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });
            Trace.WriteLine(
                $"[KEYGATE] C3 'Open date settings' → launched '{uri}'. Nothing is written — the operator " +
                $"changes the clock, then presses Try again.");
        }
        catch (Exception ex)
        {
            Trace.WriteLine(
                $"[KEYGATE] C3 'Open date settings' → FAILED to launch '{uri}': {ex.GetType().Name}: {ex.Message}. " +
                $"The card is unchanged and Try again still works.");
        }
    }

    /// <summary>
    /// LINK: opens the record's link target. The control is Collapsed whenever the
    /// record carries no link.
    /// </summary>
    private void LinkButton_Click(object sender, RoutedEventArgs e)
    {
        if (_presentation.Link is not { } link)
        {
            Trace.WriteLine(
                $"[KEYGATE] Link pressed on {_presentation.Id} but the record carries none — " +
                $"the control should be Collapsed here.");
            return;
        }
        AppUrls.Open(link.Url, $"Key-Gate {_presentation.Id} link '{link.Text}'");
    }

    /// <summary>
    /// RIGHT button: runs the check on the states where it checks; elsewhere it has no
    /// destination yet.
    /// </summary>
    private void RightButton_Click(object sender, RoutedEventArgs e)
    {
        if (RightButtonChecks(_presentation.State))
        {
            RunCheck("right button");
            return;
        }

        Trace.WriteLine(
            $"[KEYGATE] Right button pressed on {_presentation.Id} " +
            $"('{_presentation.RightButton?.Text}') — no destination yet, 6d owns it.");
    }

    /// <summary>
    /// The LEFT button checks everywhere except B2/B3 (pricing), B4 (move) and C3 (date settings).
    /// </summary>
    private static bool LeftButtonChecks(KeyGateState state) => state switch
    {
        KeyGateState.B2LicenceExpired     => false,   // "Buy online" — opens the pricing section
        KeyGateState.B3LicenceCancelled   => false,   // "Buy online" — opens the pricing section
        KeyGateState.B4SeatsInUse         => false,   // "Sign that computer out and use this one" — MoveLicenceHere
        KeyGateState.C3ClockWrong         => false,   // "Open date settings"
        _                                 => true
    };

    /// <summary>
    /// The right button checks on B2, B3 and C3.
    /// </summary>
    private static bool RightButtonChecks(KeyGateState state) =>
        state is KeyGateState.B2LicenceExpired
            or KeyGateState.B3LicenceCancelled
            or KeyGateState.C3ClockWrong;

    /// <summary>
    /// Opens the gate modeless over <paramref name="owner"/> on the state the verdict (or
    /// <paramref name="openOn"/>) names, and blocks in a dispatcher frame until it closes.
    /// </summary>
    internal static KeyGateOutcome ShowOver(
        Window owner,
        LicenceVerdict verdict,
        string storedKey,
        KeyGateExit exit = KeyGateExit.ShutdownDirectly,
        KeyGateState? openOn = null,
        bool seatRefused = false)
    {
        KeyGateState opening = openOn ?? StateForVerdict(verdict, storedKey, seatRefused);
        Trace.WriteLine(
            $"[KEYGATE] Showing over '{owner.GetType().Name}' — verdict={verdict.State} " +
            $"({verdict.Detail}) → {KeyGatePresentation.Describe(opening, 3).Id}, modeless over an " +
            $"ENABLED owner (FIX-38: the gate lock, not ShowDialog, blocks the app), " +
            $"exit={exit}.");

        var gate = new KeyGateWindow
        {
            Owner = owner,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            StoredKey = storedKey,
            ExitMode = exit
        };
        // If the verdict carries no machine count, 1 is used here. LoadSeatChoicesAsync later
        // replaces it with the real count whenever the list is reached and is not empty.
        gate.SeatCount = verdict.MaxMachines ?? 1;
        // A seat refusal seeds the failed flag so that B4's first render shows the failure line
        // rather than an empty list box. OnContentRendered then runs a check that reloads the
        // list.
        gate._seatListFailed = seatRefused;
        gate._checkOnOpen = seatRefused;
        gate.State = opening;
        // The state is set before the key text. That assignment may already autofill the box, and
        // this line then writes the same value, or clears the box for states such as B1 that must
        // open empty.
        gate.SetKeyText(AutofillsStoredKey(opening) ? storedKey : "");
        if (gate.EnteredKey.Length > 0)
        {
            gate._selectKeyOnFirstFocus = true;
            gate.Loaded += (_, _) => gate.KeyBox.Focus();
        }

        gate.ModelessOverOwner = true;
        gate.Show();
        if (owner is MainWindow gatedMain)
            gatedMain.EnterGatedState(gate);

        var frame = new DispatcherFrame();
        gate.Closed += (_, _) => frame.Continue = false;
        // This blocks the caller in a nested message loop while the modeless gate keeps the owner
        // enabled. The loop ends only through the Closed handler.
        System.Windows.Threading.Dispatcher.PushFrame(frame);

        // This runs on every close path that returns here, both the satisfied close and the
        // unsatisfied one.
        if (owner is MainWindow releasedMain)
            releasedMain.ExitGatedState();

        return new KeyGateOutcome(gate._satisfied, gate.DidOnlineRefresh, gate.EnteredKey);
    }

    // --- Online check ---------------------------------------------------------

    /// <summary>
    /// The check target: the key in the box, or the stored key when the state has no
    /// field or the box is empty.
    /// </summary>
    private string? KeyForCheck => _presentation.Field != KeyGateFieldMode.None && KeyBox.Text.Length > 0
        ? KeyBox.Text
        : StoredKey;

    /// <summary>
    /// The gate's online result → the verdict state it moves to; null for results the
    /// caller handles itself (Valid, and the service-down results).
    /// </summary>
    internal static KeyGateState? StateForOnlineResult(OnlineLicenceState result, string? policyId) => result switch
    {
        OnlineLicenceState.KeyNotFound => KeyGateState.A4KeyNotRecognised,
        OnlineLicenceState.Refused => KeyGateState.A4KeyNotRecognised,
        OnlineLicenceState.LicenceExpired => LicencePlan.IsTrialPolicy(policyId)
            ? KeyGateState.B1TrialEnded
            : KeyGateState.B2LicenceExpired,
        OnlineLicenceState.LicenceSuspended => KeyGateState.B3LicenceCancelled,
        OnlineLicenceState.SeatLimitReached => KeyGateState.B4SeatsInUse,
        OnlineLicenceState.LeaseWriteFailed => KeyGateState.A6ServiceUnavailable,
        _ => null
    };

    /// <summary>
    /// Whether the stored key autofills into the field for this state: every state with
    /// a field except B1.
    /// </summary>
    private static bool AutofillsStoredKey(KeyGateState state)
        => state is not KeyGateState.B1TrialEnded
           && KeyGatePresentation.Describe(state, 3).Field != KeyGateFieldMode.None;

    /// <summary>
    /// The state the gate opens on. A seat refusal on a no-file or valid verdict with a
    /// complete stored key opens B4; everything else follows the verdict.
    /// </summary>
    internal static KeyGateState StateForVerdict(LicenceVerdict verdict, string storedKey, bool seatRefused = false)
    {
        // A seat refusal opens B4 only when the verdict is NoFile or Valid and the stored key is
        // complete. Any other verdict outranks the refusal.
        bool seatListRefusal = seatRefused
            && verdict.State is LicenceState.NoFile or LicenceState.Valid
            && LicenceKeyFormat.IsComplete(storedKey);
        if (seatListRefusal) return KeyGateState.B4SeatsInUse;

        return StateForVerdictCore(verdict, storedKey);
    }

    /// <summary>The verdict → opening state, without the seat refusal.</summary>
    private static KeyGateState StateForVerdictCore(LicenceVerdict verdict, string storedKey) => verdict.State switch
    {
        LicenceState.ClockInvalid               => KeyGateState.C3ClockWrong,
        LicenceState.LicenceExpired             => LicencePlan.IsTrial(verdict)
            ? KeyGateState.B1TrialEnded
            : KeyGateState.B2LicenceExpired,
        LicenceState.LicenceSuspended           => KeyGateState.B3LicenceCancelled,
        LicenceState.LeaseExpired               => KeyGateState.C2OfflineTooLong,
        _                                       => LicenceKeyFormat.IsComplete(storedKey) ? KeyGateState.A2ReadyToCheck : KeyGateState.A1NoKey
    };

    /// <summary>
    /// THE CHECK, from wherever the gate is standing. An A-state moves to A3 while it
    /// runs; any other state checks in place. Valid closes the gate as satisfied; a seat
    /// refusal reloads B4's list first; every other result moves the card.
    /// </summary>
    private async void RunCheck(string via)
    {
        if (HarnessMode)
        {
            Trace.WriteLine($"[KEYGATE] {via} on {_presentation.Id} — harness mode, no network. Inert by design.");
            return;
        }

        string? key = KeyForCheck;
        if (string.IsNullOrWhiteSpace(key))
        {
            Trace.WriteLine($"[KEYGATE] {via} on {_presentation.Id} with no key to check — nothing to do.");
            return;
        }

        // This is remembered so that B4's move signs a machine out against the key that actually
        // drew the seat refusal, and not against whatever the box holds now.
        _keyUnderCheck = key;

        // Capture the state before any change. A-states go to A3, which loses the origin, and
        // ApplyCheckResult needs that origin to decide between moving and staying in place.
        KeyGateState from = _presentation.State;
        // The check is refused here only for an empty or whitespace key. Any non-empty key goes
        // online, even one that is incomplete, because on a field-less state KeyForCheck falls
        // back to the stored key.
        if (IsAState(from))
            State = KeyGateState.A3Checking;
        else
            SetCheckingInPlace(onRight: RightButtonChecks(from));

        // The token is taken after the card has changed. BeginCheck cancels any earlier check, so
        // a late answer from that check sees its own token cancelled and returns without touching
        // the card.
        CancellationToken ct = BeginCheck();

        Trace.WriteLine($"[KEYGATE] {via} on {_presentation.Id} → running the online check.");
        OnlineLicenceResult result = await new LicenceService().RefreshOnlineAsync(key, ct);
        // This also covers cancellation by Escape, by the close glyph, by QuitFromOwner or by the
        // window closing. In each case the abandoned check must not move the card or set
        // DidOnlineRefresh.
        if (ct.IsCancellationRequested) return;

        DidOnlineRefresh = true;
        Trace.WriteLine(
            $"[KEYGATE] check → {result.State} (validate='{result.ValidationCode}', " +
            $"activate={result.ActivationStep}, file={(result.FileWritten ? "rewritten" : "unchanged")})");

        if (result.State == OnlineLicenceState.Valid)
        {
            Succeed();
            return;
        }

        // The rows are loaded before ApplyCheckResult moves the card to B4, so that B4's first
        // render already shows the fresh list or the failure line.
        if (result.State == OnlineLicenceState.SeatLimitReached)
            await LoadSeatChoicesAsync(key, ct);

        // The seat-list await can outlive the check. Test again so a cancelled run never pours B4.
        if (ct.IsCancellationRequested) return;

        ApplyCheckResult(result.State, from, result.PolicyId);
    }

    /// <summary>
    /// B4's MOVE — "Sign that computer out and use this one". The two calls never run
    /// together:
    ///   1. Sign the chosen machine out first. Anything but Removed or AlreadyGone means
    ///      nothing else runs.
    ///   2. Then the full online check. Valid closes the gate; otherwise the gate stays on
    ///      B4 with a refreshed list, and the log says whether a seat was released.
    /// </summary>
    private async void MoveLicenceHere()
    {
        if (HarnessMode)
        {
            Trace.WriteLine("[KEYGATE] B4 'Sign that computer out and use this one' — harness mode, no network. Inert by design.");
            return;
        }

        if (_moveInFlight)
            return;

        SeatChoice? chosen = _seatChoices.FirstOrDefault(r => r.IsSelected);
        if (chosen is null)
        {
            Trace.WriteLine("[KEYGATE] B4 'Sign that computer out and use this one' with nothing chosen — the button should be dead here.");
            return;
        }

        string? key = _keyUnderCheck ?? StoredKey;
        if (string.IsNullOrWhiteSpace(key))
        {
            Trace.WriteLine("[KEYGATE] B4 'Sign that computer out and use this one' with no key to move — nothing to do.");
            return;
        }

        _moveInFlight = true;
        SetCheckingInPlace(onRight: false);
        CancellationToken ct = BeginCheck();

        LicenceService licence = new();
        Trace.WriteLine($"[KEYGATE] B4 'Sign that computer out and use this one' — step 1/2, releasing machine={chosen.Id} ({chosen.Name}).");

        // A seat counts as released only on Removed, and this flag only drives the log wording. An
        // AlreadyGone answer still lets step 2 run, through movePossible.
        bool seatFreed = false;      // ONLY a Removed answer counts as a released seat
        bool movePossible;
        try
        {
            LicenceService.DeactivateResult signedOut =
                await licence.DeactivateMachineAsync(key, chosen.Id, ct);
            seatFreed = signedOut == LicenceService.DeactivateResult.Removed;
            // AlreadyGone: nothing was released by us, but the activation is still worth trying.
            movePossible = seatFreed || signedOut == LicenceService.DeactivateResult.AlreadyGone;
            if (signedOut == LicenceService.DeactivateResult.AlreadyGone)
                Trace.WriteLine($"[KEYGATE] B4 step 1/2 — machine={chosen.Id} was ALREADY gone (404); the list was stale. No seat was freed by us, but the activation below is still worth attempting: another machine may have released one.");
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[KEYGATE] B4 step 1/2 threw: {ex.GetType().Name}: {ex.Message}. Treated as refused.");
            movePossible = false;
        }

        // Every early return clears _moveInFlight. If one path skipped it, the move button would
        // stay dead for the life of the gate, because RefreshMoveButton checks the flag.
        if (ct.IsCancellationRequested)
        {
            _moveInFlight = false;
            return;
        }

        if (!movePossible)
        {
            Trace.WriteLine("[KEYGATE] B4 step 1/2 REFUSED — the seat was not released and nothing changed.");
            // A refused or failed sign-out goes through the same path as a failed check.
            // NetworkUnavailable is not a verdict state, so from B4 the card stays on B4, shows
            // A5's message line and reloads the list.
            await FinishMoveOnB4(key, ct, OnlineLicenceState.NetworkUnavailable);
            return;
        }

        Trace.WriteLine(seatFreed
            ? $"[KEYGATE] B4 step 1/2 done — the seat was RELEASED and is now free. Step 2/2, activating this machine into it via the full online sequence."
            : $"[KEYGATE] B4 step 1/2 done — NOTHING was released (404, the row was already gone). Step 2/2 runs anyway, because a seat may be free for another reason.");

        OnlineLicenceResult result = await licence.RefreshOnlineAsync(key, ct);
        if (ct.IsCancellationRequested)
        {
            _moveInFlight = false;
            return;
        }

        DidOnlineRefresh = true;
        Trace.WriteLine(
            $"[KEYGATE] B4 step 2/2 → {result.State} (validate='{result.ValidationCode}', " +
            $"activate={result.ActivationStep}, file={(result.FileWritten ? "rewritten" : "unchanged")})");

        if (result.State == OnlineLicenceState.Valid)
        {
            _moveInFlight = false;
            // No toast: the gate closing and the app opening is the confirmation.
            Trace.WriteLine(seatFreed
                ? $"[KEYGATE] ✅ Licence MOVED — '{chosen.Name}' was released and this machine activated in its place. No toast: " +
                  $"the gate closing and the app opening is the confirmation (KEYGATE_SURFACES v2.29 deleted the eviction toast)."
                : $"[KEYGATE] ✅ Licence MOVED — this machine activated. '{chosen.Name}' was NOT released by us (404, already gone); " +
                  $"the seat taken was free for another reason. No toast: the gate closing and the app opening is the confirmation (KEYGATE_SURFACES v2.29 deleted the eviction toast).");
            Succeed();
        }
        else
        {
            // The gate stays on B4 with a refreshed list; success is never reported.
            Trace.WriteLine(seatFreed
                ? $"[KEYGATE] 🔴 B4 PARTIAL MOVE — '{chosen.Name}' WAS released but this machine did not " +
                  $"activate ({result.State}). A seat has been freed and not taken. The gate stays on B4 " +
                  $"with a refreshed list; success is NOT reported."
                : $"[KEYGATE] B4 move did not complete — this machine did not activate ({result.State}). " +
                  $"NOTHING was released by us ('{chosen.Name}' was already gone, 404), so NO seat was stranded. " +
                  $"The gate stays on B4 with a refreshed list; success is NOT reported.");
            await FinishMoveOnB4(key, ct, result.State, result.PolicyId);
        }
    }

    /// <summary>
    /// End of a move attempt that did NOT satisfy: re-read the seat list, then apply the
    /// result from B4.
    /// </summary>
    private async System.Threading.Tasks.Task FinishMoveOnB4(
        string key, CancellationToken ct, OnlineLicenceState result, string? policyId = null)
    {
        await LoadSeatChoicesAsync(key, ct);
        if (ct.IsCancellationRequested)
        {
            _moveInFlight = false;
            return;
        }
        // The flag is cleared before ApplyCheckResult. That call re-pours B4, and
        // RefreshMoveButton would otherwise leave the move button disabled.
        _moveInFlight = false;
        ApplyCheckResult(result, KeyGateState.B4SeatsInUse, policyId);
    }

    /// <summary>
    /// Moves the card to the state the result names. Otherwise an A-state lands on A5
    /// (service down) or A6; any other state stays where it is, re-affirmed on C2 and on
    /// C3 when the clock is still wrong, and with A5's or A6's message line elsewhere.
    /// </summary>
    private void ApplyCheckResult(OnlineLicenceState result, KeyGateState from, string? policyId = null)
    {
        // A verdict state always wins over the service-down handling. For example, KeyNotFound
        // from C2 moves to A4 and is not re-affirmed as C2.
        if (StateForOnlineResult(result, policyId) is { } verdictState)
        {
            MoveTo(verdictState, from);
            return;
        }

        bool serviceDown = result is OnlineLicenceState.NoSource or OnlineLicenceState.NetworkUnavailable;
        if (IsAState(from))
        {
            State = serviceDown ? KeyGateState.A5ServiceUnreachable : KeyGateState.A6ServiceUnavailable;
            return;
        }

        // State is re-poured even though it equals `from`. This restores the buttons that
        // SetCheckingInPlace had replaced with "Checking…" and disabled.
        State = from;

        if (from == KeyGateState.C2OfflineTooLong)
        {
            ShowReaffirmed(from);
            return;
        }

        // A clock that still reads wrong answers in place on C3.
        if (from == KeyGateState.C3ClockWrong && ClockIsStillWrong())
        {
            ShowReaffirmed(from);
            return;
        }

        // Only A5's or A6's message line is borrowed. The card itself keeps `from`'s heading,
        // buttons and field.
        KeyGatePresentation toPresentation = KeyGatePresentation.Describe(
            serviceDown ? KeyGateState.A5ServiceUnreachable : KeyGateState.A6ServiceUnavailable, 3);
        SetMessage(toPresentation.MessageIcon, toPresentation.MessageText, toPresentation.MessageColour);
    }

    /// <summary>Moves to the verdict state; an equal verdict is re-affirmed out loud.</summary>
    private void MoveTo(KeyGateState to, KeyGateState from)
    {
        State = to;
        // MoveTo is called only after `from` has been re-poured, so the equal verdict looks
        // unchanged. The message line is the only sign that the check ran.
        if (to == from)
            ShowReaffirmed(from);
    }

    /// <summary>
    /// Equal verdict: the card stays and shows the state's own re-affirmation message,
    /// if it has one.
    /// </summary>
    private void ShowReaffirmed(KeyGateState state)
    {
        if (KeyGatePresentation.ReaffirmedMessage(state) is not { } message) return;
        var (icon, text, colour) = message;

        string closes = KeyGatePresentation.Describe(state, 3).Id;
        Trace.WriteLine($"[KEYGATE] {closes} RE-AFFIRMED — the check " +
                        $"returned the verdict already on screen, so the card is unchanged by design " +
                        $"and the out-of-flow message says so: '{text}'");
        SetMessage(icon, text, colour);
    }

    private bool ClockIsStillWrong()
    {
        // This runs an offline Verify on the key the check would use. That may be the stored key
        // when the box is empty, so a typed key and the stored key can give different answers.
        var verdict = new LicenceService().Verify(KeyForCheck);
        Trace.WriteLine($"[KEYGATE] C3 re-tested the clock offline → {verdict.State} ({verdict.Detail}).");
        return verdict.State == LicenceState.ClockInvalid;
    }

    /// <summary>Closes the gate as SATISFIED.</summary>
    private void Succeed()
    {
        Trace.WriteLine("[KEYGATE] ✅ The gate is satisfied — closing as satisfied; control returns to App.OnStartup to continue startup.");
        // _allowClose is set before Close. Without it, Window_Closing would cancel the close and
        // shut the app down.
        _allowClose = true;     // a VERDICT close
        _satisfied = true;
        Close();
    }

    /// <summary>
    /// A state is an A-state exactly when its top region is the accent bar.
    /// </summary>
    private static bool IsAState(KeyGateState state) =>
        KeyGatePresentation.Describe(state, 3).TopRegion == KeyGateTopRegion.AccentBar;

    private void CloseGlyphButton_Click(object sender, RoutedEventArgs e) =>
        LeaveScreen("✕");

    /// <summary>QUIT from the owner: the in-flight check is abandoned before the gate closes.</summary>
    internal void QuitFromOwner(string via)
    {
        AbandonInFlightCheck();
        QuitApp(via);
    }

    /// <summary>Puts the caret at the end of the key field, on states that have one.</summary>
    internal void FocusKeyField()
    {
        if (_presentation.Field == KeyGateFieldMode.None) return;
        KeyBox.Focus();
        KeyBox.CaretIndex = KeyBox.Text.Length;
    }

    /// <summary>Escape and the close glyph alike: abandon any check, then go back to A1
    /// or quit, by state.</summary>
    private void LeaveScreen(string via)
    {
        // The in-flight check is abandoned first, so its answer cannot move the card after Escape
        // has already left or quit.
        AbandonInFlightCheck();

        LeaveAction action = ActionFor(_presentation.State);

        if (action == LeaveAction.BackToA1)
        {
            GoBackToA1(via);
            return;
        }

        QuitApp(via);
    }

    /// <summary>
    /// What leaving does on this state: B4 goes back to A1, every other state quits.
    /// </summary>
    private static LeaveAction ActionFor(KeyGateState state) =>
        state == KeyGateState.B4SeatsInUse ? LeaveAction.BackToA1 : LeaveAction.Quit;

    private void QuitApp(string via)
    {
        if (HarnessMode)
        {
            Trace.WriteLine($"[KEYGATE] {via} on {_presentation.Id} → quit (harness: returning to the state browser).");
            Close();
            return;
        }

        if (ExitMode == KeyGateExit.ReturnToCaller)
        {
            Trace.WriteLine(
                $"[KEYGATE] {via} on {_presentation.Id} → returning to the caller; " +
                $"the app will close through MainWindow's normal path, save prompt included.");
            // This path closes as unsatisfied. ShowOver then returns Satisfied false, and the
            // caller runs its own shutdown.
            _allowClose = true;
            _satisfied = false;
            Close();
            return;
        }

        // Quitting the gate quits the app, without MainWindow's close confirmation.
        if (Application.Current.MainWindow is MainWindow main)
            main.SuppressCloseConfirmation();
        Trace.WriteLine($"[KEYGATE] {via} on {_presentation.Id} → quit; nothing is behind the gate.");
        Application.Current.Shutdown();
    }

    /// <summary>
    /// Leaving B4: clear the key, go to A1 and focus the field for a new one.
    /// </summary>
    private void GoBackToA1(string via)
    {
        Trace.WriteLine($"[KEYGATE] B4 left via {via} → A1, field cleared and focused.");
        // The box is cleared before the state changes. A1 autofills an empty box only from a state
        // change, so clearing it afterwards would throw away the stored key that had just been
        // filled in.
        SetKeyText("");
        State = KeyGateState.A1NoKey;
        KeyBox.Focus();
    }

    /// <summary>
    /// Starts a check with a fresh token, cancelling any in-flight one.
    /// </summary>
    internal CancellationToken BeginCheck()
    {
        AbandonInFlightCheck();
        _checkCts = new CancellationTokenSource();
        return _checkCts.Token;
    }

    /// <summary>
    /// Cancels and disposes the in-flight check, if any.
    /// </summary>
    private void AbandonInFlightCheck()
    {
        if (_checkCts is null) return;

        Trace.WriteLine($"[KEYGATE] Abandoning the in-flight licence check on {_presentation.Id}.");
        // The check's continuation may still hold the token, so Cancel comes before Dispose. After
        // Dispose the field is set to null so it is never cancelled twice.
        try { _checkCts.Cancel(); } catch (ObjectDisposedException) { }
        _checkCts.Dispose();
        _checkCts = null;
    }

    /// <summary>B4 opened from a seat refusal: check once it is shown, because the other
    /// machine may have released a seat since.</summary>
    protected override void OnContentRendered(EventArgs e)
    {
        base.OnContentRendered(e);
        if (!_checkOnOpen)
            return;

        // The flag is cleared before the check runs, so a second render event cannot start a
        // second check.
        _checkOnOpen = false;
        Trace.WriteLine("[KEYGATE] B4 opened from the seat-refusal marker — re-checking, because the other machine may have released the seat since the refusal was recorded.");
        RunCheck("seat-refusal marker");
    }

    protected override void OnClosed(EventArgs e)
    {
        // Any check that is still running is abandoned, and both spinners are stopped. This keeps
        // late answers from touching a closed window and stops the forever animations.
        AbandonInFlightCheck();

        SetSpinning(right: false, spinning: false);
        SetSpinning(right: true, spinning: false);
        base.OnClosed(e);
    }

    private static string LeaveActionName(KeyGateState state) => ActionFor(state) switch
    {
        LeaveAction.BackToA1 => "back to A1",
        _ => "quit"
    };

    /// <summary>One of this key's other machines, as a choosable row in B4's list.</summary>
    internal sealed class SeatChoice
    {
        public Thickness Divider { get; init; }

        public bool IsSelected { get; set; }

        public Visibility MetaVisibility => Meta.Length != 0 ? Visibility.Visible : Visibility.Collapsed;

        public string Id { get; init; } = "";

        public string Name { get; init; } = "";

        public string Meta { get; init; } = "";
    }

    /// <summary>How the gate ended, as ShowOver returns it.</summary>
    internal readonly record struct KeyGateOutcome(bool Satisfied, bool DidOnlineRefresh, string EnteredKey);

    internal enum KeyGateExit
    {
        ShutdownDirectly,
        ReturnToCaller
    }

    private enum LeaveAction
    {
        Quit,
        BackToA1
    }
}
