using System.Diagnostics;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace DralaFen.App.Views;

/// <summary>
/// The cards of the sign-out flows (App.RunSignOutFlow and a seat's own Sign out in Settings):
/// the confirm, the "you need the internet" card, and the two busy steps that run a network
/// call with a Cancel button. One small modal window, built in code, that shows one card.
/// </summary>
public sealed class SignOutDialog : Window
{
    private readonly StackPanel _buttons;
    private Action? _onEscape;
    private Action? _onEnter;

    private SignOutDialog(Window owner, string title, string message, bool busy)
    {
        Owner = owner;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        SizeToContent = SizeToContent.Height;
        Width = 400;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var body = new StackPanel { Margin = new Thickness(20, 18, 20, 18) };
        body.Children.Add(new TextBlock
        {
            Text = title,
            Foreground = Brushes.White,
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
        });
        body.Children.Add(new TextBlock
        {
            Text = message,
            Foreground = Brush("#DDDDDD"),
            Margin = new Thickness(0, 10, 0, 0),
            TextWrapping = TextWrapping.Wrap,
        });
        if (busy)
        {
            body.Children.Add(new ProgressBar
            {
                IsIndeterminate = true,
                Height = 3,
                Margin = new Thickness(0, 14, 0, 0),
                Foreground = Brush("#27AE60"),
                Background = Brush("#3A3A3A"),
                BorderThickness = new Thickness(0),
            });
        }
        _buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 18, 0, 0),
        };
        body.Children.Add(_buttons);

        Content = new Border
        {
            Background = Brush("#252526"),
            BorderBrush = Brush("#3F3F46"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Child = body,
        };
    }

    /// <summary>The confirm card. True when the operator chose to sign out.</summary>
    internal static bool ConfirmSignOut(Window owner)
    {
        var dialog = new SignOutDialog(owner, "Sign out of this computer?",
            "This frees the seat so your key can be used on another computer. Your show stays " +
            "open, but DralaFen will ask for your key before you can carry on here.", busy: false);
        dialog.AddButton("Cancel", primary: false, () => dialog.DialogResult = false);
        dialog.AddButton("Sign out", primary: true, () => dialog.DialogResult = true);
        var confirmed = dialog.ShowDialog() == true;
        Trace.WriteLine($"[LICENCE] Sign-out confirm card → {(confirmed ? "SIGN OUT" : "cancelled")}.");
        return confirmed;
    }

    /// <summary>The offline card. True when the operator asked to try again.</summary>
    internal static bool NeedInternet(Window owner)
    {
        var dialog = new SignOutDialog(owner, "You need the internet to sign out",
            "DralaFen couldn't reach the licence server. Connect to the internet, then try again.",
            busy: false);
        dialog.AddButton("Cancel", primary: false, () => dialog.DialogResult = false);
        dialog.AddButton("Try again", primary: true, () => dialog.DialogResult = true);
        var retry = dialog.ShowDialog() == true;
        Trace.WriteLine($"[LICENCE] Sign-out offline card → {(retry ? "TRY AGAIN" : "cancelled")}.");
        return retry;
    }

    /// <summary>The busy step while the service is asked whether it can be reached. Null = cancelled.</summary>
    internal static T? Checking<T>(Window owner, Func<CancellationToken, Task<T>> work) where T : struct =>
        RunBusy(owner, "Checking…", "Checking your connection to the licence server.", work);

    /// <summary>The busy step while this computer's seat is released. Null = cancelled.</summary>
    internal static T? SigningOut<T>(Window owner, Func<CancellationToken, Task<T>> work) where T : struct =>
        RunBusy(owner, "Signing out…", "Freeing this computer's seat on your licence.", work);

    /// <summary>
    /// Shows the busy card while <paramref name="work"/> runs and closes it with the answer.
    /// Cancel, Escape or a failed call abandon the work and give null.
    /// </summary>
    private static T? RunBusy<T>(Window owner, string title, string message, Func<CancellationToken, Task<T>> work)
        where T : struct
    {
        using var cts = new CancellationTokenSource();
        T? result = null;
        var dialog = new SignOutDialog(owner, title, message, busy: true);
        dialog.AddButton("Cancel", primary: false, () => dialog.Close());
        dialog.Loaded += async (_, _) =>
        {
            try
            {
                var answer = await work(cts.Token);
                // An answer that lands after Cancel belongs to nobody.
                if (cts.IsCancellationRequested)
                    return;
                result = answer;
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"[LICENCE] '{title}' step threw: {ex.GetType().Name}: {ex.Message}. Treated as cancelled.");
            }
            if (!cts.IsCancellationRequested)
                dialog.Close();
        };
        // Every way the card closes before the answer (Cancel, Escape) abandons the work.
        dialog.Closing += (_, _) => { if (result is null) cts.Cancel(); };
        dialog.ShowDialog();
        return result;
    }

    private void AddButton(string text, bool primary, Action click)
    {
        var button = new Button
        {
            Content = text,
            MinWidth = 80,
            Padding = new Thickness(14, 6, 14, 6),
            Margin = new Thickness(8, 0, 0, 0),
            Foreground = primary ? Brush("#0A3D1F") : Brushes.White,
            Background = primary ? Brush("#27AE60") : Brush("#3A3A3A"),
            BorderBrush = primary ? Brush("#27AE60") : Brush("#555555"),
            BorderThickness = new Thickness(1),
        };
        button.Click += (_, _) => click();
        _buttons.Children.Add(button);
        // Escape presses the secondary button and Enter the primary one.
        if (primary)
            _onEnter = click;
        else
            _onEscape = click;
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        var action = e.Key switch
        {
            Key.Escape => _onEscape,
            Key.Enter => _onEnter,
            _ => null,
        };
        if (action is null)
        {
            base.OnPreviewKeyDown(e);
            return;
        }
        e.Handled = true;
        action();
    }

    private static SolidColorBrush Brush(string hex) => new((Color)ColorConverter.ConvertFromString(hex));
}
