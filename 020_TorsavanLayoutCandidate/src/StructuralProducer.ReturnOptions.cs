/*
 * Chooses how each return edge leaves its source and reaches its target, and enumerates the
 * alternative side assignments for the analysis's natural returns. ReturnAlternative decodes the
 * slot's negative place into a `_forced` map from (source, edge) to a side, and then runs Arrange.
 * During arranging, OuterCorridor, SameRowReturn and CrossLaneReturn read that map: an assigned
 * side is taken outright or rejected with a Failure. Without an assignment, outer corridors go to
 * the side whose CorridorEstimate is smaller. Same-row returns take the Bottom side when an across
 * branch links their two nodes on one row.
 */
using System.Runtime.CompilerServices;
using Torsavan.Layout.Candidate;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Candidate;

public static partial class StructuralProducer
{
    private sealed partial class Run
    {
        // The outer-corridor distance on one side: none when an edge leaves the span
        // toward that side; otherwise the corridor clears every node that a same-lane
        // across edge pushes out from the target (and every span node reached along
        // same-lane edges), plus one gap and half a stroke. The distance is the sum of
        // the two legs, from the source and from the target, out to that corridor.
        private Dyadic? CorridorEstimate(NodeId u, NodeId h, Side side)
        {
            HashSet<NodeId> span = SpanNodes(u, h);
            int sign = side == Side.Right ? 1 : -1;
            // Any edge with an endpoint in the span that changes lane toward this side would have
            // to be crossed, so that side gets no estimate at all.
            foreach (EdgePlan p in ForwardSorted())
            {
                _b.Step();
                NodeId pu = p.Spec.From, pv = p.Spec.To;
                if (span.Contains(pu) && LaneOf(pv) != LaneOf(pu)
                    && (LaneOf(pv) > LaneOf(pu) ? 1 : -1) == sign) return null;
                if (span.Contains(pv) && LaneOf(pu) != LaneOf(pv)
                    && (LaneOf(pu) > LaneOf(pv) ? 1 : -1) == sign) return null;
            }
            // Offsets are measured across the row from the target h's axis, and h is the seed at
            // zero.
            Dictionary<NodeId, Dyadic>? force = new() { [h] = Zero };
            bool grew = true;
            // This repeats until a pass adds nothing; entries are only ever added, so it ends once
            // all reachable nodes are in the map.
            while (grew)
            {
                grew = false;
                foreach (EdgePlan p in Forward.Where(p => LaneOf(p.Spec.From) == LaneOf(p.Spec.To)))
                {
                    _b.Step(); NodeId x = p.Spec.From, y = p.Spec.To;
                    if (!force.TryGetValue(x, out Dyadic fx) || force.ContainsKey(y)) continue;
                    // An assigned across edge shifts its target by HW(x) + Unlabelled + HW(y) in
                    // the direction of its sign. Any other same-lane edge into a span node keeps
                    // the source's offset. Edges reaching outside the span are not followed.
                    if (p.Assigned && p.Shape == Shape.Across)
                        force[y] = Add(fx, p.Sign > 0 ? Add(Add(HW(x), Unlabelled), HW(y))
                            : -Add(Add(HW(x), Unlabelled), HW(y)));
                    else if (span.Contains(y)) force[y] = fx;
                    else continue;
                    grew = true;
                }
            }
            // The required clearance is the furthest outer edge of any forced node on this side:
            // its offset, negated on the left side, plus its half-width.
            Dyadic need = Zero;
            foreach (var (w, fw) in force.OrderBy(kv => kv.Key, NodeId.Ordinal))
                need = Max(need, Add(sign > 0 ? fw : -fw, HW(w)));
            Dyadic over = Add(need, Add(_d, HalfStroke));
            // The source's leg starts at its own outer edge, and that edge is shifted when u
            // itself was pushed. For example, with need 5, _d 1 and HalfStroke 1/2, over is 13/2.
            // If HW(u) is 1 and u is unforced and HW(h) is 2, the legs are 11/2 and 9/2, for a
            // total of 10.
            Dyadic downU = force.TryGetValue(u, out Dyadic f) ? Add(sign > 0 ? f : -f, HW(u)) : HW(u);
            return Add(Sub(over, downU), Sub(over, HW(h)));
        }

