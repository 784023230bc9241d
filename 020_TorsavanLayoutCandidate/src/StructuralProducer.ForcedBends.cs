/*
 * Decides and records forced bends for a layout run: it screens return alternatives against sides
 * other edges already hold, licenses SharedTarget and ReturningLane bends before placement, and
 * routes those bends and decision branches while sides are being assigned. ForcedBendCertificates
 * fills _structuralBends and _sharedTargets. SharedTargetWaits then defers a lane's arrivals into
 * _sharedPending, and PlaceSharedTargets routes them once the entering corner edge is placed.
 * Licences that are actually applied go into _used. ForcedBendRows reads the ReturningLane ones to
 * push same-row nodes into earlier rows. Most steps are gated by _v4 together with one of the
 * init-only switches (EntrySide, ForcedBends, LaneSides, DecisionBends).
 */
using System.Collections.Immutable;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Candidate;

public static partial class StructuralProducer
{
    private sealed partial class Run
    {
        /// <summary>Refuses a return alternative whose forced sides are already held by another edge.</summary>
        private void ScreenHeld(
            int r,
            List<(EdgeId Edge, NodeId Node, Side[] Places)> options,
            Dictionary<(NodeId Node, EdgeId Edge), Side> forced,
            IReadOnlyDictionary<(NodeId Node, Side Side), EdgeId> held)
        {
            foreach (var (edge, node, _) in options)
            {
                _b.Step();
                var side = forced[(node, edge)];
                if (held.TryGetValue((node, side), out var holder) && !holder.Equals(edge))
                {
                    RefuseHeld(r, forced, edge, node, side, holder);
                }
                _b.Step();
                var spec = _e[edge].Spec;
                Side? far = null;
                if (LaneOf(node) != LaneOf(spec.To))
                {
                    far = HeaderPlaceOf(spec, side);
                }
                else if (side == Side.Bottom)
                {
                    far = Side.Bottom;
                }
                if (far is { } place &&
                    held.TryGetValue((spec.To, place), out holder) && !holder.Equals(edge))
                {
                    RefuseHeld(r, forced, edge, spec.To, place, holder);
                }
            }
        }

        /// <summary>
        /// Never returns. It always throws a ReturnPlaceHeld Failure whose message names the
        /// alternative index, the forced sides, the side needed and the edge that holds it.
        /// </summary>
        private static void RefuseHeld(
            int r,
            Dictionary<(NodeId Node, EdgeId Edge), Side> forced,
            EdgeId edge,
            NodeId node,
            Side side,
            EdgeId holder)
        {
            throw new Failure(
                "ReturnPlaceHeld",
                "return-place-screen/1: return alternative " + Inv.S(r) + " ("
                + Describe(forced) + "): return " + edge.Value + " needs " + side
                + " of " + node.Value + ", which edge " + holder.Value
                + " holds when R4 starts in place 0's arrangement of this slot");
        }

        public bool EntrySide { get; init; }

        /// <summary>The altered side when the search-built entry arrives at s, else s.</summary>
        private Side EntrySideAcross(NodeId d, EdgePlan p, Side s)
        {
            if (!_v4 || !EntrySide)
            {
                return s;
            }
            _b.Step();
            var tgt = p.Spec.To;
            var sBusy = !Free(d, s);
            if (!sBusy && Free(tgt, Opposite(s)))
            {
                return s;
            }
            var fires = Opposite(s);
            _b.Step();
            if (!Free(d, fires) || !Free(tgt, s))
            {
                return s;
            }
            Note(
                "decision-entry-side/1 " + d.Value,
                "branch " + p.Spec.Id.Value + " across from "
                + fires + " of " + d.Value + ": " + (sBusy
                    ? s + " of " + d.Value
                    : Opposite(s) + " of its target " + tgt.Value) + " is held");
            return fires;
        }

        public bool ForcedBends { get; init; }

