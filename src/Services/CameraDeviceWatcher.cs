using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace DralaFen.App.Services;

/// <summary>
/// Camera arrival / removal, from Windows' own device notifications, so the camera
/// picker can react at the right instant instead of polling blindly.
///
/// Notifications are registered for all interface classes and filtered here to
/// <c>KSCATEGORY_CAPTURE</c> by the interface path, so audio endpoints, HID devices and
/// other interfaces never reach the subscribers.
/// </summary>
internal static class CameraDeviceWatcher
{
    private const int WM_DEVICECHANGE = 0x0219;
    private const int DBT_DEVICEARRIVAL = 0x8000;
    private const int DBT_DEVICEREMOVECOMPLETE = 0x8004;
    private const int DBT_DEVTYP_DEVICEINTERFACE = 0x5;
    private const int DEVICE_NOTIFY_WINDOW_HANDLE = 0x0;
    private const int DEVICE_NOTIFY_ALL_INTERFACE_CLASSES = 0x4;

    /// <summary>
    /// <c>KSCATEGORY_CAPTURE</c> — the same GUID WMI reports as
    /// <c>Win32_PnPEntity.ClassGuid</c>, with WMI's own lower-case rendering.
    /// </summary>
    private const string CaptureCategory = "65e8773d-8f56-11d0-a3b9-00a0c9223196";

    private static nint _notifyHandle = nint.Zero;
    private static HwndSource? _source;

    /// <summary>Raised on the UI thread with the device path in <see cref="Normalise"/>d form.</summary>
    internal static event Action<string>? DeviceArrived;
    internal static event Action<string>? DeviceRemoved;

    internal static void Start(nint hwnd)
    {
        // A second Start while registered is ignored, so the hook is never added twice.
        if (_notifyHandle != nint.Zero) return;
        _source = HwndSource.FromHwnd(hwnd);
        if (_source is null)
        {
            Trace.WriteLine("[CAMWATCH] no HwndSource — device notifications NOT registered");
            return;
        }
        _source.AddHook(WndProc);

        var filter = new DEV_BROADCAST_DEVICEINTERFACE
        {
            dbcc_size = Marshal.SizeOf<DEV_BROADCAST_DEVICEINTERFACE>(),
            dbcc_devicetype = DBT_DEVTYP_DEVICEINTERFACE,
        };
        // The filter buffer is freed straight after registration; the call is not expected to keep
        // the pointer.
        var ptr = Marshal.AllocHGlobal(filter.dbcc_size);
        try
        {
            Marshal.StructureToPtr(filter, ptr, fDeleteOld: false);
            _notifyHandle = RegisterDeviceNotification(hwnd, ptr,
                DEVICE_NOTIFY_WINDOW_HANDLE | DEVICE_NOTIFY_ALL_INTERFACE_CLASSES);
        }
        finally { Marshal.FreeHGlobal(ptr); }

        // GetLastWin32Error is only meaningful here because the import sets SetLastError and
        // nothing else ran in between.
        Trace.WriteLine(_notifyHandle != nint.Zero
            ? "[CAMWATCH] device notifications registered (all interface classes, filtered to KSCATEGORY_CAPTURE)"
            : $"[CAMWATCH] RegisterDeviceNotification FAILED, win32={Marshal.GetLastWin32Error()}");
    }

    internal static void Stop()
    {
        if (_notifyHandle != nint.Zero)
        {
            // Unregistering before removing the hook means no notification arrives for a window
            // that no longer listens.
            UnregisterDeviceNotification(_notifyHandle);
            _notifyHandle = nint.Zero;
        }
        _source?.RemoveHook(WndProc);
        _source = null;
    }

    /// <summary>
    /// Lower-case form of a device interface path, with the <c>\\?\</c> prefix and the
    /// <c>#{guid}</c> tail removed so an arrival for either half of the video pair matches.
    /// </summary>
    internal static string Normalise(string? devicePath)
    {
        if (string.IsNullOrEmpty(devicePath)) return "";
        var s = devicePath;
        // Removing the \\?\ prefix and the #{guid} tail lets both interfaces of one device, or a
        // FlashCap path in another casing, normalise to the same string.
        if (s.StartsWith(@"\\?\", StringComparison.Ordinal)) s = s[4..];
        var g = s.IndexOf("#{", StringComparison.Ordinal);
        if (g >= 0) s = s[..g];
        return s.ToLowerInvariant();
    }

    private static nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        if (msg != WM_DEVICECHANGE) return nint.Zero;

        var type = wParam.ToInt32();
        if (type != DBT_DEVICEARRIVAL && type != DBT_DEVICEREMOVECOMPLETE) return nint.Zero;
        // A null lParam carries no broadcast header to read, so such messages are ignored.
        if (lParam == nint.Zero) return nint.Zero;

        // Only the shared header is read first; the full layout is valid only after its device
        // type is confirmed.
        var hdr = Marshal.PtrToStructure<DEV_BROADCAST_HDR>(lParam);
        if (hdr.dbch_devicetype != DBT_DEVTYP_DEVICEINTERFACE) return nint.Zero;

        // The name is read in place at its field offset, because the struct's 255-char limit would
        // truncate longer paths.
        var namePtr = lParam + Marshal.OffsetOf<DEV_BROADCAST_DEVICEINTERFACE>("dbcc_name").ToInt32();
        var raw = Marshal.PtrToStringUni(namePtr) ?? "";
        // The category GUID is matched anywhere in the path, case-insensitively, since Windows may
        // render it in upper case.
        if (raw.IndexOf(CaptureCategory, StringComparison.OrdinalIgnoreCase) < 0) return nint.Zero;

        var path = Normalise(raw);
        if (type == DBT_DEVICEARRIVAL)
        {
            Trace.WriteLine($"[CAMWATCH] {DateTime.Now:HH:mm:ss.fff} ARRIVED  {path}");
            DeviceArrived?.Invoke(path);
        }
        else
        {
            Trace.WriteLine($"[CAMWATCH] {DateTime.Now:HH:mm:ss.fff} REMOVED  {path}");
            DeviceRemoved?.Invoke(path);
        }
        // Returning zero without setting handled leaves the message for any other hooks and the
        // default window procedure.
        return nint.Zero;
    }

    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern nint RegisterDeviceNotification(nint recipient, nint filter, int flags);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnregisterDeviceNotification(nint handle);

    // The two layouts share their first three DWORDs, which is how the device type is
    // read from the generic header before the full layout is used.
    [StructLayout(LayoutKind.Sequential)]
    private struct DEV_BROADCAST_HDR
    {
        public int dbch_size;
        public int dbch_devicetype;
        public int dbch_reserved;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DEV_BROADCAST_DEVICEINTERFACE
    {
        public int dbcc_size;
        public int dbcc_devicetype;
        public int dbcc_reserved;
        public Guid dbcc_classguid;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 255)]
        public string dbcc_name;
    }
}
