/*
 * Shows a modal dialog listing files that were not added because they are stored online, with a
 * button on each row that opens Explorer at that file. The two public entry points each build a
 * title and body whose wording depends on whether there is one file or several, then hand them to
 * Show. Show traces the call, sets the owner and blocks in ShowDialog until the window closes. The
 * constructor fills in the text and adds one row per path. Each row's button keeps its path in
 * Tag, so a single static click handler serves every row.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shell;

namespace DralaFen.App.Views;

/// <summary>
/// Explains that some added files are online-only placeholders.
///
/// Two situations are distinguished by injected copy:
///  - <see cref="ShowForFiles"/>: single or multiple explicitly-chosen files.
///  - <see cref="ShowForFolder"/>: folder scan found some but not all files uncached.
///
/// Each listed file has an "Open in Explorer" button that launches Explorer at
/// that file.
/// </summary>
public partial class CloudFilesDialog : Window
{
    /// <summary>
    /// The constructor is private, so instances are only built through Show. Rows appear in the
    /// same order as the paths list.
    /// </summary>
    private CloudFilesDialog(string title, string body, IReadOnlyList<string> paths)
    {
        InitializeComponent();
        TitleText.Text = title;
        BodyText.Text = body;

        foreach (var p in paths)
            FilesPanel.Children.Add(FileRow(p));
    }

    /// <summary>Shows the dialog for explicitly chosen files (picker or drop).</summary>
    public static void ShowForFiles(Window? owner, IReadOnlyList<string> paths)
    {
        // An empty list returns without showing anything, so a caller can pass a filtered list
        // without checking it first.
        if (paths.Count == 0) return;
        var title = paths.Count == 1
            ? "File isn't on this computer"
            : "Files aren't on this computer";
        // With one path the body names that file through Path.GetFileName; with more it gives only
        // the count, e.g. 3 paths give "3 files are stored online…".
        var body = paths.Count == 1
            ? $"“{Path.GetFileName(paths[0])}” is stored online and isn't on this computer, so it wasn't added.\n\n"
              + $"Right-click the file → Always keep on this device. Once it's downloaded, add it to DralaFen again."
            : $"{paths.Count} files are stored online and aren't on this computer, so they weren't added.\n\n"
              + $"Right-click each file → Always keep on this device. Once they're downloaded, add them to DralaFen again.";
        Show(owner, title, body, paths);
    }

    /// <summary>Shows the dialog for files skipped during a folder scan.</summary>
    public static void ShowForFolder(Window? owner, string folderName, IReadOnlyList<string> paths)
    {
        if (paths.Count == 0) return;
        var title = "Some files aren't on this computer";
        // Each ternary switches on Count == 1, so 1 path reads "1 file in “X” … it was not added"
        // and 4 paths read "4 files in “X” are … they were not added".
        var body = $"{paths.Count} file{(paths.Count == 1 ? " in" : "s in")} " +
                   $"“{folderName}” {(paths.Count == 1 ? "is" : "are")} " +
                   $"stored online and isn't on this computer, so " +
                   $"{(paths.Count == 1 ? "it was" : "they were")} not added. " +
                   $"The folder was added with its local files.\n\n" +
                   $"Right-click {(paths.Count == 1 ? "it" : "them")} → Always keep on this device. " +
                   $"Once downloaded, remove this input and add the folder again.";
        Show(owner, title, body, paths);
    }

    /// <summary>
    /// Both entry points end here. A null owner leaves the dialog without an owner window, and the
    /// dialog result is not passed back to the caller.
    /// </summary>
    private static void Show(Window? owner, string title, string body, IReadOnlyList<string> paths)
    {
        Trace.WriteLine($"[CLOUD] CloudFilesDialog: {paths.Count} online-only file(s) — '{title}'");
        var dialog = new CloudFilesDialog(title, body, paths) { Owner = owner };
        dialog.ShowDialog();
    }

    /// <summary>
    /// One row: filename (truncated, full path as tooltip) plus an "Open in Explorer" button.
    /// </summary>
    private static UIElement FileRow(string path)
    {
        // The star column gives the label whatever width the auto-sized button column leaves, so
        // long names are cut with an ellipsis.
        var grid = new Grid { Margin = new Thickness(0, 2, 0, 2) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var label = new TextBlock
        {
            Text = Path.GetFileName(path),
            ToolTip = path,
            Foreground = new SolidColorBrush(Color.FromRgb(0xF3, 0x9C, 0x12)), // amber
            FontFamily = new FontFamily("Consolas"),
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(0, 0, 8, 0),
        };
        Grid.SetColumn(label, 0);
        grid.Children.Add(label);

        // If PrimaryButtonStyle is not found, the "as Style" cast yields null and the button keeps
        // its default style.
        var openButton = new Button
        {
            Content = "Open in Explorer",
            Style = System.Windows.Application.Current.TryFindResource("PrimaryButtonStyle") as Style,
            Padding = new Thickness(8, 2, 8, 2),
            FontSize = 11,
            Tag = path,
        };
        // Keep the button clickable when the window uses WindowChrome.
        WindowChrome.SetIsHitTestVisibleInChrome(openButton, true);
        openButton.Click += OpenInExplorer_Click;
        Grid.SetColumn(openButton, 1);
        grid.Children.Add(openButton);

        return grid;
    }

    /// <summary>
    /// A single handler serves every row and recovers the file from the button's Tag.
    /// </summary>
    private static void OpenInExplorer_Click(object sender, RoutedEventArgs e)
    {
        // Anything other than a Button whose Tag is a string is ignored.
        if (sender is not Button { Tag: string path }) return;
        try
        {
            // The /select, switch opens the containing folder with the file highlighted, and the
            // quotes keep a path with spaces as one argument.
            Process.Start(new ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = $"/select,\"{path}\"",
                UseShellExecute = true,
            });
            Trace.WriteLine($"[CLOUD] Opened Explorer at '{path}'");
        }
        catch (Exception ex)
        {
            // A failed launch is only traced; the dialog stays open and the user sees no message.
            Trace.WriteLine($"[CLOUD] Explorer launch FAILED for '{path}': {ex.GetType().Name}: {ex.Message}");
        }
    }

    private void OK_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
    }

    private void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Enter and Escape both close with a true result, so this dialog has no separate cancel
        // outcome.
        if (e.Key is System.Windows.Input.Key.Enter or System.Windows.Input.Key.Escape)
            DialogResult = true;
    }
}
