using System.Text;

namespace DralaFen.App.Services;

/// <summary>
/// The licence key's one written form: upper-case letters and digits in groups of six joined by
/// dashes, 32 key characters in all (37 with the dashes, KeyGateWindow.ValidKeyLength). The gate
/// formats the box with it as the operator types, settings store it, and the licence file's
/// decryption key is derived from it, so every path gives the same string for the same key.
/// </summary>
public static class LicenceKeyFormat
{
    private const int GroupSize = 6;
    private const int KeyCharacters = 32;

    /// <summary>The key characters alone, upper-cased, with dashes and stray separators dropped.</summary>
    public static string Bare(string? text)
    {
        var sb = new StringBuilder();
        foreach (char c in text ?? "")
            if (char.IsAsciiLetterOrDigit(c)) sb.Append(char.ToUpperInvariant(c));
        return sb.ToString();
    }

    /// <summary>How many key characters the text holds, dashes not counted.</summary>
    public static int BareCount(string? text) => Bare(text).Length;

    /// <summary>The canonical form: the bare characters in dashed groups of six.</summary>
    public static string Canonical(string? text)
    {
        string bare = Bare(text);
        var sb = new StringBuilder();
        for (int i = 0; i < bare.Length; i++)
        {
            if (i > 0 && i % GroupSize == 0) sb.Append('-');
            sb.Append(bare[i]);
        }
        return sb.ToString();
    }

    /// <summary>The caret index in <paramref name="formatted"/> just after its first <paramref name="bareCount"/> key characters.</summary>
    public static int CaretAfter(string formatted, int bareCount)
    {
        if (bareCount <= 0) return 0;
        int seen = 0;
        for (int i = 0; i < formatted.Length; i++)
            if (formatted[i] != '-' && ++seen == bareCount) return i + 1;
        return formatted.Length;
    }

    /// <summary>True when the text holds exactly one whole key.</summary>
    public static bool IsComplete(string? text) => BareCount(text) == KeyCharacters;
}
