using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DralaFen.App.Models;

namespace DralaFen.App.Services;

/// <summary>
/// Tile thumbnails and slide loading for the inputs: image, video and colour thumbnails, image
/// folder scans, and PDF / PowerPoint decks exported to images in a temp folder (sets
/// <see cref="InputSlot.SlideImagePaths"/>, <see cref="InputSlot.SlideTempDirectory"/>,
/// <see cref="InputSlot.LoadingProgress"/> and <see cref="InputSlot.FailedSlideIndices"/>).
/// Called on the UI thread; the slow work runs on the thread pool.
/// </summary>
public static partial class ThumbnailHelper
{
    /// <summary>Thumbnail width in pixels; the height follows the source's shape.</summary>
    private const int ThumbnailWidth = 320;

    /// <summary>How long a video may take to open for its thumbnail before it is given up.</summary>
    private static readonly TimeSpan VideoOpenTimeout = TimeSpan.FromSeconds(10);

    /// <summary>Time for the paused player to decode the frame it was moved to.</summary>
    private static readonly TimeSpan VideoFrameSettle = TimeSpan.FromMilliseconds(300);

    private static readonly HashSet<string> FolderImageExts = new(StringComparer.OrdinalIgnoreCase)
    {
        ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".webp", ".heic", ".heif"
    };

    private static bool IsHeic(string path) => Path.GetExtension(path).ToLowerInvariant() is ".heic" or ".heif";

    // ── Thumbnails ────────────────────────────────────────────────────────────

    /// <summary>
    /// A colour card (with its monogram lines, when it has any) in the audience's shape. The lines
    /// are laid out exactly as the renderer lays them out on a canvasW×canvasH screen.
    /// </summary>
    public static BitmapSource CreateSolidColourBitmap(string hex, List<MonogramLine>? lines, double aspectRatio,
        int canvasW, int canvasH, int designW, int designH)
    {
        Color bg;
        try { bg = (Color)ColorConverter.ConvertFromString(hex); }
        catch (FormatException) { bg = Colors.Black; }

        int w = ThumbnailWidth;
        int h = Math.Max(1, (int)Math.Round(w / (aspectRatio > 0 ? aspectRatio : 16.0 / 9.0)));
        UIElement card = lines is { Count: > 0 }
            ? MediaRendererService.BuildMonogramElement(lines, bg, Colors.White, canvasW, canvasH,
                usePerLineColor: true, designW: designW, designH: designH)
            : new System.Windows.Controls.Border { Background = new SolidColorBrush(bg) };
        card.Measure(new Size(w, h));
        card.Arrange(new Rect(0, 0, w, h));
        card.UpdateLayout();
        var bmp = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
        bmp.Render(card);
        bmp.Freeze();
        return bmp;
    }

    /// <summary>
    /// The tile thumbnail of an image file. A file that can't be decoded marks the slot failed
    /// and gives null.
    /// </summary>
    public static BitmapSource? LoadImageThumbnail(string path, InputSlot slot)
    {
        try
        {
            return DecodeThumbnail(path);
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[THUMB] Image thumbnail failed for slot {slot.SlotIndex + 1} '{path}': {ex.GetType().Name}: {ex.Message}");
            slot.LoadFailureMessage = IsHeic(path) ? "HEIC needs Microsoft Store extensions" : "Image failed to load";
            slot.HasLoadFailed = true;
            return null;
        }
    }

    private static BitmapSource DecodeThumbnail(string path)
    {
        if (IsHeic(path)) return DecodeHeicFrame(path, pixelWidth: ThumbnailWidth);
        var b = new BitmapImage();
        b.BeginInit();
        b.UriSource = new Uri(path, UriKind.Absolute);
        b.DecodePixelWidth = ThumbnailWidth;
        b.CacheOption = BitmapCacheOption.OnLoad;
        b.EndInit();
        b.Freeze();
        return b;
    }

