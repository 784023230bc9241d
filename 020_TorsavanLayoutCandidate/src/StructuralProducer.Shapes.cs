using System.Collections.Generic;
using System.Linq;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Candidate;

public static partial class StructuralProducer
{
    /// <summary>How far a same-lane return's column steps past its clearance.</summary>
    private static readonly Dyadic CorridorDip = Dyadic.FromInteger(1);

    private sealed partial class Run
    {
        /// <summary>The comb's arms step out on its left: the sign of their runs.</summary>
        private const int BusStep = -1;

        /// <summary>Entering or leaving on the Right travels +1; every other side -1.</summary>
        private static int SideSign(Side side) => side == Side.Right ? 1 : -1;

        /// <summary>How many flow levels an edge spans: its nearest targets and sources come first.</summary>
        private int Order(EdgePlan p) => _depth.GetValueOrDefault(p.Spec.To) - _depth.GetValueOrDefault(p.Spec.From);

        /// <summary>
        /// A decision's branch in its fork pass: one in the decision's own lane stays open (Right)
        /// for the in-lane rules that read it (under /4, a merge or a fan-in offer); any other is
        /// drawn now, straight or bent as the places allow.
        /// </summary>
        private void DownRightWrap(EdgePlan p)
        {
            if (!p.Assigned && LaneOf(p.Spec.From) == LaneOf(p.Spec.To) && (_fanInOffer != null || Merged || _v4)) p.Shape = Shape.Right;
            else Straight(p);
        }

        /// <summary>
        /// Any other entry: on a licensed bend's <paramref name="bend"/> side into the target's
        /// top, else straight or bent as the places allow; an edge already placed stays.
        /// </summary>
        private void UpRightWrap(EdgePlan p, Side? bend = null)
        {
            if (p.Assigned) return;
            if (bend is { } side) Set(p, Shape.SideDown, side, Side.Top, SideSign(side));
            else Straight(p);
        }

        /// <summary>
        /// A ladder's second branch leaves the decision's <paramref name="side"/> across into its
        /// target (in the decision's lane, the region's column link); into another lane it drops
        /// onto the target's Top when the target's facing side is not free.
        /// </summary>
        private void LadderBranch(EdgePlan p, Side side)
        {
            if (LaneOf(p.Spec.From) == LaneOf(p.Spec.To)
                || side == Facing(LaneOf(p.Spec.From), LaneOf(p.Spec.To)) && Free(p.Spec.To, Opposite(side)))
                Set(p, Shape.Across, side, Opposite(side), SideSign(side));
            else Set(p, Shape.SideDown, side, Side.Top, SideSign(side));
        }

        /// <summary>A tee's branches leave across, the first to the Right and the second to the Left.</summary>
        private void TeeBranch(NodeId decision, EdgePlan p, bool first)
        {
            var side = first ? Side.Right : Side.Left;
            Set(p, Shape.Across, side, Opposite(side), SideSign(side));
        }

        /// <summary>
        /// An across run into a tee's merge is stitched into a drop: it leaves its source's
        /// Bottom and enters the merge on the side its source stands at.
        /// </summary>
        private void StitchDown(EdgePlan q)
        {
            var side = q.From;
            _ends.Remove((q.Spec.From, q.From));
            _ends.Remove((q.Spec.To, q.To));
            q.Assigned = false;
            Set(q, Shape.DownSide, Side.Bottom, side, side == Side.Left ? 1 : -1);
        }

        /// <summary>
        /// A return reaching <paramref name="h"/>'s <paramref name="into"/> side: up from its
        /// source's Top when that is free, else out of the side facing its target and back.
        /// </summary>
        private void ReachEdge(EdgePlan p, Side into, NodeId h)
        {
            var u = p.Spec.From;
            if (Free(u, Side.Top) && Free(h, into)) { Set(p, Shape.Up, Side.Top, into, SideSign(Opposite(into))); return; }
            p.CorridorOffset = CeilInt(Add(HW(u), Add(_d, HalfStroke)));
            Set(p, Shape.SideBack, Opposite(into), into, SideSign(Opposite(into)));
        }

        /// <summary>A cross-lane return takes the shape of the side its return alternative assigns it (CrossLaneReturn).</summary>
        private void HigherReturn(EdgePlan p) => CrossLaneReturn(p);

        /// <summary>A same-lane return with no forward column from its target down to its source is refused.</summary>
        private void ProcessTargetMissed(EdgePlan p) => throw new Failure("ProcessTargetMissed", "return "
            + p.Spec.Id.Value + ": no straight forward column from " + p.Spec.To.Value + " to " + p.Spec.From.Value
            + " for its return column; a limit of this producer, not a claim that the request is infeasible");

        /// <summary>
        /// A same-lane return rides a column beside its lane <paramref name="column"/> from the
        /// centre: on its assigned side, else the Right when free at both ends, else the Left.
        /// </summary>
        private void ReturnColumn(EdgePlan p, Dyadic column)
        {
            var (u, h) = (p.Spec.From, p.Spec.To);
            var side = _forced.TryGetValue((u, p.Spec.Id), out var pinned) ? pinned
                : Free(u, Side.Right) && Free(h, Side.Right) ? Side.Right : Side.Left;
            p.CorridorOffset = column;
            Set(p, Shape.AroundSide, side, side, SideSign(side));
        }

        /// <summary>A feeder already deferred by the survey, or held for the family's sinks, waits.</summary>
        private bool SafeDeferral(EdgePlan p, NodeId target) =>
            _deferred.Contains(p.Spec.Id) || _pending?.Contains(p.Spec.Id) == true;

        /// <summary>The tree an edge belongs to, for the arrangement note.</summary>
        private static string InTrunkNote(EdgePlan p) =>
            p.Tree is { } t ? " in the " + (t.Join ? "join" : "fork") + " at " + t.Node.Value + " " + t.Place : "";

        /// <summary>A node's place in the request, the order its sources were inserted in.</summary>
        private int LatestSourceInsertionIndex(NodeId n)
        {
            for (var i = 0; i < _req.Nodes.Length; i++) if (_req.Nodes[i].Id.Equals(n)) return i;
            return -1;
        }

        private int LatestSourceInsertionIndex(EdgePlan p) => LatestSourceInsertionIndex(p.Spec.From);

        /// <summary>The first of a node's places one of its ends holds; Bottom when none.</summary>
        private Side PlaceOf(NodeId n) => PlaceOrder.Where(s => _ends.ContainsKey((n, s))).DefaultIfEmpty(Side.Bottom).First();

        /// <summary>
        /// An arm of a comb: an inner arm joins the tree at its target's place, the continuation
        /// claims the place itself.
        /// </summary>
        private void Set(EdgePlan p, Shape shape, Side from, Side to, int sign, bool inner, bool join)
        {
            if (inner && join && !Free(p.Spec.To, to)) SetShared(p, shape, from, to, sign, join: true);
            else Set(p, shape, from, to, sign);
        }
    }
}
