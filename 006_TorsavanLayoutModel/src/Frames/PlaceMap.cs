/*
 * Translates sides between three vocabularies: NativePlace, PhysicalPlace (NativePlace after
 * Flips) and Side in the Plan frame of a FrameMap. Each public method first rejects an undeclared
 * enum argument through Enum.IsDefined and names the parameter. Only then does it call the private
 * switch helpers. Combined conversions chain NativeToPhysical into PhysicalToPlan, or
 * PlanToPhysical into PhysicalToNative. Outward returns the unit vector that points away from a
 * side, in Slide or Plan coordinates.
 */
using System.Diagnostics;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Model.Frames;

public static class PlaceMap
{
    /// <summary>
    /// Example: NativePlace.Left with FlipH set gives PhysicalPlace.Right; FlipV alone leaves it
    /// Left.
    /// </summary>
    public static ModelOutcome<PhysicalPlace> ToPhysical(NativePlace native, Flips flips)
    {
        if (!Enum.IsDefined(native))
            return ModelOutcome<PhysicalPlace>.Reject(ModelRejection.UnknownEnumValue, field: nameof(native));

        return ModelOutcome<PhysicalPlace>.Accept(NativeToPhysical(native, flips));
    }

    public static ModelOutcome<NativePlace> ToNative(PhysicalPlace physical, Flips flips)
    {
        if (!Enum.IsDefined(physical))
            return ModelOutcome<NativePlace>.Reject(ModelRejection.UnknownEnumValue, field: nameof(physical));

        return ModelOutcome<NativePlace>.Accept(PhysicalToNative(physical, flips));
    }

    /// <summary>
    /// Example: under LeftRight, physical Top becomes plan Left and physical Left becomes plan Top.
    /// </summary>
    public static ModelOutcome<Side> ToPlan(FrameMap map, PhysicalPlace physical)
    {
        if (!Enum.IsDefined(physical))
            return ModelOutcome<Side>.Reject(ModelRejection.UnknownEnumValue, field: nameof(physical));

        return ModelOutcome<Side>.Accept(PhysicalToPlan(map.Direction, physical));
    }

    public static ModelOutcome<PhysicalPlace> ToPhysical(FrameMap map, Side side)
    {
        if (!Enum.IsDefined(side))
            return ModelOutcome<PhysicalPlace>.Reject(ModelRejection.UnknownEnumValue, field: nameof(side));

        return ModelOutcome<PhysicalPlace>.Accept(PlanToPhysical(map.Direction, side));
    }

    /// <summary>
    /// Validating native once is enough, because NativeToPhysical returns only declared
    /// PhysicalPlace members. Example: RightLeft, native Left and FlipH give physical Right, then
    /// plan Top.
    /// </summary>
    public static ModelOutcome<Side> ToPlan(FrameMap map, NativePlace native, Flips flips)
    {
        if (!Enum.IsDefined(native))
            return ModelOutcome<Side>.Reject(ModelRejection.UnknownEnumValue, field: nameof(native));

        var physical = NativeToPhysical(native, flips);
        return ModelOutcome<Side>.Accept(PhysicalToPlan(map.Direction, physical));
    }

    /// <summary>
    /// Reverse chain: RightLeft plan Top gives physical Right, and with FlipH set that becomes
    /// native Left.
    /// </summary>
    public static ModelOutcome<NativePlace> ToNative(FrameMap map, Side side, Flips flips)
    {
        if (!Enum.IsDefined(side))
            return ModelOutcome<NativePlace>.Reject(ModelRejection.UnknownEnumValue, field: nameof(side));

        var physical = PlanToPhysical(map.Direction, side);
        return ModelOutcome<NativePlace>.Accept(PhysicalToNative(physical, flips));
    }

    /// <summary>
    /// The cast relies on PhysicalPlace ordinals 0 to 3 being Left, Right, Top, Bottom, the order
    /// Unit expects; reordering the enum would change every vector.
    /// </summary>
    public static ModelOutcome<Vec<Slide>> Outward(PhysicalPlace physical)
    {
        if (!Enum.IsDefined(physical))
            return ModelOutcome<Vec<Slide>>.Reject(ModelRejection.UnknownEnumValue, field: nameof(physical));

        return ModelOutcome<Vec<Slide>>.Accept(Unit<Slide>((int)physical));
    }

    public static ModelOutcome<Vec<Plan>> Outward(Side side)
    {
        if (!Enum.IsDefined(side))
            return ModelOutcome<Vec<Plan>>.Reject(ModelRejection.UnknownEnumValue, field: nameof(side));

        return ModelOutcome<Vec<Plan>>.Accept(Unit<Plan>((int)side));
    }

    /// <summary>
    /// Negates X under FlipH and Y under FlipV, which gives the outward vector of the physical
    /// side: native Left (-1, 0) with FlipH becomes (1, 0), the unit of physical Right.
    /// </summary>
    public static ModelOutcome<Vec<Slide>> Outward(NativePlace native, Flips flips)
    {
        if (!Enum.IsDefined(native))
            return ModelOutcome<Vec<Slide>>.Reject(ModelRejection.UnknownEnumValue, field: nameof(native));

        var unit = Unit<Slide>((int)native);
        return ModelOutcome<Vec<Slide>>.Accept(
            new Vec<Slide>(flips.FlipH ? -unit.X : unit.X, flips.FlipV ? -unit.Y : unit.Y));
    }