        /// <summary>
        /// Runs before placement and rebuilds _sharedTargets from empty. Under NoShared (feature
        /// off or View set), SharedTargetWaits finds nothing. "structured" starts with the source
        /// node of every already bent edge, so that no node receives a second licence.
        /// </summary>
        private void ForcedBendCertificates()
        {
            _sharedTargets = NoShared;
            if (!_v4 || !ForcedBends || View is not null)
            {
                return;
            }
            _sharedTargets = [];
            var structured = new HashSet<NodeId>();
            foreach (var b in _structuralBends)
            {
                structured.Add(_e[b.Key].Spec.From);
            }

            var flows = ForwardSorted();
            var notes = new List<string>();
            foreach (var node in _req.Nodes)
            {
                _b.Step();
                // Only two-way decisions count, and only when exactly two of their forward flows
                // stay in the decision's own lane (n's pair below).
                if (node.Kind != ShapeKind.Decision ||
                    _threeWay.Contains(node.Id))
                {
                    continue;
                }
                var n = node.Id;
                var pair = new List<EdgePlan>();
                foreach (var q in flows)
                {
                    if (q.Spec.From.Equals(n) && LaneOf(q.Spec.To) == LaneOf(n))
                    {
                        pair.Add(q);
                    }
                }
                if (pair.Count != 2)
                {
                    continue;
                }
                // Each pair edge in turn is tried as the corner into a decision p. The other pair
                // edge leads to m. A SharedTarget needs an unbent flow from p to m. For example,
                // with n→p and n→m in one lane and p→m, the edge p→m is the one that gets bent.
                // The break keeps one licence per p.
                foreach (var corner in pair)
                {
                    var p = corner.Spec.To;
                    if (!IsDecision(p) ||
                        _threeWay.Contains(p) ||
                        structured.Contains(p) ||
                        _sharedTargets.ContainsKey(p))
                    {
                        continue;
                    }
                    var other = ReferenceEquals(pair[0], corner) ? pair[1] : pair[0];
                    var m = other.Spec.To;
                    foreach (var q in flows)
                    {
                        _b.Step();
                        if (!q.Spec.From.Equals(p) || !q.Spec.To.Equals(m) ||
                            _structuralBends.ContainsKey(q.Spec.Id))
                        {
                            continue;
                        }
                        var lane = _req.Node(n).Lane;
                        // All three lane entries are n's lane, because the pair edges stay in n's
                        // lane by construction.
                        BendLicence li = new(
                            BendLicenceKind.SharedTarget,
                            n,
                            [corner.Spec.Id, other.Spec.Id, q.Spec.Id],
                            [p, m],
                            [lane, lane, lane],
                            [], null, Zero, Zero, [], []);
                        _structuralBends[q.Spec.Id] = li;
                        _sharedTargets[p] = (li, corner, q);
                        structured.Add(p);
                        notes.Add(li + " bends " + q.Spec.Id.Value);
                        break;
                    }
                }
            }
            // The ReturningLane pattern is a decision reached from another lane, whose onward
            // branch continues further in the same direction. An edge that already has a
            // ReturningLane licence is not reused.
            if (_laned)
            {
                foreach (var ret in flows)
                {
                    _b.Step();
                    var x = ret.Spec.To;
                    if (!IsDecision(ret.Spec.From) || !IsDecision(x) ||
                        LaneOf(ret.Spec.From) == LaneOf(x) ||
                        structured.Contains(x) ||
                        _threeWay.Contains(x) ||
                        (_structuralBends.TryGetValue(ret.Spec.Id, out var leaveLi) &&
                         leaveLi.Kind == BendLicenceKind.ReturningLane))
                    {
                        continue;
                    }
                    // The sign of the lane difference points from x's lane back to the return's
                    // source lane. For example, a return from lane 3 to lane 1 gives +1, so an
                    // onward edge qualifies only if it heads to a lane above 1, on that side.
                    var returnTravel = Math.Sign(LaneOf(ret.Spec.From) - LaneOf(x));
                    foreach (var onward in flows)
                    {
                        _b.Step();
                        if (!onward.Spec.From.Equals(x) ||
                            _structuralBends.ContainsKey(onward.Spec.Id) ||
                            onward.Spec.Id.Equals(AroundSlotEdge()))
                        {
                            continue;
                        }
                        var y = onward.Spec.To;
                        // An onward edge that stays in x's lane, or heads away from the return's
                        // side, is not bent.
                        if (LaneOf(y) == LaneOf(x) ||
                            Math.Sign(LaneOf(y) - LaneOf(x)) != returnTravel)
                        {
                            continue;
                        }
                        // Records three lanes: the return's source, x and y. The onward edge is
                        // the one bent, and x is marked structured so no later return reuses it.
                        BendLicence li = new(
                            BendLicenceKind.ReturningLane,
                            x,
                            [ret.Spec.Id, onward.Spec.Id],
                            [x, y],
                            [_req.Node(ret.Spec.From).Lane, _req.Node(x).Lane,
                             _req.Node(y).Lane],
                            [], null, Zero, Zero, [], []);
                        _structuralBends[onward.Spec.Id] = li;
                        structured.Add(x);
                        notes.Add(li + " bends " + onward.Spec.Id.Value);
                        break;
                    }
                }
            }
            if (notes.Count > 0)
            {
                Note("forced-bend/1 certificates", string.Join("; ", notes));
            }
        }

