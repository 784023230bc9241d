namespace Torsavan.Layout.Routing;

/// <summary>A node side a port sits on; the order indexes the per-side port tables.</summary>
public enum Side
{
    Left,
    Right,
    Top,
    Bottom,
}
