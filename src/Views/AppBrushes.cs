/*
 * Creates solid-colour brushes once, as static fields that any view can reuse.
 */
using System.Windows.Media;

namespace DralaFen.App.Views;

// Shared frozen brush palette.
internal static class AppBrushes
{
    internal static SolidColorBrush Frozen(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        // A frozen brush can no longer change and can be used from any thread.
        brush.Freeze();
        return brush;
    }

    internal static readonly SolidColorBrush AudioTestYellow = Frozen(0xF1, 0xC4, 0x0F);
}
