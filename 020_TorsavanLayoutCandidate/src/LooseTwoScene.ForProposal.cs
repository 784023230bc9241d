using System.Collections.Immutable;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Candidate;

/// <summary>
/// The diagram's structural data, analysed once per context and shared by its proposals. A
/// proposal's scene binds one attachment vector over it, and it is that vector which makes two
/// structurally identical diagrams produce different coordinates.
/// </summary>
public sealed partial class LooseTwoScene
{
    internal LooseTwoScene ForProposal(OrdinalVector vector, OrdinalVector order, Dyadic d, StageBudget b,
        out string refusal, out string detail)
    {
        ArgumentNullException.ThrowIfNull(b);
        refusal = ""; detail = "";
        if (IsBound)
        {
            throw new InvalidOperationException(
                "a proposal's loose-bands/2 scene is bound once, from its context's scene");
        }
        if (d <= Dyadic.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(d),
                "a departure length is positive");
        }
        // A refused vector is caught before anything that would scale with its components is built.
        var attachedCount = Attached.Length;
        // This charge is made before Check, so a refused vector still pays for its length check
        // and per-take shape.
        b.Charge(1 + 4L * attachedCount); // the vector's length check and each take's shape
        var checkFailure = Check(vector);
        if (checkFailure is { } failure)
        {
            refusal = failure.Item1; detail = failure.Item1 + ": " + failure.Item2;
            return null!;
        }
        if (OrderLength > 0)
        {
            b.Charge(2L * OrderLength); // the permutation's bijection check: a seen mark and a target each
            var orderFailure = OrderCheck(order);
            if (orderFailure is not null)
            {
                refusal = "LooseAttachmentVector";
                detail = refusal + ": " + orderFailure;
                return null!;
            }
        }
        else if (!order.IsEmpty)
        {
            refusal = "LooseAttachmentVector";
            detail = refusal + ": the band order " + order.ToString()
                   + " names digits, and no band of this scene holds two neighbour groups";
            return null!;
        }
        // The charge covers the offsets and extents, the plan passes and the canonical sort, and
        // is paid up front before any of them is built.
        b.Charge(1 + 4L * _attachedMembers + 2L * _attachedLinks + 10L * attachedCount + SortWork(attachedCount));
        var e = AxisGap(d);
        var offsets = InputSized.Builder<ImmutableArray<Dyadic>>(b, attachedCount, "looseTwo.offsets");
        var extents = InputSized.Builder<(Dyadic Lo, Dyadic Hi)>(b, attachedCount, "looseTwo.extent");
        foreach (var c in Attached)
        {
            var off = Offsets(c, d);
            offsets.Add([.. off]);
            extents.Add(Extent(c, off, d));
        }
        var raw = new LooseTwoPlan[attachedCount];
        for (var i = 0; i < attachedCount; i++)
        {
            var c = Attached[i];
            var template = (AttachmentTemplate)vector[i];
            var band = Bands[c.Index];
            var neighbour = c.Neighbour;
            var plain = Add(Neighbours[neighbour].Item2, c.Outgoing ? DepartingReach(d) : ArrivingReach(d));
            // A template anchors its flow end at the far end of a plain peer component in the same
            // band.
            var pair = -1;
            // When several plain peers share the band, the last one in _peers order wins the
            // pairing.
            foreach (var p in _peers[i])
            {
                if (Bands[Attached[p].Index] == band && vector[p] == (int)AttachmentTemplate.Straight)
                {
                    pair = p;
                }
            }
            // Only a flow-end or flow-start template moves off the neighbour; any other template
            // keeps a zero delta. With a plain peer in the same band, the delta is at least the
            // plain reach and also clears the peer. For example, if the peer's far extent is 10,
            // the gap is 2 and this component's near extent is -3, a flow-end delta is at least
            // 15.
            var delta = template switch
            {
                AttachmentTemplate.FlowEnd => pair >= 0
                    ? Max(plain, Sub(Add(extents[pair].Hi, e), extents[i].Lo)) : plain,
                AttachmentTemplate.FlowStart => -(pair >= 0
                    ? Max(plain, Sub(Add(extents[i].Hi, e), extents[pair].Lo)) : plain),
                _ => Dyadic.Zero,
            };
            // Band 0 lies before the focus, so the attached member's edge sits half its cross size
            // outward from the centre line. The other band mirrors this.
            var offsetOfAttached = band == 0 ? Add(BandCentre(band), HalfCross(c.Members[c.AttachedEnd]))
                : Sub(BandCentre(band), HalfCross(c.Members[c.AttachedEnd]));
            raw[i] = new LooseTwoPlan(c.Attachment, c.Index, neighbour, template, c.Outgoing,
                SiteOf(template, band), delta, offsetOfAttached);
        }
        // A flow-end component clears each flow-start peer in its band by the peer's far extent plus
        // the contact gap.
        for (var i = 0; i < attachedCount; i++)
        {
            if (raw[i].Template != AttachmentTemplate.FlowEnd) continue;
            foreach (var p in _peers[i])
            {
                if (raw[p].Template == AttachmentTemplate.FlowStart && Bands[Attached[p].Index] == Bands[Attached[i].Index])
                    raw[i] = raw[i] with
                    {
                        Delta = Max(raw[i].Delta, Add(Sub(Add(raw[p].Delta, extents[p].Hi), extents[i].Lo), e)),
                    };
            }
        }
        // Emit the plans in one canonical edge order so an external caller cannot shuffle a multiset
        // of proposals across otherwise equivalent contexts.
        var byEdge = InputSized.List<LooseTwoPlan>(b, attachedCount, "looseTwo.plansByEdge");
        byEdge.AddRange(raw);
        byEdge.Sort(PlanOrder);
        var plans = InputSized.Builder<LooseTwoPlan>(b, attachedCount, "looseTwo.plans");
        plans.AddRange(byEdge);
        // One reservation per neighbour side used, and one extent per attached component — both from
        // the same pass over the vector.
        var reserved = InputSized.Set<(NodeId Node, Side Side)>(b, attachedCount, "looseTwo.reserved", null);
        var neighbourSides = InputSized.Map<NodeId, (int Incoming, int Outgoing)>(b, attachedCount, "looseTwo.ends", NodeId.Ordinal);
        var extentsBuilder = InputSized.Builder<(NodeId Neighbour, Dyadic Lo, Dyadic Hi, ImmutableArray<NodeId> Members)>(b, attachedCount,
            "looseTwo.extents");
        var boxesBuilder = InputSized.Builder<(
            NodeId Node, int Band, NodeId Neighbour, Dyadic CrossLo, Dyadic CrossHi, Dyadic PerpLo, Dyadic PerpHi
        )>(b, _attachedMembers, "looseTwo.boxes");
        for (var i = 0; i < attachedCount; i++)
        {
            var p = raw[i];
            var c = Attached[i];
            reserved.Add((p.Neighbour, p.NeighbourSide));
            var (incoming, outgoing) = neighbourSides.GetValueOrDefault(p.Neighbour);
            // Missing neighbours read as (0, 0) from GetValueOrDefault, so the first component
            // counts from zero.
            neighbourSides[p.Neighbour] = p.Outgoing ? (incoming, outgoing + 1) : (incoming + 1, outgoing);
            // Extents are shifted into neighbour-relative coordinates by the plan's delta.
            extentsBuilder.Add((p.Neighbour, Add(p.Delta, extents[i].Lo), Add(p.Delta, extents[i].Hi), c.Members));
            var bandCentre = BandCentre(Bands[c.Index]);
            for (var k = 0; k < c.Members.Length; k++)
            {
                var id = c.Members[k];
                var cross = HalfCross(id);
                var flow = HalfFlow(id);
                var at = Add(p.Delta, offsets[i][k]);
                // Boxes are tagged with the component index, not the band, and their cross
                // interval is centred on the band line. Their flow interval is centred at the
                // member's offset plus the delta.
                boxesBuilder.Add((id, c.Index, p.Neighbour,
                    Sub(bandCentre, cross), Add(bandCentre, cross), Sub(at, flow), Add(at, flow)));
            }
        }
        // The constrained attachment order and the gap ranking, decoded from the two order digit
        // blocks. Empty when no component is constrained and no crossing gap exists.
        var boundaryOrder = ImmutableArray<int>.Empty;
        var orderedRows = ImmutableArray<(NodeId Parent, NodeId Low, Dyadic SignedCrossSeparation)>.Empty;
        var gapRank = ImmutableArray<int>.Empty;
        if (OrderLength > 0)
        {
            ImmutableArray<int>.Builder? rank = null;
            ImmutableArray<(NodeId Parent, NodeId Low, Dyadic SignedCrossSeparation)>.Builder? rows = null;
            ImmutableArray<int>.Builder? gapOf = null;
            if (GroupDigits > 0)
            {
                rank = InputSized.Builder<int>(b, Analysis.Components.Length, "looseTwo.orderRank");
                for (var i = 0; i < Analysis.Components.Length; i++) rank.Add(-1);
                rows = InputSized.Builder<(NodeId Parent, NodeId Low, Dyadic SignedCrossSeparation)>(b, GroupDigits, "looseTwo.orderRows");
                // The charge is per group pair: scanning all attached components for each group
                // digit, plus the row work.
                b.Charge((long)GroupDigits * attachedCount + 2L * GroupDigits);
            }
            if (GapRuns.Length > 0)
            {
                gapOf = InputSized.Builder<int>(b, Analysis.Components.Length, "looseTwo.gapOf");
                for (var i = 0; i < Analysis.Components.Length; i++) gapOf.Add(-1);
                b.Charge(2L * GapRuns.Length);
            }
            var id = 0;
            for (var band = 0; band < 2; band++)
            {
                var members = _groups[band];
                var count = members.Length;
                if (count >= 2)
                {
                    int prevProposal = -1;
                    for (var k = 0; k < count; k++)
                    {
                        // The order digits are consumed band by band. Each band with two or more
                        // groups takes count digits as its permutation, then its gap digits
                        // follow. Id tracks that cursor across both bands.
                        var n = members[order[id + k]];
                        int minI = -1, maxI = -1;
                        for (var i = 0; i < attachedCount; i++)
                        {
                            if (Bands[Attached[i].Index] != band || !Attached[i].Neighbour.Equals(n)) continue;
                            // The boundary order is indexed by component index, and components of
                            // unranked groups keep -1.
                            rank![Attached[i].Index] = k;
                            if (minI < 0 || TemplateRank(raw[i].Template) < TemplateRank(raw[minI].Template)) minI = i;
                            if (maxI < 0 || TemplateRank(raw[i].Template) > TemplateRank(raw[maxI].Template)) maxI = i;
                        }
                        if (k > 0)
                        {
                            // The signed cross separation runs from the previous group's
                            // latest-template component to this group's earliest-template
                            // component, plus the contact gap. A negative value means the two
                            // already clear each other.
                            var key = Add(Sub(Add(raw[prevProposal].Delta, extents[prevProposal].Hi), Add(raw[minI].Delta, extents[minI].Lo)), e);
                            rows!.Add((raw[prevProposal].Neighbour, n, key));
                        }
                        // The next group is measured against this group's flow-end-most component,
                        // picked by TemplateRank.
                        prevProposal = maxI;
                    }
                    id += count;
                }
                var gapCount = GapDigitsOf(band);
                for (var k = 0; k < gapCount; k++)
                {
                    var run = RunsOf(band)[k];
                    // The gap rank wraps modulo count + 1, so it always names one of the count + 1
                    // slots around the band's groups. For example, a hint of 2 plus digit 2 with 3
                    // groups gives slot 0.
                    gapOf![run] = (_hintGap[run] + order[id]) % (count + 1);
                    id++;
                }
            }
            if (rank is not null) boundaryOrder = rank.MoveToImmutable();
            if (rows is not null) orderedRows = rows.ToImmutable();
            if (gapOf is not null) gapRank = gapOf.MoveToImmutable();
        }
        return new LooseTwoScene(this, vector, d, plans.MoveToImmutable(),
            [.. raw], offsets.MoveToImmutable(), extents.MoveToImmutable(),
            extentsBuilder.MoveToImmutable(), boxesBuilder.MoveToImmutable(), reserved, neighbourSides, order,
            orderedRows, boundaryOrder, gapRank);
    }

    /// <summary>Contact-template rank within a neighbour group — flow-start first, then plain, then flow-end.</summary>
    private static int TemplateRank(AttachmentTemplate t) =>
        t == AttachmentTemplate.Straight ? 1 : t == AttachmentTemplate.FlowStart ? 0 : 2;

    /// <summary>The plans' canonical order — ascending edge ordinal.</summary>
    private static int PlanOrder(LooseTwoPlan p, LooseTwoPlan q) =>
        EdgeId.Ordinal.Compare(p.Edge, q.Edge);

    /// <summary>Whether <paramref name="n"/> takes its attachment at <paramref name="s"/> (false on the empty scene).</summary>
    public bool Reserves(NodeId n, Side s) =>
        _reserved is null ? (Attached.IsEmpty ? false
            : throw new InvalidOperationException("the context's loose-bands/2 scene holds no attachment vector; a proposal reads its own scene (ForProposal)"))
            : _reserved.Contains((n, s));

    /// <summary>
    /// The inbound/outbound components attached to <paramref name="n"/>. Zero on the empty scene.
    /// </summary>
    public (int Incoming, int Outgoing) EndsAt(NodeId n) =>
        _ends is null ? (Attached.IsEmpty ? (0, 0)
            : throw new InvalidOperationException("the context's loose-bands/2 scene holds no attachment vector; a proposal reads its own scene (ForProposal)"))
            : _ends.TryGetValue(n, out var ends) ? ends : (0, 0);

    /// <summary>
    /// Each attached component's flow-axis interval with its flow-end neighbour. Empty on the empty
    /// scene.
    /// </summary>
    internal ImmutableArray<(NodeId Neighbour, Dyadic Lo, Dyadic Hi, ImmutableArray<NodeId> Members)>
        AttachedExtents(Dyadic d, StageBudget b)
    {
        ArgumentNullException.ThrowIfNull(b);
        if (!IsBound)
        {
            return Attached.IsEmpty ? ImmutableArray<(NodeId, Dyadic, Dyadic, ImmutableArray<NodeId>)>.Empty
                : throw new InvalidOperationException(
                    "the context's loose-bands/2 scene holds no attachment vector; a proposal reads its own scene (ForProposal)");
        }
        // The extents are only valid for the departure length they were computed with. Reading
        // them at another D would mix scales.
        if (BoundD != d)
        {
            throw new InvalidOperationException(
                "the loose-bands/2 scene was bound at D " + BoundD!.Value.ToFractionString()
                + " and is read at D " + d.ToFractionString());
        }
        b.Charge(1 + Extents.Length); // the delegation check, and the whole width read off
        return Extents;
    }

    private Dyadic HalfFlow(NodeId n) => Half(Map.ToPlan(Nodes[n].Item2).Height);
    private Dyadic HalfCross(NodeId n) => Half(Map.ToPlan(Nodes[n].Item2).Width);

    /// <summary>The nominal gap of a connect whose direction is unsettled.</summary>
    internal static Dyadic AxisGap(Dyadic d) => StructuralProducer.LinkGap(d, null, Dyadic.Zero);

    /// <summary>A connect's gap: its size's height over the axis budget, or the nominal gap when it has no size.</summary>
    private Dyadic LinkGap(EdgeId link, Dyadic d)
    {
        // A parallel group widens the gap by its own lanes.
        var gap = Edges[link].Item2 is { } size
            ? StructuralProducer.CentredGap(d, Map.ToPlan(size).Height, GapAlternative.Gmin)
            : StructuralProducer.LinkGap(d, null, Dyadic.Zero);
        // A link in a parallel group takes the group's widened gap instead of the plain one.
        return _parallel.TryGetValue(link, out var group)
            ? LooseParallelPlan.Gap(group, gap, d, HalfFlow(group.To))
            : gap;
    }

    /// <summary>One component's per-member centres along its own axis — packed off the attached end.</summary>
    private Dyadic[] Offsets(LooseTwoComponent c, Dyadic d)
    {
        // An unattached component packs from its first member.
        var attachedEnd = c.Attached ? c.AttachedEnd : 0;
        var offset = new Dyadic[c.Members.Length];
        // The attached end is the origin, and members are packed outward in both directions. Each
        // step moves half of each member's flow size plus the link gap. For example, halves 2 and
        // 3 with a gap of 4 put the next member 9 away.
        offset[attachedEnd] = Dyadic.Zero;
        for (var k = attachedEnd + 1; k < c.Members.Length; k++)
        {
            offset[k] = Add(Add(Add(offset[k - 1], HalfFlow(c.Members[k - 1])), LinkGap(c.Chain[k - 1], d)),
                HalfFlow(c.Members[k]));
        }
        for (var k = attachedEnd - 1; k >= 0; k--)
        {
            // Chain[k] links member k to member k+1, so walking backward uses Chain[k], not
            // Chain[k-1].
            offset[k] = Sub(Sub(Sub(offset[k + 1], HalfFlow(c.Members[k + 1])), LinkGap(c.Chain[k], d)),
                HalfFlow(c.Members[k]));
        }
        return offset;
    }

    /// <summary>The flow-axis interval of a component's members and sized links.</summary>
    private (Dyadic lo, Dyadic hi) Extent(LooseTwoComponent c, Dyadic[] offsets, Dyadic d)
    {
        // The span starts from the outer faces of the end members and is widened by any sized link
        // that overflows its slot.
        var lo = Sub(offsets[0], HalfFlow(c.Members[0])); var hi = Add(offsets[^1], HalfFlow(c.Members[^1]));
        for (var i = 0; i < c.Members.Length - 1; i++)
        {
            if (Edges[c.Chain[i]].Item2 is not { } size) continue;
            // A sized link is centred between the facing sides of its two members.
            var pair = Half(Add(Add(offsets[i], HalfFlow(c.Members[i])), Sub(offsets[i + 1], HalfFlow(c.Members[i + 1]))));
            var pairHalf = Half(Map.ToPlan(size).Height);
            lo = Min(lo, Sub(pair, pairHalf)); hi = Max(hi, Add(pair, pairHalf));
        }
        return (lo, hi);
    }

    /// <summary>A band's centre line (pool-local): inset from the near wall before the focus, from the far wall after it.</summary>
    private Dyadic BandCentre(int band)
    {
        var r = Map.ToPlan(Pool);
        // Band 0 is inset from the pool's minimum side, and band 1 is inset from its maximum side.
        return band == 0 ? Add(r.MinX, _outerBefore) : Sub(r.MaxX, _outerAfter);
    }

    /// <summary>
    /// The finished geometry: the placed nodes, routes and labels, or <see langword="null"/> with a
    /// <paramref name="failure"/> when no placement succeeds.
    /// </summary>
    internal (ImmutableArray<DrawnNode32> Nodes, ImmutableArray<DrawnRoute32> Routes,
        ImmutableArray<DrawnLabel32> Labels)? Place(Dyadic d,
        IReadOnlyDictionary<NodeId, Box32> laneBoxes, IReadOnlyDictionary<NodeId, ShapeKind> laneKinds,
        IReadOnlyList<DrawnRoute32> laneRoutes, IReadOnlyList<DrawnLabel32> laneLabels,
        IReadOnlyList<DrawnLane32> lanes, StageBudget b, out string failure) =>
        Place(d, laneBoxes, laneKinds, laneRoutes, laneLabels, lanes, b, out failure, out _);
}
