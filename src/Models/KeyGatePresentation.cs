using System.Windows;

namespace DralaFen.App.Models;

/// <summary>
/// The data-driven view of one of the gate states.
///
/// The launch gate is ONE layout with parts that show or hide per state:
///   A1 no key — heading, sub-text, accent bar, a disabled "Start" and
///      "Get a key or start a free trial". Empty field.
///   A2 valid key — the same layout, valid-length key entered, Start enabled.
///   A3 checking — as A2 with "Checking…" and a read-only field.
///   A4 key not recognised — the key shown as invalid, with a warning.
///   A5 no internet — a quiet grey note; Start stays enabled.
///   A6 service unavailable — an amber note; Start stays enabled.
///   B1 trial has ended — an amber banner; Start arms once a valid key is typed.
///   B2 licence expired — an amber banner, a filled key, Renew / Check again.
///   B3 licence cancelled — the same buttons but a RED banner.
///   B4 seats all in use — a blue banner and the device list, with Start
///      swapped to "Sign that computer out and use this one".
///   C2 offline for 30 days — a grey banner and one button ("Try again").
///   C3 the computer's clock is wrong — a red banner, "Open date settings"
///      and "Try again".
/// </summary>
public sealed record KeyGatePresentation
{
    /// <summary>
    /// The gate's fixed height. Only states that grow with their content
    /// (B4) go past it.
    /// </summary>
    public const double FixedHeight = 364;

    /// <summary>Which state this is.</summary>
    public required KeyGateState State { get; init; }

    /// <summary>Stable test/script id - A1..A6, B1..B4, C2, C3.</summary>
    public required string Id { get; init; }

    /// <summary>
    /// A short human-readable label for the state, separate from the stable Id; tests and scripts
    /// should match on Id instead.
    /// </summary>
    public required string DisplayName { get; init; }

    /// <summary>
    /// What sits above the body: an accent bar, or a colour-coded banner.
    /// </summary>
    public required KeyGateTopRegion TopRegion { get; init; }

    /// <summary>Which banner palette - set whenever <see cref="TopRegion"/> is Banner.</summary>
    public KeyGateBannerPalette Banner { get; init; }

    /// <summary>
    /// Icon name and text for the banner; both stay null whenever TopRegion is the accent bar.
    /// </summary>
    public string? BannerIcon { get; init; }

    public string? BannerText { get; init; }

    public required string Heading { get; init; }

    public required string Subtext { get; init; }

    /// <summary>Gap after the heading: 26 normally; 18 in B4, 22 in C2 and C3.</summary>
    public required double SubtextGap { get; init; }

    /// <summary>What the key field shows in this state.</summary>
    public KeyGateFieldMode Field { get; init; }

    /// <summary>
    /// Space below the key field. Every state shown here keeps the default of 14.
    /// </summary>
    public double FieldGap { get; init; } = 14;

    /// <summary>The note under the field.</summary>
    public string? MessageIcon { get; init; }

    /// <summary>
    /// MessageIcon, MessageText and MessageColour are set together in A4, A5 and A6 and are all
    /// null in every other state.
    /// </summary>
    public string? MessageText { get; init; }

    public string? MessageColour { get; init; }

    /// <summary>B4 only: the device list appears under the field.</summary>
    public bool ShowDeviceRegion { get; init; }

    /// <summary>
    /// B2 shows its sub-text only once the key has been filled in.
    /// </summary>
    public bool SubtextRequiresFilledKey { get; init; }

    /// <summary>
    /// The block may grow past <see cref="FixedHeight"/> to fit its content
    /// (B4's device list).
    /// </summary>
    public bool GrowsWithContent { get; init; }

    /// <summary>
    /// Whether a valid key arms the otherwise disabled primary button (B1).
    /// </summary>
    public bool ArmsPrimaryOnValidKey { get; init; }

