using Torsavan.Layout.Routing.Geometry;

namespace Torsavan.Layout.Routing.Model;

/// <summary>Optional folded-view lane header inside its owning empty lane.</summary>
internal sealed class SceneHeader
{
  public SceneHeader(int index, HeaderBand source, int laneIndex, ExactRect rect)
  {
    Index = index;
    Source = source;
    LaneIndex = laneIndex;
    Rect = rect;
    // The header's shape is the exact rectangle, so header checks test against the whole box.
    Shape = ConvexShape.FromRect(rect);
  }

  /// <summary>The published scene header index.</summary>
  public int Index { get; }

  /// <summary>The authored empty-lane header.</summary>
  public HeaderBand Source { get; }

  /// <summary>The owning scene lane.</summary>
  public int LaneIndex { get; }

  /// <summary>The exact published or one-pixel minimum header rectangle.</summary>
  public ExactRect Rect { get; }

  /// <summary>The exact rectangle ink used by the conservative header invariant.</summary>
  public ConvexShape Shape { get; }
}
