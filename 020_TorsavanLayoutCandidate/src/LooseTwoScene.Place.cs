namespace Torsavan.Layout.Candidate;

using System.Collections.Immutable;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Solver;

public sealed partial class LooseTwoScene
{
    /// <summary>
    /// Places the bound scene beside the drawn lanes: each attached component's members at its
    /// band's centre line, its attached member the plan's delta from its neighbour on the flow
    /// axis; each band's unattached runs as one block per chosen gap between its neighbour groups,
    /// centred there; the attachments by their templates from the neighbour's reserved side to
    /// the member's side facing the lanes; the member links from one member's flow side to the
    /// next one's, their labels midway, and each parallel group by its own construction, whose
    /// bundles come back as <paramref name="treeChoices"/>. Returns <c>null</c> with
    /// <paramref name="failure"/> set when a run leaves the band's body, a gap has no room, or a
    /// value is not exact at binary32.
    /// </summary>
    internal (ImmutableArray<DrawnNode32> Nodes, ImmutableArray<DrawnRoute32> Routes,
        ImmutableArray<DrawnLabel32> Labels)? Place(Dyadic d,
        IReadOnlyDictionary<NodeId, Box32> laneBoxes, IReadOnlyDictionary<NodeId, ShapeKind> laneKinds,
        IReadOnlyList<DrawnRoute32> laneRoutes, IReadOnlyList<DrawnLabel32> laneLabels,
        IReadOnlyList<DrawnLane32> lanes, StageBudget b, out string failure, out ImmutableArray<TreeChoice> treeChoices)
    {
        ArgumentNullException.ThrowIfNull(b);
        failure = "";
        treeChoices = ImmutableArray<TreeChoice>.Empty;
        b.Charge(Nodes.Count + Edges.Count + laneRoutes.Count + laneLabels.Count + lanes.Count + 1L);
        if (Analysis.Components.IsEmpty) return ([], [], []);
        if (!IsBound || BoundD != d)
        {
            throw new InvalidOperationException(
                "the loose-bands/2 scene is placed at the D it was bound at, by its proposal's own scene (ForProposal)");
        }
        if (lanes.Count == 0) { failure = "LooseWithoutLanes: no lane to place a band beside"; return null; }

        // The flow span the bands may use: the first lane's extent less the headers at its ends,
        // inset on both.
        var firstLane = Map.ToPlan(SlideRect(lanes[0].Bounds));
        Dyadic spanMin = firstLane.MinY, spanMax = firstLane.MaxY;
        foreach (var lane in lanes)
        {
            if (lane.Header is not { } h) continue;
            var hb = Map.ToPlan(SlideRect(h));
            if (hb.MinY == spanMin) spanMin = Max(spanMin, hb.MaxY);
            else if (hb.MaxY == spanMax) spanMax = Min(spanMax, hb.MinY);
        }
        var bodyMin = Add(spanMin, BodyInset);
        var bodyMax = Sub(spanMax, BodyInset);
        var axisGap = AxisGap(d);

        // Attached runs: the attached member sits the plan's delta from its neighbour.
        var centreY = new Dictionary<NodeId, Dyadic>();
        var groups = new[] { new Dictionary<NodeId, (Dyadic Min, Dyadic Max)>(), new Dictionary<NodeId, (Dyadic Min, Dyadic Max)>() };
        for (var i = 0; i < Attached.Length; i++)
        {
            b.Step();
            var c = Attached[i];
            var p = _byPosition[i];
            if (!laneBoxes.TryGetValue(c.Neighbour, out var neighbourBox))
            {
                failure = "LooseAttachmentOutsideFamily: the neighbour " + c.Neighbour.Value + " is not drawn";
                return null;
            }
            var at = Add(Map.ToPlan(Centre(neighbourBox)).Y, p.Delta);
            for (var k = 0; k < c.Members.Length; k++) centreY[c.Members[k]] = Add(at, _offsets[i][k]);
            var (lo, hi) = _extent[i];
            var min = Add(at, lo);
            var max = Add(at, hi);
            if (min < bodyMin || max > bodyMax)
            {
                failure = "OuterBandSpaceShortage: the attached run " + Named(c.Members) + " spans " + min.ToFractionString()
                    + " to " + max.ToFractionString() + " on the flow axis, outside the band's body "
                    + bodyMin.ToFractionString() + " to " + bodyMax.ToFractionString();
                return null;
            }
            var band = groups[Bands[c.Index]];
            band[c.Neighbour] = band.TryGetValue(c.Neighbour, out var g) ? (Min(g.Min, min), Max(g.Max, max)) : (min, max);
        }

        // Unattached runs: one block per gap, centred in it; gap j lies between the (j-1)-th and
        // the j-th neighbour group along the flow.
        for (var band = 0; band < 2; band++)
        {
            var order = groups[band].OrderBy(kv => kv.Value.Min).ThenBy(kv => kv.Key, NodeId.Ordinal).ToArray();
            var names = order.Select(kv => kv.Key).ToArray();
            var k = order.Length;
            var runs = Analysis.Components.Where(c => !c.Attached && Bands[c.Index] == band).ToList();
            for (var j = 0; j <= k; j++)
            {
                var inGap = runs.Where(c => (k == 0 ? 0 : GapOf(c.Index)) == j).ToList();
                if (inGap.Count == 0) continue;
                var from = j == 0 ? bodyMin : Add(order[j - 1].Value.Max, axisGap);
                var to = j == k ? bodyMax : Sub(order[j].Value.Min, axisGap);
                var offsets = new List<(Dyadic[] Offsets, Dyadic Lo, Dyadic At)>();
                var block = Dyadic.Zero;
                foreach (var c in inGap)
                {
                    b.Step();
                    if (offsets.Count > 0) block = Add(block, axisGap);
                    var off = Offsets(c, d);
                    var (lo, hi) = Extent(c, off, d);
                    offsets.Add((off, lo, block));
                    block = Add(block, Sub(hi, lo));
                }
                if (block > Sub(to, from))
                {
                    failure = "OuterBandSpaceShortage: the unattached block " + string.Join(" then ", inGap.Select(c => Named(c.Members)))
                        + " needs " + block.ToFractionString() + " on the flow axis and " + GapName(band, j, k, names)
                        + " holds " + Sub(to, from).ToFractionString();
                    return null;
                }
                var startAt = Sub(Half(Add(from, to)), Half(block));
                for (var r = 0; r < inGap.Count; r++)
                {
                    var (off, lo, at) = offsets[r];
                    for (var m = 0; m < inGap[r].Members.Length; m++)
                        centreY[inGap[r].Members[m]] = Add(Sub(Add(startAt, at), lo), off[m]);
                }
            }
        }

        // The loose nodes, centred on their band's line.
        var boxes = new Dictionary<NodeId, Box32>();
        var nodes = new List<DrawnNode32>();
        foreach (var c in Analysis.Components)
        {
            var cx = BandCentre(Bands[c.Index]);
            foreach (var m in c.Members)
            {
                b.Step();
                var (_, size, fontPt, lines) = Nodes[m];
                var (hw, hh) = (HalfCross(m), HalfFlow(m));
                var plan = Rect<Plan>.Spanning(new Pt<Plan>(Sub(cx, hw), Sub(centreY[m], hh)), new Pt<Plan>(Add(cx, hw), Add(centreY[m], hh)));
                if (Box(plan, "loose node " + m.Value, out failure) is not { } box) return null;
                boxes[m] = box;
                nodes.Add(new DrawnNode32(m, box, fontPt, lines));
            }
        }

        var routes = new List<DrawnRoute32>();
        var labels = new List<DrawnLabel32>();
        // The attachments: from the neighbour's reserved side, straight or through one corner
        // level with the attached member, to the member's side facing the lanes.
        for (var i = 0; i < Attached.Length; i++)
        {
            b.Step();
            var c = Attached[i];
            var p = _byPosition[i];
            var member = c.Members[c.AttachedEnd];
            PlaceMap.ToPhysical(Map, p.NeighbourSide).TryGetValue(out var neighbourPlace);
            PlaceMap.ToPhysical(Map, Bands[c.Index] == 0 ? Side.Right : Side.Left).TryGetValue(out var memberPlace);
            if (Port(laneKinds[c.Neighbour], laneBoxes[c.Neighbour], neighbourPlace, out failure) is not { } near
                || Port(KindOf(member), boxes[member], memberPlace, out failure) is not { } far)
            {
                return null;
            }
            var points = new List<(float, float)> { near };
            if (p.Template != AttachmentTemplate.Straight)
            {
                var corner = Map.ToSlide(new Pt<Plan>(Map.ToPlan(Slide(near)).X, Map.ToPlan(Slide(far)).Y));
                if (!Exact32(corner.X, out var x) || !Exact32(corner.Y, out var y))
                {
                    failure = "NonRepresentableOutput: the corner of the attachment " + p.Edge.Value + " is not binary32-exact";
                    return null;
                }
                points.Add((x, y));
            }
            points.Add(far);
            if (!c.Outgoing) points.Reverse();
            routes.Add(c.Outgoing
                ? new DrawnRoute32(p.Edge, c.Neighbour, neighbourPlace, member, memberPlace, [.. points])
                : new DrawnRoute32(p.Edge, member, memberPlace, c.Neighbour, neighbourPlace, [.. points]));
        }

        // The member links: a plain link leaves its source's flow side for its target's facing
        // one; a parallel group is drawn whole by its own construction.
        var labelEnv = new List<(EdgeId Id, (Dyadic MinX, Dyadic MaxX, Dyadic MinY, Dyadic MaxY) Box)>();
        var ink = new List<(EdgeId Id, (Dyadic MinX, Dyadic MaxX, Dyadic MinY, Dyadic MaxY) Seg)>();
        var trees = new List<TreeChoice>();
        var drawnGroups = new HashSet<ParallelGroup>();
        foreach (var c in Analysis.Components)
        {
            var band = Bands[c.Index];
            var cx = BandCentre(band);
            foreach (var link in c.Chain)
            {
                b.Step();
                if (_parallel.TryGetValue(link, out var group))
                {
                    if (drawnGroups.Add(group)
                        && !DrawGroup(group, cx, band, d, boxes, centreY, routes, labels, labelEnv, ink, trees, b, out failure))
                    {
                        return null;
                    }
                    continue;
                }
                var spec = Edges[link].Spec;
                var forward = centreY[spec.From] < centreY[spec.To];
                PlaceMap.ToPhysical(Map, forward ? Side.Bottom : Side.Top).TryGetValue(out var exit);
                PlaceMap.ToPhysical(Map, forward ? Side.Top : Side.Bottom).TryGetValue(out var entry);
                if (Port(KindOf(spec.From), boxes[spec.From], exit, out failure) is not { } near
                    || Port(KindOf(spec.To), boxes[spec.To], entry, out failure) is not { } far)
                {
                    return null;
                }
                routes.Add(new DrawnRoute32(link, spec.From, exit, spec.To, entry, [near, far]));
                if (Edges[link].Item2 is { } size)
                {
                    // The label sits midway between the two ports on the flow axis, centred on the
                    // band's line across it.
                    var anchor = Half(Add(Map.ToPlan(Slide(near)).Y, Map.ToPlan(Slide(far)).Y));
                    var s = Map.ToPlan(size);
                    var plan = Rect<Plan>.Spanning(new Pt<Plan>(Sub(cx, Half(s.Width)), Sub(anchor, Half(s.Height))),
                        new Pt<Plan>(Add(cx, Half(s.Width)), Add(anchor, Half(s.Height))));
                    if (Box(plan, "label " + link.Value, out failure) is not { } box) return null;
                    labels.Add(new DrawnLabel32(link, box, Edges[link].Item3!.Value));
                }
            }
        }

        // Outputs are sorted by id so the result does not depend on component order.
        routes.Sort(RouteOrder);
        labels.Sort(LabelOrder);
        nodes.Sort(DrawnOrder);
        treeChoices = [.. trees];
        return ([.. nodes], [.. routes], [.. labels]);
    }

    private static Pt<Slide> Slide((float X, float Y) p) => new(Dyadic.FromBinary32(p.X), Dyadic.FromBinary32(p.Y));
}