    /// <summary>
    /// Always present. In B4 it carries the swap to "Sign that computer out and use this one", and
    /// in C2 it is the only button.
    /// </summary>
    public required KeyGateButton LeftButton { get; init; }

    /// <summary>Absent on A1-A6, B1, B4 and C2.</summary>
    public KeyGateButton? RightButton { get; init; }

    /// <summary>
    /// Null in B2, B3, C2 and C3, so the layout must cope with no link row.
    /// </summary>
    public KeyGateLink? Link { get; init; }

    /// <summary>
    /// Body padding: 36/22/36/30 for every top region except the default one,
    /// which uses 36/24/36/32.
    /// </summary>
    public Thickness BodyPadding => TopRegion != default
        ? new Thickness(36, 22, 36, 30)
        : new Thickness(36, 24, 36, 32);

    /// <summary>
    /// Every gate state, in the table's order.
    /// </summary>
    public static readonly KeyGateState[] AllStates =
    {
        KeyGateState.A1NoKey, KeyGateState.A2KeyEntered, KeyGateState.A3Checking,
        KeyGateState.A4KeyNotRecognised, KeyGateState.A5NoInternet,
        KeyGateState.A6ServiceUnavailable, KeyGateState.B1TrialEnded,
        KeyGateState.B2LicenceExpired, KeyGateState.B3LicenceCancelled,
        KeyGateState.B4SeatsInUse, KeyGateState.C2OfflineTooLong,
        KeyGateState.C3ClockWrong,
    };

    /// <summary>Shown on the primary button while checking (state A3).</summary>
    public const string CheckingLabel = "Checking…";

    /// <summary>The usual gap after the heading.</summary>
    private const double SubGapBeforeMessage = 26;

    /// <summary>
    /// Shared by A1 to A6 and B1, so editing these changes all seven states at once.
    /// </summary>
    private const string AHead = "Enter your key to begin";
    private const string ASub = "Enter your licence key below.";
    private const string ALink = "Get a key or start a free trial";
    /// <summary>
    /// The trial link and the buy link currently point to the same page but stay as separate
    /// constants, so either can move on its own.
    /// </summary>
    private const string ALinkUrl = "https://shop.example/#pricing";
    private const string BuyUrl = "https://shop.example/#pricing";

    /// <summary>The shared icon/colour pair for the single-line reaffirm note.</summary>
    private const string ReaffirmIcon = "AlertCircle";
    /// <summary>
    /// The same grey as the A5 note. ReaffirmedMessage uses this constant but writes the icon name
    /// inline, so changing ReaffirmIcon alone has no effect there.
    /// </summary>
    private const string ReaffirmColour = "#c0c0c5";

    /// <summary>
    /// The single-line reaffirm note, prefixed "We checked just now —", for the
    /// states that have one (B2, B3, B4, C2, C3); null for every other state.
    /// </summary>
    public static (string Icon, string Text, string Colour)? ReaffirmedMessage(
        KeyGateState state) => state switch
    {
        KeyGateState.B2LicenceExpired =>
            ("AlertCircle",
             "We checked just now — this licence still hasn't been renewed.",
             ReaffirmColour),
        KeyGateState.B3LicenceCancelled =>
            ("AlertCircle",
             "We checked just now — this licence is still cancelled.",
             ReaffirmColour),
        KeyGateState.B4SeatsInUse =>
            ("AlertCircle",
             "We checked just now — all your seats are still in use.",
             ReaffirmColour),
        KeyGateState.C2OfflineTooLong =>
            ("AlertCircle",
             "We checked just now — we still couldn't reach the licence server.",
             ReaffirmColour),
        KeyGateState.C3ClockWrong =>
            ("AlertCircle",
             "We checked just now — this computer's clock is still wrong.",
             ReaffirmColour),
        _ => null,
    };

