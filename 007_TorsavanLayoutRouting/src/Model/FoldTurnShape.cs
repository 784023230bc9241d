using System.Collections.Immutable;
using Torsavan.Layout.Routing.Exact;
using Torsavan.Layout.Routing.Geometry;

namespace Torsavan.Layout.Routing.Model;

/// <summary>
/// Shape validation for concatenated fold turns: whether a fold joint is a turn of an allowed
/// kind, judged on exact plan geometry.
/// </summary>
internal static class FoldTurnShape
{
    /// <summary>Six units per typographic point.</summary>
    public const long UnitsPerPoint = 6;

    /// <summary>
    /// Classifies how a two- or four-point fold turn joins its sides, where band signs are the
    /// exit sign at the start and entry sign at the destination and the flow is top-down.
    /// </summary>
    public static FoldTurnKind Classify(
        PlanFrame plan, ImmutableArray<ExactPoint> points, Side fromSide, Side toSide,
        int exitSign, int entrySign, BoundaryForm form)
    {
        // Only a single straight join or a three-leg turn is accepted; other point counts are
        // invalid.
        if (points.IsDefault || points.Length is not 2 and not 4)
            return FoldTurnKind.Invalid;

        var from = plan.ToPlan(fromSide);
        var to = plan.ToPlan(toSide);
        var segments = points.Length - 1;
        // Three slots cover the most legs, which is the four-point case.
        Span<(Axis Axis, int Sign)> directions = stackalloc (Axis, int)[3];
        // Every leg must be axis-parallel and non-empty, otherwise the whole turn is rejected.
        for (var index = 0; index < segments; index++)
            if (!TryDirection(plan, points[index], points[index + 1], out directions[index]))
                return FoldTurnKind.Invalid;

        // The plain leg runs plan-right; a straight join must leave the right side and enter the
        // left.
        var plain = (X: Axis.X, S: 1);
        if (segments == 1)
            return directions[0] == plain && from == Side.Right && to == Side.Left
                ? FoldTurnKind.StraightJoin
                : FoldTurnKind.Invalid;

        // Serpentine accepts the end-around, which runs past the flow end, and a gutter turn
        // whose middle leg runs with the entry sign.
        if (form == BoundaryForm.Serpentine)
        {
            // End-around: exits along the flow, crosses plan-right, and comes back with the entry
            // sign, leaving the flow-end side and entering the flow-start side.
            if (directions[0] == (Axis.Y, exitSign) && directions[1] == plain
                && directions[2] == (Axis.Y, entrySign)
                && from == PlanFrame.FlowEndSide(exitSign) && to == PlanFrame.FlowStartSide(entrySign))
                return FoldTurnKind.EndAround;
            if (IsGutter(directions, from, to) && directions[1].Sign == entrySign)
                return FoldTurnKind.Gutter;
            return FoldTurnKind.Invalid;
        }

        // Newspaper folds accept a gutter turn whose middle leg may run either way along y.
        return form == BoundaryForm.Newspaper && IsGutter(directions, from, to)
            ? FoldTurnKind.Gutter
            : FoldTurnKind.Invalid;
    }

    /// <summary>
    /// A gutter runs right, along y, then right again, from the right side to the left side.
    /// </summary>
    private static bool IsGutter(Span<(Axis Axis, int Sign)> dirs, Side from, Side to) =>
        dirs[0] == (Axis.X, 1) && dirs[1].Axis == Axis.Y && dirs[2] == (Axis.X, 1)
        && from == Side.Right && to == Side.Left;

    private static bool TryDirection(PlanFrame plan, ExactPoint a, ExactPoint b, out (Axis Axis, int Sign) direction)
    {
        var dx = plan.X(b) - plan.X(a);
        var dy = plan.Y(b) - plan.Y(a);
        // Both zero means a repeated point; both nonzero means a diagonal; neither gives one axis.
        if (dx.IsZero == dy.IsZero)
        {
            direction = default;
            return false;
        }
        direction = dx.IsZero ? (Axis.Y, dy.Sign) : (Axis.X, dx.Sign);
        return true;
    }
}