        private Side ShorterSide(NodeId u, NodeId h)
        {
            Dyadic? right = CorridorEstimate(u, h, Side.Right);
            Dyadic? left = CorridorEstimate(u, h, Side.Left);
            Side preferred = PreferredReturnSide(h);
            // A null estimate means that side is blocked, so the other side wins. When the
            // estimates are equal, or both sides are blocked, PreferredReturnSide(h) decides.
            Side side = right is null && left is null ? preferred : right is null ? Side.Left
                : left is null ? Side.Right : right.Value < left.Value ? Side.Right
                : left.Value < right.Value ? Side.Left : preferred;
            Note("shorter corridor " + u.Value + ">" + h.Value, "Right " + (right?.ToFractionString() ?? "crosses an edge")
                + ", Left " + (left?.ToFractionString() ?? "crosses an edge") + "; " + side);
            return side;
        }

        private void OuterCorridor(EdgePlan p)
        {
            NodeId u = p.Spec.From, h = p.Spec.To;
            // A return whose source is assigned the bottom side takes the same-row return.
            if (_forced.TryGetValue((u, p.Spec.Id), out Side pinned) && pinned == Side.Bottom) { SameRowReturn(p); return; }
            List<Side> sides;
            if (_forced.TryGetValue((u, p.Spec.Id), out Side forced))
            {
                // An assigned side is taken outright, unless its span interleaves with
                // another return's on that side.
                EdgeId? sharing = InterleavesOn(p, forced);
                if (sharing is not null) throw new Failure("ReturnCorridorsInterleave",
                    "return " + p.Spec.Id.Value + " assigned " + forced + " has a span that interleaves with return " + sharing.Value + "'s on that side");
                sides = [forced];
            }
            else
            {
                Side preferred = ShorterSide(u, h);
                // Candidates are the shorter side first and then its opposite. A side is kept only
                // if it is free on the source and free on the target, either on that same side or
                // on Top, and if its span does not interleave with another return's span on that
                // side.
                sides = WithoutInterleaving(p, new[] { preferred, Opposite(preferred) }
                    .Where(s => Free(u, s) && (Free(h, s) || Free(h, Side.Top))).ToList());
            }
            foreach (Side side in sides)
            {
                int sign = side == Side.Right ? 1 : -1;
                // Entering the target on the same side gives the plain corridor; otherwise the
                // route comes over the top and enters h from Top.
                if (Free(h, side)) { Set(p, Shape.OuterCorridor, side, side, sign); return; }
                if (Free(h, Side.Top))
                {
                    Set(p, Shape.OuterCorridorTop, side, Side.Top, sign);
                    // Under link-compact-lanes/4 the target and edge are recorded in `_asked`
                    // after a top entry.
                    if (_v4) _asked.Add((h, p.Spec.Id));
                    return;
                }
            }
            // When no candidate side can be placed directly, the route tries to join a return on
            // the assigned side, or else on the shorter side and then its opposite. The first join
            // that succeeds ends the search.
            Side[] attempts = _forced.TryGetValue((u, p.Spec.Id), out Side f) ? [f] : [ShorterSide(u, h), Opposite(ShorterSide(u, h))];
            foreach (var s in attempts)
                if (JoinReturn(p, Shape.OuterCorridor, s)) return;
            Set(p, Shape.OuterCorridor, sides[0], sides[0], sides[0] == Side.Right ? 1 : -1);
        }

        /// <summary>
        /// Returns the across direction from u toward h, taken from the first assigned non-return
        /// across edge that links them in one lane. It is negated when that edge runs from h to u,
        /// and null when the lanes differ or no such edge exists.
        /// </summary>
        private int? SameRowSign(NodeId u, NodeId h)
        {
            if (LaneOf(u) != LaneOf(h)) return null;
            foreach (EdgePlan p in _e.Values)
                if (p.Assigned && !p.Return && p.Shape == Shape.Across && LaneOf(p.Spec.From) == LaneOf(p.Spec.To))
                {
                    if (p.Spec.From == h && p.Spec.To == u) return -p.Sign;
                    if (p.Spec.From == u && p.Spec.To == h) return p.Sign;
                }
            return null;
        }

