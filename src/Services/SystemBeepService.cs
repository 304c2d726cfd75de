/*
 * Turns the Windows system beep off for the app session and back on at exit, through
 * SystemParametersInfo. The prior setting is saved in settings before the beep is turned off. If
 * the process ends without RestoreForExit, the next DisableForSession still finds
 * BeepDisabledByApp set and restores that prior value first. DisableForSession belongs at startup
 * and RestoreForExit at shutdown.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Threading;
using Microsoft.Win32;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using DralaFen.App.ViewModels;
#nullable disable
namespace DralaFen.App.Services
{
    internal static class SystemBeepService
    {
        private const uint SPI_GETBEEP = 1u;
        private const uint SPI_SETBEEP = 2u;
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool SystemParametersInfo(uint uiAction, uint uiParam, ref int pvParam, uint fWinIni);
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool SystemParametersInfo(uint uiAction, uint uiParam, nint pvParam, uint fWinIni);
        public static void DisableForSession(AppSettingsService settings)
        {
            // A flag still set means the last run did not restore the beep.
            if (settings.BeepDisabledByApp)
            {
                SetBeep(settings.BeepPriorValue);
                settings.ClearBeepDisabled();
                Trace.WriteLine($"[BEEP] Startup recovery: restored prior beep={settings.BeepPriorValue} after unclean exit");
            }
            // The read comes after any recovery restore, so it sees the user's setting rather than
            // the app's own "off". An unreadable state is taken as on.
            bool prior = TryGetBeep(out bool current) ? current : true;
            // Saving before turning the beep off leaves the recovery data in place even if the
            // process dies in between.
            settings.MarkBeepDisabled(prior);
            SetBeep(enabled: false);
            Trace.WriteLine($"[BEEP] System beep disabled for session (prior={prior}, persisted for recovery)");
        }
        public static void RestoreForExit(AppSettingsService settings)
        {
            // The stored prior is applied without checking BeepDisabledByApp.
            bool prior = settings.BeepPriorValue;
            SetBeep(prior);
            settings.ClearBeepDisabled();
            Trace.WriteLine($"[BEEP] System beep restored to prior={prior} on exit");
        }
        private static bool TryGetBeep(out bool enabled)
        {
            int value = 0;
            bool ok = SystemParametersInfo(SPI_GETBEEP, 0u, ref value, 0u);
            enabled = value != 0;
            return ok;
        }
        private static void SetBeep(bool enabled)
        {
            // fWinIni 0 neither saves to the user profile nor broadcasts the change, and the
            // return value is ignored.
            SystemParametersInfo(SPI_SETBEEP, (uint)(enabled ? 1 : 0), 0, 0u);
        }
    }
}
