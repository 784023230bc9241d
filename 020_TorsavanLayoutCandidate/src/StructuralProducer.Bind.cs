/*
 * Turns a planned layout (node centres, routed polylines, label boxes and lane borders) into a
 * bound proposal envelope. Bind first builds a candidate from row ranks, lanes, edge choices,
 * track gaps and label choices. It then measures each pair that the candidate's pair universe
 * lists against the planned extents, to pick a separation side or a crossing permission, and
 * builds the candidate again with those choices and the structural records. Next it classifies
 * each edge against the row ranks and pins node centres, lane borders and selected route tracks to
 * their planned coordinates as metric restrictions before binding the envelope. A refusal at any
 * stage becomes a Failure, and an interrupted build becomes a stage stop through
 * StopIfInterrupted.
 */
namespace Torsavan.Layout.Candidate;

using Torsavan.Layout.Model;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Optimizer;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;
using System.Collections.Immutable;
using System.Linq;

public static partial class StructuralProducer
{
    private sealed partial class Run
    {
        /// <summary>
        /// X and Y must hold every request node, routes and labels must cover every edge indexed
        /// below, and borders must have one entry per lane boundary, because the dictionary and
        /// array lookups here throw rather than skip.
        /// </summary>
        private ProposalEnvelope Bind(
            Dictionary<NodeId, Dyadic> X, Dictionary<NodeId, Dyadic> Y,
            Dictionary<EdgeId, List<(Dyadic, Dyadic)>> routes,
            Dictionary<EdgeId, (Dyadic, Dyadic, Dyadic, Dyadic, int, Dyadic)> labels, Dyadic[] borders)
        {
            // Rows are the distinct planned Y centres in ascending order, and a node's rank is the
            // index of its Y among them, so Y values 4, 4 and 8 give rows [4, 8] and ranks 0, 0
            // and 1.
            var rows = Y.Values.Distinct().OrderBy(v => v, Comparer<Dyadic>.Create((p, q) => p.CompareTo(q))).ToList();
            var rank = Y.ToDictionary(kv => kv.Key, kv => rows.IndexOf(kv.Value));
            var placements = rank.Select(kv => (kv.Key, kv.Value)).ToList();
            // Builds the metric term for a node's centre, which pins each node to its planned
            // coordinates further down.
            MetricTerm NodeT(NodeId bus) => new(MetricTermKind.NodeCentre, bus, null, 0);
            // Lanes are the (row, lane) groups of request nodes, and each group lists its node ids
            // from left to right by planned X.
            var lanes = _req.Nodes.GroupBy(n => (rank[n.Id], n.Lane)).Select(g => (g.Key.Item1, g.Key.Lane, (IReadOnlyList<NodeId>)g.OrderBy(n => X[n.Id], DyadicOrder).Select(n => n.Id).ToList())).ToList();
            var edges = new List<EdgeChoice>();
            var tracks = new List<TrackGap>();
            var caps = new List<LabelChoice>();
            foreach (var p in AllSorted())
            {
                PlaceMap.ToPhysical(_map, p.From).TryGetValue(out var f); PlaceMap.ToPhysical(_map, p.To).TryGetValue(out var t);
                var parsed = RouteWord.Parse(Word(p)); edges.Add(new EdgeChoice(p.Spec.Id, f, t, parsed));
                // Each route segment gets its own track gap, keyed by "g:", the edge id, "#" and
                // the segment index, on the axis that the segment's step tracks.
                for (int i = 0; i < parsed.Segments; i++) tracks.Add(new TrackGap("g:" + p.Spec.Id.Value + "#" + Inv.S(i), parsed.Steps[i].TrackAxis, new[] { Refs.Segment(p.Spec.Id, i) }.ToImmutableArray()));
                // Only edges with a planned label get a label choice, built from the fifth and
                // sixth items of the label tuple.
                if (labels.TryGetValue(p.Spec.Id, out var l)) caps.Add(new LabelChoice(p.Spec.Id, l.Item5, l.Item6, 1, Zero));
            }
            var trees = _v3 ? TreeChoices(routes) : null;
            LicenceBinding? binding = _used.Count > 0
                ? new LicenceBinding(_ctx.Comparison.SizeConvention.Value ?? "", _ctx.Identity) : null;
            // Bit 2 of leg clears the lo flag and bit 1 clears the hi flag, so leg 1 gives (lo,
            // true, hi, false) and leg 3 gives false for both.
            var pair = _4.Pair is (var lo, var hi, var leg)
                ? new PairChoice[] { new(lo, (leg & 2) == 0, hi, (leg & 1) == 0) } : null;
            // The first build carries no separations or crossing permissions, so that PairUniverse
            // can list the object pairs whose separation must be decided from the planned
            // geometry.
            var outcome = Candidate.Create(_req, placements, lanes, edges, tracks, System.Array.Empty<SeparationChoice>(),
                System.Array.Empty<CrossingPermission>(), System.Array.Empty<AlignmentWindow>(), caps, _b, _d, ConventionProfile.R9,
                trees, _used.Count > 0 ? _used : null, binding, pair);
            StopIfInterrupted(outcome);
            if (outcome.Candidate is null)
                throw new Failure("CandidateRefused", $"{outcome.Refusal} {outcome.Detail}");
            var separations = new List<SeparationChoice>();
            var permissions = new List<CrossingPermission>();
            foreach (var (x, y, row) in PairUniverse.Rows(outcome.Candidate))
            {
                var isNodes = row == PairRow.NodeNode;
                if (isNodes || PairRows.NeedsSeparationChoice(row))
                {
                    // One budget step is charged for each pair that needs a decision.
                    _b.Step();
                    SeparationChoice? found = null;
                    // Sides are tried in a fixed order, Y before X and x-before-y before
                    // y-before-x, and the first side that clears is kept, so the choice is
                    // deterministic.
                    foreach (var (axis, left) in new[]
                    {
                        (Axis.Y, true), (Axis.Y, false), (Axis.X, true), (Axis.X, false)
                    })
                    {
                        // Node pairs use the fixed NodePair clearance, while other rows read the
                        // convention's stated clearance for this axis, which the code requires to
                        // be present.
                        var clearance = isNodes ? NodePair : Convention.StatedClearance(outcome.Candidate, x, y, axis)!.Value;
                        var xr = Extent(x, axis); var yr = Extent(y, axis);
                        // With left set, y must start at least the clearance after x ends;
                        // otherwise x must start that far after y ends. For x on [0, 10], y on
                        // [14, 20] and clearance 4, the gap is 14 - 10 = 4, so this side is
                        // chosen.
                        if (left ? Sub(yr.Item1, xr.Item2) >= clearance : Sub(xr.Item1, yr.Item2) >= clearance)
                        { found = new SeparationChoice(x, y, axis, left); break; }
                    }
                    // A pair with no clearing side is tolerated only for perpendicular segment
                    // pairs, which become crossing permissions; any other such pair aborts the
                    // bind.
                    if (found is not null) separations.Add(found);
                    else if (row == PairRow.SegmentSegmentPerpendicular)
                        permissions.Add(new CrossingPermission((SegmentRef)x.Id, (SegmentRef)y.Id));
                    else throw new Failure("PlannedClearanceViolated", $"the planned geometry separates no side of {x}, {y} ({row})");
                }
            }
            Note("crossing permissions", Inv.S(permissions.Count));
            // The second build adds the decided separations and permissions together with the
            // role, placement, incoming, multiway, region and around records, and the envelope
            // binds this candidate.
            outcome = Candidate.Create(_req, placements, lanes, edges, tracks, separations, permissions,
                System.Array.Empty<AlignmentWindow>(), caps, _b, _d, ConventionProfile.R9, trees,
                _used.Count > 0 ? _used : null, binding, pair, RoleChoices(), PlacementRecords(), IncomingChoices(), MultiwayChoices(),
                RegionRecord(), AroundRecord());
            StopIfInterrupted(outcome);
            if (outcome.Candidate is null)
                throw new Failure("CandidateRefused", $"{outcome.Refusal} {outcome.Detail}");
            var commitments = new List<EdgeCommitment>();
            var evidence = new List<ReturnEvidence>();
            foreach (var p in AllSorted())
            {
                // Around takes precedence; otherwise a later target row gives Forward, the same
                // row SameRow and an earlier row Return, and Return may then narrow to
                // SinkArrival.
                var cmp = rank[p.Spec.To].CompareTo(rank[p.Spec.From]);
                var rel = ForwardAround(p) ? EdgeRelation.Around : cmp > 0 ? EdgeRelation.Forward
                    : cmp == 0 ? EdgeRelation.SameRow : EdgeRelation.Return;
                if (rel == EdgeRelation.Return && SinkArrivalEdge(p)) rel = EdgeRelation.SinkArrival;
                // A Return relation is allowed only for return edges, and a return edge must get
                // Return unless it has the SameRowReturn shape and lands in SameRow; a return edge
                // classed Around or SinkArrival therefore fails.
                if (rel == EdgeRelation.Return && !p.Return)
                    throw new Failure("ForwardEdgeAgainstFlow", $"forward edge {p.Spec.Id.Value} would end in an earlier row");
                if (p.Return && rel != EdgeRelation.Return)
                {
                    if (p.Shape != Shape.SameRowReturn || rel != EdgeRelation.SameRow)
                        throw new Failure("UnsupportedReturnShape", $"return {p.Spec.Id.Value} would not end in an earlier row");
                }
                // The commitment flag is set only for the ForwardRun, CombDrop and MultiwayThrough
                // shapes.
                commitments.Add(new EdgeCommitment(p.Spec.Id, rel,
                    p.Shape is Shape.ForwardRun or Shape.CombDrop or Shape.MultiwayThrough));
                // Each return edge needs an entry in _header, and its evidence names the analysis
                // rule behind a "dominators:" prefix.
                if (p.Return) evidence.Add(new ReturnEvidence(p.Spec.Id, _header[p.Spec.Id], "dominators:" + _req.Analysis.Rule));
            }
            var restrictions = new List<MetricRestriction>();
            foreach (var n in _req.Nodes)
            {
                // Each node's planned centre becomes two restrictions against the origin, one for
                // each axis.
                restrictions.Add(new MetricRestriction("translated-content", Axis.X, NodeT(n.Id), MetricTerm.Origin, X[n.Id]));
                restrictions.Add(new MetricRestriction("translated-content", Axis.Y, NodeT(n.Id), MetricTerm.Origin, Y[n.Id]));
            }
            if (_laned)
            {
                // Boundaries run from 0 to _lanes inclusive, so borders needs _lanes + 1 entries,
                // and the pool's Y span is pinned to the inner area's MinY and MaxY.
                for (int k = 0; k <= _lanes; k++)
                    restrictions.Add(new MetricRestriction("joint-border", Axis.X, new MetricTerm(MetricTermKind.LaneBoundary, null, null, k), MetricTerm.Origin, borders[k]));
                restrictions.Add(new MetricRestriction("full-pool", Axis.Y, new MetricTerm(MetricTermKind.PoolStart, null, null, 0), MetricTerm.Origin, _inner.MinY));
                restrictions.Add(new MetricRestriction("full-pool", Axis.Y, new MetricTerm(MetricTermKind.PoolEnd, null, null, 0), MetricTerm.Origin, _inner.MaxY));
            }
            // Concrete values for the planner's parameterised dyadics: the recorded evidence becomes the
            // checker's restriction, so planned geometry and reproduced geometry are compared, not decided.
            foreach (var p in _e.Values.Where(p => p.Shape == Shape.AroundSide))
            {
                // Track k of a route is pinned from vertex k, which is where segment k starts:
                // Item1 is used for an X track and Item2 for a Y track.
                var rt = routes[p.Spec.Id];
                restrictions.Add(new MetricRestriction("corridor", Axis.X,
                    new MetricTerm(MetricTermKind.Track, null, p.Spec.Id, 1), MetricTerm.Origin, rt[1].Item1));
            }
            foreach (var p in AllSorted().Where(p => p.Shape is Shape.FanDown or Shape.OuterCorridorTop or Shape.AroundBack or Shape.UnderBack or Shape.ReturnBoth))
            {
                var rt = routes[p.Spec.Id];
                // AroundBack pins three tracks: source margin X, under-run Y and margin X.
                // UnderBack pins the same last two restrictions one segment earlier, at tracks 1
                // and 2.
                if (p.Shape == Shape.AroundBack)
                {
                    restrictions.Add(new MetricRestriction("source-margin", Axis.X, new MetricTerm(MetricTermKind.Track, null, p.Spec.Id, 1), MetricTerm.Origin, rt[1].Item1));
                    restrictions.Add(new MetricRestriction("under-run", Axis.Y, new MetricTerm(MetricTermKind.Track, null, p.Spec.Id, 2), MetricTerm.Origin, rt[2].Item2));
                    restrictions.Add(new MetricRestriction("margin", Axis.X, new MetricTerm(MetricTermKind.Track, null, p.Spec.Id, 3), MetricTerm.Origin, rt[3].Item1));
                }
                else if (p.Shape == Shape.UnderBack)
                {
                    restrictions.Add(new MetricRestriction("under-run", Axis.Y, new MetricTerm(MetricTermKind.Track, null, p.Spec.Id, 1), MetricTerm.Origin, rt[1].Item2));
                    restrictions.Add(new MetricRestriction("margin", Axis.X, new MetricTerm(MetricTermKind.Track, null, p.Spec.Id, 2), MetricTerm.Origin, rt[2].Item1));
                }
                else
                {
                    // FanDown, OuterCorridorTop and ReturnBoth pin their first track as a corridor
                    // X, and OuterCorridorTop also pins track 2's Y as the corridor above.
                    restrictions.Add(new MetricRestriction("corridor", Axis.X, new MetricTerm(MetricTermKind.Track, null, p.Spec.Id, 1), MetricTerm.Origin, rt[1].Item1));
                    if (p.Shape == Shape.OuterCorridorTop)
                        restrictions.Add(new MetricRestriction("corridor-above", Axis.Y, new MetricTerm(MetricTermKind.Track, null, p.Spec.Id, 2), MetricTerm.Origin, rt[2].Item2));
                }
            }
            // Licensed-arrival X tracks are added only when some planned edge in _e has a density
            // shape, and the loop then takes those edges in AllSorted order.
            if (_e.Values.Any(p => p.Shape is Shape.DensityStraight or Shape.DensityExitA))
                foreach (var p in AllSorted().Where(p => p.Shape is Shape.DensityStraight or Shape.DensityExitA))
                {
                    var rt = routes[p.Spec.Id];
                    restrictions.Add(new MetricRestriction("licensed-arrival", Axis.X, new MetricTerm(MetricTermKind.Track, null, p.Spec.Id, 1), MetricTerm.Origin, rt[1].Item1));
                }
            foreach (var p in AllSorted().Where(p => p.Shape == Shape.CombDrop))
            {
                var rt = routes[p.Spec.Id];
                restrictions.Add(new MetricRestriction("comb-arm", Axis.Y,
                    new MetricTerm(MetricTermKind.Track, null, p.Spec.Id, 1), MetricTerm.Origin, rt[1].Item2));
            }
            // Under _v4, each listed shape pins its track 1 Y under a restriction name chosen by
            // shape.
            if (_v4)
                foreach (var p in AllSorted().Where(p => p.Shape is Shape.BusDrop or Shape.ForwardJog or Shape.ForkDrop or Shape.SameRowCorridor))
                {
                    var rt = routes[p.Spec.Id];
                    string what = p.Shape == Shape.BusDrop ? "bus-level" : p.Shape == Shape.ForwardJog ? "jog-run"
                        : p.Shape == Shape.ForkDrop ? "fork-bus-level" : "same-row-corridor";
                    restrictions.Add(new MetricRestriction(what, Axis.Y,
                        new MetricTerm(MetricTermKind.Track, null, p.Spec.Id, 1), MetricTerm.Origin, rt[1].Item2));
                }
            // Multiway restrictions are added only when multiway parts were planned.
            if (_multiwayParts is not null) MultiwayRestrictions(restrictions, routes);
            // Joins pin track 1 X as a corridor, and JoinCorridor also pins track 2 Y as the join
            // arm.
            foreach (var p in AllSorted().Where(p => p.Shape is Shape.JoinTop or Shape.JoinCorridor))
            {
                var rt = routes[p.Spec.Id];
                restrictions.Add(new MetricRestriction("corridor", Axis.X,
                    new MetricTerm(MetricTermKind.Track, null, p.Spec.Id, 1), MetricTerm.Origin, rt[1].Item1));
                if (p.Shape == Shape.JoinCorridor)
                    restrictions.Add(new MetricRestriction("join-arm", Axis.Y,
                        new MetricTerm(MetricTermKind.Track, null, p.Spec.Id, 2), MetricTerm.Origin, rt[2].Item2));
            }
            // Under _v4, loops pin track 1 Y as the fork arm and track 2 X as the corridor, and
            // LoopCorridor adds track 3 Y as the join arm.
            if (_v4)
                foreach (var p in AllSorted().Where(p => p.Shape is Shape.LoopTop or Shape.LoopCorridor))
                {
                    var rt = routes[p.Spec.Id];
                    restrictions.Add(new MetricRestriction("fork-arm", Axis.Y,
                        new MetricTerm(MetricTermKind.Track, null, p.Spec.Id, 1), MetricTerm.Origin, rt[1].Item2));
                    restrictions.Add(new MetricRestriction("corridor", Axis.X,
                        new MetricTerm(MetricTermKind.Track, null, p.Spec.Id, 2), MetricTerm.Origin, rt[2].Item1));
                    if (p.Shape == Shape.LoopCorridor)
                        restrictions.Add(new MetricRestriction("join-arm", Axis.Y,
                            new MetricTerm(MetricTermKind.Track, null, p.Spec.Id, 3), MetricTerm.Origin, rt[3].Item2));
                }
            // A checker name is passed only when _v2 holds: the structural checker name if the
            // candidate carries a structural record, otherwise the profile's checker.
            var result = ProposalEnvelope.Bind(ProposalFamilies.Structural, outcome.Candidate, _a.Sizes, PolicyOf(_profile),
                returns: evidence, commitments: commitments, restrictions: restrictions,
                checker: _v2 ? (outcome.Candidate.CarriesStructuralRecord ? "link-compact-lanes/4+structural/1" : CheckerOf(_profile)) : null);
            if (result.Envelope is null) throw new Failure("EnvelopeRefused", $"{result.Refusal} {result.Detail}");
            // The note lists each edge that has bends as its id, its corners joined by "+", and
            // the position of its first bend; the filter guarantees that Bends[0] exists.
            Note("bends", string.Join(", ", AllSorted().Where(p => p.Bends.Count > 0)
                .Select(p => p.Spec.Id.Value + ":" + string.Join("+", p.Bends.Select(b => b.Corner)) + "@" + Inv.S(p.Bends[0].At))));
            return result.Envelope;

            // A planned object's extent along an axis: a box, a route segment with its stroke, a
            // label's claim, or a lane header's band.
            (Dyadic, Dyadic) Extent(ObjRef o, Axis axis)
            {
                switch (o.Kind)
                {
                    case ObjKind.Node:
                        var node = (NodeId)o.Id;
                        // A node spans its centre plus and minus its half width or half height.
                        return axis == Axis.X ? (Sub(X[node], HW(node)), Add(X[node], HW(node))) : (Sub(Y[node], HH(node)), Add(Y[node], HH(node)));
                    case ObjKind.Segment:
                        var segment = (SegmentRef)o.Id;
                        var path = routes[segment.Edge];
                        // Segment K runs from vertex K to vertex K + 1, and taking min and max
                        // makes the extent independent of direction, so a segment from (10, 2) to
                        // (4, 2) gives [4, 10] on X.
                        var (start, end) = (path[segment.K], path[segment.K + 1]);
                        return axis == Axis.X ? (Min(start.Item1, end.Item1), Max(start.Item1, end.Item1)) : (Min(start.Item2, end.Item2), Max(start.Item2, end.Item2));
                    case ObjKind.Label:
                        var label = labels[((LabelRef)o.Id).Edge];
                        // A label tuple holds the X span in its first two items and the Y span in
                        // the next two.
                        return axis == Axis.X ? (label.Item1, label.Item2) : (label.Item3, label.Item4);
                    case ObjKind.Header:
                        var lane = ((HeaderRef)o.Id).Lane;
                        var at = _req.LaneIndex(lane);
                        // A header's X band is its lane's pair of borders, and its Y band is its
                        // header thickness measured inward from MaxY when _flowEnd holds,
                        // otherwise from MinY.
                        if (axis == Axis.X) return (borders[at], borders[at + 1]);
                        return _flowEnd ? (Sub(_inner.MaxY, _a.Sizes.HeaderThickness[lane]), _inner.MaxY)
                            : (_inner.MinY, Add(_inner.MinY, _a.Sizes.HeaderThickness[lane]));
                    default:
                        // Any other object kind has no planned extent and aborts the bind.
                        throw new Failure("PlannedClearanceViolated", "no planned extent for " + o);
                }
            }
        }

        /// <summary>
        /// Maps an Interrupted refusal to a factory-phase stop, reported as Cancelled when
        /// cancellation was requested and as BudgetExhausted otherwise; other outcomes return to
        /// the callers' own refusal checks.
        /// </summary>
        private void StopIfInterrupted(CandidateOutcome outcome)
        {
            if (outcome.Refusal == CandidateRefusal.Interrupted)
                throw new StageBudget.StopException(StagePhase.Factory,
                    _b.Cancellation.IsCancellationRequested ? StageStop.Cancelled : StageStop.BudgetExhausted);
        }
    }
}
