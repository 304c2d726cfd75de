using System;
using System.Collections.Generic;
using System.Globalization;

namespace DralaFen.App.Models;

/// <summary>
/// The colours that tell input slots apart, and the toast accents derived from a slot's colour.
/// Plain "#RRGGBB" strings, so the same values serve the tiles, the browser borders and the toasts.
/// </summary>
public static class SlotColor
{
    /// <summary>
    /// One colour per slot in rack order; slot 9 starts again at the first green.
    /// </summary>
    public static IReadOnlyList<string> Palette { get; } = new[]
    {
        "#27AE60", "#2980B9", "#E67E22", "#8E44AD", "#C0392B", "#16A085", "#F1C40F", "#D35400",
    };

    // The neutral pair a toast falls back to, so it never shows another slot's accent.
    private const string NeutralBackground = "#252525";
    private const string NeutralBorder = "#555555";

    /// <summary>The palette colour for the slot at <paramref name="slotIndex"/>.</summary>
    public static string ForIndex(int slotIndex) => Palette[Math.Abs(slotIndex) % Palette.Count];

    /// <summary>
    /// Derives a toast's background and border from a slot colour: the border is the colour
    /// itself, the background is the toast's dark grey tinted a fifth of the way towards it.
    /// Returns false, with the neutral pair in the out values, when the hex is not "#RRGGBB"
    /// (or "#AARRGGBB", whose alpha is ignored).
    /// </summary>
    public static bool TryGetToastColors(string? hex, out string background, out string border)
    {
        background = NeutralBackground;
        border = NeutralBorder;
        string digits = hex?.Trim().TrimStart('#') ?? "";
        if (digits.Length == 8) digits = digits[2..];
        if (digits.Length != 6 || !int.TryParse(digits, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int rgb))
            return false;

        int r = (rgb >> 16) & 0xFF, g = (rgb >> 8) & 0xFF, b = rgb & 0xFF;
        // 0x25 is the neutral background's channel value; 20 % of the slot colour is mixed in.
        static int Tint(int channel) => (int)Math.Round(0x25 + (channel - 0x25) * 0.2);
        background = $"#{Tint(r):X2}{Tint(g):X2}{Tint(b):X2}";
        border = $"#{r:X2}{g:X2}{b:X2}";
        return true;
    }
}
