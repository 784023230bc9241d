using System.Collections.Immutable;
using Torsavan.Layout.Routing.Geometry;

namespace Torsavan.Layout.Routing.Model;

/// <summary>A maximal lexical row containing nodes with equal flow positions or intervals.</summary>
internal sealed class SceneRow
{
  public SceneRow(int index, int band, int ordinalInBand, ImmutableArray<int> nodes, ExactInterval nodeFlowExtent)
  {
    Index = index;
    Band = band;
    OrdinalInBand = ordinalInBand;
    Nodes = nodes;
    // The flow extent is the union of unclipped node extents, so it can reach beyond lane or pool
    // clipping.
    NodeFlowExtent = nodeFlowExtent;
  }

  /// <summary>The scene row index retained in row identity.</summary>
  public int Index { get; }

  /// <summary>The dense scene fold-band index.</summary>
  public int Band { get; }

  /// <summary>The lexical row index within its band.</summary>
  public int OrdinalInBand { get; }

  /// <summary>Node indexes in lexical position, then template declaration order.</summary>
  public ImmutableArray<int> Nodes { get; }

  /// <summary>Exact union of the unclipped node flow extents in this row.</summary>
  public ExactInterval NodeFlowExtent { get; }
}
