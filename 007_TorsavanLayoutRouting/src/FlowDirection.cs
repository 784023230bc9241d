namespace Torsavan.Layout.Routing;

/// <summary>The direction the chart flows in.</summary>
public enum FlowDirection
{
    TopDown,
    BottomUp,
    LeftRight,
    RightLeft,
}
