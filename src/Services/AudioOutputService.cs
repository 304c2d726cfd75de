using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;

namespace DralaFen.App.Services;

/// <summary>
/// Tracks the system's active WASAPI render endpoints and tells the file-playback
/// panel which device is currently the OS default. Lets the user pick a playback
/// destination without leaving the app — clicking a device calls
/// <c>IPolicyConfig.SetDefaultEndpoint</c> on every role (Console / Multimedia /
/// Communications) so video apps and system sounds all follow.
///
/// <para><b>Why COM interop:</b><br/>
/// <c>MMDeviceEnumerator</c>, <c>IMMNotificationClient</c> (default-device-change /
/// device-added / removed callbacks) and <c>IPolicyConfig</c> are all classic COM.
/// Registering our own <c>IMMNotificationClient</c> gets us the same signals Windows
/// itself uses, so the panel toggles in lockstep when the user changes the default
/// in the system Sound control panel or via another app.</para>
///
/// <para><b>Debouncing:</b><br/>
/// A single user-perceived change (e.g. installing a driver) fires several
/// <c>OnDeviceStateChanged</c> + <c>OnDefaultDeviceChanged</c> callbacks in quick succession.
/// We coalesce with a 200 ms timer reset so the UI updates exactly once per logical
/// change.</para>
///
/// <para><b>Scope:</b> render endpoints only ({DataFlow.Render}).</para>
/// </summary>
internal sealed partial class AudioOutputService : IDisposable
{
    /// <summary>Undocumented Windows audio-policy interface, used only to switch the
    /// OS-default render endpoint.</summary>
    [ComImport, Guid("f8679f50-850a-41cf-9c72-430f290290c8"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IPolicyConfig
    {
        // Only SetDefaultEndpoint is called. The other slots are declared purely so
        // the COM vtable layout matches; we never invoke them.
        [PreserveSig] int GetMixFormat(string pszDeviceName, nint ppFormat);
        [PreserveSig] int GetDeviceFormat(string pszDeviceName, bool bDefault, nint ppFormat);
        [PreserveSig] int ResetDeviceFormat(string pszDeviceName);
        [PreserveSig] int SetDeviceFormat(string pszDeviceName, nint pEndpointFormat, nint pMixFormat);
        [PreserveSig] int GetProcessingPeriod(string pszDeviceName, bool bDefault, nint pmftDefaultPeriod, nint pmftMinimumPeriod);
        [PreserveSig] int SetProcessingPeriod(string pszDeviceName, nint pmftPeriod);
        [PreserveSig] int GetShareMode(string pszDeviceName, nint pMode);
        [PreserveSig] int SetShareMode(string pszDeviceName, nint mode);
        [PreserveSig] int GetPropertyValue(string pszDeviceName, bool bFxStore, nint key, nint pv);
        [PreserveSig] int SetPropertyValue(string pszDeviceName, bool bFxStore, nint key, nint pv);
        /// <summary>
        /// Members are called by their position in this declaration, not by name. Reordering or
        /// dropping any earlier member makes this call land in a different native method.
        /// </summary>
        [PreserveSig] int SetDefaultEndpoint(string pszDeviceName, Role role);
        [PreserveSig] int SetEndpointVisibility(string pszDeviceName, bool bVisible);
    }

    /// <summary>The Windows audio-policy COM class behind <see cref="IPolicyConfig"/>
    /// (CLSID_CPolicyConfigClient); created only to be cast to that interface.</summary>
    [ComImport, Guid("870af99c-171d-4f9e-af0d-e63df40c2bc9")]
    private class CPolicyConfigClient
    {
    }

    private readonly Dispatcher _dispatcher;
    private readonly MMDeviceEnumerator _enumerator;
    /// <summary>
    /// Kept so the same instance can be unregistered in Dispose.
    /// </summary>
    private readonly NotificationClient _notifier;
    private readonly DispatcherTimer _debounce;
    private bool _disposed;

    /// <summary>Current snapshot in enumeration order. Updated on the UI
    /// thread; subscribe + Clear/AddRange to mirror into a panel collection.</summary>
    public ObservableCollection<AudioOutputDevice> Devices { get; } = new();

    /// <summary>The OS-default render endpoint as of the last <see cref="RefreshDevices"/>
    /// call (i.e. last debounced notification). <c>null</c> when no device is active or
    /// the query failed.</summary>
    public AudioOutputDevice? DefaultDevice { get; private set; }

    /// <summary>Raised on the UI thread AFTER <see cref="Devices"/> and
    /// <see cref="DefaultDevice"/> have been refreshed (i.e. after a debounced
    /// notification window closes). Ideal subscription point for syncing a UI
    /// <c>ObservableCollection</c> copy and updating which row is checked.</summary>
    public event EventHandler? DevicesRefreshed;

    /// <summary>False until the first populate at startup has completed. Lets us tell the
    /// difference between (a) initial cache population — not a user action — and (b) an
    /// OS-default that changed without any APP-SET line preceding it (externally born).</summary>
    private bool _firstRefreshDone;

    public AudioOutputService()
    {
        _dispatcher = Application.Current.Dispatcher;
        _enumerator = new MMDeviceEnumerator();
        // DispatcherTimer binds to the dispatcher of the thread that creates it. The service must
        // therefore be constructed on the UI thread for this timer and _dispatcher to be the same
        // dispatcher.
        _debounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
        _debounce.Tick += OnDebounceTick;

        // Callbacks arrive on system threads; ScheduleRefresh moves them onto the UI dispatcher.
        _notifier = new NotificationClient(this.ScheduleRefresh);
        // Registered before the first refresh, so a change during the initial enumeration still
        // schedules another refresh.
        _enumerator.RegisterEndpointNotificationCallback(_notifier);

        // Synchronous initial populate. _firstRefreshDone is still false here, so its CACHE line
        // is labelled as startup.
        RefreshDevices();
        Trace.WriteLine("[AUDIOOUT] AudioOutputService started");
    }

    /// <summary>
    /// Sets the OS-default render endpoint to <paramref name="device"/> across all
    /// three roles (Console / Multimedia / Communications). <c>IPolicyConfig::SetDefaultEndpoint</c>
    /// triggers a system policy change broadcast — players, Discord etc. all move
    /// together. The OS-default notification fires back into us too, which (via the
    /// debounce) updates <see cref="DefaultDevice"/> + re-lists <see cref="Devices"/>.
    /// </summary>
    public void SetDefaultDevice(AudioOutputDevice device)
    {
        if (_disposed || device == null) return;
        // Compared against the cached default, which can lag the OS by up to the 200 ms debounce.
        // A match returns without any COM call or trace line.
        if (DefaultDevice != null && device.Id == DefaultDevice.Id) return;
        // APP-SET line: logged BEFORE the call, stating the cached old default; the OS
        // notification it triggers later produces the CACHE line of the refresh
        SoundTraceService.LogDefaultChangeAttempt(device.Id, device.FriendlyName,
            $"cache(DefaultDevice)='{DefaultDevice?.FriendlyName ?? "(none)"}' [{DefaultDevice?.Id ?? "-"}]");
        // DefaultDevice is not updated here; it changes only when the resulting notification
        // reaches RefreshDevices.
        bool ok = SetDefaultEndpointAllRoles(device.Id);
        SoundTraceService.LogDefaultChangeResult(ok, device.FriendlyName);
        if (ok) Trace.WriteLine($"[AUDIOOUT] Default output set to '{device.FriendlyName}' (all roles)");
    }

    /// <summary>
    /// Detaches the IMMNotificationClient callback and disposes the enumerator. Safe to
    /// call multiple times.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Stopped first so no debounced refresh runs after disposal; RefreshDevices also checks
        // _disposed.
        _debounce.Stop();
        _debounce.Tick -= OnDebounceTick;
        // Unregistered before the enumerator it was registered on is disposed.
        try { _enumerator.UnregisterEndpointNotificationCallback(_notifier); }
        catch (Exception ex) { Trace.WriteLine($"[AUDIOOUT] Unregister failed: {ex.Message}"); }
        try { _enumerator.Dispose(); } catch { /* ignore */ }
        Trace.WriteLine($"[AUDIOOUT] AudioOutputService disposed");
    }

    /// <summary>
    /// Re-reads the full endpoint list + current default and replaces the cached
    /// state. Builds fresh <see cref="AudioOutputDevice"/> records so callers that
    /// hold previous references can detect identity changes. Fired by the debounce timer.
    /// </summary>
    private void RefreshDevices()
    {
        if (_disposed) return;
        // Read before the enumeration. If the default changes in between, the notification raised
        // by that change schedules another refresh.
        string? currentDefaultId = TryGetCurrentDefaultId();
        var found = new List<AudioOutputDevice>();
        AudioOutputDevice? newDefault = null;
        try
        {
            // Only Active endpoints are listed, so disabled or unplugged devices never appear and
            // never become DefaultDevice.
            foreach (var dev in _enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active))
            {
                var rec = new AudioOutputDevice(dev.ID, dev.FriendlyName);
                found.Add(rec);
                // A default ID that is not among the active endpoints leaves newDefault null.
                if (dev.ID == currentDefaultId) newDefault = rec;
                // Feed the trace's name cache for every notification-driven refresh too
                SoundTraceService.CacheDeviceName(dev.ID, dev.FriendlyName);
            }
        }
        catch (Exception ex)
        {
            // A transient enumeration/WASAPI COM error must NOT wipe the panel: the next debounced
            // refresh rebuilds from scratch and the outage would be visible UI flicker. Keep the
            // last-known-good list and default; the next notification (or startup) retries cleanly.
            Trace.WriteLine($"[AUDIOOUT] RefreshDevices enumeration failed ({ex.GetType().Name}: {ex.Message}) — keeping last-known device list");
            return;
        }

        // Clear raises a reset and then one Add per device, so handlers see an empty list in
        // between. DevicesRefreshed is the point where the list is complete.
        Devices.Clear();
        foreach (var d in found) Devices.Add(d);

        var oldDefault = DefaultDevice;
        DefaultDevice = newDefault;
        // Compared by Id because every refresh builds new records, so a reference comparison would
        // always differ.
        if (oldDefault?.Id != newDefault?.Id)
        {
            string why = _firstRefreshDone
                ? "  (no APP-SET line above ⇒ OS-initiated)"
                : "  (initial populate at startup — NOT a change)";
            SoundTraceService.Log(
                $"CACHE  DefaultDevice '{oldDefault?.FriendlyName ?? "(none)"}' [{oldDefault?.Id ?? "-"}]" +
                $" → '{newDefault?.FriendlyName ?? "(none)"}' [{newDefault?.Id ?? "-"}]{why}");
        }
        // Set only after the comparison, so the first successful populate logs as startup. A
        // failed enumeration returns early and leaves it false.
        _firstRefreshDone = true;

        // Raised only after Devices and DefaultDevice both hold the new snapshot; a failed
        // enumeration raises nothing.
        DevicesRefreshed?.Invoke(this, EventArgs.Empty);
        SoundTraceService.LogSnapshot("post-debounce refresh");
    }