    /// <summary>
    /// Decodes the first frame of a HEIC/HEIF file through the Windows imaging codecs (they come
    /// with the Store's HEIF and HEVC extensions), scaled down so it is no wider than
    /// <paramref name="pixelWidth"/> or no taller than <paramref name="pixelHeight"/>, whichever is
    /// given. Throws when the codec is missing or the file is unreadable.
    /// </summary>
    public static BitmapSource DecodeHeicFrame(string path, int pixelWidth = 0, int pixelHeight = 0)
    {
        using var stream = File.OpenRead(path);
        var frame = BitmapDecoder.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames[0];
        double scale = pixelWidth > 0 ? (double)pixelWidth / frame.PixelWidth
            : pixelHeight > 0 ? (double)pixelHeight / frame.PixelHeight
            : 1.0;
        BitmapSource result = scale < 1.0 ? new TransformedBitmap(frame, new ScaleTransform(scale, scale)) : frame;
        result.Freeze();
        return result;
    }

    /// <summary>
    /// Opens a video muted, records its size and length on the slot, and grabs a frame one second
    /// in (or halfway through a shorter clip) as the tile thumbnail. A video that does not open
    /// leaves the slot as it is; playback reports its own failure.
    /// </summary>
    public static async Task LoadVideoThumbnailAsync(InputSlot slot)
    {
        var path = slot.FilePath;
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return;

        var player = new MediaPlayer { IsMuted = true, ScrubbingEnabled = true };
        var opened = new TaskCompletionSource<bool>();
        player.MediaOpened += (_, _) => opened.TrySetResult(true);
        player.MediaFailed += (_, e) =>
        {
            Trace.WriteLine($"[THUMB] Video thumbnail: '{Path.GetFileName(path)}' failed to open: {e.ErrorException?.Message}");
            opened.TrySetResult(false);
        };
        try
        {
            player.Open(new Uri(path, UriKind.Absolute));
            if (await Task.WhenAny(opened.Task, Task.Delay(VideoOpenTimeout)) != opened.Task || !opened.Task.Result)
                return;

            int vw = player.NaturalVideoWidth, vh = player.NaturalVideoHeight;
            if (player.NaturalDuration.HasTimeSpan)
                slot.CachedVideoDurationSeconds = player.NaturalDuration.TimeSpan.TotalSeconds;
            if (vw <= 0 || vh <= 0) return;
            slot.CachedVideoWidth = vw;
            slot.CachedVideoHeight = vh;

            var at = TimeSpan.FromSeconds(1);
            if (player.NaturalDuration.HasTimeSpan && player.NaturalDuration.TimeSpan < at + at)
                at = player.NaturalDuration.TimeSpan / 2;
            player.Pause();
            player.Position = at;
            await Task.Delay(VideoFrameSettle);

            int w = ThumbnailWidth, h = Math.Max(1, (int)Math.Round((double)ThumbnailWidth * vh / vw));
            var visual = new DrawingVisual();
            using (var dc = visual.RenderOpen())
                dc.DrawVideo(player, new Rect(0, 0, w, h));
            var bmp = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
            bmp.Render(visual);
            bmp.Freeze();
            slot.CurrentThumbnailSource = bmp;
            Trace.WriteLine($"[THUMB] Video thumbnail for slot {slot.SlotIndex + 1}: {vw}×{vh}, frame at {at.TotalSeconds:F1}s");
        }
        finally
        {
            player.Close();
        }
    }

    // ── Image folders ─────────────────────────────────────────────────────────

