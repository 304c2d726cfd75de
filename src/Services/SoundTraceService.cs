/*
 * Writes a diagnostic log of the machine's sound state. Each Log line goes to Trace and is
 * appended, with a local timestamp, to snd.log in the app data directory. That file is moved to
 * snd.log.1 once it grows past 4 MiB. LogEnv writes a one-off environment block, and LogSnapshot
 * writes one line comparing live OS state with what the app's settings say it changed. That state
 * covers the default render endpoint per role, the system beep, device chimes, quiet hours and
 * ding hooks, and any mismatch is marked as a divergence. A 60-second heartbeat repeats the
 * snapshot. The file writes, the hooked-window list and the device-name cache are all guarded by
 * the Gate lock.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Threading;
using Microsoft.Win32;
using NAudio.CoreAudioApi;
using DralaFen.App.ViewModels;
#nullable disable
namespace DralaFen.App.Services
{
    internal static class SoundTraceService
    {
        private const string LogFileName = "snd.log";
        private const string RolledFileName = "snd.log.1";
        private const long MaxBytes = 4L * 1024 * 1024;
        /// <summary>
        /// Serialises the append-and-roll in Log and every access to _hookedWindows and _nameCache.
        /// </summary>
        private static readonly object Gate = new();
        /// <summary>
        /// Makes LogEnv write its block only once per process.
        /// </summary>
        private static bool _envLogged;
        private static DispatcherTimer? _heartbeat;
        /// <summary>
        /// The cast -1 serves as a "nothing logged yet" marker, which LogQuietHours prints as
        /// "(first read)".
        /// </summary>
        private static QuietHoursState _lastQuietHours = (QuietHoursState)(-1);
        /// <summary>
        /// Names of windows whose ding hook is installed, in install order, including repeats.
        /// Failed installs are not added.
        /// </summary>
        private static readonly System.Collections.Generic.List<string> _hookedWindows = new();
        /// <summary>
        /// Maps a device id to its friendly name, so NameFor can skip opening an enumerator.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, string> _nameCache = new();
        private const uint SPI_GETBEEP = 1u;
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool SystemParametersInfo(uint uiAction, uint uiParam, ref int pvParam, uint fWinIni);
        public static string LogPath => Path.Combine(AppSettingsService.DataDirectory, LogFileName);
        public static string RolledPath => Path.Combine(AppSettingsService.DataDirectory, RolledFileName);
        public static void Log(string message)
        {
            string line = "[SND] " + message;
            try
            {
                // The Trace copy carries the "[SND]" prefix but no timestamp. Its failures are
                // swallowed separately, so the file write still runs.
                Trace.WriteLine(line);
            }
            catch
            {
            }
            try
            {
                // Holding the lock keeps lines from concurrent callers whole and stops two threads
                // rolling the file at once.
                lock (Gate)
                {
                    Directory.CreateDirectory(AppSettingsService.DataDirectory);
                    File.AppendAllText(LogPath, $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz}  {message}{Environment.NewLine}");
                    // The size is checked after each append, so the file passes MaxBytes by at
                    // most one line before it is rolled.
                    RollIfOversize();
                }
            }
            catch
            {
            }
        }
        public static void LogEnv(bool isPrimaryInstance)
        {
            if (_envLogged)
                return;
            _envLogged = true;
            Log("═══ ENV ═══════════════════════════════════════════════════════════════════");
            Log("ENV  build=" + BuildInfo.QualifiedIdentityLine);
            Log($"ENV  isPrimaryInstance={isPrimaryInstance}");
            (string con, string mul, string com) roles = ReadRoleDefaults();
            try
            {
                using MMDeviceEnumerator enumerator = new();
                // i stays 0 when no active render endpoint is enumerated, which triggers the "NO
                // ACTIVE RENDER ENDPOINTS" line.
                int i = 0;
                {
                    foreach (MMDevice dev in enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active))
                    {
                        // Works by finding this id inside the formatted role strings.
                        string held = DescribeRolesHeld(dev.ID, roles);
                        // Caching here lets later NameFor calls find the name without another
                        // enumerator.
                        CacheDeviceName(dev.ID, dev.FriendlyName);
                        Log($"ENV  render[{i++}] id='{dev.ID}' name='{dev.FriendlyName}' roles={held}");
                    }
                }
                if (i == 0)
                    Log("ENV  render[] — NO ACTIVE RENDER ENDPOINTS");
            }
            catch (Exception ex)
            {
                Log("ENV  render[] ENUMERATION FAILED: " + ex.GetType().Name + ": " + ex.Message);
            }
            Log("ENV  " + FormatRoleDefaults(roles));
            Log("ENV  " + FormatBeep());
            Log("ENV  " + FormatDeviceSounds());
            Log("ENV  " + FormatHooks() + "  (expected — windows do not exist yet; see the HOOK lines below)");
            Log($"ENV  quietHours={ReadQuietHours()} toastFiredThisSession=false");
            Log("═══ ENV END ═══════════════════════════════════════════════════════════════");
        }
        public static void LogSnapshot(string via)
        {
            // The Elapsed value is read last in the interpolation, so the logged cost includes the
            // role, beep, device-sound and hook reads.
            Stopwatch sw = Stopwatch.StartNew();
            (string con, string mul, string com) = ReadRoleDefaults();
            QuietHoursState qh = ReadQuietHours();
            Log($"SNAPSHOT ({via})  {FormatRoleDefaults((con, mul, com))}  |  {FormatBeep()}  |  {FormatDeviceSounds()}  |  {FormatHooks()}  |  volumeHandle={VolumeWatchService.TracedEndpointId ?? "(none)"}  |  quietHours={qh} toastFired={ToastFired} pollStopped={PollStopped}  |  cost={sw.ElapsedMilliseconds}ms");
        }
        internal static bool ToastFired { get; set; }
        internal static bool PollStopped { get; set; }
        /// <summary>
        /// Calling this again is a no-op while a timer exists. The DispatcherTimer ticks on the
        /// dispatcher of the thread that starts it.
        /// </summary>
        public static void StartHeartbeat()
        {
            if (_heartbeat != null)
                return;
            _heartbeat = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(60.0)
            };
            _heartbeat.Tick += delegate
            {
                LogSnapshot("heartbeat");
            };
            _heartbeat.Start();
            Log("HEARTBEAT armed — 60 s, logging only.");
        }
        public static void StopHeartbeat()
        {
            if (_heartbeat == null)
                return;
            _heartbeat.Stop();
            // Nulling the field lets a later StartHeartbeat arm a fresh timer.
            _heartbeat = null;
        }
        public static void LogDeviceEvent(string kind, string deviceId, string? detail = null)
        {
            // The kind is left-aligned in a 22-character field so the id columns line up. The
            // detail is added with a leading space only when it is non-null.
            Log($"EVENT {kind,-22} id='{deviceId}'{((detail == null) ? "" : (" " + detail))}  [MTA callback, pre-debounce]");
        }
        public static void LogDefaultChangeAttempt(string toId, string toName, string fromDescription)
        {
            Log($"APP-SET  requesting default(all 3 roles) → id='{toId}' name='{toName}'");
            Log("APP-SET  from (live, pre-call): " + fromDescription);
        }
        public static void LogDefaultChangeResult(bool ok, string toName)
        {
            Log($"APP-SET  result={(ok ? "OK" : "FAILED")} for '{toName}'");
            LogSnapshot("after app-set");
        }
        public static void LogQuietHours(QuietHoursState state, bool toastFired, string via)
        {
            // Only a change is logged. Two calls in a row with the same state write one line.
            if (state == _lastQuietHours)
                return;
            QuietHoursState prior = _lastQuietHours;
            _lastQuietHours = state;
            Log($"QUIETHOURS {((prior == (QuietHoursState)(-1)) ? "(first read)" : prior.ToString())} → {state}  toastFiredThisSession={toastFired}  ({via})");
        }
        public static void LogQuietHoursNow(bool toastFired, string via)
        {
            QuietHoursState state = ReadQuietHours();
            // Resetting the baseline here means a following LogQuietHours with the same state
            // stays silent.
            _lastQuietHours = state;
            Log($"QUIETHOURS ={state}  toastFiredThisSession={toastFired}  ({via})");
        }
        public static void NoteHookInstalled(string windowName, bool installed, string? why = null)
        {
            lock (Gate)
            {
                // Adding under Gate matches FormatHooks, which reads the list under the same lock.
                if (installed)
                    _hookedWindows.Add(windowName);
            }
            Log($"HOOK  ModalDingSuppressor on '{windowName}' installed={installed}{((why == null) ? "" : " (" + why + ")")}");
        }
        private static string FormatBeep()
        {
            string os;
            bool readable = TryGetBeep(out bool value);
            // Gives three outcomes: UNREADABLE when the call fails, otherwise ON or OFF.
            os = ((!readable) ? "UNREADABLE" : (value ? "ON" : "OFF"));
            bool believes = App.AppSettings.BeepDisabledByApp;
            bool prior = App.AppSettings.BeepPriorValue;
            // A divergence is flagged only when the OS reports ON and the app flag is set.
            // UNREADABLE never flags one.
            string mark = ((os == "ON" && believes) ? "  🔴 DIVERGENCE — app believes it suppressed the beep; the OS says it is ON" : "");
            return $"beep: os(SPI_GETBEEP)={os}  appFlag(BeepDisabledByApp)={believes}  appPrior(BeepPriorValue)={prior}{mark}";
        }
        internal static string? ReadLiveDefaultRenderName()
        {
            try
            {
                using MMDeviceEnumerator enumerator = new();
                // Only the Multimedia role is read. The result is null when there is no default or
                // the read fails, and a failure is logged.
                if (!enumerator.HasDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia))
                    return null;
                string id = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia).ID;
                return NameFor(id);
            }
            catch (Exception ex)
            {
                Log("ReadLiveDefaultRenderName FAILED: " + ex.GetType().Name + ": " + ex.Message);
                return null;
            }
        }
        private static string FormatDeviceSounds()
        {
            (string connect, string disconnect, string fail) = DeviceSoundService.ReadLive();
            bool believes = App.AppSettings.DeviceSoundsSilencedByApp;
            // The chimes count as silenced only when all three values are non-null and empty. With
            // connect='' and disconnect='' but fail null, an app flag of true still shows a
            // divergence.
            bool silenced = connect != null && connect.Length == 0 && (disconnect != null && disconnect.Length == 0) && (fail != null && fail.Length == 0);
            string mark = ((believes && !silenced) ? "  🔴 DIVERGENCE — app believes it silenced the device chime; the OS still has a sound set" : "");
            return $"devSound: os[connect]='{DescribeSoundValue(connect)}' os[disconnect]='{DescribeSoundValue(disconnect)}' os[fail]='{DescribeSoundValue(fail)}'" + $"  appFlag(DeviceSoundsSilencedByApp)={believes}  appPrior[connect]='{DescribeSoundValue(App.AppSettings.DeviceSoundPriorConnect)}'" + $"  appPrior[disconnect]='{DescribeSoundValue(App.AppSettings.DeviceSoundPriorDisconnect)}'" + $"  appPrior[fail]='{DescribeSoundValue(App.AppSettings.DeviceSoundPriorFail)}'{mark}";
        }
        private static QuietHoursState ReadQuietHours()
        {
            try
            {
                // The out value is discarded, and any exception becomes Unknown.
                return NotificationSilenceService.ReadQuietHoursState(out _);
            }
            catch
            {
                return QuietHoursState.Unknown;
            }
        }
        private static string FormatHooks()
        {
            string windows;
            lock (Gate)
            {
                // Names are joined with '+', so two hooked windows A and B show as "A+B".
                windows = ((_hookedWindows.Count == 0) ? "(none)" : string.Join("+", _hookedWindows));
            }
            return $"dingHook: windows={windows} inertNow={ModalDingSuppressor.TracedAllEnabled()}";
        }
        private static (string Con, string Mul, string Com) ReadRoleDefaults()
        {
            try
            {
                using MMDeviceEnumerator enumerator = new();
                // Each role catches its own failure, so one unreadable role does not lose the
                // other two. The outer catch only covers creating the enumerator, and then all
                // three roles get the same text.
                string Render(MMDeviceEnumerator e, Role r)
                {
                    try
                    {
                        if (!e.HasDefaultAudioEndpoint(DataFlow.Render, r))
                            return "(none)";
                        string id = e.GetDefaultAudioEndpoint(DataFlow.Render, r).ID;
                        // DescribeRolesHeld depends on the raw id appearing inside this "'name'
                        // [id]" text.
                        return $"'{NameFor(id)}' [{id}]";
                    }
                    catch (Exception ex)
                    {
                        return "(read failed: " + ex.GetType().Name + ")";
                    }
                }
                return (Render(enumerator, Role.Console), Render(enumerator, Role.Multimedia), Render(enumerator, Role.Communications));
            }
            catch (Exception ex)
            {
                string e = "(enumerator failed: " + ex.GetType().Name + ")";
                return (e, e, e);
            }
        }
        internal static void CacheDeviceName(string id, string friendlyName)
        {
            lock (Gate)
            {
                // The indexer overwrites, so a renamed device's new name replaces the old one.
                _nameCache[id] = friendlyName;
            }
        }
        private static string NameFor(string id)
        {
            lock (Gate)
            {
                // The lock is released before the device lookup, so two threads may both look up
                // one id, and the last write wins. A failed lookup is not cached and is retried on
                // the next call.
                if (_nameCache.TryGetValue(id, out string cached))
                    return cached;
            }
            try
            {
                using MMDeviceEnumerator enumerator = new();
                string name = enumerator.GetDevice(id).FriendlyName;
                CacheDeviceName(id, name);
                return name;
            }
            catch
            {
                return "(name unread)";
            }
        }
        private static string FormatRoleDefaults((string Con, string Mul, string Com) r)
        {
            // The full formatted strings are compared. Three "(none)" values count as agreement,
            // but one "(read failed…)" counts as a divergence.
            string mark = ((r.Con == r.Mul && r.Mul == r.Com) ? "" : "  🔴 ROLES DIVERGE");
            return $"default[Console]={r.Con}  default[Multimedia]={r.Mul}  " + $"default[Communications]={r.Com}{mark}";
        }
        private static string DescribeRolesHeld(string deviceId, (string Con, string Mul, string Com) r)
        {
            System.Collections.Generic.List<string> held = new(3);
            // Uses an ordinal substring match against the "'name' [id]" text. The result is "-"
            // when the device holds no role.
            if (r.Con.Contains(deviceId, StringComparison.Ordinal))
                held.Add("Console");
            if (r.Mul.Contains(deviceId, StringComparison.Ordinal))
                held.Add("Multimedia");
            if (r.Com.Contains(deviceId, StringComparison.Ordinal))
                held.Add("Communications");
            return (held.Count == 0) ? "-" : string.Join("+", held);
        }
        private static void RollIfOversize()
        {
            // Only called from Log while Gate is held.
            FileInfo active = new(LogPath);
            // A file of exactly MaxBytes (4 MiB, 4,194,304 bytes) is not rolled.
            if (!active.Exists || active.Length <= MaxBytes)
                return;
            try
            {
                // overwrite:true replaces any earlier roll, so at most two files exist. The ROLLED
                // line is appended directly, not through Log, to avoid recursing into this method.
                File.Move(LogPath, RolledPath, overwrite: true);
                File.AppendAllText(LogPath, $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz}  ROLLED — previous file is {RolledFileName}{Environment.NewLine}");
            }
            catch
            {
            }
        }
        private static bool TryGetBeep(out bool enabled)
        {
            int value = 0;
            // value stays 0 when the call fails, so the out value reads false and callers must
            // check the return value.
            bool ok = SystemParametersInfo(SPI_GETBEEP, 0u, ref value, 0u);
            enabled = value != 0;
            return ok;
        }
        // A null value is absent; an empty value means no sound is set.
        internal static string DescribeSoundValue(string v)
        {
            return v == null ? "(absent)" : v.Length == 0 ? "(none)" : v;
        }
    }
}