        private bool SameRowEligible(EdgeSpec spec)
        {
            // A pattern mismatch yields false, so eligibility needs link-compact-lanes/4, two
            // distinct nodes, and a same-row across edge between them.
            if (!_v4 || spec.From == spec.To || SameRowSign(spec.From, spec.To) is not { } sign) return false;
            NodeId u = spec.From, h = spec.To;
            // Both nodes' Bottom sides must be free of tree attachments.
            return !_treeAt.ContainsKey((u, Side.Bottom)) && !_treeAt.ContainsKey((h, Side.Bottom));
        }

        private void SameRowReturn(EdgePlan p)
        {
            NodeId u = p.Spec.From, h = p.Spec.To;
            int sign = SameRowSign(u, h) ?? throw new Failure("SameRowReturnOutsideFamily", "return " + p.Spec.Id.Value + " is assigned the flow-end sides, and no across branch puts " + u.Value + " on " + h.Value + "'s row");
            Set(p, Shape.SameRowReturn, Side.Bottom, Side.Bottom, sign);
            // The corridor must clear the deeper of the two nodes' half-heights by a gap and half
            // a stroke. It must also leave ProtectedArrival below h and a gap below u.
            Dyadic rungs = Max(HH(u), HH(h));
            // For example, with HH(u) 1, HH(h) 3/2, _d 1, HalfStroke 1/4 and ProtectedArrival 1,
            // the three bounds are 11/4, 5/2 and 2. The offset is then the ceiling of 11/4, which
            // is 3.
            Dyadic floor = Max(Add(rungs, Add(_d, HalfStroke)), Add(HH(h), ProtectedArrival), Add(HH(u), _d));
            // A label adds one more bound: the gap plus half of the label entry's second value,
            // measured below the deeper node.
            if (p.Spec.HasLabel) floor = Max(floor, Add(Add(rungs, _d), Half(_label[p.Spec.Id].Item2)));
            p.CorridorOffset = CeilInt(floor);
            Note("same-row-return/1 " + p.Spec.Id.Value, "from " + u.Value + "'s flow-end side to " + h.Value + "'s, corridor " + p.CorridorOffset.ToFractionString() + " below their row, across " + (sign > 0 ? "+X" : "-X"));
        }

        private Side HeaderPlaceOf(EdgeSpec spec, Side source)
        {
            Side facing = Facing(LaneOf(spec.To), LaneOf(spec.From));
            // The target is normally entered on the side facing the source's lane; a Bottom source
            // side flips this to the far side.
            return source == Side.Bottom ? Opposite(facing) : facing;
        }

        private void CrossLaneReturn(EdgePlan p)
        {
            NodeId u = p.Spec.From, h = p.Spec.To;
            Side placeH = Facing(LaneOf(h), LaneOf(u));          // toward the predecessor
            Side corridor = Facing(LaneOf(u), LaneOf(h));        // the return's side on its source
            int sign = LaneOf(h) > LaneOf(u) ? 1 : -1;
            // With no assignment, or with Top, the route goes over the back and enters the target
            // from the side facing the source.
            if (!_forced.TryGetValue((u, p.Spec.Id), out Side side)) { Set(p, Shape.BackSide, Side.Top, placeH, sign); return; }
            if (side == Side.Top) { Set(p, Shape.BackSide, Side.Top, placeH, sign); return; }
            if (side == corridor) { Set(p, Shape.SideBack, corridor, placeH, sign); return; }
            // Bottom and around shapes enter the target from the side away from the source lane.
            // Around is accepted only when ReturnAround is set; any other side throws.
            if (side == Side.Bottom) { Set(p, Shape.UnderBack, Side.Bottom, Opposite(placeH), sign); return; }
            if (side == Opposite(corridor) && ReturnAround) { Set(p, Shape.AroundBack, side, Opposite(placeH), sign); return; }
            throw new Failure("UnsupportedReturnShape", "return " + p.Spec.Id.Value + " has no declared shape out of " + side + " of " + u.Value);
        }

