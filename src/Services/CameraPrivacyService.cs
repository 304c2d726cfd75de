using System.Diagnostics;
using Microsoft.Win32;

namespace DralaFen.App.Services;

/// <summary>
/// Windows camera-access privacy policy.
///
/// Desktop apps are blocked from the camera when
/// HKLM\…\CapabilityAccessManager\ConsentStore\webcam Value = Deny, or when the
/// per-user key (or its NonPackaged subkey) Value = Deny. A missing/Allow
/// value = allowed.
/// </summary>
internal static class CameraPrivacyService
{
    private const string WebcamKey =
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\webcam";

    /// <summary>
    /// Starts at a sentinel that no computed reason can equal, so the first call always logs,
    /// including the allowed case where reason is null.
    /// </summary>
    private static string? _lastReason = "unset"; // logs only on transitions (poll-friendly)

    /// <summary>True when Windows blocks DESKTOP apps (and therefore us) from the camera.</summary>
    private static bool DeniedIn(RegistryKey hive, bool checkNonPackaged)
    {
        using var key = hive.OpenSubKey(WebcamKey);
        // A missing key counts as not denied, so absent settings mean allowed.
        if (key is null) return false;
        if (key.GetValue("Value") is string v && v.Equals("Deny", StringComparison.OrdinalIgnoreCase))
            return true;
        // HKLM is checked without the NonPackaged subkey; only the per-user key consults it.
        if (!checkNonPackaged) return false;
        using var np = key.OpenSubKey("NonPackaged");
        return np?.GetValue("Value") is string nv
               && nv.Equals("Deny", StringComparison.OrdinalIgnoreCase);
    }

    internal static bool DesktopAppsAllowed()
    {
        try
        {
            // Per-machine policy overrides per-user.
            var reason = DeniedIn(Registry.LocalMachine, checkNonPackaged: false)
                ? "HKLM camera access = Deny"
                : DeniedIn(Registry.CurrentUser, checkNonPackaged: true)
                    ? "HKCU camera access (or desktop apps) = Deny"
                    : null;
            // Logs only when the outcome changes, so repeated polling with an unchanged result
            // writes nothing.
            if (reason != _lastReason)
            {
                _lastReason = reason;
                Trace.WriteLine(reason is null
                    ? "[CAMBLOCK] camera access allowed"
                    : "[CAMBLOCK] " + reason);
            }
            return reason is null;
        }
        catch (Exception ex)
        {
            Trace.WriteLine("[CAMBLOCK] privacy read failed (" + ex.GetType().Name + ") — assuming ALLOWED");
            // Any read failure returns true here and leaves _lastReason untouched, so the next
            // successful read logs only if it differs from the last one.
            return true; // never fail hard on the diagnostic path
        }
    }

    /// <summary>Opens Settings ▸ Privacy ▸ Camera (the toggle that fixes a denial).</summary>
    internal static void OpenSettingsPage()
    {
        try
        {
            // UseShellExecute must be true for the ms-settings URI to be handed to the shell.
            Process.Start(new ProcessStartInfo("ms-settings:privacy-webcam") { UseShellExecute = true });
            Trace.WriteLine("[CAMBLOCK] opened ms-settings:privacy-webcam");
        }
        catch (Exception ex)
        {
            Trace.WriteLine("[CAMBLOCK] could not open the settings page: " + ex.GetType().Name + ": " + ex.Message);
        }
    }
}
