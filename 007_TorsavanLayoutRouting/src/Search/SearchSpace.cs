using System.Collections.Immutable;
using Torsavan.Layout.Routing.Geometry;
using Torsavan.Layout.Routing.Metering;

namespace Torsavan.Layout.Routing.Search;

/// <summary>
/// The finite base track tables for one scene, plus a lazily built per-edge state.
/// </summary>
internal sealed class SearchSpace
{
    private readonly Func<int, EdgeSpace> _edgeFactory;
    private readonly EdgeSpace?[] _edges;

    /// <summary>Creates the finite base track tables; <paramref name="edgeFactory"/> builds an edge's state on demand.</summary>
    public SearchSpace(
        ImmutableArray<float> baseXEvents,
        ImmutableArray<float> baseYEvents,
        int edgeCount,
        Func<int, EdgeSpace> edgeFactory)
    {
        ArgumentNullException.ThrowIfNull(edgeFactory);
        BaseXEvents = baseXEvents;
        BaseYEvents = baseYEvents;
        _edgeFactory = edgeFactory;
        _edges = new EdgeSpace?[edgeCount];
    }

    public ImmutableArray<float> BaseXEvents { get; }

    public ImmutableArray<float> BaseYEvents { get; }

    public int EdgeCount => _edges.Length;

    public SearchDiagnostics Diagnostics { get; } = new();

    /// <summary>Returns the finite base-track table for one axis.</summary>
    public ImmutableArray<float> BaseEvents(Axis axis) => axis == Axis.X ? BaseXEvents : BaseYEvents;

    /// <summary>Returns the lazily built state for one edge.</summary>
    public EdgeSpace ForEdge(int edgeIndex) => _edges[edgeIndex] ??= _edgeFactory(edgeIndex);

    /// <summary>Assembles a space from precomputed finite tables.</summary>
    public static SearchSpace FromTables(
        ImmutableArray<float> xTracks,
        ImmutableArray<float> yTracks,
        int edgeCount,
        ImmutableArray<ImmutableArray<float>> labelStartsX,
        ImmutableArray<ImmutableArray<float>> labelStartsY) =>
        new(xTracks, yTracks, edgeCount, i => EdgeSpace.FromTables(
            xTracks,
            yTracks,
            i < labelStartsX.Length ? labelStartsX[i] : [],
            i < labelStartsY.Length ? labelStartsY[i] : []));
}
