using System;
using System.Diagnostics;

namespace DralaFen.App.Services;

/// <summary>
/// The one place the product's web URLs are defined: the pricing / trial destination,
/// the crash intake and the update feed.
/// </summary>
internal static class AppUrls
{
    /// <summary>The site root.</summary>
    private const string Domain = "https://www.product-site.example";

    /// <summary>The public pricing anchor.</summary>
    internal const string Pricing = Domain + "/#pricing";

    /// <summary>The trial / buy destination — the pricing section itself.</summary>
    internal const string TrialOrBuy = Pricing;

    /// <summary>Launch-crash report intake.</summary>
    internal const string CrashIntake = "https://api.product-site.example/crash";

    /// <summary>The update feed.</summary>
    internal const string UpdateFeed = "https://updates.product-site.example/";

    /// <summary>
    /// Open <paramref name="url"/> in the default browser via Process.Start + UseShellExecute,
    /// logging the outcome and swallowing any error.
    /// </summary>
    internal static void Open(string url, string via)
    {
        try
        {
            // UseShellExecute is needed on .NET 8 to hand a URL to the default browser; without it
            // Process.Start tries to run the URL as an executable.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            Trace.WriteLine($"[WEBLINK] {via} → opened {url}");
        }
        catch (Exception ex)
        {
            // Errors are logged and swallowed, so a missing browser never reaches the caller's UI
            // thread.
            Trace.WriteLine($"[WEBLINK] {via} → FAILED to open {url}: {ex.GetType().Name}: {ex.Message}");
        }
    }
}
