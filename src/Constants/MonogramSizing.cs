namespace DralaFen.App.Constants;

/// <summary>
/// How large a monogram line may be fitted on the reference canvas (MonogramAutoFit, used by the
/// monogram editor in the colour/monogram and input settings dialogs).
/// </summary>
internal static class MonogramSizing
{
    /// <summary>The smallest and largest size a fit gives — the same range MonogramCanvas's corner
    /// drag keeps to.</summary>
    public const double MinFontSize = 8;
    public const double MaxFontSize = 4000;

    /// <summary>Share of the canvas width one line may take.</summary>
    public const double WidthFill = 0.8;

    /// <summary>Share of the canvas height the visible lines divide between them.</summary>
    public const double HeightFill = 0.8;
}
