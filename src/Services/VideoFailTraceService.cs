using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Windows.Controls;
using System.Windows.Threading;
using DralaFen.App.Models;

namespace DralaFen.App.Services;

/// <summary>
/// Post-mortem forensics for video slots that fail to start or stall.
///
/// 1. <b>A durable, rolling log</b> — <c>{DataDirectory}/vfail.log</c>. <c>[VFAIL]</c> lines (except
///    <c>[VFAIL] cache:</c>) and incident dumps are always written. The file survives exits and restarts
///    and rolls at <see cref="MaxBytes"/> (the previous whole one is kept as <c>vfail.log.1</c>), so it
///    cannot grow without bound. A session header is written ahead of the first line of each session.
/// 2. <b>An in-memory context ring</b> — the last <see cref="ContextCapacity"/> transport/focus lines and
///    the last <see cref="TimecodeCapacity"/> timecode reads, timestamped, captured without touching the
///    disk. Per-tick <c>VideoPosition-WRITE</c> and <c>TIMECODE-SKIPPED</c> lines are not kept.
/// 3. <b>Incident dumps</b> — a declared incident writes the ring (oldest first, exactly as it
///    happened) into <c>vfail.log</c> ahead of the incident's own lines, labelled with the slot, file,
///    element id and a cost summary.
///
/// <b>The stall watchdogs</b> — live and preview. Each panel holds its own <see cref="StallWatch"/>
/// (own element id, anchor, flag). When the slot claims to be playing but the position does not move
/// for <see cref="StallThreshold"/>, a <c>STALL</c> incident is declared; a distinct element,
/// <c>IsVideoPlaying</c>=False, or an actual position move ends THAT panel's window and writes
/// <c>STALL-END</c>.
///
/// Wiring: <see cref="VideoFailTraceService.Install"/> registers a <see cref="TraceListener"/> so the context
/// feed rides the lines the app already writes. <see cref="VideoFailTraceService.LogSessionSummary"/>
/// writes what the listener and the watchdogs cost over the session.
/// </summary>
internal static class VideoFailTraceService
{
    private const string LogFileName = "vfail.log";
    private const string RolledFileName = "vfail.log.1";
    /// <summary>
    /// Rolling threshold of 4 MiB (4 * 1024 * 1024 = 4,194,304 bytes). The check runs after each
    /// append, so the live file can exceed this by one write before it is moved aside.
    /// </summary>
    private const long MaxBytes = 4L * 1024 * 1024;
    /// <summary>
    /// Holds the last 160 accepted transport and focus lines. When full, each new line overwrites
    /// the oldest one.
    /// </summary>
    private const int ContextCapacity = 160;
    /// <summary>
    /// Timecode reads arrive every tick, so they get their own small ring. This keeps them from
    /// flushing the transport and focus history out of the main ring.
    /// </summary>
    private const int TimecodeCapacity = 6;
    private static readonly TimeSpan StallThreshold = TimeSpan.FromSeconds(2);
    /// <summary>
    /// A read counts as a position move only if it differs from the anchor by more than half a
    /// millisecond. A position that jitters at or below this still counts as stalled.
    /// </summary>
    private const double StallEpsilonSec = 0.0005;

    /// <summary>
    /// Serialises the durable appends and the roll so that two threads never interleave text or
    /// move the file mid-write.
    /// </summary>
    private static readonly object Gate = new();

    // Context rings: overwritten in oldest-first order; only ever touched under a lock on _context (the
    // TraceListener fires on arbitrary threads, so the capture path locks briefly per accepted line).
    private static readonly (DateTime At, string Text)[] _context = new (DateTime, string)[ContextCapacity];
    private static readonly (DateTime At, string Text)[] _timecode = new (DateTime, string)[TimecodeCapacity];
    /// <summary>
    /// Ring cursors, read and written only under lock (_context). Next is the slot the next write
    /// goes into, and Count saturates at the capacity.
    /// </summary>
    private static int _contextNext, _contextCount, _timecodeNext, _timecodeCount;

