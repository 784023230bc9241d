/*
 * Builds and caches the search space for one request at its admitted sizes. The constructor
 * derives node half sizes, the margin and slot widths, the rankings and the alignment windows.
 * OrdersOf, EdgeListsOf and FrameOf then derive orders, per-edge choice lists and frames on
 * demand, each cached by its indices; FrameOf also fixes route bands, x tracks, gaps and crossing
 * pairs. A Leaf selects a ranking, an order, a choice per edge, an order per gap, a window and a
 * pair choice; First gives the leaf of all first choices. BuildLeaf turns a leaf into a candidate,
 * deriving the remaining sides through Derive and keeping the trace and fallbacks under the
 * candidate's key.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using Torsavan.Layout.Candidate;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Search;

// A request with a candidate size: rankings, orders, edge lists and frames
// are derived from it on demand and cached.
internal sealed partial class Space
{
    private readonly SearchMeter _m;
    private readonly SearchOptions _opt;
    /// <summary>
    /// Half width and half height of each node in plan units, indexed like G.Nodes.
    /// </summary>
    private readonly double[] _halfW, _halfH;
    /// <summary>
    /// _margin is the unit spacing of tracks and gaps, _maxHalfW the widest half width, and _slot
    /// the width of one item position in a lane.
    /// </summary>
    private readonly double _margin, _maxHalfW, _slot;
    /// <summary>
    /// Caches keyed by ranking index, by "r/o" and by "r/o/e0,e1,..." respectively.
    /// </summary>
    private readonly Dictionary<int, List<OrderEntry>> _orders = new();
    private readonly Dictionary<string, ImmutableArray<ImmutableArray<EdgeChoice>>> _edgeLists = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Frame> _frames = new(StringComparer.Ordinal);
    /// <summary>
    /// Label half extents along and away from the route, kept as dyadics so LabelAlong can add them
    /// exactly.
    /// </summary>
    private readonly Dictionary<EdgeId, (Dyadic Along, Dyadic Away)> _labelHalf = new(EdgeId.Ordinal);
    /// <summary>
    /// Trace and fallback pairs of each built leaf, keyed by the leaf's candidate key.
    /// </summary>
    private readonly Dictionary<string, ImmutableArray<SideDecision>> _traceByKey = new(StringComparer.Ordinal);
    private readonly Dictionary<string, HashSet<(ObjRef, ObjRef)>> _fallbacksByKey = new(StringComparer.Ordinal);
    /// <summary>
    /// The leaf BuildLeaf is currently building, handed to ExtraForcedProof.
    /// </summary>
    private Leaf _building;

    // Layered-band fold, null for every other request.
    private FoldPlan _fold;
    /// <summary>
    /// Fold gap keys pack band * FoldStride + gap + 1.
    /// </summary>
    private const int FoldStride = 1_000_000;

    public Space(DomainRequest request, AdmittedSizes sizes, Dyadic departure, SearchOptions opt, SearchMeter m)
        : this(request, sizes, departure, opt, m, null) { }

    public Space(
        DomainRequest request,
        AdmittedSizes sizes,
        Dyadic departure,
        SearchOptions opt,
        SearchMeter m,
        FoldPlan fold)
    {
        _m = m;
        _opt = opt;
        Request = request;
        Sizes = sizes;
        Departure = departure;
        // G fixes the node and edge index order used by every array below.
        G = new Graph(request, m);

        Size<Plan> P(Size<Slide> a) => request.Map.ToPlan(a);
        _halfW = new double[G.Nodes.Length];
        _halfH = new double[G.Nodes.Length];
        Dyadic p = default, q = default;
        for (int i = 0; i < G.Nodes.Length; i++)
        {
            m.Step();
            var wh = P(sizes.Nodes[G.Nodes[i]]);
            _halfW[i] = Dbl(wh.Width) / 2;
            _halfH[i] = Dbl(wh.Height) / 2;
        }
        // Margin: at least 64, and twice the widest label extent plus 24.
        double maxLabel = 0;
        foreach (var e in G.Edges.Where(e => e.HasLabel))
        {
            m.Step();
            var l = P(sizes.Labels[e.Id]);
            // Half-extents of the declared label size.
            l.Width.TryScaleByPowerOfTwo(-1, out p);
            l.Height.TryScaleByPowerOfTwo(-1, out q);
            _labelHalf[e.Id] = (p, q);
            maxLabel = Math.Max(maxLabel, Math.Max(Dbl(l.Width), Dbl(l.Height)));
        }
        // Example: a widest label extent of 30 gives max(64, 84) = 84; extents up to 20 leave the
        // floor of 64.
        _margin = Math.Max(64, 2 * maxLabel + 24);
        _maxHalfW = _halfW.DefaultIfEmpty(0).Max();
        // Example: a widest node of 100 (half width 50) with margin 64 gives a slot of 100 + 256 =
        // 356.
        _slot = 2 * _halfW.DefaultIfEmpty(0).Max() + 4 * _margin;

        // The fold state must exist before FoldRankings reads the band graphs and before the
        // window loop calls IsTransition.
        if (fold != null) InitFold(fold);
        Rankings = fold == null ? Torsavan.Layout.Search.Rankings.Generate(G, m, out long rd) : FoldRankings(m, out rd);
        Duplicates += rd;
        // The null entry stands for "no alignment window".
        var ws = new List<AlignmentWindow> { null };
        // Windows are deduplicated by their normalized node pair, and each repeat counts as a
        // duplicate.
        var seen = new HashSet<(NodeId, NodeId)>(Keys.NodePair.Instance);
        foreach (var e in G.Edges)
        {
            m.Step();
            // Only edges within one lane offer a window; transitions of a
            // folded layout never do.
            if ((G.LaneOf[G.Index[e.From]] == G.LaneOf[G.Index[e.To]]) && (_fold == null || !IsTransition(e)))
                TryWindow(e.From, e.To, Axis.X);
        }
        // CompareWindow puts the null window first, so window index 0 means no alignment; the
        // others follow by their node ids.
        Windows = [.. ws.OrderBy(w => w, Comparer<AlignmentWindow>.Create(CompareWindow))];

        void TryWindow(NodeId a, NodeId b, Axis axis)
        {
            var w = new AlignmentWindow(a, b, axis).Normalized();
            // Every window made here is on the x axis.
            if (seen.Add((w.A, w.B))) ws.Add(w); else Duplicates++;
        }
    }

    private static int CompareWindow(AlignmentWindow a, AlignmentWindow b)
    {
        // Null sorts before any window, and two nulls compare equal.
        if (a == null || b == null) return (a != null ? 1 : 0) - (b != null ? 1 : 0);
        int c = NodeId.Ordinal.Compare(a.A, b.A);
        return c != 0 ? c : NodeId.Ordinal.Compare(a.B, b.B);
    }

    public DomainRequest Request { get; }
    public AdmittedSizes Sizes { get; }
    public Dyadic Departure { get; }
    public Graph G { get; }
    public List<Ranking> Rankings { get; }
    public ImmutableArray<AlignmentWindow> Windows { get; }
    public long Duplicates { get; private set; }

    /// <summary>
    /// Example: mantissa 3 and exponent -1 give 1.5.
    /// </summary>
    private static double Dbl(Dyadic d) => (double)d.Mantissa * Math.Pow(2, d.Exponent);

    public List<OrderEntry> OrdersOf(int r)
    {
        _m.Step();
        // Duplicates are counted only when a ranking's orders are first generated.
        if (_orders.TryGetValue(r, out var v)) return v;
        v = _fold == null
            ? Orders.Generate(G, Rankings[r], _opt.BarycentrePasses, _m, out long d)
            : FoldOrders(r, out d);
        Duplicates += d;
        _orders[r] = v;
        return v;
    }

    // Every edge choice of each edge under ranking r and order o, default
    // sides first, then fewest bends.
    public ImmutableArray<ImmutableArray<EdgeChoice>> EdgeListsOf(int r, int o)
    {
        _m.Step();
        // The key joins ranking and order indices, as "2/5".
        var key = r + "/" + o;
        if (_edgeLists.TryGetValue(key, out var v)) return v;
        // Folded requests use their own side rules but share this cache.
        if (_fold != null)
        {
            var fs = FoldEdgeLists(r, o);
            _edgeLists[key] = fs;
            return fs;
        }
        var order = OrdersOf(r)[o];
        var ranks = Rankings[r].Rank;
        var pos = order.Positions();

        // Default sides: a node's outgoing edges take their sides in the
        // order of their next items, its incoming edges in the order of
        // their previous items; an incoming side already used falls back to
        // the first free side.
        var fromSide = new Side[G.Edges.Length];
        var toSide = new Side[G.Edges.Length];
        var choicesFor = new Side[][]
        {
            [Side.Bottom],
            [Side.Bottom, Side.Right],
            [Side.Left, Side.Bottom, Side.Right],
            [Side.Left, Side.Bottom, Side.Right, Side.Top],
        };
        var choicesTo = new Side[][]
        {
            [Side.Top],
            [Side.Top, Side.Right],
            [Side.Left, Side.Top, Side.Right],
            [Side.Left, Side.Top, Side.Right, Side.Bottom],
        };
        ItemKey OutKey(int e) => ranks[G.To(e)] - ranks[G.From(e)] <= 1
            ? ItemKey.Real(G.To(e), ranks[G.To(e)])
            : ItemKey.Dummy(e, ranks[G.From(e)] + 1);
        ItemKey InKey(int e) => ranks[G.To(e)] - ranks[G.From(e)] <= 1
            ? ItemKey.Real(G.From(e), ranks[G.From(e)])
            : ItemKey.Dummy(e, ranks[G.To(e)] - 1);
        var used = new HashSet<(int, Side)>();
        for (int n = 0; n < G.Nodes.Length; n++)
        {
            _m.Step();
            var outs = G.Out[n].OrderBy(e => pos[OutKey(e)]).ThenBy(e => e).ToList();
            for (int k = 0; k < outs.Count; k++)
            {
                // Outgoing sides come from the edge count and position alone; with more than four
                // outgoing edges, every edge after the third takes Top.
                fromSide[outs[k]] = choicesFor[Math.Min(outs.Count, 4) - 1][Math.Min(k, 3)];
                used.Add((n, fromSide[outs[k]]));
            }
        }
        for (int n = 0; n < G.Nodes.Length; n++)
        {
            _m.Step();
            var ins = G.In[n].OrderBy(e => pos[InKey(e)]).ThenBy(e => e).ToList();
            // Example: a single incoming edge wants Top; if an outgoing edge already holds Top, it
            // takes the first free side of Top, Left, Right, Bottom, and keeps Top when all four
            // are used.
            var inEff = choicesTo[Math.Min(ins.Count, 4) - (ins.Count != 0 ? 1 : 0)];
            var fallback = new[] { Side.Top, Side.Left, Side.Right, Side.Bottom };
            for (int k = 0; k < ins.Count; k++)
            {
                var s = inEff[Math.Min(k, inEff.Length - 1)];
                if (used.Contains((n, s))) s = fallback.FirstOrDefault(x => !used.Contains((n, x)), s);
                toSide[ins[k]] = s;
                used.Add((n, s));
            }
        }

        var lists = ImmutableArray.CreateBuilder<ImmutableArray<EdgeChoice>>(G.Edges.Length);
        for (int e = 0; e < G.Edges.Length; e++)
        {
            var ed = G.Edges[e];
            // The offers respect sides fixed by the request, the relative order of the ends and
            // the bend limit.
            var offer = EdgeOffers.For(Request.Map, ed.FromSide, ed.ToSide,
                         GeometryCompiler.OrderOf(Request, ed), _opt.MaxBends);
            var chosen = new List<(int Defaults, int Bends, int Fs, int Ts, string Text, EdgeChoice Value)>();
            foreach (var (pf, pt, words) in offer.Pairs)
            {
                var fa = PlanSide(pf);
                var fb = PlanSide(pt);
                // defaults is 0, 1 or 2: how many ends differ from the default sides.
                int defaults = (fa != fromSide[e] ? 1 : 0) + (fb != toSide[e] ? 1 : 0);
                foreach (var w in words)
                {
                    _m.Step();
                    chosen.Add((defaults, w.Bends, (int)fa, (int)fb, w.Text, new EdgeChoice(ed.Id, pf, pt, w)));
                }
            }
            // Fewest changes from the defaults, then fewest bends, then side values and word text,
            // so choice 0 of each list is its default route.
            chosen.Sort((a, b) =>
            {
                int c = a.Defaults.CompareTo(b.Defaults); if (c == 0) c = a.Bends.CompareTo(b.Bends);
                if (c == 0) c = a.Fs.CompareTo(b.Fs); if (c == 0) c = a.Ts.CompareTo(b.Ts);
                if (c == 0) c = string.CompareOrdinal(a.Text, b.Text); return c;
            });
            lists.Add([.. chosen.Select(i => i.Value)]);
        }
        var built = lists.MoveToImmutable();
        _edgeLists[key] = built;
        return built;
    }

    /// <summary>
    /// Maps a physical place to its plan side through the request's place map.
    /// </summary>
    private Side PlanSide(PhysicalPlace p) { PlaceMap.ToPlan(Request.Map, p).TryGetValue(out var s); return s; }

    // One (r, o, e) state: every route and its bands, the gaps and their
    // order sequences, the crossing pairs, and the bare candidate, cached
    // by state.
    public Frame FrameOf(int r, int o, ImmutableArray<int> e)
    {
        _m.Step();
        var lists = EdgeListsOf(r, o);
        // The key joins r, o and every edge's choice index, as "0/2/1,0,3"; the meter is charged
        // for it even on a cache hit.
        var skey = r + "/" + o + "/" + string.Join(",", e);
        _m.Charge(skey.Length / 16 + 1);
        if (_frames.TryGetValue(skey, out var hit)) return hit;
        var rankOf = Rankings[r].Rank;
        var maxRank = Rankings[r].MaxRank;
        var order = OrdersOf(r)[o];
        // Node x positions depend only on the order, so every edge choice of (r, o) shares them.
        var nodeX = _fold == null ? NodeXs(order) : FoldNodeXs(order);

        var routes = ImmutableArray.CreateBuilder<RouteInfo>(G.Edges.Length);
        for (int id = 0; id < G.Edges.Length; id++)
        {
            var choice = lists[id][e[id]];
            int u = G.From(id), v = G.To(id);
            var ri = new RouteInfo
            {
                Edge = id, Choice = choice, Source = u, Target = v,
                FromSide = PlanSide(choice.From), ToSide = PlanSide(choice.To),
                Band = new int?[choice.Word.Segments], Track = new double[choice.Word.Segments],
            };
            // Bands first, then x tracks; y tracks wait for Derive, which knows the rows.
            if (_fold == null) AssignBands(ri, rankOf[u], rankOf[v], maxRank);
            else AssignFoldBands(ri, rankOf);
            AssignXTracks(ri, nodeX);
            routes.Add(ri);
        }
        var rs = routes.MoveToImmutable();

        var gapOf = new Dictionary<SegmentRef, string>();
        var tracks = new SortedDictionary<int, List<(int S, double X, int Edge, int K)>>(Comparer<int>.Create((a, b) => a.CompareTo(b)));
        var gaps = new List<GapSpec>();
        foreach (var ri in rs)
        {
            // bsign keeps a level per banded segment: a segment in the same band as this route's
            // previous banded segment is one level above or below it by the sign of the step just
            // before it, otherwise it is at level 0.
            var bsign = new Dictionary<int, int>();
            int? prev = null;
            for (int k = 0; k < ri.Segments; k++)
            {
                _m.Step();
                var sref = Seg(ri.Edge, k);
                var b = ri.Band[k];
                if (b is int bk)
                {
                    int level = 0;
                    if (prev is int j && ri.Band[j] == bk) level = bsign[j] + ri.Step(k - 1).Sign;
                    bsign[k] = level;
                    prev = k;
                    if (!tracks.TryGetValue(bk, out var list)) tracks[bk] = list = [];
                    // The segment's left end on x; no rows are needed for an x extent.
                    var (lo, _) = TravelExtent(ri, k, Axis.X, nodeX, null);
                    list.Add((level, lo, ri.Edge, k));
                    gapOf[sref] = _fold == null ? BandName(bk) : FoldBandName(bk);
                }
                else
                {
                    // A segment without a band gets its own gap with a single order.
                    string gap = SegmentGapName(G.Edges[ri.Edge].Id, k);
                    gapOf[sref] = gap;
                    gaps.Add(new GapSpec(gap, ri.Step(k).TrackAxis, [ImmutableArray.Create(sref)]));
                }
            }
        }
        var gapSeq = new List<GapSpec>(gaps);
        foreach (var (bk, s) in tracks)
        {
            // Within a band: level, then left end x, then edge and segment index.
            s.Sort((a, b) => { int c = a.S.CompareTo(b.S); if (c == 0) c = a.X.CompareTo(b.X); if (c == 0) c = a.Edge.CompareTo(b.Edge); if (c == 0) c = a.K.CompareTo(b.K); return c; });
            var order_ = ImmutableArray.ToImmutableArray(s.Select(x => Seg(x.Edge, x.K)));
            var seq = new List<ImmutableArray<SegmentRef>> { order_ };
            // The sequence holds the sorted order plus each adjacent swap, n orders for n
            // segments; entry 0, the sorted order, is what First picks.
            for (int j = 0; j + 1 < order_.Length; j++)
            {
                _m.Step();
                var swap = order_.ToBuilder(); (swap[j], swap[j + 1]) = (order_[j + 1], order_[j]);
                seq.Add(swap.ToImmutable());
            }
            gapSeq.Add(new GapSpec(_fold == null ? BandName(bk) : FoldBandName(bk), Axis.Y, [.. seq]) { Band = bk });
        }
        // Gaps are sorted by name so a leaf's gap index T[g] always names the same gap.
        gapSeq.Sort((a, b) => string.CompareOrdinal(a.Name, b.Name));

        var pairs = new List<PairSpec>();
        for (int a = 0; a < rs.Length; a++)
            for (int c = a + 1; c < rs.Length; c++)
                for (int x = 0; x < rs[a].Segments; x++)
                    for (int y = 0; y < rs[c].Segments; y++)
                    {
                        _m.Step();
                        // Crossing pairs are perpendicular segments of different routes, stored
                        // with A ≤ B and sorted so a leaf's pair choice names a fixed index.
                        if (rs[a].Step(x).Axis != rs[c].Step(y).Axis)
                        {
                            var pa = ObjRef.Segment(G.Edges[a].Id, x);
                            var pb = ObjRef.Segment(G.Edges[c].Id, y);
                            pairs.Add(pa.CompareTo(pb) <= 0 ? new PairSpec(pa, pb) : new PairSpec(pb, pa));
                        }
                    }
        pairs.Sort((x, y) => { var a = x.A.CompareTo(y.A); return a != 0 ? a : x.B.CompareTo(y.B); });

        // The bare candidate carries only the arrangement and route choices; Derive asks the
        // convention for stated clearances against it.
        var bare = Candidate.Candidate.Create(Request, Arrangement(r, o).Nodes, Arrangement(r, o).Lanes, rs.Select(x => x.Choice), [], [], [], [], [], null, Departure, _opt.Convention,
            null, null, null, null, null, null, null, null, null, null).Candidate;
        _m.Charge(2L * (rs.Length + G.Nodes.Length + 1));
        var f = new Frame
        {
            Routes = rs, Gaps = ImmutableArray.CreateRange(gapSeq), Pairs = ImmutableArray.CreateRange(pairs),
            GapOf = gapOf, Bare = bare, NodeX = nodeX, Ranks = rankOf, MaxRank = maxRank,
        };
        _frames[skey] = f;
        return f;
    }

    // Shared key pieces: a gap is named by its band, a segment by its place.
    internal static string BandName(int band) => "b" + (band + 1).ToString("D6", CultureInfo.InvariantCulture);
    /// <summary>
    /// BandName offsets by one, so band -1, the gap above rank 0, becomes b000000; segment gap
    /// names start with s and sort after every band name.
    /// </summary>
    internal static string SegmentGapName(EdgeId edge, int k) => "s" + Keys.Enc(edge.Value) + "#" + k.ToString(CultureInfo.InvariantCulture);

    private SegmentRef Seg(int edge, int k) { SegmentRef.Create(G.Edges[edge].Id, k).TryGetValue(out var r); return r; }

    // Ranks and orders fix each node's rank and its lane order.
    public (List<(NodeId Node, int Rank)> Nodes, List<(int Rank, LaneId Lane, IReadOnlyList<NodeId> Order)> Lanes) Arrangement(int r, int o)
    {
        var ranks = Rankings[r]; var order = OrdersOf(r)[o];
        var nodes = new List<(NodeId, int)>();
        for (int v = 0; v < G.Nodes.Length; v++) nodes.Add((G.Nodes[v], ranks.Rank[v]));
        var lanes = new List<(int Rank, LaneId Lane, IReadOnlyList<NodeId> Order)>();
        // Node items of each rank are grouped by lane in order of first appearance, keeping each
        // lane's node order; the lane id is null when the request has no lanes.
        foreach (var row in order.Ranks)
            foreach (var lane in row.Where(x => x.Node >= 0).GroupBy(x => x.Lane))
                lanes.Add((lane.First().Rank, Request.Lanes.Length > 0 ? Request.Lanes[lane.Key].Id : null,
                           lane.Select(x => G.Nodes[x.Node]).ToList()));
        _m.Charge(nodes.Count + lanes.Count);
        return (nodes, lanes);
    }

    // Lane widths and x coordinates: each lane is as wide as its fullest
    // rank in slots, and each rank's items are centred within their lane.
    private double[] NodeXs(OrderEntry order)
    {
        var laneWidth = new int[G.LaneCount];
        foreach (var row in order.Ranks)
            for (int l = 0; l < G.LaneCount; l++) laneWidth[l] = Math.Max(laneWidth[l], row.Count(x => x.Lane == l));
        // An empty lane still takes one slot.
        for (int l = 0; l < G.LaneCount; l++) laneWidth[l] = Math.Max(1, laneWidth[l]);
        var laneLeft = new double[G.LaneCount];
        // Lanes sit side by side with no space between them.
        for (int l = 1; l < G.LaneCount; l++) laneLeft[l] = laneLeft[l - 1] + laneWidth[l - 1] * _slot;
        var x = new double[G.Nodes.Length];
        foreach (var row in order.Ranks)
            for (int l = 0; l < G.LaneCount; l++)
            {
                var items = row.Where(it => it.Lane == l).ToList();
                for (int k = 0; k < items.Count; k++)
                {
                    _m.Step();
                    // Example: a lane 3 slots wide with 2 items on a rank puts them 1 and 2 slots
                    // from its left edge, centred on 1.5.
                    if (items[k].Node >= 0) x[items[k].Node] = laneLeft[l] + ((laneWidth[l] - items.Count) / 2.0 + k + 0.5) * _slot;
                }
            }
        return x;
    }

    // Inner horizontal segments run in the gap below the source's rank or
    // above the target's, by the direction of the terminal steps.
    private static void AssignBands(RouteInfo ri, int rs, int rt, int maxRank)
    {
        int m = ri.Segments;
        var horizontals = new List<int>();
        for (int i = 1; i < m - 1; i++) if (ri.Step(i).Axis == Axis.X) horizontals.Add(i);
        if (horizontals.Count == 0) return;
        // toward is the sign of the first vertical step, taken from step 0 or step 1, and away
        // that of the last one.
        int toward = ri.Step(0).Axis == Axis.Y ? ri.Step(0).Sign : ri.Step(1).Sign;
        int away = ri.Step(m - 1).Axis == Axis.Y ? ri.Step(m - 1).Sign : ri.Step(m - 2).Sign;
        // Example: source rank 2 left by a positive vertical step uses band 2, the gap below rank
        // 2, and a negative one band 1; both ends clamp to -1..maxRank. Only the last of two or
        // more horizontals takes the target-side band.
        int rr = Math.Clamp(toward > 0 ? rs : rs - 1, -1, maxRank);
        int rl = Math.Clamp(away > 0 ? rt - 1 : rt, -1, maxRank);
        for (int i = 0; i < horizontals.Count; i++)
            ri.Band[horizontals[i]] = horizontals.Count >= 2 && i == horizontals.Count - 1 ? rl : rr;
    }

    // The point where a route meets a node's side; without rows, y is 0.
    private (double X, double Y) PlacePoint(int node, Side side, double[] nodeX, double[] rowY)
    {
        double x = nodeX[node];
        double y = rowY == null ? 0 : rowY[node];
        // Top has the smaller y, matching row y that grows with rank.
        return side switch
        {
            Side.Left => (x - _halfW[node], y),
            Side.Right => (x + _halfW[node], y),
            Side.Top => (x, y - _halfH[node]),
            _ => (x, y + _halfH[node]),
        };
    }

    // x tracks of vertical segments: the terminal ones at their node sides,
    // the inner ones stepped one margin (wider after the second bend under
    // side rule revision 2) from the previous parallel segment.
    private void AssignXTracks(RouteInfo ri, double[] nodeX)
    {
        int m = ri.Segments;
        var s = PlacePoint(ri.Source, ri.FromSide, nodeX, null);
        var t = PlacePoint(ri.Target, ri.ToSide, nodeX, null);
        for (int k = 0; k < m; k++)
        {
            if (ri.Step(k).TrackAxis != Axis.X) continue;
            if (k == 0) ri.Track[k] = s.X;
            else if (k == m - 1) ri.Track[k] = t.X;
            else
            {
                double from = k - 1 == 0 ? s.X : ri.Track[k - 2];
                // Example under revision 2, with margin 64 and _maxHalfW 50: the vertical after
                // two bends moves 114 from track 0, while other inner verticals move 64 from the
                // track two back.
                double step = _opt.SideRuleRevision >= 2 && k - 2 == 0 ? _maxHalfW + _margin : _margin;
                ri.Track[k] = from + ri.Step(k - 1).Sign * step;
            }
        }
    }

    // The extent of segment k along an axis: between its neighbours' tracks,
    // or the node side points at the ends of the route.
    private (double Lo, double Hi) TravelExtent(RouteInfo ri, int k, Axis axis, double[] nodeX, double[] rowY)
    {
        double At((double X, double Y) p) => axis == Axis.X ? p.X : p.Y;
        int m = ri.Segments;
        // At the route's ends the node side point stands in for the missing neighbour.
        double a = k == 0 ? At(PlacePoint(ri.Source, ri.FromSide, nodeX, rowY)) : ri.Track[k - 1];
        double b = k == m - 1 ? At(PlacePoint(ri.Target, ri.ToSide, nodeX, rowY)) : ri.Track[k + 1];
        return (Math.Min(a, b), Math.Max(a, b));
    }

    // The first leaf of (r, o): every edge's first choice and every gap's
    // first order; null when an edge has no choice.
    public Leaf First(int r, int o)
    {
        var lists = EdgeListsOf(r, o);
        // A leaf needs one choice per edge, so an empty list leaves (r, o) with no leaf.
        if (lists.Any(l => l.IsEmpty)) return null;
        var e = ImmutableArray.CreateRange(Enumerable.Repeat(0, lists.Length));
        var f = FrameOf(r, o, e);
        // Every gap starts at its first order, and the last two zeros pick window 0 and pair
        // choice 0.
        return new Leaf(r, o, e, [.. Enumerable.Repeat(0, f.Gaps.Length)], 0, 0);
    }

    public Candidate.Candidate Build(Leaf leaf) => BuildLeaf(leaf).Candidate;

    public Built BuildLeaf(Leaf leaf)
    {
        // FromSketch reads _building during Derive to ask ExtraForcedProof.
        _building = leaf;
        var f = FrameOf(leaf.R, leaf.O, leaf.E);
        var (nodes, lanes) = Arrangement(leaf.R, leaf.O);
        var gaps = new List<TrackGap>();
        for (int g = 0; g < f.Gaps.Length; g++)
            gaps.Add(new TrackGap(f.Gaps[g].Name, f.Gaps[g].TrackAxis, f.Gaps[g].Entries[leaf.T[g]]));
        var labels = new List<LabelChoice>();
        foreach (var ri in f.Routes)
        {
            var ed = G.Edges[ri.Edge];
            if (ed.HasLabel) labels.Add(new LabelChoice(ed.Id, 0, LabelAlong(ri), 1, Dyadic.Zero));
        }
        // Pair choice 0 lets every pair cross; choice p > 0 separates pair
        // (p - 1) / 4 on side (p - 1) % 4.
        var separations = new List<SeparationChoice>();
        var crossings = new List<CrossingPermission>();
        // Example: P 6 separates pair (6 - 1) / 4 = 1 on side (6 - 1) % 4 = 1 of PairSpec.Sides,
        // and every other pair may cross.
        int chosenPair = leaf.P == 0 ? -1 : (leaf.P - 1) / 4;
        for (int i = 0; i < f.Pairs.Length; i++)
        {
            _m.Step();
            var pair = f.Pairs[i];
            if (i != chosenPair) crossings.Add(new CrossingPermission((SegmentRef)pair.A.Id, (SegmentRef)pair.B.Id));
            else separations.Add(new SeparationChoice(pair.A, pair.B, PairSpec.Sides[(leaf.P - 1) % 4].Item1, PairSpec.Sides[(leaf.P - 1) % 4].Item2));
        }
        // stated is 0 or 1: the chosen pair's separation, counted before the derived ones are
        // appended.
        int stated = separations.Count;
        var derived = Derive(f, gaps, leaf).ToList();
        var contradiction = LastContradiction;
        var forced = LastTrace.Where(t => t.Basis == SideBasis.Forced).ToList();
        // A forced side against the chosen pair's stated side is a
        // contradiction; the forced relation is dropped.
        for (int i = 0; _opt.SideRuleRevision >= 3 && i < stated && contradiction == null; i++)
        {
            _m.Step();
            // Both sides are normalized, so a relation stated with its objects swapped still
            // matches.
            var statedSide = separations[i].Normalized();
            foreach (var d in forced)
            {
                var mine = new SeparationChoice(d.A, d.B, d.Axis, d.ABeforeB).Normalized();
                if (mine.A.Equals(statedSide.A) && mine.B.Equals(statedSide.B) && mine.Axis == statedSide.Axis && mine.ABeforeB != statedSide.ABeforeB)
                {
                    contradiction = new Contradiction(mine.A, mine.B, mine.Axis, d.Proof, "stated relation of the pair-choice level");
                    // Every derived copy of the forced relation is removed so the candidate keeps
                    // the stated side; a contradiction already found by Derive skips this whole
                    // check.
                    derived.RemoveAll(x => x.Normalized() == mine);
                    break;
                }
            }
        }
        separations.AddRange(derived);
        var window = Windows[leaf.W];
        IEnumerable<AlignmentWindow> windows = window != null ? [window] : [];
        var outcome = Candidate.Candidate.Create(Request, nodes, lanes, f.Routes.Select(x => x.Choice), gaps, separations, crossings, windows, labels,
            null, Departure, _opt.Convention, null, null, null, null, null, null, null, null, null, null);
        // A refused leaf is an error, and the exception carries the refusal and its detail.
        if (outcome.Candidate == null)
            throw new InvalidOperationException("the factory refused a generated leaf: " + outcome.Refusal + " " + outcome.Detail);
        var candidate = outcome.Candidate;
        // Appending the tokens keeps a contradicted leaf apart from an equal candidate without
        // contradiction.
        var key = contradiction == null ? candidate.CanonicalKey : candidate.CanonicalKey + ContradictionTokens(contradiction);
        // Fallback pairs are stored only when the derivation had some; the trace is stored for
        // every key.
        if (LastFallbacks.Count > 0) _fallbacksByKey[key] = [.. LastFallbacks];
        var trace = LastTrace.ToImmutableArray();
        _traceByKey[key] = trace;
        _m.Charge(2L * (nodes.Count + lanes.Count + f.Routes.Length + gaps.Count + separations.Count + crossings.Count + labels.Count + 1));
        _m.Charge(key.Length / 16 + 1);
        return new Built(candidate, key, contradiction, trace);
    }

    // Length-prefixed tokens that keep a contradicted leaf's key distinct.
    private static string ContradictionTokens(Contradiction c)
    {
        // Example: T("ab") is "2:ab;"; the length prefix keeps the joined tokens unambiguous.
        static string T(string s) => s.Length.ToString(CultureInfo.InvariantCulture) + ":" + s + ";";
        return T("forced-side-contradiction") + T(c.A.ToString()) + T(c.B.ToString()) + T(c.Axis.ToString());
    }

    /// <summary>
    /// An unknown key gives an empty trace.
    /// </summary>
    public ImmutableArray<SideDecision> TraceOf(string key)
        => _traceByKey.TryGetValue(key, out var v) ? v : ImmutableArray<SideDecision>.Empty;

    // Side decisions of the last derivation, in decision order.
    public List<SideDecision> LastTrace { get; } = new();
    public Contradiction LastContradiction { get; private set; }
    /// <summary>
    /// Both counters grow in Decide over every derivation of this space.
    /// </summary>
    public long ForcedSides { get; private set; }
    public long SketchTies { get; private set; }
    // An additional forced side for a pair of the leaf being built.
    internal Func<Leaf, ObjRef, ObjRef, (Axis Axis, bool ABeforeB, string Proof)?> ExtraForcedProof { get; set; }

    // Distance of the label's centre from the source side along the first
    // step: the half extent plus the departure or the label-to-box clearance.
    private Dyadic LabelAlong(RouteInfo ri)
    {
        var half = _labelHalf[G.Edges[ri.Edge].Id];
        Dyadic along = default;
        // Along is used for a first step on x and Away otherwise, so the label's half extent is
        // measured along the step.
        Dyadic.TryAdd(ri.Step(0).Axis == Axis.X ? half.Along : half.Away,
            ConventionProfiles.HasClearancesAtD(_opt.Convention) ? Departure : Convention.LabelToBox, out along);
        return along;
    }
}
