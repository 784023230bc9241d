using System.Collections.Immutable;
using Torsavan.Layout.Routing.Exact;
using Torsavan.Layout.Routing.Geometry;

namespace Torsavan.Layout.Routing.Model;

/// <summary>Validated edge topology, exact endpoint ports, roles, labels, and fold constraints.</summary>
internal sealed class SceneEdge
{
  public SceneEdge(int index,
    RouterEdge source,
    int fromNode,
    int toNode,
    int band,
    int localSign,
    bool isDecisionForward,
    bool sameRow,
    bool sameLane,
    ExactInterval? labelCrossBand,
    EffectiveReturnLanes returnLanes)
  {
    Index = index;
    Source = source;
    FromNode = fromNode;
    ToNode = toNode;
    Band = band;
    LocalSign = localSign;
    IsDecisionForward = isDecisionForward;
    SameRow = sameRow;
    SameLane = sameLane;
    LabelCrossBand = labelCrossBand;
    ReturnLanes = returnLanes;
    // Without a label both sizes stay at their default dyadic value, as Label does through its
    // default size.
    if (source.Label is { } label)
    {
      LabelWidth = RouterDyadic.FromFloat(label.Width);
      LabelHeight = RouterDyadic.FromFloat(label.Height);
    }
  }

  /// <summary>The dense edge index.</summary>
  public int Index { get; }

  /// <summary>The original edge declaration.</summary>
  public RouterEdge Source { get; }

  /// <summary>The dense edge ID used exactly in every route and label view.</summary>
  public string Id => Source.Id;

  /// <summary>The dense source-node index.</summary>
  public int FromNode { get; }

  /// <summary>The dense target-node index.</summary>
  public int ToNode { get; }

  /// <summary>The source node's dense fold-band index, or zero for a flat scene.</summary>
  public int Band { get; }

  /// <summary>The source node's forward local return sign: +1 right, -1 left.</summary>
  public int LocalSign { get; }

  /// <summary>Whether the source has proved the semantic decision-outcome role.</summary>
  public bool NaturalReturn => Source.NaturalReturn;

  /// <summary>Whether the source has proved the semantic straight role.</summary>
  public bool Straight => Source.Straight;

  /// <summary>Whether this edge is the forward tail or forward head of a fold turn.</summary>
  public bool IsDecisionForward { get; }

  /// <summary>Whether the template requires a one-segment route in this scene.</summary>
  public bool RequiresSingleSegment => Straight || IsDecisionForward || (SameRow && !NaturalReturn);

  /// <summary>Whether source and target occupy one scene lexical row.</summary>
  public bool SameRow { get; }

  /// <summary>Whether source and target occupy one scene lane.</summary>
  public bool SameLane { get; }

  /// <summary>Validated endpoint port preferences in decreasing service order.</summary>
  public ImmutableArray<PortPair> PortPairs => Source.PortPairs;

  /// <summary>Whether the edge has published label text.</summary>
  public bool HasLabel => Source.Label.HasValue;

  /// <summary>The published label size, or zero when labelless.</summary>
  public LabelSize Label => Source.Label ?? default;

  /// <summary>The label width as a finite dyadic.</summary>
  public RouterDyadic LabelWidth { get; }

  /// <summary>The label height as a finite dyadic.</summary>
  public RouterDyadic LabelHeight { get; }

  /// <summary>The effective single-segment label cross-coordinate band, when one applies.</summary>
  public ExactInterval? LabelCrossBand { get; }

  /// <summary>Whether the source supplied an explicit label source offset.</summary>
  public bool HasLabelSourceOffset => Source.LabelSourceOffset.HasValue;

  /// <summary>The source- and target-lane cross intervals as effectively demanded by this scene.</summary>
  public EffectiveReturnLanes ReturnLanes { get; }
}
