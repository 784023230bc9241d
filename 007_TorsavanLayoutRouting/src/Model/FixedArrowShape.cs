using System.Collections.Immutable;
using Torsavan.Layout.Routing.Geometry;

namespace Torsavan.Layout.Routing.Model;

/// <summary>Preserved analytic arrowhead triangle with permitted target edge IDs.</summary>
internal sealed class FixedArrowShape
{
  public FixedArrowShape(int index, FixedArrow source, ConvexShape triangle)
  {
    Index = index;
    Source = source;
    // The triangle is taken as given and is shared by every edge ID listed in the source arrow.
    Triangle = triangle;
  }

  /// <summary>The arrow template index.</summary>
  public int Index { get; }

  /// <summary>The whitelisted input fixed arrow.</summary>
  public FixedArrow Source { get; }

  /// <summary>The permitted target edge IDs.</summary>
  public ImmutableArray<string> EdgeIds => Source.EdgeIds;

  /// <summary>The exact analytic preserved triangle ink.</summary>
  public ConvexShape Triangle { get; }
}