    // Per-element history: position writes, loop restarts, and the failure count with its first
    // timestamp. A ConditionalWeakTable keyed on the element, so entries die with their elements.
    private sealed class ElementHistory
    {
        public int Loops;
        public int PositionWrites;
        public string? LastPositionSource;
        public double LastPositionToSec;
        public DateTime LastPositionUtc;
        public int FailCount;
        public DateTime FirstFailUtc;
    }
    /// <summary>
    /// GetOrCreateValue makes an empty history on the first note for an element. TryGetValue
    /// callers treat a missing entry as zero failures, zero loops and no write.
    /// </summary>
    private static readonly ConditionalWeakTable<MediaElement, ElementHistory> _history = new();

    /// <summary>
    /// DateTime default (MinValue) means there has been no deactivation yet. DescribeFocus prints
    /// "never" in that case instead of a huge elapsed time.
    /// </summary>
    private static DateTime _lastDeactivatedUtc;           // default = never
    private static string _lastDeactivatedTaker = "never";
    private static bool _appActive = true;
    private static bool _installed;
    private static bool _sessionHeaderWritten;

    // Listener and watchdog cost accounting (Stopwatch ticks) — folded into the session summary.
    private static long _linesSeen, _linesKept, _listenerTicks, _listenerMaxTicks;
    private static long _watchCalls, _watchTicks, _watchMaxTicks;
    private static double _lastWriteMs, _maxWriteMs;
    private static int _durableWrites;

    // Live and preview are independent panels; each gets its own stall window so a preview
    // bring-up does not abort a live stall proof and vice versa.
    private sealed class StallWatch
    {
        public readonly string Panel;
        /// <summary>
        /// Zero means no element is watched yet, so the first read always re-anchors. An element
        /// whose hash code is 0 would also look like "none".
        /// </summary>
        public int ElementId;           // GetHashCode of the element being watched; 0 = none
        public int SlotNumber;
        public double AnchorPos;
        public DateTime AnchorUtc;
        public bool Reported;
        public DateTime ReportedUtc;
        public StallWatch(string panel) => Panel = panel;
    }
    private static readonly StallWatch _liveWatch = new("live");
    private static readonly StallWatch _previewWatch = new("preview");

    /// <summary>
    /// Resolved on every call, so the paths follow whatever DataDirectory holds at the time.
    /// </summary>
    public static string LogPath => Path.Combine(AppSettingsService.DataDirectory, LogFileName);
    public static string RolledPath => Path.Combine(AppSettingsService.DataDirectory, RolledFileName);

    /// <summary>Registers the context listener. Safe to call more than once.</summary>
    public static void Install()
    {
        try
        {
            // The flag keeps a repeat call from adding a second listener, which would double every
            // captured line. The check is not atomic, so concurrent first calls are not covered.
            if (_installed) return;
            _installed = true;
            Trace.Listeners.Add(new ContextListener());
        }
        catch
        {
            // Forensics must never be a point of failure for the app.
        }
    }

    /// <summary>
    /// Session-end summary: durable write count and what the listener cost over the session.
    /// </summary>
    public static void LogSessionSummary()
    {
        try
        {
            // Goes out through Trace, so it reaches the durable log only through the listener and
            // only if Install ran. A [VFLOG] line is not a prefix the listener keeps.
            Trace.WriteLine($"[VFLOG] session summary: {DescribeCost()}, durableWrites={_durableWrites}");
        }
        catch
        {
        }
    }

    /// <summary>
    /// Records a position write made directly on an element: source, target and time.
    /// </summary>
    public static void NotePositionWrite(MediaElement me, string source, TimeSpan to)
    {
        if (me is null) return;
        try
        {
            var h = _history.GetOrCreateValue(me);
            h.PositionWrites++;
            h.LastPositionSource = source;
            h.LastPositionToSec = to.TotalSeconds;
            h.LastPositionUtc = DateTime.UtcNow;
        }
        catch
        {
        }
    }

    /// <summary>Records a loop restart of the element.</summary>
    public static void NoteLoop(MediaElement me)
    {
        if (me is null) return;
        try
        {
            _history.GetOrCreateValue(me).Loops++;
        }
        catch
        {
        }
    }

