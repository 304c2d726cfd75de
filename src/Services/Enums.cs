namespace DralaFen.App.Services;

/// <summary>
/// The licensing service's answer. NoSource is 0: a result with no state set means no
/// answer was had, never Valid.
/// </summary>
public enum OnlineLicenceState
{
    NoSource,
    Valid,
    Refused,
    NetworkUnavailable,
    SeatLimitReached,
    LicenceSuspended,
    KeyNotFound,
    LicenceExpired,
    NotActivated,
    QuotaExhausted,
    RateLimited,
    LeaseWriteFailed,
}

/// <summary>The machine file's verdict. A verdict with no state set is NoKey, never Valid.</summary>
public enum LicenceState
{
    NoKey,
    NoFile,
    FileUnreadable,
    SignatureInvalid,
    DecryptFailed,
    ClockInvalid,
    LicenceExpired,
    LicenceSuspended,
    LeaseExpired,
    Valid,
}

/// <summary>How the displays are arranged.</summary>
public enum DisplayTopology
{
    Unknown,
    Single,
    Extend,
    Clone,
}

/// <summary>Why the output window could not go on.</summary>
public enum DisplayActivationRefusal
{
    None,
    NoSecondaryDisplay,
    CloneActive,
}

/// <summary>Where a file stands: on disk, in the cloud only, or gone.</summary>
public enum FileState
{
    Local,
    OnlineOnly,
    Missing,
}

/// <summary>Windows' notification state: Loud when toasts may sound.</summary>
public enum QuietHoursState
{
    Unknown,
    Loud,
    Quiet,
}
