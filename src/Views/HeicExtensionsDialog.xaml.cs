using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DralaFen.App.Services;

namespace DralaFen.App.Views;

/// <summary>
/// Prompt shown when an added source contains .heic/.heif files that can't currently be decoded
/// because the Microsoft HEIF Image Extensions and/or HEVC Video Extensions aren't installed.
/// Closed with the title-bar close X or Escape, and draggable by its title bar row.
/// </summary>
public partial class HeicExtensionsDialog : Window
{
    // Microsoft Store product pages for the HEIF Image and HEVC Video Extensions.
    private const string HeifStoreUrl = "ms-windows-store://pdp/?ProductId=9pmmsr1cgpwg";
    private const string HevcStoreUrl = "ms-windows-store://pdp/?ProductId=9nmzlz57r3t7";

    /// <summary>
    /// Only the Skip button sets this. The close X and Escape leave it false.
    /// </summary>
    public bool SkipRequested { get; private set; }

    /// <param name="heicCount">How many .heic/.heif files the current Add/drop is processing
    /// (the whole folder, or 0 for a single file) — drives the headline/sub-line.</param>
    /// <param name="skippableCount">How many files couldn't be decoded — shows a "Skip N file(s)"
    /// button that closes with <see cref="SkipRequested"/> so the caller proceeds without them.
    /// 0 hides the button.</param>
    public HeicExtensionsDialog(bool heifInstalled, bool hevcInstalled, int heicCount = 0,
        int skippableCount = 0, bool isVideo = false)
    {
        InitializeComponent();

        // A positive heicCount means a folder is being added. 0 means a single file, which selects
        // the "file" wording.
        bool plural = heicCount > 0;
        if (isVideo)
        {
            // HEVC-video-only variant (the HEIF card collapses).
            TitleBarText.Text = "HEVC video support required";
            HeadlineText.Text = "This video needs the HEVC Video Extensions to play.";
        }
        else
        {
            // Singular and plural are chosen separately for the noun and the verb. For example, 1
            // gives "photo that needs" and 3 gives "photos that need".
            HeadlineText.Text = heicCount > 0
                ? $"This folder has {heicCount} HEIC photo{(heicCount == 1 ? "" : "s")} that need{(heicCount == 1 ? "s" : "")} two Microsoft extensions to open."
                : "This iPhone photo (.heic) needs two Microsoft extensions to open.";
        }
        // For photos, the restart message appears only when both extensions are installed. One
        // missing extension still asks to install both.
        bool bothInstalled = heifInstalled && hevcInstalled;
        SubLineText.Text = isVideo
            ? (hevcInstalled
                ? "Extension installed — restart DralaFen to finish enabling HEVC playback."
                : "Install it from the Microsoft Store, then add the video again.")
            : bothInstalled
                ? "Extensions installed — restart DralaFen to finish enabling HEIC."
                : (plural
                    ? "Install both from the Microsoft Store, then add the folder again."
                    : "Install both from the Microsoft Store, then add the file again.");

        // The video variant hides the HEIF card and ignores heifInstalled entirely.
        if (isVideo)
        {
            // The HEIF card isn't relevant to video.
            HeifCard.Visibility = Visibility.Collapsed;
            // With only one card left visible, let it span all three columns.
            Grid.SetColumn(HevcCard, 0);
            // The HEVC card is moved to column 0 and spans all three columns, so it fills the row
            // without the 12-DIP gap column.
            Grid.SetColumnSpan(HevcCard, 3);
        }
        else
        {
            SetCardState(HeifCard, HeifCheck, HeifButton, heifInstalled);
        }
        // The HEVC card state is set in both variants, because HEVC is needed for photos and video
        // alike.
        SetCardState(HevcCard, HevcCheck, HevcButton, hevcInstalled);

        // A zero or negative skippableCount leaves the Skip button collapsed, as declared in XAML.
        if (skippableCount > 0)
        {
            SkipButton.Content = $"Skip {skippableCount} file{(skippableCount == 1 ? "" : "s")}";
            SkipButton.Visibility = Visibility.Visible;
        }
    }

    private static void SetCardState(System.Windows.Controls.Border card,
        System.Windows.UIElement check, System.Windows.Controls.Button button, bool installed)
    {
        // For a missing extension, the card keeps its XAML defaults: full opacity and an enabled
        // Store button.
        check.Visibility = installed ? Visibility.Visible : Visibility.Collapsed;
        if (!installed) return;

        card.Opacity = 0.45;
        button.Content = "Installed";
        button.IsEnabled = false;
    }

    private void HeifButton_Click(object sender, RoutedEventArgs e) => OpenStore(HeifStoreUrl);
    private void HevcButton_Click(object sender, RoutedEventArgs e) => OpenStore(HevcStoreUrl);

    private void Skip_Click(object sender, RoutedEventArgs e)
    {
        SkipRequested = true;
        Close();
    }

    private static void OpenStore(string url)
    {
        try
        {
            // UseShellExecute must be true for the ms-windows-store: protocol to be handed to the
            // shell. A direct process start can't open a URI.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // A failed launch is only logged. The dialog stays open and the user can retry.
            Trace.WriteLine($"[HEIC] Failed to launch Store deep link '{url}': {ex.Message}");
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        => WindowDragHelper.BeginDrag(this, e);

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape) Close();
    }
}