    /// <summary>Returns the COM ID of the OS-default render endpoint for the Multimedia role,
    /// or <c>null</c> if no device is active or the query failed (e.g. no audio device
    /// installed at all).</summary>
    private string? TryGetCurrentDefaultId()
    {
        try
        {
            // Only the Multimedia role is read, so when roles have different defaults the panel
            // reflects Multimedia. Checking first avoids the exception path when there is no
            // default.
            if (!_enumerator.HasDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia)) return null;
            return _enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia).ID;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Switches the OS-default for ALL THREE roles to <paramref name="deviceId"/>.
    /// Console = games / system / video players; Multimedia = DirectSound + video-app
    /// fallback; Communications = Discord / Teams / WhatsApp.
    /// Returns false on any COM error (device missing, policy denied, etc.).
    /// </summary>
    private static bool SetDefaultEndpointAllRoles(string deviceId)
    {
        try
        {
            // The cast queries the COM object for IPolicyConfig; a failure throws and is reported
            // as false below.
            var policy = (IPolicyConfig)new CPolicyConfigClient();
            try
            {
                // Each role is switched by a separate call, and each can raise its own
                // default-change notification; the debounce folds them into one refresh.
                policy.SetDefaultEndpoint(deviceId, Role.Console);
                policy.SetDefaultEndpoint(deviceId, Role.Multimedia);
                policy.SetDefaultEndpoint(deviceId, Role.Communications);
            }
            finally
            {
                // Released in finally so the COM reference is dropped even when a call throws.
                Marshal.ReleaseComObject(policy);
            }
            return true;
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[AUDIOOUT] SetDefaultEndpoint FAILED for '{deviceId}': {ex.GetType().Name}: {ex.Message}");
            return false;
        }
    }

