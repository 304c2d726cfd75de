/*
 * Fills a modal notice from one ContentChangeInfo, either as a slide-count change for a
 * presentation or as a list of added and removed files for a folder. The constructor loads the
 * XAML and then hands the change to Populate, which builds the text and controls for one branch
 * only. OK, Enter and Escape all close with DialogResult true, so the caller sees the same result
 * however the notice is dismissed.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using DralaFen.App.Models;

namespace DralaFen.App.Views;

/// <summary>
/// Modal warning shown when a saved folder's contents or a presentation's slide count changed.
/// </summary>
public partial class ContentChangedDialog : Window
{
    public ContentChangedDialog(ContentChangeInfo change)
    {
        InitializeComponent();
        // Populate writes into named XAML elements, so it must run after InitializeComponent has
        // created them.
        Populate(change);
    }

    private void OK_Click(object sender, RoutedEventArgs e) => DialogResult = true;

    private void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Escape does not decline here: both keys set the same true result as OK.
        if (e.Key == System.Windows.Input.Key.Enter || e.Key == System.Windows.Input.Key.Escape)
            DialogResult = true;
    }

    private void Populate(ContentChangeInfo change)
    {
        if (change.IsPptx)
        {
            BodyText.Visibility = System.Windows.Visibility.Collapsed;
            PptxPanel.Visibility = System.Windows.Visibility.Visible;

            // A missing count is read as 0, so a null saved count against 12 current slides shows
            // as 0 → 12.
            int saved = change.SavedCount ?? 0;
            int current = change.CurrentCount ?? 0;
            // Only a strict increase counts as growth: 10 → 14 is green, while 12 → 12 and 12 → 9
            // are both red.
            bool grew = current > saved;
            var bigBrush = new SolidColorBrush(grew
                ? Color.FromRgb(0x27, 0xAE, 0x60)   // green — count went up
                : Color.FromRgb(0xE7, 0x4C, 0x3C)); // red — count went down or stayed

            Trace.WriteLine($"[PRESET] PPTX notification rendered: name='{change.DisplayName}', " +
                            $"saved={saved}, current={current}, color={(grew ? "green" : "red")}");

            PptxPanel.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = $"Slide count changed: {change.DisplayName}",
                Foreground = new SolidColorBrush(Color.FromRgb(0xAA, 0xAA, 0xAA)),
                FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap,
            });
            // An empty Border with only a height acts as an 8-DIP spacer between the two lines of
            // text.
            PptxPanel.Children.Add(new System.Windows.Controls.Border { Height = 8 });

            var line = new System.Windows.Controls.TextBlock
            {
                FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
                FontSize = 13,
            };
            line.Inlines.Add(new Run("Slide count: ")
            {
                Foreground = new SolidColorBrush(Color.FromRgb(0xAA, 0xAA, 0xAA)),
            });
            line.Inlines.Add(new Run($"{saved} → {current}")
            {
                Foreground = bigBrush,
            });
            PptxPanel.Children.Add(line);
            // Returning here leaves BodyText collapsed and the details expander untouched, so the
            // folder branch never runs for a presentation.
            return;
        }

        // A null list counts as 0, and the later null-forgiving loops run only when the matching
        // count is above 0.
        int addedCount = change.AddedFiles?.Count ?? 0;
        int removedCount = change.RemovedFiles?.Count ?? 0;

        var parts = new List<string>();
        if (addedCount > 0) parts.Add($"{addedCount} file{(addedCount != 1 ? "s" : "")} added");
        if (removedCount > 0) parts.Add($"{removedCount} file{(removedCount != 1 ? "s" : "")} removed");
        // For example, 2 added and 1 removed gives "contents changed: 2 files added, 1 file
        // removed."
        BodyText.Text = $"\u201c{change.DisplayName}\u201d contents changed: {string.Join(", ", parts)}.";

        // The expander stays at its XAML state unless there is at least one file name to list.
        if (addedCount > 0 || removedCount > 0)
        {
            DetailsExpander.Visibility = System.Windows.Visibility.Visible;

            if (addedCount > 0)
            {
                DetailsPanel.Children.Add(SectionLabel("Added"));
                foreach (string name in change.AddedFiles!)
                    DetailsPanel.Children.Add(FileRow(name, isAdded: true));
            }

            if (removedCount > 0)
            {
                DetailsPanel.Children.Add(SectionLabel("Removed"));
                foreach (string name in change.RemovedFiles!)
                    DetailsPanel.Children.Add(FileRow(name, isAdded: false));
            }
        }
    }

    private static System.Windows.Controls.TextBlock SectionLabel(string text) => new()
    {
        Text = text,
        Foreground = new SolidColorBrush(Color.FromRgb(0x88, 0x88, 0x88)),
        FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
        FontSize = 11,
        FontWeight = System.Windows.FontWeights.SemiBold,
        Margin = new Thickness(0, 4, 0, 2),
    };

    /// <summary>
    /// Each row's prefix and colour match the change: "+ " in green for added files, "− " in red
    /// for removed ones.
    /// </summary>
    private static System.Windows.Controls.TextBlock FileRow(string name, bool isAdded) => new()
    {
        Text = (isAdded ? "+ " : "− ") + name,
        Foreground = new SolidColorBrush(isAdded
            ? Color.FromRgb(0x27, 0xAE, 0x60)
            : Color.FromRgb(0xE7, 0x4C, 0x3C)),
        FontFamily = new System.Windows.Media.FontFamily("Consolas"),
        FontSize = 11,
        Margin = new Thickness(8, 1, 0, 1),
    };
}
