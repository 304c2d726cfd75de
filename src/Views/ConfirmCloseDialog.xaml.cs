/*
 * Confirms closing the app and collects the user's follow-up choices. The constructor sets the
 * message from the display-live flag, shows a revert checkbox for each changed setting, and swaps
 * in a separate button panel when the preset has unsaved changes. Callers read Action and the two
 * revert properties once DialogResult is true.
 */
using System.Diagnostics;
using System.Windows;

namespace DralaFen.App.Views;

public enum ConfirmCloseAction
{
    ProceedClose,
    SaveAndClose,
    CloseWithoutSaving
}

public partial class ConfirmCloseDialog : Window
{
    public ConfirmCloseAction Action { get; private set; }
    /// <summary>
    /// IsChecked is a nullable bool, so an unchecked or indeterminate box reads as false.
    /// </summary>
    public bool ShouldRevertWallpaper => RevertWallpaperCheck.IsChecked == true;
    public bool ShouldRevertTaskbar => RevertTaskbarCheck.IsChecked == true;

    public ConfirmCloseDialog(bool isDisplayActive, bool wallpaperChanged = false, bool taskbarChanged = false, bool isPresetDirty = false)
    {
        InitializeComponent();
        Trace.WriteLine($"[PRESET] ConfirmCloseDialog opened: isPresetDirty={isPresetDirty}, " +
                        $"isDisplayActive={isDisplayActive}, " +
                        $"wallpaperChanged={wallpaperChanged}, taskbarChanged={taskbarChanged}");
        MessageText.Text = isDisplayActive
            ? "Display is live — closing will cut the show. Close anyway?"
            : "Close DralaFen?";

        // The shared panel becomes visible if either setting changed, but each checkbox is shown
        // only for its own change.
        if (wallpaperChanged)
        {
            RevertOptionsPanel.Visibility = Visibility.Visible;
            RevertWallpaperCheck.Visibility = Visibility.Visible;
        }

        if (taskbarChanged)
        {
            RevertOptionsPanel.Visibility = Visibility.Visible;
            RevertTaskbarCheck.Visibility = Visibility.Visible;
        }

        // When the preset has unsaved changes, the default panel is hidden and the panel offering
        // the save and don't-save close choices is shown instead.
        if (isPresetDirty)
        {
            DefaultButtonPanel.Visibility = Visibility.Collapsed;
            DirtyButtonPanel.Visibility = Visibility.Visible;
        }

        // Trace the button panels' visibility once the window has loaded.
        Loaded += (_, _) => Trace.WriteLine($"[PRESET] ConfirmCloseDialog Loaded: " +
            $"DefaultButtonPanel={DefaultButtonPanel.Visibility}, " +
            $"DirtyButtonPanel={DirtyButtonPanel.Visibility}");
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        Trace.WriteLine("[PRESET] ConfirmCloseDialog: Cancel clicked");
        DialogResult = false;
    }

    private void CloseApp_Click(object sender, RoutedEventArgs e)
    {
        Trace.WriteLine("[PRESET] ConfirmCloseDialog: Close (clean) clicked");
        // ProceedClose is also the default value, but it is set here so the choice is explicit.
        Action = ConfirmCloseAction.ProceedClose;
        DialogResult = true;
    }

    private void SaveAndClose_Click(object sender, RoutedEventArgs e)
    {
        Trace.WriteLine("[PRESET] Save & Close clicked");
        Action = ConfirmCloseAction.SaveAndClose;
        DialogResult = true;
    }

    private void CloseWithoutSaving_Click(object sender, RoutedEventArgs e)
    {
        Trace.WriteLine("[PRESET] Close Without Saving clicked");
        Action = ConfirmCloseAction.CloseWithoutSaving;
        DialogResult = true;
    }

    private void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Escape closes with false, the same as Cancel, and leaves Action unchanged.
        if (e.Key == System.Windows.Input.Key.Escape) DialogResult = false;
    }
}
