using DralaFen.App.Services;
using Xunit;

namespace DralaFen.App
{
    // The two members of the WPF App class that BugReportService reads; the test project has no WPF.
    internal static class App
    {
        public static string CrashLogPath => AppSettingsService.CrashLogPath;
        public static LicenceVerdict? StartupLicenceVerdict => null;
    }
}

namespace DralaFen.Tests
{
    public sealed class BugReportTests
    {
        [Fact]
        public void ScrubLog_KeepsTheHostButDropsPathAndQuery()
        {
            var scrubbed = BugReportService.ScrubLog(
                "GET https://api.example.com/v1/keys/SECRET1 then https://api.example.com?key=SECRET2 done");

            Assert.Equal("GET https://api.example.com/[redacted] then https://api.example.com/[redacted] done", scrubbed);
        }
    }
}
