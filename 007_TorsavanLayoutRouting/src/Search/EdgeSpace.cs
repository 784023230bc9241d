using System.Collections.Immutable;
using Torsavan.Layout.Routing.Geometry;

namespace Torsavan.Layout.Routing.Search;

/// <summary>
/// Sparse edge/label space. Tracks are perpendicular axis coordinates where geometry can
/// change. Label starts are centerline coordinates along the run where a bend can be placed
/// or a source tangent can end. Backfill, per-edge candidates, and simplification happen
/// elsewhere.
/// </summary>
internal sealed class EdgeSpace
{
    /// <summary>
    /// Called at most once per axis unless it returns a default array.
    /// </summary>
    private readonly Func<Axis, ImmutableArray<float>> _labelStartsFactory;
    private ImmutableArray<float> _labelStartsX;
    private ImmutableArray<float> _labelStartsY;

    public EdgeSpace(
        ImmutableArray<float> xTracks,
        ImmutableArray<float> yTracks,
        Func<Axis, ImmutableArray<float>> labelStartsFactory)
    {
        ArgumentNullException.ThrowIfNull(labelStartsFactory);
        XTracks = xTracks;
        YTracks = yTracks;
        _labelStartsFactory = labelStartsFactory;
    }

    public ImmutableArray<float> XTracks { get; }
    public ImmutableArray<float> YTracks { get; }

    /// <summary>
    /// Any axis other than X yields the Y tracks.
    /// </summary>
    public ImmutableArray<float> Tracks(Axis trackAxis)
        => trackAxis == Axis.X ? XTracks : YTracks;

    public ImmutableArray<float> LabelStarts(Axis alongAxis)
    {
        if (alongAxis == Axis.X)
        {
            // A default array marks an axis as not yet built, so a factory that returns default is
            // called again on every request, while any other result is cached for the object's
            // lifetime.
            if (_labelStartsX.IsDefault)
                _labelStartsX = _labelStartsFactory(Axis.X);
            return _labelStartsX;
        }

        if (_labelStartsY.IsDefault)
            _labelStartsY = _labelStartsFactory(Axis.Y);
        return _labelStartsY;
    }

    /// <summary>
    /// Both label-start tables are already built, so the factory only picks one of them by axis.
    /// </summary>
    public static EdgeSpace FromTables(
        ImmutableArray<float> xTracks,
        ImmutableArray<float> yTracks,
        ImmutableArray<float> labelStartsX,
        ImmutableArray<float> labelStartsY)
        => new(xTracks, yTracks, axis => axis == Axis.X ? labelStartsX : labelStartsY);
}
