/*
 * Builds the turn routes that join one placed row to the next, and supplies the geometry and rule
 * queries that layout passes read. TurnShapes tries a straight horizontal join or an offset route
 * through a pocket column. Each shape writes its route, its sides and any label into the
 * composition's dictionaries only after PlaceNext accepts the next row's offset. JoinTarget and
 * GutterRun choose a row's vertical origin from a sign, while PlannedExtents answers per-axis
 * extents for nodes, route segments and labels. BandView holds per-node counts and hands out
 * copies that carry reserved exit sides, ports or row floors.
 */
namespace Torsavan.Layout.Candidate;

using System.Collections.Immutable;
using System.Runtime.InteropServices;
using Torsavan.Layout.Model;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Solver;

public sealed partial class FoldUnit
{
    private sealed partial class TurnShapes
    {
        /// <summary>
        /// Produces a single horizontal join at the exit centre's y, from exitSide to the target's
        /// relative point. If the edge has a label, it is placed just past the exit side.
        /// </summary>
        internal void Straight(ref RaiseRequest request, ref TurnState state)
        {
            var spacing = boundary.pass.composition.unit._spacing; var label = state.label;
            // LinkGap gets a null width when the edge has no label, and its result is added to
            // exitSide in the offset that PlaceNext checks below.
            var ls = StructuralProducer.LinkGap(spacing, label?.Width, FoldUnit.Zero);
            // Try the straight join first. It is rejected unless the exit row clears the gutter
            // after the label gap. When PlaceNext refuses, no route, sides or label are recorded for
            // this edge.
            if (!PlaceNext(NextOffset(FoldUnit.Add(from.X1, boundary.pass.composition.gutterMin), FoldUnit.Sub(FoldUnit.Add(state.exitSide, ls), FoldUnit.Sub(state.relX, state.nw))), FoldUnit.Sub(state.exitC.Y, state.relY), ref request, ref state))
            {
                return;
            }
            // The join ends at to.OX + relX − nw. Both route points share exitC.Y, so the route is
            // one horizontal segment.
            var mxStraight = FoldUnit.Sub(FoldUnit.Add(to.OX, state.relX), state.nw);
            boundary.pass.composition.turnRoutes[state.edge.Id] =
            [
                (state.exitSide, state.exitC.Y),
                (mxStraight, state.exitC.Y),
            ];
            // A straight join always leaves from the right side and enters on the left.
            boundary.pass.composition.turnPlaces[state.edge.Id] = (Side.Right, Side.Left);
            if (state.label is { } lb)
            {
                // The label starts one spacing unit past the exit side and is centred on the
                // route. With exitSide 10, spacing 2, width 6, height 4 and exit y 20, it spans x
                // 12–18 and y 18–22, with side 0 and a last field of 2 + 3 = 5, which is the
                // centre measured from exitSide.
                var ox = FoldUnit.Add(state.exitSide, boundary.pass.composition.unit._spacing);
                boundary.pass.composition.turnLabels[state.edge.Id] = (
                    ox, FoldUnit.Add(ox, lb.Width),
                    FoldUnit.Sub(state.exitC.Y, FoldUnit.Half(lb.Height)),
                    FoldUnit.Add(state.exitC.Y, FoldUnit.Half(lb.Height)),
                    0,
                    FoldUnit.Add(spacing, FoldUnit.Half(lb.Width)));
            }
            // shape is set only after the route is stored, so an early return leaves it unchanged.
            state.shape = "straight-join";
        }
        /// <summary>
        /// Builds a four-point dog-leg: across to the pocket column pk, vertically to the target's
        /// row, then across to the target. flowOrigin is invoked only when the target is not yet
        /// positioned.
        /// </summary>
        internal void Offset(Func<Dyadic> flowOrigin, string name, ref RaiseRequest request, ref TurnState state)
        {
            var y2 = state.positioned ? to.OY : flowOrigin();
            // The turn pocket shifts to this row's own side clearance:
            // clear of the limb, pocket-to-pocket full gutter.
            var pk = FoldUnit.Max(FoldUnit.Add(FoldUnit.Add(from.X1, boundary.pass.composition.unit._spacing), FoldUnit.HalfStroke), FoldUnit.Add(state.exitSide, boundary.pass.composition.unit._spacing));
            // The turn must fit both a spacing unit plus half a stroke past pk and a terminal
            // length before the entry point. If PlaceNext refuses, the edge is left unrouted.
            if (!PlaceNext(NextOffset(FoldUnit.Add(from.X1, boundary.pass.composition.gutterMin), FoldUnit.Add(FoldUnit.Add(pk, boundary.pass.composition.unit._spacing), FoldUnit.HalfStroke), FoldUnit.Sub(FoldUnit.Add(pk, FoldUnit.Terminal), FoldUnit.Sub(state.relX, state.nw))),
                y2, ref request, ref state))
            {
                return;
            }
            // The vertical leg ends at to.OY + relY, read after PlaceNext has run rather than from
            // y2.
            var y2Top = FoldUnit.Add(to.OY, state.relY);
            var mx2 = FoldUnit.Sub(FoldUnit.Add(to.OX, state.relX), state.nw);
            boundary.pass.composition.turnRoutes[state.edge.Id] =
            [
                (state.exitSide, state.exitC.Y),
                (pk, state.exitC.Y),
                (pk, y2Top),
                (mx2, y2Top),
            ];
            // Unlike Straight, this shape writes no label entry even when state.label is set.
            boundary.pass.composition.turnPlaces[state.edge.Id] = (Side.Right, Side.Left);
            state.shape = name;
        }
        /// <summary>
        /// For a positive sign, the origin is from.Y1 − to.Height, so the target's far edge lines
        /// up with from.Y1; for example, Y1 40 and height 10 give 30. Otherwise the target takes
        /// from's origin OY.
        /// </summary>
        internal Dyadic JoinTarget()
        {
            return from.Sign > 0 ? FoldUnit.Sub(from.Y1, to.Height) : from.OY;
        }
    }

