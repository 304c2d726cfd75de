using DralaFen.App.Services;
using Xunit;

namespace DralaFen.Tests;

/// <summary>
/// The licence rules that run without WPF: the key's written form, the trial plan, the refusal
/// markers, the seat list's wording and the slot cap a licence sets.
/// </summary>
[Collection("AppDataDir")]
public class LicenceTests
{
    [Fact]
    public void KeyFormat_MessyInputBecomesOneCanonicalKey()
    {
        const string typed = " abcdef 123456-7890ab_cdef01:234567v3 ";

        Assert.Equal("ABCDEF-123456-7890AB-CDEF01-234567-V3", LicenceKeyFormat.Canonical(typed));
        // The canonical form is the box's full length, and re-formatting it changes nothing.
        Assert.Equal(37, LicenceKeyFormat.Canonical(typed).Length);
        Assert.Equal(LicenceKeyFormat.Canonical(typed), LicenceKeyFormat.Canonical(LicenceKeyFormat.Canonical(typed)));
        Assert.True(LicenceKeyFormat.IsComplete(typed));
        Assert.False(LicenceKeyFormat.IsComplete("ABCDEF-123456-7890AB-CDEF01-234567-V"));
    }

    [Fact]
    public void KeyFormat_CaretFollowsTheKeyCharactersAcrossInsertedDashes()
    {
        // Typing the seventh character makes the formatter insert a dash before it; the caret
        // belongs after that character, not after the dash alone.
        const string formatted = "ABCDEF-1";

        Assert.Equal(8, LicenceKeyFormat.CaretAfter(formatted, 7));
        Assert.Equal(6, LicenceKeyFormat.CaretAfter(formatted, 6));
        Assert.Equal(0, LicenceKeyFormat.CaretAfter(formatted, 0));
        Assert.Equal(formatted.Length, LicenceKeyFormat.CaretAfter(formatted, 40));
    }

    [Fact]
    public void Plan_TrialIsDecidedByThePolicyTheLicenceRidesOn()
    {
        Assert.True(LicencePlan.IsTrial(new LicenceVerdict { State = LicenceState.Valid, PolicyId = "trial_7d" }));
        Assert.False(LicencePlan.IsTrial(new LicenceVerdict { State = LicenceState.Valid, PolicyId = "std_365d" }));
        // No policy on record, or no verdict yet, is never a trial.
        Assert.False(LicencePlan.IsTrial(new LicenceVerdict { State = LicenceState.Valid }));
        Assert.False(LicencePlan.IsTrial(null));
        // The gate reads the online answer's policy the same way.
        Assert.True(LicencePlan.IsTrialPolicy("Trial_30d"));
    }

    [Fact]
    public void RefusalMarkers_RecordEachAnswerAndClearTogether()
    {
        LicenceRefusalMarker.ClearAll("test start");

        LicenceRefusalMarker.RecordSuspended("lic-1");
        Assert.True(LicenceRefusalMarker.SuspendedIsSet);
        Assert.False(LicenceRefusalMarker.NotFoundIsSet);
        Assert.Contains("licence=lic-1", File.ReadAllText(LicenceRefusalMarker.SuspendedPath));

        LicenceRefusalMarker.RecordNotFound(null);
        Assert.True(LicenceRefusalMarker.NotFoundIsSet);

        LicenceRefusalMarker.ClearAll("a check returned Valid");
        Assert.False(LicenceRefusalMarker.SuspendedIsSet);
        Assert.False(LicenceRefusalMarker.NotFoundIsSet);
    }

    [Fact]
    public void SeatList_CheckInWordsPreferTheLastCheckOut()
    {
        var now = DateTimeOffset.Now;
        var older = new DateTimeOffset(now.Year, now.Month, now.Day, 12, 0, 0, now.Offset).AddDays(-40);

        Assert.Equal("Last checked in today",
            new LicenceMachine { LastCheckOut = now, Created = now.AddDays(-1) }.CheckInWords);
        Assert.Equal("Added yesterday", new LicenceMachine { Created = now.AddDays(-1) }.CheckInWords);
        Assert.Equal("Last checked in " + older.ToLocalTime().ToString("d MMMM"),
            new LicenceMachine { LastCheckOut = older }.CheckInWords);
        Assert.Equal("", new LicenceMachine().CheckInWords);
    }

    [Fact]
    public void SlotCap_LicensedFigureIsClampedAndAFallbackResetsToTheDefault()
    {
        var changes = 0;
        void Count() => changes++;
        LicensedCapacity.EffectiveMaxSlotsChanged += Count;
        try
        {
            LicensedCapacity.RecordLicenceMaxSlots(250, wasReadFromLicence: true);
            Assert.Equal(LicensedCapacity.InterimCeiling, LicensedCapacity.EffectiveMaxSlots);
            Assert.Equal(250, LicensedCapacity.LicenceReportedMaxSlots);
            Assert.True(LicensedCapacity.CameFromLicence);

            var atCeiling = changes;
            LicensedCapacity.RecordLicenceMaxSlots(0, wasReadFromLicence: true);
            Assert.Equal(1, LicensedCapacity.EffectiveMaxSlots);
            Assert.Equal(atCeiling + 1, changes);

            // A verdict's own fallback figure is never taken as licensed.
            LicensedCapacity.RecordLicenceMaxSlots(LicenceVerdict.MaxSlotsFallback, wasReadFromLicence: false);
            Assert.Equal(LicensedCapacity.DefaultMaxSlots, LicensedCapacity.EffectiveMaxSlots);
            Assert.Null(LicensedCapacity.LicenceReportedMaxSlots);
            Assert.False(LicensedCapacity.CameFromLicence);

            // Recording the same cap again moves nothing and tells nobody.
            var before = changes;
            LicensedCapacity.RecordLicenceMaxSlots(LicenceVerdict.MaxSlotsFallback, wasReadFromLicence: false);
            Assert.Equal(before, changes);
        }
        finally
        {
            LicensedCapacity.EffectiveMaxSlotsChanged -= Count;
        }
    }
}
