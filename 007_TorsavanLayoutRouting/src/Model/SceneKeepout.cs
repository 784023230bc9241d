using Torsavan.Layout.Routing.Geometry;

namespace Torsavan.Layout.Routing.Model;

/// <summary>Nonempty curated keepout or presentational-box rectangle.</summary>
internal sealed class SceneKeepout
{
  public SceneKeepout(int index, Keepout source, ExactRect rect)
  {
    Index = index;
    Source = source;
    // The rectangle is supplied by the caller and is not checked for emptiness here.
    Rect = rect;
  }

  /// <summary>The published scene keepout index.</summary>
  public int Index { get; }

  /// <summary>The original admitted keepout or box.</summary>
  public Keepout Source { get; }

  /// <summary>The dense keepout ID used by diagnostics.</summary>
  public string Id => Source.Id;

  /// <summary>The exact owned rectangle.</summary>
  public ExactRect Rect { get; }
}