    /// <summary>
    /// Lists the images and videos in an image-folder slot's folder, in name order, into
    /// <see cref="InputSlot.SlideImagePaths"/>. Online-only files are left out and reported to
    /// <paramref name="cloudFilesSkipped"/>. When the folder holds HEIC files and the HEIF
    /// extension is missing, <paramref name="heicIssue"/> decides: true drops the HEIC files,
    /// false means the slot was closed. Null callbacks (preset load) keep everything quiet.
    /// </summary>
    public static async Task ScanFolderAsync(InputSlot slot, Func<InputSlot, int, int, Task<bool>>? heicIssue,
        CancellationToken ct, Action<InputSlot, List<string>>? cloudFilesSkipped = null)
    {
        var folder = slot.FilePath;
        List<string> items, cloud;
        try
        {
            (items, cloud) = await Task.Run(() =>
            {
                var local = new List<string>();
                var online = new List<string>();
                foreach (var file in Directory.EnumerateFiles(folder)
                             .Where(f => FolderImageExts.Contains(Path.GetExtension(f)) || MediaRendererService.VideoExts.Contains(Path.GetExtension(f)))
                             .OrderBy(f => Path.GetFileName(f), StringComparer.OrdinalIgnoreCase))
                {
                    ct.ThrowIfCancellationRequested();
                    (CloudFileService.IsOnlineOnly(file) ? online : local).Add(file);
                }
                return (local, online);
            }, ct);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception ex)
        {
            // An unreadable or vanished folder shows as an empty one.
            Trace.WriteLine($"[FOLDER] Scan of '{folder}' failed: {ex.GetType().Name}: {ex.Message}");
            slot.SlideImagePaths = new List<string>();
            return;
        }
        if (ct.IsCancellationRequested) return;

        if (cloud.Count > 0)
            cloudFilesSkipped?.Invoke(slot, cloud);

        int heicCount = items.Count(IsHeic);
        if (heicCount > 0 && heicIssue != null)
        {
            var status = await HeicExtensionDetectionService.CheckInstalledAsync();
            if (!status.HeifInstalled)
            {
                if (!await heicIssue(slot, heicCount, items.Count)) return;   // the slot was closed
                items.RemoveAll(IsHeic);
            }
        }
        if (ct.IsCancellationRequested) return;

        slot.SlideImagePaths = items;
        Trace.WriteLine($"[FOLDER] '{slot.DisplayName}': {items.Count} item(s), {cloud.Count} online-only left out");
        var firstImage = items.FirstOrDefault(f => FolderImageExts.Contains(Path.GetExtension(f)));
        if (firstImage != null)
        {
            try { slot.CurrentThumbnailSource = DecodeThumbnail(firstImage); }
            catch (Exception ex) { Trace.WriteLine($"[FOLDER] Thumbnail of '{firstImage}' failed: {ex.Message}"); }
        }
    }

    // ── PDF and PowerPoint decks ──────────────────────────────────────────────

    /// <summary>
    /// Exports a PDF slot's pages for the audience screen, then calls <paramref name="onLoaded"/>
    /// (also after a failure, which marks the slot failed). A cancelled load calls nothing.
    /// </summary>
    public static Task LoadPdfAsync(InputSlot slot, Action onLoaded, CancellationToken ct, (int Width, int Height)? screen)
    {
        var path = slot.FilePath;
        return LoadSlidesAsync(slot, "pdf", (dir, progress) => ExportPdfPages(path, dir, screen, progress, ct),
            onLoaded, ct, "This PDF couldn't be opened");
    }

    /// <summary>
    /// Exports a PowerPoint slot's slides, through PowerPoint where it is installed and through
    /// Syncfusion.Presentation otherwise; like <see cref="LoadPdfAsync"/> otherwise.
    /// </summary>
    public static Task LoadPptxAsync(InputSlot slot, Action onLoaded, CancellationToken ct, (int Width, int Height)? screen)
    {
        var path = slot.FilePath;
        Func<string, IProgress<(int Done, int Total)>?, SlideExport> export = UsesPowerPointForPptx()
            ? (dir, progress) => ExportViaPowerPoint(path, dir, screen, progress, ct)
            : (dir, progress) => ExportPresentationSlides(path, dir, screen, progress, ct);
        return LoadSlidesAsync(slot, "pptx", export, onLoaded, ct, "No slides could be made from this presentation");
    }

    /// <summary>
    /// Re-exports a loaded PDF slot at a new screen size. The slot keeps its old images until the
    /// new ones are all written; false when nothing was re-exported.
    /// </summary>
    public static Task<bool> ReExportPdfAsync(InputSlot slot, (int Width, int Height)? screen, CancellationToken ct)
    {
        var path = slot.FilePath;
        return ReExportAsync(slot, "pdf", (dir, _) => ExportPdfPages(path, dir, screen, null, ct), ct);
    }

    /// <summary>As <see cref="ReExportPdfAsync"/>, for a deck PowerPoint exports.</summary>
    public static Task<bool> ReExportPptxAsync(InputSlot slot, (int Width, int Height)? screen, CancellationToken ct)
    {
        var path = slot.FilePath;
        return ReExportAsync(slot, "pptx", (dir, _) => ExportViaPowerPoint(path, dir, screen, null, ct), ct);
    }

