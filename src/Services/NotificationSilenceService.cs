using System.Diagnostics;
using System.Runtime.InteropServices;

namespace DralaFen.App.Services;

/// <summary>
/// Whether Windows would let a notification sound over a show right now, and the way to its
/// notification settings for the operator who wants them silenced.
/// </summary>
internal static class NotificationSilenceService
{
    /// <summary>QUNS_ACCEPTS_NOTIFICATIONS: nothing holds notifications back.</summary>
    private const uint AcceptsNotifications = 5;

    [DllImport("shell32.dll")]
    private static extern int SHQueryUserNotificationState(out uint state);

    /// <summary>
    /// Loud when Windows accepts notifications; Quiet for every state that holds them back
    /// (quiet time, presentation mode, a full-screen app, a locked screen); Unknown when the
    /// state cannot be read. <paramref name="raw"/> is the shell's own value, 0 on failure.
    /// </summary>
    public static QuietHoursState ReadQuietHoursState(out uint raw)
    {
        raw = 0;
        try
        {
            if (SHQueryUserNotificationState(out raw) != 0)
                return QuietHoursState.Unknown;
            return raw == AcceptsNotifications ? QuietHoursState.Loud : QuietHoursState.Quiet;
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[NOTIF] Notification state unreadable: {ex.GetType().Name}: {ex.Message}");
            return QuietHoursState.Unknown;
        }
    }

    /// <summary>Opens Windows' notification settings. Nothing is changed by the app itself.</summary>
    public static void OpenNotificationSettings()
    {
        const string uri = "ms-settings:notifications";
        try
        {
            Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });
            Trace.WriteLine($"[NOTIF] Opened '{uri}' from the notification toast.");
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[NOTIF] FAILED to open '{uri}': {ex.GetType().Name}: {ex.Message}");
        }
    }
}
