using System;
using System.Diagnostics;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace DralaFen.App.Services;

/// <summary>
/// Keeps the main output awake while Settings is open: a shared-mode stream of silence on the
/// default render endpoint, so an output that sleeps when idle (USB, HDMI and Bluetooth outputs
/// do) does not swallow the start of the test ding. <see cref="HoldCurrentDefault"/> pins it to
/// the default of the moment, letting go of the one held before; <see cref="Dispose"/> lets go.
/// </summary>
internal sealed class OutputWarmHold : IDisposable
{
    private MMDevice? _device;
    private WasapiOut? _output;
    private bool _disposed;

    public void HoldCurrentDefault(string reason)
    {
        if (_disposed) return;
        Release();
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            if (!enumerator.HasDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia))
            {
                Trace.WriteLine($"[AUDIOTEST] warm hold ({reason}): no default output — holding nothing");
                return;
            }
            _device = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            WaveFormat mix;
            using (var client = _device.AudioClient) mix = client.MixFormat;
            // Silence in the endpoint's own mix format, so the shared-mode engine takes it as is.
            _output = new WasapiOut(_device, AudioClientShareMode.Shared, true, 100);
            _output.Init(new SilenceProvider(mix));
            _output.Play();
            Trace.WriteLine($"[AUDIOTEST] warm hold ({reason}): holding '{_device.FriendlyName}' " +
                            $"({mix.SampleRate} Hz, {mix.Channels} ch)");
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[AUDIOTEST] warm hold ({reason}) FAILED: {ex.GetType().Name}: {ex.Message}");
            Release();
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        Release();
    }

    private void Release()
    {
        if (_output is null && _device is null) return;
        try { _output?.Stop(); } catch { }
        try { _output?.Dispose(); } catch { }
        try { _device?.Dispose(); } catch { }
        _output = null;
        _device = null;
        Trace.WriteLine("[AUDIOTEST] warm hold released");
    }
}
