using System.Diagnostics;
using System.IO;

namespace DralaFen.App.Views;

public partial class MainWindow
{
    // MARK: - The show named on the command line

    /// <summary>
    /// App.OnStartup hands over the .vids file the app was opened with, before the window loads;
    /// RunPendingStartupPreset runs it once the fly-in has started (or bailed), or once the gate is passed.
    /// </summary>
    internal void QueueStartupPreset(string? path)
    {
        _pendingStartupPreset = path;
        if (path is not null)
            Trace.WriteLine($"[PRESET] Command-line preset queued for the fly-in: '{path}'");
    }

    /// <summary>A .vids file the app was opened with that does not exist: named in the load-failed toast.</summary>
    internal void ReportMissingStartupPreset(string path)
    {
        Trace.WriteLine($"[PRESET] Command-line preset not found — nothing loaded: '{path}'");
        ShowPresetLoadFailedToast(Path.GetFileName(path));
    }
}
