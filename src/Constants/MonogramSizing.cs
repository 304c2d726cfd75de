namespace DralaFen.App.Constants;

/// <summary>
/// How large a monogram line may be fitted on the reference canvas (MonogramAutoFit, used by the
/// monogram editor in the colour/monogram and input settings dialogs).
/// </summary>
internal static class MonogramSizing
{
    /// <summary>Share of the canvas width one line may take.</summary>
    public const double WidthFill = 0.8;

    /// <summary>Share of the canvas height the visible lines divide between them.</summary>
    public const double HeightFill = 0.8;
}
