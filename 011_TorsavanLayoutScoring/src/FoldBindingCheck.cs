using System.Collections.Immutable;
using System.Globalization;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Scoring;

/// <summary>
/// The fold binding: that the columns of a drawing are the sub-columns of a declared fold plan, that no
/// request edge runs from a later band back to an earlier one, and that the edges crossing bands are
/// exactly the declared transitions. See <see cref="FoldBindingCheck.Check(AdmittedContext, DomainCheckedDrawing,
/// FoldBands, System.Collections.Generic.IReadOnlyList{FoldSubColumn}, System.Collections.Generic.IEnumerable{EdgeId})"/>.
/// </summary>
public static class FoldBindingCheck
{
    /// <summary>
    /// Sums of coordinates must stay exact, so a sum that leaves the Dyadic domain throws instead
    /// of rounding.
    /// </summary>
    private static Dyadic Add(Dyadic a, Dyadic b)
    {
        if (!Dyadic.TryAdd(a, b, out var sum))
        {
            throw new InvalidOperationException("an exact sum left the Dyadic domain");
        }

        return sum;
    }

    /// <summary>
    /// The sub-columns of a one-band plan: one per lane of the drawing, spanning that lane, or, when the
    /// drawing has no lanes, a single sub-column spanning the inner rectangle of the drawing's context.
    /// Throws when the context has no inner rectangle.
    /// </summary>
    public static ImmutableArray<FoldSubColumn> OneBandColumns(DomainCheckedDrawing drawing)
    {
        ArgumentNullException.ThrowIfNull(drawing);
        // Lane sub-columns all carry band 0, so this is only the one-band case; the lane bounds
        // are taken as given, with no inset applied here.
        if (drawing.Plan.Lanes.Count > 0)
        {
            return drawing.Plan.Lanes
                .Select(l => new FoldSubColumn(l.Id, 0, l.Bounds.MinX, l.Bounds.MaxX))
                .ToArray()
                .ToImmutableArray();
        }

        var inner = InnerOf(drawing.Context)
            ?? throw new InvalidOperationException("an admitted context without an inner rectangle");
        return ImmutableArray.Create(new FoldSubColumn(null, 0, inner.MinX, inner.MaxX));
    }

    /// <summary>
    /// The inner rectangle of an admitted context in its plan frame: the canvas's inner rectangle, or the
    /// intent canvas's when the canvas has none, and null when neither exists.
    /// </summary>
    private static Rect<Plan>? InnerOf(AdmittedContext context)
    {
        var request = context.Request;
        var slide = request.Canvas?.InnerRect ?? request.IntentCanvas?.InnerRect;
        if (slide is null)
        {
            return null;
        }

        // The slide rectangle is given as origin plus size, so its far corner is built from two
        // exact sums before mapping the whole span into the plan frame.
        var diagonal = Rect<Slide>.Spanning(new Pt<Slide>(slide.X, slide.Y),
            new Pt<Slide>(Add(slide.X, slide.Width), Add(slide.Y, slide.Height)));
        return request.Map.ToPlan(diagonal);
    }