    /// <summary>As <see cref="ReExportPdfAsync"/>, for a deck exported without PowerPoint.</summary>
    public static Task<bool> ReExportPptxViaSyncfusionAsync(InputSlot slot, (int Width, int Height)? screen, CancellationToken ct)
    {
        var path = slot.FilePath;
        return ReExportAsync(slot, "pptx", (dir, _) => ExportPresentationSlides(path, dir, screen, null, ct), ct);
    }

    private static async Task LoadSlidesAsync(InputSlot slot, string kind,
        Func<string, IProgress<(int Done, int Total)>?, SlideExport> export, Action onLoaded, CancellationToken ct,
        string failureMessage)
    {
        slot.HasLoadFailed = false;
        slot.LoadFailureMessage = null;
        slot.LoadingProgress = "Loading…";
        // Progress<T> posts back to the UI thread that created it.
        var progress = new Progress<(int Done, int Total)>(p =>
        {
            if (!ct.IsCancellationRequested) slot.LoadingProgress = $"Loading {p.Done} / {p.Total}";
        });
        var result = await ExportToNewFolderAsync(slot, kind, export, progress, ct);
        if (ct.IsCancellationRequested)
        {
            slot.LoadingProgress = null;
            return;
        }
        if (result is { } done)
            ApplySlides(slot, done.Dir, done.Export);
        else
        {
            slot.LoadFailureMessage = failureMessage;
            slot.HasLoadFailed = true;
        }
        slot.LoadingProgress = null;
        onLoaded();
    }

    private static async Task<bool> ReExportAsync(InputSlot slot, string kind,
        Func<string, IProgress<(int Done, int Total)>?, SlideExport> export, CancellationToken ct)
    {
        var result = await ExportToNewFolderAsync(slot, kind, export, null, ct);
        if (result is not { } done) return false;
        if (ct.IsCancellationRequested || !slot.IsOccupied)
        {
            TryDeleteDirectory(done.Dir);
            return false;
        }
        ApplySlides(slot, done.Dir, done.Export);
        return true;
    }

    /// <summary>
    /// Runs one export into a fresh temp folder. Null (and the folder removed) when it was
    /// cancelled, threw, or produced no usable slide.
    /// </summary>
    private static async Task<(string Dir, SlideExport Export)?> ExportToNewFolderAsync(InputSlot slot, string kind,
        Func<string, IProgress<(int Done, int Total)>?, SlideExport> export, IProgress<(int Done, int Total)>? progress,
        CancellationToken ct)
    {
        var dir = NewSlideTempDirectory(kind);
        try
        {
            var result = await Task.Run(() => export(dir, progress), ct);
            if (result.FailedSlides.Count < result.Paths.Count)
                return (dir, result);
            Trace.WriteLine($"[{kind.ToUpperInvariant()}] Slot {slot.SlotIndex + 1}: no slide could be exported from '{slot.FilePath}'");
        }
        catch (OperationCanceledException)
        {
            Trace.WriteLine($"[{kind.ToUpperInvariant()}] Slot {slot.SlotIndex + 1}: export cancelled");
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[{kind.ToUpperInvariant()}] Slot {slot.SlotIndex + 1}: export of '{slot.FilePath}' failed: {ex.GetType().Name}: {ex.Message}");
        }
        TryDeleteDirectory(dir);
        return null;
    }

    private static void ApplySlides(InputSlot slot, string dir, SlideExport export)
    {
        slot.SlideTempDirectory = dir;
        slot.FailedSlideIndices = export.FailedSlides;
        slot.SlideImagePaths = export.Paths;
        var first = export.Paths.Where((_, i) => !export.FailedSlides.Contains(i + 1)).FirstOrDefault();
        if (first != null)
        {
            try { slot.CurrentThumbnailSource = DecodeThumbnail(first); }
            catch (Exception ex) { Trace.WriteLine($"[SLIDES] Thumbnail of '{first}' failed: {ex.Message}"); }
        }
        Trace.WriteLine($"[SLIDES] Slot {slot.SlotIndex + 1}: {export.Paths.Count} slide(s) in '{dir}'" +
            (export.FailedSlides.Count > 0 ? $", failed: {string.Join(", ", export.FailedSlides)}" : ""));
    }