    private sealed class GutterRun
    {
        public List<Placed> placedBands;
        public TurnShapes shapes;

        /// <summary>
        /// For a non-positive sign of to, the result is the largest Y1 among the placed bands minus
        /// to's height; otherwise it is the smallest OY. Aggregate has no seed, so it throws when
        /// placedBands is empty.
        /// </summary>
        internal Dyadic FlowOrigin()
        {
            if (shapes.to.Sign <= 0)
            {
                return FoldUnit.Sub(placedBands.Select(x => x.Y1).Aggregate((p, q) => FoldUnit.Max(p, q)), shapes.to.Height);
            }
            return placedBands.Select(x => x.OY).Aggregate((p, q) => FoldUnit.Min(p, q));
        }

    }

    /// <summary>
    /// Lookups keyed by node or edge. A missing key throws KeyNotFoundException from the dictionary
    /// indexer.
    /// </summary>
    private sealed class PlannedExtents
    {
        public Dictionary<NodeId, int> bandOf;
        public int[] signs;
        public Dictionary<NodeId, int> rank;
        public Dictionary<NodeId, (Dyadic cx, Dyadic cy)> centres;
        public FoldUnit unit;
        public Dictionary<EdgeId, List<(Dyadic, Dyadic)>> routes;
        public Dictionary<EdgeId, (Dyadic labelL, Dyadic labelR, Dyadic labelT, Dyadic labelB, int labelSide, Dyadic labelCx)> labels;

        internal (int, LaneId) CellKey(NodeSpec n)
        {
            return (rank[n.Id], n.Lane);
        }

        /// <summary>
        /// Orders a cell's nodes by band index first, then by centre x, and returns their ids with
        /// the cell's rank and lane.
        /// </summary>
        internal (int, LaneId, IReadOnlyList<NodeId>) OrderedCell(IGrouping<(int, LaneId), NodeSpec> g)
        {
            var (r, lane) = g.Key;
            IReadOnlyList<NodeId> ids =
            [
                .. g.OrderBy(BandIndex, FoldUnit.IntOrder)
                    .ThenBy(CentreX, Comparer<Dyadic>.Create(FoldUnit.CellComparisons.Instance.Compare))
                    .Select(FoldUnit.CellComparisons.Instance.IdOf),
            ];
            return (r, lane, ids);
        }

        internal int BandIndex(NodeSpec n)
        {
            return bandOf[n.Id];
        }

        internal Dyadic CentreX(NodeSpec n)
        {
            return centres[n.Id].cx;
        }

