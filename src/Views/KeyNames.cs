using System.Windows.Input;

namespace DralaFen.App.Views;

/// <summary>
/// The names hotkey bindings are stored and shown under. A binding is a comma list of these
/// names, e.g. <c>PageDown,Right</c> (the clicker defaults in AppSettingsService), so the name a
/// key is captured under in Settings is the same one the main window matches it against.
/// </summary>
internal static class KeyNames
{
    /// <summary>
    /// The key's stored name. Keys that share a value with another Key member get a fixed name
    /// (Key.Next is Key.PageDown, Key.Return is Key.Enter …), because the enum's own name for a
    /// shared value is not fixed.
    /// </summary>
    public static string Display(Key key) => key switch
    {
        Key.PageDown => "PageDown",
        Key.PageUp => "PageUp",
        Key.Enter => "Enter",
        Key.CapsLock => "CapsLock",
        Key.PrintScreen => "PrintScreen",
        _ => key.ToString(),
    };

    /// <summary>
    /// True when the comma list names this key. Entries are trimmed and compared without case,
    /// so a hand-edited " pagedown" still matches.
    /// </summary>
    public static bool BindingContains(string commaList, Key key)
    {
        var name = Display(key);
        foreach (var entry in commaList.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            if (string.Equals(entry, name, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }
}
