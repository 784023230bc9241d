using System.Collections.Immutable;
using System.Numerics;
using System.Runtime.InteropServices;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Candidate;

/// <summary>
/// Outer-band placement of loose nodes and loose edges. <c>Analyse</c> derives the loose
/// components and their allowed band assignments from the request. <c>Build</c> sizes the bands
/// of a chosen assignment and splits the pool, so that the lane constructions read the residual
/// interior. <c>Place</c> draws the loose nodes, links and labels beside the drawn lanes.
/// </summary>
public sealed class LooseScene
{
    /// <summary>Margin between the header band and the component body.</summary>
    private static readonly Dyadic BodyInset = Dyadic.FromInteger(8);

    private LooseScene(
        LooseAnalysis analysis,
        int rank,
        FrameMap map,
        ImmutableDictionary<NodeId, (ShapeKind Kind, Size<Slide> Size, Dyadic FontPt, long? LineCount)> nodes,
        ImmutableDictionary<EdgeId, (EdgeSpec Spec, Size<Slide>? LabelSize, Dyadic? FontPt)> edges,
        Rect<Slide> pool,
        Dyadic before,
        Dyadic after,
        Rect<Slide> residual,
        ImmutableArray<NodeSpec> sized)
    {
        Analysis = analysis;
        Rank = rank;
        Map = map;
        Nodes = nodes;
        Edges = edges;
        Pool = pool;
        BeforeThickness = before;
        AfterThickness = after;
        Residual = residual;
        SizedNodes = sized;
        Key = KeyText();
    }

    /// <summary>The derived structure, shared with the qualifying count.</summary>
    public LooseAnalysis Analysis { get; }

    /// <summary>The assignment in use, an index into <see cref="Analysis"/> <c>.Assignments</c>.</summary>
    public int Rank { get; }

    /// <summary>The frame the pool is measured in.</summary>
    public FrameMap Map { get; }

    /// <summary>Each loose node's shape, floor size, compose-time font and label line count.</summary>
    public ImmutableDictionary<NodeId, (ShapeKind Kind, Size<Slide> Size, Dyadic FontPt, long? LineCount)> Nodes { get; }

    /// <summary>Each loose edge's declaration, floor label size and compose-time font.</summary>
    public ImmutableDictionary<EdgeId, (EdgeSpec Spec, Size<Slide>? LabelSize, Dyadic? FontPt)> Edges { get; }

    /// <summary>The authored interior rectangle the split is measured from.</summary>
    public Rect<Slide> Pool { get; }

    /// <summary>The thickness of the before band, zero when it has no component.</summary>
    public Dyadic BeforeThickness { get; }

    /// <summary>The thickness of the after band, zero when it has no component.</summary>
    public Dyadic AfterThickness { get; }

    /// <summary>
    /// The residual interior the lane constructions read: the pool less the used bands along the
    /// stacking axis.
    /// </summary>
    public Rect<Slide> Residual { get; }

    /// <summary>The lane nodes followed by the loose nodes, in <c>NodeId</c> ordinal order.</summary>
    public ImmutableArray<NodeSpec> SizedNodes { get; }

    /// <summary>A canonical key over the chosen assignment, both band thicknesses and the residual.</summary>
    public string Key { get; }

    /// <summary>The chosen assignment's band per component.</summary>
    public ImmutableArray<LooseBand> Bands => Analysis.Assignments[Rank];

    /// <summary>The shape of a loose node, for callers sizing a stage around a built scene.</summary>
    public ShapeKind KindOf(NodeId id) => Nodes[id].Kind;

    /// <summary>
    /// This key is meant to match for scenes with the same rank, bands, thicknesses, residual and
    /// floor sizes. Nodes and edges are listed in ordinal id order so the key does not depend on
    /// dictionary enumeration order.
    /// </summary>
    private string KeyText() =>
        "loose-bands/1|rank " + Inv.S(Rank) + "|" +
        string.Join(",", Analysis.Components.Select(BandText)) +
        "|before " + BeforeThickness.ToFractionString() +
        "|after " + AfterThickness.ToFractionString() +
        "|residual " + Residual.MinX.ToFractionString() + "," + Residual.MinY.ToFractionString() +
        "," + Residual.MaxX.ToFractionString() + "," + Residual.MaxY.ToFractionString() +
        "|" + string.Join(";", Nodes.OrderBy(static kv => kv.Key, NodeId.Ordinal)
            .Select(static kv => kv.Key.Value + "=" + kv.Value.Size.Width.ToFractionString() +
                                  "x" + kv.Value.Size.Height.ToFractionString())) +
        "|" + string.Join(";", Edges.OrderBy(static kv => kv.Key, EdgeId.Ordinal)
            .Where(static kv => kv.Value.LabelSize is not null)
            .Select(static kv => kv.Key.Value + "=" + kv.Value.LabelSize!.Value.Width.ToFractionString() +
                                  "x" + kv.Value.LabelSize.Value.Height.ToFractionString()));

    /// <summary>True when the map stacks the bands along the slide X axis.</summary>
    private static bool StackingIsX(FrameMap map) =>
        map.Direction is FlowDirection.BottomUp or FlowDirection.TopDown;