        // Per natural return, in edge order, the sides its source may be assigned.
        internal static List<(EdgeId Return, NodeId From, Side[] Options)> ReturnOptions(DomainRequest req)
        {
            var options = new List<(EdgeId Return, NodeId From, Side[] Options)>();
            // With no analysis there are no natural returns to vary, and the list is empty.
            if (req.Analysis is null) return options;
            foreach (NaturalReturn r in req.Analysis.Returns.OrderBy(r => r.Edge, EdgeId.Ordinal))
            {
                EdgeSpec spec = req.Edge(r.Edge);
                int s = req.LaneIndex(req.Node(spec.From).Lane), h = req.LaneIndex(req.Node(spec.To).Lane);
                // Each return gets exactly three options. Same-lane returns get Right, Left and
                // Bottom. Cross-lane returns get Top, the side toward the target's lane, and
                // Bottom.
                options.Add((spec.Id, spec.From, s == h ? new[] { Side.Right, Side.Left, Side.Bottom } : new[] { Side.Top, h > s ? Side.Right : Side.Left, Side.Bottom }));
            }
            return options;
        }

        private StructuralProposal? ReturnAlternative()
        {
            if (!_v4) throw new Failure("PlaceAlternativeOutOfRange", "return alternatives are offered under link-compact-lanes/4 only");
            List<(EdgeId Return, NodeId From, Side[] Options)> options = ReturnOptions(_req);
            long cross = 1;
            // The plain assignments number 3^n for n returns, and around assignments are numbered
            // after them.
            foreach (var (_, _, opts) in options) cross *= opts.Length;
            // Return alternatives occupy negative places, so place -k selects alternative k,
            // counting from 1.
            int index = -_slot.Place;
            long around = ReturnAround && options.Count > 0 ? AroundCount(_req) : 0;
            if (options.Count == 0 || index > cross + around)
                throw new Failure("ReturnAlternativeOutOfRange", "return alternative " + Inv.S(index) + " of " + Inv.S(options.Count == 0 ? 0 : cross + around));
            var forced = new Dictionary<(NodeId, EdgeId), Side>();
            if (index > cross)
            {
                options = AroundOptions(_req);
                // Around alternatives are numbered from 1 again after the plain ones.
                forced = AroundAssignment(options, index - cross);
            }
            else
            {
                // Indices 1..cross are decoded in mixed radix, with the last return as the least
                // significant digit. For two returns, index 6 gives rest 5. The second return then
                // takes option 5 % 3 = 2 (Bottom), and the first return takes option 1.
                long rest = index - 1;
                for (int i = options.Count - 1; i >= 0; i--)
                {
                    var (r, from, opts) = options[i];
                    forced[(from, r)] = opts[(int)(rest % opts.Length)];
                    rest /= opts.Length;
                }
            }
            // Screen the assignment when screening is enabled.
            if (ReturnScreen) ScreenAssignment(index, options, forced);
            // Screen it against the held places when these are given.
            if (HeldBefore is { } held) ScreenHeld(index, options, forced, held);
            // An assignment the canonical arrangement already makes is a duplicate.
            Run probe = CanonicalSurvey();
            // The assignment counts as a duplicate only if the canonical survey left no units and
            // already placed every listed return on exactly the assigned side.
            if (probe._units.Count == 0 && options.All(o => probe._e[o.Return].Assigned && probe._e[o.Return].From == forced[(o.From, o.Return)]))
                return new StructuralProposal { Slot = _slot, Duplicate = true, Detail = "return alternative " + Inv.S(index) + " repeats the arrangement's own return places (" + Describe(forced) + ")" };
            _forced = forced;
            Note("return-choice/1", "alternative " + Inv.S(index) + " of " + Inv.S(cross + around) + ": " + Describe(forced));
            // A place-demand conflict raised while arranging under this assignment is reported as
            // a Failure naming the alternative.
            try { Arrange(); }
            catch (PlaceDemandConflict e) { throw new Failure("ReturnAssignmentConflict", "return alternative " + Inv.S(index) + " (" + Describe(forced) + "): " + e.Message); }
            return null;
        }

        /// <summary>
        /// With lanes the track is the lane index; otherwise it is the node's column, or 0 when the
        /// node has none.
        /// </summary>
        private int TrackOf(NodeId n, Dictionary<NodeId, int> columns) => _laned ? LaneOf(n) : columns.GetValueOrDefault(n, 0);
    }
}