        /// <summary>
        /// Gives the (low, high) span of an object on one axis, computed differently for each kind.
        /// </summary>
        internal (Dyadic, Dyadic) Extent(ObjRef o, Axis axis)
        {
            switch (o.Kind)
            {
                case ObjKind.Node:
                {
                    var node = (NodeId)o.Id;
                    var (halfW, halfH) = unit.HalfOf(node);
                    var (cx, cy) = centres[node];
                    // Example: a centre of (10, 20) with half-size (3, 4) gives (16, 24) on Y and
                    // (7, 13) on X.
                    return axis != Axis.X
                        ? (FoldUnit.Sub(cy, halfH), FoldUnit.Add(cy, halfH))
                        : (FoldUnit.Sub(cx, halfW), FoldUnit.Add(cx, halfW));
                }
                case ObjKind.Segment:
                {
                    var seg = (SegmentRef)o.Id;
                    var route = routes[seg.Edge];
                    // Segment K runs from point K to point K + 1, so K must be below route.Count −
                    // 1. Min and max make the result independent of direction: points (5, 3) and
                    // (2, 3) give (2, 5) on X.
                    var p = route[seg.K];
                    var q = route[seg.K + 1];
                    return axis != Axis.X
                        ? (FoldUnit.Min(p.Item2, q.Item2), FoldUnit.Max(p.Item2, q.Item2))
                        : (FoldUnit.Min(p.Item1, q.Item1), FoldUnit.Max(p.Item1, q.Item1));
                }
                case ObjKind.Label:
                {
                    var label = labels[((LabelRef)o.Id).Edge];
                    return axis != Axis.X
                        ? (label.labelT, label.labelB)
                        : (label.labelL, label.labelR);
                }
                default:
                    // Kinds other than node, segment and label raise Refused.
                    throw new FoldUnit.Refused("PlannedClearanceViolated", $"no planned extent for {o}");
            }
        }
    }

    private sealed class BandRanks
    {
        public int band;
        public PlannedExtents extents;

        internal bool InBandForOrder(KeyValuePair<NodeId, (Dyadic cx, Dyadic cy)> kv)
        {
            return extents.bandOf[kv.Key] == band;
        }

        /// <summary>
        /// The band's sign orients the comparison. With sign −1 and p &lt; q, the result is 1, so
        /// sorting runs in reverse.
        /// </summary>
        internal int CompareAlongBand(Dyadic p, Dyadic q)
        {
            return extents.signs[band] * p.CompareTo(q);
        }

        /// <summary>
        /// Applies the same band test as InBandForOrder.
        /// </summary>
        internal bool InBandForRanks(KeyValuePair<NodeId, (Dyadic cx, Dyadic cy)> kv)
        {
            return extents.bandOf[kv.Key] == band;
        }
    }

    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
    private struct RaiseRequest
    {
        /// <summary>
        /// Nullable, so a missing raise is distinct from a zero raise.
        /// </summary>
        public Dyadic? raise;
    }

    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
    private struct TurnState
    {
        /// <summary>
        /// Decides whether Offset uses to.OY or calls flowOrigin.
        /// </summary>
        public bool positioned;
        public List<string> why;
        public EdgeSpec edge;
        public string shape;
        /// <summary>
        /// When this is null, Straight passes a null width to LinkGap and records no label.
        /// </summary>
        public (Dyadic Width, Dyadic Height)? label;
        /// <summary>
        /// Both shapes subtract relX − nw from an x value to line up with the target's relative
        /// point.
        /// </summary>
        public Dyadic exitSide, relX, nw;
        public (Dyadic X, Dyadic Y) exitC;
        public Dyadic relY;
    }
}