    /// <summary>
    /// Builds the scene for the context's band assignment rank: the loose nodes' and edges' floor
    /// sizes, each band's thickness (its widest member or label across the stacking axis, plus the
    /// lane gap when it is used) and the residual interior left to the lanes. A refused analysis
    /// or a rank beyond the offered assignments returns <c>null</c>.
    /// </summary>
    /// <param name="context">The qualifying admitted request.</param>
    /// <param name="map">The compose-time frame map.</param>
    /// <param name="laneNodes">The lane node table (excluding any loose entries).</param>
    /// <param name="looseNodes">The valid loose nodes of the context's request, in input order.</param>
    /// <param name="looseEdges">The valid loose edges of the context's request, in input order.</param>
    /// <param name="pool">The interior rectangle to split.</param>
    /// <param name="b">The stage's step budget.</param>
    /// <param name="detail">Filled with the failure reason when the scene is not built.</param>
    /// <returns>The built scene, or <c>null</c> with <paramref name="detail"/> set.</returns>
    internal static LooseScene? Build(
        AdmittedContext context, FrameMap map, IReadOnlyList<NodeSpec> laneNodes,
        IReadOnlyList<NodeSpec> looseNodes, IReadOnlyList<EdgeSpec> looseEdges, Rect<Slide> pool, StageBudget b,
        out string detail)
    {
        detail = "";
        var analysis = Analyse(context, b);
        if (analysis.Refusal is not null) { detail = analysis.Detail; return null; }
        int rank = context.LooseRank ?? 0;
        // The rank chosen by the caller indexes the kept assignments. Past the four-row cap, ranks
        // count as exhausted.
        if (rank >= analysis.Assignments.Length)
        {
            detail = "LooseBandExhausted: the context binds band assignment rank " + Inv.S(rank) +
                " and " + Inv.S(analysis.Assignments.Length) + " are offered";
            return null;
        }
        var request = context.Request;
        var sizesBuilder = InputSized.ImmutableMap<NodeId, (ShapeKind Kind, Size<Slide> Size, Dyadic FontPt, long? LineCount)>(
            b, looseNodes.Count, "loose.sizes");
        foreach (var n in looseNodes)
        {
            b.Step();
            var m = context.Nodes[n.Id.Value];
            // A failed Create leaves sz at its default. Nothing here refuses that case.
            Size<Slide>.Create(m.Width.Value, m.Height.Value).TryGetValue(out var sz);
            sizesBuilder[n.Id] = (n.Kind, sz, request.Nodes[n.Id].FontPt, m.LineCount);
        }
        var edgesBuilder = InputSized.ImmutableMap<EdgeId,
            (EdgeSpec Spec, Size<Slide>? LabelSize, Dyadic? FontPt)>(b, looseEdges.Count, "loose.edges");
        foreach (var e in looseEdges)
        {
            b.Step();
            Size<Slide>? labelSize = null;
            Dyadic? labelFont = null;
            if (e.HasLabel)
            {
                var m = context.Labels[e.Id.Value];
                Size<Slide>.Create(m.Width.Value, m.Height.Value).TryGetValue(out var sz);
                labelSize = sz;
                labelFont = request.Edges[e.Id].LabelFontPt;
            }
            edgesBuilder[e.Id] = (e, labelSize, labelFont);
        }
        bool stackX = StackingIsX(map);
        var bands = analysis.Assignments[rank];
        Dyadic before = Dyadic.Zero, after = Dyadic.Zero;
        foreach (var c in analysis.Components)
        {
            b.Charge(c.Members.Length + c.Links.Length);
            var band = bands[c.Index];
            Dyadic extent = Dyadic.Zero;
            // A band's thickness is its widest member or label measured across the stacking axis.
            // The stacking axis in slide coordinates becomes plan X, the cross axis in Place.
            foreach (var m in c.Members) { var s = sizesBuilder[m].Size; extent = Max(extent, stackX ? s.Width : s.Height); }
            foreach (var l in c.Links)
            {
                if (edgesBuilder[l].LabelSize is { } ls) { extent = Max(extent, stackX ? ls.Width : ls.Height); }
            }
            // Components that share a band sit side by side along the flow axis, not stacked
            // across it. So the band takes their maximum rather than their sum.
            if (band == LooseBand.Before) { before = Max(before, extent); }
            else { after = Max(after, extent); }
        }
        var laneGap = LooseBands.LaneGap;
        // The lane gap is added only to a band that is used. An empty band takes up no space, so
        // the residual keeps the full pool on that side.
        var beforeUsed = before.IsZero ? Dyadic.Zero : Add(before, laneGap);
        var afterUsed = after.IsZero ? Dyadic.Zero : Add(after, laneGap);
        // The residual interior: the pool minus the used bands along the stacking axis.
        Rect<Slide> residual = stackX
            ? Rect<Slide>.Spanning(new Pt<Slide>(Add(pool.MinX, beforeUsed), pool.MinY),
                new Pt<Slide>(Sub(pool.MaxX, afterUsed), pool.MaxY))
            : Rect<Slide>.Spanning(new Pt<Slide>(pool.MinX, Add(pool.MinY, beforeUsed)),
                new Pt<Slide>(pool.MaxX, Sub(pool.MaxY, afterUsed)));
        // The capacity counts lane and loose nodes together, and the result is sorted so callers
        // see one NodeId order whatever the input order.
        var all = InputSized.Builder<NodeSpec>(b, (long)laneNodes.Count + looseNodes.Count, "loose.sizedNodes");
        foreach (var n in laneNodes.Concat(looseNodes).OrderBy(static n => n.Id, NodeId.Ordinal)) { all.Add(n); }
        return new LooseScene(analysis, rank, map, sizesBuilder.ToImmutable(), edgesBuilder.ToImmutable(),
            pool, before, after, residual, all.ToImmutable());
    }

    /// <summary>The gap a loose link needs between its members: centred on its label's height
    /// when it has a label, the fixed link gap otherwise.</summary>
    internal Dyadic LinkGap(EdgeId link, Dyadic d)
    {
        // A labelled link's gap is centred on its label's plan height, which is the flow axis.
        return Edges[link].LabelSize is { } ls
            ? StructuralProducer.CentredGap(d, Map.ToPlan(ls).Height, GapAlternative.Gmin)
            : StructuralProducer.LinkGap(d, null, Dyadic.Zero);
    }

    /// <summary>The gap between runs along the flow axis: the gap of an unlabelled link.</summary>
    internal static Dyadic AxisGap(Dyadic d) => StructuralProducer.LinkGap(d, null, Dyadic.Zero);

    /// <summary>
    /// Offsets run along the plan Y axis, which serves as the flow axis after mapping to plan
    /// coordinates.
    /// </summary>
    private Dyadic HalfFlow(NodeId n) => Half(Map.ToPlan(Nodes[n].Size).Height);

    /// <summary>
    /// Every member's flow-axis offset from the attached member (the first member when the
    /// component is detached), which sits at 0. Neighbouring members are their half flow extents
    /// and the gap between them apart.
    /// </summary>
    internal ImmutableArray<(NodeId Node, Dyadic Offset)> Offsets(LooseComponent c, Dyadic d)
    {
        // Offsets spread out from the attached member in both directions, so a run attached at its
        // last member grows upstream into negative offsets. For example, with half extents of 5
        // and 5 and a gap of 10, the neighbour sits at −20.
        int attachedAt = c.Attached ? c.AttachedEnd : 0;
        var offsets = new Dyadic[c.Members.Length];
        offsets[attachedAt] = Dyadic.Zero;
        for (int i = attachedAt + 1; i < c.Members.Length; i++)
        {
            // The step out is the previous member's half extent plus the gap. The current member's
            // half extent is added on the next line.
            offsets[i] = Add(Add(offsets[i - 1], HalfFlow(c.Members[i - 1])), Gap(c, i - 1, d));
            offsets[i] = Add(offsets[i], HalfFlow(c.Members[i]));
        }
        for (int i = attachedAt - 1; i >= 0; i--)
        {
            offsets[i] = Sub(Sub(offsets[i + 1], HalfFlow(c.Members[i + 1])), Gap(c, i, d));
            offsets[i] = Sub(offsets[i], HalfFlow(c.Members[i]));
        }
        return [.. c.Members.Select((m, i) => (m, offsets[i]))];
    }

    /// <summary>
    /// The gap between path members <paramref name="k"/> and <paramref name="k"/>+1: the widest
    /// link gap of the links joining exactly this pair, zero when no link joins the pair.
    /// </summary>
    private Dyadic Gap(LooseComponent c, int k, Dyadic d)
    {
        var a = c.Members[k]; var b = c.Members[k + 1];
        var gap = Dyadic.Zero;
        foreach (var l in c.Links)
        {
            var e = Edges[l].Spec;
            if ((e.From.Equals(a) && e.To.Equals(b)) || (e.From.Equals(b) && e.To.Equals(a)))
            {
                gap = Max(gap, LinkGap(l, d));
            }
        }
        return gap;
    }

    /// <summary>The component's extent along the flow axis, relative to the member at offset 0.</summary>
    internal (Dyadic Min, Dyadic Max) Extent(LooseComponent c, Dyadic d)
    {
        var offsets = Offsets(c, d);
        // Min and max are taken over all members, not only the two ends. Aggregate needs at least
        // one member, and every component has one.
        var min = offsets.Select(o => Sub(o.Offset, HalfFlow(o.Node))).Aggregate(Min);
        var max = offsets.Select(o => Add(o.Offset, HalfFlow(o.Node))).Aggregate(Max);
        return (min, max);
    }

