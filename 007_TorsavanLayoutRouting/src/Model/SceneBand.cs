using System.Collections.Immutable;
using Torsavan.Layout.Routing.Geometry;

namespace Torsavan.Layout.Routing.Model;

/// <summary>A fold band in logical forward direction with its exact local return sign.</summary>
internal sealed class SceneBand
{
  public SceneBand(FoldBand source, int localSign, ImmutableArray<int> nodes, ImmutableArray<int> rows)
  {
    Source = source;
    LocalSign = localSign;
    Nodes = nodes;
    Rows = rows;
  }

  /// <summary>The original logical fold band.</summary>
  public FoldBand Source { get; }

  /// <summary>The logical forward/return direction sign inherited from that fold band.</summary>
  public int Sign => Source.Sign;

  /// <summary>The effective forward/return boundary form inherited from that fold band.</summary>
  public BoundaryForm Form => Source.Form;

  /// <summary>The logical band index.</summary>
  public int Index => Source.Index;

  /// <summary>The exact local return direction: logical sign for forward bands, its opposite otherwise.</summary>
  public int LocalSign { get; }

  /// <summary>Original node indexes in lexical/identity work order.</summary>
  public ImmutableArray<int> Nodes { get; }

  /// <summary>Lexical row indexes described by this band.</summary>
  public ImmutableArray<int> Rows { get; }
}
