/*
 * Keeps a marker file in the app data directory that records that a licence seat was refused.
 * Record writes it, IsSet checks whether it exists and Clear deletes it. Every file error is
 * traced and swallowed rather than thrown. A failed existence check reads as not refused, and a
 * failed write leaves no marker.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
namespace DralaFen.App.Services
{
    internal static class SeatRefusalMarker
    {
        private const string MarkerFileName = "seat-refused.marker";
        private const string StampFormat = "yyyy-MM-dd HH:mm:ss";
        public static string MarkerPath => Path.Combine(AppSettingsService.DataDirectory, MarkerFileName);
        public static bool IsSet
        {
            get
            {
                try
                {
                    // Any exception here gives false, so a marker that cannot be checked counts as
                    // not refused.
                    return File.Exists(MarkerPath);
                }
                catch (Exception ex)
                {
                    Trace.WriteLine($"[SEAT] Marker existence check threw and was swallowed: "
                        + $"{ex.GetType().Name}: {ex.Message}. Treated as NOT refused.");
                    return false;
                }
            }
        }
        public static void Record(string? licenceId, string? validationCode)
        {
            try
            {
                // WriteAllText needs the directory to exist, and CreateDirectory does nothing when
                // it already does.
                Directory.CreateDirectory(AppSettingsService.DataDirectory);
                // The invariant culture keeps the stamp's digits and separators the same whatever
                // the user's locale is. A null licence or validation code is written as "(none)".
                var line = $"{DateTimeOffset.Now.ToString(StampFormat, CultureInfo.InvariantCulture)} | "
                    + $"licence={licenceId ?? "(none)"} | validate={validationCode ?? "(none)"}";
                // WriteAllText replaces any earlier content, so the marker only ever holds the
                // latest refusal.
                File.WriteAllText(MarkerPath, line);
                Trace.WriteLine("[SEAT] 🔒 Refusal recorded — the next launch will gate on B4. " + line);
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"[SEAT] Recording the refusal threw and was swallowed: "
                    + $"{ex.GetType().Name}: {ex.Message}. The next launch will NOT gate.");
            }
        }
        public static void Clear(string via)
        {
            try
            {
                // Returning early keeps the "cleared" trace line for a marker that was really
                // there.
                if (!File.Exists(MarkerPath))
                    return;
                File.Delete(MarkerPath);
                Trace.WriteLine("[SEAT] ✅ Refusal marker cleared (" + via + ") — this machine is on the licence again.");
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"[SEAT] Clearing the marker threw and was swallowed: "
                    + $"{ex.GetType().Name}: {ex.Message}. The next launch may gate once more.");
            }
        }
    }
}
