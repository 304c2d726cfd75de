using System;

namespace DralaFen.App.Services;

/// <summary>What a licence evaluation concluded.</summary>
public sealed record LicenceVerdict
{
    /// <summary>The default concurrent-slot cap. Deliberately high.</summary>
    public const int MaxSlotsFallback = 100;

    /// <summary>The licence state.</summary>
    public LicenceState State { get; init; }

    /// <summary>The expiry embedded in the file.</summary>
    public DateTimeOffset? FileExpiry { get; init; }

    /// <summary>The expiry of the licence itself.</summary>
    public DateTimeOffset? LicenceExpiry { get; init; }

    /// <summary>
    /// Days until the file expiry, kept alongside FileExpiry; null where that expiry is absent.
    /// </summary>
    public double? FileDaysLeft { get; init; }
    /// <summary>
    /// Days until the licence expiry, kept alongside LicenceExpiry. Fractional, so a value such as
    /// 0.5 means half a day remains; null where that expiry is absent.
    /// </summary>
    public double? LicenceDaysLeft { get; init; }

    /// <summary>Concurrent-slot cap to enforce. Defaults to <see cref="MaxSlotsFallback"/>.</summary>
    public int MaxSlots { get; init; } = MaxSlotsFallback;

    /// <summary>True when the slot cap was read rather than left at its default.</summary>
    public bool MaxSlotsWasRead { get; init; }

    /// <summary>Plain-English reason behind the verdict.</summary>
    public string Detail { get; init; } = "";

    /// <summary>Per-installation fingerprint.</summary>
    public string? MachineId { get; init; }

    /// <summary>Machine cap taken from the licence.</summary>
    public int? MaxMachines { get; init; }

    /// <summary>Machines this licence is already activated on.</summary>
    public int? MachinesInUse { get; init; }

    /// <summary>Protection policy id.</summary>
    public string? PolicyId { get; init; }

    /// <summary>Whether the licence is marked auto-renewing.</summary>
    public bool AutoRenew { get; init; }
}