    private static void TryDeleteDirectory(string dir)
    {
        try { Directory.Delete(dir, recursive: true); }
        catch (Exception ex) { Trace.WriteLine($"[SLIDES] Could not remove '{dir}': {ex.Message}"); }
    }

    // ── PowerPoint (COM automation, late bound) ───────────────────────────────

    private static readonly Lazy<bool> PowerPointInstalled =
        new(() => Type.GetTypeFromProgID("PowerPoint.Application") is not null);

    /// <summary>Set while no PowerPoint export holds COM objects.</summary>
    private static readonly ManualResetEventSlim PptxComIdle = new(initialState: true);

    /// <summary>True when PowerPoint is installed, so decks are exported through it.</summary>
    public static bool UsesPowerPointForPptx() => PowerPointInstalled.Value;

    public static bool IsPptxExportInFlight => !PptxComIdle.IsSet;

    /// <summary>
    /// Waits for a running PowerPoint export (already cancelled by the caller) to close its deck
    /// and release PowerPoint. False when it did not within <paramref name="timeout"/>.
    /// </summary>
    public static bool WaitForPptxExportToRelease(TimeSpan timeout) => PptxComIdle.Wait(timeout);

    private static SlideExport ExportViaPowerPoint(string pptxPath, string outDir, (int Width, int Height)? screen,
        IProgress<(int Done, int Total)>? progress, CancellationToken ct)
    {
        var type = Type.GetTypeFromProgID("PowerPoint.Application")
            ?? throw new InvalidOperationException("PowerPoint is not installed.");
        var (maxW, maxH) = screen ?? (DefaultSlideWidth, DefaultSlideHeight);
        PptxComIdle.Reset();
        dynamic? app = null;
        dynamic? deck = null;
        try
        {
            app = Activator.CreateInstance(type)!;
            // ReadOnly = msoTrue (-1), Untitled = msoFalse (0), WithWindow = msoFalse (0).
            deck = app.Presentations.Open(pptxPath, -1, 0, 0);
            double slideW = deck.PageSetup.SlideWidth, slideH = deck.PageSetup.SlideHeight;
            double scale = Math.Min(maxW / slideW, maxH / slideH);
            int w = (int)Math.Round(slideW * scale), h = (int)Math.Round(slideH * scale);
            int count = deck.Slides.Count;
            Trace.WriteLine($"[PPTX] Exporting {count} slide(s) of '{Path.GetFileName(pptxPath)}' through PowerPoint at {w}×{h}");

            var paths = new List<string>(count);
            var failed = new List<int>();
            for (int i = 1; i <= count; i++)
            {
                ct.ThrowIfCancellationRequested();
                var path = Path.Combine(outDir, $"slide{i:D3}.png");
                dynamic slide = deck.Slides[i];
                try { slide.Export(path, "PNG", w, h); }
                catch (COMException ex)
                {
                    failed.Add(i);
                    Trace.WriteLine($"[PPTX] slide {i} of {count} failed: {ex.Message}");
                }
                finally { Marshal.ReleaseComObject((object)slide); }
                paths.Add(path);
                progress?.Report((i, count));
            }
            return new SlideExport(paths, failed);
        }
        finally
        {
            if (deck is not null)
            {
                try { deck.Close(); }
                catch (COMException ex) { Trace.WriteLine($"[PPTX] Closing the deck failed: {ex.Message}"); }
                Marshal.FinalReleaseComObject((object)deck);
            }
            if (app is not null)
            {
                // PowerPoint is shared with the operator's own windows: it is quit only when this
                // export was all it had open.
                try { if (app.Presentations.Count == 0) app.Quit(); }
                catch (COMException ex) { Trace.WriteLine($"[PPTX] Quitting PowerPoint failed: {ex.Message}"); }
                Marshal.FinalReleaseComObject((object)app);
            }
            PptxComIdle.Set();
        }
    }
}
