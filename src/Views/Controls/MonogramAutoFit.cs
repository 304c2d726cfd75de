using System.Globalization;
using System.Windows;
using System.Windows.Media;
using DralaFen.App.Constants;

namespace DralaFen.App.Views.Controls;

/// <summary>
/// Sizes a monogram line to the reference canvas: as large as the line can be while it stays
/// inside <see cref="MonogramSizing.WidthFill"/> of the width and its share of
/// <see cref="MonogramSizing.HeightFill"/> of the height (the visible lines share it equally).
/// </summary>
internal static class MonogramAutoFit
{
    /// <summary>The size the text is measured at; the fit scales from it.</summary>
    private const double ProbeSize = 100;

    /// <summary>The fitted size, or null when there is nothing to fit (blank text, an empty
    /// canvas or no visible lines) and the line keeps its current size.</summary>
    public static double? FitFontSize(string text, string font, int visibleLines, int canvasW, int canvasH)
    {
        if (string.IsNullOrWhiteSpace(text) || visibleLines <= 0 || canvasW <= 0 || canvasH <= 0) return null;

        var probe = new FormattedText(
            text,
            CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight,
            new Typeface(Services.FontResolver.Resolve(font), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal),
            ProbeSize,
            Brushes.Black,
            1.0);
        if (probe.Width <= 0 || probe.Height <= 0) return null;

        // Size scales linearly with both extents, so the tighter of the two ratios decides. For
        // example, text 400 wide and 130 high at 100 on 1920×1080 with two lines gives
        // min(1536 / 400, 432 / 130) × 100 ≈ 332.
        var maxW = canvasW * MonogramSizing.WidthFill;
        var maxH = canvasH * MonogramSizing.HeightFill / visibleLines;
        var size = ProbeSize * Math.Min(maxW / probe.Width, maxH / probe.Height);
        return Math.Clamp(size, MonogramCanvas.MinFontSize, MonogramCanvas.MaxFontSize);
    }
}
