using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Syncfusion.PdfToImageConverter;
using Syncfusion.Presentation;

namespace DralaFen.App.Services;

// ── Slide export: PDF pages and presentation slides to PNG files in a temp folder ─

public static partial class ThumbnailHelper
{
    /// <summary>The slide size used when no audience screen is attached.</summary>
    private const int DefaultSlideWidth = 1920;
    private const int DefaultSlideHeight = 1080;

    /// <summary>
    /// The images one export wrote, in slide order, and the 1-based numbers of the slides that
    /// could not be written. A failed slide keeps its place in <see cref="Paths"/> so the slide
    /// numbers stay aligned.
    /// </summary>
    internal sealed record SlideExport(List<string> Paths, List<int> FailedSlides);

    /// <summary>
    /// A new, empty folder for one export's images. The "dralafen_pdf_" / "dralafen_pptx_" prefix
    /// is what Program.cs sweeps from %TEMP% on uninstall.
    /// </summary>
    internal static string NewSlideTempDirectory(string kind)
    {
        var dir = Path.Combine(Path.GetTempPath(), $"dralafen_{kind}_{Guid.NewGuid():N}");
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// Renders every page of a PDF into <paramref name="outDir"/> as page001.png, page002.png, …,
    /// each as large as fits inside the audience screen (1920×1080 without one).
    /// </summary>
    internal static SlideExport ExportPdfPages(string pdfPath, string outDir, (int Width, int Height)? screen,
        IProgress<(int Done, int Total)>? progress, CancellationToken ct)
    {
        var (w, h) = screen ?? (DefaultSlideWidth, DefaultSlideHeight);
        var converter = new PdfToImageConverter();
        using (var file = File.OpenRead(pdfPath))
            converter.Load(file);
        int pages = converter.PageCount;
        Trace.WriteLine($"[PDF] Exporting {pages} page(s) of '{Path.GetFileName(pdfPath)}' at {w}×{h} into '{outDir}'");
        return WriteSlides(pages, i => converter.Convert(i, w, h), outDir, "page", progress, ct);
    }

    /// <summary>
    /// Writes a presentation's slides through Syncfusion.Presentation, the path taken when
    /// PowerPoint itself is not installed.
    /// </summary>
    internal static SlideExport ExportPresentationSlides(string pptxPath, string outDir, (int Width, int Height)? screen,
        IProgress<(int Done, int Total)>? progress, CancellationToken ct)
    {
        var (w, h) = screen ?? (DefaultSlideWidth, DefaultSlideHeight);
        IPresentation presentation;
        using (var file = File.OpenRead(pptxPath))
            presentation = Presentation.Open(file);
        var slides = presentation.Slides;
        Trace.WriteLine($"[PPTX] Exporting {slides.Count} slide(s) of '{Path.GetFileName(pptxPath)}' without PowerPoint at {w}×{h}");
        return WriteSlides(slides.Count, i => slides[i].ConvertToImage(w, h), outDir, "slide", progress, ct);
    }

    /// <summary>
    /// Writes <paramref name="count"/> rendered images as prefix001.png, … A slide that fails is
    /// recorded and the rest go on; cancellation stops between slides.
    /// </summary>
    private static SlideExport WriteSlides(int count, Func<int, Stream> render, string outDir, string prefix,
        IProgress<(int Done, int Total)>? progress, CancellationToken ct)
    {
        var paths = new List<string>(count);
        var failed = new List<int>();
        for (int i = 0; i < count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var path = Path.Combine(outDir, $"{prefix}{i + 1:D3}.png");
            try
            {
                using var png = render(i);
                using var file = File.Create(path);
                png.CopyTo(file);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                failed.Add(i + 1);
                Trace.WriteLine($"[SLIDES] {prefix} {i + 1} of {count} failed: {ex.GetType().Name}: {ex.Message}");
            }
            paths.Add(path);
            progress?.Report((i + 1, count));
        }
        return new SlideExport(paths, failed);
    }
}
