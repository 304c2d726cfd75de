namespace DralaFen.App.Models;

/// <summary>What an input slot holds. None is an empty slot; Unknown is a file the app can't show.</summary>
public enum InputType
{
    None,
    Unknown,
    Video,
    Image,
    Audio,
    ImageFolder,
    FolderVideo,
    Pdf,
    PowerPoint,
    Presentation,
    WebView,
    Url,
    YouTube,
    Camera,
    SolidColour,
}

/// <summary>The kind of file a skipped input was.</summary>
public enum InputKind
{
    Pptx,
}

/// <summary>How a slot's content sits in its frame; InputSettingsDialog casts its combo index to it.</summary>
public enum SlotFitMode
{
    Fit,
    Fill,
    Stretch,
    Centre,
}

public enum TimerMode
{
    Countdown,
    CountUp,
}

public enum SwitchTransitionStyle
{
    None,
    Fade,
    Random,
}

public enum CameraBackend
{
    DirectShow,
}

/// <summary>Why a camera slot shows no picture; None when it is working.</summary>
public enum CameraFailure
{
    None,
    NotConnected,
    InUseByAnotherApp,
    BlockedByWindows,
    HardwareLimit,
    AudioDeviceLost,
}

public enum WallpaperFitMode
{
    Fill,
    Fit,
    Stretch,
    Tile,
    Centre,
}

/// <summary>The launch gate's states; the second names stand for the states they mean.</summary>
public enum KeyGateState
{
    A1NoKey,
    A2KeyEntered,
    A3Checking,
    A4KeyNotRecognised,
    A5NoInternet,
    A6ServiceUnavailable,
    B1TrialEnded,
    B2LicenceExpired,
    B3LicenceCancelled,
    B4SeatsInUse,
    C2OfflineTooLong,
    C3ClockWrong,

    A1Empty = A1NoKey,
    A2ReadyToCheck = A2KeyEntered,
    A2LicenceNone = A2KeyEntered,
    A3LicenceInvalid = A4KeyNotRecognised,
    A4LicenceExpired = B2LicenceExpired,
    A5ServiceUnreachable = A5NoInternet,
    A7SeatsInUse = B4SeatsInUse,
}

/// <summary>How the gate's key field looks; None hides the field.</summary>
public enum KeyGateFieldMode
{
    None,
    Placeholder,
    Neutral,
    Valid,
    Invalid,
    ReadOnly,
}

public enum KeyGateTopRegion
{
    AccentBar,
    Banner,
}

public enum KeyGateBannerPalette
{
    Grey,
    Amber,
    Red,
    Blue,
}
