using System.Diagnostics;
using System.IO;
using System.Text;
using Microsoft.Win32;

namespace DralaFen.App.Services;

/// <summary>
/// Names the application that currently owns the camera, from Windows' own record.
///
/// <para><b>Why this exists.</b> When another application holds the device open, every
/// open fails, and no amount of re-opening or re-probing can get past it. Telling the
/// user <i>which</i> application holds the camera turns it from "Video unavailable" into
/// the diagnosis.</para>
///
/// <para><b>Why not HKLM.</b> The Windows privacy registry lives under
/// <c>HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\
/// CapabilityAccessManager\ConsentStore\webcam</c>.
/// <c>ConsentStore\microphone</c> holds the same kind of record for the audio side, for
/// reference. A record exists only once Windows has arbitrated access;
/// <c>LastUsedTimeStop == 0</c> marks the application whose use of the device is
/// current, while a non-zero value is a finished use. The database under
/// <c>HKEY_LOCAL_MACHINE</c> is never consulted.</para>
/// </summary>
internal static class CameraConsentService
{
    /// <summary>
    /// Per-user path, deliberately: HKLM would appear to work in testing while the app
    /// is elevated and produce nothing under a normal unelevated launch.
    /// </summary>
    private const string WebcamKey =
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\webcam";

    /// <summary>
    /// The application that currently holds the camera, or <c>null</c> when Windows'
    /// own record does not identify one. Safe to call whenever.
    /// </summary>
    internal static string? FindHolder()
    {
        // The stopwatch spans the whole scan so the logged time includes the registry walk and any
        // process liveness checks.
        var sw = Stopwatch.StartNew();
        try
        {
            // Left null when the main module cannot be read, in which case no record is skipped as
            // this app's own.
            string? self = null;
            // Reading MainModule can throw for access reasons; losing the self-filter is
            // preferable to losing the whole lookup.
            try { self = Process.GetCurrentProcess().MainModule?.FileName; }
            catch { }
            // A missing key means Windows has never arbitrated camera access for this user, so
            // there is nothing to name.
            using var root = Registry.CurrentUser.OpenSubKey(WebcamKey);
            if (root is null)
            {
                Trace.WriteLine("[CAMHOLD] consent store not present");
                return null;
            }

            // Packaged applications live directly under the key; classic Win32
            // applications all live under the single "NonPackaged" subkey.
            var holder = ScanKey(root, self, packaged: true)
                       ?? ScanNonPackaged(root, self);

            Trace.WriteLine($"[CAMHOLD] holder={holder ?? "(none identifiable)"} in {sw.Elapsed.TotalMilliseconds:F2} ms");
            return holder;
        }
        catch (Exception ex)
        {
            // A denied read must never take the caller down with it: the caller is
            // building a message and has nothing better to do than say so.
            Trace.WriteLine($"[CAMHOLD] read failed: {ex.GetType().Name}: {ex.Message}");
            // Null here is the same answer as "no identifiable holder", so callers need only one
            // branch.
            return null;
        }
    }

    /// <summary>
    /// Win32 records sit one level down, under a single NonPackaged key, so they get a second scan
    /// after the packaged ones.
    /// </summary>
    private static string? ScanNonPackaged(RegistryKey root, string? self)
    {
        using var nonPackaged = root.OpenSubKey("NonPackaged");
        return nonPackaged is null ? null : ScanKey(nonPackaged, self, packaged: false);
    }