    /// <summary>
    /// Builds the presentation for a state; unknown states fall back to A1.
    /// </summary>
    public static KeyGatePresentation Describe(KeyGateState state, int seatCount = 3)
    {
        // Each state builds a fresh record. Only B4 reads seatCount, so it is ignored for every
        // other state.
        return state switch
        {
            KeyGateState.A1NoKey => new KeyGatePresentation
            {
                State = state, Id = "A1", DisplayName = "no key",
                TopRegion = KeyGateTopRegion.AccentBar, Heading = AHead, Subtext = ASub,
                SubtextGap = SubGapBeforeMessage, Field = KeyGateFieldMode.Placeholder,
                LeftButton = new("Start", IsPrimary: true, IsEnabled: false),
                Link = new(ALink, ALinkUrl)
            },
            KeyGateState.A2KeyEntered => new KeyGatePresentation
            {
                State = state, Id = "A2", DisplayName = "valid length typed",
                TopRegion = KeyGateTopRegion.AccentBar, Heading = AHead, Subtext = ASub,
                SubtextGap = SubGapBeforeMessage, Field = KeyGateFieldMode.Valid,
                LeftButton = new("Start", IsPrimary: true, IsEnabled: true),
                Link = new(ALink, ALinkUrl)
            },
            KeyGateState.A3Checking => new KeyGatePresentation
            {
                State = state, Id = "A3", DisplayName = "checking",
                TopRegion = KeyGateTopRegion.AccentBar, Heading = AHead, Subtext = ASub,
                SubtextGap = SubGapBeforeMessage, Field = KeyGateFieldMode.ReadOnly,
                LeftButton = new(CheckingLabel, IsPrimary: true, IsEnabled: false,
                                 ShowSpinner: true),
                Link = new(ALink, ALinkUrl)
            },
            KeyGateState.A4KeyNotRecognised => new KeyGatePresentation
            {
                State = state, Id = "A4", DisplayName = "key not recognised",
                TopRegion = KeyGateTopRegion.AccentBar, Heading = AHead, Subtext = ASub,
                SubtextGap = SubGapBeforeMessage, Field = KeyGateFieldMode.Invalid,
                MessageIcon = "AlertCircle", MessageColour = "#ff6b6b",
                MessageText = "That key doesn't look right. Check it and try again.",
                LeftButton = new("Start", IsPrimary: true, IsEnabled: true),
                Link = new(ALink, ALinkUrl)
            },
            KeyGateState.A5NoInternet => new KeyGatePresentation
            {
                State = state, Id = "A5", DisplayName = "no internet",
                TopRegion = KeyGateTopRegion.AccentBar, Heading = AHead, Subtext = ASub,
                SubtextGap = SubGapBeforeMessage, Field = KeyGateFieldMode.Neutral,
                MessageIcon = "WifiOff", MessageColour = "#c0c0c5",
                MessageText = "No internet. Turn on wi-fi and try again.",
                LeftButton = new("Start", IsPrimary: true, IsEnabled: true),
                Link = new(ALink, ALinkUrl)
            },
            KeyGateState.A6ServiceUnavailable => new KeyGatePresentation
            {
                State = state, Id = "A6", DisplayName = "service unavailable",
                TopRegion = KeyGateTopRegion.AccentBar, Heading = AHead, Subtext = ASub,
                SubtextGap = SubGapBeforeMessage, Field = KeyGateFieldMode.Neutral,
                MessageIcon = "AlertTriangle", MessageColour = "#f5c542",
                MessageText = "We're having trouble right now. Try again in a few minutes.",
                LeftButton = new("Start", IsPrimary: true, IsEnabled: true),
                Link = new(ALink, ALinkUrl)
            },
            KeyGateState.B1TrialEnded => new KeyGatePresentation
            {
                State = state, Id = "B1", DisplayName = "free trial ended",
                TopRegion = KeyGateTopRegion.Banner,
                Banner = KeyGateBannerPalette.Amber,
                BannerIcon = "Clock", BannerText = "Your free trial has ended",
                Heading = AHead, Subtext = ASub,
                SubtextGap = SubGapBeforeMessage, Field = KeyGateFieldMode.Placeholder,
                LeftButton = new("Start", IsPrimary: true, IsEnabled: false),
                ArmsPrimaryOnValidKey = true,
                Link = new("See pricing and buy a licence", BuyUrl)
            },
            KeyGateState.B2LicenceExpired => new KeyGatePresentation
            {
                State = state, Id = "B2", DisplayName = "licence run out",
                TopRegion = KeyGateTopRegion.Banner,
                Banner = KeyGateBannerPalette.Amber,
                BannerIcon = "AlertTriangle", BannerText = "Your licence has run out",
                Heading = "Renew to keep going",
                Subtext = "We've filled in your key below.",
                SubtextGap = SubGapBeforeMessage, SubtextRequiresFilledKey = true,
                Field = KeyGateFieldMode.Valid,
                LeftButton = new("Renew", IsPrimary: false, IsEnabled: true),
                RightButton = new("Check again", IsPrimary: true, IsEnabled: true)
            },
            KeyGateState.B3LicenceCancelled => new KeyGatePresentation
            {
                State = state, Id = "B3", DisplayName = "licence cancelled",
                TopRegion = KeyGateTopRegion.Banner,
                Banner = KeyGateBannerPalette.Red,
                BannerIcon = "Lock", BannerText = "This licence has been cancelled",
                Heading = "This licence is no longer active",
                Subtext = "Check your billing, then press Check again.",
                SubtextGap = SubGapBeforeMessage,
                Field = KeyGateFieldMode.Valid,
                LeftButton = new("Manage billing", IsPrimary: false, IsEnabled: true),
                RightButton = new("Check again", IsPrimary: true, IsEnabled: true)
            },
            KeyGateState.B4SeatsInUse => new KeyGatePresentation
            {
                State = state, Id = "B4", DisplayName = "seats all in use",
                TopRegion = KeyGateTopRegion.Banner,
                Banner = KeyGateBannerPalette.Blue,
                BannerIcon = "Devices", BannerText = "All your seats are in use",
                Heading = "Choose a computer to sign out",
                Subtext = $"Your key works on {seatCount} computer"
                         + $"{(seatCount == 1 ? "" : "s")} at a time. "
                         + "Sign one out to use this one instead.",
                SubtextGap = 18, ShowDeviceRegion = true, GrowsWithContent = true,
                LeftButton = new("Sign that computer out and use this one",
                                 IsPrimary: true, IsEnabled: true),
                Link = new("Buy another key", BuyUrl)
            },
            KeyGateState.C2OfflineTooLong => new KeyGatePresentation
            {
                State = state, Id = "C2", DisplayName = "30 days offline",
                TopRegion = KeyGateTopRegion.Banner,
                Banner = KeyGateBannerPalette.Grey,
                BannerIcon = "WifiOff", BannerText = "Can't check your licence",
                Heading = "Turn on wi-fi to continue",
                Subtext = "DralaFen hasn't been online for 30 days and needs to check your"
                       + " licence. Turn on wi-fi, then press Try again.",
                SubtextGap = 22,
                LeftButton = new("Try again", IsPrimary: true, IsEnabled: true)
            },
            KeyGateState.C3ClockWrong => new KeyGatePresentation
            {
                State = state, Id = "C3", DisplayName = "system clock wrong",
                TopRegion = KeyGateTopRegion.Banner,
                Banner = KeyGateBannerPalette.Red,
                BannerIcon = "ClockAlert", BannerText = "Your date and time look wrong",
                Heading = "Check your date and time",
                Subtext = "Your computer's clock is wrong, so we can't check your licence."
                       + " Fix the date and time in Windows, then press Try again.",
                SubtextGap = 22,
                LeftButton = new("Open date settings", IsPrimary: true, IsEnabled: true),
                RightButton = new("Try again", IsPrimary: false, IsEnabled: true)
            },
            _ => Describe(KeyGateState.A1NoKey, seatCount)
        };
    }
}