    /// <summary>
    /// The attached components in analysis order: the neighbour, the extent along the flow axis
    /// relative to the attached member, and the members.
    /// </summary>
    public ImmutableArray<(NodeId Lane, Dyadic Min, Dyadic Max, ImmutableArray<NodeId> Members)> AttachedExtents(
        Dyadic d) =>
        [.. Analysis.Components.Where(static c => c.Attached).Select(c =>
        {
            var (lo, hi) = Extent(c, d);
            return (c.Neighbour!, lo, hi, c.Members);
        })];

    /// <summary>
    /// Places every loose member and draws every loose link and label. Attached components are
    /// anchored on their neighbour's centre along the flow axis; the unattached ones of each band
    /// form one block, ordered by their first member's hint, centred in the band's largest stretch
    /// left free by the attached runs. Members sit at the centre of their band across the pool.
    /// An attachment link runs between the lane node's side facing the band and the member's
    /// opposite side and must be straight; member links run from one member's downstream side to
    /// the next member's upstream side, with the label centred between the ports. Returns
    /// <c>null</c> with <paramref name="failure"/> set when a run leaves the band's body, runs
    /// overlap, a band has no room, a facing side is taken by a lane route, links are parallel or
    /// labelled across the border, or a value is not exact at binary32.
    /// </summary>
    internal (ImmutableArray<DrawnNode32> Nodes, ImmutableArray<DrawnRoute32> Routes, ImmutableArray<DrawnLabel32> Labels)? Place(Dyadic d,
        IReadOnlyDictionary<NodeId, Box32> laneBoxes, IReadOnlyDictionary<NodeId, ShapeKind> laneKinds,
        IReadOnlyList<DrawnRoute32> laneRoutes, IReadOnlyList<DrawnLane32> lanes, StageBudget b,
        out string failure)
    {
        failure = "";
        b.Charge(Nodes.Count + Edges.Count + laneRoutes.Count + lanes.Count + 1);
        if (lanes.Count == 0) { failure = "LooseWithoutLanes: no lane to place a band beside"; return null; }

        // The span along the flow axis the bands may use: the first lane's extent, less the lane
        // headers at either end of it.
        var firstLane = Map.ToPlan(SlideRect(lanes[0].Bounds));
        // Lane extents are read in plan coordinates, where Y is the flow axis. A header flush with
        // the current start or end of the span cuts that end, and each header is checked against
        // the bounds as they stand so far.
        Dyadic crossMin = firstLane.MinY, crossMax = firstLane.MaxY;
        foreach (var lane in lanes)
        {
            if (lane.Header is not { } h) { continue; }
            var hb = Map.ToPlan(SlideRect(h));
            if (hb.MinY == crossMin) { crossMin = Max(crossMin, hb.MaxY); }
            else if (hb.MaxY == crossMax) { crossMax = Min(crossMax, hb.MinY); }
        }
        // The inset keeps runs clear of the header edges on both ends. If the span is short,
        // bodyMin can pass bodyMax, and then every run fails the check below.
        var bodyMin = Add(crossMin, BodyInset);
        var bodyMax = Sub(crossMax, BodyInset);

        var poolPlan = Map.ToPlan(Pool);
        // The centre of a band across the pool, midway through its thickness.
        Dyadic BandCentre(LooseBand band) => band == LooseBand.Before
            ? Add(poolPlan.MinX, Half(BeforeThickness))
            : Sub(poolPlan.MaxX, Half(AfterThickness));
        // This reads the hint of the component's first member in path order. Single throws if the
        // analysis has no record for that member.
        Dyadic HintY(LooseComponent c) => Map.ToPlan(Analysis.Nodes.Single(n => n.Id.Equals(c.Members[0])).Hint).Y;

        var anchor = new Dictionary<NodeId, Dyadic>();   // member-centre flow coordinate
        var axisGap = AxisGap(d);
        var attached = new Dictionary<LooseBand, List<(Dyadic Min, Dyadic Max, LooseComponent C)>>
            { [LooseBand.Before] = [], [LooseBand.After] = [] };
        foreach (var c in Analysis.Components.Where(static c => c.Attached))
        {
            if (!laneBoxes.TryGetValue(c.Neighbour!, out var lane))
            {
                failure = "LooseAttachmentOutsideFamily: the neighbour " + c.Neighbour!.Value + " is not drawn";
                return null;
            }
            var anchorPlan = Map.ToPlan(Centre(lane));
            foreach (var (m, offset) in Offsets(c, d))
            {
                // An attached run's attached member is centred on the neighbour's flow coordinate,
                // so its attachment port can lie level with the neighbour's.
                anchor[m] = Add(anchorPlan.Y, offset);
            }
            var (lo, hi) = Extent(c, d);
            var min = Add(anchorPlan.Y, lo);
            var max = Add(anchorPlan.Y, hi);
            if (min < bodyMin || max > bodyMax)
            {
                failure = "OuterBandSpaceShortage: the attached run " + Members(c) + " spans " +
                    min.ToFractionString() + " to " + max.ToFractionString() +
                    " on the flow axis, outside the band's body " +
                    bodyMin.ToFractionString() + " to " + bodyMax.ToFractionString();
                return null;
            }
            attached[Bands[c.Index]].Add((min, max, c));
        }

        foreach (var (band, runs) in attached)
        {
            // Once the runs are sorted by start, checking neighbours is enough to catch any
            // overlap or spacing shortfall, because spans in one band can only clash with the run
            // just before. Each must start at least the axis gap after the previous one ends.
            runs.Sort(static (p, q) => p.Min.CompareTo(q.Min));
            for (int i = 1; i < runs.Count; i++)
            {
                if (Sub(runs[i].Min, axisGap) < runs[i - 1].Max)
                {
                    failure = "LooseAttachmentConflict: the attached runs " + Members(runs[i - 1].C) +
                        " and " + Members(runs[i].C) + " overlap in the band " + band.ToString() +
                        " with the axis gap " + axisGap.ToFractionString();
                    return null;
                }
            }
        }

        // Unattached components per band, ordered by their first member's hint: one block,
        // centred in the largest stretch the attached runs leave free.
        foreach (var band in new[] { LooseBand.Before, LooseBand.After })
        {
            var comps = Analysis.Components
                .Where(c => !c.Attached && Bands[c.Index] == band)
                .OrderBy(HintY, Comparer<Dyadic>.Create(static (p, q) => p.CompareTo(q)))
                .ThenBy(static c => c.Members[0], NodeId.Ordinal).ToList();
            if (comps.Count == 0) { continue; }
            // Every attached run removes its span widened by the axis gap from the free list. A
            // run that covers a whole stretch removes it entirely.
            var free = new List<(Dyadic Min, Dyadic Max)> { (bodyMin, bodyMax) };
            foreach (var (min, max, _) in attached[band])
            {
                var cutMin = Sub(min, axisGap);
                var cutMax = Add(max, axisGap);
                var next = new List<(Dyadic Min, Dyadic Max)>();
                foreach (var (lo, hi) in free)
                {
                    if (cutMax <= lo || cutMin >= hi) { next.Add((lo, hi)); continue; }
                    if (cutMin > lo) { next.Add((lo, cutMin)); }
                    if (cutMax < hi) { next.Add((cutMax, hi)); }
                }
                free = next;
            }
            if (free.Count == 0)
            {
                failure = "OuterBandSpaceShortage: the band " + band.ToString() +
                    " has no free stretch left by its attached runs";
                return null;
            }
            var stretch = free[0];
            // Only a strictly longer stretch replaces the current one, so a tie keeps the earlier
            // stretch in cut order.
            foreach (var region in free.Skip(1)) { if (Sub(region.Max, region.Min) > Sub(stretch.Max, stretch.Min)) { stretch = region; } }

            var offsets = new List<Dyadic>();
            var block = Dyadic.Zero;
            foreach (var c in comps)
            {
                if (offsets.Count > 0) { block = Add(block, axisGap); }
                offsets.Add(block);
                var (lo, hi) = Extent(c, d);
                block = Add(block, Sub(hi, lo));
            }
            if (block > Sub(stretch.Max, stretch.Min))
            {
                failure = "OuterBandSpaceShortage: the unattached block " +
                    string.Join(" then ", comps.Select(Members)) + " needs " + block.ToFractionString() +
                    " on the flow axis and the largest free stretch of the band " + band.ToString() +
                    " holds " + Sub(stretch.Max, stretch.Min).ToFractionString();
                return null;
            }
            // The block is centred in the stretch. Each component then moves so its own minimum
            // extent starts at its slot, and each member keeps its offset from that component's
            // zero.
            var startAt = Sub(Half(Add(stretch.Min, stretch.Max)), Half(block));
            for (int i = 0; i < comps.Count; i++)
            {
                var lo = Extent(comps[i], d).Min;
                foreach (var (m, offset) in Offsets(comps[i], d))
                {
                    anchor[m] = Add(Sub(Add(startAt, offsets[i]), lo), offset);
                }
            }
        }

        // The loose nodes.
        var nodeBoxes = new Dictionary<NodeId, Box32>();
        var drawnNodes = new List<DrawnNode32>();
        foreach (var c in Analysis.Components)
        {
            var centre = BandCentre(Bands[c.Index]);
            foreach (var m in c.Members)
            {
                var (kind, size, fontPt, lc) = Nodes[m];
                var sizePlan = Map.ToPlan(size);
                var plan = Rect<Plan>.Spanning(
                    new Pt<Plan>(Sub(centre, Half(sizePlan.Width)), Sub(anchor[m], Half(sizePlan.Height))),
                    new Pt<Plan>(Add(centre, Half(sizePlan.Width)), Add(anchor[m], Half(sizePlan.Height))));
                var box = Box(plan, "loose node " + m.Value, out failure);
                if (box is not { } bx) { return null; }
                nodeBoxes[m] = bx;
                drawnNodes.Add(new DrawnNode32(m, bx, fontPt, lc));
            }
        }

        // A side a lane route already uses is off limits for an attachment.
        var taken = new HashSet<(NodeId, PhysicalPlace)>();
        foreach (var r in laneRoutes) { taken.Add((r.From, r.FromSide)); taken.Add((r.To, r.ToSide)); }

        var routes = new List<DrawnRoute32>();
        var labels = new List<DrawnLabel32>();
        foreach (var c in Analysis.Components)
        {
            var band = Bands[c.Index];
            if (c.Attachments.Length > 1)
            {
                failure = "LooseParallelLinkNotConstructed: the loose component " + Members(c) + " has " +
                    Inv.S(c.Attachments.Length) + " attachment edges; parallel band links are not constructed";
                return null;
            }
            foreach (var link in c.Attachments)
            {
                var (spec, labelSize, _) = Edges[link];
                if (labelSize is not null)
                {
                    failure = "LooseLabelledAttachmentNotConstructed: the attachment " + link.Value +
                        " carries a label; a label across a band border is not constructed";
                    return null;
                }
                var col = c.Neighbour!;
                var end = c.Members[c.AttachedEnd];
                // Before sits ahead of the first lane, so the lane node leaves by the AfterHeader
                // side and the member meets it on the Footer side. After is the reverse.
                Side cut = band == LooseBand.Before ? Side.Left : Side.Right;
                Side den = band == LooseBand.Before ? Side.Right : Side.Left;
                PlaceMap.ToPhysical(Map, cut).TryGetValue(out var dir);
                PlaceMap.ToPhysical(Map, den).TryGetValue(out var far);
                if (taken.Contains((col, dir)))
                {
                    failure = "LooseBandLinkBlocked: the " + dir.ToString() + " place of " + col.Value +
                        ", which faces the band " + band.ToString() + ", is taken by a lane route";
                    return null;
                }
                // The lane node's port always uses the side facing the band, and the member's port
                // always uses the far side. Only which of the two is From and which is To follows
                // the edge's direction.
                var (atBox, atKind, atPlace, elsewhereBox, elsewhereKind, elsewherePlace) = col.Equals(spec.From)
                    ? (laneBoxes[col], laneKinds[col], dir, nodeBoxes[end], Nodes[end].Kind, far)
                    : (nodeBoxes[end], Nodes[end].Kind, far, laneBoxes[col], laneKinds[col], dir);
                if (Port(atKind, atBox, atPlace, out failure) is not { } atPort
                    || Port(elsewhereKind, elsewhereBox, elsewherePlace, out failure) is not { } elsewherePort)
                { return null; }
                var fp = Map.ToPlan(new Pt<Slide>(Dyadic.FromBinary32(atPort.X), Dyadic.FromBinary32(atPort.Y)));
                var tp = Map.ToPlan(new Pt<Slide>(Dyadic.FromBinary32(elsewherePort.X), Dyadic.FromBinary32(elsewherePort.Y)));
                // A band link is drawn as a single straight segment, so both ports must share the
                // plan flow coordinate.
                if (fp.Y != tp.Y)
                {
                    failure = "LooseBandLinkNotStraight: the ports of " + link.Value + " differ on the flow axis, " +
                        fp.Y.ToFractionString() + " and " + tp.Y.ToFractionString();
                    return null;
                }
                routes.Add(new DrawnRoute32(link, spec.From, atPlace, spec.To, elsewherePlace,
                    ImmutableArray.Create(atPort, elsewherePort)));
            }
            for (int i2 = 0; i2 + 1 < c.Members.Length; i2++)
            {
                var from = c.Members[i2]; var to = c.Members[i2 + 1];
                var between = c.Links.Where(l => Edges[l].Spec.From.Equals(from) && Edges[l].Spec.To.Equals(to)).ToList();
                if (between.Count > 1)
                {
                    failure = "LooseParallelLinkNotConstructed: " + Inv.S(between.Count) + " parallel links run from " +
                        from.Value + " to " + to.Value + "; parallel band links are not constructed";
                    return null;
                }
                // Between consecutive members there is exactly one link here. Reversing in Analyse
                // makes it run from the earlier member to the later one, and Place refused
                // parallel pairs just above.
                var l = between[0];
                PlaceMap.ToPhysical(Map, Side.Bottom).TryGetValue(out var exit);
                PlaceMap.ToPhysical(Map, Side.Top).TryGetValue(out var entry);
                if (Port(Nodes[from].Kind, nodeBoxes[from], exit, out failure) is not { } nearPort
                    || Port(Nodes[to].Kind, nodeBoxes[to], entry, out failure) is not { } farPort)
                { return null; }
                routes.Add(new DrawnRoute32(l, from, exit, to, entry, ImmutableArray.Create(nearPort, farPort)));
                if (Edges[l].LabelSize is { } ls)
                {
                    // The label sits midway between the two ports along the flow axis and centred
                    // in the band across it.
                    var anchorY = Half(Add(Map.ToPlan(new Pt<Slide>(Dyadic.FromBinary32(nearPort.X), Dyadic.FromBinary32(nearPort.Y))).Y,
                        Map.ToPlan(new Pt<Slide>(Dyadic.FromBinary32(farPort.X), Dyadic.FromBinary32(farPort.Y))).Y));
                    var lsPlan = Map.ToPlan(ls);
                    var centre = BandCentre(band);
                    var plan = Rect<Plan>.Spanning(
                        new Pt<Plan>(Sub(centre, Half(lsPlan.Width)), Sub(anchorY, Half(lsPlan.Height))),
                        new Pt<Plan>(Add(centre, Half(lsPlan.Width)), Add(anchorY, Half(lsPlan.Height))));
                    var box = Box(plan, "label " + l.Value, out failure);
                    if (box is not { } bx) { return null; }
                    labels.Add(new DrawnLabel32(l, bx, Edges[l].FontPt!.Value));
                }
            }
        }

        // Outputs are sorted by id so the result does not depend on component order.
        routes.Sort(static (p, q) => EdgeId.Ordinal.Compare(p.Id, q.Id));
        labels.Sort(static (p, q) => EdgeId.Ordinal.Compare(p.Id, q.Id));
        drawnNodes.Sort(static (p, q) => NodeId.Ordinal.Compare(p.Id, q.Id));
        b.Charge(drawnNodes.Count + 3L * routes.Count + labels.Count);
        return (drawnNodes.ToImmutableArray(), routes.ToImmutableArray(), labels.ToImmutableArray());
    }