    /// <summary>
    /// Counts a load failure against the element and returns its failure count (1 = first).
    /// </summary>
    public static int NoteFailed(MediaElement me)
    {
        if (me is null) return 0;
        try
        {
            var h = _history.GetOrCreateValue(me);
            // FirstFailUtc is stamped only on the first failure. Later failures leave it alone so
            // that "since first fail" keeps measuring from the start.
            if (h.FailCount == 0) h.FirstFailUtc = DateTime.UtcNow;
            // Returns the count after the increment. For example, the third failure returns 3 and
            // DescribeContext then reports 2 prior failures.
            return ++h.FailCount;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Deactivation/reactivation marker: records whether the app is active and, on deactivation,
    /// when and to whom it lost the foreground.
    /// </summary>
    public static void NoteActivation(bool activated, string taker)
    {
        try
        {
            _appActive = activated;
            if (!activated)
            {
                _lastDeactivatedUtc = DateTime.UtcNow;
                _lastDeactivatedTaker = taker;
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// The point-in-time postmortem questions, answered from caller-read state: the element's last
    /// position write and loops, the focus state, whether the slot had already failed, and the
    /// element's prior failures.
    /// </summary>
    public static string DescribeContext(MediaElement? me, InputSlot slot, bool slotAlreadyFailed)
    {
        try
        {
            var sb = new StringBuilder(256);
            sb.Append(DescribeElement(me));
            sb.Append(", ").Append(DescribeFocus());
            sb.Append(", slotAlreadyFailed=").Append(slotAlreadyFailed);
            // The current failure is already counted in FailCount, so one is subtracted. Max(0, …)
            // keeps an element with no failures at 0.
            var priorFailures = me is not null && _history.TryGetValue(me, out var h)
                ? Math.Max(0, h.FailCount - 1)
                : 0;
            sb.Append(", elementPriorFailures=").Append(priorFailures);
            return sb.ToString();
        }
        catch (Exception e)
        {
            return "context=threw(" + e.GetType().Name + ")";
        }
    }

    /// <summary>
    /// An incident: write the whole context ring (oldest first, as it happened) through the durable
    /// path, labelled with the slot/file/element and the cost summary so the log is self-describing.
    /// </summary>
    public static void BeginIncident(string kind, InputSlot slot, int elementId)
    {
        try
        {
            var sb = new StringBuilder(32 * 1024);
            var now = DateTimeOffset.Now;
            // Slot numbers are shown 1-based, matching the other [VFAIL] lines. The element id is
            // the hash code in hex, the same form the STALL and reuse lines use.
            sb.Append(Stamp(now)).Append("  ═══ INCIDENT ").Append(kind)
              .Append(" — slot=").Append(slot.SlotIndex + 1)
              .Append(", id=#").Append(elementId.ToString("X"))
              .Append(", ").Append("file='").Append(Path.GetFileName(slot.FilePath) ?? "null").Append("' ═══")
              .Append(Environment.NewLine);
            sb.Append(Stamp(now)).Append("  cost: ").Append(DescribeCost()).Append(Environment.NewLine);

            // The snapshot is taken under the ring lock so a concurrent capture cannot shift the
            // cursors mid-copy. The disk write happens after the lock is released.
            lock (_context)
            {
                sb.Append(Stamp(now)).Append("  ── context: last ").Append(_contextCount)
                  .Append(" transport/focus lines ──").Append(Environment.NewLine);
                AppendRing(sb, _context, _contextNext, _contextCount, now);
                sb.Append(Stamp(now)).Append("  ── context: last ").Append(_timecodeCount)
                  .Append(" timecode reads ──").Append(Environment.NewLine);
                AppendRing(sb, _timecode, _timecodeNext, _timecodeCount, now);
            }
            sb.Append(Stamp(now)).Append("  ── incident lines ──").Append(Environment.NewLine);

            // A single append for the whole block keeps the dump contiguous in the file, even when
            // other [VFAIL] lines are written at the same moment.
            AppendDurable(sb.ToString());
        }
        catch
        {
        }
    }

    /// <summary>
    /// Detector for a failed element being reused on a panel. Fires when <c>slot.HasLoadFailed</c> is
    /// set OR the element's recorded failure count is greater than zero, and writes a
    /// <c>[VFAIL] 🔴 REUSE OF A FAILED ELEMENT</c> marker line carrying the site, slot, element id,
    /// failure count and time since the first failure. Observation only — no state is written.
    /// </summary>
    /// <param name="site">Call-site context, stamped into the marker line.</param>
    public static void NoteReuse(string site, InputSlot slot, MediaElement me)
    {
        if (slot is null || me is null) return;
        try
        {
            _history.TryGetValue(me, out var h);
            var failCount = h?.FailCount ?? 0;
            // The marker fires if either signal is present. A clean slot with a clean element
            // returns without writing anything.
            if (!slot.HasLoadFailed && failCount == 0) return;
            Trace.WriteLine(
                $"[VFAIL] 🔴 REUSE OF A FAILED ELEMENT: site={site}, slot={slot.SlotIndex + 1}, id=#{me.GetHashCode():X}, " +
                $"slotHasLoadFailed={slot.HasLoadFailed}, elementFailCount={failCount}, " +
                $"sinceFirstFailSec={(failCount > 0 ? (DateTime.UtcNow - h!.FirstFailUtc).TotalSeconds.ToString("F1") : "n/a")}, " +
                $"isVideoPlaying={slot.IsVideoPlaying}, isMediaReady={slot.IsMediaReady}, posSec={me.Position.TotalSeconds:F3} " +
                $"— the dead element is back on a panel (TryReuseWarmMe has no failed-slot guard)");
        }
        catch
        {
        }
    }

    /// <summary>
    /// Detector for a transport action reaching a failed element. Fires only when the slot indicates a
    /// current failure (<c>slot.HasLoadFailed</c>) OR the element carries a recorded failure count
    /// greater than zero. Observation only — the only sink is the trace path.
    /// </summary>
    public static void NoteTransportOnFailed(string action, string site, InputSlot slot, MediaElement me)
    {
        if (slot is null || me is null) return;
        try
        {
            _history.TryGetValue(me, out var h);
            var failCount = h?.FailCount ?? 0;
            if (!slot.HasLoadFailed && failCount == 0) return;
            Trace.WriteLine(
                $"[VFAIL] 🔴 {action.ToUpperInvariant()} ON A FAILED ELEMENT: site={site}, slot={slot.SlotIndex + 1}, id=#{me.GetHashCode():X}, " +
                $"slotHasLoadFailed={slot.HasLoadFailed}, elementPriorFailures={failCount}, " +
                $"sinceFirstFailSec={(failCount > 0 ? (DateTime.UtcNow - h!.FirstFailUtc).TotalSeconds.ToString("F1") : "n/a")}, " +
                $"isVideoPlayingBefore={slot.IsVideoPlaying}, isMediaReady={slot.IsMediaReady}, posSec={me.Position.TotalSeconds:F3} " +
                (failCount > 0
                    ? "— transport reached a dead element (no failed-slot guard on this path)"
                    : "— slot is flagged failed but THIS element has not failed (probe/preset-load race); transport proceeds unguarded"));
        }
        catch
        {
        }
    }

    /// <summary>
    /// Observes the identity of stale failed-element callbacks. Deliberately marker-only: no slot
    /// removal or failure classification runs from a non-active element.
    /// </summary>
    public static void NoteStaleFailure(
        string handler,
        InputSlot slot,
        MediaElement me,
        Exception? error)
    {
        try
        {
            // This still counts the failure against the element. A stale callback therefore raises
            // the count that later reuse and transport detectors see.
            var failCount = NoteFailed(me);
            var active = slot.ActiveMediaElement;
            var hr = error?.HResult ?? 0;
            Trace.WriteLine(
                $"[VFAIL] stale: handler={handler}, slot={slot.SlotIndex + 1}, id=#{me.GetHashCode():X}, " +
                $"activeId=#{active?.GetHashCode():X}, hresult=0x{unchecked((uint)hr):X8}, " +
                $"elementFailCount={failCount}, slotHasLoadFailed={slot.HasLoadFailed}, " +
                $"isVideoPlaying={slot.IsVideoPlaying} " +
                "— not classified, no failure state written, no incident (the element was already replaced)");
        }
        catch
        {
        }
    }

    /// <summary>
    /// Observes a timecode READ for one panel and maintains that panel's stall window: a distinct
    /// element, <c>IsVideoPlaying</c> false, or an actual position move ends it.
    /// </summary>
    public static void ObserveTimecode(bool isLive, InputSlot slot, MediaElement me, double posSec)
    {
        var t0 = Stopwatch.GetTimestamp();
        try
        {
            var w = isLive ? _liveWatch : _previewWatch;
            var id = me.GetHashCode();
            var now = DateTime.UtcNow;

            // A different element on this panel restarts the window. Any open stall is closed
            // first so that its STALL-END names the old element.
            if (w.ElementId != id)
            {
                if (w.Reported) EndStall(w, now, $"element #{id:X} replaced it on the {w.Panel} panel");
                Anchor(w, id, slot, posSec, now);
                return;
            }

            var playing = slot.IsVideoPlaying;
            var posMoved = Math.Abs(posSec - w.AnchorPos) > StallEpsilonSec;
            if (!playing || posMoved)
            {
                if (w.Reported)
                    EndStall(w, now, posMoved ? $"position moved {w.AnchorPos:F3}→{posSec:F3}" : "no longer marked playing");
                Anchor(w, id, slot, posSec, now);
                return;
            }

            // Declares at most once per window, and only after the position has sat within epsilon
            // for at least 2 s while playing. For example, an anchor at 10:00:00 with an unchanged
            // read at 10:00:02.1 declares.
            if (w.Reported || now - w.AnchorUtc < StallThreshold) return;

            w.Reported = true;
            w.ReportedUtc = now;
            _history.TryGetValue(me, out var h);
            // The dump is written before the STALL line so that the context precedes the incident
            // lines in the file, matching the "incident lines" header.
            BeginIncident("STALL", slot, id);
            Trace.WriteLine(
                $"[VFAIL] STALL: panel={w.Panel}, slot={slot.SlotIndex + 1}, id=#{id:X}, file='{Path.GetFileName(slot.FilePath) ?? "null"}', " +
                $"posSec={posSec:F3} unchanged for {(now - w.AnchorUtc).TotalSeconds:F1}s while isVideoPlaying=True, " +
                $"isMediaReady={slot.IsMediaReady}, hasLoadFailed={slot.HasLoadFailed}, elementFailCount={h?.FailCount ?? 0}, " +
                $"durSec={slot.VideoDurationSeconds:F3}, {DescribeElement(me)}, {DescribeFocus()}");
        }
        catch
        {
        }
        finally
        {
            // Runs even on the early returns, so every observation is counted in the watchdog
            // cost.
            var dt = Stopwatch.GetTimestamp() - t0;
            _watchCalls++;
            _watchTicks += dt;
            if (dt > _watchMaxTicks) _watchMaxTicks = dt;
        }
    }

    /// <summary>
    /// Resets the window and clears Reported. ReportedUtc is kept as it was, which EndStall only
    /// reads while Reported is set.
    /// </summary>
    private static void Anchor(StallWatch w, int id, InputSlot slot, double posSec, DateTime now)
    {
        w.ElementId = id;
        w.SlotNumber = slot.SlotIndex + 1;
        w.AnchorPos = posSec;
        w.AnchorUtc = now;
        w.Reported = false;
    }

    private static void EndStall(StallWatch w, DateTime now, string reason)
    {
        Trace.WriteLine(
            $"[VFAIL] STALL-END: panel={w.Panel}, slot={w.SlotNumber}, id=#{w.ElementId:X}, " +
            $"heldSec={(now - w.AnchorUtc).TotalSeconds:F1} (reported {(now - w.ReportedUtc).TotalSeconds:F1}s ago), reason={reason}");
    }

    private static string DescribeElement(MediaElement? me)
    {
        if (me is null || !_history.TryGetValue(me, out var h)) return "lastPosWrite=none, loops=0";
        var lastWrite = h.LastPositionSource is null
            ? "none"
            : $"{h.LastPositionSource}→{h.LastPositionToSec:F3}s {(DateTime.UtcNow - h.LastPositionUtc).TotalSeconds:F3}s ago";
        return $"lastPosWrite={lastWrite} (directWrites={h.PositionWrites}), loops={h.Loops}";
    }

    private static string DescribeFocus()
    {
        var since = _lastDeactivatedUtc == default ? "never" : $"{(DateTime.UtcNow - _lastDeactivatedUtc).TotalSeconds:F1}s";
        return $"sinceAppDeactivated={since} (taker={_lastDeactivatedTaker}, activeNow={_appActive})";
    }

    /// <summary>The listener's and the watchdogs' own cost, for the session-end summary.</summary>
    private static string DescribeCost()
    {
        // Ticks are converted to microseconds with Stopwatch.Frequency. For example, 20,000 ticks
        // at 10 MHz over 100 lines gives 20 µs per line.
        double avgListenerUs = _linesSeen == 0 ? 0 : _listenerTicks * 1_000_000.0 / Stopwatch.Frequency / _linesSeen;
        double maxListenerUs = _listenerMaxTicks * 1000000.0 / Stopwatch.Frequency;
        return $"listener lines={_linesSeen} kept={_linesKept} avgUs={avgListenerUs:F2} maxUs={maxListenerUs:F1} " +
               $"totalMs={_listenerTicks * 1000.0 / Stopwatch.Frequency:F1}, " +
               $"stallWatch calls={_watchCalls} avgUs={(_watchCalls == 0 ? 0 : _watchTicks * 1_000_000.0 / Stopwatch.Frequency / _watchCalls):F2} " +
               $"maxUs={_watchMaxTicks * 1000000.0 / Stopwatch.Frequency:F1}, lastWriteMs={_lastWriteMs:F2}, maxWriteMs={_maxWriteMs:F2}";
    }

    private static void AppendRing(StringBuilder sb, (DateTime At, string Text)[] ring, int next, int count, DateTimeOffset now)
    {
        // Oldest first: the newest entry sits one step behind `next` (mod capacity).
        var start = (next - count + ring.Length) % ring.Length;
        for (int i = 0; i < count; i++)
        {
            var e = ring[(start + i) % ring.Length];
            // Context lines keep their LOCAL capture clock.
            sb.Append(Stamp(now)).Append("  ctx[").Append(e.At.ToString("HH:mm:ss.fff")).Append("] ").Append(e.Text)
              .Append(Environment.NewLine);
        }
    }

    private static string Stamp(DateTimeOffset t) => t.ToString("yyyy-MM-dd HH:mm:ss.fff zzz");

    /// <summary>Append to vfail.log and roll. Called under no lock; owns its own lock and IO guard.</summary>
    private static void AppendDurable(string text)
    {
        try
        {
            var t0 = Stopwatch.GetTimestamp();
            lock (Gate)
            {
                Directory.CreateDirectory(AppSettingsService.DataDirectory);
                // The header is prepended to the first durable write of the process only. It is
                // set before the write, so a failed first write loses the header for the whole
                // session.
                if (!_sessionHeaderWritten)
                {
                    _sessionHeaderWritten = true;
                    var hdr = Stamp(DateTimeOffset.Now) + "  ═══ SESSION " + BuildInfo.QualifiedIdentityLine +
                              ", pid=" + Environment.ProcessId +
                              ", started=" + SessionStartUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss.fff") + " ═══" +
                              Environment.NewLine;
                    text = hdr + text;
                }
                File.AppendAllText(LogPath, text);
                // Runs after the append, so the line that crossed 4 MiB ends up in vfail.log.1 and
                // the new file starts with the ROLLED marker.
                RollIfOversize();
                _durableWrites++;
            }
            _lastWriteMs = (Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency;
            if (_lastWriteMs > _maxWriteMs) _maxWriteMs = _lastWriteMs;
        }
        catch
        {
            // A failed forensic write is never allowed to touch the session.
        }
    }

    /// <summary>Caller holds <see cref="Gate"/>.</summary>
    private static void RollIfOversize()
    {
        var fi = new FileInfo(LogPath);
        // The roll happens only when the size is strictly above MaxBytes. A file of exactly 4 MiB
        // stays in place.
        if (!fi.Exists || fi.Length <= MaxBytes) return;
        try
        {
            // overwrite replaces any earlier vfail.log.1, so at most one previous file is kept.
            File.Move(LogPath, RolledPath, overwrite: true);
            File.AppendAllText(LogPath, Stamp(DateTimeOffset.Now) + "  ROLLED — previous file is " + RolledFileName + Environment.NewLine);
        }
        catch
        {
            // IO race on the roll: the log keeps growing until the next roll attempt.
        }
    }

    /// <summary>
    /// One floodgate over every <c>Trace</c> line. <c>[VFAIL]</c> lines go to the durable log; the
    /// accepted transport/focus lines and timecode reads go to the context rings.
    /// </summary>
    private static void OnTraceLine(string? message)
    {
        // A cheap early exit for anything that cannot be a bracketed tag. These lines are not
        // counted in linesSeen.
        if (message is null || message.Length < 5 || message[0] != '[') return;

        var t0 = Stopwatch.GetTimestamp();
        try
        {
            Interlocked.Increment(ref _linesSeen);

            // Durable: the failure-declaration lines. [VFAIL] is the forensic channel itself; it is not
            // captured into the ring.
            if (message!.StartsWith("[VFAIL]", StringComparison.Ordinal))
            {
                // [VFAIL] cache: lines are dropped entirely. They reach neither the log nor the
                // ring.
                if (!message.StartsWith("[VFAIL] cache:", StringComparison.Ordinal))
                    AppendDurable(Stamp(DateTimeOffset.Now) + "  " + message + Environment.NewLine);
                return;
            }

            bool tick = false, keep = false;
            if (message.StartsWith("[VTRACE]", StringComparison.Ordinal))
            {
                tick = message.Contains("TIMECODE-READ", StringComparison.Ordinal);
                // TIMECODE-READ lines go to the timecode ring. Other [VTRACE] lines are kept
                // unless they are per-tick position writes or skipped timecodes.
                keep = tick
                    || (!message.Contains("VideoPosition-WRITE", StringComparison.Ordinal)
                        && !message.Contains("TIMECODE-SKIPPED", StringComparison.Ordinal));
            }
            else if (message.StartsWith("[FOCUSCENSUS]", StringComparison.Ordinal)
                  || message.StartsWith("[REORDER]", StringComparison.Ordinal)
                  || message.StartsWith("[DROP]", StringComparison.Ordinal)
                  || message.StartsWith("[TRANSITION]", StringComparison.Ordinal)
                  || message.StartsWith("[ENV-DISPLAY]", StringComparison.Ordinal)
                  || message.StartsWith("[MEDIAWATCH]", StringComparison.Ordinal)
                  || message.StartsWith("[OUTPUT] Live input", StringComparison.Ordinal))
                keep = true;

            if (!keep) return;
            Interlocked.Increment(ref _linesKept);
            var at = DateTime.Now;
            lock (_context)
            {
                if (tick)
                {
                    _timecode[_timecodeNext] = (at, message!);
                    _timecodeNext = (_timecodeNext + 1) % TimecodeCapacity;
                    if (_timecodeCount < TimecodeCapacity) _timecodeCount++;
                }
                else
                {
                    _context[_contextNext] = (at, message!);
                    _contextNext = (_contextNext + 1) % ContextCapacity;
                    if (_contextCount < ContextCapacity) _contextCount++;
                }
            }
        }
        catch
        {
            // Never let the observer break the observed.
        }
        finally
        {
            var dt = Stopwatch.GetTimestamp() - t0;
            _listenerTicks += dt;
            if (dt > _listenerMaxTicks)
                _listenerMaxTicks = dt;
        }
    }

    private static readonly DateTime SessionStartUtc = DateTime.UtcNow;

    /// <summary>Registered once; forwards every <c>Trace</c> line into the context ring.</summary>
    private sealed class ContextListener : TraceListener
    {
        public ContextListener() : base("VideoFailContext") { }
        /// <summary>
        /// Only WriteLine is forwarded. Partial Write calls are ignored, so a line built from Write
        /// fragments never reaches the rings.
        /// </summary>
        public override void Write(string? message) { }
        public override void WriteLine(string? message) => VideoFailTraceService.OnTraceLine(message);
    }
}
