using System.Diagnostics;
using System.Windows.Threading;
using Microsoft.Win32;

namespace DralaFen.App.Services;

/// <summary>
/// Writes the environment a show runs in — the display topology and the audience display — to
/// the debug log at startup, then keeps it current: a topology watcher logs a fresh snapshot
/// whenever Windows announces a display change. A snapshot equal to the last one logged is not
/// repeated.
/// </summary>
internal sealed class EnvironmentSnapshotService : IDisposable
{
    private readonly DisplayService _displayService;
    private Dispatcher? _dispatcher;
    private string? _lastSnapshot;
    private bool _watching;

    public EnvironmentSnapshotService(DisplayService displayService)
    {
        _displayService = displayService;
    }

    /// <summary>Logs the first snapshot and starts the watcher. Call on the UI thread.</summary>
    public void Start()
    {
        _dispatcher = Dispatcher.CurrentDispatcher;
        LogSnapshot("startup");

        SystemEvents.DisplaySettingsChanged += OnDisplaySettingsChanged;
        _watching = true;
    }

    public void Dispose()
    {
        if (_watching)
        {
            SystemEvents.DisplaySettingsChanged -= OnDisplaySettingsChanged;
            _watching = false;
        }
    }

    // SystemEvents may raise on its own thread; the snapshot is always taken on the UI thread.
    private void OnDisplaySettingsChanged(object? sender, EventArgs e) =>
        _dispatcher?.BeginInvoke(() => LogSnapshot("display settings changed"));

    private void LogSnapshot(string via)
    {
        string snapshot;
        try
        {
            snapshot =
                $"topology={_displayService.GetTopology()}, " +
                $"secondaries={_displayService.SecondaryDisplayCount()}, " +
                $"displays=[{string.Join(" | ", _displayService.GetAvailableDisplays())}], " +
                $"audienceAspect={_displayService.GetAudienceAspectRatio()}, " +
                $"audienceCanvas={_displayService.GetAudienceCanvasSize()}";
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[ENV] Snapshot ({via}) threw and was skipped: {ex.GetType().Name}: {ex.Message}");
            return;
        }

        if (snapshot == _lastSnapshot)
            return;
        _lastSnapshot = snapshot;
        Trace.WriteLine($"[ENV] Snapshot ({via}): {snapshot}");
    }
}
