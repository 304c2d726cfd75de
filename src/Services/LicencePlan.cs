using System.Diagnostics;

namespace DralaFen.App.Services;

/// <summary>
/// Which plan a licence rides on. The free trial is not a separate mode of the app: it is a
/// licence like any other, issued under a trial policy, so every trial surface (the title-bar
/// pill, the trial reminder toast, the fifth-input dialog, the locked tile, the gate's "trial
/// has ended" card) asks here, from the policy the licence carries.
/// </summary>
public static class LicencePlan
{
    /// <summary>Trial policies are named for what they are: their ids start with this word.</summary>
    private const string TrialPolicyPrefix = "trial";

    /// <summary>
    /// True when the policy id names a trial policy. A missing policy is never a trial: a
    /// licence that did not say which policy it rides on is treated as paid.
    /// </summary>
    public static bool IsTrialPolicy(string? policyId) =>
        !string.IsNullOrWhiteSpace(policyId)
        && policyId.Trim().StartsWith(TrialPolicyPrefix, StringComparison.OrdinalIgnoreCase);

    /// <summary>True when the verdict's licence is a trial. No verdict yet means no trial.</summary>
    public static bool IsTrial(LicenceVerdict? verdict) => verdict is not null && IsTrialPolicy(verdict.PolicyId);

    /// <summary>"trial (policy trial_7d)", "paid (policy …)" or "unknown (no policy)".</summary>
    public static string DescribePolicy(string? policyId) =>
        string.IsNullOrWhiteSpace(policyId)
            ? "unknown (no policy)"
            : $"{(IsTrialPolicy(policyId) ? "trial" : "paid")} (policy {policyId})";

    /// <summary>The plan, the verdict's state and the licence's own expiry, on one line.</summary>
    public static string Describe(LicenceVerdict? verdict)
    {
        if (verdict is null)
            return "plan=unknown (no verdict yet)";
        var expiry = verdict.LicenceExpiry is { } when
            ? $"expires {when:u} ({verdict.LicenceDaysLeft:0.##} days left)"
            : "no expiry";
        return $"plan={DescribePolicy(verdict.PolicyId)}, state={verdict.State}, {expiry}";
    }

    public static void LogPlan(string via, LicenceVerdict? verdict) =>
        Trace.WriteLine($"[LICENCE-PLAN] {via}: {Describe(verdict)}.");
}
