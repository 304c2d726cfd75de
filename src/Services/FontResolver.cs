using System;
using System.Collections.Generic;
using System.Windows.Media;

namespace DralaFen.App.Services;

/// <summary>
/// The FontFamily for a font name the monogram, timer and notes dialogs offer. Some of those
/// names are not on every machine (Great Vibes; Edwardian Script ITC and Brush Script MT come
/// with Office), so each family carries Segoe UI behind it: WPF draws with the first family in
/// the list that is installed. One instance per name, since the measuring path asks on every
/// layout pass.
/// </summary>
internal static class FontResolver
{
    private const string FallbackFont = "Segoe UI";

    private static readonly Dictionary<string, FontFamily> Families = new(StringComparer.OrdinalIgnoreCase);

    public static FontFamily Resolve(string? fontName)
    {
        // A blank name is the dialogs' default font.
        var name = string.IsNullOrWhiteSpace(fontName) ? FallbackFont : fontName.Trim();
        if (!Families.TryGetValue(name, out var family))
        {
            family = new FontFamily(name.Equals(FallbackFont, StringComparison.OrdinalIgnoreCase)
                ? FallbackFont
                : $"{name}, {FallbackFont}");
            Families[name] = family;
        }
        return family;
    }
}
