using System;
using System.Diagnostics;
using System.Windows;
namespace DralaFen.App.Views;
/// <summary>
/// The one-button confirm shown when the tutorial window's ✕ is pressed (not on Done).
/// <see cref="TutorialWindow.ShowOver"/> decides when it is shown.
/// </summary>
public partial class TutorialClosedDialog : Window
{
    /// <summary>
    /// Private, so the only way to show it is ShowOver, which wraps the show in its catch.
    /// </summary>
    private TutorialClosedDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Positions this confirm over <paramref name="owner"/> and shows it modally. Any failure is traced and swallowed.
    /// </summary>
    internal static void ShowOver(Window owner)
    {
        try
        {
            // CenterOwner depends on the Owner set in the same initializer.
            var dialog = new TutorialClosedDialog { Owner = owner, WindowStartupLocation = WindowStartupLocation.CenterOwner };
            Trace.WriteLine("[TUTORIAL] Close confirm shown after ✕.");
            dialog.ShowDialog();
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[TUTORIAL] The close confirm could not be shown and was swallowed: {ex.GetType().Name}: {ex.Message}.");
        }
    }

    /// <summary>
    /// With a single button there is no DialogResult to set, and the outcome is not read.
    /// </summary>
    private void Ok_Click(object sender, RoutedEventArgs e) => Close();
}
