using System.Diagnostics;
using System.IO;
using System.Windows;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using DralaFen.App.Models;

namespace DralaFen.App.Services;

/// <summary>
/// Plays audio cues independently of the HTML5 video engine. Uses NAudio WasapiOut
/// for audio-only rendering.
/// </summary>
internal static class AudioPlaybackService
{
    private sealed class Session
    {
        public required string Path;
        public required FileStream FileStream;
        public required StreamMediaFoundationReader Reader;
        public required VolumeSampleProvider VolumeProvider;
        public required WasapiOut Output;
        public double Volume = 1;
        public bool Muted;
        public volatile bool IsClosing;

        // Mid-cue device-fault recovery: attempts already made to rebuild this cue's
        // output after a stop-on-fault (reset on every user-driven Play).
        public int RebuildAttempts;
    }

    /// <summary>
    /// Fail-safe window after a Windows resume: a fault-rebuild during this window comes
    /// back PAUSED and MUTED — the operator re-engages audio explicitly.
    /// </summary>
    private static readonly TimeSpan ResumeGuardWindow = TimeSpan.FromSeconds(10);
    private const int MaxRebuildAttempts = 2;
    private static long _resumeGuardUntilTicks;

    /// <summary>
    /// Ticks are read atomically because NotifySystemResume may write them from another thread;
    /// before the first resume the deadline is zero, so the guard is off.
    /// </summary>
    private static bool IsResumeGuardActive() =>
        DateTime.UtcNow.Ticks < Interlocked.Read(ref _resumeGuardUntilTicks);

    /// <summary>
    /// Called after a system resume. A sleep/audio-device change kills Wasapi sessions,
    /// and a rebuild while the cue is "Live" would otherwise mean unmuted audio the
    /// moment the machine comes back.
    /// </summary>
    public static void NotifySystemResume()
    {
        // Each resume restarts the window, so with two resumes five seconds apart the guard lasts
        // until ten seconds after the second one.
        Interlocked.Exchange(
            ref _resumeGuardUntilTicks,
            DateTime.UtcNow.Ticks + ResumeGuardWindow.Ticks);
        Trace.WriteLine("[AUDIO] System resume signalled — audio rebuild will fail safe (paused + muted), not auto-resume");
    }

    private static readonly Dictionary<InputSlot, Session> _sessions = [];

    public static void Open(InputSlot slot)
    {
        if (slot.Type != InputType.Audio) return;
        var path = slot.FilePath;
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return;

        // Paths compare case-insensitively, so the same file under a different casing keeps its
        // session and position.
        if (_sessions.TryGetValue(slot, out var existing)
            && !string.Equals(existing.Path, path, StringComparison.OrdinalIgnoreCase))
        {
            Close(slot);
            existing = null;
        }

        if (existing is null)
        {
            if (!TryCreateSession(slot, path, out var created) || created is null) return;
            existing = created;
            _sessions[slot] = created;
            slot.VideoDurationSeconds = existing.Reader.TotalTime.TotalSeconds;
            slot.IsMediaReady = true;
            // A saved position is restored only when it lies strictly inside the file; zero or a
            // value at or past the end starts from the beginning.
            if (slot.VideoPosition > 0 && slot.VideoPosition < slot.VideoDurationSeconds)
            {
                existing.Reader.CurrentTime = TimeSpan.FromSeconds(slot.VideoPosition);
            }
        }

        var isPlaying = existing.Output.PlaybackState == PlaybackState.Playing;
        // AutoPlay must BEGIN playback, not sync the pause it sees.
        if (slot.AutoPlayOnLoad)
        {
            var resumeAt = slot.VideoPosition;
            if (resumeAt > 0 && resumeAt < existing.Reader.TotalTime.TotalSeconds)
            {
                existing.Reader.CurrentTime = TimeSpan.FromSeconds(resumeAt);
            }
            existing.Output.Play();
            slot.IsVideoPlaying = true;
            slot.AutoPlayOnLoad = false;
            return;
        }

        // Output is brought in line with the slot's flag; the flag itself is not changed here.
        if (slot.IsVideoPlaying && !isPlaying) existing.Output.Play();
        else if (!slot.IsVideoPlaying && isPlaying) existing.Output.Pause();
    }

