using System.Diagnostics;
using Serilog;

namespace Torsavan.Product.Core.Connectors;

/// <summary>
/// Times the anchor-dot overlay's shows and hides (Stopwatch ticks) and logs a summary of the
/// phases every <see cref="SummaryEvery"/> shows, so a slow phase shows up in the log.
/// </summary>
public sealed class AnchorDotOverlayPerfTracker
{
    public const int SummaryEvery = 100;

    /// <summary>
    /// One show: total, then its phases: state, spec brushes, highlight, window show, placement,
    /// paint and z-order. A show that took the fast path has only a total.
    /// </summary>
    public readonly record struct ShowSample(long Total, long State, long SpecBrushes, long Highlight, long WindowShow, long Placement, long PaintAndZOrder);

    private readonly long[] _sums = new long[7];
    private long _maxTotal;
    private int _shows;
    private int _hides;
    private long _hideSum;

    public void Record(ref ShowSample sample)
    {
        _sums[0] += sample.Total;
        _sums[1] += sample.State;
        _sums[2] += sample.SpecBrushes;
        _sums[3] += sample.Highlight;
        _sums[4] += sample.WindowShow;
        _sums[5] += sample.Placement;
        _sums[6] += sample.PaintAndZOrder;
        _maxTotal = Math.Max(_maxTotal, sample.Total);
        if (++_shows % SummaryEvery == 0)
            LogSummary();
    }

    public void RecordHide(long ticks)
    {
        _hides++;
        _hideSum += ticks;
    }

    private void LogSummary()
    {
        double Ms(long ticks) => ticks * 1000.0 / Stopwatch.Frequency / _shows;
        Log.Debug("[AnchorDotPerf] {Shows} shows: avg {Total:F2}ms (state {State:F2}, spec {Spec:F2}, highlight {Highlight:F2}, show {Show:F2}, place {Place:F2}, paint {Paint:F2}) max {Max:F2}ms; {Hides} hides avg {Hide:F2}ms",
            _shows, Ms(_sums[0]), Ms(_sums[1]), Ms(_sums[2]), Ms(_sums[3]), Ms(_sums[4]), Ms(_sums[5]), Ms(_sums[6]),
            _maxTotal * 1000.0 / Stopwatch.Frequency, _hides,
            _hides == 0 ? 0 : _hideSum * 1000.0 / Stopwatch.Frequency / _hides);
    }
}
