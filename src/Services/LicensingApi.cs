using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DralaFen.App.Services;

/// <summary>
/// The outcome of one online licence check: what was sent, what came back, and whether the
/// licence file was written.
/// </summary>
public sealed record OnlineLicenceResult
{
    public OnlineLicenceState State { get; init; }
    public bool ValidationSent { get; init; }
    public bool ValidationValid { get; init; }
    public string ValidationCode { get; init; } = "";
    public string? LicenceId { get; init; }
    public DateTimeOffset? LicenceExpiry { get; init; }
    public int? MaxSlots { get; init; }
    public string? PolicyId { get; init; }
    public string ActivationStep { get; init; } = "not needed";
    public string? MachineId { get; init; }
    public long? TtlSeconds { get; init; }
    public string TtlClamp { get; init; } = "";
    public bool CheckedOut { get; init; }
    public bool FileWritten { get; init; }
    public long ElapsedMs { get; init; }
    public string Detail { get; init; } = "";

    /// <summary>
    /// Whether the result was served from the cache or freshly fetched from the network.
    /// Derived from <see cref="FileWritten"/> rather than stored.
    /// </summary>
    public string Source => FileWritten ? "network" : "cache";
}

/// <summary>
/// One review row — an activation as the review screen shows it.
/// </summary>
public sealed record LicenceMachine
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string Fingerprint { get; init; } = "";
    public DateTimeOffset? LastCheckOut { get; init; }
    public DateTimeOffset? Created { get; init; }
    public bool IsThisMachine { get; init; }

    /// <summary>
    /// The recency line under the name. <c>""</c> when there is nothing to say.
    /// </summary>
    public string CheckInWords
    {
        get
        {
            // The last check-out takes precedence over the creation date when both are present.
            if (LastCheckOut is { } out_) return "Last checked in " + WhenWord(out_);
            if (Created is { } added) return "Added " + WhenWord(added);
            return "";
        }
    }

    private static string WhenWord(DateTimeOffset when)
    {
        var local = when.ToLocalTime();
        // Calendar-day difference in local time, not elapsed hours: 23:59 yesterday against 00:01
        // today counts as one day. A future date gives a negative count and falls to the date
        // format.
        var days = (DateTime.Today - local.Date).Days;
        return days switch
        {
            0 => "today",
            1 => "yesterday",
            _ => local.ToString("d MMMM"),
        };
    }
}

/// <summary>
/// What the review screen needs: whether a machine listing was obtained, and the machines in it.
/// </summary>
public sealed record MachineListResult
{
    public bool Reached { get; init; }
    public IReadOnlyList<LicenceMachine> Machines { get; init; } = Array.Empty<LicenceMachine>()
        ;

    /// <summary>The shape every unanswered path returns: an empty list and no claim.</summary>
    public static MachineListResult Unreachable => new() { Reached = false };
}

/// <summary>
/// The app's effective slot cap, and the single place it is allowed to change.
/// </summary>
internal static class LicensedCapacity
{
    /// <summary>
    /// The cap used when the licence reported no readable figure.
    /// </summary>
    public const int DefaultMaxSlots = 8;

    /// <summary>
    /// The upper bound a licensed figure is clamped to.
    /// </summary>
    public const int InterimCeiling = 100;

    /// <summary>
    /// True only when <see cref="EffectiveMaxSlots"/> is the value the licence itself reported,
    /// false when it is the <see cref="DefaultMaxSlots"/> fallback.
    /// </summary>
    public static bool CameFromLicence { get; private set; }

    /// <summary>
    /// The raw, unclamped figure the licence reported. Null until the first
    /// <see cref="RecordLicenceMaxSlots"/> call, and null whenever that call carried no readable figure.
    /// </summary>
    public static int? LicenceReportedMaxSlots { get; private set; }

    /// <summary>
    /// The app's effective slot cap — the CEILING on how many input slots may exist, not how many
    /// of them are filled.
    /// </summary>
    public static int EffectiveMaxSlots { get; private set; } = DefaultMaxSlots;

    /// <summary>
    /// Raised on the calling thread, synchronously, when — and only when — the cap's value
    /// actually changes. Subscribers that touch UI state must marshal themselves.
    /// </summary>
    public static event System.Action? EffectiveMaxSlotsChanged;

