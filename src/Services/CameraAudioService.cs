using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using DralaFen.App.Models;

namespace DralaFen.App.Services;

/// <summary>
/// Camera-slot audio plumbing: per-slot WASAPI capture from the
/// camera's audio endpoint + WasapiOut rendering to the default output,
/// with volume/mute shaping in between.
///
/// Per-session EndpointIds let each camera audio track be its
/// OWN WasapiCapture → WasapiOut pair, mixing independently.
/// On capture death (audio device lost) the slot carries
/// CameraFailure.AudioDeviceLost.
/// </summary>
internal static class CameraAudioService
{
    /// <summary>
    /// Open + start a camera slot's capture/render session against its
    /// EndpointId. Muted start. False = no session (no slot, no
    /// EndpointId, endpoint not active, or open failed).
    /// </summary>
    internal static bool Open(InputSlot slot, string endpointId)
    {
        if (slot == null || string.IsNullOrEmpty(endpointId)) return false;
        // Opening an already-open slot is a no-op success; the existing session keeps its endpoint
        // even if a different id is passed.
        if (_sessions.ContainsKey(slot)) return true;
        MMDevice? device = null;
        WasapiCapture? capture = null;
        WasapiOut? output = null;
        try
        {
            using var mmde = new MMDeviceEnumerator();
            device = mmde.GetDevice(endpointId);
            // Disabled, unplugged or absent endpoints are refused up front, so no capture is
            // attempted on a dead device.
            if (device == null || device.State != DeviceState.Active)
            {
                Trace.WriteLine($"[CAMAUDIO] slot={slot.SlotIndex + 1} endpoint not active — no audio session");
                return false;
            }
            var renderDevice = mmde.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);

            capture = new WasapiCapture(device);
            // The buffer holds at most 500 ms; when render falls behind, new samples are dropped
            // rather than latency growing without bound.
            var buffered = new BufferedWaveProvider(capture.WaveFormat)
            {
                DiscardOnBufferOverflow = true,
                BufferDuration = TimeSpan.FromMilliseconds(500),
            };
            var renderFormat = renderDevice.AudioClient.MixFormat;
            ISampleProvider provider = buffered.ToSampleProvider();
            // Mono camera audio is duplicated to both channels so it isn't heard from one speaker
            // only on a stereo mix format.
            if (provider.WaveFormat.Channels == 1 && renderFormat.Channels >= 2)
                provider = new MonoToStereoSampleProvider(provider);
            // Resampling to the mix format's rate is required because a shared-mode WasapiOut
            // plays at the device mix rate; e.g. 48000 Hz capture to a 44100 Hz mix.
            if (provider.WaveFormat.SampleRate != renderFormat.SampleRate)
                provider = new WdlResamplingSampleProvider(provider, renderFormat.SampleRate);
            // Volume starts at 0 to match Muted = true, so a newly opened camera is silent until
            // unmuted.
            var volume = new VolumeSampleProvider(provider) { Volume = 0f };

            output = new WasapiOut(renderDevice, AudioClientShareMode.Shared, useEventSync: true, latency: 50);
            output.Init(volume);

            var session = new Session
            {
                EndpointId = endpointId,
                Device = device,
                Capture = capture,
                Buffer = buffered,
                VolumeProvider = volume,
                Output = output,
                Slot = slot,
                // No Application.Current in pure unit use: fall back to
                // the current thread's dispatcher.
                Dispatcher = Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher,
                Muted = true,
            };
            // Handlers are attached before StartRecording so the first buffers and early failures
            // are not missed.
            capture.DataAvailable += (_, e) => OnData(session, e);
            capture.RecordingStopped += (_, e) => OnRecordingStopped(session, e);

            // The session is registered before starting so a capture that stops at once still
            // finds its session, and Close can reach it.
            _sessions[slot] = session;
            capture.StartRecording();
            output.Play();
            Trace.WriteLine($"[CAMAUDIO] slot={slot.SlotIndex + 1} OPEN '{device.FriendlyName}' " +
                            $"capture={capture.WaveFormat} render={renderFormat} (muted)");
            return true;
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[CAMAUDIO] slot={slot.SlotIndex + 1} OPEN FAILED: {ex.GetType().Name}: {ex.Message}");
            // Each cleanup step is guarded on its own so one failing dispose doesn't skip the
            // rest; the session was never added on this path unless StartRecording or Play threw.
            if (_sessions.Remove(slot, out var added)) added.IsClosing = true;
            try { capture?.StopRecording(); } catch { }
            try { capture?.Dispose(); } catch { }
            try { output?.Dispose(); } catch { }
            return false;
        }
    }

    internal static void SetMuted(InputSlot slot, bool muted)
    {
        if (!_sessions.TryGetValue(slot, out var s)) return;
        s.Muted = muted;
        // The stored Volume survives muting, so unmuting restores the previous level.
        s.VolumeProvider.Volume = muted ? 0f : (float)s.Volume;
    }

    internal static void SetVolume(InputSlot slot, double volume)
    {
        if (!_sessions.TryGetValue(slot, out var s)) return;
        s.Volume = Math.Clamp(volume, 0, 1);
        // While muted only the stored value changes; the audible gain stays 0.
        if (!s.Muted) s.VolumeProvider.Volume = (float)s.Volume;
    }

    internal static double GetVolume(InputSlot slot) =>
        _sessions.TryGetValue(slot, out var s) ? s.Volume : 1.0;

    internal static bool IsOpen(InputSlot slot) => _sessions.ContainsKey(slot);

    internal static int SessionCount => _sessions.Count;

    internal static void Close(InputSlot slot)
    {
        if (!_sessions.Remove(slot, out var s)) return;
        // Set first so the RecordingStopped raised by StopRecording is treated as a deliberate
        // close, not a lost device.
        s.IsClosing = true;
        try { s.Capture.StopRecording(); } catch { }
        try { s.Output.Stop(); } catch { }
        try { s.Output.Dispose(); } catch { }
        try { s.Capture.Dispose(); } catch { }
        try { s.Device.Dispose(); } catch { }
        // The meter is reset on the UI dispatcher because LiveAudioLevel is a UI-bound slot
        // property.
        try { s.Dispatcher.BeginInvoke(() => slot.LiveAudioLevel = 0); }
        catch { }
        Trace.WriteLine($"[CAMAUDIO] slot={slot.SlotIndex + 1} CLOSED");
    }

    internal static void Shutdown()
    {
        // Keys are copied first because Close removes entries from the dictionary being iterated.
        foreach (var slot in new List<InputSlot>(_sessions.Keys))
            Close(slot);
    }

    /// <summary>
    /// WasapiCapture.DataAvailable is delivered on a background thread;
    /// this feeds the per-slot BufferedWaveProvider (thread-safe) and
    /// republishes the peak to the UI dispatcher (the tile meter)
    /// — never the other way round.
    /// </summary>
    private static void OnData(Session s, WaveInEventArgs e)
    {
        // Buffers that arrive after Close begins are ignored so nothing is fed into disposed
        // objects.
        if (s.IsClosing || e.BytesRecorded <= 0) return;
        try
        {
            s.Buffer.AddSamples(e.Buffer, 0, e.BytesRecorded);
            var peak = PeakOf(e.Buffer, e.BytesRecorded, s.Capture.WaveFormat);
            // Instant attack, per-buffer exponential decay — a needle,
            // not a smoothed bar.
            s.Smoothed = peak > s.Smoothed ? peak : s.Smoothed * DecayPerBuffer;
            // The meter scales by Volume even while muted, so it still shows signal on a muted
            // slot.
            var level = Math.Clamp(s.Smoothed * (float)s.Volume, 0f, 1f); // meter shows effective level
            var now = DateTime.UtcNow;
            // At most one UI update per 50 ms per slot; buffers in between still update Smoothed
            // but aren't published.
            if ((now - s.LastPublish).TotalMilliseconds < PublishThrottleMs)
                return;
            s.LastPublish = now;
            // Rechecks IsClosing on the UI thread so a queued update can't overwrite the zero
            // posted by Close.
            s.Dispatcher.BeginInvoke(() => { if (!s.IsClosing) s.Slot.LiveAudioLevel = level; });
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[CAMAUDIO] data error slot={s.Slot.SlotIndex + 1}: {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// Unsigned peak over the buffer, decoded per the capture WaveFormat
    /// encoding — bytes interpreted as shorts would read a silent float
    /// capture as maximum-amplitude noise. Other formats report 0.
    /// </summary>
    private static float PeakOf(byte[] buf, int count, WaveFormat fmt)
    {
        float peak = 0f;
        if (fmt is WaveFormatExtensible ext) fmt = ext.ToStandardWaveFormat();
        if (fmt.Encoding == WaveFormatEncoding.IeeeFloat && fmt.BitsPerSample == 32)
        {
            // A trailing partial sample is ignored; e.g. count 10 reads only the first two floats.
            for (int i = 0; i + 4 <= count; i += 4)
            {
                var v = Math.Abs(BitConverter.ToSingle(buf, i));
                if (v > peak) peak = v;
            }
        }
        else if (fmt.Encoding == WaveFormatEncoding.Pcm && fmt.BitsPerSample == 16)
        {
            for (int i = 0; i + 2 <= count; i += 2)
            {
                // Divides by 32768 so -32768 maps to exactly 1.0 and every value stays within
                // 0..1.
                var v = Math.Abs(BitConverter.ToInt16(buf, i) / 32768f);
                if (v > peak) peak = v;
            }
        }
        return peak;
    }

    private static void OnRecordingStopped(Session s, StoppedEventArgs e)
    {
        if (s.IsClosing)
        {
            return; // Close() initiated — not a failure
        }

        if (e.Exception != null)
        {
            Trace.WriteLine($"[CAMAUDIO] capture stopped slot={s.Slot.SlotIndex + 1}: " +
                            $"{e.Exception.GetType().Name}: {e.Exception.Message}");
        }
        try
        {
            // The failure is published through the slot on the UI
            // dispatcher: meter to zero, slot flagged as audio device lost.
            s.Dispatcher.BeginInvoke(() =>
            {
                s.Slot.LiveAudioLevel = 0;
                // The slot is flagged but the session stays in the dictionary; its resources are
                // released only by Close.
                CameraCaptureService.ApplyFailureToSlot(s.Slot, CameraFailure.AudioDeviceLost, null);
            });
        }
        catch { }
    }

    private static readonly Dictionary<InputSlot, Session> _sessions = new();

    private sealed class Session
    {
        public required string EndpointId;
        public required MMDevice Device;
        public required WasapiCapture Capture;
        public required BufferedWaveProvider Buffer;
        public required VolumeSampleProvider VolumeProvider;
        public required WasapiOut Output;
        public required InputSlot Slot;
        public required Dispatcher Dispatcher;
        public volatile bool IsClosing;
        // Per-buffer peak smoothing: peaks attack instantly and
        // decay by 15%/buffer — a needle, not a bar.
        public float Smoothed;
        public DateTime LastPublish;
        public double Volume = 1.0;
        public bool Muted = true;
    }

    private const int PublishThrottleMs = 50; // UI meter publish rate — a needle, not a wave
    /// <summary>
    /// 0.85 per buffer gives 0.85^4 ≈ 0.52, so a peak halves in about 4 buffers regardless of
    /// buffer length in time.
    /// </summary>
    private const float DecayPerBuffer = 0.85f; // release half-life ~4 buffers
}
