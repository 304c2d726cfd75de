using System.Diagnostics;
using System.Runtime.InteropServices;

namespace DralaFen.App.Services;

/// <summary>
/// Keeps the system and the displays awake while the app runs, so neither sleep nor the display
/// timeout blanks a show. The request is the thread execution state of the UI thread: taken in
/// App.OnStartup and released in App.OnExit, both on that thread.
/// </summary>
internal static class KeepAwakeService
{
    private const uint ES_CONTINUOUS = 0x80000000;
    private const uint ES_SYSTEM_REQUIRED = 0x00000001;
    private const uint ES_DISPLAY_REQUIRED = 0x00000002;

    [DllImport("kernel32.dll")]
    private static extern uint SetThreadExecutionState(uint esFlags);

    private static bool _held;

    public static void Acquire()
    {
        // ES_CONTINUOUS keeps the request in force until it is replaced, rather than resetting
        // the idle timers once.
        var previous = SetThreadExecutionState(ES_CONTINUOUS | ES_SYSTEM_REQUIRED | ES_DISPLAY_REQUIRED);
        _held = previous != 0;
        Trace.WriteLine(_held
            ? "[AWAKE] System and display kept awake for this session."
            : "[AWAKE] SetThreadExecutionState refused the request — sleep and the display timeout stay as Windows has them.");
    }

    public static void Release()
    {
        if (!_held)
            return;
        _held = false;
        // ES_CONTINUOUS alone clears the flags this thread set.
        SetThreadExecutionState(ES_CONTINUOUS);
        Trace.WriteLine("[AWAKE] Keep-awake released.");
    }
}
