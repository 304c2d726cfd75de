using System.Diagnostics;
using System.Runtime.InteropServices;

namespace DralaFen.App.Services;

/// <summary>
/// The machine's installed memory, and how many Web Browser slots it carries before the
/// multi-slot warning is shown. Each browser is a Chromium instance with its own processes, so
/// the threshold follows the RAM.
/// </summary>
internal static class HardwareInfoService
{
    [StructLayout(LayoutKind.Sequential)]
    private struct MEMORYSTATUSEX
    {
        public uint dwLength;
        public uint dwMemoryLoad;
        public ulong ullTotalPhys;
        public ulong ullAvailPhys;
        public ulong ullTotalPageFile;
        public ulong ullAvailPageFile;
        public ulong ullTotalVirtual;
        public ulong ullAvailVirtual;
        public ulong ullAvailExtendedVirtual;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX buffer);

    /// <summary>Installed physical memory in GB; 0 when Windows does not say.</summary>
    public static double TotalPhysicalMemoryGB { get; } = ReadTotalPhysicalMemoryGB();

    /// <summary>
    /// The Web Browser count whose add shows the warning (at 4, adding the fourth): 2 under 8 GB, 3 under
    /// 16 GB, 4 under 32 GB, 6 from 32 GB. Unknown memory takes the cautious 2.
    /// </summary>
    public static int GetWebBrowserSlotWarningThreshold() => TotalPhysicalMemoryGB switch
    {
        < 7.5 => 2,
        < 15.5 => 3,
        < 31.5 => 4,
        _ => 6,
    };

    private static double ReadTotalPhysicalMemoryGB()
    {
        var status = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>() };
        try
        {
            if (GlobalMemoryStatusEx(ref status))
                return status.ullTotalPhys / (1024d * 1024 * 1024);
            Trace.WriteLine($"[WEBVIEW] GlobalMemoryStatusEx failed (error {Marshal.GetLastWin32Error()}) — RAM unknown.");
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[WEBVIEW] RAM read threw: {ex.GetType().Name}: {ex.Message} — RAM unknown.");
        }
        return 0;
    }
}