/// <summary>
/// The per-band rule queries over a graph: per-node depth, distance to
/// the sink, entry/exit and forward counts, and the bend licences.
/// </summary>
internal sealed class BandView(
    DomainRequest graph,
    IReadOnlyDictionary<NodeId, int> depth,
    IReadOnlyDictionary<NodeId, int> toSink,
    IReadOnlyDictionary<NodeId, int> entries,
    IReadOnlyDictionary<NodeId, int> exits,
    IReadOnlyDictionary<NodeId, int> forwardIn,
    IReadOnlyDictionary<NodeId, int> forwardOut,
    bool seriesParallel,
    IReadOnlySet<EdgeId> pendantEntries,
    ImmutableArray<BendLicence> licences)
{
    private readonly IReadOnlyDictionary<NodeId, int> _depth = depth;
    private readonly IReadOnlyDictionary<NodeId, int> _toSink = toSink;
    private readonly IReadOnlyDictionary<NodeId, int> _entries = entries;
    private readonly IReadOnlyDictionary<NodeId, int> _exits = exits;
    private readonly IReadOnlyDictionary<NodeId, int> _forwardIn = forwardIn;
    private readonly IReadOnlyDictionary<NodeId, int> _forwardOut = forwardOut;

    public DomainRequest Graph { get; } = graph;

    public bool SeriesParallel { get; } = seriesParallel;

    public IReadOnlySet<EdgeId> PendantEntries { get; } = pendantEntries;

    public ImmutableArray<BendLicence> Licences { get; } = licences;

    /// <summary>(node, exit side) pairs that are already committed.</summary>
    public IReadOnlySet<(NodeId node, Side side)> Reserved { get; private init; } = new HashSet<(NodeId, Side)>();

    public string Ports { get; private init; } = "";

    /// <summary>
    /// The copy shares every count and licence, and Reserved is copied into a new set. RowFloors is
    /// not passed on, so it is null in the copy.
    /// </summary>
    public BandView For(IEnumerable<(NodeId, Side)> reserved, string ports) =>
        new(Graph, _depth, _toSink, _entries, _exits, _forwardIn, _forwardOut,
            SeriesParallel, PendantEntries, Licences)
        { Reserved = reserved.ToHashSet(), Ports = ports };

    /// <summary>
    /// Minimum y per row index. Unset in the base view.
    /// </summary>
    public IReadOnlyDictionary<int, Dyadic> RowFloors { get; private init; }

    /// <summary>
    /// Keeps Reserved and Ports but replaces RowFloors. This is unlike For, which drops RowFloors.
    /// </summary>
    public BandView WithRowFloors(IReadOnlyDictionary<int, Dyadic> floors) =>
        new(Graph, _depth, _toSink, _entries, _exits, _forwardIn, _forwardOut,
            SeriesParallel, PendantEntries, Licences)
        { Reserved = Reserved, Ports = Ports, RowFloors = floors };

    /// <summary>
    /// Each query throws KeyNotFoundException for a node that has no entry.
    /// </summary>
    public int Depth(NodeId n) => _depth[n];
    public int ToSink(NodeId n) => _toSink[n];
    public int Entries(NodeId n) => _entries[n];
    public int Exits(NodeId n) => _exits[n];
    public int ForwardIn(NodeId n) => _forwardIn[n];
    public int ForwardOut(NodeId n) => _forwardOut[n];

    /// <summary>
    /// Keeps licences whose branch edges all exist in the band. A licence with no branches is kept,
    /// since All is true on an empty sequence.
    /// </summary>
    public ImmutableArray<BendLicence> LicencesIn(DomainRequest band) =>
        ImmutableCollectionsMarshal.AsImmutableArray(Licences.Where(l => l.Branches.All(e => band.Edge(e) is not null)).ToArray());

    /// <summary>
    /// Keyed by node only. Each instance, including copies made by For and WithRowFloors, starts
    /// with an empty cache.
    /// </summary>
    private readonly Dictionary<NodeId, NodeId?> _tees = [];

    /// <summary>Merge of a node's returning branches — joint iff the
    /// whole graph and the band agree on one merge.</summary>
    public NodeId? Tee(DomainRequest band, ISet<EdgeId> returns, NodeId d)
    {
        // A null result is memoized too. The first call for d fixes the answer for this instance,
        // whatever band or returns later calls pass.
        if (_tees.TryGetValue(d, out var memo))
        {
            return memo;
        }
        var globalTee = StructuralProducer.TeeMerge(Graph, returns, d);
        var bandTee = StructuralProducer.TeeMerge(band, returns, d);
        // The merge is kept only when both lookups are non-null and equal. If either is null or
        // they differ, the result is null.
        var tee = globalTee is not null && bandTee is not null && globalTee.Equals(bandTee) ? globalTee : null;
        _tees[d] = tee;
        return tee;
    }
}
