using System.Diagnostics;
using Microsoft.Win32;

namespace DralaFen.App.Services;

/// <summary>
/// The two facts a support reply needs about where the app runs: the app's version and the
/// Windows edition. Nothing that identifies the machine or its user.
/// </summary>
public static class EnvironmentInfo
{
    private const string CurrentVersionKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";

    /// <summary>Windows 11 kept the "Windows 10" product name; its builds start here.</summary>
    private const int FirstWindows11Build = 22000;

    public static string AppVersion => BuildInfo.Version;

    /// <summary>"Windows 11 Pro 23H2 (build 22631)", or the runtime's OS description when the
    /// registry cannot be read.</summary>
    public static string WindowsEdition { get; } = ReadWindowsEdition();

    private static string ReadWindowsEdition()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(CurrentVersionKey);
            var product = key?.GetValue("ProductName") as string;
            if (string.IsNullOrWhiteSpace(product))
                return System.Runtime.InteropServices.RuntimeInformation.OSDescription;

            var buildText = key!.GetValue("CurrentBuildNumber") as string;
            if (int.TryParse(buildText, out var build) && build >= FirstWindows11Build)
                product = product.Replace("Windows 10", "Windows 11", StringComparison.Ordinal);
            var display = key.GetValue("DisplayVersion") as string;
            return product
                + (string.IsNullOrWhiteSpace(display) ? "" : " " + display)
                + (string.IsNullOrWhiteSpace(buildText) ? "" : $" (build {buildText})");
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[ENV] Windows edition unreadable: {ex.GetType().Name}: {ex.Message}");
            return System.Runtime.InteropServices.RuntimeInformation.OSDescription;
        }
    }
}
