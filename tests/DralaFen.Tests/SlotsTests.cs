/*
 * Tests how toast colours are worked out from a slot colour, and how
 * ThumbnailHelper.ExportPdfPages turns PDF pages into PNG files. The PDF tests build a small PDF
 * in memory with MakePdf and export it into a temporary folder. They then check the file names,
 * the PNG sizes read from the IHDR header, the progress reports and the response to cancellation.
 * SyncProgress records each report at once on the calling thread, unlike Progress<T>, which posts
 * reports to a captured context.
 */
using System.Buffers.Binary;
using System.Text;
using DralaFen.App.Models;
using DralaFen.App.Services;
using Xunit;

namespace DralaFen.Tests;

public class SlotsTests
{
    [Fact]
    public void ToastColoursComeFromTheSlotColour()
    {
        // Worked through per channel from 37 (0x25): green 37 + (174 − 37) / 5 = 64.4 → 0x40, and
        // blue 37 + (96 − 37) / 5 = 48.8 → 0x31.
        Assert.True(SlotColor.TryGetToastColors("#27ae60", out var bg, out var border));
        Assert.Equal("#27AE60", border);
        // The dark toast grey (0x25) tinted a fifth of the way towards the slot colour.
        Assert.Equal("#254031", bg);
    }

    [Fact]
    public void AnUnreadableSlotColourGivesTheNeutralToast()
    {
        // "green" is not a hex colour, so the method returns false and still fills in the neutral
        // pair.
        Assert.False(SlotColor.TryGetToastColors("green", out var bg, out var border));
        Assert.Equal("#252525", bg);
        Assert.Equal("#555555", border);
    }

    [Fact]
    public void PdfPagesAreExportedAsPngsFittingTheAudienceScreen()
    {
        var dir = Directory.CreateTempSubdirectory("slots-test-").FullName;
        try
        {
            var pdf = Path.Combine(dir, "deck.pdf");
            // A portrait page and a landscape page, in PDF points.
            File.WriteAllBytes(pdf, MakePdf((300, 400), (400, 200)));
            var reports = new List<(int Done, int Total)>();

            // Each page is scaled by the smaller of the two ratios: 300×400 by min(800/300,
            // 600/400) = 1.5 gives 450×600, and 400×200 by min(2, 3) = 2 gives 800×400.
            var export = ThumbnailHelper.ExportPdfPages(pdf, dir, (800, 600),
                new SyncProgress(reports), CancellationToken.None);

            Assert.Empty(export.FailedSlides);
            Assert.Equal(new[] { "page001.png", "page002.png" }, export.Paths.Select(Path.GetFileName));
            Assert.Equal((450, 600), PngSize(export.Paths[0]));
            Assert.Equal((800, 400), PngSize(export.Paths[1]));
            // Progress is reported after each page, with the count done so far and the page total.
            Assert.Equal(new[] { (1, 2), (2, 2) }, reports);
        }
        finally
        {
            Directory.Delete(dir, recursive: true);
        }
    }

    [Fact]
    public void ACancelledPdfExportStopsInsteadOfFailingPages()
    {
        var dir = Directory.CreateTempSubdirectory("slots-test-").FullName;
        try
        {
            var pdf = Path.Combine(dir, "deck.pdf");
            File.WriteAllBytes(pdf, MakePdf((300, 400)));
            // The token is already cancelled; ThrowsAny also accepts derived types such as
            // TaskCanceledException, and null bounds and progress are passed in.
            Assert.ThrowsAny<OperationCanceledException>(() =>
                ThumbnailHelper.ExportPdfPages(pdf, dir, null, null, new CancellationToken(canceled: true)));
            // Cancellation must leave no page file behind.
            Assert.False(File.Exists(Path.Combine(dir, "page001.png")));
        }
        finally
        {
            Directory.Delete(dir, recursive: true);
        }
    }

    private sealed class SyncProgress(List<(int Done, int Total)> into) : IProgress<(int Done, int Total)>
    {
        public void Report((int Done, int Total) value) => into.Add(value);
    }

    private static (int W, int H) PngSize(string path)
    {
        var bytes = File.ReadAllBytes(path);
        // A PNG begins with byte 0x89 followed by the ASCII letters "PNG".
        Assert.Equal(0x89, bytes[0]);
        Assert.Equal("PNG", Encoding.ASCII.GetString(bytes, 1, 3));
        // IHDR follows the 8-byte signature and the chunk's length and type.
        return (BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(20)));
    }

    /// <summary>A PDF with one page per size, each holding a grey box.</summary>
    private static byte[] MakePdf(params (int W, int H)[] pages)
    {
        // An object's number is its list index plus one: the catalog is 1 and the page tree is 2,
        // so page i is object 3 + 2i and its content stream is 4 + 2i.
        var objects = new List<string>
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            $"<< /Type /Pages /Kids [{string.Join(" ", pages.Select((_, i) => $"{3 + 2 * i} 0 R"))}] /Count {pages.Length} >>",
        };
        foreach (var (w, h) in pages)
        {
            // The page object about to be added becomes object Count + 1, so its content stream is
            // Count + 2; for the first page, Count is 2, giving objects 3 and 4.
            int content = objects.Count + 2;
            objects.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {w} {h}] /Contents {content} 0 R >>");
            // The content sets a 0.5 grey fill and fills a rectangle inset 10 points on every
            // side.
            var draw = $"0.5 g 10 10 {w - 20} {h - 20} re f";
            // In ASCII each character is one byte, so the string length is also the stream's byte
            // /Length.
            objects.Add($"<< /Length {draw.Length} >>\nstream\n{draw}\nendstream");
        }

        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (int i = 0; i < objects.Count; i++)
        {
            // Each offset is the byte position where that object's header starts, which is what
            // the xref table needs.
            offsets.Add(pdf.Length);
            pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        int xref = pdf.Length;
        // Each xref entry is 20 bytes: a 10-digit offset, a 5-digit generation, a type letter and
        // a space-plus-newline ending; entry 0 is the free-list head with generation 65535.
        pdf.Append($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
        foreach (var offset in offsets)
            pdf.Append($"{offset:D10} 00000 n \n");
        // /Size counts entry 0 as well, and startxref gives the byte offset of the xref table.
        pdf.Append($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.ASCII.GetBytes(pdf.ToString());
    }
}
