using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;

namespace DralaFen.App.Services;

/// <summary>Sends bug reports to the collection endpoint, queuing them
/// on this computer if the upload can't be made.</summary>
public static class BugReportService
{
    private const string ReportsFolderName = "BugReports";

    /// <summary>Most queued bug-report zips kept on this computer. A
    /// user may generate reports for days with no internet; without
    /// this the only trim was the removal that follows a SUCCESSFUL
    /// send (a failed send keeps its zip), so the folder could grow
    /// without limit.</summary>
    private const int MaxQueuedReports = 25;

    /// <summary>Tail of the session log attached per bug report. The
    /// log file itself is never trimmed or rewritten; only the bytes
    /// packed into the zip are capped.</summary>
    private const long SessionLogTailBytes = 4L * 1024 * 1024;

    /// <summary>Ceiling on the user's description, in UTF-8 bytes,
    /// applied at pack time (<see cref="BuildZip"/>).</summary>
    private const int MaxDescriptionBytes = 64 * 1024;

    /// <summary>0 → 1 once the queue drain has been started for this
    /// process, so <see cref="StartQueueDrain"/> runs the drain at most
    /// once.</summary>
    private static int _drainStarted;

    private const string Uuid = "[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}";

    internal static void ConfigureEndpoint(string endpoint)
    {
        _endpoint = endpoint ?? "";
        Trace.WriteLine($"[BUGREPORT] Endpoint configured: '{_endpoint}'.");
    }

    private static string SessionLogPath =>
        Path.Combine(Path.GetTempPath(), "dralafen-debug.log");

    /// <summary>Where queued bug-report zips live now: inside the data
    /// directory (<see cref="AppSettingsService.DataDirectory"/>),
    /// i.e. <c>%LOCALAPPDATA%\DralaFen\BugReports</c> — no longer a
    /// folder in the user's Documents.</summary>
    private static string ReportsDirectory =>
        Path.Combine(AppSettingsService.DataDirectory, ReportsFolderName);