    /// <summary>
    /// Checks a drawing against a fold plan: the plan assigns every node of the request a band in range
    /// and its band order is a permutation; the sub-columns cover every lane and band once, run forward,
    /// keep the channel between bands in reading order and stay inside their lane (or span the inner
    /// rectangle outside lanes); every block lies inside its band's sub-column with the inset at both ends;
    /// no request edge goes from a later band to an earlier one; and, when transitions are claimed, they
    /// are exactly the request edges between different bands.
    /// </summary>
    public static FoldBindingOutcome Check(
        AdmittedContext context,
        DomainCheckedDrawing drawing,
        FoldBands plan,
        IReadOnlyList<FoldSubColumn> subColumns,
        IEnumerable<EdgeId>? claimedTransitions = null)
    {
        FoldBindingOutcome No(FoldBindingRefusal reason, string witness) =>
            new(null, reason, witness);

        // Null inputs are refused as an outcome rather than thrown, so a caller always gets a
        // reason and a witness.
        if (context is null || drawing is null || plan is null || subColumns is null)
        {
            return No(FoldBindingRefusal.NullInput, "a null input");
        }

        // The drawing must have been domain-checked against this very context object.
        if (!ReferenceEquals(drawing.Context, context))
        {
            return No(FoldBindingRefusal.ForeignDomainCheck,
                "the drawing was domain-checked in another context object");
        }

        var request = context.Request;
        int k = plan.BandCount;

        // The band order must be a permutation of 0..k-1, and the plan must name exactly the
        // request's nodes, each with a band in range; later steps index plan.Bands and cells
        // without further checks.
        if (k < 1
            || plan.BandOrder.Length != k
            || plan.BandOrder.Distinct().Count() != k
            || plan.BandOrder.Any(b => b < 0 || b >= k)
            || plan.Bands.Count != request.Nodes.Count
            || request.Nodes.Keys.Any(n => !plan.Bands.TryGetValue(n, out var b) || b < 0 || b >= k))
        {
            return No(FoldBindingRefusal.FoldPlanMalformed,
                "the plan does not assign every node of the request one band in range with a permuted band order");
        }

        // Inside lanes blocks keep the lane inset and bands need no channel; outside lanes the reverse.
        bool inLane = request.Lanes.Count > 0;
        // With lanes, each block sits 8 inside its sub-column and adjacent bands may touch;
        // without lanes, blocks may touch the sub-column edges and bands are 16 apart.
        Dyadic inset = inLane ? LaneInset : Dyadic.Zero;
        Dyadic channel = inLane ? Dyadic.Zero : FreeChannel;

        // The sub-columns the drawing is claimed to have: one per lane and band, or one per band outside lanes.
        List<LaneId?> laneKeys = inLane ? request.Lanes.Keys.Select(l => l).ToList() : new List<LaneId?> { null };
        var cells = new Dictionary<(string, int), FoldSubColumn>();
        foreach (var s in subColumns)
        {
            // A duplicate lane and band pair is refused under the same reason as a missing one,
            // since either leaves the cover not one to one.
            if (!cells.TryAdd((LaneKey(s.Lane), s.Band), s))
            {
                return No(FoldBindingRefusal.SubColumnMissing,
                    "two sub-columns for lane " + LaneKey(s.Lane) + " and band " + s.Band.ToString(CultureInfo.InvariantCulture));
            }
        }

        // With no duplicates, this count check and the per-band lookups below together show each
        // lane and band appears exactly once, with nothing outside them.
        if (cells.Count != laneKeys.Count * k)
        {
            return No(FoldBindingRefusal.SubColumnMissing,
                cells.Count.ToString(CultureInfo.InvariantCulture) + " sub-columns given, " + (laneKeys.Count * k).ToString(CultureInfo.InvariantCulture) + " expected");
        }

        // The lane keys come from the request and the bounds from the drawing; the lookup further
        // down relies on both naming the same lanes.
        var laneBounds = drawing.Plan.Lanes.ToDictionary(l => l.Id.Value, l => l, StringComparer.Ordinal);

        // (1) Each lane's sub-columns in reading order: each span forward, adjacent ones separated by the
        // channel, and all inside the lane and under its header; outside lanes they run from the inner
        // rectangle's left edge to its right edge.
        foreach (var lane in laneKeys)
        {
            var cellsOfLane = new List<FoldSubColumn>();
            foreach (int b in plan.BandOrder)
            {
                if (!cells.TryGetValue((LaneKey(lane), b), out var s))
                {
                    return No(FoldBindingRefusal.SubColumnMissing, "no sub-column for lane " + LaneKey(lane) + " and band " + b.ToString(CultureInfo.InvariantCulture));
                }

                if (s.Hi < s.Lo)
                {
                    return No(FoldBindingRefusal.SubColumnInverted,
                        "the sub-column of lane " + LaneKey(lane) + " and band " + b.ToString(CultureInfo.InvariantCulture) + " runs from " + s.Lo.ToFractionString() + " back to " + s.Hi.ToFractionString());
                }

                cellsOfLane.Add(s);
            }

            // Gaps are checked in reading order, not band number. For example, with a channel of
            // 16, a band ending at 100 requires the next read band to start at 116 or later.
            for (int i = 0; i + 1 < cellsOfLane.Count; i++)
            {
                if (cellsOfLane[i + 1].Lo < Add(cellsOfLane[i].Hi, channel))
                {
                    return No(FoldBindingRefusal.SubColumnOverlap,
                        "in lane " + LaneKey(lane) + " band " + cellsOfLane[i + 1].Band.ToString(CultureInfo.InvariantCulture) + " starts at " + cellsOfLane[i + 1].Lo.ToFractionString() + ", less than " + channel.ToFractionString() + " after band " + cellsOfLane[i].Band.ToString(CultureInfo.InvariantCulture) + ", which ends at " + cellsOfLane[i].Hi.ToFractionString() + ", against the plan's band order");
                }
            }

            if (lane is null)
            {
                var inner = InnerOf(context);
                // Outside lanes the sub-columns must reach both edges of the inner rectangle
                // exactly, while inside a lane they only need to stay within it.
                if (inner is null || cellsOfLane[0].Lo != inner.Value.MinX || cellsOfLane[^1].Hi != inner.Value.MaxX)
                {
                    return No(FoldBindingRefusal.SubColumnBoundaryMismatch,
                        "outside lanes the sub-columns must start at the inner rectangle's " + (inner?.MinX.ToFractionString() ?? "(none)") + " and end at its " + (inner?.MaxX.ToFractionString() ?? "(none)") + "; given " + cellsOfLane[0].Lo.ToFractionString() + " and " + cellsOfLane[^1].Hi.ToFractionString());
                }
            }
            else
            {
                var bounds = laneBounds[lane.Value];
                if (cellsOfLane[0].Lo < bounds.Bounds.MinX || cellsOfLane[^1].Hi > bounds.Bounds.MaxX)
                {
                    return No(FoldBindingRefusal.SubColumnOutsideLane,
                        "the sub-columns of lane " + lane.Value + " span " + cellsOfLane[0].Lo.ToFractionString() + " to " + cellsOfLane[^1].Hi.ToFractionString() + ", outside the lane " + bounds.Bounds.MinX.ToFractionString() + " to " + bounds.Bounds.MaxX.ToFractionString());
                }

                // A lane without a header places no limit here; a header, if present, must cover
                // the whole run of sub-columns.
                if (bounds.Header is { } header && (header.MinX > cellsOfLane[0].Lo || header.MaxX < cellsOfLane[^1].Hi))
                {
                    return No(FoldBindingRefusal.SubColumnOutsideLane,
                        "the header of lane " + lane.Value + " does not span its sub-columns");
                }
            }
        }

        // Each block inside its node's band sub-column, inset at both ends.
        foreach (var node in drawing.Plan.Nodes.Values.OrderBy(n => n.Id, NodeId.Ordinal))
        {
            int band = plan.Bands[node.Id];
            // A node's lane comes from the request, not from the drawn box, so the box is checked
            // against the sub-column its request lane and band select.
            var cell = cells[(LaneKey(request.Nodes[node.Id].Lane), band)];
            // Both ends keep the inset. For example, with inset 8 and a cell from 0 to 100, a box
            // must lie within 8 to 92.
            if (node.Box.MinX < Add(cell.Lo, inset) || Add(node.Box.MaxX, inset) > cell.Hi)
            {
                return No(FoldBindingRefusal.NodeOutsideSubColumn,
                    "node " + node.Id.Value + " spans " + node.Box.MinX.ToFractionString() + " to " + node.Box.MaxX.ToFractionString() + ", not inside band " + band.ToString(CultureInfo.InvariantCulture) + "'s sub-column " + cell.Lo.ToFractionString() + " to " + cell.Hi.ToFractionString() + " with the inset " + inset.ToFractionString());
            }
        }

        // (2) Every request edge goes forward, and (3) the edges between different bands are the derived
        // transitions, which a claimed transition set must equal.
        var derived = new List<EdgeId>();
        // Edges run in ordinal order so the derived transitions and the first backward edge are
        // deterministic.
        foreach (var edge in request.Edges.Values.OrderBy(x => x.Id, EdgeId.Ordinal))
        {
            int f = plan.Bands[edge.From], t = plan.Bands[edge.To];
            // Comparison is by reading position, not by band number.
            if (plan.PositionOf(t) < plan.PositionOf(f))
            {
                return No(FoldBindingRefusal.BandOrderViolated,
                    "edge " + edge.Id.Value + " goes from band " + f.ToString(CultureInfo.InvariantCulture) + " back to band " + t.ToString(CultureInfo.InvariantCulture));
            }

            if (t != f)
            {
                derived.Add(edge.Id);
            }
        }

        if (claimedTransitions is not null)
        {
            var claimed = new HashSet<EdgeId>(claimedTransitions, EdgeId.Ordinal);
            // Claimed ids are compared ordinally as a set, so duplicates among the claimed ids do
            // not count against the match.
            if (!claimed.SetEquals(derived))
            {
                return No(FoldBindingRefusal.TransitionSetMismatch,
                    "the claimed transitions differ from the derived ones in " +
                    string.Join(", ", claimed.Except(derived, EdgeId.Ordinal).Concat(derived.Where(t => !claimed.Contains(t))).OrderBy(x => x, EdgeId.Ordinal).Select(x => x.Value)));
            }
        }

        return new FoldBindingOutcome(
            new FoldBinding(context, plan, drawing.GeometryHash,
                subColumns.OrderBy(s => LaneKey(s.Lane), StringComparer.Ordinal)
                    .ThenBy(s => s.Band, Comparer<int>.Create((a, b) => a.CompareTo(b)))
                    .ToArray().ToImmutableArray(),
                derived.ToImmutableArray()),
            null, "");
    }

    private static readonly Dyadic LaneInset = Dyadic.FromInteger(8);
    private static readonly Dyadic FreeChannel = Dyadic.FromInteger(16);

    internal static string LaneKey(LaneId? lane) => lane?.Value ?? "";
}
