using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
namespace DralaFen.App.Services
{
    /// <summary>
    /// Records that Keygen answered SUSPENDED or NOT_FOUND for this machine's licence, as one
    /// marker file per answer in the data directory, so the refusal outlives a restart and the
    /// next launch gates even while the lease on disk is still valid. The sibling of
    /// <see cref="SeatRefusalMarker"/>; every operation logs and swallows its own failures.
    /// </summary>
    internal static class LicenceRefusalMarker
    {
        private const string SuspendedFileName = "licence-suspended.marker";
        private const string NotFoundFileName = "licence-not-found.marker";
        private const string StampFormat = "yyyy-MM-dd HH:mm:ss";
        public static string SuspendedPath => Path.Combine(AppSettingsService.DataDirectory, SuspendedFileName);
        public static string NotFoundPath => Path.Combine(AppSettingsService.DataDirectory, NotFoundFileName);

        public static bool SuspendedIsSet => IsSet(SuspendedPath, "suspended");
        public static bool NotFoundIsSet => IsSet(NotFoundPath, "not-found");

        public static void RecordSuspended(string? licenceId) => Record(SuspendedPath, "SUSPENDED", licenceId, "B3");
        public static void RecordNotFound(string? licenceId) => Record(NotFoundPath, "NOT FOUND", licenceId, "A2");

        /// <summary>Clears both markers; only a real removal is logged.</summary>
        public static void ClearAll(string via)
        {
            Clear(SuspendedPath, "suspended", via);
            Clear(NotFoundPath, "not-found", via);
        }

        private static bool IsSet(string path, string what)
        {
            try
            {
                return File.Exists(path);
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"[LICENCE] {what} marker existence check threw and was swallowed: "
                    + $"{ex.GetType().Name}: {ex.Message}. Treated as NOT refused.");
                return false;
            }
        }

        private static void Record(string path, string answer, string? licenceId, string gateCard)
        {
            try
            {
                // The data directory may not exist yet on a first run.
                Directory.CreateDirectory(AppSettingsService.DataDirectory);
                var line = $"{DateTimeOffset.Now.ToString(StampFormat, CultureInfo.InvariantCulture)} | "
                    + $"licence={licenceId ?? "(none)"} | validate={answer}";
                // WriteAllText overwrites, so only the latest answer of this kind is kept.
                File.WriteAllText(path, line);
                Trace.WriteLine($"[LICENCE] 🔒 Licence {answer} recorded — the next launch will gate on {gateCard}. " + line);
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"[LICENCE] Recording the {answer} answer threw and was swallowed: "
                    + $"{ex.GetType().Name}: {ex.Message}. The next launch will NOT gate on it.");
            }
        }

        private static void Clear(string path, string what, string via)
        {
            try
            {
                if (!File.Exists(path))
                    return;
                File.Delete(path);
                Trace.WriteLine($"[LICENCE] ✅ Licence {what} marker cleared ({via}).");
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"[LICENCE] Clearing the {what} marker threw and was swallowed: "
                    + $"{ex.GetType().Name}: {ex.Message}. The next launch may gate once more.");
            }
        }
    }
}
