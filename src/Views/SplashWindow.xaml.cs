using System.Windows;

namespace DralaFen.App.Views;

/// <summary>
/// The window on screen while startup runs behind it. App.OnStartup fades it out once the main
/// window has loaded, and the main window's fly-in starts from its logo.
/// </summary>
public partial class SplashWindow : Window
{
    public SplashWindow()
    {
        InitializeComponent();
    }
}