    /// <summary>
    /// Returns the display name of the first identifiable holder among
    /// <paramref name="parent"/>'s children, or <c>null</c>.
    /// </summary>
    private static string? ScanKey(RegistryKey parent, string? self, bool packaged)
    {
        // Enumeration order is whatever the registry returns, so with several live records the
        // first one met wins.
        foreach (var keyName in parent.GetSubKeyNames())
        {
            // A NonPackaged key among the Win32 records is never a holder in itself.
            if (!packaged && keyName.Equals("NonPackaged", StringComparison.OrdinalIgnoreCase)) continue;

            using var key = parent.OpenSubKey(keyName);
            if (key is null) continue;
            var stop = key.GetValue("LastUsedTimeStop");
            // A missing or non-QWORD value counts as a finished use; only an exact zero stored as
            // a long marks a current holder.
            if (stop is not long lastUsedTimeStop || lastUsedTimeStop != 0) continue;

            // Win32 keys store the path with '#' in place of '\', e.g. C:#app#x.exe becomes
            // C:\app\x.exe.
            var raw = DecodeName(keyName, packaged);

            // Our own process always has LastUsedTimeStop == 0 while a camera is
            // open — it IS the holder by definition, it is just not the answer.
            if (self is not null && raw.Equals(self, StringComparison.OrdinalIgnoreCase))
            {
                // Record name plus why: if the scan ever latches onto US the log must
                // show which record it came from, not just that something was skipped.
                Trace.WriteLine("[CAMHOLD] skipping this app's own entry (it is always a holder while a camera is open)");
                continue;
            }

            // A zero stop time means a use began and may still be live. A crashed
            // process leaves 0 behind for a program that is no longer running, so a
            // Win32 record, whose key carries a real path, is only accepted while
            // that process is actually running.
            if (!packaged && !IsRunning(raw))
            {
                // Packaged records never reach this check, so a stale zero on a packaged app is
                // still reported.
                Trace.WriteLine($"[CAMHOLD] stale zero stop-time for '{raw}' — no such process is running, ignoring");
                continue;
            }

            // Returns on the first qualifying record; any later holders are not examined.
            return Friendly(raw, packaged);
        }

        return null;
    }

    /// <summary>
    /// Whether a Win32 holder record names a process that is actually running. The key
    /// is the application's full path with each backslash spelled <c>#</c>, so the
    /// comparison is case-insensitive and does not need special-casing — Windows
    /// usually stores lower-case paths, but that is a convention, not a guarantee.
    /// </summary>
    private static bool IsRunning(string exePath)
    {
        // Any failure in the liveness check reports the process as running, so a real holder is
        // never hidden by a lookup error.
        try
        {
            var name = Path.GetFileNameWithoutExtension(exePath);
            // Matching by bare name first keeps the candidate set small; the full path is then
            // compared per process.
            foreach (var p in Process.GetProcessesByName(name))
            {
                // Each Process is disposed whether it matched or not, including on the early
                // return.
                using (p)
                {
                    try
                    {
                        if (string.Equals(p.MainModule?.FileName, exePath, StringComparison.OrdinalIgnoreCase))
                            return true;
                    }
                    catch { return true; }   // cannot inspect it — err towards naming it
                }
            }
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[CAMHOLD] liveness check failed: {ex.GetType().Name}");
            return true;                     // err towards naming it
        }
        // Reached only when every same-named process was inspected and none had this exact path.
        return false;
    }

    private static string DecodeName(string keyName, bool packaged)
        => packaged ? keyName : keyName.Replace('#', '\\');

    /// <summary>
    /// A display name for the raw record key: the clean <c>FileDescription</c> for a
    /// Win32 application (Chrome, not <c>chrome.exe</c>), else its own version-info
    /// name, else the file name. For packaged applications, the identity's last
    /// component is the clean product name — Zoom's identity is
    /// <c>ZoomVideo.Zoom_7.4.343.0_x64__eyuh4tsj80ags</c>, of which the user-meaningful
    /// part is <c>Zoom</c>.
    /// </summary>
    private static string Friendly(string raw, bool packaged)
    {
        if (packaged)
        {
            var bare = raw.Split('_')[0];
            var product = bare.Split('.').LastOrDefault() ?? bare;
            return SpaceCamelCase(product);
        }

        try
        {
            var info = FileVersionInfo.GetVersionInfo(raw);
            if (!string.IsNullOrWhiteSpace(info.FileDescription)) return info.FileDescription.Trim();
            if (!string.IsNullOrWhiteSpace(info.ProductName))     return info.ProductName.Trim();
        }
        catch
        {
            // The executable can have vanished between the key being written and us
            // reading it, or version resources can be absent — fall through.
        }
        // The final fallback needs no file access, so a display name is always produced even for a
        // deleted executable.
        return Path.GetFileNameWithoutExtension(raw);
    }

    /// <summary>Splits <c>ChromeApp</c> into <c>Chrome App</c>; leaves <c>Zoom</c> alone.</summary>
    private static string SpaceCamelCase(string s)
    {
        var sb = new StringBuilder();
        for (var i = 0; i < s.Length; i++)
        {
            // A space goes only before an upper-case letter that follows a non-upper one, so runs
            // of capitals such as "HD" stay joined.
            if (i > 0 && char.IsUpper(s[i]) && !char.IsUpper(s[i - 1])) sb.Append(' ');
            sb.Append(s[i]);
        }
        return sb.ToString();
    }
}
