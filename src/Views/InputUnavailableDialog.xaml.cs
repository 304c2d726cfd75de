using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shell;

namespace DralaFen.App.Views;

/// <summary>
/// Reports that a selected input can't be played, and offers Remove or Dismiss.
/// When folders were searched for the file, they are listed, each with a button
/// that opens it in Explorer.
/// </summary>
public partial class InputUnavailableDialog : Window
{
    /// <summary>Remove was chosen.</summary>
    public bool RemoveRequested { get; private set; }

    /// <summary>The person asked us not to bother them about this file again.</summary>
    public bool SuppressRequested => SuppressCheck.IsChecked == true;

    /// <param name="inputNumber">1-based, as the operator sees it.</param>
    /// <param name="displayName">The file / title text.</param>
    /// <param name="reason">One sentence, already worded for a person.</param>
    /// <param name="paths">
    /// The folders that were searched for the file. When empty, the list is not
    /// shown at all.
    /// </param>
    public InputUnavailableDialog(int inputNumber, string displayName, string reason,
        IReadOnlyList<string> paths)
    {
        InitializeComponent();

        TitleText.Text = $"Input {inputNumber} unavailable";
        BodyText.Text =
            $"“{displayName}” (input {inputNumber}) can't be used: {reason}.\n\n" +
            "Make the file available again, or remove the input.";

        // An empty list leaves the scroller collapsed, so no empty frame is shown; the scroller
        // caps the list at 160 pixels and scrolls beyond that.
        if (paths.Count > 0)
        {
            FilesScroller.Visibility = Visibility.Visible;
            foreach (string path in paths)
                FilesPanel.Children.Add(FileRow(path));
        }

        Trace.WriteLine(
            $"[CLOUD] InputUnavailableDialog: input {inputNumber} ('{displayName}') — {reason}; " +
            $"{paths.Count} path(s) listed");
    }

    /// <summary>
    /// One listed path -- its bare file name in #F39C12, with an "Open in
    /// Explorer" button in the same row that opens the folder with the file
    /// selected.
    /// </summary>
    private static UIElement FileRow(string path)
    {
        var row = new Grid { Margin = new Thickness(0, 2, 0, 2) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // Bare file name, full path on hover; a long name is trimmed with an
        // ellipsis rather than pushing the button out of the row.
        var nameBlock = new TextBlock
        {
            Text = Path.GetFileName(path),
            ToolTip = path,
            Foreground = new SolidColorBrush(Color.FromRgb(0xF3, 0x9C, 0x12)),
            FontFamily = new FontFamily("Consolas"),
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(0, 0, 8, 0)
        };
        Grid.SetColumn(nameBlock, 0);
        row.Children.Add(nameBlock);

        // TryFindResource returns null when the style isn't defined, so the button then falls back
        // to the default look.
        var openButton = new Button
        {
            Content = "Open in Explorer",
            Style = Application.Current.TryFindResource("PrimaryButtonStyle") as Style,
            Padding = new Thickness(8, 2, 8, 2),
            FontSize = 11,
            Tag = path
        };
        // The button stays clickable even if a custom window chrome style places the row under the
        // caption area.
        WindowChrome.SetIsHitTestVisibleInChrome(openButton, true);
        openButton.Click += OpenInExplorer_Click;
        Grid.SetColumn(openButton, 1);
        row.Children.Add(openButton);

        return row;
    }

    private static void OpenInExplorer_Click(object sender, RoutedEventArgs e)
    {
        // Each button carries its own path in Tag; a sender without a string Tag is ignored.
        if (sender is not Button { Tag: string path }) return;
        try
        {
            // Explorer's /select switch opens the containing folder with the named file
            // highlighted; the quotes keep a path with spaces as one argument.
            Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"") { UseShellExecute = true });
            Trace.WriteLine($"[CLOUD] Opened Explorer at '{path}'");
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[CLOUD] Explorer launch FAILED for '{path}': {ex.GetType().Name}: {ex.Message}");
        }
    }

    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        RemoveRequested = true;
        // Setting DialogResult closes a dialog shown with ShowDialog; RemoveRequested must be set
        // first so the caller sees it after the call returns.
        DialogResult = true;
    }

    private void Dismiss_Click(object sender, RoutedEventArgs e)
    {
        // Dismiss also returns true, so the caller tells the two buttons apart only by
        // RemoveRequested, not by DialogResult.
        DialogResult = true;
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter and Escape both dismiss; neither removes the input.
        if (e.Key == Key.Enter || e.Key == Key.Escape)
            DialogResult = true;
    }
}
