namespace Torsavan.Layout.Routing;

/// <summary>An axis-aligned direction: the X line (horizontal travel) or the Y line (vertical travel).</summary>
internal enum Axis
{
    X,
    Y,
}
