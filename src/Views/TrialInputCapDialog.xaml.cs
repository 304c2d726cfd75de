using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
namespace DralaFen.App.Views;
/// <summary>
/// The fifth-input dialog shown when the trial's input cap is reached. Deliberately
/// warm — never guilt or nag.
/// </summary>
public partial class TrialInputCapDialog : Window
{
    public TrialInputCapDialog()
    {
        InitializeComponent();
    }

    /// <summary>True when the user clicked <b>See plans</b>;
    /// false for Escape / <b>Not now</b> / the window close glyph. Read by the caller after <see cref="Window.ShowDialog"/>.</summary>
    public bool WantsPlans { get; private set; }

    private void NotNow_Click(object sender, RoutedEventArgs e)
    {
        Trace.WriteLine("[TRIAL-LADDER] Fifth-input dialog dismissed (Not now / Escape).");
        DialogResult = false;
        Close();
    }

    private void SeePlans_Click(object sender, RoutedEventArgs e)
    {
        Trace.WriteLine("[TRIAL-LADDER] Fifth-input dialog → See plans.");
        // Set before DialogResult so the caller can read it once ShowDialog returns. Every other
        // exit leaves it false.
        WantsPlans = true;
        DialogResult = true;
        Close();
    }

    // Escape dismisses the same way as "Not now"; Enter chooses "See plans".
    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        // Marked handled so the key goes no further once the matching handler has closed the
        // window.
        if (e.Key == Key.Escape) { e.Handled = true; NotNow_Click(sender, e); return; }
        if (e.Key == Key.Enter) { e.Handled = true; SeePlans_Click(sender, e); return; }
    }
}