    /// <summary>
    /// PlaybackStopped fires both for a user Stop() and for a device/stream fault.
    /// If it fires with e.Exception set for the still-current session, the engine
    /// faulted under us — attempt a rebuild so an unattended AutoPlay sequence isn't
    /// left silently frozen in the "Playing" state.
    /// </summary>
    private static void OnPlaybackStopped(InputSlot slot, Session session, StoppedEventArgs e)
    {
        // Closing, rebuild and give-up set this flag before stopping or disposing, so their own
        // stop events never count as faults.
        if (session.IsClosing) return;

        // The event is raised off the UI thread; the work is queued to the dispatcher so the
        // session map and slot are only touched there. With no Application the event is dropped.
        Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            // The map entry may have been replaced (slot closed/reopened) since the
            // stop was raised — only act on the still-current session.
            if (!_sessions.TryGetValue(slot, out var current) || !ReferenceEquals(current, session)) return;

            if (e.Exception is not null)
            {
                Trace.WriteLine($"[AUDIO] PlaybackStopped fault on slot {slot.SlotIndex + 1}: {e.Exception.GetType().Name}: {e.Exception.Message} — attempting rebuild");
                TryRebuildSession(slot, session);
                return;
            }

            // A loop restarts only on a clean stop, never on a fault, which goes through the
            // rebuild path above.
            if (slot.LoopEnabled)
            {
                // Loop: rewind to the start and keep playing.
                session.Reader.CurrentTime = TimeSpan.Zero;
                session.Output.Play();
                return;
            }

            slot.IsVideoPlaying = false;
        });
    }

    /// <summary>
    /// Disposes the faulted WasapiOut and creates a new one on the same audio file.
    /// Faults during a grace window after a Windows resume (see
    /// <see cref="NotifySystemResume"/>) rebuild paused + muted.
    /// </summary>
    private static void TryRebuildSession(InputSlot slot, Session dead)
    {
        if (dead.RebuildAttempts >= MaxRebuildAttempts)
        {
            Trace.WriteLine($"[AUDIO] Rebuild give-up for slot {slot.SlotIndex + 1} after {dead.RebuildAttempts} attempt(s) — marking cue failed");
            GiveUpSession(slot, dead);
            return;
        }

        double resumeAt;
        // The faulted reader may throw when queried, so the slot's last known position is used
        // instead.
        try { resumeAt = dead.Reader.CurrentTime.TotalSeconds; }
        catch { resumeAt = slot.VideoPosition; }

        var volume = dead.Volume;
        var muted = dead.Muted;
        var attempt = dead.RebuildAttempts + 1;
        var path = dead.Path;

        // Set before disposing so the PlaybackStopped raised by disposing this output is ignored
        // by OnPlaybackStopped instead of starting another rebuild.
        dead.IsClosing = true;
        try { dead.Output.Dispose(); } catch { /* ignore */ }
        try { dead.Reader.Dispose(); } catch { /* ignore */ }
        try { dead.FileStream.Dispose(); } catch { /* ignore */ }
        // The map entry is removed before TryCreateSession; if creation fails the slot stays
        // without a session and IsOpen reports false.
        _sessions.Remove(slot);

        // TryCreateSession sets HasLoadFailed on failure, so this path also marks the cue failed.
        if (!TryCreateSession(slot, path, out var fresh) || fresh is null)
        {
            Trace.WriteLine($"[AUDIO] Rebuild failed for slot {slot.SlotIndex + 1} (attempt {attempt}) — device/file unavailable, cue marked failed");
            slot.IsVideoPlaying = false;
            return;
        }

        // The budget carries over to the new session; only Play resets it, so a device that keeps
        // faulting with no user action gets at most two rebuilds before GiveUpSession.
        fresh.RebuildAttempts = attempt;
        fresh.Volume = volume;
        fresh.Muted = muted;
        // Muted wins over volume: a restored volume of 0.8 with Muted set gives a provider volume
        // of 0.
        fresh.VolumeProvider.Volume = muted ? 0f : (float)volume;
        _sessions[slot] = fresh;

        try
        {
            var duration = fresh.Reader.TotalTime;
            // A position of zero or past the end is left at the start of the file.
            if (resumeAt > 0 && duration > TimeSpan.Zero && resumeAt < duration.TotalSeconds)
            {
                fresh.Reader.CurrentTime = TimeSpan.FromSeconds(resumeAt);
            }

            // The guard overrides the restored mute and leaves the output unplayed even when the
            // cue was playing before the fault; SetMuted and Play are the only ways back to audio.
            if (IsResumeGuardActive())
            {
                // Fail-safe resume: re-mute + stay paused.
                fresh.Muted = true;
                fresh.VolumeProvider.Volume = 0f;
                slot.IsVideoPlaying = false;
                Trace.WriteLine($"[AUDIO] Rebuilt slot {slot.SlotIndex + 1} at {resumeAt:F1}s (attempt {attempt}) — system resume: left PAUSED + muted (fail-safe)");
            }
            else
            {
                fresh.Output.Play();
                slot.IsVideoPlaying = true;
                Trace.WriteLine($"[AUDIO] Rebuilt slot {slot.SlotIndex + 1} at {resumeAt:F1}s (attempt {attempt}) — playback resumed");
            }
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[AUDIO] Rebuild resume failed for slot {slot.SlotIndex + 1}: {ex.GetType().Name}: {ex.Message}");
            slot.IsVideoPlaying = false;
        }
    }

    /// <summary>
    /// Permanent failure: releases the session and marks the cue as failed.
    /// </summary>
    private static void GiveUpSession(InputSlot slot, Session session)
    {
        session.IsClosing = true;
        try { session.Output.Dispose(); } catch { /* ignore */ }
        try { session.Reader.Dispose(); } catch { /* ignore */ }
        try { session.FileStream.Dispose(); } catch { /* ignore */ }
        _sessions.Remove(slot);
        slot.IsVideoPlaying = false;
        slot.HasLoadFailed = true;
    }

    public static void Play(InputSlot slot)
    {
        if (!_sessions.TryGetValue(slot, out var session)) return;
        // Resetting here gives each user-started run two fresh rebuild attempts.
        session.RebuildAttempts = 0;    // fresh user intent — earn the rebuild budget back
        // At (or within 250 ms of) the end, rewind so Play restarts the cue.
        if (session.Reader.TotalTime > TimeSpan.Zero
            && session.Reader.CurrentTime >= session.Reader.TotalTime - TimeSpan.FromMilliseconds(250))
        {
            session.Reader.CurrentTime = TimeSpan.Zero;
        }
        session.Output.Play();
    }

    public static void Pause(InputSlot slot)
    {
        if (!_sessions.TryGetValue(slot, out var session)) return;
        session.Output.Pause();
    }

    public static void Seek(InputSlot slot, TimeSpan position)
    {
        if (!_sessions.TryGetValue(slot, out var session)) return;
        var total = session.Reader.TotalTime;
        if (position < TimeSpan.Zero) position = TimeSpan.Zero;
        // A zero TotalTime means the length is unknown, so only the lower bound applies.
        if (total > TimeSpan.Zero && position > total) position = total;
        session.Reader.CurrentTime = position;
    }

    public static void SetMuted(InputSlot slot, bool muted)
    {
        if (!_sessions.TryGetValue(slot, out var session)) return;
        session.Muted = muted;
        session.VolumeProvider.Volume = muted ? 0f : (float)session.Volume;
    }

    public static void SetVolume(InputSlot slot, double volume)
    {
        if (!_sessions.TryGetValue(slot, out var session)) return;
        // Volume is clamped to 0..1; while muted it is stored but the provider stays at 0 until
        // SetMuted(false).
        session.Volume = Math.Clamp(volume, 0, 1);
        if (!session.Muted)
        {
            session.VolumeProvider.Volume = (float)session.Volume;
        }
    }

    public static double GetPosition(InputSlot slot) =>
        _sessions.TryGetValue(slot, out var session) ? session.Reader.CurrentTime.TotalSeconds : 0;

    public static double GetDuration(InputSlot slot) =>
        _sessions.TryGetValue(slot, out var session) ? session.Reader.TotalTime.TotalSeconds : 0;

    /// <summary>
    /// With no session, 1 is reported to match a new session's default volume.
    /// </summary>
    public static double GetVolume(InputSlot slot) =>
        _sessions.TryGetValue(slot, out var session) ? session.Volume : 1;

    public static bool IsOpen(InputSlot slot) => _sessions.ContainsKey(slot);

    public static void Close(InputSlot slot)
    {
        // Removing first means OnPlaybackStopped finds no current session even if the flag below
        // is seen late.
        if (!_sessions.Remove(slot, out var session)) return;
        session.IsClosing = true;
        try { session.Output.Stop(); } catch { /* ignore */ }
        try { session.Output.Dispose(); } catch { /* ignore */ }
        try { session.Reader.Dispose(); } catch { /* ignore */ }
        try { session.FileStream.Dispose(); } catch { /* ignore */ }
    }

    // StreamMediaFoundationReader handles MP3 framing/metadata more reliably than
    // AudioFileReader for real-world files.
    private static bool TryCreateSession(InputSlot slot, string path, out Session? session)
    {
        session = null;
        try
        {
            // ReadWrite sharing lets other processes keep writing the file while it is open for
            // playback.
            var fileStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            var reader = new StreamMediaFoundationReader(fileStream);
            var volumeProvider = new VolumeSampleProvider(reader.ToSampleProvider())
            {
                Volume = slot.AudioEnabled ? 1f : 0f,
            };
            // Shared mode with 50 ms latency; Init takes the volume stage so mute and volume apply
            // to what is rendered.
            var output = new WasapiOut(AudioClientShareMode.Shared, 50);
            output.Init(volumeProvider.ToWaveProvider());

            var createdSession = new Session
            {
                Path = path,
                FileStream = fileStream,
                Reader = reader,
                VolumeProvider = volumeProvider,
                Output = output,
                Muted = !slot.AudioEnabled,
            };
            // The handler captures this exact session, so a stop from a replaced session is
            // rejected by the ReferenceEquals check.
            output.PlaybackStopped += (_, e) => OnPlaybackStopped(slot, createdSession, e);
            session = createdSession;
            return true;
        }
        catch (Exception)
        {
            // Any failure while building marks the slot failed; partly created objects are not
            // disposed here.
            slot.HasLoadFailed = true;
            return false;
        }
    }
}
