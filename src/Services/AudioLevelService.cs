using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using NAudio.Wave;
using DralaFen.App.Models;

namespace DralaFen.App.Services;

/// <summary>
/// Drives the live audio-level meters of the input slots.
///
/// This service keeps a small pool of dedicated <see cref="StreamMediaFoundationReader"/>-based
/// readers — one per actively-playing file slot — on background threads. Each one streams the
/// same source file as the real playback and follows the slot's playback position (the same
/// <see cref="AudioPlaybackService.GetPosition"/> used for audio slots) and current volume. The
/// per-buffer peak is posted at most every ~50 ms to the slot's <see cref="InputSlot.LiveAudioLevel"/>.
/// Readers are stopped as soon as a slot is no longer playing, which sets its level back to zero.
///
/// Thread-safety: file handles are opened/owned only by the reader objects and read on their
/// background threads; the main thread (inside a <c>DispatcherTimer</c> tick) only hands over
/// position/volume under a lock and creates/stops readers.
/// </summary>
internal sealed class AudioLevelService : IDisposable
{
    private readonly ObservableCollection<InputSlot> _slots;
    private readonly Dispatcher _dispatcher;
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// At most one reader per slot. An entry is replaced when the slot's file path changes and
    /// removed when the slot is no longer wanted.
    /// </summary>
    private readonly Dictionary<InputSlot, SlotLevelReader> _readers = new();
    // Readers that failed to open (bad/truncated/unsupported file): remembered until the slot
    // picks a different path (user replaced the file), not retried every 100 ms
    private readonly Dictionary<InputSlot, string> _openFailed = new();
    private bool _disposed;

    /// <summary>Toggle for the level meters. When false, all readers are stopped on the
    /// next tick and the levels fall back to zero.</summary>
    public bool Enabled { get; set; } = true;

    public AudioLevelService(ObservableCollection<InputSlot> slots)
    {
        _slots = slots;
        _dispatcher = Application.Current.Dispatcher;
        // 100 ms is fast enough for smooth meter motion
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        _timer.Tick += Tick;
        _timer.Start();
        Trace.WriteLine("[AUDIOLVL] AudioLevelService started (100ms UI tick)");
    }

    /// <summary>
    /// Runs on the UI thread every 100 ms. A slot keeps a reader only while all the conditions for
    /// a wanted slot hold; on any other tick its reader is stopped and its level falls to zero.
    /// </summary>
    private void Tick(object? sender, EventArgs e)
    {
        if (_disposed) return;

        foreach (var slot in _slots)
        {
            bool kindActive = slot.Type is InputType.Video or InputType.ImageFolder or InputType.Audio;
            var player = slot.ActiveMediaElement;
            // Audio slots play via the shared AudioPlaybackService session (no MediaElement
            // Position/Volume at all), so their data is sampled straight from there;
            // the other kinds read the element.
            bool isAudioSlot = slot.Type == InputType.Audio;
            // For non-Audio kinds the path comes from the element's source URI, so a null player
            // or source leaves the slot unwanted.
            string? localPath = isAudioSlot ? slot.FilePath : player?.Source?.LocalPath;
            // A reader is only possible for an existing local file; the NDI URI etc. is never a reader source
            bool hasReadableFile = isAudioSlot
                ? !string.IsNullOrEmpty(localPath) && File.Exists(localPath)
                : player?.Source != null && player.Source.IsFile;
            bool wanted = Enabled
                && kindActive && slot.IsVideoPlaying && slot.IsMediaReady
                && hasReadableFile;

            if (wanted)
            {
                // A reader is reused only while it reads the same path; a changed path opens a new
                // reader on the new file.
                if (!_readers.TryGetValue(slot, out var reader) || reader.Path != localPath)
                {
                    // Not created or the slot's file changed since: a broken file stays skipped
                    // until a different path is picked
                    if (_openFailed.TryGetValue(slot, out var failedPath) && failedPath == localPath)
                        continue;
                    // Disposing the old reader posts a zero level before the replacement starts
                    // publishing.
                    reader?.Dispose();
                    try
                    {
                        reader = new SlotLevelReader(slot, localPath!, _dispatcher);
                        _readers[slot] = reader;
                        _openFailed.Remove(slot);
                        Trace.WriteLine($"[AUDIOLVL] Reader opened: slot={slot.SlotIndex + 1}, file={Path.GetFileName(localPath!)}");
                    }
                    catch (Exception ex)
                    {
                        // The previous reader, if any, was already disposed above, so its entry
                        // must not stay in the map.
                        _readers.Remove(slot);
                        _openFailed[slot] = localPath!;
                        Trace.WriteLine($"[AUDIOLVL] Reader open FAILED (giving up until path changes): slot={slot.SlotIndex + 1}, file={Path.GetFileName(localPath!)}, {ex.GetType().Name}: {ex.Message}");
                        // Skips SetSync, since no reader exists for this slot.
                        continue;
                    }
                }

                // Seconds, compared inside the reader with its own stream position to decide when
                // to seek.
                double position = isAudioSlot
                    ? AudioPlaybackService.GetPosition(slot)
                    : player!.Position.TotalSeconds;
                float volume = isAudioSlot
                    ? (float)AudioPlaybackService.GetVolume(slot)
                    : (float)player!.Volume;
                // The reader seeks its own stream whenever it drifts past the threshold
                // (loop wrap, RESTART, seek gesture); the per-buffer peak is exponentially
                // smoothed inside the reader.
                reader.SetSync(position, volume);
            }
            else if (_readers.TryGetValue(slot, out var reader))
            {
                reader.Dispose();
                _readers.Remove(slot);
                Trace.WriteLine($"[AUDIOLVL] Reader stopped: slot={slot.SlotIndex + 1}");
            }
        }
    }