    /// <summary>The PRE-move queue path —
    /// <c>%USERPROFILE%\Documents\DralaFen\BugReports</c>. Queued
    /// zips written by older builds live here until the one-shot migration
    /// moves them; after that this folder is normally gone. Never used
    /// to write new reports.</summary>
    private static string LegacyReportsDirectory =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "DralaFen", ReportsFolderName);

    /// <summary>Packs the bug-report zip and attempts to POST it to the
    /// configured endpoint. A 2xx is <see cref="Outcome.Sent"/>; any
    /// failure — no endpoint set, a network error, the 30-second
    /// timeout, a non-2xx — saves the same zip into the queue folder
    /// instead. Either way it never throws: the caller only toasts.</summary>
    public static async Task<Result> SubmitAsync(string description)
    {
        var zip = BuildZip(description);

        if (!string.IsNullOrWhiteSpace(_endpoint))
        {
            try
            {
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
                // CancellationToken.None leaves the 30-second HttpClient timeout as the only
                // limit; a timeout surfaces as an exception and falls through to the local save.
                var (success, statusCode) = await PostZipAsync(http, _endpoint, zip, CancellationToken.None)
                    .ConfigureAwait(false);
                if (success)
                {
                    Trace.WriteLine("[BUGREPORT] Uploaded successfully");
                    return new Result(Outcome.Sent, "Bug report sent — thank you", null);
                }
                Trace.WriteLine($"[BUGREPORT] Upload failed: HTTP {statusCode} — saving locally");
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"[BUGREPORT] Upload threw {ex.GetType().Name}: {ex.Message} — saving locally");
            }
        }
        else
            Trace.WriteLine("[BUGREPORT] No endpoint configured — saving locally");

        // Reached after a failed upload, a thrown upload, or no endpoint; the same zip bytes built
        // once above are queued, so nothing is packed twice.
        return await SaveLocallyAsync(zip).ConfigureAwait(false);
    }

    /// <summary>One POST of a bug-report zip. Returns the success flag
    /// PLUS the status code for the log line. Shared by the direct-send
    /// path and the queue drain so both use the same wire shape. Throws
    /// on network/timeout — each caller decides what a throw means.</summary>
    private static async Task<(bool Success, int StatusCode)> PostZipAsync(
        HttpClient http, string endpoint, byte[] zip, CancellationToken ct)
    {
        using var content = new ByteArrayContent(zip);
        content.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
        var response = await http.PostAsync(endpoint, content, ct)
            .ConfigureAwait(false);
        return (response.IsSuccessStatusCode, (int)response.StatusCode);
    }

    /// <summary>Queues a zip on this computer and reports the real
    /// result. A queue-folder failure returns a distinct toast and
    /// still never throws — the caller toasts, it does not handle
    /// exceptions.</summary>
    private static async Task<Result> SaveLocallyAsync(byte[] zip)
    {
        try
        {
            Directory.CreateDirectory(ReportsDirectory);
            var file = NextQueueFilePath();
            await WriteBytesAtomicAsync(file, zip).ConfigureAwait(false);
            Trace.WriteLine($"[BUGREPORT] Saved to '{file}'");
            // Trimming runs after the write, so the report just saved is counted and, being
            // newest, is never among those deleted.
            TrimQueueToCap();
            return new Result(Outcome.SavedLocally, "Couldn't reach the server — the report was saved on this computer", file);
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[BUGREPORT] Local save failed: {ex.GetType().Name}: {ex.Message}");
            // The outcome is still SavedLocally even though nothing was saved; only the message
            // and the null path tell the caller the save failed.
            return new Result(Outcome.SavedLocally, "Couldn't save the bug report — check disk space and permissions", null);
        }
    }

    /// <summary>A collision-free queue filename, millisecond-granular
    /// with a bounded counter suffix. Two reports saved in the same
    /// second must not overwrite each other (the old one-second
    /// <c>bugreport-yyyyMMdd-HHmmss.zip</c> did exactly that).</summary>
    private static string NextQueueFilePath()
    {
        var now = DateTime.Now;
        // Each retry shifts the stamp by one millisecond, so a taken name yields the next free
        // millisecond, at most 999 ms later; the name then sorts just after its neighbour and
        // queue order by name still follows save order.
        for (var n = 0; n < 1000; n++)
        {
            var name = $"bugreport-{now.AddMilliseconds(n):yyyyMMdd-HHmmssfff}.zip";
            var path = Path.Combine(ReportsDirectory, name);
            if (!File.Exists(path))
                return path;
        }
        // A thousand collisions in one millisecond — fall back to the
        // bare name and let File.Move overwrite; a sane clock never
        // gets here.
        return Path.Combine(ReportsDirectory, $"bugreport-{now:yyyyMMdd-HHmmssfff}.zip");
    }

    /// <summary>Write the whole buffer to a temp sibling, flush it to
    /// disk, then move it over the destination (which atomically
    /// overwrites an existing file). A failure or a mid-save crash
    /// leaves any partial content only at the temp path, so the
    /// destination is always either absent or COMPLETE — never a
    /// truncated <c>.zip</c> that would waste an intact session log
    /// on a failed upload.</summary>
    private static async Task WriteBytesAtomicAsync(string path, byte[] bytes)
    {
        var tmp = path + ".partial";
        try
        {
            using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                await fs.WriteAsync(bytes).ConfigureAwait(false);
                await fs.FlushAsync().ConfigureAwait(false);
                // FlushAsync only empties the managed buffer into the OS; Flush(true) also asks
                // the OS to write it to the disk before the rename makes the file visible under
                // its final name.
                fs.Flush(flushToDisk: true);
            }
            // Move with overwrite replaces an existing destination, so the fallback name in
            // NextQueueFilePath can replace a queued zip rather than fail.
            File.Move(tmp, path, overwrite: true);
        }
        catch
        {
            // The original exception is rethrown after cleanup, so SaveLocallyAsync still reports
            // the failed save even when the temp file cannot be removed.
            try { if (File.Exists(tmp)) File.Delete(tmp); } catch { /* cleanup is best-effort */ }
            throw;
        }
    }

    /// <summary>Keep at most <see cref="MaxQueuedReports"/> zips by
    /// timestamped name (deleting the OLDEST by timestamp so a fresh
    /// report is NEVER the casualty). Best-effort: a failed delete
    /// stops the trim and is logged; the cap is soft, the local-save
    /// already happened.</summary>
    private static void TrimQueueToCap()
    {
        try
        {
            // Timestamped names sort oldest-first ALPHABETICALLY.
            var files = Directory.GetFiles(ReportsDirectory, "bugreport-*.zip");
            if (files.Length <= MaxQueuedReports)
                return;
            // Ordinal sort is oldest-first only because every name has the same fixed-width
            // yyyyMMdd-HHmmssfff layout after the same prefix.
            Array.Sort(files, StringComparer.OrdinalIgnoreCase);
            // Deletes exactly files.Length - MaxQueuedReports entries; with 30 files and the cap
            // of 25 the five oldest go. A throw in the middle leaves the rest for the next save.
            for (var i = 0; i < files.Length - MaxQueuedReports; i++)
            {
                File.Delete(files[i]);
                Trace.WriteLine($"[BUGREPORT] Queue over cap ({files.Length}/{MaxQueuedReports}) — " +
                                $"dropped oldest '{Path.GetFileName(files[i])}'.");
            }
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[BUGREPORT] Queue trim failed and was swallowed: {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>One-shot move of queued zips that older builds wrote to
    /// <c>Documents\DralaFen\BugReports</c> into the new data
    /// directory. Best-effort and conservative: a FILE already
    /// sitting at the destination name is skipped (left at source),
    /// source I/O failures are logged and left behind, and afterwards
    /// only the now-empty legacy folders are removed. Never deletes a zip.</summary>
    internal static void MigrateLegacyReports()
    {
        try
        {
            var legacyDir = LegacyReportsDirectory;
            if (!Directory.Exists(legacyDir))
                return;

            var sources = Directory.GetFiles(legacyDir);
            if (sources.Length == 0)
            {
                TryRemoveIfEmpty(legacyDir);
                // The parent Documents\DralaFen folder is only removed when empty, so other
                // files the app kept there survive.
                TryRemoveIfEmpty(Path.GetDirectoryName(legacyDir)!); // now-empty Documents\DralaFen
                return;
            }

            Trace.WriteLine($"[BUGREPORT] Legacy reports found in '{legacyDir}' ({sources.Length}) — " +
                            $"moving to '{ReportsDirectory}'.");
            Directory.CreateDirectory(ReportsDirectory);

            var moved = 0;
            var left = 0;
            foreach (var src in sources)
            {
                var dest = Path.Combine(ReportsDirectory, Path.GetFileName(src));
                try
                {
                    // Never overwrite. A file of the same name is either a
                    // zip the new build has already queued (send it once,
                    // there — do not ship it twice) or something else
                    // entirely; either way it is NOT ours to delete.
                    if (File.Exists(dest))
                    {
                        left++;
                        Trace.WriteLine($"[BUGREPORT]   kept '{Path.GetFileName(src)}' — a file of that " +
                                        "name is already in the new folder. Not overwritten, not deleted.");
                        continue;
                    }

                    File.Move(src, dest);
                    moved++;
                }
                catch (Exception ex)
                {
                    left++;
                    Trace.WriteLine($"[BUGREPORT]   FAILED to move '{Path.GetFileName(src)}': " +
                                    $"{ex.GetType().Name}: {ex.Message}. Source left in place.");
                }
            }

            Trace.WriteLine($"[BUGREPORT] Legacy move complete — {moved} moved, {left} left behind.");

            // Only EMPTY folders are removed; anything still holding a
            // file is left in place.
            TryRemoveIfEmpty(legacyDir);
            TryRemoveIfEmpty(Path.GetDirectoryName(legacyDir)!);
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[BUGREPORT] Legacy report migration aborted: {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>Removes <paramref name="dir"/> only if it EXISTS and is
    /// EMPTY. Attributes are cleared first: an EMPTIED OneDrive
    /// "Files On-Demand" placeholder can be left marked ReadOnly, and
    /// <see cref="Directory.Delete(string)"/> refuses a ReadOnly
    /// directory (<c>UnauthorizedAccessException</c>). Any failure is
    /// caught and logged here.</summary>
    private static void TryRemoveIfEmpty(string dir)
    {
        try
        {
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
                return;

            // GetFileSystemEntries counts subfolders as well as files, so a folder holding only an
            // empty subfolder is also left.
            if (Directory.GetFileSystemEntries(dir).Length != 0)
            {
                Trace.WriteLine($"[BUGREPORT]   '{dir}' is not empty — left in place.");
                return;
            }

            // Clear ONLY ReadOnly and keep the directory's own other bits —
            // assigning the attribute wholesale would wipe the hidden /
            // system flags the platform put there.
            var info = new DirectoryInfo(dir);
            // A bitwise test and clear change only the ReadOnly bit, keeping hidden and system
            // flags as they were.
            if ((info.Attributes & FileAttributes.ReadOnly) != 0)
            {
                info.Attributes &= ~FileAttributes.ReadOnly;
                Trace.WriteLine($"[BUGREPORT]   cleared ReadOnly on empty '{dir}' (OneDrive placeholder).");
            }

            Directory.Delete(dir);
            Trace.WriteLine($"[BUGREPORT]   removed empty folder '{dir}'.");
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[BUGREPORT]   could not remove '{dir}': {ex.GetType().Name}: {ex.Message}");
        }
    }

    private static byte[] BuildZip(string description)
    {
        // Identity is read once per report, so the same name and id are scrubbed from both logs
        // and report.txt.
        var identity = MachineIdentity.Current();
        using var ms = new MemoryStream();

        // ZipArchive disposed BEFORE the MemoryStream is read so all
        // central-directory / entry-data bytes are flushed in first —
        // returning `ms.ToArray()` from inside the `using` would
        // capture a buffer the ZipArchive had only just finished
        // writing through, with the end-of-central-directory record
        // potentially still pending. The close-then-read is the fix.
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
        {
            // Both logs are attached as scrubbed, tail-capped copies;
            // report.txt is scrubbed the same way before it is written.
            AddScrubbedFile(zip, SessionLogPath, "session-log.txt", identity, tailBytes: SessionLogTailBytes);
            AddScrubbedFile(zip, App.CrashLogPath, "crash-log.txt", identity, tailBytes: 5L * 1024 * 1024);

            var report = new StringBuilder();
            report.AppendLine("DralaFen Bug Report");
            report.AppendLine($"Timestamp:   {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            report.AppendLine($"App version: {EnvironmentInfo.AppVersion}");
            report.AppendLine($"Windows:     {EnvironmentInfo.WindowsEdition}");
            report.AppendLine();
            report.AppendLine("Description:");
            report.AppendLine(CapDescription(description));

            var entry = zip.CreateEntry("report.txt");
            using var writer = new StreamWriter(entry.Open(), new UTF8Encoding(false));
            // ScrubLog runs before the identity scrub; a machine name inside a URL path or file
            // stem is already redacted by then.
            writer.Write(identity.Scrub(ScrubLog(report.ToString())));
        }

        return ms.ToArray();
    }

    /// <summary>Keeps the description inside
    /// <see cref="MaxDescriptionBytes"/>, appending an explicit
    /// <c>[… truncated]</c> marker rather than silently dropping
    /// words. The cut starts at a quarter of the cap in characters,
    /// which always fits (a character is at most four bytes); the
    /// loop then extends by whole characters only while the measured
    /// UTF-8 size still fits.</summary>
    private static string CapDescription(string description)
    {
        // The marker text is built from the cap, so 64 * 1024 prints as "64 KiB"; a cap that is
        // not a whole number of KiB would print rounded down.
        var marker = $"[… truncated at the {MaxDescriptionBytes / 1024} KiB report cap]";
        if (string.IsNullOrWhiteSpace(description))
            return "(none)";

        var trimmed = description.Trim();
        if (Encoding.UTF8.GetByteCount(trimmed) <= MaxDescriptionBytes)
            return trimmed;

        // A quarter of the cap in characters is always within the byte cap, since one UTF-16 char
        // never encodes to more than three bytes and a surrogate pair to four. With the 64 KiB cap
        // that is 16384 chars, the start point before the loop grows the cut.
        var take = Math.Min(trimmed.Length, MaxDescriptionBytes / 4);
        // Each step measures the prefix one char longer; stopping at the first prefix that would
        // exceed the cap keeps the result within MaxDescriptionBytes, not counting the marker and
        // newline appended after it.
        while (take < trimmed.Length &&
               Encoding.UTF8.GetByteCount(trimmed.AsSpan(0, take + 1)) <= MaxDescriptionBytes)
            take++;

        Trace.WriteLine($"[BUGREPORT] Description capped: {Encoding.UTF8.GetByteCount(trimmed)} bytes → " +
                        $"{take} chars ({MaxDescriptionBytes / 1024} KiB cap).");
        // Substring can end between the two halves of a surrogate pair when the next char would
        // not fit; the encoder then writes a replacement character for the lone half.
        return trimmed.Substring(0, take) + Environment.NewLine + marker;
    }

    /// <summary>
    /// Appends a file to the zip with URLs, OS user paths, file names
    /// and this machine's name and id scrubbed from the content.
    /// </summary>
    /// <param name="tailBytes">
    /// Attach at most this many trailing bytes of the file, sliced at a
    /// line boundary; the file on disk is NEVER trimmed or rewritten.
    /// </param>
    private static void AddScrubbedFile(ZipArchive zip, string sourcePath, string entryName,
                                         MachineIdentity identity, long tailBytes)
    {
        try
        {
            if (!File.Exists(sourcePath)) return;

            // Opened with FileShare.ReadWrite so a log that is still being
            // written can be read; an oversized file is read from its tail only.
            string content;
            using (var fs = new FileStream(sourcePath, FileMode.Open, FileAccess.Read,
                                             FileShare.ReadWrite))
            {
                var total = fs.Length;
                if (total > tailBytes)
                {
                    // Seek straight to the last <tailBytes> bytes — bounded
                    // no matter how large the file has grown. Drop
                    // whatever lead-in line the seek may have cut in half,
                    // so the attached tail opens on a whole line.
                    fs.Seek(-tailBytes, SeekOrigin.End);
                    // The buffer is always exactly tailBytes long because the seek landed that far
                    // before the end; a file that grows between the length check and the read only
                    // shifts which bytes are read, not how many.
                    var tail = new byte[tailBytes];
                    fs.ReadExactly(tail);
                    // The seek can land inside a multi-byte UTF-8 sequence; the decoder turns
                    // those bytes into replacement characters, and they are dropped along with the
                    // cut first line.
                    var text = Encoding.UTF8.GetString(tail);
                    var newline = text.IndexOf('\n');
                    // With no newline in the tail, or a newline only as the last character, the
                    // whole tail is kept rather than returning an empty entry.
                    content = (newline >= 0 && newline + 1 < text.Length)
                        ? text[(newline + 1)..]
                        : text;
                    Trace.WriteLine($"[BUGREPORT] '{entryName}' tail-capped: {total} bytes on disk → " +
                                    $"{Encoding.UTF8.GetByteCount(content)} bytes attached " +
                                    $"({tailBytes / 1024 / 1024} MiB cap, oldest lines dropped). " +
                                    "The file on disk is UNCHANGED.");
                }
                else
                {
                    using var reader = new StreamReader(fs);
                    content = reader.ReadToEnd();
                }
            }

            if (content.Length == 0) return;

            var entry = zip.CreateEntry(entryName);
            using var writer = new StreamWriter(entry.Open(), new UTF8Encoding(false));
            writer.Write(identity.Scrub(ScrubLog(content)));
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[BUGREPORT] Could not attach '{sourcePath}': {ex.Message}");
        }
    }

    /// <summary>Applied to the session log, the crash log, and
    /// report.txt at bug-report time. URLs keep scheme and host but
    /// lose their path; OS user paths lose the user segment; file
    /// names lose their stem but keep the extension.</summary>
    public static string ScrubLog(string content)
    {
        content = UrlRegex.Replace(content, m =>
        {
            var value = m.Value;
            // The regex always contains "://", so schemeEnd lands on the first host character; a
            // URL with no slash, query or fragment after the host is returned unchanged.
            var schemeEnd = value.IndexOf("://", StringComparison.Ordinal) + 3;
            var pathStart = value.IndexOfAny(['/', '?', '#'], schemeEnd);
            return pathStart < 0 ? value : value[..pathStart] + "/[redacted]";
        });
        // Only the segment right after X:\Users\ is replaced; "C:\Users\name\file.txt" keeps the
        // drive and Users prefix and becomes "C:\Users\[user]\[redacted].txt" after the file-name
        // pass.
        content = UserRegex.Replace(content, "$1[user]");
        content = FileNameRegex.Replace(content, "$1[redacted].$3");
        return content;
    }

    /// <summary>Delay before the queue drain starts. The environment
    /// variable <c>DRALAFEN_BUGREPORT_DRAIN_DELAY_SECONDS</c> overrides
    /// it for testing; an invalid value is ignored.</summary>
    private static TimeSpan ResolveDrainStartDelay()
    {
        var raw = Environment.GetEnvironmentVariable("DRALAFEN_BUGREPORT_DRAIN_DELAY_SECONDS");
        if (string.IsNullOrWhiteSpace(raw))
            return DrainStartDelay;

        // Zero is accepted and starts the drain at once; negatives and non-integers fall back to
        // the two-minute default.
        if (!int.TryParse(raw, out var seconds) || seconds < 0)
        {
            Trace.WriteLine($"[BUGREPORT] 🔬 DRALAFEN_BUGREPORT_DRAIN_DELAY_SECONDS='{raw}' is not a " +
                            $"non-negative integer — ignored, drain stays at {DrainStartDelay.TotalMinutes:0} min.");
            return DrainStartDelay;
        }

        Trace.WriteLine($"[BUGREPORT] 🔬 TEST SWITCH ACTIVE: drain starts in {seconds}s instead of " +
                        $"{DrainStartDelay.TotalMinutes:0} min. The 31 s send spacing is UNCHANGED.");
        return TimeSpan.FromSeconds(seconds);
    }

    /// <summary>Starts the background queue drain, at most once per
    /// process.</summary>
    internal static void StartQueueDrain()
    {
        // Exchange returns the old value, so only the first caller sees 0 and starts the task;
        // later calls in the same process return at once.
        if (Interlocked.Exchange(ref _drainStarted, 1) != 0)
        {
            Trace.WriteLine("[BUGREPORT] Drain already started this process — ignored.");
            return;
        }
        _ = Task.Run(DrainQueueAsync);
    }

    /// <summary>Sends queued zips oldest-first, spaced by
    /// <see cref="SendSpacing"/>. A zip is deleted only after a 2xx; a
    /// locked zip is skipped and kept; a network error or non-2xx stops
    /// the drain and keeps every remaining zip. Never throws.</summary>
    private static async Task DrainQueueAsync()
    {
        try
        {
            // The delay runs before the endpoint check, so an endpoint configured during the first
            // minutes after startup is still picked up.
            await Task.Delay(ResolveDrainStartDelay()).ConfigureAwait(false);

            if (string.IsNullOrWhiteSpace(_endpoint))
            {
                Trace.WriteLine("[BUGREPORT] Drain skipped — no endpoint configured.");
                return;
            }
            if (!Directory.Exists(ReportsDirectory))
            {
                Trace.WriteLine("[BUGREPORT] Drain skipped — no queue folder.");
                return;
            }

            var queued = Directory.GetFiles(ReportsDirectory, "bugreport-*.zip");
            if (queued.Length == 0)
            {
                Trace.WriteLine("[BUGREPORT] Drain: queue empty, nothing to send.");
                return;
            }

            Array.Sort(queued, StringComparer.OrdinalIgnoreCase);
            Trace.WriteLine($"[BUGREPORT] Drain starting — {queued.Length} queued, oldest first, " +
                            $"{SendSpacing.TotalSeconds:0}s between sends.");

            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            var sent = 0;
            var skipped = 0;
            for (var i = 0; i < queued.Length; i++)
            {
                var path = queued[i];
                // Spacing is applied only once something has been sent, so skipped locked zips at
                // the front cost no delay and the first send goes out at once.
                if (sent > 0)
                    await Task.Delay(SendSpacing).ConfigureAwait(false);

                byte[] zip;
                try
                {
                    // FileShare.Read fails with IOException while another handle has the zip open
                    // for writing, such as a save still in progress; that case is skipped rather
                    // than ending the drain.
                    using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                    zip = new byte[fs.Length];
                    // The length read at open is used as the buffer size; ReadExactlyAsync throws
                    // EndOfStreamException, an IOException, if the file is shorter, which also
                    // counts as a skip.
                    await fs.ReadExactlyAsync(zip).ConfigureAwait(false);
                }
                catch (IOException ex)
                {
                    skipped++;
                    Trace.WriteLine($"[BUGREPORT] Drain: '{Path.GetFileName(path)}' is locked " +
                                    $"({ex.GetType().Name}: {ex.Message}) — SKIPPED, kept, will retry next launch.");
                    continue;
                }

                bool success;
                int statusCode;
                try
                {
                    (success, statusCode) = await PostZipAsync(http, _endpoint, zip, CancellationToken.None)
                        .ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    Trace.WriteLine($"[BUGREPORT] Drain STOPPED at '{Path.GetFileName(path)}': " +
                                    $"{ex.GetType().Name}: {ex.Message}. {queued.Length - i} zip(s) kept — " +
                                    "nothing was deleted.");
                    // Remaining zips, including the current one, are counted as queued.Length - i
                    // and left on disk for a later launch.
                    return;
                }

                if (!success)
                {
                    Trace.WriteLine($"[BUGREPORT] Drain STOPPED at '{Path.GetFileName(path)}': HTTP {statusCode}. " +
                                    $"{queued.Length - i} zip(s) KEPT — a non-2xx never deletes.");
                    return;
                }

                sent++;
                try
                {
                    // Deletion follows the 2xx only; if it fails, the zip stays queued and the
                    // server receives it again on a later drain.
                    File.Delete(path);
                    Trace.WriteLine($"[BUGREPORT] Drain: sent and removed '{Path.GetFileName(path)}' (HTTP {statusCode}).");
                }
                catch (Exception ex)
                {
                    Trace.WriteLine($"[BUGREPORT] Drain: '{Path.GetFileName(path)}' was ACCEPTED (HTTP {statusCode}) " +
                                    $"but could not be deleted: {ex.GetType().Name}: {ex.Message}. It will be re-sent.");
                }
            }

            Trace.WriteLine($"[BUGREPORT] Drain complete — {sent} sent, {skipped} skipped (locked), " +
                            "0 kept for failure.");
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[BUGREPORT] Drain threw and was swallowed: {ex.GetType().Name}: {ex.Message}.");
        }
    }

    private static string _endpoint = "";

    // URL scrub: keeps scheme+host (and port) and replaces any path
    // with /[redacted], so a key carried in the path or query never
    // leaves the machine while the destination host stays visible.
    private static readonly Regex UrlRegex = new(
        @"(?i)\b[a-z][a-z0-9+.\-]*://[^/?#\s""'<>]+(?:[/?#][^\s""'<>]*)?",
        RegexOptions.Compiled);

    private static readonly Regex UserRegex = new(
        @"(?i)([a-z]:\\users\\)([^\\/\r\n\t""'<>|:*?]+)",
        RegexOptions.Compiled);

    // File names after a backslash lose their stem but keep their
    // extension. Requiring an extension keeps directory paths intact.
    private static readonly Regex FileNameRegex = new(
        @"(\\)([^\\/\r\n\t""'<>|:*?]+)\.([A-Za-z0-9]{1,8})(?![A-Za-z0-9.\\/])",
        RegexOptions.Compiled);

    private static readonly TimeSpan SendSpacing = TimeSpan.FromSeconds(31);

    private static readonly TimeSpan DrainStartDelay = TimeSpan.FromMinutes(2);

    private static readonly Regex MachineIdAfterEqualsRegex = new(
        @"(?<lead>\bmachine=)" + Uuid,
        RegexOptions.Compiled);

    private static readonly Regex MachineIdAfterLabelRegex = new(
        @"(?<lead>\bmachine id\s*:\s*)" + Uuid,
        RegexOptions.Compiled);

    private static readonly Regex ActivateNameRegex = new(
        @"(?<lead>\[LICENCE-NET\][^\r\n]*?\bname=')[^'\r\n]*(?=')",
        RegexOptions.Compiled);

    private static readonly Regex B4ReleasingNameRegex = new(
        @"(?<lead>\breleasing machine=\S+ \()[^)\r\n]*(?=\))",
        RegexOptions.Compiled);

    private static readonly Regex B4QuotedNameRegex = new(
        @"(?<lead>\b(?:Licence MOVED|PARTIAL MOVE) — ')[^'\r\n]*(?=')",
        RegexOptions.Compiled);

    public readonly record struct Result(Outcome Outcome, string ToastMessage, string? SavedPath);

    /// <summary>This machine's name and licence machine id, removed
    /// from everything packed into a bug report.</summary>
    private readonly record struct MachineIdentity(string? Name, string? Id)
    {
        internal static MachineIdentity Current()
        {
            string? name = null;
            try
            {
                var machineName = Environment.MachineName;
                // Names shorter than three characters are not scrubbed, since replacing such short
                // strings everywhere, case-insensitively, would mangle ordinary text.
                if (!string.IsNullOrWhiteSpace(machineName) && machineName.Length >= 3)
                    name = machineName;
            }
            catch { /* no machine name — nothing to scrub */ }

            string? id = null;
            try
            {
                id = App.StartupLicenceVerdict?.MachineId;
            }
            catch { /* no licence verdict — nothing to scrub */ }

            return new MachineIdentity(name, string.IsNullOrWhiteSpace(id) ? null : id);
        }

        internal string Scrub(string content)
        {
            // The id is replaced before the name, so a name that happens to occur inside the id
            // cannot break up the id match.
            if (Id is { } id)
                content = content.Replace(id, "[machine-id]", StringComparison.OrdinalIgnoreCase);
            if (Name is { } name)
                content = content.Replace(name, "[machine-name]", StringComparison.OrdinalIgnoreCase);

            content = MachineIdAfterEqualsRegex.Replace(content, "${lead}[machine-id]");
            content = MachineIdAfterLabelRegex.Replace(content, "${lead}[machine-id]");
            content = ActivateNameRegex.Replace(content, "${lead}[machine-name]");
            content = B4ReleasingNameRegex.Replace(content, "${lead}[machine-name]");
            content = B4QuotedNameRegex.Replace(content, "${lead}[machine-name]");
            return content;
        }
    }

    public enum Outcome
    {
        Sent = 0,
        SavedLocally = 1,
    }
}