    /// <summary>
    /// Records the capacity the licence was issued with, and updates what
    /// <see cref="EffectiveMaxSlots"/> reports.
    /// </summary>
    /// <remarks>
    /// <see cref="EffectiveMaxSlots"/> gets the clamped value, while
    /// <see cref="LicenceReportedMaxSlots"/> keeps the exact one.
    /// </remarks>
    public static void RecordLicenceMaxSlots(int reportedMaxSlots, bool wasReadFromLicence)
    {
        // Captured before any write so RaiseIfChanged can compare against the cap this call
        // started from.
        var previous = EffectiveMaxSlots;

        // The raw figure is kept only when it was read; a fallback figure passed with
        // wasReadFromLicence false is discarded so callers never mistake it for a licensed value.
        LicenceReportedMaxSlots = wasReadFromLicence ? reportedMaxSlots : null;

        if (!wasReadFromLicence)
        {
            // A fallback always resets to DefaultMaxSlots, so a failed read after a licensed 20
            // requests 8; whether the rack accepts that is decided by DecideCapChange.
            EffectiveMaxSlots = DefaultMaxSlots;
            CameFromLicence = false;
            System.Diagnostics.Trace.WriteLine(
                $"[SLOTCAP] Licence reported no readable maxSlots — effective cap is the " +
                $"default {DefaultMaxSlots}. (LicenceVerdict.MaxSlots was {reportedMaxSlots}, " +
                $"which is its own generous fallback, not a licensed figure.)");
        }
        else
        {
            // The clamp keeps the cap between 1 and 100: a reported 0 or negative becomes 1, and
            // 250 becomes 100 while LicenceReportedMaxSlots still holds 250.
            var clamped = Math.Clamp(reportedMaxSlots, 1, InterimCeiling);
            EffectiveMaxSlots = clamped;
            CameFromLicence = true;
            System.Diagnostics.Trace.WriteLine(
                $"[SLOTCAP] Licence reported maxSlots={reportedMaxSlots} → effective cap {clamped}" +
                (clamped == reportedMaxSlots
                    ? "."
                    : $" (CLAMPED to the interim ceiling {InterimCeiling}; the palette work in 5b " +
                      $"must land before the cap can exceed {InterimCeiling}, or every slot past " +
                      $"the eighth is painted the same green as the first)."));
        }

        // Runs for both branches, so the event fires only when the stored cap moved; re-recording
        // the same figure, or a fallback while already at the default, raises nothing.
        RaiseIfChanged(previous);
    }

    /// <summary>
    /// Pure decision for a cap change, kept here so it can be tested without constructing the
    /// view model or disk state.
    ///
    /// <para>
    /// At construction with no occupied slots, any change applies. After construction only an
    /// adopted licence verdict may move the cap; a lowered cap evicts nothing and may leave
    /// surplus occupied slots.
    /// </para>
    /// </summary>
    internal static CapDecision DecideCapChange(
        int currentCap,
        int requestedCap,
        int occupiedSlots,
        bool isFirstApplication,
        bool fromLicence)
    {
        var source = fromLicence ? "licence" : "default";

        // Only the first application with an empty rack may lower the cap; once any slot is
        // occupied, even the first call falls through to the post-construction rules below.
        if (isFirstApplication && occupiedSlots == 0)
        {
            if (requestedCap == currentCap)
            {
                return new CapDecision(
                    false, false,
                    $"Set at construction — no change, MaxSlots stays {currentCap} (source: {source}).");
            }

            return new CapDecision(
                true,
                false,
                $"Set at construction — MaxSlots {currentCap} → {requestedCap} " +
                $"({(requestedCap < currentCap ? "LOWERED, which is permitted here because no slot exists yet" : "raised")}; " +
                $"source: {source}).");
        }

        // After construction, an unchanged cap is a no-op regardless of source, so it is decided
        // before the source test.
        if (requestedCap == currentCap)
        {
            return new CapDecision(
                false, false,
                $"Post-construction no-op — MaxSlots stays {currentCap} (source: {source}, occupied: {occupiedSlots}).");
        }

        // After construction, a default or fallback must never move a live rack in either
        // direction. Only an adopted licence verdict may move the cap.
        if (!fromLicence)
        {
            return new CapDecision(
                false,
                false,
                $"REFUSED a cap change AFTER construction — requested={requestedCap} {(requestedCap > currentCap ? ">" : "<")} current={currentCap}, and it came from a " +
                $"DEFAULT or FALLBACK, not a licence. Only an adopted licence verdict may move the cap " +
                $"on a running session, in EITHER direction: a failed check must never shrink a rack, " +
                $"and must never hand out capacity the licence did not grant. " +
                $"MaxSlots stays {currentCap} (occupied: {occupiedSlots}).");
        }

        // Reached only with fromLicence true and a requested cap different from the current one,
        // so the last return handles a licence-driven lowering.
        if (requestedCap > currentCap)
        {
            return new CapDecision(
                true,
                false,
                $"MaxSlots raised {currentCap} → {requestedCap} after construction, from an adopted " +
                $"LICENCE verdict (occupied: {occupiedSlots}).");
        }

        // Lowering below what is occupied is permitted: nothing is evicted, and the surplus is
        // reported.
        return new CapDecision(
            true,
            occupiedSlots > requestedCap,
            $"MaxSlots LOWERED {currentCap} → {requestedCap} after construction, from an adopted LICENCE " +
            $"verdict (occupied: {occupiedSlots}). Nothing is evicted.");
    }

    private static void RaiseIfChanged(int previous)
    {
        // Comparison is on the effective value only, so a change of CameFromLicence alone, such as
        // default 8 to licensed 8, raises no event.
        if (EffectiveMaxSlots == previous)
        {
            return;
        }

        System.Diagnostics.Trace.WriteLine(
            $"[SLOTCAP] Requested cap {previous} → {EffectiveMaxSlots} " +
            $"(source: {(CameFromLicence ? "licence" : "default")}) — publishing to the rack. " +
            $"⚠️ This is the REQUEST, not the outcome: InputSlotService may refuse it " +
            $"(an unlicensed source may not move a live rack's cap in either direction). " +
            $"The next [SLOTCAP] line is the decision.");

        // Subscribers run synchronously on this thread before RecordLicenceMaxSlots returns.
        EffectiveMaxSlotsChanged?.Invoke();
    }
}

/// <summary>
/// What one cap change would do, decided BEFORE anything is touched (see
/// <see cref="LicensedCapacity.DecideCapChange"/>). Small and side-effect free so it can be
/// tested directly.
/// </summary>
internal readonly record struct CapDecision(bool Apply, bool LeavesSurplus, string Reason);
