using System.Collections.Generic;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Candidate;

/// <summary>The state a boundary's turn shapes (FoldUnit.TurnShapes.cs's TurnShapes) read and write: the two bands of
/// the boundary, the floor and uniform gutter they are placed under, and the composition's turn
/// routes, sides and labels.</summary>
public sealed partial class FoldUnit
{
    /// <summary>The composition: the unit, the least gutter and the turns recorded so far.</summary>
    private sealed class Composition
    {
        public FoldUnit unit;
        public Dyadic gutterMin;
        public Dictionary<EdgeId, List<(Dyadic, Dyadic)>> turnRoutes;
        public Dictionary<EdgeId, (Dyadic, Dyadic, Dyadic, Dyadic, int, Dyadic)> turnLabels;
        public Dictionary<EdgeId, (Side, Side)> turnPlaces;
    }

    /// <summary>One routing pass: the uniform gutter width, when the pass uses one.</summary>
    private sealed class RoutingPass
    {
        public Composition composition;
        public Dyadic? uniform;
    }

    /// <summary>One boundary: the raised floor for the next band's offset, when there is one.</summary>
    private sealed class Boundary
    {
        public RoutingPass pass;
        public Dyadic? floor;
    }

    private sealed partial class TurnShapes
    {
        /// <summary>The boundary's previous and next bands.</summary>
        public Placed from, to;
        public Boundary boundary;

        /// <summary>The next band's offset along the fold: the largest of the least values, at
        /// least the boundary's floor, and at least one uniform gutter past the previous band.</summary>
        internal Dyadic NextOffset(params Dyadic[] least)
        {
            var x = FoldUnit.Max(least);
            if (boundary.floor is { } floor) x = FoldUnit.Max(x, floor);
            if (boundary.pass.uniform is { } uniform) x = FoldUnit.Max(x, FoldUnit.Add(from.X1, uniform));
            return x;
        }

        /// <summary>Places the next band at (ox, oy) for the boundary's first turn edge. A later
        /// turn edge finds the band placed: one that needs the band further along raises the
        /// boundary's floor, and the boundary is routed again; one whose row does not meet the
        /// placed band is refused.</summary>
        internal bool PlaceNext(Dyadic ox, Dyadic oy, ref RaiseRequest request, ref TurnState state)
        {
            if (!state.positioned)
            {
                to.OX = ox;
                to.OY = oy;
                return true;
            }
            if (ox > to.OX)
            {
                request.raise = ox;
                return false;
            }
            if (oy != to.OY)
            {
                state.why.Add("turn " + state.edge.Id.Value + " would need band " + Inv.S(to.Index) + " placed at "
                    + oy.ToFractionString() + " along the flow, where the boundary's first turn put it at " + to.OY.ToFractionString());
                return false;
            }
            return true;
        }
    }

    /// <summary>The shared comparisons of the envelope's rank cells.</summary>
    private sealed class CellComparisons
    {
        internal static readonly CellComparisons Instance = new();

        internal int Compare(Dyadic p, Dyadic q) => p.CompareTo(q);

        internal NodeId IdOf(NodeSpec n) => n.Id;
    }
}
