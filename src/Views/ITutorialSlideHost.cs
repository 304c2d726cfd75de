using System;
using System.Windows;

namespace DralaFen.App.Views;

/// <summary>
/// What the tutorial window shows its slides through: one visual that loads, shows and hides
/// slide N, loops the current one when asked, and reports a failure it cannot recover from.
/// </summary>
internal interface ITutorialSlideHost
{
    UIElement Visual { get; }
    bool Loop { get; set; }
    event Action<string>? LoadFailed;
    void Load(int index);
    void Show();
    void Hide();
    void Dispose();
}
