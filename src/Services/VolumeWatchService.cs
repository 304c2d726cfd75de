using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;
using NAudio.CoreAudioApi;
using DralaFen.App.Services;

namespace DralaFen.App.Services;

/// <summary>
/// The windows-volume-low card's data source. Event-driven: the default render endpoint's volume
/// notifications are marshalled to the UI dispatcher; no polling.
///
/// THE LIFECYCLE is re-acquire-at-change. A cached default-device <c>MMDevice</c> reports the OLD
/// device after a switch, so each <see cref="AudioOutputService.DevicesRefreshed"/> that changes the
/// default device id releases the old subscription and acquires the current default endpoint.
///
/// BAD = muted OR master &lt; 50%; OK = neither. The card RAISES only at the 40 s evaluation that
/// startup or a device change schedules, and then only while the reading is bad. A live change to OK
/// dismisses a shown toast; a live change to BAD raises nothing by itself.
///
/// This service never writes volume, mute, or the default device — it reads and dismisses.
/// </summary>
internal sealed class VolumeWatchService : IDisposable
{
    /// <summary>
    /// Compared against the 0–1 scalar, so a level below 50% is bad and exactly 0.50 is OK.
    /// </summary>
    private const float LowVolumeThreshold = 0.50f;

    // The settle evaluation: the only point at which the card can be raised.
    private static readonly TimeSpan EvaluationDelay = TimeSpan.FromSeconds(40);

    private readonly Dispatcher _dispatcher;
    private readonly AudioOutputService _audio;
    private readonly MMDeviceEnumerator _enumerator;
    private readonly System.Windows.Threading.DispatcherTimer _evaluate;
    private MMDevice? _endpoint;
    private AudioEndpointVolume? _endpointVolume;
    private string? _endpointId;

    // The id of the currently watched endpoint, stamped at acquire and cleared by ReleaseEndpoint().
    private static string? _tracedEndpointId;
    internal static string? TracedEndpointId => _tracedEndpointId;

    /// <summary>
    /// Set when the evaluation raises the toast and cleared when it leaves the screen. While it is
    /// false, live OK changes do nothing.
    /// </summary>
    private bool _toastShowing;
    private bool _disposed;

    public event Action? ToastRequested;
    public event Action? ToastResolved;

    public VolumeWatchService(AudioOutputService audio)
    {
        _dispatcher = Application.Current.Dispatcher;
        _audio = audio;
        _enumerator = new MMDeviceEnumerator();
        _audio.DevicesRefreshed += OnDevicesRefreshed;
        _evaluate = new System.Windows.Threading.DispatcherTimer { Interval = EvaluationDelay };
        _evaluate.Tick += OnEvaluateTick;
        // Acquired before the timer starts, so the first evaluation has an endpoint to read if one
        // exists.
        AcquireEndpoint("startup");
        _evaluate.Start();
        Trace.WriteLine(
            $"[VOLUME] Watch started — evaluating in {EvaluationDelay.TotalSeconds:0}s. " +
            "The card is raised ONLY by that evaluation, which only an audio output device change re-arms; the live subscription resolves and re-acquires, never raises. 🔴 This service NEVER writes volume or mute.");
    }

