/*
 * Scores and sizes parts of a materialized layout for the search run. Return edges get a key made
 * of extra lane crossings and travel along the lane axis, nodes are grouped into size classes, and
 * a stage quality record is built for one profile. Lane header sizes come from native header
 * bracket readings, cached per lane, thickness and extent. These are read first at each lane's
 * band floor and then at the largest floor. Recheck compares gate readings with the stored line
 * and block values per node and level, and drops the cached chain for the current level when a
 * height changes.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Text.Json;
using Torsavan.Layout.Candidate;
using Torsavan.Layout.Evaluation;
using Torsavan.Layout.Measurement;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;
using Exact = Torsavan.Layout.Measurement.Exact;

namespace Torsavan.Layout.Search;

internal static partial class ThirdProfileSearch
{
    private sealed partial class Run
    {
        /// <summary>
        /// Ranks a leaf by its return edges. Crossings counts lanes a return route enters beyond
        /// those between its end lanes. TurnInk sums the absolute travel along the lane axis over
        /// all return segments, as exact dyadics converted from the float coordinates.
        /// </summary>
        private (int Crossings, Dyadic TurnInk) ReturnKey(Result r)
        {
            var m = r.Leaf.Materialized;
            var req = _ad.Request;
            // Without an analysis no edge is a return, so the key is (0, zero).
            var returns = req.Analysis?.Returns.Select(x => x.Edge).ToHashSet() ?? new HashSet<EdgeId>();
            // In top-down and bottom-up flows the lane spans and the tracked route coordinate are
            // both taken on Y; otherwise on X.
            bool vertical = req.Map.Direction is FlowDirection.TopDown or FlowDirection.BottomUp;
            // Lanes are sorted by their low edge so that lane indices follow position, and an
            // index difference then counts the lanes between two lanes.
            var lanes = m.Lanes.Select(l => (Id: l.Id,
                    Lo: Dyadic.FromBinary32(vertical ? l.Bounds.Y : l.Bounds.X),
                    Hi: Dyadic.FromBinary32(vertical ? l.Bounds.Y + l.Bounds.Height : l.Bounds.X + l.Bounds.Width)))
                .OrderBy(l => l.Lo, DyadicOrder).ToList();
            // The lane holding a main-axis coordinate, and whether a lane overlaps a travelled span.
            int LaneOf(Dyadic at) => lanes.FindIndex(l => l.Lo <= at && at <= l.Hi);
            // Overlap is strict at both ends, so a segment that only touches a boundary does not
            // enter the next lane. LaneOf is inclusive, and on a shared boundary it returns the
            // lower-placed lane because FindIndex takes the first match.
            static bool inside_((LaneId Id, Dyadic Lo, Dyadic Hi) lane, Dyadic lo, Dyadic hi) => lane.Lo < hi && lo < lane.Hi;
            int crossings = 0;
            Dyadic turn = Dyadic.Zero;
            foreach (var route in m.Routes.Where(r => returns.Contains(r.Id)).OrderBy(x => x.Id, EdgeId.Ordinal))
            {
                // Sequence of lane indices the route passes through, with consecutive repeats
                // collapsed.
                var order = new List<int>();
                for (int i = 0; i + 1 < route.Points.Length; i++)
                {
                    var a = route.Points[i]; var b = route.Points[i + 1];
                    var a0 = Dyadic.FromBinary32(a.Item1); var a1 = Dyadic.FromBinary32(a.Item2);
                    var b0 = Dyadic.FromBinary32(b.Item1); var b1 = Dyadic.FromBinary32(b.Item2);
                    var main0 = vertical ? a1 : a0; var main1 = vertical ? b1 : b0;
                    // Travel is added before the lane check, so TurnInk is still counted when
                    // there are no lanes.
                    var d = Sub(main1, main0); turn = Add(turn, d.Sign < 0 ? -d : d);
                    if (lanes.Count == 0) continue;
                    Dyadic lo, hi;
                    // A segment that does not move on this axis stays in one lane and records only
                    // the lane at that coordinate, if there is one.
                    if (main0 == main1)
                    {
                        int lk = LaneOf(main0);
                        if (lk >= 0 && (order.Count == 0 || order[^1] != lk)) order.Add(lk);
                        continue;
                    }
                    if (main0 <= main1) { lo = main0; hi = main1; }
                    else { lo = main1; hi = main0; }
                    var inside = Enumerable.Range(0, lanes.Count)
                        .Where(li => inside_(lanes[li], lo, hi)).ToList();
                    // Lanes are listed in travel direction. Example: lanes [0,100], [100,200],
                    // [200,300] and segments 50→250 then 250→150 give order 0,1,2,1.
                    if (main1 < main0) inside.Reverse();
                    foreach (var li in inside)
                        if (order.Count == 0 || order[^1] != li) order.Add(li);
                }
                if (lanes.Count == 0) continue;
                var a2 = lanes.FindIndex(l => l.Id == req.Node(route.From).Lane); var b2 = lanes.FindIndex(l => l.Id == req.Node(route.To).Lane);
                // A direct route visits its two end lanes and every lane between them; if either
                // end lane is not found, one lane is expected. In the example, a route from lane 0
                // to lane 1 expects 2 and adds 4 − 2 = 2 crossings.
                int expected = a2 >= 0 && b2 >= 0 ? Math.Abs(b2 - a2) + 1 : 1;
                crossings += Math.Max(0, order.Count - expected);
            }
            return (crossings, turn);
        }

        /// <summary>
        /// Nodes share a class when their kind maps to the same ClassUnit pair and their boxes have
        /// equal width and height.
        /// </summary>
        private int ClassesOf(LeafOutcome leaf)
        {
            var classes = new HashSet<((int Unit, int Close), float Width, float Height)>();
            foreach (var n in leaf.Materialized.Nodes)
                classes.Add((ClassUnit(_ad.KindOf(n.Id)), n.Box.Width, n.Box.Height));
            return classes.Count;
        }

        private StageQuality QualityOf(int stage, ProposalSlot slot, StructuralProposal proposal,
            LeafOutcome leaf, Dyadic? turnScore, int bands)
        {
            // Any other profile gets no stage quality.
            if (_options.Profile != "link-compact-lanes/4") return null;
            var m = leaf.Materialized;
            var classes = new HashSet<((int, int), float, float)>();
            int deepest = 0, containment = 0;
            foreach (var n in m.Nodes)
            {
                classes.Add((ClassUnit(_ad.KindOf(n.Id)), n.Box.Width, n.Box.Height));
                // A node without a line count counts as one line. Deepest is the largest count and
                // containment is the sum of the counts.
                int r = (int)(n.LineCount ?? 1);
                deepest = Math.Max(deepest, r);
                containment += r;
            }
            var envelope = proposal.Envelope;
            (int Ar, int Gap) geometry;
            // Validated authorized transitions reach GeometryTerms only when this option is set,
            // the candidate has multiway partitions and the leaf has been validated.
            if (_options.StageQualityFive && !envelope.Candidate.MultiwayPartitions.IsEmpty
                && leaf.Validated is { } validated)
                geometry = GeometryTerms.Of(m, envelope.Candidate, envelope.FoldPlan,
                    envelope.Candidate.SinkArrivals, validated.AuthorizedTransitions);
            else
                geometry = GeometryTerms.Of(m, envelope.Candidate, envelope.FoldPlan,
                    envelope.Candidate.SinkArrivals);
            int arrowheadReversals = geometry.Ar;
            int arrowheadGap = geometry.Gap;
            // At a stage whose Base is zero, line depth and line total are reported as zero and
            // LinesCompared is false.
            bool committed = Base(stage) == 0;
            // The last argument is 0 for the default departure convention and 1 otherwise.
            // SizeArea is filled only when _textBox is set.
            var quality = new StageQuality(
                arrowheadReversals, classes.Count, committed ? 0 : deepest,
                committed ? 0 : containment,
                turnScore ?? Dyadic.Zero, bands,
                slot.D == Convention.DepartureDefault ? 0 : 1)
            { AgainstFlow = arrowheadGap, LinesCompared = !committed,
              Version = QualityName(_options), SizeArea = _textBox ? DrawnArea(m) : null };
            return quality;
        }

        /// <summary>
        /// Sizes every lane that has a header. On success the reason is empty; otherwise sizes is
        /// null and the reason names the missing or unusable records. Every reading goes through
        /// Buf, so the native source is asked only about combinations not read before.
        /// </summary>
        private (Dictionary<LaneId, HeaderSizing> Sizes, string Reason) HeaderBrackets(INativeSizeSource native, IMeasurementMeter meter)
        {
            var headered = _request.Request.Lanes.Where(l => l.HasHeader).ToList();
            var sizes = new Dictionary<LaneId, HeaderSizing>();
            // With no headed lanes the result is an empty map and no reason.
            if (headered.Count == 0) return (sizes, "");
            bool vertical = _request.Request.Map.Direction is FlowDirection.TopDown or FlowDirection.BottomUp;
            // Padding added to a measured header line before it is used as a narrower extent.
            var thicknessPad = vertical ? Dyadic.FromInteger(12) : Dyadic.FromInteger(8);
            var inner = _request.Request.Map.ToPlan(_request.Sizes.Inner);
            // The full extent is the inner plan's X span.
            var cross = Sub(inner.MaxX, inner.MinX);
            var missing = new List<string>();
            var floors = new Dictionary<LaneId, (Dyadic Floor, NativeHeaderReading At)>();
            // Each bracket is read once per lane, thickness and extent.
            NativeHeaderReading Buf(LaneId lane, Dyadic thickness, Dyadic extent)
            {
                // Null readings are cached too, so a missing record is not requested again.
                if (!_brackets.TryGetValue((lane, thickness, extent), out var reading))
                    _brackets[(lane, thickness, extent)] = reading = native.HeaderBracket(_context, _request, lane, thickness, extent, meter);
                return reading;
            }
            foreach (var lane in headered)
            {
                // A lane with no band floor is read at thickness zero.
                var floor = _context.HeaderBandFloor(lane.Id) ?? Dyadic.Zero;
                floors[lane.Id] = (floor, Buf(lane.Id, floor, cross));
            }
            // An unusable reading stops the method at once. Missing readings are gathered so that
            // the reason lists every lane lacking a floor reading.
            foreach (var (laneId, bracket) in floors)
            {
                if (bracket.At is null) missing.Add($"{laneId.Value} at its band floor and E_max");
                else if (bracket.At.Unusable is { } why)
                    return (null, $"the header bracket record of lane {laneId.Value} supplies no premise: {why}");
            }
            if (missing.Count > 0)
                return (null, $"no header bracket record for {string.Join(", ", missing)}; "
                    + "their intents go to the missing-query file");
            // T* is the thickest band floor, and every lane is sized at this common thickness. The
            // unseeded Aggregate needs at least one element, and headered is non-empty here.
            var tStar = floors.Values.Select(b => b.Floor).Aggregate(Max);
            foreach (var lane in headered)
            {
                var (floor, floorReading) = floors[lane.Id];
                // A lane whose floor already equals T* reuses its first reading.
                var at = floor == tStar ? floorReading : Buf(lane.Id, tStar, cross);
                if (at is null) missing.Add($"{lane.Id.Value} at T* and E_max");
                else if (at.Unusable is { } why)
                    return (null, $"the header bracket record of lane {lane.Id.Value} at T* "
                        + $"supplies no premise: {why}");
                else
                {
                    // The narrow extent is the measured line length plus padding, rounded by
                    // SizePolicy.RoundUpToQuarter. It is probed only when it fits within the full
                    // extent, and its line count can only raise the lane's count.
                    var cLine = SizePolicy.RoundUpToQuarter(Add(at.LineLength, thicknessPad));
                    int lines = at.Lines;
                    if (cLine <= cross)
                    {
                        var atMin = Buf(lane.Id, tStar, cLine);
                        // A missing narrow reading skips this lane but still checks the rest; the
                        // final result then fails.
                        if (atMin is null) { missing.Add($"{lane.Id.Value} at T* and E_min"); continue; }
                        if (atMin.Unusable is { } w)
                            return (null, $"the header bracket record of lane {lane.Id.Value} "
                                + $"at E_min supplies no premise: {w}");
                        lines = Math.Max(lines, atMin.Lines);
                    }
                    // Line length and block height come from the full-extent reading at T*; only
                    // the line count may come from the narrow reading.
                    sizes[lane.Id] = new(tStar, at.LineLength, at.BlockHeight, lines);
                }
            }
            return missing.Count > 0 ? (null, $"no header bracket record for {string.Join(", ", missing)}; "
                + "their intents go to the missing-query file") : (sizes, "");
        }

        /// <summary>
        /// Ties return the first argument.
        /// </summary>
        private static Dyadic Max(Dyadic a, Dyadic b) => a >= b ? a : b;

        public Func<int, string> BreachProbe { get; init; }

        public Action<HeldCandidate> HeldProbe { get; init; }

        public Action<RouterAlternatives, RouterMeter> RouterProbe { get; init; }

        /// <summary>
        /// For each sized node that the gate read, compares the reading with the line count and
        /// block stored for the current level. Returns a description of the nodes whose height need
        /// changed, or null when none did.
        /// </summary>
        private string Recheck(NativeGate gate)
        {
            var stretched = new List<string>();
            foreach (var n in _ad.SizedNodes)
            {
                if (!gate.NodeReadings.TryGetValue(n.Id.Value, out var r)) continue;
                var key = (n.Id, _level);
                if (r.Item1 == _lines[key] && r.Item2 == _blocks[key]) continue; // stable
                var fresh = NativeSizeProvider.HeightNeed(
                    NativeQueries.PresetOf(_context.NodeAuthoring(n.Id).Value.Item1).Value,
                    Exact.FromDyadic(r.Item2),
                    NativeSizeProvider.NeedFloor(_context, n.Id).Item2).Value;
                // When the fresh need equals the current height, the stored line and block values
                // stay as they were, so the same reading is compared again on the next call.
                if (fresh == _ad.Sizes.Nodes[n.Id].Height) continue;
                // A height change whose ratio still holds describes the same grid and is not redone.
                if (_ratio && RatioHolds(_ad.Sizes.Nodes[n.Id].Height, fresh)) continue;
                // Updates are written under the current level and under the level LevelOf gives
                // for the node; when the two are equal, the same entry is written twice.
                int level = NativeSizeProvider.LevelOf(_context, n.Id, _level);
                // Counts how often each node and level was stretched, starting from zero.
                _rechecks[key] = _rechecks.GetValueOrDefault(key) + 1;
                foreach (var k in new[] { key, (n.Id, level) })
                {
                    // Only the height part of the stored need is replaced; its first component is
                    // kept.
                    _needs[k] = (_needs[k].Item1, fresh);
                    _lines[k] = r.Item1;
                    _blocks[k] = r.Item2;
                }
                stretched.Add($"{n.Id.Value} to height {fresh.ToFractionString()} "
                    + $"({r.Item1.ToString(CultureInfo.InvariantCulture)} lines, block {r.Item2.ToFractionString()})");
            }
            if (stretched.Count == 0) return null;
            // Any stretched node drops the cached chain for the current level.
            _chains.Remove(_level);
            return string.Join(", ", stretched);
        }

        /// <summary>
        /// Counts bends on routes that leave decision nodes. Return edges and members of incoming
        /// trees are excluded.
        /// </summary>
        private int DecisionBendsOf(MaterializedDrawing drawing, Candidate.Candidate candidate)
        {
            var onReturn = new HashSet<EdgeId>(
                _ad.Request.Analysis?.Returns.Select(r => r.Edge) ?? Enumerable.Empty<EdgeId>());
            foreach (var tree in candidate.Trees)
                if (tree.Incoming)
                    onReturn.UnionWith(tree.Members);
            int bends = 0;
            foreach (var route in drawing.Routes)
            {
                if (onReturn.Contains(route.Id)) continue;
                if (_ad.KindOf(route.From) != ShapeKind.Decision) continue;
                for (int i = 1; i + 1 < route.Points.Length; i++)
                {
                    var a = route.Points[i - 1]; var b = route.Points[i]; var c = route.Points[i + 1];
                    // A segment counts as horizontal when its endpoints share Item2, and an
                    // interior point is a bend when its two segments differ in this. Example:
                    // (0,0), (10,0), (10,5) gives one bend.
                    bool bxDiff = a.Item2 == b.Item2;
                    bool cxDiff = b.Item2 == c.Item2;
                    if (bxDiff != cxDiff)
                        bends++;
                }
            }
            return bends;
        }

        /// <summary>
        /// Sums the Manhattan length of every route whose id is in edges, in double precision from
        /// the float coordinates.
        /// </summary>
        private static double InkLength(MaterializedDrawing drawing,
            ImmutableArray<EdgeId> edges)
        {
            double l = 0;
            foreach (var r in drawing.Routes)
                if (edges.Contains(r.Id))
                    for (int i = 0; i + 1 < r.Points.Length; i++)
                        l += Math.Abs(r.Points[i + 1].Item1 - r.Points[i].Item1)
                           + Math.Abs(r.Points[i + 1].Item2 - r.Points[i].Item2);
            return l;
        }
    }
}
