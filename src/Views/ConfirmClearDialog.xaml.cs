/*
 * Asks the user how to clear. A true DialogResult means a choice was made, and Action records
 * which one. Cancel and Escape return false.
 */
using System.Diagnostics;
using System.Windows;

namespace DralaFen.App.Views;

public enum ConfirmClearAction
{
    ClearWithoutSaving,
    SaveAndClear,
}

public partial class ConfirmClearDialog : Window
{
    /// <summary>
    /// If the user cancels, Action is left at its default, ClearWithoutSaving (the enum's first
    /// value), so callers must check DialogResult before reading it.
    /// </summary>
    public ConfirmClearAction Action { get; private set; }

    public ConfirmClearDialog()
    {
        InitializeComponent();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        Trace.WriteLine("[PRESET] ConfirmClearDialog: Cancel clicked");
        DialogResult = false;
    }

    private void ClearWithoutSaving_Click(object sender, RoutedEventArgs e)
    {
        Trace.WriteLine("[PRESET] ConfirmClearDialog: Clear Without Saving clicked");
        Action = ConfirmClearAction.ClearWithoutSaving; DialogResult = true;
    }

    private void SaveAndClear_Click(object sender, RoutedEventArgs e)
    {
        Trace.WriteLine("[PRESET] ConfirmClearDialog: Save & Clear clicked");
        Action = ConfirmClearAction.SaveAndClear; DialogResult = true;
    }

    private void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Escape gives the same false result as Cancel but writes no trace.
        if (e.Key == System.Windows.Input.Key.Escape) DialogResult = false;
    }
}
