using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DralaFen.App.Models;
using DralaFen.App.Services;

namespace DralaFen.App.Views;

/// <summary>
/// Lists the inputs of an opened show that were not loaded, each with its reason. When some were
/// left out because the show holds more inputs than the plan allows, it says how many the plan
/// holds; on a trial it also offers the plans.
/// </summary>
public sealed class SkippedInputsDialog : Window
{
    private SkippedInputsDialog(IReadOnlyList<SkippedInputInfo> skipped, int maxInputs, bool isTrial)
    {
        Title = skipped.Count == 1 ? "An input was not loaded" : "Some inputs were not loaded";
        SizeToContent = SizeToContent.WidthAndHeight;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;

        var body = new StackPanel { Margin = new Thickness(16), MaxWidth = 420 };
        body.Children.Add(new TextBlock
        {
            Text = skipped.Count == 1
                ? "This input in the show could not be loaded:"
                : $"{skipped.Count} inputs in the show could not be loaded:",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8),
        });
        foreach (var skip in skipped)
        {
            body.Children.Add(new TextBlock
            {
                Text = string.IsNullOrEmpty(skip.Reason) ? $"• {skip.DisplayName}" : $"• {skip.DisplayName} — {skip.Reason}",
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(8, 0, 0, 2),
            });
        }

        // The cap line appears only for skips at the input cap, and only when the cap is known
        // (a late skip reported after loading passes 0).
        bool atCap = maxInputs > 0 && skipped.Any(s => s.IsCapacity);
        if (atCap)
        {
            body.Children.Add(new TextBlock
            {
                Text = isTrial
                    ? $"The free trial holds up to {maxInputs} inputs."
                    : $"Your plan holds up to {maxInputs} inputs.",
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 12, 0, 0),
            });
        }

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 16, 0, 0),
        };
        if (atCap && isTrial)
        {
            var plans = new Button { Content = "See plans", MinWidth = 90, Margin = new Thickness(0, 0, 8, 0) };
            plans.Click += (_, _) =>
            {
                AppUrls.Open(AppUrls.TrialOrBuy, "skipped-inputs dialog 'See plans'");
                DialogResult = true;
            };
            buttons.Children.Add(plans);
        }
        var ok = new Button { Content = "OK", MinWidth = 80, IsDefault = true };
        ok.Click += (_, _) => DialogResult = true;
        buttons.Children.Add(ok);
        body.Children.Add(buttons);
        Content = body;

        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) DialogResult = false;
        };
    }

    /// <summary>The view model's entry: the trial wording follows the licence held at start-up.</summary>
    public static void Show(Window owner, IReadOnlyList<SkippedInputInfo> skipped, int maxInputs)
        => ShowFor(owner, skipped, maxInputs, LicencePlan.IsTrial(App.StartupLicenceVerdict));

    public static void ShowFor(Window owner, IReadOnlyList<SkippedInputInfo> skipped, int maxInputs, bool isTrial)
    {
        Trace.WriteLine($"[PRESET] Skipped-inputs dialog: count={skipped.Count}, " +
            $"capacity={skipped.Count(s => s.IsCapacity)}, max={maxInputs}, trial={isTrial}");
        new SkippedInputsDialog(skipped, maxInputs, isTrial) { Owner = owner }.ShowDialog();
    }
}
