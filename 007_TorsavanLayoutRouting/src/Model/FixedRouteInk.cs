using System.Collections.Immutable;
using Torsavan.Layout.Routing.Geometry;

namespace Torsavan.Layout.Routing.Model;

/// <summary>Preserved fold-turn or natural-return edge segment ink and endpoint association.</summary>
internal sealed class FixedRouteInk
{
  public FixedRouteInk(int index,
    FixedRoute source,
    int fromNode,
    int toNode,
    int band,
    ImmutableArray<ExactPoint> points,
    ImmutableArray<RouteSegment> segments,
    ImmutableArray<ConvexShape> segmentInks,
    ExactRect bounds)
  {
    Index = index;
    Source = source;
    FromNode = fromNode;
    ToNode = toNode;
    Band = band;
    Points = points;
    Segments = segments;
    SegmentInks = segmentInks;
    // Segments, SegmentInks and Points are supplied together; callers index one segment's ink with
    // that segment's position.
    Bounds = bounds;
  }

  /// <summary>The preserved route template index.</summary>
  public int Index { get; }

  /// <summary>The whitelisted input fixed route.</summary>
  public FixedRoute Source { get; }

  /// <summary>The produced edge ID.</summary>
  public string EdgeId => Source.EdgeId;

  /// <summary>The source node index.</summary>
  public int FromNode { get; }

  /// <summary>The target node index.</summary>
  public int ToNode { get; }

  /// <summary>The source node's fold band, or zero for a nonfolded scene.</summary>
  public int Band { get; }

  /// <summary>Whether this preserved edge is a recognized forward fold turn.</summary>
  public bool FoldTurn => Source.FoldTurn;

  /// <summary>Whether this preserved edge is a natural return.</summary>
  public bool NaturalReturn => Source.NaturalReturn;

  /// <summary>Every exact vertex after model validation.</summary>
  public ImmutableArray<ExactPoint> Points { get; }

  /// <summary>The canonical orthogonal segment views for this fixed route's exact points.</summary>
  public ImmutableArray<RouteSegment> Segments { get; }

  /// <summary>The conservative square-cap ink for each fixed segment.</summary>
  public ImmutableArray<ConvexShape> SegmentInks { get; }

  /// <summary>Exact bounds of every fixed segment ink.</summary>
  public ExactRect Bounds { get; }
}
