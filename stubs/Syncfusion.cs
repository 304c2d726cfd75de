// Stand-in for Syncfusion (licence registration, presentation and PDF-to-image libraries), which this
// machine can't have: the types and members the app calls. Licence registration does nothing. PDF
// pages are rendered for real, handed on to the served PDFtoImage package (PDFium and SkiaSharp).
// No served package renders PowerPoint slides, so an opened presentation holds no slides.

using System;
using System.Collections.Generic;
using System.IO;

namespace Syncfusion.Licensing
{
    public static class SyncfusionLicenseProvider
    {
        /// <summary>Accepts the key and does nothing with it.</summary>
        public static void RegisterLicense(string licenseKey) { }
    }
}

namespace Syncfusion.Presentation
{
    public static class Presentation
    {
        /// <summary>Opens a presentation file. Nothing here can read slides, so it holds none.</summary>
        public static IPresentation Open(Stream file) => new UnreadPresentation();

        private sealed class UnreadPresentation : IPresentation
        {
            public IReadOnlyList<ISlide> Slides { get; } = Array.Empty<ISlide>();
        }
    }

    public interface IPresentation
    {
        IReadOnlyList<ISlide> Slides { get; }
    }

    public interface ISlide
    {
        /// <summary>The slide as a PNG image fitting inside the given pixel size.</summary>
        Stream ConvertToImage(int maxWidth, int maxHeight);
    }
}

namespace Syncfusion.PdfToImageConverter
{
    /// <summary>Renders the pages of a loaded PDF to PNG images, through PDFtoImage.</summary>
    public sealed class PdfToImageConverter
    {
        private byte[]? _document;

        /// <summary>Reads the whole PDF into memory; the stream is not kept.</summary>
        public void Load(Stream pdf)
        {
            using var copy = new MemoryStream();
            pdf.CopyTo(copy);
            _document = copy.ToArray();
        }

        public int PageCount => PDFtoImage.Conversion.GetPageCount(Document);

        /// <summary>
        /// Page <paramref name="pageIndex"/> (0-based) as a PNG as large as fits inside
        /// <paramref name="maxWidth"/> × <paramref name="maxHeight"/>, the page's shape kept.
        /// </summary>
        public Stream Convert(int pageIndex, int maxWidth, int maxHeight)
        {
            var page = PDFtoImage.Conversion.GetPageSize(Document, pageIndex);
            double scale = Math.Min(maxWidth / page.Width, maxHeight / page.Height);
            var options = new PDFtoImage.RenderOptions
            {
                Width = Math.Max(1, (int)Math.Round(page.Width * scale)),
                Height = Math.Max(1, (int)Math.Round(page.Height * scale)),
                BackgroundColor = SkiaSharp.SKColors.White,
            };
            var png = new MemoryStream();
            PDFtoImage.Conversion.SavePng(png, Document, pageIndex, options: options);
            png.Position = 0;
            return png;
        }

        private byte[] Document => _document ?? throw new InvalidOperationException("No PDF has been loaded.");
    }
}
