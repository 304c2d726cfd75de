using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using DralaFen.App.Models;

namespace DralaFen.App.Services;

/// <summary>
/// Pushes the live frame into tile thumbnails.
///
/// On a clock, each occupied tile's current frame is fetched: the camera's
/// writeable bitmap, or the web view's snapshot. That frame is copied,
/// scaled down to tile size and frozen, and the copy is assigned to the
/// slot's <see cref="InputSlot.CurrentThumbnailSource"/>.
///
/// NO NEW THREADS
/// --------------
/// One DispatcherTimer, on the UI thread. The timer exists only while it is
/// wanted. When the toggle is off there is no timer, no copy and no
/// thumbnails.
/// </summary>
internal static class TileThumbnailService
{
    /// <summary>How often a tile's thumbnail is refreshed. Deliberately slow:
    /// this is a resting-tile cue, not a viewfinder. Changed through
    /// <see cref="SetEnabled"/>.</summary>
    private static TimeSpan _cadence = TimeSpan.FromSeconds(5);

    /// <summary>Thumbnail height in pixels. Copying at tile size instead of
    /// source size is what makes this cheap.</summary>
    private const int ThumbnailPixelHeight = 70;

    /// <summary>
    /// Null whenever thumbnails are off; its presence is what IsRunning reports and what SetEnabled
    /// branches on.
    /// </summary>
    private static DispatcherTimer? _timer;

    /// <summary>
    /// The slots the timer drives. They are supplied once through
    /// <see cref="Configure"/>, so this service never holds a reference to
    /// the tile or its parent. They are enumerated fresh on each tick.
    /// </summary>
    private static Func<IEnumerable<InputSlot>>? _slots;

    /// <summary>
    /// How many thumbnail copies have actually happened.
    /// </summary>
    internal static int UpdateCount { get; private set; }

    /// <summary>Milliseconds the most recent tick spent copying, and the
    /// running total.</summary>
    internal static double LastCopyMs { get; private set; }
    /// <summary>
    /// Only ticks that copied at least one tile add to these totals, so an idle grid leaves them
    /// unchanged.
    /// </summary>
    internal static double TotalCopyMs { get; private set; }

    /// <summary>
    /// Supplies the slot provider. MUST be called before the first
    /// <see cref="SetEnabled"/>, else the ticks find nothing and report
    /// updates=0.
    /// </summary>
    internal static void Configure(Func<IEnumerable<InputSlot>> slots)
    {
        // Replacing the provider later is allowed; each tick and each clear calls whatever
        // provider is stored at that moment.
        _slots = slots;
    }

    /// <summary>
    /// Turns thumbnails on or off. Called at startup and whenever the
    /// Settings toggle changes. Idempotent.
    /// </summary>
    /// <param name="enabled">whether thumbnails are wanted.</param>
    /// <param name="cadence">optional: the refresh interval to run at. When
    /// null, the current cadence is left untouched. It is stored even when
    /// disabling.</param>
    internal static void SetEnabled(bool enabled, TimeSpan? cadence = null)
    {
        // Cadence is applied BEFORE any other branch, so a change made while
        // the feature is already running takes effect on the very next tick
        // rather than waiting for a restart. Stored even while disabled:
        // whatever value is last set is what the next enable will use.
        if (cadence.HasValue)
        {
            _cadence = cadence.Value;
        }

        // Disabling clears thumbnails even when no timer exists, so a repeated off call still
        // leaves every tile without a thumbnail.
        if (!enabled)
        {
            if (_timer is not null)
            {
                _timer.Stop();
                _timer = null;
                Trace.WriteLine($"[THUMB] stopped after {UpdateCount} updates " +
                                $"(total copy time {TotalCopyMs:F1} ms)");
            }
            // Only camera and web tiles are cleared, matching the only two types that SourceFor
            // can ever return a frame for.
            ClearAll();
            return;
        }

        // Enabling twice never creates a second timer; the second call only updates the interval.
        if (_timer is not null)
        {
            // Already running: apply the cadence change IN PLACE.
            // DispatcherTimer.Interval is settable at any time, so there is
            // no reason to restart.
            _timer.Interval = _cadence;
            return;
        }

        // Background priority lets input and rendering run ahead of the copy work, so a busy UI
        // delays thumbnails rather than the reverse.
        _timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = _cadence };
        _timer.Tick += (_, _) => Tick();
        _timer.Start();
        Trace.WriteLine($"[THUMB] started at a {_cadence.TotalSeconds:F1}s cadence, " +
                        $"copying to {ThumbnailPixelHeight}px tall");