        /// <summary>True once the lane's third arrival is deferred to the end.</summary>
        private bool SharedTargetWaits(NodeId node, List<EdgePlan> inLane)
        {
            if (_solved ||
                !_sharedTargets.TryGetValue(node, out var place) ||
                !inLane.Contains(place.Return))
            {
                return false;
            }
            _sharedPending.Add((node, [.. inLane]));
            return true;
        }

        /// <summary>
        /// Fails with a Failure unless the corner edge was placed Across. Its source side p then
        /// drives the layout: the bent edge runs DownSide from Bottom into side p of its target,
        /// with sign +1 when p is Left. Every other queued edge in the lane runs Across from p to
        /// its opposite, with +1 when p is Right. The queue is cleared afterwards, so each deferral
        /// is handled once.
        /// </summary>
        private void PlaceSharedTargets()
        {
            foreach (var waiting in _sharedPending)
            {
                _b.Step();
                var (li, corner, bent) = _sharedTargets[waiting.Node];
                if (!corner.Assigned || corner.Shape != Shape.Across)
                {
                    throw new Failure(
                        "SharedTargetOutsideFamily",
                        "forced-bend/1: decision " + waiting.Node.Value
                        + "'s entry " + corner.Spec.Id.Value + " is " + (corner.Assigned
                            ? corner.Shape.ToString()
                            : "not placed") + ", not across from " + corner.Spec.From.Value + ", so "
                        + bent.Spec.Id.Value + "'s bend into " + bent.Spec.To.Value
                        + " would run against the flow; a limit of this family, "
                        + "not a claim that the request is infeasible");
                }
                var p = corner.From;
                var awayBend = bent;
                Attempt(awayBend, () =>
                {
                    Set(awayBend, Shape.DownSide, Side.Bottom, p,
                        p == Side.Left ? 1 : -1);
                    _used.Add(new UsedLicence(li, awayBend.Spec.Id));
                });
                foreach (var q in waiting.Lane)
                {
                    if (!ReferenceEquals(q, awayBend))
                    {
                        Attempt(q, () => Set(q, Shape.Across, p, Opposite(p),
                            p == Side.Right ? 1 : -1));
                    }
                }
                Note(
                    "forced-bend/1 " + waiting.Node.Value,
                    "SharedTarget: " + awayBend.Spec.Id.Value + " out of "
                    + waiting.Node.Value + "'s flow-end side into " + p + " of "
                    + awayBend.Spec.To.Value + "; " + waiting.Node.Value
                    + " entered across by " + corner.Spec.Id.Value + " from " + p
                    + " of " + corner.Spec.From.Value);
            }
            _sharedPending.Clear();
        }

