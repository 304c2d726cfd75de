using System.ComponentModel;
using System.Windows;

namespace DralaFen.App.Views;

// Single source of truth for the pad tile's row heights. A pad tile = header
// + thumb + controls + slide thumbnail + a transparent gap.
public sealed class TileBands : INotifyPropertyChanged
{
    // The pad tile in full, when there's room.
    public const double RowFull = 148d;
    public const double TileFull = 142d;
    public const double HeaderFull = 26d;
    public const double ThumbFull = 70d;
    public const double ControlsFull = 24d;

    // The slide thumbnail band and the transparent space under it.
    public const double SlideFull = 20d;
    public const double SlideGapFull = 2d;

    private double _rowH = RowFull, _tileH = TileFull;
    private double _headerH = HeaderFull, _thumbH = ThumbFull, _controlsH = ControlsFull;
    private double _slideH = SlideFull, _slideGapH = SlideGapFull;

    public double RowH => _rowH;

    // The sum of the tile's bands.
    public double TileH => _tileH;
    public double HeaderH => _headerH;
    public double ThumbH => _thumbH;
    public double ControlsH => _controlsH;
    public double SlideH => _slideH;
    public double SlideGapH => _slideGapH;
    public Thickness SlideGap => new(0, 0, 0, _slideGapH);

    // Returns true when anything changed, so the caller can tell if a pass is
    // needed.
    public bool Set(double rowH, double headerH, double thumbH, double controlsH,
        double slideH, double slideGapH)
    {
        var changed = false;
        // The |= keeps every Assign call running, so each changed band raises its event even after
        // an earlier one has already changed.
        changed |= Assign(ref _headerH, headerH, nameof(HeaderH));
        changed |= Assign(ref _thumbH, thumbH, nameof(ThumbH));
        changed |= Assign(ref _controlsH, controlsH, nameof(ControlsH));
        changed |= Assign(ref _slideH, slideH, nameof(SlideH));
        // SlideGap is a Thickness built from _slideGapH, so it needs its own notification whenever
        // the gap changes.
        if (Assign(ref _slideGapH, slideGapH, nameof(SlideGapH)))
        {
            changed = true;
            Raise(nameof(SlideGap));
        }
        // TileH is always derived from the five band arguments, never passed in, so it stays their
        // sum. At full size that is 26 + 70 + 24 + 20 + 2 = 142, matching TileFull.
        changed |= Assign(ref _tileH, headerH + thumbH + controlsH + slideH + slideGapH, nameof(TileH));
        changed |= Assign(ref _rowH, rowH, nameof(RowH));
        return changed;
    }

    private bool Assign(ref double field, double value, string name)
    {
        // Differences under 0.01 count as unchanged, so tiny layout jitter raises no event and
        // doesn't report a change.
        if (System.Math.Abs(field - value) < 0.01) return false;
        field = value;
        Raise(name);
        return true;
    }

    private void Raise(string name) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    public event PropertyChangedEventHandler? PropertyChanged;
}
