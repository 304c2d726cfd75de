using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace DralaFen.App.Services;

/// <summary>
/// Decides whether to raise the "crashes since last run" prompt.
///
/// <para><b>When the record cannot be read, say nothing.</b> A read failure, a missing log, and no
/// timestamp parsed all mean <i>no prompt</i> — never a guess.</para>
/// </summary>
internal static class CrashPromptService
{
    // Sibling of the crash log, not inside it: a marker line in the log could be trimmed away with
    // the oldest entries. A separate file cannot be trimmed away.
    private const string MarkerFileName = "crashes-handled.marker";

    /// <summary>Shared shape of both files' timestamps: "yyyy-MM-dd HH:mm:ss.fff".</summary>
    private const string StampFormat = "yyyy-MM-dd HH:mm:ss.fff";
    /// <summary>
    /// This is the length of StampFormat, 4+1+2+1+2+1+2+1+2+1+2+1+3 = 23 characters.
    /// </summary>
    private const int StampLength = 23;

    public static string MarkerPath => Path.Combine(AppSettingsService.DataDirectory, MarkerFileName);

    /// <summary>
    /// True iff the log holds a fatal entry newer than the acknowledgement marker.
    /// </summary>
    public static bool HasUnhandledCrashes()
    {
        try
        {
            DateTime? newestFatal = NewestFatalStamp();
            if (newestFatal is null) return false; // no log, or no fatal entry — nothing to announce
            DateTime? acked = ReadMarker();
            // A missing or unreadable marker means nothing has been answered yet, so any fatal
            // entry prompts. Equal stamps do not prompt.
            return acked is null || newestFatal > acked;
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[CRASHPROMPT] HasUnhandledCrashes threw and was swallowed: {ex.GetType().Name}: {ex.Message}. Treated as none — no prompt.");
            return false;
        }
    }

    /// <summary>
    /// Stamps the marker at the newest fatal entry: everything up to and including the latest crash
    /// is now answered for. The marker is the newest <c>[FATAL]</c> entry in
    /// <see cref="CrashLogService.FilePath"/> — never a bare "now" (which would swallow crashes that
    /// landed between the check and the answer) and never the newest line of any tag.
    /// </summary>
    public static void MarkAllHandled()
    {
        try
        {
            DateTime? newestFatal = NewestFatalStamp();
            if (newestFatal is null) return; // no log or no fatal entry — nothing to record

            Directory.CreateDirectory(AppSettingsService.DataDirectory);
            // The marker uses the same invariant format as the log, so ReadMarker's exact parse
            // accepts it.
            File.WriteAllText(MarkerPath, newestFatal.Value.ToString(StampFormat, CultureInfo.InvariantCulture));
            Trace.WriteLine($"[CRASHPROMPT] Marker written — crashes handled through {newestFatal.Value.ToString(StampFormat, CultureInfo.InvariantCulture)}.");
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[CRASHPROMPT] MarkAllHandled threw and was swallowed: {ex.GetType().Name}: {ex.Message}. The prompt may re-ask next launch.");
        }
    }

    /// <summary>Newest <c>[FATAL]</c>-prefixed entry in the crash log, or null if there is none.
    /// A <c>[VELOPACK]</c> entry has a different tag and cannot match.</summary>
    private static DateTime? NewestFatalStamp()
    {
        if (!File.Exists(CrashLogService.FilePath)) return null;

        DateTime? newest = null;
        // The entry line begins with the tag and then one space before the stamp; the identity
        // line before each entry has no tag and is skipped.
        string tag = CrashLogService.FatalTag + " "; // trailing space: never a prefix lookalike
        // FileShare.ReadWrite lets the crash writer keep appending while this read is open.
        using var fs = new FileStream(CrashLogService.FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var reader = new StreamReader(fs);
        string? line;
        while ((line = reader.ReadLine()) is not null)
        {
            if (!line.StartsWith(tag, StringComparison.Ordinal)) continue;
            // Too short to hold a stamp after the tag, so it is skipped rather than sliced out of
            // range.
            if (line.Length < tag.Length + StampLength) continue;
            if (!DateTime.TryParseExact(line.AsSpan(tag.Length, StampLength),
                    StampFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime stamp)) continue;
            // Stamps are compared rather than taking the last line, so entries written out of time
            // order still give the true newest.
            if (newest is null || stamp > newest) newest = stamp;
        }
        return newest;
    }

    private static DateTime? ReadMarker()
    {
        if (!File.Exists(MarkerPath)) return null;
        string text = File.ReadAllText(MarkerPath).Trim();
        return DateTime.TryParseExact(text, StampFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime stamp)
            ? stamp
            : null; // junk marker reads as "none"
    }
}
