using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using Microsoft.Win32;
using Velopack;
using DralaFen.App.Services;

namespace DralaFen.App;

public static class Program
{
    // STAThread is required for WPF app entry points.
    [STAThread]
    public static void Main()
    {
        // Velopack must run before any UI is shown so hooks can respond and exit fast.
        try
        {
            // Hooks for install, update and uninstall exit the process inside Run, so nothing
            // after this point runs during those passes.
            VelopackApp.Build()
                .SetLogger(VelopackTraceLogger.Instance)
                // Never silently apply a queued update on next startup.
                .SetAutoApplyOnStartup(false)
                .OnBeforeUninstallFastCallback(_ => OnBeforeUninstall())
                .Run();
        }
        catch (Exception ex)
        {
            // Log with the shared helper before letting Velopack's own crash path run.
            CrashLogService.AppendEntry("[VELOPACK]", "VelopackApp.Run()", "install/update/uninstall hook or startup check failed", ex);
            // Rethrown so the process still fails and Velopack's own crash handling still sees the
            // original exception.
            throw;
        }

        // The App object is built only after Velopack returns, so no window appears during a hook
        // run.
        try
        {
            var application = new App();
            application.InitializeComponent();
            application.Run();
        }
        catch (Exception ex)
        {
            // crashlog.txt must get one explicit entry before the process dies.
            CrashLogService.AppendEntry("[FATAL]", "Program.Main", "unhandled exception escaped the application", ex);
            // Rethrown after logging so the exit stays a failure rather than a normal return.
            throw;
        }
    }

    // Installer leftovers an uninstall owns: the per-user .vids file association, the two
    // ProgIDs, the %TEMP% caches and debug log, and the Velopack per-app logs. Best-effort
    // throughout, because a failing uninstall hook must never block the removal.
    private static void OnBeforeUninstall()
    {
        try
        {
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\.vids", throwOnMissingSubKey: false);
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\DralaFen.Preset", throwOnMissingSubKey: false);
            // Both ProgID spellings are removed; with throwOnMissingSubKey false an absent key is
            // not an error.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\VidSwitchr.Preset", throwOnMissingSubKey: false);
            Trace.WriteLine("[UNINSTALL] .vids association and ProgIDs removed");
        }
        catch (Exception ex)
        {
            Trace.WriteLine("[UNINSTALL] association cleanup skipped: " + ex.GetType().Name + ": " + ex.Message);
        }

        try
        {
            string tempRoot = Path.GetTempPath();
            foreach (string pattern in new[] { "DralaFen-CefSharp-*", "dralafen_pdf_*", "dralafen_pptx_*" })
            {
                foreach (string folder in Directory.EnumerateDirectories(tempRoot, pattern))
                {
                    // Each folder is deleted on its own so one locked folder does not stop the
                    // others from being removed.
                    try { Directory.Delete(folder, recursive: true); }
                    catch { /* another open session still owns this temp root; leave it */ }
                }
            }

            // A missing or locked log file is ignored.
            try { File.Delete(Path.Combine(tempRoot, "dralafen-debug.log")); } catch { }
            Trace.WriteLine("[UNINSTALL] %TEMP% caches and debug log removed");
        }
        catch (Exception ex)
        {
            Trace.WriteLine("[UNINSTALL] temp cleanup skipped: " + ex.GetType().Name + ": " + ex.Message);
        }

        // Velopack keeps per-user logs for this app; an uninstalling user takes them along.
        try
        {
            string velopackLogsDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "velopack");
            string[] appLogs = { "velopack_DralaFen.log", "velopack_DralaFenRuntime.log" };
            foreach (string logName in appLogs)
            {
                // Each log is deleted separately, so failing on one still tries the other.
                try { File.Delete(Path.Combine(velopackLogsDir, logName)); } catch { }
            }

            Trace.WriteLine("[UNINSTALL] Velopack per-app logs removed");
        }
        catch (Exception ex)
        {
            Trace.WriteLine("[UNINSTALL] velopack log cleanup skipped: " + ex.GetType().Name + ": " + ex.Message);
        }
    }
}