    /// <summary>
    /// The sound-settings action. 🔴 Opening the page resolves nothing: the toast stays up.
    /// </summary>
    public static void OpenSoundSettings()
    {
        try
        {
            Process.Start(new ProcessStartInfo { FileName = "ms-settings:sound", UseShellExecute = true });
            Trace.WriteLine("[VOLUME] Open sound settings: launched 'ms-settings:sound'. 🔴 Opening the page resolves nothing — the toast stays up.");
        }
        catch (Exception ex)
        {
            Trace.WriteLine("[VOLUME] Sound-settings launch FAILED: " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    public void NotifyToastLeftScreen(string via)
    {
        // Clearing this stops live OK changes from resolving a toast that is already gone. The
        // next raise needs a new evaluation.
        _toastShowing = false;
        Trace.WriteLine("[VOLUME] Toast left the screen (" + via + ") — it will not return until the audio output device changes.");
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _evaluate.Stop();
        _evaluate.Tick -= OnEvaluateTick;
        _audio.DevicesRefreshed -= OnDevicesRefreshed;
        ReleaseEndpoint();
        try { _enumerator.Dispose(); } catch { }
        Trace.WriteLine("[VOLUME] Watch disposed");
    }

    private void AcquireEndpoint(string via)
    {
        if (_disposed) return;
        // Always released first, so only one subscription is ever held. On failure the catch
        // releases again to leave no half-acquired state.
        ReleaseEndpoint();
        try
        {
            if (!_enumerator.HasDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia))
            {
                Trace.WriteLine("[VOLUME] Acquire (" + via + "): no default render endpoint — nothing to watch.");
                return;
            }
            _endpoint = _enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            _endpointId = _endpoint.ID;
            _tracedEndpointId = _endpointId;
            _endpointVolume = _endpoint.AudioEndpointVolume;
            _endpointVolume.OnVolumeNotification += OnVolumeNotification;
            Trace.WriteLine(
                $"[VOLUME] Acquire ({via}): watching '{_endpoint.FriendlyName}' — {_endpointVolume.MasterVolumeLevelScalar:P0}, muted={_endpointVolume.Mute} " +
                $"(logged only — the {EvaluationDelay.TotalSeconds:0}s evaluation decides).");
        }
        catch (Exception ex)
        {
            Trace.WriteLine(
                $"[VOLUME] Acquire ({via}) FAILED: {ex.GetType().Name}: {ex.Message}. " +
                "No watch until the next device change.");
            ReleaseEndpoint();
        }
    }

    /// <summary>
    /// Releases the subscription and the endpoint, and clears the watched id so the next device
    /// refresh always re-acquires.
    /// </summary>
    private void ReleaseEndpoint()
    {
        if (_endpointVolume != null)
        {
            try { _endpointVolume.OnVolumeNotification -= OnVolumeNotification; }
            catch { }
            try { _endpointVolume.Dispose(); } catch { }
            _endpointVolume = null;
        }
        if (_endpoint != null)
        {
            try { _endpoint.Dispose(); } catch { }
            _endpoint = null;
        }
        _endpointId = null;
        _tracedEndpointId = null;
    }

    private void OnDevicesRefreshed(object? sender, EventArgs e)
    {
        if (_disposed) return;
        var id = _audio.DefaultDevice?.Id;
        // Both are null when there is no default device and nothing is watched, so the event is
        // ignored. A refresh with an unchanged id does not restart the 40 s timer.
        if (id == _endpointId) return;

        Trace.WriteLine(
            "[VOLUME] Default output device changed — re-acquiring the volume handle (a cached one would report the OLD device) and restarting the " +
            $"{EvaluationDelay.TotalSeconds:0}s evaluation. 🔴 This is the ONLY retrigger.");
        AcquireEndpoint("default-device change");
        // Stop then Start resets the interval, so the evaluation comes a full 40 s after the
        // latest change.
        _evaluate.Stop();
        _evaluate.Start();
    }

    private static bool IsBad(bool muted, float level) => muted || level < LowVolumeThreshold;

    private void OnVolumeNotification(AudioVolumeNotificationData data)
    {
        if (_disposed) return;
        var muted = data.Muted;
        var level = data.MasterVolume;
        // The notification arrives on an audio thread. Muted and level are copied before
        // marshalling so the UI handler does not read the notification data later.
        _dispatcher.BeginInvoke(new Action(() => HandleVolumeChange(muted, level)));
    }

    /// <summary>
    /// A live change to OK resolves a shown toast, whatever caused it; a live change to BAD raises nothing.
    /// </summary>
    private void HandleVolumeChange(bool muted, float level)
    {
        if (_disposed || !_toastShowing) return;
        if (IsBad(muted, level)) return;
        Trace.WriteLine($"[VOLUME] Resolved live — {level:P0}, muted={muted}. Dismissing the toast.");
        ToastResolved?.Invoke();
    }

    private void OnEvaluateTick(object? sender, EventArgs e)
    {
        // The timer stops on its first tick, so each arm yields exactly one evaluation.
        _evaluate.Stop();
        if (_disposed || _endpointVolume == null) return;
        try
        {
            var muted = _endpointVolume.Mute;
            var level = _endpointVolume.MasterVolumeLevelScalar;
            var bad = IsBad(muted, level);
            Trace.WriteLine($"[VOLUME] {EvaluationDelay.TotalSeconds:0}s evaluation: {level:P0}, muted={muted} → {(bad ? "BAD" : "ok")}.");
            // A bad reading with the toast already up raises nothing further. An OK reading never
            // raises.
            if (!bad || _toastShowing) return;
            _toastShowing = true;
            Trace.WriteLine($"[VOLUME] Raising the toast ({EvaluationDelay.TotalSeconds:0}s evaluation).");
            ToastRequested?.Invoke();
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[VOLUME] Evaluation read FAILED: {ex.GetType().Name}: {ex.Message}. No toast.");
        }
    }
}
