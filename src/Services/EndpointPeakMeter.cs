using System;
using System.Diagnostics;
using System.Windows.Threading;
using NAudio.CoreAudioApi;

namespace DralaFen.App.Services;

/// <summary>
/// The Settings test-sound meter: the peak of whatever the main output is playing, read from the
/// endpoint's own meter every 40 ms on a timer of the caller's dispatcher, so every sample reaches
/// the caller on its UI thread. It follows the default output. A read that fails, or no output at
/// all, is reported as (false, 0) so the caller shows no signal; the next tick tries again.
/// </summary>
internal sealed class EndpointPeakMeter : IDisposable
{
    private static readonly TimeSpan SampleInterval = TimeSpan.FromMilliseconds(40);

    private readonly Action<bool, float> _onSample;
    private readonly MMDeviceEnumerator _enumerator;
    private readonly MasterVolumeControl.Sink _sink;
    private readonly DispatcherTimer _timer;
    private MMDevice? _device;
    private bool _disposed;
    private long _reads, _readTicks, _readMaxTicks, _failures, _acquires;

    public EndpointPeakMeter(Dispatcher dispatcher, Action<bool, float> onSample)
    {
        _onSample = onSample;
        _enumerator = new MMDeviceEnumerator();
        // A default change arrives on an audio thread. The old endpoint is dropped on the
        // dispatcher, between two reads, and the next tick opens the new default.
        _sink = new MasterVolumeControl.Sink(() => dispatcher.BeginInvoke(new Action(() => { if (!_disposed) Release(); })));
        _enumerator.RegisterEndpointNotificationCallback(_sink);
        // This constructor starts the timer.
        _timer = new DispatcherTimer(SampleInterval, DispatcherPriority.Normal, OnTick, dispatcher);
    }

    /// <summary>The friendly name of the output being metered; null while there is none.</summary>
    public string? DeviceName { get; private set; }

    /// <summary>
    /// The ids of the default render endpoint for the console and the multimedia role, read fresh
    /// from Windows; null for a role with no default or when the read fails.
    /// </summary>
    public static (string? Console, string? Multimedia) ReadDefaultRenderIds()
    {
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            return (DefaultId(enumerator, Role.Console), DefaultId(enumerator, Role.Multimedia));
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[AUDIOTEST] default read-back FAILED: {ex.GetType().Name}: {ex.Message}");
            return (null, null);
        }

        static string? DefaultId(MMDeviceEnumerator enumerator, Role role)
        {
            if (!enumerator.HasDefaultAudioEndpoint(DataFlow.Render, role)) return null;
            using var device = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, role);
            return device.ID;
        }
    }

    public string DescribeCost() =>
        $"reads={_reads} avgUs={(_reads == 0 ? 0 : _readTicks * 1e6 / Stopwatch.Frequency / _reads):F1} " +
        $"maxUs={_readMaxTicks * 1e6 / Stopwatch.Frequency:F1} failures={_failures} acquires={_acquires}";

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _timer.Stop();
        try { _enumerator.UnregisterEndpointNotificationCallback(_sink); } catch { }
        Release();
        try { _enumerator.Dispose(); } catch { }
    }

    private void OnTick(object? sender, EventArgs e)
    {
        if (_disposed) return;
        bool ok = false;
        float peak = 0f;
        long t0 = Stopwatch.GetTimestamp();
        try
        {
            _device ??= Acquire();
            if (_device is not null)
            {
                peak = _device.AudioMeterInformation.MasterPeakValue;
                ok = true;
            }
        }
        catch (Exception ex)
        {
            // The endpoint is dropped, so the next tick opens the default afresh.
            _failures++;
            if (_failures == 1)
                Trace.WriteLine($"[AUDIOTEST] meter read FAILED on '{DeviceName}': {ex.GetType().Name}: {ex.Message}");
            Release();
        }
        finally
        {
            long d = Stopwatch.GetTimestamp() - t0;
            _reads++;
            _readTicks += d;
            if (d > _readMaxTicks) _readMaxTicks = d;
        }
        // Outside the try, so a fault in the caller's handler is not counted as a failed read.
        _onSample(ok, peak);
    }

    private MMDevice? Acquire()
    {
        if (!_enumerator.HasDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia)) return null;
        var device = _enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
        DeviceName = device.FriendlyName;
        _acquires++;
        Trace.WriteLine($"[AUDIOTEST] meter acquire: '{DeviceName}'");
        return device;
    }

    private void Release()
    {
        try { _device?.Dispose(); } catch { }
        _device = null;
        DeviceName = null;
    }
}