    // The four members share one unit alphabet: the ordinal of Left / Right / Top / Bottom.
    private static Vec<TFrame> Unit<TFrame>(int leftRightTopBottom) where TFrame : Frame =>
        leftRightTopBottom switch
        {
            // Y grows toward Bottom, so Top is (0, -1) and Bottom is (0, 1) in both frames.
            0 => new Vec<TFrame>(Dyadic.FromInteger(-1), Dyadic.Zero),
            1 => new Vec<TFrame>(Dyadic.One, Dyadic.Zero),
            2 => new Vec<TFrame>(Dyadic.Zero, Dyadic.FromInteger(-1)),
            3 => new Vec<TFrame>(Dyadic.Zero, Dyadic.One),
            _ => throw new UnreachableException("Callers pass only declared members.")
        };

    // A horizontal flip exchanges Left and Right; a vertical flip exchanges Top and Bottom.
    private static PhysicalPlace NativeToPhysical(NativePlace native, Flips flips) => native switch
    {
        NativePlace.Left => flips.FlipH ? PhysicalPlace.Right : PhysicalPlace.Left,
        NativePlace.Right => flips.FlipH ? PhysicalPlace.Left : PhysicalPlace.Right,
        NativePlace.Top => flips.FlipV ? PhysicalPlace.Bottom : PhysicalPlace.Top,
        NativePlace.Bottom => flips.FlipV ? PhysicalPlace.Top : PhysicalPlace.Bottom,
        _ => throw new UnreachableException("Callers pass only declared members.")
    };

    /// <summary>
    /// Each flip swaps a pair, so applying this after NativeToPhysical with the same Flips returns
    /// the original place.
    /// </summary>
    private static NativePlace PhysicalToNative(PhysicalPlace physical, Flips flips) => physical switch
    {
        PhysicalPlace.Left => flips.FlipH ? NativePlace.Right : NativePlace.Left,
        PhysicalPlace.Right => flips.FlipH ? NativePlace.Left : NativePlace.Right,
        PhysicalPlace.Top => flips.FlipV ? NativePlace.Bottom : NativePlace.Top,
        PhysicalPlace.Bottom => flips.FlipV ? NativePlace.Top : NativePlace.Bottom,
        _ => throw new UnreachableException("Callers pass only declared members.")
    };

    /// <summary>
    /// Agrees with FrameMap.ToPlan applied to outward vectors: under RightLeft, physical Left has
    /// slide unit (-1, 0), Forward gives (0, 1), and that is plan Bottom.
    /// </summary>
    private static Side PhysicalToPlan(FlowDirection direction, PhysicalPlace physical) => (direction, physical) switch
    {
        (FlowDirection.TopDown, PhysicalPlace.Left) => Side.Left,
        (FlowDirection.TopDown, PhysicalPlace.Right) => Side.Right,
        (FlowDirection.TopDown, PhysicalPlace.Top) => Side.Top,
        (FlowDirection.TopDown, PhysicalPlace.Bottom) => Side.Bottom,

        (FlowDirection.LeftRight, PhysicalPlace.Left) => Side.Top,
        (FlowDirection.LeftRight, PhysicalPlace.Right) => Side.Bottom,
        (FlowDirection.LeftRight, PhysicalPlace.Top) => Side.Left,
        (FlowDirection.LeftRight, PhysicalPlace.Bottom) => Side.Right,

        (FlowDirection.BottomUp, PhysicalPlace.Left) => Side.Left,
        (FlowDirection.BottomUp, PhysicalPlace.Right) => Side.Right,
        (FlowDirection.BottomUp, PhysicalPlace.Top) => Side.Bottom,
        (FlowDirection.BottomUp, PhysicalPlace.Bottom) => Side.Top,

        (FlowDirection.RightLeft, PhysicalPlace.Left) => Side.Bottom,
        (FlowDirection.RightLeft, PhysicalPlace.Right) => Side.Top,
        (FlowDirection.RightLeft, PhysicalPlace.Top) => Side.Left,
        (FlowDirection.RightLeft, PhysicalPlace.Bottom) => Side.Right,

        _ => throw new UnreachableException("Callers pass only declared members.")
    };

    /// <summary>
    /// Inverts PhysicalToPlan entry by entry: under RightLeft, plan Top maps to physical Right
    /// because PhysicalToPlan maps Right to Top.
    /// </summary>
    private static PhysicalPlace PlanToPhysical(FlowDirection direction, Side side) => (direction, side) switch
    {
        (FlowDirection.TopDown, Side.Left) => PhysicalPlace.Left,
        (FlowDirection.TopDown, Side.Right) => PhysicalPlace.Right,
        (FlowDirection.TopDown, Side.Top) => PhysicalPlace.Top,
        (FlowDirection.TopDown, Side.Bottom) => PhysicalPlace.Bottom,

        (FlowDirection.LeftRight, Side.Left) => PhysicalPlace.Top,
        (FlowDirection.LeftRight, Side.Right) => PhysicalPlace.Bottom,
        (FlowDirection.LeftRight, Side.Top) => PhysicalPlace.Left,
        (FlowDirection.LeftRight, Side.Bottom) => PhysicalPlace.Right,

        (FlowDirection.BottomUp, Side.Left) => PhysicalPlace.Left,
        (FlowDirection.BottomUp, Side.Right) => PhysicalPlace.Right,
        (FlowDirection.BottomUp, Side.Top) => PhysicalPlace.Bottom,
        (FlowDirection.BottomUp, Side.Bottom) => PhysicalPlace.Top,

        (FlowDirection.RightLeft, Side.Left) => PhysicalPlace.Top,
        (FlowDirection.RightLeft, Side.Right) => PhysicalPlace.Bottom,
        (FlowDirection.RightLeft, Side.Top) => PhysicalPlace.Right,
        (FlowDirection.RightLeft, Side.Bottom) => PhysicalPlace.Left,

        _ => throw new UnreachableException("Callers pass only declared members.")
    };
}
