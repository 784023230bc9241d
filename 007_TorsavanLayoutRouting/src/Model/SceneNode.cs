using System.Collections.Immutable;
using Torsavan.Layout.Routing.Geometry;

namespace Torsavan.Layout.Routing.Model;

/// <summary>Exact node geometry, outline, and side ports.</summary>
internal sealed class SceneNode
{
  public SceneNode(int index,
    RouterNode source,
    int laneIndex,
    int rowIndex,
    ExactRect rect,
    ConvexShape outline,
    ImmutableArray<ExactPoint> ports)
  {
    Index = index;
    Source = source;
    LaneIndex = laneIndex;
    RowIndex = rowIndex;
    Rect = rect;
    Outline = outline;
    // The box ink is built once here from the rectangle; Outline is supplied separately and can
    // differ from it.
    BoxShape = ConvexShape.FromRect(rect);
    Ports = ports;
  }

  /// <summary>The dense node index.</summary>
  public int Index { get; }

  /// <summary>The original node declaration.</summary>
  public RouterNode Source { get; }

  /// <summary>The node ID.</summary>
  public string Id => Source.Id;

  /// <summary>The node kind.</summary>
  public int Kind => Source.Kind;

  /// <summary>The node's fold band.</summary>
  public int Band => Source.Band;

  /// <summary>The owning scene lane index.</summary>
  public int LaneIndex { get; }

  /// <summary>The owning scene row index.</summary>
  public int RowIndex { get; }

  /// <summary>The exact node box.</summary>
  public ExactRect Rect { get; }

  /// <summary>The exact node outline ink.</summary>
  public ConvexShape Outline { get; }

  /// <summary>The exact rectangle ink of the node box.</summary>
  public ConvexShape BoxShape { get; }

  /// <summary>The exact port for each side.</summary>
  public ImmutableArray<ExactPoint> Ports { get; }

  /// <summary>Returns the exact port on the given side.</summary>
  public ExactPoint Port(Side side) => Ports[side.Index()];

  /// <summary>Returns the published port on the given side.</summary>
  public Point PublishedPort(Side side) => side switch
  {
    Side.Left => Source.Left,
    Side.Right => Source.Right,
    Side.Top => Source.Top,
    _ => Source.Bottom,
  };
}
