/*
 * Plays tutorial slides as muted MP4 clips, one MediaElement per slide, stacked in a single Grid
 * that serves as the host's visual. Load picks the current slide and opens its neighbours within
 * PrefetchRadius, tearing down players further away. Show then plays the current slide, and Hide
 * stops and collapses it. An element stays collapsed until its media has opened while it is
 * current; Reveal then makes it visible. Failures on the current slide are raised through
 * LoadFailed, failed prefetches are only traced and dropped, and Unload turns every later call
 * into a no-op.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DralaFen.App.Views;

internal sealed class Mp4SlideHost : ITutorialSlideHost, IDisposable
{
    private const string AssetFolder = "Assets";
    private const string AssetSubfolder = "Tutorial";
    private const int PrefetchRadius = 1;

    /// <summary>
    /// Opened is set once MediaOpened fires. IsCurrent decides whether opening reveals or pauses
    /// the element, and whether it loops. Revealed keeps Reveal from running twice until Hide
    /// resets it.
    /// </summary>
    private sealed class SlidePlayer
    {
        internal MediaElement Element = null!;
        internal int Index;
        internal bool Opened;
        internal bool IsCurrent;
        internal bool Revealed;
    }

    private readonly Grid _root;
    private readonly string[] _paths;
    private readonly Dictionary<int, SlidePlayer> _players = new();
    /// <summary>
    /// Restarted on each Load. It is used only to log how long a slide took to become visible.
    /// </summary>
    private readonly Stopwatch _sinceLoad = new();
    private SlidePlayer? _current;
    private int _index = -1;
    private bool _disposed;

    internal Mp4SlideHost(int slideCount)
    {
        SlideCount = slideCount;
        var dir = Path.Combine(AppContext.BaseDirectory, AssetFolder, AssetSubfolder);
        _paths = new string[slideCount];
        // File numbers start at 1, so index 0 maps to slide1.mp4, and slideCount 3 gives slide1 to
        // slide3.
        for (int i = 0; i < slideCount; i++) _paths[i] = Path.Combine(dir, $"slide{i + 1}.mp4");
        _root = new Grid { Background = new SolidColorBrush(Color.FromRgb(13, 13, 13)) };
    }

    public UIElement Visual => _root;
    public bool Loop { get; set; }
    public event Action<string>? LoadFailed;

    internal int SlideCount { get; }

    /// <summary>
    /// Checks the paths in index order and reports the first missing one. If the check throws,
    /// firstMissing holds a description of the folder and the exception instead of a single path.
    /// </summary>
    public bool CanLoadAll(out string? firstMissing)
    {
        firstMissing = null;
        try
        {
            for (int i = 0; i < _paths.Length; i++)
                if (!File.Exists(_paths[i])) { firstMissing = _paths[i]; return false; }
            return true;
        }
        catch (Exception ex)
        {
            firstMissing = $"{_paths.Length} slide files under {Path.Combine(AppContext.BaseDirectory, AssetFolder, AssetSubfolder)} " +
                           $"({ex.GetType().Name}: {ex.Message})";
            return false;
        }
    }

    public void Load(int index)
    {
        if (_disposed) return;
        if (index < 0 || index >= _paths.Length) return;
        _index = index;
        _sinceLoad.Restart();
        _current = EnsurePlayer(index, isCurrent: true);
        // With PrefetchRadius 1, Load(3) keeps players for slides 2, 3 and 4. Passing isCurrent
        // false for 2 and 4 also clears the flag on whichever of them was current before, so its
        // later events pause rather than reveal. Out-of-range neighbours are ignored by
        // EnsurePlayer.
        for (int d = 1; d <= PrefetchRadius; d++)
        {
            EnsurePlayer(index - d, isCurrent: false);
            EnsurePlayer(index + d, isCurrent: false);
        }
        // Eviction runs after the window is filled, so a player that already exists for a kept
        // index is reused rather than rebuilt.
        EvictOutsideWindow(index);
    }

    public void Show()
    {
        if (_disposed || _current is null) return;
        var p = _current;
        try
        {
            // A prefetched player that has already opened gets no further MediaOpened, so it is
            // revealed here. Otherwise Play starts the open, and OnMediaOpened does the reveal.
            if (p.Opened) { p.Element.Play(); Reveal(p, "prefetched"); }
            else p.Element.Play();
        }
        catch (Exception ex) { Fail($"slide {p.Index + 1} would not start: {ex.GetType().Name}: {ex.Message}"); }
    }

    public void Hide()
    {
        if (_disposed || _current is null) return;
        var p = _current;
        // Clearing IsCurrent keeps a late MediaOpened from revealing this slide and MediaEnded
        // from looping it. Resetting Revealed lets the next Show reveal it again.
        p.IsCurrent = false;
        try { p.Element.Stop(); } catch { }
        p.Element.Visibility = Visibility.Collapsed;
        p.Revealed = false;
    }

    private SlidePlayer? EnsurePlayer(int index, bool isCurrent)
    {
        if (index < 0 || index >= _paths.Length) return null;
        // An existing player keeps its open state; only its role as current or prefetched changes.
        if (_players.TryGetValue(index, out var existing))
        {
            existing.IsCurrent = isCurrent;
            return existing;
        }

        var p = new SlidePlayer { Index = index, IsCurrent = isCurrent };
        // Manual load behaviour means the element plays only when Play is called.
        p.Element = new MediaElement
        {
            LoadedBehavior = MediaState.Manual,
            UnloadedBehavior = MediaState.Manual,
            ScrubbingEnabled = true,
            Stretch = Stretch.Uniform,
            IsMuted = true,
        };
        p.Element.Visibility = Visibility.Collapsed;
        p.Element.MediaOpened += (_, _) => OnMediaOpened(p);
        p.Element.MediaFailed += (_, e) => OnMediaFailed(p, e);
        p.Element.MediaEnded += (_, _) => OnMediaEnded(p);
        _root.Children.Add(p.Element);
        _players[index] = p;
        // The current slide waits for Show to call Play. A prefetched slide is played at once so
        // its media opens in the background, and OnMediaOpened then pauses it.
        try { p.Element.Source = new Uri(_paths[index], UriKind.Absolute); if (!isCurrent) p.Element.Play(); }
        catch (Exception ex)
        {
            if (isCurrent) Fail($"slide {index + 1} source could not be assigned: {ex.GetType().Name}: {ex.Message}");
            else Trace.WriteLine($"[TUTORIAL] Prefetch of slide {index + 1} could not start: {ex.GetType().Name}: {ex.Message}. " +
                                 $"Dropped; the slide will load normally if reached.");
        }
        return p;
    }

    private void EvictOutsideWindow(int index)
    {
        // Keys are gathered first because removing from the dictionary while enumerating it would
        // throw. The list is allocated only if some key is out of range.
        List<int>? gone = null;
        foreach (var kv in _players)
            if (Math.Abs(kv.Key - index) > PrefetchRadius) (gone ??= new List<int>()).Add(kv.Key);
        if (gone is null) return;
        foreach (var i in gone)
        {
            var p = _players[i];
            _players.Remove(i);
            TearDown(p);
        }
    }

    private void TearDown(SlidePlayer p)
    {
        // Each step is guarded on its own, so one failing call still lets the element be removed
        // from the grid.
        try { p.Element.Stop(); } catch { }
        try { p.Element.Source = null; } catch { }
        _root.Children.Remove(p.Element);
    }

    private void Reveal(SlidePlayer p, string via)
    {
        if (_disposed || p.Revealed) return;
        p.Revealed = true;
        p.Element.Visibility = Visibility.Visible;
        Trace.WriteLine($"[TUTORIAL] Slide {p.Index + 1} revealed {_sinceLoad.Elapsed.TotalMilliseconds:F0} ms " +
                        $"after load ({via}).");
    }

    private void OnMediaOpened(SlidePlayer p)
    {
        if (_disposed) return;
        p.Opened = true;
        try
        {
            if (p.Element.NaturalDuration.HasTimeSpan)
            {
                // Seeks to 1 ms, or to zero when the clip is no longer than that. With
                // ScrubbingEnabled, a seek updates the displayed frame even when the element is
                // paused.
                var firstFrame = TimeSpan.FromMilliseconds(1);
                p.Element.Position = firstFrame < p.Element.NaturalDuration.TimeSpan ? firstFrame : TimeSpan.Zero;
            }
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[TUTORIAL] The first-frame nudge threw on slide {p.Index + 1} and was " +
                            $"swallowed: {ex.GetType().Name}: {ex.Message}. The slide still plays.");
        }
        if (p.IsCurrent) Reveal(p, "opened");
        else { try { p.Element.Pause(); } catch { } }
    }

    private void OnMediaEnded(SlidePlayer p)
    {
        // Only the current slide loops, and only while Loop is set.
        if (_disposed || !Loop || !p.IsCurrent) return;
        try { p.Element.Position = TimeSpan.Zero; p.Element.Play(); }
        catch (Exception ex)
        {
            Fail($"slide {p.Index + 1} would not loop: {ex.GetType().Name}: {ex.Message}");
        }
    }

    private void OnMediaFailed(SlidePlayer p, ExceptionRoutedEventArgs e)
    {
        if (_disposed) return;
        var ex = e.ErrorException;
        // With no exception this yields "(no message) HResult=0x00000000". HResult is always
        // printed as eight hex digits.
        var reason = $"{ex?.Message ?? "(no message)"} HResult=0x{ex?.HResult ?? 0:X8}";
        if (p.IsCurrent)
        {
            Fail($"slide {p.Index + 1} ({Path.GetFileName(_paths[p.Index])}) failed to open: {reason}");
            return;
        }
        Trace.WriteLine($"[TUTORIAL] Prefetch of slide {p.Index + 1} " +
                        $"({Path.GetFileName(_paths[p.Index])}) failed and was dropped: {reason}. " +
                        $"The card is unaffected; the slide will fail normally if the operator reaches it.");
        // The slot for this index may already hold a newer player after eviction and reload, so
        // only this exact instance is removed from the map.
        if (_players.TryGetValue(p.Index, out var same) && ReferenceEquals(same, p))
            _players.Remove(p.Index);
        TearDown(p);
    }

    private void Fail(string reason) => LoadFailed?.Invoke(reason);

    public void Unload()
    {
        if (_disposed) return;
        _disposed = true;
        // Counted before teardown, and used only for the log line.
        int n = _players.Count;
        foreach (var p in _players.Values) TearDown(p);
        _players.Clear();
        _current = null;
        // Also clears any element still left in the grid after the players are torn down.
        _root.Children.Clear();
        Trace.WriteLine($"[TUTORIAL] Slide host unloaded — {n} media session(s) released.");
    }

    public void Dispose() => Unload();
}
