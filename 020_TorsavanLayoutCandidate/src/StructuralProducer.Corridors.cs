using System.Collections.Immutable;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Model;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Candidate;

/// <summary>
/// Produces a candidate for a band in the elected class from pre-resolved structure (§18), with no
/// search. It detects the family from the pairs and columns (§14.1, §15.1, §13.2, §16.1) and the
/// background class from its structure (§5.2, §12.3, §19.2); an arrival it cannot be stated for
/// refuses (Rule 104).
/// </summary>
/// <remarks>
/// This is a sibling of the pair-pattern producer, not a path through it: BandPatternProducer keys
/// on tiers, endpoint kinds and reversal polarity, and matching this band's cards into it would
/// force a distance voice. Tiers therefore decide nothing here, by licensing — the branch of
/// record (§17.3) is whichever it you way, and two branches that agree give one band. The order of
/// this class is fixed and records no Gödel order (§3.10).
/// </remarks>
public static partial class StructuralProducer
{
    private sealed partial class Run
    {
        /// <summary>
        /// Sizes each return corridor from the state as far as it is settled (§14), walking edges and nodes in identifier order so nothing depends on discovery order (§3.10, §11.1). Run once on the placement-derived state (Rule 57): the per-track join is kept here, with the mirrored and pre-placement passes kept on this pass's exact lo-then-Ord choices, so derived and resolved travel agree; the owning stage repairs the first pass's silence (Rule 91.7), and the abstraction of Rule 96.11 matches every consumer (Rule 96.8): the mirrored pass (§14.3) used to float its minimum above the height of a header left of its source by half a stroke, because this pass floats an alternate-lead header over its whole left-union box and the cross test read one (Rule 57.2).
        /// </summary>
        /// <param name="off">The minimum horizontal corridor position of each node (§14.7): §14.3's horizontal estimate over whole column boxes stops being a bound once the tracks meet (§14.2). Empty before a placement; the corridor then counts the cards that rise above it but not the feeds that stop against it, so each corridor comes out one chord too short and a second neighbouring free-track corridor joins itself into it. The mirrored pass (§14.3) feeds its own placement's margins.</param>
        /// <param name="y">Centre heights per node, the shared copy the placement-derived corridor pass and the mirrored pass differ in (§53.4, §54.1, §55.1): the fixed estimate before any placement, (1.7,1)·layer + row − ½ in the mirrored view (§14.3), the derived heights once minimum spans are known. Non-laned columns share one dictionary (§54.4).</param>
        private void Corridors(Dictionary<NodeId, Dyadic> y, Dictionary<NodeId, Dyadic> off)
        {
            // Closed-interval overlap test: the span [start, mw] meets [nb, ni] when each starts
            // no later than the other ends, so spans that only touch at an end still meet.
            bool Meets(Dyadic start, Dyadic mw, Dyadic nb, Dyadic ni) => mw >= nb && start <= ni;

            // Whether the corridor just sized joins an already-sized one on the same track and side:
            // the feed that stops against a corridor's top card tests the minimum position once the
            // tracks meet (Rule 56.42), and only one with a neighbour. Mutually positioned
            // neighbours are costed as §28.4's alignment, not counted here, so their corridors do not
            // pad each other past their own profit.
            // Under the treerun support the header GC is given no columns at all (Rule 96.15): §10.3 stops speaking at the confluence and each on-path header rides a vertical lane to it instead, and the ordinary tracks on the run's far side are decided by its cards at ½·S — the lane turns at the confluence's centre, so the 0.7·S top-of-card gap it once had is gone and a card that reaches the new bottom gap meets the flown header, while a tall card that does not is told the header stopped against it on no geometry the placement carries. The band's columns differ only in that one access rule — §27's home column is untouched — so when the band has none, (Rule 96.12) the same GC runs against empty columns, the contribution the column vocabulary deletes.
            var columns = !_laned && ColumnMode(out var lanes) ? lanes! : NoColumns;
            // Half-stroke clearance added beyond each obstacle's edge.
            var hc = Add(_d, HalfStroke);
            // Kept in covering order, so the crossing search below is (Rule 48.5).
            var labels = new List<(EdgeId, NodeId, Dyadic, Dyadic, Dyadic, Dyadic)>();
            // Labels are collected in sorted order, skipping processes, before any corridor is
            // sized, so every corridor tests against the same label set.
            foreach (var p in AllSorted().Where(q => q.Spec.HasLabel && !IsProcess(q)))
            {
                // Stops where the settled spans do (Rule 96.8/9). A process has no header of its own, so it registers neither an exclusion nor a crossing (Rule 101.2).
                (Dyadic, Dyadic)? l = Label(p, y, columns);
                // A label with no extent resolved over the current columns reserves nothing.
                if (!l.HasValue) { continue; }   // no horizontal extent to hold to (Rule 56.46.3).
                // Each entry stores the edge, its source, the label's horizontal ends, and a band
                // of height ±_d around the source's centre.
                labels.Add((p.Spec.Id, p.Spec.From, l.Value.Item1, l.Value.Item2, Sub(y[p.Spec.From], _d), Add(y[p.Spec.From], _d)));
            }

            // The side bound a corridor must clear over its whole business history (§14.4, Rule 48.4):
            // its own outgoing labels, and the processes of edges still to be sized. Collected once,
            // up front, so reaching below the nodes without their own landing does not make the GC
            // read the ordering of term before the run that would set it (Rule 48.5).
            var earlier = new List<(EdgePlan, int, int, Dyadic, Dyadic, Dyadic)>();   // edge, track, side, span, corridor position

            // Processes (§18, Rule 101): a return on its own track, alone on its side, meeting its
            // branches' exclusion spans; one joining a backward jump's L starts from the run's corridor
            // (Rule 101.9), and one joining a header run is held clear of the covering intervals as any
            // other run must be (Rule 51.3). Each joined corridor steps off its track's corridors (Rule 101.10), the
            // appointed pass on distinct ones (Rule 101.17.1).
            // §14.3 seeds the GC of a lane with no corridor yet; the mirrored GC of one with a chain and no
            // corridor ahead of it (Rule 53.4.1). A non-laned column's standing edge is traversable, so
            // its GC runs against the shared column heights — the fixed estimate the placements measure
            // and the mirrored pass preserves (Rule 54.4.2); the placement-derived pass renders them
            // empty, and each edge's gap is then measured on its own span over the columns it occupies
            // (Rule 55.1), so its own tracks cost nothing once the spans reach the settled heights.
            foreach (var l in _e.Values.Where(IsProcess)
                         .OrderBy(q => Sub(Max(y[q.Spec.From], y[q.Spec.To]), Min(y[q.Spec.From], y[q.Spec.To])), Comparer<Dyadic>.Create((a, c) => a.CompareTo(c)))
                         .ThenBy(q => q.Spec.Id, EdgeId.Ordinal))
            {
                // The sort puts the shortest vertical span first, with the edge id breaking ties,
                // so the inner corridors are sized before the outer ones that nest around them.
                var u = l.Spec.From;   // the side's end
                var h = l.Spec.To;     // the header
                var sg = l.Sign;
                var track = TrackOf(u, columns);
                // A node's place across the track from u, turned so that positive points toward
                // the side the corridor runs on, plus the given offset; off is empty before a
                // placement, and every node then stands level with u.
                Dyadic WidthAt(NodeId n, Dyadic offset) => sg > 0
                    ? Add(Sub(off.GetValueOrDefault(n, Zero), off.GetValueOrDefault(u, Zero)), offset)
                    : -Add(Sub(off.GetValueOrDefault(n, Zero), off.GetValueOrDefault(u, Zero)), offset);
                // It stacks on by its own standing chord and joins the run at the header it starts
                // on (Rule 51.2, Rule 48.13); every temporal bound is the fold's (Rule 58.5, Rule 53.4.2).
                var yMin = Min(y[u], y[h]);
                var yMax = Max(y[u], y[h]);
                // The side's border horizontals stand off along their chord, plus one epsilon when
                // the return reverses polarity from the edge it branches from (Rule 48.13, Rule 51.2).
                var gapHd = l.Shape == Shape.AroundSide
                    ? Max(Add(HW(u), hc), Add(HW(h), hc), Add(HW(u), _d), Add(HW(h), ProtectedArrival))
                    : Add(HW(u), hc);   // past the mark and its catch (Rule 51.2.3), at least the run's 0.5·S chord (Rule 51.7)
                // A corridor on the header's own track must also clear the header's horizontal
                // extent.
                if (l.Shape == Shape.OuterCorridor && TrackOf(h, columns) == track)
                {
                    // The header is on its own track, beyond: the spine uses one standing gap for
                    // the whole track, so the corridor meets the header's own horizontal too (Rule 51.7, Rule 96.1).
                    gapHd = Max(gapHd, Add(WidthAt(h, Zero), Add(HW(h), ProtectedArrival)));
                }
                if (SourceRunLabel(l))
                {
                    // Standing clear of the target's label, and of the first branch's own label too
                    // when the confluence rides short (Rule 35.6, Rule 50.7): with the lane left on the
                    // record that clause's "at the target's level" met it here one BendClear higher.
                    gapHd = Max(gapHd, Add(Add(Add(HW(u), _d), _label[l.Spec.Id].Item1), BendClear));
                }
                // Every label below that crosses its track at run height besides, announced at edge
                // variables only when actually placed (§14.4.1): a fold over precomputed indices.
                foreach (var n in _req.Nodes.Select(n => n.Id).OrderBy(n => n, NodeId.Ordinal))
                {
                    // Every inner loop ticks the step budget, so large bands spend it in
                    // proportion to the pairs tested.
                    _b.Step();
                    // A node on this track whose box meets the return's vertical span pushes the
                    // corridor out past the node's width.
                    if (TrackOf(n, columns) == track && Meets(Sub(y[n], HH(n)), Add(y[n], HH(n)), yMin, yMax))
                        gapHd = Max(gapHd, Add(Add(WidthAt(n, Zero), HW(n)), hc));
                }
                foreach (var (id, f, lT, hT, lA, hA) in labels)
                {
                    _b.Step();
                    // Above or below any one: its track meets ours at the run's height (Rule 56.46.10).
                    if (id.Equals(l.Spec.Id) || TrackOf(f, columns) != track || !Meets(lA, hA, yMin, yMax)) continue;
                    gapHd = Max(gapHd, Add(Max(WidthAt(f, lT), WidthAt(f, hT)), hc));
                }
                // An alternate-lead return's corridor crosses the return bundle of any other return
                // whose column the two runs pass between on opposite sides of the source (§28.7.2,
                // Rule 63.7.9.5): each crossing clear of its own horizontal. A standing or fixed-fold
                // return says nothing to it; one corridor lying along another's exclusion is §14.4.3.
                foreach (var m in AllSorted().Where(r => !r.Return))
                {
                    _b.Step();   // the two return chords, each a bundle this run's feed can listen to (Rule 51.3).
                    if (_laned) foreach (var (a, far) in new[] { (m.Spec.From, m.Spec.To), (m.Spec.To, m.Spec.From) })
                    {
                        // The clash is a listen, not a read (§14.3, Rule 59.4.3): a corridor along
                        // a return's exclusion span. Under lanes the bundle is the return's own
                        // chord (§27.6): the track-ordered chains the pass announces are cards,
                        // and a corridor is not one of them. Under columns a persisting return's
                        // bundle is its own column's standing chord too (Rule 63.7.9.5); only a
                        // column-changing run is met by another alternate-lead run's corridor.
                        if (TrackOf(a, columns) != track || LaneOf(far) == LaneOf(a) || !Meets(Sub(y[a], HH(a)), Add(y[a], HH(a)), yMin, yMax)) continue;
                        // A return toward the smaller lane ends in unit steps, each turning west at a chain row's lane; the chain row below the source sits on the track border (§18.7), so its turning row is not yet a chain card. Its corridor runs at the gap-horizontal's height (Rule 51.2.3), strictly below that line, and meets no such run; the residual use is the design's: one bend at the source's own lane.
                        if (LaneOf(far) > LaneOf(a) ? sg == 1 : sg == -1)
                        {
                            // A crossing into another lane is tolerated only for a side-back
                            // return at its own source end, or when both edges belong to the same
                            // joining tree; every other crossing refuses the layout.
                            var clear = l.Shape == Shape.SideBack && a.Equals(u)
                                || l.Tree is { Join: true } tree && ReferenceEquals(m.Tree, tree);
                            if (!clear) throw new Failure("ReturnCorridorBlocked",
                                $"the corridor of return {l.Spec.Id.Value} on {(sg > 0 ? "Right" : "Left")} would cross edge {m.Spec.Id.Value} into another lane");
                        }
                    }
                }
                // Only corridors already sized on the same track and the same side can collide
                // with this one; each is tested in the order it was added.
                foreach (var (p, Tk, Ss, lo, hi, ks) in earlier.Where(e => e.Item2 == track && e.Item3 == sg))
                {
                    _b.Step();
                    if (!Meets(lo, hi, yMin, yMax)) continue;
                    // Two returns on one side of one track whose spans meet must nest, one span
                    // inside the other; spans that only partly overlap cannot be stacked and
                    // refuse the layout.
                    if (!(lo >= yMin && hi <= yMax || yMin >= lo && yMax <= hi))
                        throw new Failure("ReturnCorridorsInterleave",
                            $"returns {p.Spec.Id.Value} and {l.Spec.Id.Value} have interleaving spans on one side of one track");
                    // The separation is measured outward from this source's minimum position to
                    // the earlier corridor, with the sign flipped on the left side, so the new
                    // corridor clears the nested one by at least Unlabelled.
                    var sep = sg > 0 ? Sub(ks, off[u]) : Sub(off[u], ks);   // trans(Ē,Ē′) = 1 (Rule 56.7.3)
                    gapHd = Max(gapHd, Add(sep, Unlabelled));
                }
                // The return's own label's columns, which its corridor must keep clear of (Rule 56.46.6),
                // resolved over its bundle's settled widths (Rule 96.8) like every other label extent.
                // A label determines its span only when every column it spans is settled (§15.14.4): a
                // process's label sits beside its corridor and keeps its own column, so a estimate that
                // still stretches it across the ordinary tracks it crosses is excluded before it can
                // push their corridors clear of a label none of them belongs to — the mirrored GC's
                // sub-stroke distortion, and Rule 56.46.1's reading for a process as for any other label.
                if (ProcessCorridorLabel(l)) gapHd = Max(gapHd, CorridorLabelClearance(l, track, sg, columns, y, off, labels, earlier));
                // Per joined track at which a neighbouring corridor is already sized (Rule 56.42).
                gapHd = JoinedCorridorNeed(l, gapHd, off, columns);
                // The corridor offset is rounded up to an integer so it never falls short of the
                // largest clearance collected above; a need of 2½ gives 3.
                var t = CeilInt(gapHd);
                l.CorridorOffset = t;
                // The recorded corridor position is the source's minimum position pushed outward
                // by the offset on the return's side, so a right-side return with off[u] = 4 and t
                // = 3 sits at 7, and a left-side one at 1.
                earlier.Add((l, track, sg, yMin, yMax, sg > 0 ? Add(off[u], t) : Sub(off[u], t)));
                if (l.Spec.HasLabel && Label(l, y, columns) is { } reserved)
                    labels.Add((l.Spec.Id, l.Spec.From, reserved.Item1, reserved.Item2, Sub(y[l.Spec.From], _d), Add(y[l.Spec.From], _d)));
                // A corridor that runs up a column behind nodes whose height it would meet names them: that
                // meeting is the corridor's requirement (§14.4.1), so the pass that sizes it reads them
                // rather than deriving a height the corridor's own context bounds (Rule 57.2.1). Keyed by node,
                // not column: ids match nodes exactly while columns are only a grouping (§4.3), so a header
                // left of its source can share the returnee's lane without meeting its corridor.
                foreach (var n in _req.Nodes.Select(n => n.Id).Where(n => TrackOf(n, columns) == track).OrderBy(n => n, NodeId.Ordinal))
                {
                    _b.Step();
                    // Only nodes whose width lies strictly between zero and the corridor offset
                    // block it; a zero-width node and one reaching past the corridor are not
                    // counted here.
                    if (Meets(Sub(y[n], HH(n)), Add(y[n], HH(n)), y[u], y[u]) && WidthAt(n, Zero) > Zero && WidthAt(n, Zero) < t)
                        throw new Failure("ReturnSideBlocked", $"node {n.Value} lies between return {l.Spec.Id.Value}'s source {u.Value} and its corridor");
                    // The run's label stands off the node at its own height whenever the two are on the same
                    // side (§14.4.1), and nowhere needholds that side's corridor: a label wider than its span
                    // (Rule 63.6) puts only the overflow here. Not at the far end, where the run stops beside the
                    // node rather than clear of it (§35.4, Rule 96.5): at x = 0 the corridor is already dictated
                    // by the identifier order, so a sizing pass that left it on the track reports the real
                    // defect as a missed clearance (Rule 97.3.4).
                    if (SourceRunLabel(l) && !IsDecision(u) && SourceRunLabelBlocked(l, n, y, WidthAt(n, Zero)))
                        throw new Failure("ReturnSideBlocked", $"node {n.Value} lies beside the label of return {l.Spec.Id.Value} on its source run");
                    // The corridor tests the alternate-lead card over its whole span from the top gap (§14.4.1,
                    // Rule 48.13), so a node whose box on that chord's column reaches up into it stands in its way:
                    // two cards may not descend the alternation's one path (Rule 11.3). A corridor lying between the
                    // node and its own header carries no alternate-lead card to meet any more than a label's does
                    // (Rule 51.3), so the header's label speaks for that stretch and the span is exempt; a process
                    // beside its own source is rejected outright (Rule 101.2).
                    if (l.Shape is Shape.AroundSide or Shape.OuterCorridor && TrackOf(h, columns) == track
                        && Meets(Sub(y[n], HH(n)), Add(y[n], HH(n)), y[h], y[h]) && WidthAt(n, Zero) > WidthAt(h, Zero) && WidthAt(n, Zero) < t)
                        throw new Failure("ReturnCorridorBlocked", $"node {n.Value} lies between return {l.Spec.Id.Value}'s corridor and its header {h.Value}");
                }
                Note($"corridor {l.Spec.Id.Value}", $"{l.Shape} on {(sg > 0 ? "Right" : "Left")}, {t.ToFractionString()} from {u.Value}");
            }

            // A back-to-front return keeps its column's vertical and its target's top gap (§51.3), so
            // it drops its U at a fixed distance under the lowest band art of its target (the header,
            // its label, or a circulated node below the cell) and rises to the gap's height: the run's internal bulb is the minimal-length
            // vertical of its column (§51.5.2), fixed under every knob. The margin is the
            // laned form's number taken from its own geometry: the smallest dyadic whose 1,7·S-wide
            // view of the span clears every column of it (§45.14).
            foreach (var p in AllSorted().Where(q => q.Shape is Shape.UnderBack or Shape.AroundBack))
            {
                var lo = Math.Min(LaneOf(p.Spec.From), LaneOf(p.Spec.To));
                var hi = Math.Max(LaneOf(p.Spec.From), LaneOf(p.Spec.To));
                var un = p.Spec.From;
                // As WidthAt, from the return's target toward the side the margin runs on.
                Dyadic Width(NodeId n, Dyadic offset) => p.Sign > 0
                    ? Add(Sub(off.GetValueOrDefault(n, Zero), off.GetValueOrDefault(p.Spec.To, Zero)), offset)
                    : -Add(Sub(off.GetValueOrDefault(n, Zero), off.GetValueOrDefault(p.Spec.To, Zero)), offset);
                var gap = Add(y[p.Spec.From], HH(p.Spec.From));
                foreach (var n in _req.Nodes.Select(n => n.Id).OrderBy(n => n, NodeId.Ordinal))
                {
                    _b.Step();
                    // Any node whose lane lies within the inclusive lane range of the two ends can
                    // lower the run, and it becomes the element the run is measured from.
                    if (LaneOf(n) >= lo && LaneOf(n) <= hi
                        && Add(y[n], HH(n)) > gap) { gap = Add(y[n], HH(n)); un = n; }
                }
                foreach (var (_, id, _, hT, _, ks) in labels)   // any label between the lanes (Rule 58.7.1.3)
                {
                    _b.Step();
                    // A label's lower extent lowers the run as well, in which case the run is
                    // measured from that label's source node.
                    if (LaneOf(id) >= lo && LaneOf(id) <= hi && ks > gap)
                    {
                        gap = ks;
                        un = id;   // the band art the bulb stands below, most-lowered first (Rule 61.3)
                    }
                }
                p.UnderNode = un;
                // The under offset is the lowest blocking bottom minus that element's own centre,
                // plus a half-stroke clearance, rounded up; a bottom at 9, a centre at 6 and a
                // clearance of ½ give 4.
                p.UnderOffset = CeilInt(Add(Sub(gap, y[un]), hc));   // run height − edge height = offset (Rule 64.6.2)
                // Height of the under run, measured from the element it passes beneath.
                var top = Add(y[un], p.UnderOffset);   // u_Ē = q_w + trans(w,Ē) (Rule 56.7.5)
                // Past its target by a standoff that meets every node and label between and their borders (§35.2, Rule 48.13).
                var hy = Add(HW(p.Spec.To), ProtectedArrival);   // a bare right-standing step: just past the target mark (Rule 48.13, Rule 51.2.3)
                foreach (var n in _req.Nodes.Select(n => n.Id).Where(n => LaneOf(n) == LaneOf(p.Spec.To)).OrderBy(n => n, NodeId.Ordinal))
                {
                    _b.Step();
                    // Nodes on the target's lane whose boxes meet the stretch from the target's
                    // centre down to the run widen the margin.
                    if (Meets(Sub(y[n], HH(n)), Add(y[n], HH(n)), y[p.Spec.To], top))
                    {
                        hy = Max(hy, Add(Add(Width(n, Zero), HW(n)), hc));
                        // Any node other than the target, with positive width, sitting at the
                        // target's own height blocks the margin outright.
                        if (!n.Equals(p.Spec.To) && Meets(Sub(y[n], HH(n)), Add(y[n], HH(n)), y[p.Spec.To], y[p.Spec.To])
                            && Width(n, Zero) > Zero)
                            throw new Failure("ReturnCorridorBlocked", $"node {n.Value} lies between return {p.Spec.Id.Value}'s margin and its header {p.Spec.To.Value}");
                    }
                }
                foreach (var (_, id, lT, hT, lA, hA) in labels)
                {
                    _b.Step();
                    // Labels on the target's lane overlapping that same stretch widen the margin
                    // by their wider end plus the half-stroke clearance.
                    if (LaneOf(id) == LaneOf(p.Spec.To) && Meets(lA, hA, y[p.Spec.To], top))
                        hy = Max(hy, Add(Max(Width(id, lT), Width(id, hT)), hc));
                }
                p.MarginOffset = CeilInt(hy);
                if (p.Shape == Shape.AroundBack) SourceMargin(p, y, off, top, hc, labels);
                Note($"under run {p.Spec.Id.Value}", $"under {un.Value} at {p.UnderOffset.ToFractionString()}, margin {p.MarginOffset.ToFractionString()} beyond {p.Spec.To.Value}");
            }
        }

