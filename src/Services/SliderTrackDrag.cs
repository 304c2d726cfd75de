using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace DralaFen.App.Services;

/// <summary>
/// Makes every Slider in the app follow a press on its track: the thumb jumps to the pressed
/// point and the same press carries on as a thumb drag, instead of stepping a page at a time.
/// Installed once, for the class, at startup.
/// </summary>
internal static class SliderTrackDrag
{
    private static bool _installed;

    public static void Install()
    {
        if (_installed)
            return;
        _installed = true;
        // On the Track, not the Slider: the tunnelling press reaches the Slider's own handlers
        // first (a scrubber refuses unseekable media there by handling it), and a handled press
        // never gets here.
        EventManager.RegisterClassHandler(typeof(Track), UIElement.PreviewMouseLeftButtonDownEvent,
            new MouseButtonEventHandler(OnTrackPreviewMouseLeftButtonDown));
    }

    private static void OnTrackPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not Track { TemplatedParent: Slider slider, Thumb: { } thumb } track || !slider.IsEnabled)
            return;
        // A press on the thumb is already a drag.
        if (thumb.IsMouseOver)
            return;

        slider.Value = track.ValueFromPoint(e.GetPosition(track));
        // The thumb must sit under the pointer before it takes the press, or the drag starts
        // from its old place.
        slider.UpdateLayout();
        e.Handled = true;
        thumb.RaiseEvent(new MouseButtonEventArgs(e.MouseDevice, e.Timestamp, MouseButton.Left)
        {
            RoutedEvent = UIElement.MouseLeftButtonDownEvent,
            Source = thumb,
        });
    }
}
