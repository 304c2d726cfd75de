using System;
using System.Collections.Generic;
using System.Diagnostics;
using Velopack.Logging;

namespace DralaFen.App.Services;

/// <summary>
/// Routes Velopack's own diagnostics into the shipped Trace sink. Logging
/// must never throw back into Velopack.
///
/// TIMING. Velopack may log before the app has finished wiring up its
/// tracing. Those early lines are buffered and replayed by
/// <see cref="ReplayIntoTrace"/>.
/// </summary>
internal sealed class VelopackTraceLogger : IVelopackLogger
{
    /// <summary>
    /// One shared instance; the buffer and flag are static, so all log calls share one backlog.
    /// </summary>
    public static VelopackTraceLogger Instance { get; } = new();

    private VelopackTraceLogger() { }

    private static readonly object _gate = new();

    /// <summary>
    /// The backlog collected before <see cref="ReplayIntoTrace"/>. Buffering
    /// the early writes and replaying them in order preserves everything
    /// Velopack has to say, regardless of thread scheduling.
    /// </summary>
    private static readonly List<string> _buffer = new();
    /// <summary>
    /// Once true it never returns to false; lines after replay bypass the buffer.
    /// </summary>
    private static bool _replayed;

    public void Log(VelopackLogLevel logLevel, string? message, Exception? exception)
    {
        var line = $"[VELOPACK] {logLevel}: {message}" +
                   (exception is null ? "" : $" — {exception.GetType().Name}: {exception.Message}");

        // Buffering and the replayed flag are checked under the same lock as the replay, so no
        // line can be added after the backlog is flushed and then lost.
        lock (_gate)
        {
            // Warning, Error and Critical are also written to the crash log.
            if (logLevel is VelopackLogLevel.Warning or VelopackLogLevel.Error or VelopackLogLevel.Critical)
            {
                // The crash log is written at once even while Trace output is still being
                // buffered, so warnings never wait for replay.
                CrashLogService.AppendEntry(
                    "[VELOPACK]",
                    $"Velopack {logLevel}",
                    message,
                    exception);
            }

            // The line is written to Trace after leaving the lock, so post-replay lines from
            // different threads are not held in any strict order.
            if (!_replayed)
            {
                _buffer.Add(line);
                return;
            }
        }

        // Every level goes to the shipped Trace channel.
        Trace.WriteLine(line);
    }

    /// <summary>
    /// Called once at startup. From this point on, Velopack log lines go
    /// straight to <see cref="Trace"/>. Anything buffered before is replayed
    /// first, in order, so the early lines keep their chronological place in
    /// the trace file.
    /// </summary>
    public static void ReplayIntoTrace()
    {
        lock (_gate)
        {
            foreach (var line in _buffer)
            {
                Trace.WriteLine(line);
            }
            // Clearing releases the backlog memory; with the flag set the buffer is never filled
            // again.
            _buffer.Clear();
            _replayed = true;
        }
    }
}