        // Each a live reference to _4's own list, never a copy (the historical returns are evidence after the run ends too, Rule 21.14).
        private List<UsedLicence> _used => _4.Used;

        /// <summary>The plan's span of its Bundle's height settlement (Rule 15.2), when one is set — degenerate (its bend node's height) for a return with no inner leg and absent for a decision-ruled return, whose column's own bounds (Rule 5.2) are the leg's proportions already.</summary>
        private (Dyadic, Dyadic)? BundleRuns(EdgePlan p) =>
            _4.Bundle is { } b && b.TryGetValue(p.Spec.Id, out var s) ? s : null;

        /// <summary>The plan's span of its spine's height settlement (Rule A.8.0), when one is set — a return that routes around its bundle only.</summary>
        private (Dyadic, Dyadic)? SpineRuns(EdgePlan p) =>
            _4.Spines is { } s && s.TryGetValue(p.Spec.Id, out var v) ? v : null;

        /// <summary>The extreme of the return's horizontal span under the north-south half of the pair that joins it: bundle width (Rule 12.4 over the return's Bundle), spine width (Rule 51.7) when one is set (Rule 64.7.2-3) — the two coincide whenever the pair's both derived.</summary>
        private Dyadic JoinRun(EdgePlan p)
        {
            var b = BundleRuns(p);
            // The bundle's upper end is used only when it is positive; otherwise LT is used.
            return b is { } per && per.Item2.Sign > 0 ? per.Item2 : LT;
        }

