/*
 * Warns before more Web Browser slots are added. It shows the system RAM rounded to whole
 * gigabytes and exposes the checkbox choice through DontWarnAgain.
 */
using System.Windows;
using System.Windows.Input;

namespace DralaFen.App.Views;

public partial class MultiSlotWarningDialog : Window
{
    public bool DontWarnAgain => DontWarnCheck.IsChecked == true;

    public MultiSlotWarningDialog(double ramGb)
    {
        InitializeComponent();
        // Rounded for display, so 15.6 becomes "16GB".
        int ramGbInt = (int)Math.Round(ramGb);
        MessageText.Text = $"Web Browser slots use significant memory and CPU. " +
                           $"Your system has {ramGbInt}GB of RAM. " +
                           $"Adding more Web Browser slots may impact performance.\n\n" +
                           $"Continue adding Web Browser slots?";
    }

    private void OK_Click(object sender, RoutedEventArgs e) => DialogResult = true;

    /// <summary>
    /// Escape and Enter both close the dialog with a true result, the same as OK.
    /// </summary>
    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape || e.Key == Key.Enter)
            DialogResult = true;
    }
}
