namespace Torsavan.Layout.Routing;

/// <summary>The node kinds a <see cref="RouterNode.Kind"/> carries (1, 2 and 3; 2 is drawn as a diamond).</summary>
internal static class NodeKind
{
    public const int Decision = 2;
}
