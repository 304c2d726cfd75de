/*
 * Shows a domain's permission request, tints the title bar from a colour string, and stores the
 * user's choice in Allowed while closing the dialog through DialogResult, with Escape counted as a
 * denial.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace DralaFen.App.Views;

/// <summary>
/// Web permission prompt dialog with slot-coloured title bar.
/// </summary>
public partial class WebPermissionDialog : Window
{
    public bool Allowed { get; private set; }

    public WebPermissionDialog(string domain, string permissionList, string slotColor)
    {
        InitializeComponent();

        MessageText.Text = $"{domain} is requesting access to: {permissionList}";
        TitleBarGrid.Background = ParseSlotColor(slotColor);
    }

    private void Allow_Click(object sender, RoutedEventArgs e)
    {
        Allowed = true;
        // Setting DialogResult closes a window opened with ShowDialog; Allowed is set first so
        // callers can read it afterwards.
        DialogResult = true;
    }

    private void Deny_Click(object sender, RoutedEventArgs e)
    {
        Allowed = false;
        DialogResult = false;
    }

    /// <summary>Escape key = Deny.</summary>
    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Allowed = false;
            DialogResult = false;
        }
    }

    private static SolidColorBrush ParseSlotColor(string hex)
    {
        // Any failure to parse, whether from null or malformed text, falls back to a fixed dark
        // grey brush.
        try
        {
            return new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        }
        catch
        {
            return new SolidColorBrush(Color.FromRgb(0x1A, 0x1A, 0x1A));
        }
    }
}
