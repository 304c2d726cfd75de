/*
 * Records the user's desktop look, saves it once to a JSON revert file, sets app-made wallpapers
 * on each monitor, and later puts the recorded look back. CaptureCurrentState reads each monitor's
 * wallpaper through the IDesktopWallpaper COM object, or from the registry if COM fails, and adds
 * the background color and the stored taskbar auto-hide flag. SaveRevertState writes that state
 * atomically, but only when no revert file exists yet and at least one original path is real.
 * ApplyWallpaperPerMonitor renders one PNG per monitor through CompositeBitmap and
 * SaveBitmapSourceAsPng. LoadRevertState, CurrentDesktopMatchesOriginal and RestoreFromRevertState
 * read the file back, compare it with the desktop and undo the changes. Capture and save must come
 * before any apply; afterwards Windows reports the app's own PNGs and registry style.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DralaFen.App.Models;
using Microsoft.Win32;

namespace DralaFen.App.Services
{
    /// <summary>
    /// Holds no instance fields. All shared state lives on disk (the revert file and the wallpapers
    /// folder) and under the current user's Control Panel registry keys, so separate instances see
    /// the same data.
    /// </summary>
    public class WallpaperService
    {
        /// <summary>
        /// Every composited PNG is written here, and CleanupOldWallpapers deletes *.png files from
        /// this folder.
        /// </summary>
        private const string WallpapersSubfolder = "wallpapers";
        /// <summary>
        /// Whether this file exists is the lock checked by SaveRevertState and the flag returned by
        /// HasPendingRevert.
        /// </summary>
        private const string RevertStateFileName = "wallpaper-revert.json";

        // SystemParametersInfo constants
        private const int SPI_SETDESKWALLPAPER = 20;
        /// <summary>
        /// ApplyWallpaperLegacy ORs these two flags together, so the change is written to the user
        /// profile and broadcast to running windows.
        /// </summary>
        private const int SPIF_UPDATEINIFILE = 1;
        private const int SPIF_SENDCHANGE = 2;

        // SHAppBarMessage constants for taskbar auto-hide
        private const int ABM_GETSTATE = 4;
        private const int ABM_SETSTATE = 10;
        /// <summary>
        /// Goes into APPBARDATA.lParam with ABM_SETSTATE; passing 0 instead turns auto-hide off.
        /// </summary>
        private const int ABS_AUTOHIDE = 1;

        // DWPOS constants for IDesktopWallpaper::SetPosition
        private const int DWPOS_FILL = 4;

        // Direct Windows API imports for taskbar management
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern int SystemParametersInfo(int uAction, int uParam, string lpvParam, int fuWinIni);

        /// <summary>
        /// The shell reads and may write the struct through the ref, so the caller must set cbSize
        /// to the marshalled size first.
        /// </summary>
        [DllImport("shell32.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern System.IntPtr SHAppBarMessage(int dwMessage, ref APPBARDATA pData);

        /// <summary>
        /// Matches a top-level window by class name. A null window name matches any title, and
        /// IntPtr.Zero is returned when nothing matches.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern System.IntPtr FindWindow(string? lpClassName, string? lpWindowName);

        /// <summary>
        /// With hwndParent set to Zero, the search runs over top-level windows and starts after
        /// hwndChildAfter, which lets a caller walk every window of one class.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern System.IntPtr FindWindowEx(System.IntPtr hwndParent, System.IntPtr hwndChildAfter,
            string? lpszClass, string? lpszWindow);

        // Create IDesktopWallpaper COM instance
        private static IDesktopWallpaper CreateDesktopWallpaper()
        {
            // Creating the ComImport coclass instantiates the shell object, and the cast asks it
            // for IDesktopWallpaper. Either step can throw, so every caller handles the exception
            // or lets it propagate.
            return (IDesktopWallpaper)new DesktopWallpaperFactory();
        }

        /// <summary>
        /// Creates the folder on every call; the call does nothing if the folder already exists.
        /// Callers can therefore write into the returned path at once.
        /// </summary>
        public string GetWallpapersFolderPath()
        {
            var folder = Path.Combine(AppSettingsService.DataDirectory, WallpapersSubfolder);
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Only builds the path and does not create the data directory; SaveRevertState creates it
        /// before writing.
        /// </summary>
        public string GetRevertStateFilePath()
        {
            return Path.Combine(AppSettingsService.DataDirectory, RevertStateFileName);
        }

        // Capture current desktop state for all monitors via IDesktopWallpaper COM.
        // Falls back to registry if COM is unavailable.
        public WallpaperRevertState CaptureCurrentState()
        {
            // MonitorWallpapers is keyed by monitor device path, or by the literal "primary" when
            // the registry fallback runs.
            var state = new WallpaperRevertState();

            try
            {
                // Any exception from this point to the end of the loop moves the whole capture
                // into the registry fallback in the outer catch.
                var dw = CreateDesktopWallpaper();
                uint monitorCount = dw.GetMonitorDevicePathCount();
                var monitorDiag = new System.Text.StringBuilder();

                for (uint i = 0; i < monitorCount; i++)
                {
                    string devicePath = dw.GetMonitorDevicePathAt(i);
                    dw.GetMonitorRECT(devicePath, out var rect);
                    // Width and height only feed the diagnostic log here. For example, left=1920
                    // and right=4480 give w=2560.
                    int w = rect.right - rect.left;
                    int h = rect.bottom - rect.top;
                    // Logs only the last backslash-separated part of the device path, to keep the
                    // line short.
                    monitorDiag.Append($" [{(devicePath.Split('\\').LastOrDefault() ?? devicePath)} {w}x{h}]");

                    string wallpaper = "";
                    // If GetWallpaper throws or returns null, the monitor keeps "", which later
                    // means solid color.
                    try { wallpaper = dw.GetWallpaper(devicePath) ?? ""; }
                    catch { /* empty string signals solid-color mode for this monitor */ }

                    bool wallpaperExists = !string.IsNullOrEmpty(wallpaper) && File.Exists(wallpaper);
                    Trace.WriteLine($"[WALLPAPER] Captured original for monitor {devicePath}: {(string.IsNullOrEmpty(wallpaper) ? "(none)" : wallpaper)} (exists={wallpaperExists})");

                    if (!string.IsNullOrEmpty(wallpaper) && !wallpaperExists)
                        Trace.WriteLine($"[WALLPAPER] WARNING: Original wallpaper does not exist on disk: {wallpaper}");

                    // A path whose file is missing is stored as "". On restore,
                    // RestoreFromRevertState then sets a solid color rather than pointing Windows
                    // at a file that is gone.
                    state.MonitorWallpapers[devicePath] = wallpaperExists ? wallpaper : "";
                }

                Trace.WriteLine($"[WALLPAPER] Found {monitorCount} monitor(s):{monitorDiag}");

                // Reality gate: true only when at least one monitor reports a non-empty original path
                bool hasValidPaths = state.MonitorWallpapers.Values.Any(p => !string.IsNullOrEmpty(p));
                // SaveRevertState refuses to save when this is false. Example: two monitors that
                // both recorded "" give false, and no revert file is written.
                state.HasValidOriginalPaths = hasValidPaths;
                if (!hasValidPaths)
                    Trace.WriteLine("[WALLPAPER] WARNING: No valid original wallpaper paths — Windows may be in solid-color mode");

                // Read current style from registry as a representative fallback for legacy single-monitor restore
                try
                {
                    using var key = Registry.CurrentUser.OpenSubKey(@"Control Panel\Desktop");
                    // A missing value defaults to "10", which ParseFitMode maps to Fill, and
                    // TileWallpaper defaults to "0" (not tiled). If the registry read throws,
                    // these fields are left as the model sets them.
                    state.OriginalWallpaperStyle = key?.GetValue("WallpaperStyle") as string ?? "10";
                    state.OriginalTileWallpaper = key?.GetValue("TileWallpaper") as string ?? "0";
                    Trace.WriteLine("[WALLPAPER] Captured WallpaperStyle=" + state.OriginalWallpaperStyle + ", TileWallpaper=" + state.OriginalTileWallpaper);
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("[WALLPAPER] WARNING: Could not read WallpaperStyle registry: " + ex.Message);
                }
            }
            catch (Exception ex)
            {
                // Entries the COM loop already added before the exception stay in
                // MonitorWallpapers, and a "primary" entry is added next to them.
                Trace.WriteLine($"[WALLPAPER] COM state capture failed ({ex.Message}) — falling back to registry");
                try
                {
                    using var key = Registry.CurrentUser.OpenSubKey(@"Control Panel\Desktop");
                    string wallpaper = key?.GetValue("Wallpaper") as string ?? "";
                    string style = key?.GetValue("WallpaperStyle") as string ?? "10";
                    string tile = key?.GetValue("TileWallpaper") as string ?? "0";
                    bool wallpaperExists = !string.IsNullOrEmpty(wallpaper) && File.Exists(wallpaper);
                    // For the "primary" key, CurrentDesktopMatchesOriginal reads the registry
                    // Wallpaper value instead of asking COM.
                    state.MonitorWallpapers["primary"] = wallpaperExists ? wallpaper : "";
                    // Keeps the raw registry value even when the file is missing. The legacy
                    // restore path in RestoreFromRevertState uses this field.
                    state.OriginalWallpaperPath = wallpaper;
                    state.OriginalWallpaperStyle = style;
                    state.OriginalTileWallpaper = tile;
                    state.HasValidOriginalPaths = wallpaperExists;
                    Trace.WriteLine($"[WALLPAPER] Captured original (registry fallback): {wallpaper} (exists={wallpaperExists})");
                }
                catch { }
            }

            try
            {
                using var colorsKey = Registry.CurrentUser.OpenSubKey(@"Control Panel\Colors");
                // The registry stores the color as decimal "R G B". For example, "58 110 165"
                // becomes "#3A6EA5", and a missing value gives "#000000".
                string bgRgb = colorsKey?.GetValue("Background") as string ?? "0 0 0";
                state.OriginalBackgroundColor = RgbStringToHex(bgRgb);
            }
            catch
            {
                // Any registry failure records black, so the restore always has a valid color
                // string to convert.
                state.OriginalBackgroundColor = "#000000";
            }

            // Read true persisted auto-hide preference from StuckRects3 registry (bit 0 of Settings[8]).
            // Do NOT use ABM_GETSTATE — it returns 0x00 when Shell_TrayWnd is hidden by a fullscreen
            // player, which would cause the restore to permanently disable auto-hide.
            bool persistedAutoHide = ReadPersistedTaskbarAutoHide();
            // All three fields get the same value because the registry holds a single auto-hide
            // flag for all taskbars.
            state.OriginalPrimaryTaskbarAutoHide = persistedAutoHide;
            state.OriginalSecondaryTaskbarsAutoHide = persistedAutoHide;
            state.OriginalTaskbarAutoHide = persistedAutoHide;

            return state;
        }

        // Reads the true persisted taskbar auto-hide preference from the StuckRects3 registry key.
        // Bit 0 of Settings[8] is the AutoHide flag. ABM_GETSTATE cannot be used here because it
        // returns 0x00 when Shell_TrayWnd is hidden by a borderless player — capturing auto-hide=false
        // as the "original", which would then be permanently restored on exit.
        private static bool ReadPersistedTaskbarAutoHide()
        {
            try
            {
                // The Settings value is a binary blob; only byte 8 is inspected.
                using var key = Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Explorer\StuckRects3");
                byte[]? settings = key?.GetValue("Settings") as byte[];
                // Length > 8 makes index 8 valid. A missing key, a non-binary value or a shorter
                // blob falls through and returns false.
                if (settings != null && settings.Length > 8)
                {
                    // Example: settings[8]=0x03 has bit 0 set, so the result is true; 0x02 gives
                    // false.
                    return (settings[8] & 0x01) != 0;
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[TASKBAR] Could not read persisted auto-hide preference: " + ex.Message);
            }
            return false; // Default to disabled (normal behavior)
        }

        public void SaveRevertState(WallpaperRevertState state)
        {
            var path = GetRevertStateFilePath();

            // Lock the state to the first pair of change/revert.
            // Once wallpaper-revert.json exists, subsequent starts must NEVER overwrite it —
            // otherwise our own wallpaper path becomes "the original" and restoration fails.
            if (File.Exists(path))
            {
                Trace.WriteLine("[WALLPAPER] Revert state already exists — locked to first session change");
                return;
            }

            // Reality gate must pass before committing a new pair
            if (!state.HasValidOriginalPaths)
            {
                Trace.WriteLine("[WALLPAPER] Skipping revert state save — no valid original wallpaper paths");
                return;
            }

            // The path always comes from combining a directory with a file name, so
            // GetDirectoryName is non-null here.
            var dir = Path.GetDirectoryName(path)!;
            Directory.CreateDirectory(dir);

            // The atomic write means a crash mid-write leaves only the .tmp file behind. The
            // File.Exists lock above therefore never sees a half-written revert file.
            WriteFileAtomic(path, JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true }));
            Trace.WriteLine("[WALLPAPER] Revert state saved");
        }

        private static void WriteFileAtomic(string path, string contents)
        {
            // The temp file sits beside the target, so the final move is a rename within one
            // folder.
            var tempPath = path + ".tmp";
            try
            {
                using (var stream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
                using (var writer = new StreamWriter(stream))
                {
                    writer.Write(contents);
                    writer.Flush();
                    // Flush(true) forces the OS buffers to disk before the rename, so the renamed
                    // file already holds the full contents.
                    stream.Flush(true);
                }

                // overwrite: true replaces an existing target instead of throwing.
                File.Move(tempPath, path, overwrite: true);
            }
            catch
            {
                // On any failure the leftover temp file is removed, and errors during that cleanup
                // are swallowed so the original exception is the one rethrown.
                try
                {
                    if (File.Exists(tempPath))
                        File.Delete(tempPath);
                }
                catch { }
                throw;
            }
        }

        /// <summary>
        /// Returns null when the file is absent, cannot be read or is not valid JSON. It never
        /// throws to the caller.
        /// </summary>
        public WallpaperRevertState? LoadRevertState()
        {
            var path = GetRevertStateFilePath();
            if (!File.Exists(path)) return null;

            try
            {
                var json = File.ReadAllText(path);
                // Deserialize returns null for a JSON literal null; that case skips the override
                // and returns null.
                var state = JsonSerializer.Deserialize<WallpaperRevertState>(json);
                if (state != null)
                {
                    // Always read taskbar auto-hide from registry (never trust ABM_GETSTATE at revert time)
                    bool persistedAutoHide = ReadPersistedTaskbarAutoHide();
                    state.OriginalPrimaryTaskbarAutoHide = persistedAutoHide;
                    state.OriginalSecondaryTaskbarsAutoHide = persistedAutoHide;
                    state.OriginalTaskbarAutoHide = persistedAutoHide;
                }
                return state;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// File.Delete does nothing for a missing file, and any other error is swallowed.
        /// </summary>
        public void DeleteRevertState()
        {
            try
            {
                var path = GetRevertStateFilePath();
                File.Delete(path);
            }
            catch { }
        }

        /// <summary>
        /// Checks only that the file exists; a corrupt file still counts as pending, even though
        /// LoadRevertState would return null for it.
        /// </summary>
        public bool HasPendingRevert() => File.Exists(GetRevertStateFilePath());

        // Returns true when the current desktop wallpaper already matches the captured original for ALL monitors.
        public bool CurrentDesktopMatchesOriginal(WallpaperRevertState state)
        {
            try
            {
                // An empty map means the state carries only the single OriginalWallpaperPath
                // field, so that path is compared with the registry value.
                if (state.MonitorWallpapers.Count == 0)
                {
                    // Legacy single-monitor state — compare against primary wallpaper
                    return PathsMatch(ReadRegistryWallpaper(), state.OriginalWallpaperPath);
                }

                // If COM creation fails, dw stays null and every non-primary monitor reads as "".
                // Such monitors then match only originals that were recorded as "".
                IDesktopWallpaper? dw = null;
                try { dw = CreateDesktopWallpaper(); } catch { }
                foreach (var (devicePath, original) in state.MonitorWallpapers)
                {
                    string current;
                    try { current = devicePath == "primary" ? ReadRegistryWallpaper() : dw?.GetWallpaper(devicePath) ?? ""; }
                    catch { continue; } // if we can't read a monitor, don't trigger revert based on this monitor

                    // A single mismatching monitor is enough to report that the desktop differs.
                    // Example: "C:\A.jpg" and "c:\a.jpg " still match, because PathsMatch trims
                    // and ignores case.
                    if (!PathsMatch(current, original)) return false;
                }

                // Also returns true when every monitor was skipped because it could not be read.
                return true;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[WALLPAPER] Reality-gate check failed (" + ex.Message + ") — treating as revert-owed");
                return false;
            }
        }

        // Apply a wallpaper to every monitor individually via IDesktopWallpaper::SetWallpaper(devicePath, file).
        // Each channel gets its own composited PNG cropped to its own resolution — no ultrawide stretch.
        // Returns the list of per-monitor PNG paths that were written.
        public List<string> ApplyWallpaperPerMonitor(System.Windows.Media.Imaging.BitmapSource sourceBitmap, WallpaperFitMode fitMode, System.Windows.Media.Color bgColor)
        {
            Trace.WriteLine("[DIAG] About to call IDesktopWallpaper factory (CreateDesktopWallpaper)");
            // The COM creation and the count are outside any try block, so failures here propagate
            // to the caller before anything is changed.
            IDesktopWallpaper dw = CreateDesktopWallpaper();

            Trace.WriteLine("[DIAG] About to call IDesktopWallpaper.GetMonitorDevicePathCount()");
            uint count = dw.GetMonitorDevicePathCount();
            var writtenPaths = new List<string>();

            Trace.WriteLine($"[WALLPAPER] Found {count} monitor(s): applying per-monitor wallpaper, mode={fitMode}");

            // Override registry to Stretch so Windows applies no additional scaling
            // to the already composited per-monitor bitmaps.
            try
            {
                // Runs before the loop, so the registry style is "2" even if every monitor then
                // fails. This is why the original style must be captured before this method is
                // called.
                using var ctlKey = Registry.CurrentUser.OpenSubKey(@"Control Panel\Desktop", true);
                ctlKey?.SetValue("WallpaperStyle", "2");
                ctlKey?.SetValue("TileWallpaper", "0");
                Trace.WriteLine("[WALLPAPER] Set WallpaperStyle=2 (Stretch) to prevent Windows from applying additional scaling");
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[WALLPAPER] WARNING: Could not set WallpaperStyle registry: " + ex.Message);
            }

            for (uint i = 0; i < count; i++)
            {
                try
                {
                    Trace.WriteLine($"[DIAG] About to call IDesktopWallpaper.GetMonitorDevicePathAt({i})");
                    string devicePath = dw.GetMonitorDevicePathAt(i);
                    Trace.WriteLine($"[DIAG] About to call IDesktopWallpaper.GetMonitorRECT for monitor {devicePath}");
                    dw.GetMonitorRECT(devicePath, out var rect);
                    // Clamping to at least 1 keeps the canvas size valid for RenderTargetBitmap
                    // even if a rect is empty. A 3840x2160 monitor gets a 3840x2160 PNG.
                    int mw = System.Math.Max(rect.right - rect.left, 1);
                    int mh = System.Math.Max(rect.bottom - rect.top, 1);

                    var composite = CompositeBitmap(sourceBitmap, mw, mh, fitMode, bgColor);
                    // Each monitor gets its own PNG file, even when two monitors share a
                    // resolution.
                    string pngPath = SaveBitmapSourceAsPng(composite);
                    Trace.WriteLine($"[WALLPAPER] Composited {pngPath} for monitor {devicePath} at {mw}x{mh}, mode={fitMode}");

                    Trace.WriteLine($"[DIAG] About to call IDesktopWallpaper.SetWallpaper for monitor {devicePath} with path {pngPath}");
                    dw.SetWallpaper(devicePath, pngPath);
                    Trace.WriteLine($"[WALLPAPER] Set monitor {devicePath} to {pngPath}");
                    Trace.WriteLine($"[DIAG] IDesktopWallpaper.SetWallpaper succeeded for monitor {devicePath}");

                    // Only monitors whose SetWallpaper succeeded are listed. A PNG saved before a
                    // failed SetWallpaper stays on disk, unlisted, so a later CleanupOldWallpapers
                    // call given this list would delete it.
                    writtenPaths.Add(pngPath);
                }
                catch (Exception ex)
                {
                    Trace.WriteLine($"[WALLPAPER] WARNING: monitor {i} failed: {ex.Message} (HRESULT 0x{ex.HResult:X8}) — continuing");
                    Trace.WriteLine($"[DIAG] Per-monitor exception on index {i}: {ex.GetType().Name} 0x{ex.HResult:X8}: {ex.Message}");
                }
            }

            Trace.WriteLine($"[DIAG] ApplyWallpaperPerMonitor complete: {writtenPaths.Count}/{count} monitors applied");
            return writtenPaths;
        }

        // Composite a WallpaperFitMode × bgColor onto a targetW × targetH canvas, then return
        // the result as a frozen BitmapSource. All rendering is done via the WPF Visual pipeline.
        public static System.Windows.Media.Imaging.BitmapSource CompositeBitmap(
            System.Windows.Media.Imaging.BitmapSource src, int targetW, int targetH,
            WallpaperFitMode fitMode, System.Windows.Media.Color bgColor)
        {
            // Drawing goes into a DrawingVisual and is rasterised once at the end. A null or
            // zero-size source, or an unmatched fitMode, leaves only the background.
            var visual = new System.Windows.Media.DrawingVisual();
            using (var dc = visual.RenderOpen())
            {
                // Always paint background first
                dc.DrawRectangle(new System.Windows.Media.SolidColorBrush(bgColor), null,
                    new System.Windows.Rect(0, 0, targetW, targetH));

                if (src != null && src.PixelWidth > 0 && src.PixelHeight > 0)
                {
                    int srcW = src.PixelWidth, srcH = src.PixelHeight;

                    switch (fitMode)
                    {
                        case Models.WallpaperFitMode.Fill:
                        {
                            // Cover — scale to fill canvas, overflow crops on the longer axis
                            double scale = System.Math.Max((double)targetW / srcW, (double)targetH / srcH);
                            // Example: a 1000x500 source on 1920x1080 gives
                            // scale=max(1.92,2.16)=2.16, so the image is 2160x1080 at x=-120 and
                            // 120 px are cropped on each side.
                            double rw = srcW * scale, rh = srcH * scale;
                            dc.DrawImage(src, new System.Windows.Rect((targetW - rw) / 2, (targetH - rh) / 2, rw, rh));
                            break;
                        }
                        case Models.WallpaperFitMode.Fit:
                        {
                            // Contain — scale to fit entirely inside, background visible at edges
                            double scale = System.Math.Min((double)targetW / srcW, (double)targetH / srcH);
                            // With the same 1000x500 source, scale=min(1.92,2.16)=1.92 gives
                            // 1920x960 at y=60, leaving 60 px bands of bgColor above and below.
                            double rw = srcW * scale, rh = srcH * scale;
                            dc.DrawImage(src, new System.Windows.Rect((targetW - rw) / 2, (targetH - rh) / 2, rw, rh));
                            break;
                        }
                        case Models.WallpaperFitMode.Stretch:
                        {
                            // Non-uniform stretch to fill exact canvas dimensions
                            dc.DrawImage(src, new System.Windows.Rect(0, 0, targetW, targetH));
                            break;
                        }
                        case Models.WallpaperFitMode.Tile:
                        {
                            // Repeat source at natural pixel size starting from top-left
                            for (int y = 0; y < targetH; y += srcH)
                                for (int x = 0; x < targetW; x += srcW)
                                    dc.DrawImage(src, new System.Windows.Rect(x, y, srcW, srcH));
                            break;
                        }
                        case Models.WallpaperFitMode.Centre:
                        {
                            // Natural pixel size, centred — background fills the rest
                            dc.DrawImage(src, new System.Windows.Rect(
                                (targetW - srcW) / 2.0, (targetH - srcH) / 2.0, srcW, srcH));
                            break;
                        }
                    }
                }
            }

            // At 96 DPI one WPF unit is one pixel, so the drawing coordinates above are pixel
            // coordinates.
            var rtb = new System.Windows.Media.Imaging.RenderTargetBitmap(
                targetW, targetH, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            rtb.Render(visual);
            // Freezing makes the bitmap immutable and usable from other threads, such as when it
            // is passed on for PNG encoding.
            rtb.Freeze();
            return rtb;
        }

        public string SaveBitmapSourceAsPng(BitmapSource bitmap)
        {
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));

            // The file name carries the local time down to milliseconds, and the folder is created
            // if missing.
            string filePath = Path.Combine(GetWallpapersFolderPath(), $"wallpaper-{DateTime.Now:yyyyMMdd-HHmmss-fff}.png");
            using var stream = File.Create(filePath);
            encoder.Save(stream);
            
            Trace.WriteLine($"[WALLPAPER] PNG saved: {filePath}");
            return filePath;
        }

        // Set taskbar auto-hide state
        public void SetTaskbarAutoHide(bool autoHide)
        {
            // Unlike the primary and secondary variants, this sends ABM_SETSTATE with hWnd left at
            // zero.
            APPBARDATA abd = new APPBARDATA
            {
                cbSize = Marshal.SizeOf<APPBARDATA>(),
                lParam = autoHide ? ABS_AUTOHIDE : 0
            };
            SHAppBarMessage(ABM_SETSTATE, ref abd);
        }

        public void SetPrimaryTaskbarAutoHide(bool autoHide)
        {
            Trace.WriteLine($"[DIAG] SetPrimaryTaskbarAutoHide entry: calling with autoHide={autoHide}");
            // Shell_TrayWnd is the window class of the primary taskbar.
            var hwnd = FindWindow("Shell_TrayWnd", null);
            Trace.WriteLine($"[TASKBAR] SetPrimaryTaskbarAutoHide({autoHide}): Shell_TrayWnd HWND=0x{hwnd.ToInt64():X}");
            Trace.WriteLine($"[DIAG] FindWindow(\"Shell_TrayWnd\"): result=0x{hwnd.ToInt64():X} ({(hwnd == System.IntPtr.Zero ? "NOT FOUND" : "found")})");

            // If the taskbar window is missing, nothing is sent and the call returns without an
            // error.
            if (hwnd == System.IntPtr.Zero)
            {
                Trace.WriteLine("[TASKBAR] WARNING: Shell_TrayWnd not found — primary taskbar may not be running");
                Trace.WriteLine("[DIAG] SetPrimaryTaskbarAutoHide: aborting — HWND is zero");
                return;
            }

            APPBARDATA abd = new APPBARDATA
            {
                cbSize = Marshal.SizeOf<APPBARDATA>(),
                hWnd = hwnd,
                lParam = autoHide ? ABS_AUTOHIDE : 0
            };

            Trace.WriteLine($"[DIAG] Calling SHAppBarMessage(ABM_SETSTATE=0x{ABM_SETSTATE:X}, hWnd=0x{hwnd.ToInt64():X}, lParam=0x{abd.lParam.ToInt64():X} [{(autoHide ? "ABS_AUTOHIDE" : "0")}])");
            var result = SHAppBarMessage(ABM_SETSTATE, ref abd);
            // The result is only logged; a zero return does not throw or retry.
            Trace.WriteLine($"[TASKBAR] SHAppBarMessage(ABM_SETSTATE) returned 0x{result.ToInt64():X} (non-zero = success)");
            Trace.WriteLine($"[DIAG] SHAppBarMessage returned 0x{result.ToInt64():X} — {(result != System.IntPtr.Zero ? "SUCCESS" : "FAILED or no change")}");
        }

        public void SetSecondaryTaskbarsAutoHide(bool autoHide)
        {
            Trace.WriteLine($"[DIAG] SetSecondaryTaskbarsAutoHide entry: calling with autoHide={autoHide}");
            // prev starts at Zero so the first search returns the first match. Passing the last
            // match each time visits every secondary taskbar once. Example: two extra monitors
            // give count=2.
            System.IntPtr prev = System.IntPtr.Zero;
            int count = 0;
            while (true)
            {
                var hwnd = FindWindowEx(System.IntPtr.Zero, prev, "Shell_SecondaryTrayWnd", null);
                Trace.WriteLine($"[DIAG] FindWindowEx(\"Shell_SecondaryTrayWnd\", prev=0x{prev.ToInt64():X}): result=0x{hwnd.ToInt64():X} ({(hwnd == System.IntPtr.Zero ? "none — loop ends" : "found")})");
                if (hwnd == System.IntPtr.Zero) break;

                Trace.WriteLine($"[TASKBAR] SetSecondaryTaskbarAutoHide({autoHide}): Shell_SecondaryTrayWnd HWND=0x{hwnd.ToInt64():X}");

                APPBARDATA abd = new APPBARDATA
                {
                    cbSize = Marshal.SizeOf<APPBARDATA>(),
                    hWnd = hwnd,
                    lParam = autoHide ? ABS_AUTOHIDE : 0
                };

                Trace.WriteLine($"[DIAG] Calling SHAppBarMessage(ABM_SETSTATE, secondary hWnd=0x{hwnd.ToInt64():X}, lParam=0x{abd.lParam.ToInt64():X})");
                var result = SHAppBarMessage(ABM_SETSTATE, ref abd);
                Trace.WriteLine($"[TASKBAR] SHAppBarMessage(ABM_SETSTATE) secondary returned 0x{result.ToInt64():X}");
                Trace.WriteLine($"[DIAG] SHAppBarMessage secondary returned 0x{result.ToInt64():X} — {(result != System.IntPtr.Zero ? "SUCCESS" : "FAILED or no change")}");

                count++;
                prev = hwnd;
            }
            Trace.WriteLine($"[TASKBAR] Secondary taskbars processed: count={count}, autoHide={autoHide}{(count == 0 ? " (single-display or no secondary taskbars)" : "")}");
            Trace.WriteLine($"[DIAG] SetSecondaryTaskbarsAutoHide complete: total secondary taskbars found={count}");
        }

        // Restore desktop from captured state. Uses per-monitor SetWallpaper when MonitorWallpapers is populated;
        // falls back to legacy single-wallpaper SystemParametersInfo for states saved before IDesktopWallpaper support.
        public void RestoreFromRevertState(WallpaperRevertState state)
        {
            try
            {
                // This is created before the branch, so a COM failure skips everything below,
                // including the legacy path, the registry restore and the taskbar restore, and
                // only the outer catch logs it.
                var dw = CreateDesktopWallpaper();
                if (state.MonitorWallpapers.Count > 0)
                {
                    foreach (var (devicePath, origPath) in state.MonitorWallpapers)
                    {
                        try
                        {
                            if (string.IsNullOrEmpty(origPath))
                            {
                                // Restore solid-color background for this monitor
                                dw.SetBackgroundColor(HexToColorRef(state.OriginalBackgroundColor));
                                // Clearing the image lets the solid color show; a failure here is
                                // ignored.
                                try { dw.SetWallpaper(devicePath, ""); } catch { }
                                Trace.WriteLine($"[WALLPAPER] Restored monitor {devicePath} to solid color {state.OriginalBackgroundColor}");
                            }
                            else
                            {
                                dw.SetWallpaper(devicePath, origPath);
                                Trace.WriteLine($"[WALLPAPER] Restored monitor {devicePath} to {origPath}");
                            }
                        }
                        catch (Exception ex)
                        {
                            // One failing monitor does not stop the rest from being restored.
                            Trace.WriteLine($"[WALLPAPER] Restore monitor {devicePath} failed: {ex.Message}");
                        }
                    }
                }
                else
                {
                    // Legacy single-monitor fallback — pre-IDesktopWallpaper state file
                    var fitMode = ParseFitMode(state.OriginalWallpaperStyle, state.OriginalTileWallpaper);
                    // The saved style strings are turned back into a fit mode, and
                    // ApplyWallpaperLegacy writes them again along with the color and the image.
                    ApplyWallpaperLegacy(state.OriginalWallpaperPath, fitMode, state.OriginalBackgroundColor);
                }

                // Restore WallpaperStyle and TileWallpaper registry values.
                try
                {
                    // Writes back the captured values, undoing the "2" (Stretch) set by
                    // ApplyWallpaperPerMonitor.
                    using var key = Registry.CurrentUser.OpenSubKey(@"Control Panel\Desktop", true);
                    key?.SetValue("WallpaperStyle", state.OriginalWallpaperStyle);
                    key?.SetValue("TileWallpaper", state.OriginalTileWallpaper);
                    Trace.WriteLine("[WALLPAPER] Revert: restored WallpaperStyle=" + state.OriginalWallpaperStyle + ", TileWallpaper=" + state.OriginalTileWallpaper);
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("[WALLPAPER] WARNING: Could not restore WallpaperStyle registry: " + ex.Message);
                }

                // Taskbars are restored last. For a state from LoadRevertState, these flags hold
                // the registry value read at load time.
                SetPrimaryTaskbarAutoHide(state.OriginalPrimaryTaskbarAutoHide);
                SetSecondaryTaskbarsAutoHide(state.OriginalSecondaryTaskbarsAutoHide);

                Trace.WriteLine("[WALLPAPER] Revert success");
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[WALLPAPER] Revert failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Deletes every PNG in the wallpapers folder that is not in activePaths, and null deletes
        /// them all. Entries must be full paths, because they are matched case-insensitively
        /// against Directory.GetFiles results.
        /// </summary>
        public void CleanupOldWallpapers(IEnumerable<string>? activePaths = null)
        {
            try
            {
                var folder = GetWallpapersFolderPath();
                var active = new HashSet<string>(activePaths ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);

                int deleted = 0;
                foreach (var file in Directory.GetFiles(folder, "*.png"))
                {
                    if (!active.Contains(file))
                    {
                        try
                        {
                            File.Delete(file);
                            deleted++;
                        }
                        catch (Exception ex)
                        {
                            // A file that cannot be deleted, for example one still in use as a
                            // wallpaper, is skipped and left for a later run.
                            Trace.WriteLine("[WALLPAPER] Cleanup skipped (in use?): " + file + " — " + ex.Message);
                        }
                    }
                }

                // kept is the size of the active set, not the number of files that actually
                // remain.
                Trace.WriteLine($"[WALLPAPER] Cleanup ran, deleted={deleted}, kept={active.Count}");
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[WALLPAPER] Cleanup error: " + ex.Message);
            }
        }

        // ─── Legacy / Fallback ────────────────────────────────────────────────────

        // Legacy SystemParametersInfo apply — used only as fallback for pre-IDesktopWallpaper revert states.
        private void ApplyWallpaperLegacy(string filePath, WallpaperFitMode fitMode, string backgroundColorHex)
        {
            // This is the inverse of ParseFitMode. Tile writes style "0" with TileWallpaper "1",
            // and ParseFitMode checks the tile flag first, so all five modes round-trip.
            var (wallpaperStyle, tileWallpaper) = fitMode switch
            {
                WallpaperFitMode.Fill    => ("10", "0"),
                WallpaperFitMode.Fit     => ("6",  "0"),
                WallpaperFitMode.Stretch => ("2",  "0"),
                WallpaperFitMode.Tile    => ("0",  "1"),
                WallpaperFitMode.Centre  => ("0",  "0"),
                _                        => ("10", "0")
            };

            // The style and color values are in the registry before the SystemParametersInfo call
            // below applies the image.
            using (var key = Registry.CurrentUser.OpenSubKey(@"Control Panel\Desktop", writable: true))
            {
                key?.SetValue("WallpaperStyle", wallpaperStyle);
                key?.SetValue("TileWallpaper", tileWallpaper);
            }

            using (var colorKey = Registry.CurrentUser.OpenSubKey(@"Control Panel\Colors", writable: true))
            {
                // Converts "#RRGGBB" back to the registry's decimal "R G B" form.
                colorKey?.SetValue("Background", HexToRgbString(backgroundColorHex));
            }

            SystemParametersInfo(SPI_SETDESKWALLPAPER, 0, filePath, SPIF_UPDATEINIFILE | SPIF_SENDCHANGE);
            Trace.WriteLine($"[WALLPAPER] Legacy apply: {filePath}, mode={fitMode}");
        }

        private static string ReadRegistryWallpaper()
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(@"Control Panel\Desktop");
                // Returns "" when the key or value is missing or the read throws, so callers
                // compare plain strings.
                return key?.GetValue("Wallpaper") as string ?? "";
            }
            catch { return ""; }
        }

        /// <summary>
        /// null is treated as "", surrounding whitespace is ignored and case does not matter. For
        /// example, null and "  " match.
        /// </summary>
        private static bool PathsMatch(string? a, string? b) =>
            string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);

        private static WallpaperFitMode ParseFitMode(string wallpaperStyle, string tileWallpaper)
        {
            // TileWallpaper "1" wins over any style value, and unknown styles fall back to Fill.
            if (tileWallpaper == "1") return WallpaperFitMode.Tile;
            return wallpaperStyle switch
            {
                "10" => WallpaperFitMode.Fill,
                "6"  => WallpaperFitMode.Fit,
                "2"  => WallpaperFitMode.Stretch,
                "0"  => WallpaperFitMode.Centre,
                _    => WallpaperFitMode.Fill
            };
        }

        /// <summary>
        /// Expects at least three space-separated integers; anything else gives black. For example,
        /// "0 120 215" becomes "#0078D7".
        /// </summary>
        private static string RgbStringToHex(string rgb)
        {
            var parts = rgb.Split(' ');
            if (parts.Length < 3) return "#000000";
            if (!int.TryParse(parts[0], out int r) || !int.TryParse(parts[1], out int g) || !int.TryParse(parts[2], out int b))
                return "#000000";
            return $"#{r:X2}{g:X2}{b:X2}";
        }

        private static string HexToRgbString(string hex)
        {
            try
            {
                // A missing leading '#' is added before conversion, and any parse failure gives "0
                // 0 0". For example, "3A6EA5" becomes "58 110 165".
                var converted = ColorConverter.ConvertFromString(hex.StartsWith('#') ? hex : "#" + hex);
                if (converted is System.Windows.Media.Color c)
                    return $"{c.R} {c.G} {c.B}";
                return "0 0 0";
            }
            catch { return "0 0 0"; }
        }

        // HexToColorRef returns BGR format for Win32 COLORREF (used by SetBackgroundColor)
        private static uint HexToColorRef(string hex)
        {
            try
            {
                var converted = ColorConverter.ConvertFromString(hex.StartsWith('#') ? hex : "#" + hex);
                if (converted is System.Windows.Media.Color c)
                    return (uint)(c.B << 16 | c.G << 8 | c.R);
                return 0;
            }
            catch { return 0; }
        }
    }

    // Shell desktop wallpaper COM interface (shobjidl_core.h). Members stand in the SDK's vtable
    // order; the app calls only these first six, so the members after them are left out.
    [ComImport]
    [Guid("B92B56A9-8B55-4E14-9A89-0199BBB6F93B")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IDesktopWallpaper
    {
        /// <summary>
        /// monitorID must be a device path returned by GetMonitorDevicePathAt.
        /// </summary>
        void SetWallpaper([MarshalAs(UnmanagedType.LPWStr)] string monitorID, [MarshalAs(UnmanagedType.LPWStr)] string wallpaper);

        [return: MarshalAs(UnmanagedType.LPWStr)]
        string GetWallpaper([MarshalAs(UnmanagedType.LPWStr)] string monitorID);

        /// <summary>
        /// Valid indexes run from 0 to GetMonitorDevicePathCount() - 1.
        /// </summary>
        [return: MarshalAs(UnmanagedType.LPWStr)]
        string GetMonitorDevicePathAt(uint monitorIndex);

        uint GetMonitorDevicePathCount();

        /// <summary>
        /// Callers take width as right - left and height as bottom - top.
        /// </summary>
        void GetMonitorRECT([MarshalAs(UnmanagedType.LPWStr)] string monitorID, out RECT displayRect);

        // COLORREF: 0x00BBGGRR.
        void SetBackgroundColor(uint color);
    }

    // CLSID_DesktopWallpaper, the coclass that implements IDesktopWallpaper.
    [ComImport]
    [Guid("C2CF3110-460E-4FC1-B9D0-8A1C0C9CC4BD")]
    internal class DesktopWallpaperFactory
    {
    }

    /// <summary>
    /// The fields are laid out in Win32 RECT order so the struct marshals directly.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct RECT
    {
        public int left;
        public int top;
        public int right;
        public int bottom;
    }

    // Same layout as APPBARDATA in MainWindow.NativeAndLoad.cs.
    [StructLayout(LayoutKind.Sequential)]
    internal struct APPBARDATA
    {
        /// <summary>
        /// Must be set to Marshal.SizeOf&lt;APPBARDATA&gt;() before every SHAppBarMessage call.
        /// </summary>
        public int cbSize;
        /// <summary>
        /// nint matches the pointer size of the running process.
        /// </summary>
        public nint hWnd;
        public int uCallbackMessage;
        public int uEdge;
        public RECT rc;
        /// <summary>
        /// The setters in WallpaperService put ABS_AUTOHIDE or 0 here.
        /// </summary>
        public nint lParam;
    }
}
