using DralaFen.App.Services;
using Xunit;

namespace DralaFen.Tests;

public sealed class LicensedCapacityTests
{
    [Theory]
    // At construction with an empty rack any change applies, a lowering included.
    [InlineData(8, 8, 0, true, false, false, false)]
    [InlineData(20, 8, 0, true, false, true, false)]
    // A first application with slots already occupied follows the running-session rules.
    [InlineData(20, 8, 3, true, false, false, false)]
    // After construction: no change is a no-op, and a default never moves the cap.
    [InlineData(8, 8, 2, false, true, false, false)]
    [InlineData(8, 20, 2, false, false, false, false)]
    // An adopted licence raises, or lowers without evicting and reports any surplus.
    [InlineData(8, 20, 2, false, true, true, false)]
    [InlineData(20, 4, 6, false, true, true, true)]
    [InlineData(20, 4, 4, false, true, true, false)]
    public void CapChangeDecision(int current, int requested, int occupied, bool first, bool fromLicence,
        bool applies, bool leavesSurplus)
    {
        var d = LicensedCapacity.DecideCapChange(current, requested, occupied, first, fromLicence);

        Assert.Equal((applies, leavesSurplus), (d.Apply, d.LeavesSurplus));
    }
}