    /// <summary>
    /// The timer stops first so no tick can open a new reader during teardown. Each reader may wait
    /// up to 300 ms in its join, so this can take that long per playing slot.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _timer.Stop();
        _timer.Tick -= Tick;
        foreach (var reader in _readers.Values) reader.Dispose();
        _readers.Clear();
        Trace.WriteLine($"[AUDIOLVL] AudioLevelService disposed");
    }

    /// <summary>
    /// One background loop per actively-playing slot. Streams the same file as the playback
    /// via its own <see cref="StreamMediaFoundationReader"/> (with its own <see cref="FileStream"/>
    /// opened with shared read/write access, so several slots may stream the same source
    /// simultaneously). Each ~40 ms buffer's peak, briefly held and exponentially
    /// smoothed, is scaled by the slot's current volume and posted to the UI.
    /// Jump detection in one threshold: when the main thread's reported position differs from
    /// the reader's own position by more than <see cref="SeekThresholdSec"/>, the reader seeks —
    /// covers loop wrap, RESTART, and seek gestures without needing event hooks.
    /// </summary>
    private sealed class SlotLevelReader : IDisposable
    {
        // ~200 ms: far enough past the normal 40 ms-per-buffer progression to fire exactly
        // once per intended discontinuity (jump direction or continuous drag both fine)
        private const double SeekThresholdSec = 0.2;
        // 40 ms of samples per read: small enough for fast release response,
        // large enough to smooth out per-sample jitter
        private const int BufferMs = 40;
        // Dispatcher post throttle: no point flooding the UI thread at the file's buffer rate
        private const int PublishThrottleMs = 50;
        // Peak-hold via exponential decay: 0.85/buffer ≈ 250 ms time constant — responsive
        // enough to show music pulse and fade-out
        private const float DecayPerBuffer = 0.85f;

        private readonly InputSlot _slot;
        public string Path { get; }
        private readonly Dispatcher _dispatcher;
        private readonly Thread _thread;
        private readonly FileStream _fileStream;
        private readonly StreamMediaFoundationReader _reader;
        private readonly ISampleProvider _samples;

        /// <summary>
        /// Read by the background loop and by posted UI callbacks; only Dispose clears it.
        /// </summary>
        private volatile bool _running = true;
        /// <summary>
        /// Guards _targetPos and _volume together, so the loop always sees a position and volume
        /// from the same SetSync call.
        /// </summary>
        private readonly object _sync = new();
        private double _targetPos;
        /// <summary>
        /// Stays 0 until the first SetSync, so any level computed before then is posted as zero.
        /// </summary>
        private float _volume;

        public SlotLevelReader(InputSlot slot, string path, Dispatcher dispatcher)
        {
            _slot = slot;
            Path = path;
            _dispatcher = dispatcher;
            // ReadWrite sharing lets this stream open while playback or another reader already
            // holds the same file.
            _fileStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            _reader = new StreamMediaFoundationReader(_fileStream);
            _samples = _reader.ToSampleProvider();
            // Background thread, so a reader still running at shutdown does not keep the process
            // alive.
            _thread = new Thread(Loop) { IsBackground = true, Name = $"AudioLevel-slot{slot.SlotIndex + 1}" };
            _thread.Start();
        }

        public void SetSync(double positionSeconds, float volume)
        {
            lock (_sync) { _targetPos = positionSeconds; _volume = volume; }
        }

        private void Loop()
        {
            int sampleRate = _samples.WaveFormat.SampleRate;
            int channels = _samples.WaveFormat.Channels;
            // Counts interleaved floats across all channels. At 48 kHz stereo: 48000 × 2 × 40 /
            // 1000 = 3840 floats, i.e. 40 ms of audio. Math.Max keeps at least one float per
            // channel when the formula would round down to zero.
            int samplesPerBuffer = Math.Max(channels, sampleRate * channels * BufferMs / 1000);
            var buffer = new float[samplesPerBuffer];
            float decayed = 0f;
            // MinValue makes the first non-empty buffer publish immediately.
            var lastPublish = DateTime.MinValue;

            while (_running)
            {
                try
                {
                    double target; float volume;
                    lock (_sync) { target = _targetPos; volume = _volume; }
                    if (target < 0) target = 0;

                    // Seek threshold: main thread drifted from our stream by more than the
                    // threshold (loop wrap, RESTART, seek gesture). Clamp TargetPos at file
                    // duration so an overshoot (user drags seek past the known end) settles
                    // at end-of-file and the reader runs out silently instead of chasing
                    // an impossible target
                    if (Math.Abs(_reader.CurrentTime.TotalSeconds - target) > SeekThresholdSec)
                    {
                        double totalSec = _reader.TotalTime.TotalSeconds;
                        // A TotalTime of zero means the duration is unknown, and the target is
                        // then used unclamped.
                        _reader.CurrentTime = TimeSpan.FromSeconds(totalSec > 0 ? Math.Min(target, totalSec) : target);
                    }

                    int read = _samples.Read(buffer, 0, samplesPerBuffer);
                    // At end of stream nothing is read and nothing is posted. The loop keeps
                    // polling and resumes once a backward jump in the target triggers a seek.
                    if (read <= 0)
                    {
                        Thread.Sleep(BufferMs);
                        continue;
                    }

                    float peak = 0f;
                    for (int i = 0; i < read; i++)
                    {
                        float a = Math.Abs(buffer[i]);
                        if (a > peak) peak = a;
                    }
                    // Rises instantly and falls by 15% per buffer. Example: a peak of 0.8 followed
                    // by silence gives 0.68, 0.578, 0.491. Since -1/ln(0.85) ≈ 6.2 buffers, it
                    // takes about 250 ms to fall to roughly 37%.
                    decayed = peak > decayed ? peak : decayed * DecayPerBuffer;
                    // Volume is applied after smoothing, so a volume change shows on the next
                    // buffer instead of decaying in.
                    float raw = decayed * volume;
                    // Keeps the published level within 0..1 whatever the sample values and volume.
                    if (raw < 0f) raw = 0f;
                    else if (raw > 1f) raw = 1f;

                    var now = DateTime.UtcNow;
                    // With the 40 ms sleep per pass, the 50 ms throttle posts roughly every second
                    // buffer.
                    if ((now - lastPublish).TotalMilliseconds >= PublishThrottleMs)
                    {
                        lastPublish = now;
                        // Copied into a local so the queued callback posts this buffer's value.
                        double published = raw;
                        // Checked here and again inside the callback, so a post still queued when
                        // Dispose runs cannot overwrite the zero that Dispose posts.
                        if (_running)
                            _dispatcher.BeginInvoke(() => { if (_running) _slot.LiveAudioLevel = published; });
                    }
                    // Sleeping one buffer length keeps the stream advancing at roughly playback
                    // speed; drift beyond 0.2 s is corrected by a seek.
                    Thread.Sleep(BufferMs);
                }
                catch (Exception ex)
                {
                    Trace.WriteLine($"[AUDIOLVL] Reader loop error: slot={_slot.SlotIndex + 1}, {ex.GetType().Name}: {ex.Message}");
                    // The loop survives an error and retries after 100 ms; only Dispose ends it.
                    Thread.Sleep(100);
                }
            }
        }

        public void Dispose()
        {
            _running = false;
            // Waits at most 300 ms for the loop to exit before the reader and stream are disposed.
            try { _thread.Join(300); } catch { /* ignore */ }
            // The reader is disposed before the stream it reads from.
            try { _reader.Dispose(); } catch { /* ignore */ }
            try { _fileStream.Dispose(); } catch { /* ignore */ }
            // Invoke zero on the UI thread after our own reset (runs after any post pending)
            _dispatcher.BeginInvoke(() => _slot.LiveAudioLevel = 0d);
        }
    }
}
