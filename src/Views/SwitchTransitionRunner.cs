using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using DralaFen.App.Models;

namespace DralaFen.App.Views;

/// <summary>
/// Runs one switch transition at a time over a cover host: the cover (a picture of the outgoing
/// content) is laid over the new content, which is already in place underneath, and is taken
/// away by the style's animation. The terminal callback runs exactly once per transition, when
/// the animation ends or when the transition is cancelled; a null cover is a plain cut.
/// </summary>
public sealed class SwitchTransitionRunner
{
    private enum Look { Fade, Flash }

    private static readonly Duration FadeDuration = TimeSpan.FromMilliseconds(500);
    private static readonly Duration FlashInDuration = TimeSpan.FromMilliseconds(120);
    private static readonly Duration FlashOutDuration = TimeSpan.FromMilliseconds(300);

    // Random picks one look per switch. The program panel and the output window each run their
    // own transition for the same switch, the panel first: the first runner to begin a switch
    // draws, and a runner that has not used that draw yet takes it, so both show the same look.
    private static readonly Random Picker = new();
    private static Look _randomPick;
    private static int _randomPickSerial;
    private int _usedPickSerial;

    private readonly Panel _coverHost;
    private readonly string _name;
    private UIElement? _cover;
    private Border? _flash;
    private Action? _onTerminal;
    private int _generation;

    public SwitchTransitionRunner(Panel coverHost, string name)
    {
        _coverHost = coverHost;
        _name = name;
    }

    public void Begin(UIElement? cover, SwitchTransitionStyle style, Action? onTerminal)
    {
        // A transition still running is settled first, so its terminal runs before this one starts.
        CancelToTerminal("superseded");

        // Drawn before the cut test, so a surface that cuts still uses up this switch's draw.
        var look = style == SwitchTransitionStyle.Random ? PickRandomLook() : Look.Fade;
        if (cover is null || style == SwitchTransitionStyle.None)
        {
            Trace.WriteLine($"[TRANS] {_name}: cut (cover={(cover is null ? "none" : "present")}, style={style}); " +
                $"timestamp={DateTime.Now:HH:mm:ss.fff}");
            onTerminal?.Invoke();
            return;
        }

        int generation = ++_generation;
        _cover = cover;
        _onTerminal = onTerminal;
        _coverHost.Children.Add(cover);
        Trace.WriteLine($"[TRANS] {_name}: begin style={style}, look={look}; timestamp={DateTime.Now:HH:mm:ss.fff}");

        if (look == Look.Fade)
        {
            var fade = new DoubleAnimation(1.0, 0.0, FadeDuration);
            fade.Completed += (_, _) => Finish(generation, "complete");
            cover.BeginAnimation(UIElement.OpacityProperty, fade);
            return;
        }

        // Flash: a white flash rises over the cover, the cover is taken away at its peak, and the
        // flash falls away over the new content.
        _flash = new Border { Background = Brushes.White, Opacity = 0, IsHitTestVisible = false };
        _coverHost.Children.Add(_flash);
        var rise = new DoubleAnimation(0.0, 1.0, FlashInDuration);
        rise.Completed += (_, _) =>
        {
            if (generation != _generation || _flash is null) return;
            if (_cover is not null) _coverHost.Children.Remove(_cover);
            _cover = null;
            var fall = new DoubleAnimation(1.0, 0.0, FlashOutDuration);
            fall.Completed += (_, _) => Finish(generation, "complete");
            _flash.BeginAnimation(UIElement.OpacityProperty, fall);
        };
        _flash.BeginAnimation(UIElement.OpacityProperty, rise);
    }

    /// <summary>
    /// Ends a running transition at once: the cover comes off and the terminal callback runs.
    /// Does nothing when no transition is running.
    /// </summary>
    public void CancelToTerminal(string reason)
    {
        if (_cover is null && _flash is null && _onTerminal is null) return;
        Finish(_generation, reason);
    }

    private void Finish(int generation, string reason)
    {
        // A completion from a transition that was already cancelled or superseded is ignored.
        if (generation != _generation) return;
        _generation++;
        if (_cover is not null)
        {
            _cover.BeginAnimation(UIElement.OpacityProperty, null);
            _coverHost.Children.Remove(_cover);
        }
        if (_flash is not null)
        {
            _flash.BeginAnimation(UIElement.OpacityProperty, null);
            _coverHost.Children.Remove(_flash);
        }
        _cover = null;
        _flash = null;
        // The callback is taken before it runs, so a Begin from inside it starts clean.
        var terminal = _onTerminal;
        _onTerminal = null;
        Trace.WriteLine($"[TRANS] {_name}: terminal ({reason}); timestamp={DateTime.Now:HH:mm:ss.fff}");
        terminal?.Invoke();
    }

    private Look PickRandomLook()
    {
        if (_usedPickSerial == _randomPickSerial)
        {
            _randomPick = Picker.Next(2) == 0 ? Look.Fade : Look.Flash;
            _randomPickSerial++;
        }
        _usedPickSerial = _randomPickSerial;
        return _randomPick;
    }
}
