using System.Collections.Immutable;
using Torsavan.Layout.Routing.Exact;
using Torsavan.Layout.Routing.Geometry;

namespace Torsavan.Layout.Routing.Model;

/// <summary>Exact vertical-flow lane geometry and deterministic group membership.</summary>
internal sealed class SceneLane
{
  public SceneLane(int index,
    RouterLane source,
    ExactRect rect,
    ExactInterval cross,
    ImmutableArray<int> memberNodes,
    ExactInterval groupCross)
  {
    Index = index;
    Source = source;
    Rect = rect;
    Cross = cross;
    MemberNodes = memberNodes;
    GroupCross = groupCross;
    // Converted even when zero, so lanes with a zero header minimum still carry an explicit exact
    // value.
    HeaderMinimum = RouterDyadic.FromFloat(source.HeaderMinimum);
  }

  /// <summary>The dense lane index.</summary>
  public int Index { get; }

  /// <summary>The original lane declaration.</summary>
  public RouterLane Source { get; }

  /// <summary>The area template identity, or the explicit empty-lane output ID.</summary>
  public string Id => Source.Id;

  /// <summary>The pool-clipped lane extent.</summary>
  public ExactRect Rect { get; }

  /// <summary>The pool-clipped cross-flow extent.</summary>
  public ExactInterval Cross { get; }

  /// <summary>The original lane's minimum header size, including its zero value.</summary>
  public RouterDyadic HeaderMinimum { get; }

  /// <summary>Original recognized-node indexes in lexical then template order.</summary>
  public ImmutableArray<int> MemberNodes { get; }

  /// <summary>Whether this declared lane has no template node members.</summary>
  public bool IsEmpty => MemberNodes.IsDefaultOrEmpty;

  /// <summary>Unclipped union/midpoint intent for ranking; false emptiness does not enlarge this.</summary>
  public ExactInterval GroupCross { get; }

  /// <summary>Midpoint of the unclipped group cross extent.</summary>
  public RouterDyadic GroupCentre => GroupCross.Centre;
}
