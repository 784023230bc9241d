using Torsavan.Layout.Routing.Exact;
using Torsavan.Layout.Routing.Geometry;
using Torsavan.Layout.Routing.Metering;
using System.Collections.Immutable;

namespace Torsavan.Layout.Routing.Model;

/// <summary>Deterministic identity-ordered routing scene.</summary>
internal sealed class Scene
{
  /// <summary>Initializes a scene.</summary>
  public Scene(RoutingProblem problem,
    FlowFrame frame,
    ExactRect pool,
    ImmutableArray<SceneNode> nodes,
    ImmutableArray<SceneEdge> edges,
    ImmutableArray<SceneKeepout> keepouts,
    ImmutableArray<SceneLane> lanes,
    ImmutableArray<SceneHeader> headers,
    ImmutableArray<SceneBand> bands,
    ImmutableArray<SceneRow> rows,
    ImmutableArray<FixedRouteInk> fixedRoutes,
    ImmutableArray<FixedArrowShape> fixedArrows,
    ImmutableArray<FixedLabelBox> fixedLabels,
    ImmutableArray<OccupiedPortInfo> occupiedPorts,
    ImmutableArray<int> portOccupancy)
  {
    Problem = problem;
    Frame = frame;
    // D is converted once from the problem's float so routes and remainders share one exact
    // departure length.
    D = RouterDyadic.FromFloat(problem.DepartureLength);
    Pool = pool;
    Nodes = nodes;
    Edges = edges;
    Keepouts = keepouts;
    Lanes = lanes;
    Headers = headers;
    Bands = bands;
    Rows = rows;
    FixedRoutes = fixedRoutes;
    FixedArrows = fixedArrows;
    FixedLabels = fixedLabels;
    OccupiedPorts = occupiedPorts;
    PortOccupancy = portOccupancy;
  }

  /// <summary>The analyzed structural problem.</summary>
  public RoutingProblem Problem { get; }

  /// <summary>The materialized logical flow frame.</summary>
  public FlowFrame Frame { get; }

  /// <summary>The dyadic orthogonal departure length.</summary>
  public RouterDyadic D { get; }

  /// <summary>The exact outer pool.</summary>
  public ExactRect Pool { get; }

  /// <summary>Identity-ordered node scene.</summary>
  public ImmutableArray<SceneNode> Nodes { get; }

  /// <summary>Identity-ordered edge scene.</summary>
  public ImmutableArray<SceneEdge> Edges { get; }

  /// <summary>Identity-ordered nonempty keepout scene.</summary>
  public ImmutableArray<SceneKeepout> Keepouts { get; }

  /// <summary>Source-order lane scene.</summary>
  public ImmutableArray<SceneLane> Lanes { get; }

  /// <summary>Folded-only semantic header scene.</summary>
  public ImmutableArray<SceneHeader> Headers { get; }

  /// <summary>Source-order local fold bands.</summary>
  public ImmutableArray<SceneBand> Bands { get; }

  /// <summary>Source-order lexical rows.</summary>
  public ImmutableArray<SceneRow> Rows { get; }

  /// <summary>Edge-id-ordered preserved cross-lane fixed routes.</summary>
  public ImmutableArray<FixedRouteInk> FixedRoutes { get; }

  /// <summary>Preserved arrowhead triangles in template order.</summary>
  public ImmutableArray<FixedArrowShape> FixedArrows { get; }

  /// <summary>Preserved label boxes in template order.</summary>
  public ImmutableArray<FixedLabelBox> FixedLabels { get; }

  /// <summary>Reported occupied ports in node order.</summary>
  public ImmutableArray<OccupiedPortInfo> OccupiedPorts { get; }

  /// <summary>Whether the effective boundary forms create finite bands.</summary>
  public bool IsFolded => Bands.Length > 1;

  /// <summary>Whether unfolded lanes are active.</summary>
  public bool IsUnfoldedLaned => !IsFolded && Lanes.Length > 0;

  /// <summary>Routed port occupancy flags indexed by node and side.</summary>
  public ImmutableArray<int> PortOccupancy { get; }

  /// <summary>Whether the given node side has a reported occupant.</summary>
  public bool IsPortOccupied(int nodeIndex, Side side) =>
    PortOccupancy[nodeIndex * 4 + side.Index()] >= 0;

  /// <summary>Returns the index of the identity-ordered scene node with the given ID, or -1 when absent.</summary>
  public int FindNode(MeterGate gate, string id)
  {
    gate.Charge(WorkUnits.BinarySearch(Nodes.Length, WorkUnits.StringCompare(id.Length, id.Length)));
    int low = 0;
    int high = Nodes.Length - 1;
    while (low <= high)
    {
      // Written as low plus half the gap so the midpoint cannot overflow for large arrays.
      int middle = low + ((high - low) / 2);
      int comparison = string.CompareOrdinal(Nodes[middle].Id, id);
      if (comparison == 0)
      {
        return middle;
      }

      if (comparison < 0)
      {
        low = middle + 1;
      }
      else
      {
        high = middle - 1;
      }
    }

    return -1;
  }

  /// <summary>Returns the index of the identity-ordered scene edge with the given ID, or -1 when absent.</summary>
  public int FindEdge(MeterGate gate, string id)
  {
    gate.Charge(WorkUnits.BinarySearch(Edges.Length, WorkUnits.StringCompare(id.Length, id.Length)));
    int low = 0;
    int high = Edges.Length - 1;
    while (low <= high)
    {
      int middle = low + ((high - low) / 2);
      int comparison = string.CompareOrdinal(Edges[middle].Id, id);
      if (comparison == 0)
      {
        return middle;
      }

      if (comparison < 0)
      {
        low = middle + 1;
      }
      else
      {
        high = middle - 1;
      }
    }

    return -1;
  }
}