    /// <summary>Restarts the 200 ms debounce window. Safe to call from any thread —
    /// hops onto the UI dispatcher first so we never touch DispatcherTimer off-thread.</summary>
    private void ScheduleRefresh()
    {
        if (_disposed) return;
        // BeginInvoke returns at once, so the notifying system thread never waits on the UI
        // thread.
        _dispatcher.BeginInvoke(() =>
        {
            if (_disposed) return;
            // Stop then Start restarts the 200 ms interval. Callbacks arriving 50 ms apart
            // therefore yield a single refresh, 200 ms after the last one.
            _debounce.Stop();
            _debounce.Start();
        });
    }

    private void OnDebounceTick(object? sender, EventArgs e)
    {
        // One refresh per burst; without the stop the timer would refresh again every 200 ms.
        _debounce.Stop();
        RefreshDevices();
    }

    /// <summary>IMMNotificationClient implementation — forwards device state, add, remove
    /// and default-device changes as a generic "something audio-output may have changed"
    /// to keep the debounce + re-list logic in one place. Property value changes are
    /// ignored.</summary>
    private sealed class NotificationClient : IMMNotificationClient
    {
        private readonly Action _onChange;

        public NotificationClient(Action onChange)
        {
            _onChange = onChange;
        }

        public void OnDeviceStateChanged(string deviceId, DeviceState newState)
        {
            SoundTraceService.LogDeviceEvent("OnDeviceStateChanged", deviceId, $"newState={newState}");
            // Every forwarded event is handled alike; its kind and arguments matter only for the
            // trace.
            _onChange();
        }

        public void OnDeviceAdded(string pwstrDeviceId)
        {
            SoundTraceService.LogDeviceEvent("OnDeviceAdded", pwstrDeviceId, null);
            _onChange();
        }

        public void OnDeviceRemoved(string deviceId)
        {
            SoundTraceService.LogDeviceEvent("OnDeviceRemoved", deviceId, null);
            _onChange();
        }

        public void OnDefaultDeviceChanged(DataFlow flow, Role role, string id)
        {
            SoundTraceService.LogDeviceEvent("OnDefaultDeviceChanged", id, $"flow={flow} role={role}");
            _onChange();
        }

        /// <summary>
        /// Not forwarded, so a rename shows only after some other event triggers a refresh.
        /// </summary>
        public void OnPropertyValueChanged(string pwstrDeviceId, NAudio.CoreAudioApi.PropertyKey key)
        {
            // Friendly-name / icon renames — neither logged nor forwarded
        }
    }
}