        /// <summary>
        /// Used when the node's Bottom is already taken by a licensed bend. The branch is then
        /// routed Across instead. It first tries Left if the bending edge heads to a higher lane
        /// and Right otherwise, then the other side. A side is used only if it is free at the node
        /// and its opposite is free at the branch target. It returns false when neither side fits.
        /// </summary>
        private bool FlowPlaceHeld(NodeId node, EdgePlan p)
        {
            if (!_v4 || !ForcedBends || _solved || Free(node, Side.Bottom) ||
                !_ends.TryGetValue((node, Side.Bottom), out var held) ||
                !LicensedBend(_e[held]))
            {
                return false;
            }
            _b.Step();
            var mover = _e[held];
            var preferred = LaneOf(mover.Spec.To) > LaneOf(node) ? Side.Left
                : LaneOf(mover.Spec.To) < LaneOf(node) ? Side.Right : Side.Right;
            Side[] sides = [preferred, Opposite(preferred)];
            for (var k = 0; k < sides.Length; k++)
            {
                var s = sides[k];
                if (Free(node, s) && Free(p.Spec.To, Opposite(s)))
                {
                    Attempt(p, () => Set(p, Shape.Across, s, Opposite(s),
                        s == Side.Right ? 1 : -1));
                    Note(
                        "forced-bend/1 flow " + node.Value,
                        "branch " + p.Spec.Id.Value + " across from " + s
                        + ": the flow-end side holds the licensed bend "
                        + held.Value);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Each pass looks at every applied ReturningLane bend. Any other node sharing the bent
        /// edge's target lane and row is recorded in _laterRow as needing an earlier row than that
        /// target. For example, if the target and another node both sit in row 4, the pair is
        /// added. The map is then rebuilt with RowMap and checked again. After at most Nodes.Length
        /// + 1 passes, the latest map is returned even if a conflict is still present.
        /// </summary>
        private Dictionary<NodeId, int> ForcedBendRows(Dictionary<NodeId, int> rows)
        {
            if (!_v4 || !ForcedBends || !_laned)
            {
                return rows;
            }
            for (var guard = 0; guard <= _req.Nodes.Length; guard++)
            {
                var locked = false;
                foreach (var u in _used)
                {
                    if (u.Licence.Kind != BendLicenceKind.ReturningLane)
                    {
                        continue;
                    }
                    var tail = _e[u.Bent].Spec.To;
                    foreach (var node in _req.Nodes)
                    {
                        _b.Step();
                        if (node.Id.Equals(tail) || LaneOf(node.Id) != LaneOf(tail) ||
                            rows[node.Id] != rows[tail])
                        {
                            continue;
                        }
                        (_laterRow ??= []).Add((node.Id, tail));
                        Note(
                            "forced-bend/1 rows " + tail.Value,
                            "the ReturningLane bend " + u.Bent.Value + " runs across row "
                            + Inv.S(rows[tail]) + ": " + node.Id.Value
                            + " takes an earlier row than " + tail.Value);
                        locked = true;
                    }
                }
                if (!locked)
                {
                    return rows;
                }
                rows = RowMap(null, null);
            }
            return rows;
        }

        public bool LaneSides { get; init; }

        /// <summary>
        /// True only for a cross-lane edge whose place equals the direction toward the other lane,
        /// with LaneSides and _v4 on. Same-lane edges are never screened.
        /// </summary>
        private bool FarSideScreened(EdgePlan p, Side place, Side toward)
        {
            if (!_v4 || !LaneSides || place != toward ||
                LaneOf(p.Spec.From) == LaneOf(p.Spec.To))
            {
                return false;
            }
            _b.Step();
            return true;
        }

        public bool DecisionBends { get; init; }

        public bool BranchBends { get; init; }
        private bool DecisionBendsOn => _v4 && DecisionBends;

        /// <summary>
        /// Allows a bend at side s only for a non-return decision branch that has no structural
        /// bend licence yet. The side itself does not affect the answer.
        /// </summary>
        private bool DecisionBendAllowed(Mover m, Side s)
        {
            if (!DecisionBendsOn)
            {
                return false;
            }
            var p = _e[m.Edge];
            return p.DecisionBranch && !p.Return &&
                !_structuralBends.ContainsKey(m.Edge);
        }

        /// <summary>
        /// Returns null when decision bends are off, when the mover has no straight slot, or when
        /// the edge is not an unlicensed, non-return decision branch. Otherwise it returns the
        /// straight slot followed by the remaining PlaceOrder sides. Top is left out when the mover
        /// is the source and Bottom when it is the target.
        /// </summary>
        private IEnumerable<Side>? DecisionBendOrder(Mover m)
        {
            Side slot;
            if (!DecisionBendsOn || m.Straight is not { } sl)
            {
                return null;
            }
            slot = sl;
            var p = _e[m.Edge];
            if (!p.DecisionBranch || p.Return || _structuralBends.ContainsKey(m.Edge))
            {
                return null;
            }
            var fwd = p.Spec.From.Equals(m.Node);
            // The straight slot always comes first. After it, PlaceOrder is followed, leaving out
            // Top when m is the source and Down when m is the target.
            var order = new List<Side> { slot };
            foreach (var s in PlaceOrder)
            {
                if (s == slot)
                {
                    continue;
                }
                if (s != (fwd ? Side.Top : Side.Bottom))
                {
                    order.Add(s);
                }
            }
            return order;
        }

        /// <summary>
        /// Before solving, edges that already have a structural licence are left to their own
        /// routing. After solving, they are routed here too. The method returns true once the
        /// attempt is made. Inside it, DecisionRoute picks the shape, and a decision branch that
        /// ends up SideDown or DownSide is recorded as a used SearchBend licence. Across and Down
        /// shapes count as straight, so they get no licence.
        /// </summary>
        private bool DecisionBendPlaced(EdgePlan p)
        {
            if (!DecisionBendsOn || !Forced(p) ||
                (!_solved && _structuralBends.ContainsKey(p.Spec.Id)))
            {
                return false;
            }
            _b.Step();
            Attempt(p, () =>
            {
                DecisionRoute(p);
                if (!p.DecisionBranch ||
                    p.Shape is Shape.Across or Shape.Down)
                {
                    return;
                }
                var lane = _req.Node(p.Spec.From).Lane;
                BendLicence li = new(
                    BendLicenceKind.SearchBend, p.Spec.From, [p.Spec.Id],
                    [p.Spec.To], [lane, _req.Node(p.Spec.To).Lane],
                    [], null, Zero, Zero, [], []);
                _used.Add(new UsedLicence(li, p.Spec.Id));
            });
            return true;
        }

        /// <summary>
        /// Any end not fixed by _forced is filled in, and the edge gets one of four shapes. An
        /// unsupported combination throws UnsupportedEdgeShape.
        /// </summary>
        private void DecisionRoute(EdgePlan p)
        {
            int SignInto(Side target) => target == Side.Left ? 1 : -1;
            var (u, v) = (p.Spec.From, p.Spec.To);
            Side? atSource = _forced.TryGetValue((u, p.Spec.Id), out var sv) ? sv : null;
            Side? atTarget = _forced.TryGetValue((v, p.Spec.Id), out var tv) ? tv : null;
            Failure Undeclared() => new(
                "UnsupportedEdgeShape",
                (p.DecisionBranch ? "decision branch " : "edge ") + p.Spec.Id.Value
                + " has no declared route from " + (atSource?.ToString() ?? "any place") + " of " + u.Value + " into "
                + (atTarget?.ToString() ?? "any place") + " of " + v.Value);
            // Across lanes, f is the side that Facing gives for the two lanes. A missing source
            // side defaults to f, or to Bottom when the target is forced to op and f is held at u.
            // A missing target side defaults to op, or to Top when op is held at v. For example,
            // with a forced target op and f held at u, the result is DownSide from Bottom into op,
            // with SignInto(op).
            if (LaneOf(u) != LaneOf(v))
            {
                var f = Facing(LaneOf(u), LaneOf(v));
                var op = Opposite(f);
                var atS = atSource ?? (atTarget == op
                    ? Free(u, f) ? f : Side.Bottom : f);
                var atT = atTarget ?? (atS == f
                    ? Free(v, op) ? op : Side.Top : op);
                if (atS == f && atT == op)
                {
                    Set(p, Shape.Across, f, op, f == Side.Right ? 1 : -1);
                }
                else if (atS == f && atT == Side.Top)
                {
                    Set(p, Shape.SideDown, f, Side.Top, f == Side.Right ? 1 : -1);
                }
                else if (atS == Side.Bottom && atT == op)
                {
                    Set(p, Shape.DownSide, Side.Bottom, op, SignInto(op));
                }
                else
                {
                    // This is reached when a forced end rules out all three shapes, such as a
                    // source forced to op or a target forced to Bottom.
                    throw Undeclared();
                }
            }
            else
            {
                // Within a lane, a missing end is filled to match the forced one. An across start
                // gets the opposite side if that side is free, otherwise Top. A Top entry
                // implies a Down start, and a Down start implies a Top entry.
                if (atSource is Side.Left or Side.Right &&
                    atTarget is null)
                {
                    atTarget = Free(v, Opposite(atSource.Value))
                        ? Opposite(atSource.Value)
                        : Side.Top;
                }
                else if (atTarget is Side.Left or Side.Right &&
                    atSource is null)
                {
                    atSource = Free(u, Opposite(atTarget.Value))
                        ? Opposite(atTarget.Value)
                        : Side.Bottom;
                }
                else if (atTarget == Side.Top && atSource is null)
                {
                    atSource = Side.Bottom;
                }
                else if (atSource == Side.Bottom && atTarget is null)
                {
                    atTarget = Side.Top;
                }
                // With nothing forced, the default is Down into Top, which is the straight Down
                // shape.
                var cs = atSource ?? Side.Bottom;
                var e = atTarget ?? Side.Top;
                // The signs follow one rule: Down uses 1, a side start uses +1 for Right and -1
                // for Left, and a DownSide end uses +1 for Left and -1 for Right.
                switch (cs, e)
                {
                    case (Side.Bottom, Side.Top):
                        Set(p, Shape.Down, Side.Bottom, Side.Top, 1);
                        break;
                    case (Side.Left or Side.Right, var te)
                        when te == Opposite(cs):
                        Set(p, Shape.Across, cs, te, cs == Side.Right ? 1 : -1);
                        break;
                    case (Side.Left or Side.Right, Side.Top):
                        Set(p, Shape.SideDown, cs, Side.Top, cs == Side.Right ? 1 : -1);
                        break;
                    case (Side.Bottom, var te) when te is Side.Left or Side.Right:
                        Set(p, Shape.DownSide, Side.Bottom, te, SignInto(te));
                        break;
                    // This is reached, for example, when the source is forced to Top, when an
                    // across start is forced into its own side at the target, or when the target
                    // is forced to Bottom.
                    default:
                        throw Undeclared();
                }
            }
        }

        public SideSolveMemo? SolveMemo { get; init; }
    }
}