    private static string Members(LooseComponent c) => string.Join(", ", c.Members.Select(static m => m.Value));

    /// <summary>The slide rectangle of a drawn binary32 box.</summary>
    private static Rect<Slide> SlideRect(Box32 b) => Rect<Slide>.Spanning(
        new Pt<Slide>(Dyadic.FromBinary32(b.X), Dyadic.FromBinary32(b.Y)),
        new Pt<Slide>(Add(Dyadic.FromBinary32(b.X), Dyadic.FromBinary32(b.Width)),
            Add(Dyadic.FromBinary32(b.Y), Dyadic.FromBinary32(b.Height))));

    private static Pt<Slide> Centre(Box32 b) => new(
        Add(Dyadic.FromBinary32(b.X), Half(Dyadic.FromBinary32(b.Width))),
        Add(Dyadic.FromBinary32(b.Y), Half(Dyadic.FromBinary32(b.Height))));

    /// <summary>
    /// A plan rectangle as the drawing's exact binary32 box, X/Y/Width/Height in that order, every
    /// value exact at binary32: a value with no exact binary32 conversion refuses with
    /// <c>NonRepresentableOutput</c> and no box is formed.
    /// </summary>
    private Box32? Box(Rect<Plan> plan, string what, out string failure)
    {
        failure = "";
        var slide = Map.ToSlide(plan);
        var width = Sub(slide.MaxX, slide.MinX);
        var height = Sub(slide.MaxY, slide.MinY);
        float ox = F32(slide.MinX), oy = F32(slide.MinY), width32 = F32(width), height32 = F32(height);
        // All four values must round-trip exactly. The origin being exact does not make the width
        // exact, nor the reverse.
        if (Dyadic.FromBinary32(ox) != slide.MinX || Dyadic.FromBinary32(oy) != slide.MinY
            || Dyadic.FromBinary32(width32) != width || Dyadic.FromBinary32(height32) != height)
        {
            failure = "NonRepresentableOutput: " + what + " at " +
                slide.MinX.ToFractionString() + ", " + slide.MinY.ToFractionString() +
                " is not binary32-exact";
            return null;
        }
        return new Box32(ox, oy, width32, height32);
    }

