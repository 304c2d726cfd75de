/*
 * A slide host that shows no slide content, only a centred "Slide n of N" label on a dark grid,
 * and reports every slide as available. Load only changes the label text, Show and Hide switch the
 * grid's visibility, and Unload or Dispose detach the label.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using DralaFen.App.Models;

namespace DralaFen.App.Views;

internal sealed class PlaceholderSlideHost : ITutorialSlideHost
{
    private readonly Grid _root = new()
    {
        Background = new SolidColorBrush(Color.FromRgb(13, 13, 13))
    };
    private readonly TextBlock _label = new()
    {
        FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
        FontSize = 15,
        Foreground = new SolidColorBrush(Color.FromRgb(95, 94, 90)),
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center
    };
    private int _index;
    private bool _disposed;

    public UIElement Visual => _root;
    public int SlideCount { get; }
    public bool Loop { get; set; }

    public event Action<string>? LoadFailed;

    public PlaceholderSlideHost(int slideCount)
    {
        SlideCount = slideCount;
        _root.Children.Add(_label);
        // Loading index 0 here makes the label read "Slide 1 of N" as soon as the host is built.
        Load(0);
    }

    /// <summary>
    /// Always succeeds and never names a missing slide.
    /// </summary>
    public bool CanLoadAll(out string? firstMissing)
    {
        firstMissing = null;
        return true;
    }

    public void Load(int index)
    {
        _index = index;
        // The zero-based index is shown one-based, so Load(2) with SlideCount 5 reads "Slide 3 of
        // 5".
        _label.Text = $@"Slide {_index + 1} of {SlideCount}";
    }

    public void Show() => _root.Visibility = Visibility.Visible;
    public void Hide() => _root.Visibility = Visibility.Collapsed;

    public void Unload()
    {
        // The flag makes repeated Unload or Dispose calls do nothing after the first.
        if (_disposed) return;
        _disposed = true;
        _root.Children.Clear();
    }

    public void Dispose() => Unload();

    /// <summary>
    /// This class never calls it itself, so LoadFailed fires only when other code in the assembly
    /// calls this method.
    /// </summary>
    internal void RaiseLoadFailed(string reason) => LoadFailed?.Invoke(reason);
}