        /// <summary>Which side its spine stands on, once the pair has been decided (Rule 48.8): true on the bundle border (westward). Null while the pair is open, which is the only answer before then — the pair candidates give the bundle's orientations and its lanes.</summary>
        private bool? PairSide(NodeId d) => _4.Pair is not (var a, var b, var bits) ? ((bool?)null)
            : a.Equals(d) ? (bits & 2) == 0 : b.Equals(d) ? (bits & 1) == 0 : ((bool?)null);

        /// <summary>
        /// Exposes the live list held by _4 rather than a snapshot.
        /// </summary>
        public IReadOnlyList<UsedLicence> Used => _used;

        private void Licensing()
        {
            // A view's licences are preferred when a view is present; the computed set is used
            // only otherwise, and that computation ticks the step budget.
            _licences = View?.LicencesIn(_req) ?? Licences(_a, _ctx, () => _b.Step());
            _structuralBends = new();
            _spaceBends = new();
            foreach (var l in _licences.Where(l => l.Kind == BendLicenceKind.StrictAlternatePath))
                _structuralBends.TryAdd(l.Branches[0], l);
            foreach (var l in _licences.Where(l => l.Kind == BendLicenceKind.InterveningTarget))
                if (!_structuralBends.ContainsKey(l.Branches[0]) && !_structuralBends.ContainsKey(l.Branches[1])) _structuralBends[l.Branches[1]] = l;   // the return only: a coincident ruler's omitted bend is paper (Rule 6.4.4)
            foreach (var l in _licences.Where(l => l.Kind == BendLicenceKind.SpaceOverflow))
                _spaceBends.TryAdd(_e[l.Branches[0]].Spec.From, l);   // the later branch's source cell, the one it shifts
            if (!_licences.IsEmpty) Note("bend-licence/2 certificates", string.Join("; ", _licences.Select(l => l.ToString())));
            var clean = AroundSlotEdge();
            // Removed after the licences are collected, so the slot edge never keeps a structural
            // bend, whichever rule granted it.
            if (clean is not null) _structuralBends.Remove(clean);   // the reversal carries no bend: the case analysis dissolves (§47.5.2, Rule 47.3)
            ForcedBendCertificates();
        }
    }
}