    private static (float X, float Y)? Port(ShapeKind kind, Box32 box, PhysicalPlace place, out string failure)
    {
        failure = "";
        // Shapes whose outline falls inside their box on this side need a computed outline port.
        // Otherwise the port is taken on the box side itself.
        if (OutlinePorts.Inside(kind, place))
        {
            if (OutlinePorts.Port(kind, Dyadic.FromBinary32(box.X), Dyadic.FromBinary32(box.Y), Dyadic.FromBinary32(box.Width),
                Dyadic.FromBinary32(box.Height), place, out var reason) is not { } exact)
            { failure = "OutlinePortNotRational: " + reason; return null; }
            var (x, y) = exact;
            float x32 = F32(x), y32 = F32(y);
            if (Dyadic.FromBinary32(x32) != x || Dyadic.FromBinary32(y32) != y)
            { failure = "NonRepresentableOutput: the " + place.ToString() + " port is not binary32-exact"; return null; }
            return (x32, y32);
        }
        var fallback = place switch
        {
            PhysicalPlace.Left => PlaceF32Port.Place.Left,
            PhysicalPlace.Right => PlaceF32Port.Place.Right,
            PhysicalPlace.Top => PlaceF32Port.Place.Top,
            _ => PlaceF32Port.Place.Bottom,
        };
        return PlaceF32Port.Point(box.X, box.Y, box.Width, box.Height, fallback, false, false);
    }

    /// <summary>The binary32 image of a value; scaling by an exact power of two cannot round the double.</summary>
    private static float F32(Dyadic d) => (float)double.ScaleB((double)(double)d.Mantissa, d.Exponent);

    private static Dyadic Add(Dyadic a, Dyadic b)
    {
        var r = default(Dyadic);
        if (!Dyadic.TryAdd(a, b, out r)) { throw new InvalidOperationException("a loose band value left the Dyadic domain"); }
        return r;
    }

    private static Dyadic Sub(Dyadic a, Dyadic b) => Add(a, -b);

    private static Dyadic Half(Dyadic a)
    {
        var r = default(Dyadic);
        if (!a.TryScaleByPowerOfTwo(-1, out r)) { throw new InvalidOperationException("half of a loose band value left the Dyadic domain"); }
        return r;
    }

    private static Dyadic Min(Dyadic a, Dyadic b) => a <= b ? a : b;
    private static Dyadic Max(Dyadic a, Dyadic b) => a >= b ? a : b;

    /// <summary>
    /// Every subset of <paramref name="d"/> of the indices 0 to <paramref name="n"/>-1, in
    /// lexicographic order.
    /// </summary>
    private static IEnumerable<HashSet<int>> Combinations(int n, int d)
    {
        // idx holds the current combination as strictly rising indices. The step finds the
        // rightmost index that can still grow, raises it, and resets the ones after it to
        // consecutive values. d = 0 yields the empty set once.
        var idx = Enumerable.Range(0, d).ToArray();
        if (d > n)
        {
            yield break;
        }
        while (true)
        {
            var c = new HashSet<int>();
            foreach (int i in idx)
            {
                c.Add(i);
            }
            yield return c;
            int j = d - 1;
            // Index j is at its maximum when it equals n − d + j. For n = 4 and d = 2, {2,3} is
            // the last combination.
            while (j >= 0 && idx[j] == n - d + j)
            {
                j--;
            }
            if (j < 0)
            {
                yield break;
            }
            idx[j]++;
            for (int k = j + 1; k < d; k++)
            {
                idx[k] = idx[k - 1] + 1;
            }
        }
    }

