using Torsavan.Layout.Routing.Geometry;

namespace Torsavan.Layout.Routing.Model;

/// <summary>Band-local flow/cross vocabulary over the signed routing plan.</summary>
internal sealed class FlowFrame
{
    public FlowFrame(FlowDirection flow)
    {
        Flow = flow;
        // Vertical flows run along Y; horizontal flows run along X.
        var vertical = flow is FlowDirection.TopDown or FlowDirection.BottomUp;
        FlowAxis = vertical ? Axis.Y : Axis.X;
        CrossAxis = FlowAxis.Other();
        // Positive when the flow runs toward increasing coordinates, such as top-down toward
        // larger y.
        RequestSign = flow is FlowDirection.TopDown or FlowDirection.LeftRight ? 1 : -1;
    }

    public FlowDirection Flow { get; }
    public Axis FlowAxis { get; }
    public Axis CrossAxis { get; }

    /// <summary>+1 for TopDown/LeftRight, -1 for BottomUp/RightLeft.</summary>
    public int RequestSign { get; }

    /// <summary>The band-local sign along the flow: the request's sign times the band's.</summary>
    public int LocalSign(int bandSign) => RequestSign * bandSign;

    /// <summary>The side that faces the flow end for the given local sign.</summary>
    public Side FlowEndSide(int localSign) => FlowAxis.SideFacing(localSign);

    /// <summary>The side that faces back toward the flow start for the given local sign.</summary>
    public Side FlowStartSide(int localSign) => FlowAxis.SideFacing(-localSign);
}
