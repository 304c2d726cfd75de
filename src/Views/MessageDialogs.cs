/*
 * Wraps each of the app's prompts in a named helper that fixes its title, text, icon and buttons,
 * so a caller only passes an owner window and the values to fill in. Most helpers go through the
 * static MessageDialog.Show and hand back its MessageDialogResult. The two WebView crash helpers
 * instead build a MessageDialog, set its Owner and call its instance Show, so they return nothing
 * to the caller.
 */
using System.Windows;

namespace DralaFen.App.Views;

internal static class MessageDialogs
{
    internal static MessageDialogResult WallpaperRevert(Window owner)
        => MessageDialog.Show(owner, "Wallpaper change from previous session",
            "DralaFen changed your desktop wallpaper in a previous session and did not revert. Would you like to revert now?",
            MessageDialogIcon.Info, MessageDialogButtons.YesNo);

    /// <summary>
    /// The show name is quoted in the text, and the Yes/No result is left for the caller to act on
    /// before anything is replaced.
    /// </summary>
    internal static MessageDialogResult OpenShow(Window owner, string name)
        => MessageDialog.Show(owner, "Open Show",
            $"Open \"{name}\"?\nThis will replace the current show.",
            MessageDialogIcon.Info, MessageDialogButtons.YesNo);

    internal static MessageDialogResult UnsavedChangesBeforeOpen(Window owner)
        => MessageDialog.Show(owner, "Unsaved Changes",
            "The current show has unsaved changes. Save before opening?",
            MessageDialogIcon.Info, MessageDialogButtons.YesNo);

    /// <summary>
    /// slotNumber is printed exactly as given, so the caller decides whether slots are counted from
    /// zero or one.
    /// </summary>
    internal static MessageDialogResult FileMissing(Window owner, string fileName, int slotNumber)
        => MessageDialog.Show(owner, "File Missing",
            $"'{fileName}' loaded in slot {slotNumber} has been deleted or moved.\n\nThe slot will be cleared.",
            MessageDialogIcon.Warning, MessageDialogButtons.Ok);

    internal static MessageDialogResult SaveFailed(Window owner, string reason)
        => MessageDialog.Show(owner, "Save Failed", $"Could not save preset:\n{reason}",
            MessageDialogIcon.Warning, MessageDialogButtons.Ok);

    /// <summary>
    /// wasLive picks the title and text. True reports the crash with FTB enabled and leaves out
    /// slot number and name. False names the slot and says it will reset.
    /// </summary>
    internal static void WebViewCrashed(Window owner, bool wasLive, int slotNumber, string displayName)
    {
        var title = wasLive ? "WebView Crashed" : "Web Browser slot crashed";
        var msg = wasLive
            ? "WebView crashed and FTB is enabled."
            : $"Web Browser slot {slotNumber} ({displayName}) has crashed and will reset.";
        // Uses the instance Show rather than the static helper, which is why this method has no
        // result to return.
        new MessageDialog(title, msg, MessageDialogIcon.Warning, MessageDialogButtons.Ok) { Owner = owner }.Show();
    }

    internal static void WebViewCrashLoop(Window owner, int slotNumber, string displayName)
    {
        // The text says a blank page was loaded in place of the slot's content. This helper only
        // reports that; it does not load anything.
        var msg = $"Slot {slotNumber} ({displayName}) repeatedly crashed. Loaded blank page instead.";
        new MessageDialog("Web Browser repeatedly crashed", msg, MessageDialogIcon.Warning, MessageDialogButtons.Ok) { Owner = owner }.Show();
    }

    internal static MessageDialogResult ClearShow(Window owner)
        => MessageDialog.Show(owner, "Clear current show", "Clear all inputs?",
            MessageDialogIcon.None, MessageDialogButtons.YesNo);

    /// <summary>
    /// Returns Yes or No so the caller can still link a file whose name differs from the one
    /// expected.
    /// </summary>
    internal static MessageDialogResult RelinkMismatch(Window owner, string pickedName, string expectedName)
        => MessageDialog.Show(owner, "File doesn't match",
            $"This file ({pickedName}) doesn't match the expected file ({expectedName}).\n\nLink it anyway?",
            MessageDialogIcon.Warning, MessageDialogButtons.YesNo);

    internal static MessageDialogResult LoadFailed(Window owner, string reason)
        => MessageDialog.Show(owner, "Load Failed", $"Could not load preset:\n{reason}",
            MessageDialogIcon.Warning, MessageDialogButtons.Ok);

    /// <summary>
    /// Has the same title as LoadFailed but a fixed text with no reason, for a show file that
    /// cannot be used at all.
    /// </summary>
    internal static MessageDialogResult ShowFileUnusable(Window owner)
        => MessageDialog.Show(owner, "Load Failed",
            "This show file could not be loaded. It may be damaged or from an incompatible version.",
            MessageDialogIcon.Warning, MessageDialogButtons.Ok);

    internal static MessageDialogResult ImportSummary(Window owner, int loaded, IReadOnlyList<string> skipped)
    {
        // Example: loaded 1 and skipped ["a.mp4"] gives "1 file loaded.", a blank line, "1
        // skipped:" and "• a.mp4". Loaded 3 gives "3 files". The first bullet is part of the
        // literal, and Join adds one before each further name.
        var msg = $"{loaded} file{(loaded == 1 ? "" : "s")} loaded.\n\n{skipped.Count} skipped:\n• " + string.Join("\n• ", skipped);
        return MessageDialog.Show(owner, "Import Summary", msg, MessageDialogIcon.Info, MessageDialogButtons.Ok);
    }

    internal static MessageDialogResult CaptureFailed(Window owner)
        => MessageDialog.Show(owner, "Capture failed",
            "Could not capture the source image. Please try again or use a different input.",
            MessageDialogIcon.Warning, MessageDialogButtons.Ok);
}