    /// <summary>
    /// The band a hinted centre prefers: the nearest boundary of the inner rectangle decides, the
    /// before boundary along the stacking axis giving before and every other boundary after; ties
    /// go to the stacking axis, then to the after boundary.
    /// </summary>
    private static LooseBand HintBand(bool stackX, Dyadic cx, Dyadic cy,
        Dyadic ix0, Dyadic iy0, Dyadic ix1, Dyadic iy1)
    {
        var (toBefore, toAfter, toCrossLow, toCrossHigh) = stackX
            ? (Sub(cx, ix0), Sub(ix1, cx), Sub(cy, iy0), Sub(iy1, cy))
            : (Sub(cy, iy0), Sub(iy1, cy), Sub(cx, ix0), Sub(ix1, cx));
        // Each boundary is scored by its distance, then Order, then Tie, and lower wins. An equal
        // distance therefore goes to a stacking-axis boundary over a cross boundary, and between
        // the two stacking boundaries to After, whose Tie is 0. Both cross boundaries give After.
        // With X stacking, for example, a centre 3 from the left edge and 3 from the top gives
        // Before.
        var tie = new[]
        {
            (Distance: toAfter, Order: 0, Tie: 0, Band: LooseBand.After),
            (Distance: toBefore, Order: 0, Tie: 1, Band: LooseBand.Before),
            (Distance: toCrossLow, Order: 1, Tie: 0, Band: LooseBand.After),
            (Distance: toCrossHigh, Order: 1, Tie: 0, Band: LooseBand.After),
        };
        var best = tie[0];
        foreach (var t in tie.Skip(1))
        {
            if (t.Distance < best.Distance ||
                (t.Distance == best.Distance && (t.Order < best.Order ||
                    (t.Order == best.Order && t.Tie < best.Tie))))
            {
                best = t;
            }
        }
        return best.Band;
    }

    /// <summary>
    /// Any code not listed maps to MagneticDisk.
    /// </summary>
    private static ShapeKind KindOf(string kind) => kind switch
    {
        "1" => ShapeKind.Process,
        "2" => ShapeKind.Decision,
        "3" => ShapeKind.Terminator,
        "4" => ShapeKind.Document,
        "5" => ShapeKind.Data,
        "6" => ShapeKind.Card,
        "10" => ShapeKind.AlternateProcess,
        "11" => ShapeKind.PredefinedProcess,
        "14" => ShapeKind.Connector,
        "15" => ShapeKind.OffpageConnector,
        "16" => ShapeKind.InternalStorage,
        "20" => ShapeKind.Display,
        "21" => ShapeKind.Delay,
        "22" => ShapeKind.SummingJunction,
        "23" => ShapeKind.Preparation,
        "12" => ShapeKind.ManualInput,
        "13" => ShapeKind.ManualOperation,
        "18" => ShapeKind.PunchedTape,
        "19" => ShapeKind.StoredData,
        _ => ShapeKind.MagneticDisk,
    };

    private string BandText(LooseComponent c) => Inv.S(c.Index) + ":" + Bands[c.Index].ToString();

    /// <summary>
    /// Derives the loose structure: the loose nodes grouped by loose links into components, each a
    /// simple path read in the direction its links all point, attached through at most one end to
    /// one node of the first or last lane; then every allowed band assignment, at most four. A
    /// request without an inner rectangle refuses with <c>LooseBandExhausted</c>; a self-loop,
    /// branch or cycle with <c>LooseComponentOutsideFamily</c>; links pointing both ways with
    /// <c>LooseRunNotDirected</c>; an attachment to several nodes, to no lane or at a middle
    /// member with <c>LooseAttachmentOutsideFamily</c>; an attachment to an inner lane with
    /// <c>LooseAttachmentNotAdjacent</c>; and no allowed assignment with
    /// <c>LooseAttachmentConflict</c>.
    /// </summary>
    public static LooseAnalysis Analyse(AdmittedContext context, StageBudget b)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(b);
        long before = b.Spent;
        LooseAnalysis Refuse(string name, string detail) =>
            new(name, name + ": " + detail,
                ImmutableArray<LooseNode>.Empty, ImmutableArray<LooseComponent>.Empty,
                ImmutableArray<ImmutableArray<LooseBand>>.Empty, false, b.Spent - before);

        var request = context.Request;
        var lanes = InputSized.List<RequestLane>(b, request.Lanes.Count, "loose.lanes");
        foreach (var l in request.Lanes.Values) { b.Step(); lanes.Add(l); }
        // Lanes with no authored order count as 0. Sort is not stable, so how such lanes order
        // among themselves, and so which lane counts as first or last, is not fixed by this code.
        lanes.Sort(static (p, q) => p.AuthoredOrder.GetValueOrDefault().CompareTo(q.AuthoredOrder.GetValueOrDefault()));
        var laneIndex = InputSized.Map<LaneId, int>(b, lanes.Count, "loose.laneIndex");
        for (int i = 0; i < lanes.Count; i++) { b.Step(); laneIndex[lanes[i].Id] = i; }

        var loose = InputSized.List<RequestNode>(b, request.Nodes.Count, "loose.nodes");
        foreach (var n in request.Nodes.Values.OrderBy(static n => n.Id, NodeId.Ordinal)) { b.Step(); if (n.Loose is not null) { loose.Add(n); } }
        var ids = InputSized.Set<NodeId>(b, loose.Count, "loose.ids");
        foreach (var n in loose) { b.Step(); ids.Add(n.Id); }
        // The hint is read against the canvas inner rectangle. If there is none, it falls back to
        // the intent canvas.
        var ownBox = request.Canvas?.InnerRect ?? request.IntentCanvas?.InnerRect;
        if (ownBox is null) { return Refuse("LooseBandExhausted", "the request has no inner rectangle to read a hint against"); }
        var inner = ownBox;
        Dyadic ix0 = inner.X, iy0 = inner.Y, ix1 = Add(inner.X, inner.Width), iy1 = Add(inner.Y, inner.Height);
        bool stackX = StackingIsX(request.Map);

        var nodesBuilder = InputSized.Builder<LooseNode>(b, loose.Count, "loose.nodeRecords");
        var hinted = InputSized.Map<NodeId, LooseBand>(b, loose.Count, "loose.hinted");
        foreach (var n in loose)
        {
            b.Step();
            var cx = Add(n.Loose!.X, Half(n.FloorWidth));
            var cy = Add(n.Loose.Y, Half(n.FloorHeight));
            nodesBuilder.Add(new LooseNode(n.Id, KindOf(n.Kind), new Pt<Slide>(cx, cy)));
            hinted[n.Id] = HintBand(stackX, cx, cy, ix0, iy0, ix1, iy1);
        }

