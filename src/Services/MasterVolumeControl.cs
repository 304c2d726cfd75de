/*
 * Wraps the volume of the default multimedia output device so a UI slider can read and set it.
 * Every level, mute or device change reaches the owner through onChanged, run on the given
 * dispatcher. The one exception is the first acquire, which runs inline in the constructor. When
 * the default output changes, the sink queues a re-acquire that swaps to the new device. SetLevel
 * writes are timed and counted for DescribeCost, and notifications caused by this instance's own
 * writes are filtered out.
 */
using System;
using System.Diagnostics;
using System.Windows.Threading;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;

namespace DralaFen.App.Services
{
    internal sealed class MasterVolumeControl : IDisposable
    {
        public bool IsAvailable => _volume != null;
        /// <summary>
        /// Fresh per instance, so echoes from this instance's writes are told apart from changes
        /// made by any other program or instance.
        /// </summary>
        private readonly Guid _context = Guid.NewGuid();
        private readonly Dispatcher _dispatcher;
        private readonly Action<float, bool, string> _onChanged;
        private readonly MMDeviceEnumerator _enumerator;
        private readonly Sink _sink;
        private MMDevice _device;
        private AudioEndpointVolume _volume;
        private bool _disposed;
        /// <summary>
        /// Read only by DescribeCost. _externalChanges counts notifications whose context is not
        /// _context.
        /// </summary>
        private long _writes, _writeTicks, _writeMaxTicks, _externalChanges;
        public MasterVolumeControl(Dispatcher dispatcher, Action<float, bool, string> onChanged)
        {
            _dispatcher = dispatcher; _onChanged = onChanged;
            _enumerator = new MMDeviceEnumerator();
            // The sink may be called on another thread, so the re-acquire is queued to the
            // dispatcher and skipped if disposal happens before it runs.
            _sink = new Sink(() => _dispatcher.BeginInvoke(new Action(() => { if (!_disposed) Acquire("default output changed"); })));
            _enumerator.RegisterEndpointNotificationCallback(_sink);
            // Runs synchronously, so onChanged fires once before the constructor returns.
            Acquire("opened");
        }
        public void SetLevel(float level)
        {
            if (_disposed || _volume == null) return;
            // The finally block times and counts every attempt, failed writes included.
            long t0 = Stopwatch.GetTimestamp();
            // Out-of-range input is pinned, e.g. 1.5 becomes 1.0 and -0.2 becomes 0.
            try { _volume.MasterVolumeLevelScalar = Math.Clamp(level, 0f, 1f); }
            catch (Exception e)
            {
                Trace.WriteLine($"[AUDIOTEST] volume write FAILED: {e.GetType().Name}: {e.Message}");
            }
            finally { long d = Stopwatch.GetTimestamp() - t0; _writes++; _writeTicks += d; if (d > _writeMaxTicks) _writeMaxTicks = d; }
        }
        /// <summary>
        /// Ticks become microseconds through Frequency. For example, at 10,000,000 ticks per
        /// second, two writes totalling 300 ticks give avgUs 15.0.
        /// </summary>
        public string DescribeCost() =>
            $"writes={_writes} avgUs={(_writes == 0 ? 0 : _writeTicks * 1e6 / Stopwatch.Frequency / _writes):F1} maxUs={_writeMaxTicks * 1e6 / Stopwatch.Frequency:F1} externalChanges={_externalChanges}";
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            // Unregistering first stops new re-acquires from being queued, and ones already queued
            // see _disposed and do nothing.
            try { _enumerator.UnregisterEndpointNotificationCallback(_sink); } catch { }
            Release();
            try { _enumerator.Dispose(); } catch { }
        }
        private void Acquire(string why)
        {
            // Detaches the handler and disposes the previous device first, so repeated acquires
            // never stack handlers.
            Release();
            try
            {
                if (!_enumerator.HasDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia))
                {
                    Trace.WriteLine($"[AUDIOTEST] volume acquire ({why}): no default output — slider disabled");
                    // Level 0, unmuted and a null name tell the owner there is no usable device,
                    // and IsAvailable is false.
                    _onChanged(0f, false, null); return;
                }
                _device = _enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
                _volume = _device.AudioEndpointVolume;
                _volume.NotificationGuid = _context;   // tag our own echoes
                _volume.OnVolumeNotification += OnVolumeNotification;
                float lvl = _volume.MasterVolumeLevelScalar;
                bool muted = _volume.Mute;
                Trace.WriteLine($"[AUDIOTEST] volume acquire ({why}): '{_device.FriendlyName}' at {lvl:P0}, muted={muted}");
                _onChanged(lvl, muted, _device.FriendlyName);
            }
            catch (Exception e)
            {
                // Drops a partly acquired device so IsAvailable stays false after the failure.
                Release();
                Trace.WriteLine($"[AUDIOTEST] volume acquire FAILED ({why}): {e.GetType().Name}: {e.Message}");
                _onChanged(0f, false, null);
            }
        }
        private void Release()
        {
            try { if (_volume != null) _volume.OnVolumeNotification -= OnVolumeNotification; } catch { }
            try { _device?.Dispose(); } catch { }
            _volume = null; _device = null;
        }
        private void OnVolumeNotification(AudioVolumeNotificationData data)
        {
            if (data.Guid == _context) return;      // our own slider write echoing back
            // Level and mute are copied now, but the device name is read later on the dispatcher
            // and is null if the device was released in between.
            float lvl = data.MasterVolume; bool muted = data.Muted;
            _dispatcher.BeginInvoke(new Action(() => { if (_disposed) return; _externalChanges++; _onChanged(lvl, muted, _device?.FriendlyName); }));
        }
        internal sealed class Sink : IMMNotificationClient
        {
            private readonly Action _reacquire;
            public Sink(Action reacquire) => _reacquire = reacquire;
            public void OnDeviceStateChanged(string deviceId, DeviceState newState) { }
            public void OnDeviceAdded(string pwstrDeviceId) { }
            public void OnDeviceRemoved(string deviceId) { }
            public void OnDefaultDeviceChanged(DataFlow flow, Role role, string defaultDeviceId)
            { if (flow == DataFlow.Render && role == Role.Multimedia) _reacquire(); }
            public void OnPropertyValueChanged(string pwstrDeviceId, PropertyKey key) { }
        }
    }
}
