using System.Windows.Controls;

namespace DralaFen.App.Services;

/// <summary>
/// The border every renderer placeholder is built on (missing file, loading, failed, blank).
/// It adds nothing to <see cref="Border"/>: the type itself is the marker, so the output window
/// can tell a placeholder from real content and show black in its place.
/// </summary>
public class PlaceholderBorder : Border
{
}
