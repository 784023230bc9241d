using Torsavan.Layout.Routing.Exact;
using Torsavan.Layout.Routing.Geometry;

namespace Torsavan.Layout.Routing.Model;

/// <summary>
/// Maps physical geometry into the routing plan, oriented so the requested flow runs plan-down.
/// </summary>
internal readonly struct PlanFrame
{
    public PlanFrame(FlowDirection flow)
    {
        var vertical = flow is FlowDirection.TopDown or FlowDirection.BottomUp;
        // The plan x is always the cross axis, so vertical flows keep physical X and horizontal
        // flows use physical Y.
        XAxis = vertical ? Axis.X : Axis.Y;
        YAxis = XAxis.Other();
        // For BottomUp and RightLeft the plan y is negated, so the flow always runs toward larger
        // plan y.
        YSign = flow is FlowDirection.TopDown or FlowDirection.LeftRight ? 1 : -1;
    }

    public Axis XAxis { get; }
    public Axis YAxis { get; }
    public int YSign { get; }

    public RouterDyadic X(ExactPoint point) => point.Get(XAxis);

    /// <summary>The plan y; +YSign increases the physical coordinate along the flow axis.</summary>
    public RouterDyadic Y(ExactPoint point) =>
        YSign > 0 ? point.Get(YAxis) : -point.Get(YAxis);

    public ExactInterval XExtent(ExactRect rect) =>
        new(rect.Min(XAxis), rect.Max(XAxis));

    /// <summary>
    /// Negation swaps the ends: physical y in [2, 5] under YSign -1 becomes plan [-5, -2].
    /// </summary>
    public ExactInterval YExtent(ExactRect rect) =>
        YSign > 0
            ? new ExactInterval(rect.Min(YAxis), rect.Max(YAxis))
            : new ExactInterval(-rect.Max(YAxis), -rect.Min(YAxis));

    /// <summary>The plan side a physical side appears on.</summary>
    public Side ToPlan(Side physical)
    {
        // Only the normal axis's outward sign matters; on the plan y axis it is flipped by YSign.
        var axis = physical.NormalAxis();
        var sign = physical.OutwardSign();
        // For BottomUp, the physical bottom side has outward sign +1 and maps to the plan side
        // facing -1.
        return axis == XAxis
            ? Axis.X.SideFacing(sign)
            : Axis.Y.SideFacing(sign * YSign);
    }

    /// <summary>The plan direction a physical direction corresponds to.</summary>
    public (Axis Axis, int Sign) ToPlan(Axis physicalAxis, int physicalSign) =>
        physicalAxis == XAxis
            ? (Axis.X, physicalSign)
            : (Axis.Y, physicalSign * YSign);

    /// <summary>The plan sides a TopDown band's flow-end and flow-start sides face.</summary>
    public static Side FlowEndSide(int bandSign) => Axis.Y.SideFacing(bandSign);
    /// <summary>
    /// Both take a band sign, where +1 runs plan-down.
    /// </summary>
    public static Side FlowStartSide(int bandSign) => Axis.Y.SideFacing(-bandSign);
}
