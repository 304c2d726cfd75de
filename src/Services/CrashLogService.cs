using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace DralaFen.App.Services;

/// <summary>
/// The single crash writer. Every fatal path in the app appends through <see cref="AppendEntry"/>
/// here, which owns the path, the size cap and the error swallowing.
///
/// <para><see cref="FilePath"/> is capped at <see cref="MaxBytes"/> on every write: over the cap,
/// the oldest whole entries go and the newest are kept.</para>
///
/// <para>The path is <see cref="AppSettingsService.CrashLogPath"/> — this writer and its
/// <c>[FATAL]</c>-only reader <see cref="CrashPromptService"/> must point at the same file.</para>
///
/// <para>A crash log that cannot write must end the attempt, never the app.</para>
/// </summary>
internal static class CrashLogService
{
    /// <summary>Terminal faults. <see cref="CrashPromptService"/> looks only at entries with this tag.</summary>
    public const string FatalTag = "[FATAL]";

    /// <summary>Velopack self-update entries. They share the crash file but carry a distinct tag, so
    /// the crash prompt cannot mistake an update entry for a crash.</summary>
    public const string VelopackTag = "[VELOPACK]";

    private static readonly object Gate = new();
    private static readonly string EntrySeparator = Environment.NewLine + Environment.NewLine;
    private const long MaxBytes = 5 * 1024 * 1024; // 5 MB

    public static string FilePath => AppSettingsService.CrashLogPath;

    /// <summary>
    /// Appends one entry: <c>TAG yyyy-MM-dd HH:mm:ss.fff source: detail [— Exception.ToString()]</c>.
    /// Pass <paramref name="ex"/> for fatal paths to keep the stack trace.
    /// </summary>
    public static void AppendEntry(string tag, string source, string detail, Exception? ex = null)
    {
        try
        {
            // With an exception the body is ex.ToString(), so the stack trace is kept; an empty
            // detail with no exception becomes "(no detail)".
            string body = ex is null ? (string.IsNullOrEmpty(detail) ? "(no detail)" : detail) : ex.ToString();
            if (ex is not null && !string.IsNullOrEmpty(detail)) body = detail + " — " + body;
            string entry = $"{tag} {DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {source}: {body}";
            lock (Gate)
            {
                // Each write recreates the directory, so a deleted data folder does not stop
                // logging.
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                // The identity line comes first and the trailing blank line ends the entry, which
                // is the separator Trim cuts on.
                File.AppendAllText(FilePath,
                    BuildInfo.QualifiedIdentityLine + Environment.NewLine + entry + Environment.NewLine + Environment.NewLine);
                // Trim runs under the same lock as the append, so no other writer can append
                // between the cut and the replace.
                Trim();
            }
        }
        catch
        {
            // The crash log itself must never crash the app.
        }
    }

    /// <summary>
    /// Enforces the 5 MB cap: if <see cref="FilePath"/> is over it, keeps the newest
    /// <see cref="MaxBytes"/> and drops everything before the first blank-line entry boundary in
    /// them. Caller holds <see cref="Gate"/>.
    /// </summary>
    private static void Trim()
    {
        var info = new FileInfo(FilePath);
        if (!info.Exists || info.Length <= MaxBytes) return;
        long before = info.Length;

        string kept;
        using (var fs = new FileStream(FilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            // The file is known to exceed MaxBytes here, so seeking back MaxBytes from the end
            // stays inside it and ReadExactly reads the full buffer.
            fs.Seek(-MaxBytes, SeekOrigin.End);
            var buf = new byte[MaxBytes];
            fs.ReadExactly(buf);
            // The cut can land inside a multibyte UTF-8 character or mid-entry; dropping text up
            // to the first blank-line separator discards that partial entry.
            string tail = Encoding.UTF8.GetString(buf);
            int firstBoundary = tail.IndexOf(EntrySeparator, StringComparison.Ordinal);
            // With no usable boundary in the tail, the tail is kept as it is.
            kept = firstBoundary < 0 || firstBoundary + EntrySeparator.Length >= tail.Length
                ? tail
                : tail[(firstBoundary + EntrySeparator.Length)..];
        }

        WriteFileAtomic(FilePath, kept);
        Trace.WriteLine($"[CRASHLOG] Trimmed {FilePath} from {before / 1024}KB to {MaxBytes / 1024}KB " +
                        $"(cap {MaxBytes / 1048576}MB, oldest entries dropped first).");
    }

    private static void WriteFileAtomic(string path, string contents)
    {
        // Writing to a sibling and then moving it over the log means a failure mid-write leaves
        // the old log whole rather than half-trimmed.
        string staging = path + ".tmp";
        try
        {
            using (var fs = new FileStream(staging, FileMode.Create, FileAccess.Write, FileShare.None))
            using (var writer = new StreamWriter(fs))
            {
                writer.Write(contents);
                writer.Flush();
                // The staging file reaches the disk before the move replaces the log.
                fs.Flush(flushToDisk: true);
            }

            File.Move(staging, path, overwrite: true);
        }
        catch
        {
            try
            {
                if (File.Exists(staging)) File.Delete(staging);
            }
            catch
            {
                // Preserve the original writer failure for AppendEntry's non-fatal catch.
            }
            // Rethrow so AppendEntry's catch ends the attempt; the failed trim leaves the log over
            // the cap until a later write.
            throw;
        }
    }
}