        // One immediate pass so the grid doesn't sit bare for the first interval.
        Tick();
    }

    internal static bool IsRunning => _timer is not null;

    private static void Tick()
    {
        // Without a provider a tick does nothing and counts nothing, which is why Configure must
        // come first.
        if (_slots is null)
        {
            return;
        }

        var sw = Stopwatch.StartNew();
        var copied = 0;

        // The provider is invoked afresh each tick, so tiles added or emptied since the last tick
        // are picked up without re-registering.
        foreach (var slot in _slots().Where(s => s.IsOccupied))
        {
            if (slot.HasLoadFailed)
            {
                continue; // a failed tile renders the glyph; no thumbnail, no point
            }

            var source = SourceFor(slot);
            if (source is null)
            {
                continue; // source not up yet (web view still loading, camera closed)
            }

            // A null copy leaves the previous thumbnail in place rather than blanking it.
            var thumb = CopyScaled(source);
            if (thumb is null)
            {
                continue;
            }

            // The frozen copy can be assigned and rendered without further synchronisation because
            // a frozen bitmap can no longer change.
            slot.CurrentThumbnailSource = thumb;
            copied++;
        }

        sw.Stop();
        if (copied > 0)
        {
            UpdateCount += copied;
            // This is the whole tick's time, including skipped tiles, so the per-tile figure in
            // the log is an average.
            LastCopyMs = sw.Elapsed.TotalMilliseconds;
            TotalCopyMs += LastCopyMs;
            Trace.WriteLine($"[THUMB] {copied} tile(s) in {LastCopyMs:F2} ms " +
                            $"({LastCopyMs / copied:F2} ms each); " +
                            $"updates so far={UpdateCount}");
        }
    }

    /// <summary>
    /// The current frame for a tile: the device's live bitmap for a camera,
    /// the web view's snapshot for a web tile. Resolved FRESH on each tick
    /// rather than cached, so the thumbnail always follows the source
    /// assigned to the slot.
    /// </summary>
    private static BitmapSource? SourceFor(InputSlot slot)
    {
        // Any other input type falls through to null and never gets a thumbnail.
        switch (slot.Type)
        {
            case InputType.WebView:
                return slot.WebBrowserInstanceId is Guid web
                    ? CefSharpService.GetWriteableBitmap(web)
                    : null;

            case InputType.Camera:
                return slot.CameraInstanceId is Guid camera
                    ? CameraCaptureService.GetWriteableBitmap(camera)
                    : null;
        }

        return null;
    }

    /// <summary>
    /// A SCALED, FROZEN copy of the source. Scaling keeps the copy small.
    /// Copying into a new WriteableBitmap (rather than aliasing the source)
    /// is required, not cosmetic: a camera's source is overwritten on every
    /// frame, so an aliased thumbnail would BE the live canvas.
    /// </summary>
    private static BitmapSource? CopyScaled(BitmapSource src)
    {
        try
        {
            if (src.PixelWidth <= 0 || src.PixelHeight <= 0)
            {
                return null;
            }

            // Only downscaling happens: a source already 70 px tall or shorter keeps scale 1.
            // Example: 1080 px tall gives 70/1080 ≈ 0.065, so 1920x1080 becomes about 124x70.
            double scale = Math.Min(1.0, (double)ThumbnailPixelHeight / src.PixelHeight);

            // At scale 1 the source itself feeds the WriteableBitmap, which still copies it, so
            // even then no alias reaches the slot.
            BitmapSource scaled = scale >= 1.0
                ? src
                : new TransformedBitmap(src, new ScaleTransform(scale, scale));

            // WriteableBitmap copies the pixels it is constructed from — the
            // result holds its own buffer and is unaffected by the source
            // being overwritten afterwards.
            var copy = new WriteableBitmap(scaled);
            // Freezing makes the copy immutable and usable from any thread, and lets WPF skip
            // change tracking for it.
            copy.Freeze();
            return copy;
        }
        catch (Exception ex)
        {
            // Never crash the UI over a thumbnail — the tile keeps its glyph.
            Trace.WriteLine($"[THUMB] copy failed ({ex.GetType().Name}: {ex.Message}) — tile keeps its glyph");
            return null;
        }
    }

    private static void ClearAll()
    {
        if (_slots is null)
        {
            return;
        }

        foreach (var slot in _slots().Where(s => s.IsOccupied &&
            (s.Type == InputType.Camera || s.Type == InputType.WebView)))
        {
            slot.CurrentThumbnailSource = null;
        }
    }
}