        var parent = InputSized.Map<NodeId, NodeId>(b, loose.Count, "loose.parent");
        foreach (var n in loose) { b.Step(); parent[n.Id] = n.Id; }
        NodeId Find(NodeId x)
        {
            while (!parent[x].Equals(x))
            {
                b.Step();
                // This is path halving. Each visited node is pointed at its grandparent, and every
                // hop is charged to the budget.
                parent[x] = parent[parent[x]];
                x = parent[x];
            }
            return x;
        }
        var links = InputSized.List<RequestEdge>(b, request.Edges.Count, "loose.edges");
        foreach (var e in request.Edges.Values.OrderBy(static e => e.Id, EdgeId.Ordinal))
        {
            b.Step();
            bool fromLoose = ids.Contains(e.From), toLoose = ids.Contains(e.To);
            // Attachments are kept here as well as inside links, because a later filter splits
            // them by group membership. Edges between two lane nodes are dropped.
            if (fromLoose || toLoose) { links.Add(e); }
            if (fromLoose && toLoose)
            {
                var r1 = Find(e.From);
                var r2 = Find(e.To);
                if (!r1.Equals(r2))
                {
                    // The root is always the ordinal smaller of the two. That keeps the union
                    // independent of the order edges arrive in, apart from path compression.
                    if (NodeId.Ordinal.Compare(r1, r2) < 0) { parent[r2] = r1; }
                    else { parent[r1] = r2; }
                }
            }
        }
        var groups = InputSized.Map<NodeId, List<NodeId>>(b, loose.Count, "loose.groups");
        foreach (var n in loose)
        {
            b.Step();
            var root = Find(n.Id);
            if (!groups.TryGetValue(root, out var members)) { groups[root] = members = []; }
            members.Add(n.Id);
        }
        // One component per group: its links, its path order, its neighbour and its hint.
        var compsBuilder = InputSized.Builder<LooseComponent>(b, groups.Count, "loose.components");
        int counter = 0;
        // Groups are ordered by their first member. Members are appended in node id order, so that
        // member is the group's ordinal smallest node, which makes Index stable whatever the edge
        // order.
        foreach (var (_, members) in groups.OrderBy(static kv => kv.Value[0], NodeId.Ordinal))
        {
            b.Charge(members.Count);
            var memberSet = members.ToHashSet();
            var inside = links.Where(e => memberSet.Contains(e.From) && memberSet.Contains(e.To)).ToList();
            var attachments = links.Where(e => memberSet.Contains(e.From) != memberSet.Contains(e.To)).ToList();
            b.Charge(links.Count);
            var adjacent = members.ToDictionary(static m => m, static _ => new HashSet<NodeId>());
            foreach (var e in inside)
            {
                b.Step();
                // A self-loop would make a node its own neighbour. It is refused before it could
                // distort the pair count.
                if (e.From.Equals(e.To)) { return Refuse("LooseComponentOutsideFamily", "the loose edge " + e.Id.Value + " is a self-loop"); }
                adjacent[e.From].Add(e.To);
                adjacent[e.To].Add(e.From);
            }
            // A simple path: no member has more than two neighbours and the linked pairs number
            // one fewer than the members.
            int pairs = adjacent.Values.Sum(static s => s.Count) / 2;
            // Counting distinct neighbour pairs means duplicate parallel links between the same
            // two members count once, so they pass this check. A cycle over n members has n pairs
            // and fails the check. A tree with a branch has some member with three or more
            // neighbours.
            if (adjacent.Values.Any(static s => s.Count > 2) || pairs != members.Count - 1)
            {
                return Refuse("LooseComponentOutsideFamily", "the loose component " + string.Join(", ", members.Select(static m => m.Value)) +
                    " is not a simple path; it branches or closes a cycle");
            }
            // Walked from the smallest end, each step to the neighbour that is not the previous member.
            var order = new List<NodeId> { members.Where(m => adjacent[m].Count <= 1).OrderBy(static m => m, NodeId.Ordinal).First() };
            while (order.Count < members.Count)
            {
                b.Step();
                var prev = order[^1];
                // At the first step the previous member has only one neighbour, so no exclusion is
                // needed. After that, the member just left is excluded, which leaves exactly one
                // choice because the path was checked above.
                order.Add(adjacent[prev].Single(x => order.Count < 2 || !x.Equals(order[^2])));
            }
            var index = order.Select(static (m, i) => (m, i)).ToDictionary(static x => x.m, static x => x.i);
            // The links must all point one way along the path, which is then read that way.
            int? sense = null;
            foreach (var e in inside)
            {
                b.Step();
                // Along a simple path, every inside link joins neighbours in the order. So its
                // direction is fully set by comparing the two indices.
                int t = index[e.To] > index[e.From] ? 1 : -1;
                if (sense is not null && sense != t)
                {
                    return Refuse("LooseRunNotDirected", "the links of the loose run " + string.Join(", ", order.Select(static m => m.Value)) +
                        " do not all point one way along it; " + e.Id.Value + " runs against the others");
                }
                sense = t;
            }
            // Reversing puts every link From at a lower index than its To. Place and
            // LabelClearanceShort depend on this when they look up links by From and To in path
            // order. A single-member component has no links, so sense stays null and the order is
            // left as it is.
            if (sense == -1) { order.Reverse(); }
            NodeId? neighbour = null;
            int attachedEnd = 0;
            ImmutableArray<LooseBand> options = [];
            if (attachments.Count > 0)
            {
                var outside = attachments.Select(e => memberSet.Contains(e.From) ? e.To : e.From).Distinct().ToList();
                var insiders = attachments.Select(e => memberSet.Contains(e.From) ? e.From : e.To).Distinct().ToList();
                b.Charge(attachments.Count);
                // Every attachment must join the same single lane node to the same single member.
                // Several edges between that one pair pass this check, and Place refuses them
                // later.
                if (outside.Count != 1 || insiders.Count != 1)
                {
                    return Refuse("LooseAttachmentOutsideFamily", "the loose component " + string.Join(", ", order.Select(static m => m.Value)) +
                        " attaches to " + string.Join(", ", outside.Select(static x => x.Value)) +
                        " from " + string.Join(", ", insiders.Select(static x => x.Value)) +
                        "; one in-lane node and one path end are admitted");
                }
                neighbour = outside[0];
                if (!(request.Nodes.TryGetValue(neighbour, out var node) && node.Lane is { } lane && laneIndex.TryGetValue(lane, out var laneAt)))
                {
                    return Refuse("LooseAttachmentOutsideFamily", "the loose component " + string.Join(", ", order.Select(static m => m.Value)) +
                        " attaches to " + neighbour.Value + ", which is in no lane");
                }
                // For a one-member component, order[0] and order[^1] are the same node, so
                // attachedEnd is 0.
                if (insiders[0].Equals(order[0])) { attachedEnd = 0; }
                else if (insiders[0].Equals(order[^1])) { attachedEnd = order.Count - 1; }
                else
                {
                    return Refuse("LooseAttachmentOutsideFamily", "the loose component " + string.Join(", ", order.Select(static m => m.Value)) +
                        " attaches at its middle member " + insiders[0].Value);
                }
                var allowed = new List<LooseBand>();
                // A single lane is both first and last, so its nodes may attach on either side. A
                // middle lane gets no band here, and the refusal below covers that case.
                if (laneAt == 0) { allowed.Add(LooseBand.Before); }
                if (laneAt == lanes.Count - 1) { allowed.Add(LooseBand.After); }
                if (allowed.Count == 0)
                {
                    return Refuse("LooseAttachmentNotAdjacent", "the loose component " + string.Join(", ", order.Select(static m => m.Value)) +
                        " attaches to " + neighbour.Value + " in lane " + lane.Value +
                        ", which is neither the first nor the last lane, so no outer band is adjacent to it");
                }
                var hint = hinted[order[attachedEnd]];
                // The hint of the attached member orders the allowed bands. A band the hint
                // prefers but the lane cannot reach is never offered. When the hint matches
                // neither band, the sort falls back to Before and then After.
                options = [.. allowed.OrderBy(x => x == hint ? 0 : 1).ThenBy(static x => (int)x)];
            }
            else
            {
                var hint = hinted[order[0]];
                // A detached component may use either band. The preferred band comes first, and
                // the other one is whichever band is not preferred (enum value 0 is Before).
                options = [hint, hint == 0 ? LooseBand.After : LooseBand.Before];
            }
            compsBuilder.Add(new LooseComponent(
                counter++, [.. order], [.. inside.Select(static e => e.Id)], [.. attachments.Select(static e => e.Id)],
                neighbour, attachedEnd, options));
        }
        var comps = compsBuilder.ToImmutable();
        var rows = new List<ImmutableArray<LooseBand>>();
        bool stop = false;
        string? conflict = null;
        // Assignments are tried by how many components take their second option: first none, then
        // one, then two and so on, each size in lexicographic index order. Rows therefore come out
        // with the most hint-preferred assignments first, and rank 0 is the assignment where every
        // component sits in its preferred band.
        for (int k = 0; k <= comps.Length && !stop; k++)
        {
            foreach (var inSet in Combinations(comps.Length, k))
            {
                b.Charge(1 + comps.Length);
                // Only a component with a second option can take it.
                if (inSet.Any(i => comps[i].Options.Length < 2)) { continue; }
                var assignment = new LooseBand[comps.Length];
                for (int i = 0; i < comps.Length; i++)
                {
                    assignment[i] = comps[i].Options[inSet.Contains(i) ? 1 : 0];
                }
                string? bad = null;
                for (int x = 0; x < comps.Length && bad is null; x++)
                {
                    for (int y = x + 1; y < comps.Length && bad is null; y++)
                    {
                        b.Step();
                        if (comps[x].Neighbour is { } n1 && comps[y].Neighbour is { } n2 && n1.Equals(n2) &&
                            assignment[x] == assignment[y])
                        {
                            bad = "the loose components " + string.Join(", ", comps[x].Members.Select(static m => m.Value)) +
                                " and " + string.Join(", ", comps[y].Members.Select(static m => m.Value)) +
                                " both attach to " + n1.Value + " in the band " + assignment[x].ToString() +
                                ", so both want its one facing side midpoint";
                        }
                    }
                }
                // Only the first conflicting pair that was met is kept. It is reported only when
                // no assignment at all survives.
                if (bad is not null) { conflict ??= bad; continue; }
                // The check runs before the add, so a fifth valid assignment only sets Interrupted
                // and is never kept. With exactly four valid assignments in all, Interrupted stays
                // false.
                if (rows.Count == 4)
                {
                    stop = true;
                    break;
                }
                rows.Add([.. assignment]);
            }
        }
        // Only conflicts between components sharing a neighbour remove assignments. So an empty
        // result means every combination of options clashes on one side of some lane node.
        if (rows.Count == 0) { return Refuse("LooseAttachmentConflict", conflict ?? "no band assignment exists"); }
        return new LooseAnalysis(
            null, "", nodesBuilder.ToImmutable(), comps, [.. rows.ToArray()], stop, b.Spent - before);
    }

    /// <summary>
    /// <see cref="Analyse"/>, reporting a budget stop through <paramref name="interrupted"/>
    /// instead of throwing.
    /// </summary>
    public static LooseAnalysis? TryAnalyse(AdmittedContext context, StageBudget b, out bool interrupted)
    {
        interrupted = false;
        try { return Analyse(context, b); }
        catch (StageBudget.StopException) { interrupted = true; return null; }
    }

    /// <summary>
    /// The first band link whose label cannot keep <paramref name="d"/> clear of its members: for
    /// each pair of consecutive members joined by exactly one labelled link, half of what the gap
    /// leaves beside the label's height, less the port depth difference beyond a fixed allowance.
    /// Returns the refusal text with <paramref name="context"/> appended, or <c>null</c> when
    /// every label clears.
    /// </summary>
    public string? LabelClearanceShort(Dyadic d, StageBudget b, string context)
    {
        ArgumentNullException.ThrowIfNull(b);
        PlaceMap.ToPhysical(Map, Side.Bottom).TryGetValue(out var toward);
        PlaceMap.ToPhysical(Map, Side.Top).TryGetValue(out var fromBehind);
        var fixedGap = Dyadic.Create(BigInteger.One, -2);
        const string prefix = "loose-clearance-screen/1";
        foreach (var c in Analysis.Components)
        {
            for (int k = 0; k + 1 < c.Members.Length; k++)
            {
                b.Charge(c.Links.Length + 2L);
                var a = c.Members[k];
                var z = c.Members[k + 1];
                EdgeId? l = null;
                int between = 0;
                foreach (var e in c.Links)
                {
                    if (Edges[e].Spec.From.Equals(a) && Edges[e].Spec.To.Equals(z)) { between++; l = e; }
                }
                // Pairs joined by no link, or by several, are skipped, because Place refuses
                // parallel links on its own.
                if (between != 1 || l is null) { continue; }
                var labelSize = Edges[l].LabelSize;
                if (labelSize is null) { continue; }
                var d1 = PortDepth(Nodes[a].Kind, Nodes[a].Size, toward);
                var d2 = PortDepth(Nodes[z].Kind, Nodes[z].Size, fromBehind);
                if (d1 is null || d2 is null) { continue; }
                var deficit = Sub(d2.Value, d1.Value);
                if (deficit < Dyadic.Zero) { deficit = -deficit; }
                deficit = Max(Dyadic.Zero, Sub(deficit, fixedGap));
                // The labelled gap is split between the label's height and two clearances, one on
                // each side. A difference in port depth between the two members shifts the label
                // toward one of them, and only the part of that difference above one quarter
                // counts. For example, a gap of 20, a label of 10 and no deficit leave 5 on each
                // side.
                var clearable = Half(Sub(Sub(Gap(c, k, d), Map.ToPlan(labelSize.Value).Height), deficit));
                if (clearable < d)
                {
                    return prefix + ": LooseLabelClearanceShort: the label of the band link " + l.Value +
                        " from " + a.Value + " to " + z.Value + " lies at most " + clearable.ToFractionString() +
                        " from a member box on every lane drawing, below D " + d.ToFractionString() +
                        ", so no proposal at this D can draw; " + context;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// A member's depth from its bounding box to its outline port on the given side, measured on a
    /// zero-origin box of its floor size; zero when the port is on the box, <c>null</c> when the
    /// port is not rational.
    /// </summary>
    private static Dyadic? PortDepth(ShapeKind kind, Size<Slide> size, PhysicalPlace toward)
    {
        if (!OutlinePorts.Inside(kind, toward)) { return Dyadic.Zero; }
        if (OutlinePorts.Port(kind, Dyadic.Zero, Dyadic.Zero, size.Width, size.Height, toward, out _)
            is not { } port)
        {
            return null;
        }
        var (px, py) = port;
        return toward switch
        {
            PhysicalPlace.Left => px,
            PhysicalPlace.Right => Sub(size.Width, px),
            PhysicalPlace.Top => py,
            _ => Sub(size.Height, py),
        };
    }

    /// <summary>
    /// <see cref="LabelClearanceShort(Dyadic,StageBudget,string)"/>, reporting a budget stop
    /// through <paramref name="interrupted"/> instead of throwing.
    /// </summary>
    public string? LabelClearanceShort(Dyadic d, StageBudget b, string context, out bool interrupted)
    {
        interrupted = false;
        try { return LabelClearanceShort(d, b, context); }
        catch (StageBudget.StopException) { interrupted = true; return null; }
    }
}
