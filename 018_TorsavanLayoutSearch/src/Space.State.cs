/*
 * Holds the fold of a layered-band request and the search-size estimate. InitFold splits the graph
 * into one subgraph per band. FoldRankings and FoldOrders rank and order each band on its own and
 * merge the results into whole-graph rankings and orders, kept index-aligned through
 * _bandRankings. FoldEdgeLists picks default sides per node, mirrored for reversed bands and
 * special for transitions between bands. FoldNodeXs places the bands side by side inside each
 * lane, and AssignFoldBands and FoldRows give in-band routes their gaps and every route its y
 * tracks.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using Torsavan.Layout.Candidate;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;

namespace Torsavan.Layout.Search;

// Search size estimates and the layered-band fold.
internal sealed partial class Space
{
    /// <summary>
    /// _bandOf[v] is node v's band, by whole-graph node index.
    /// </summary>
    private int[] _bandOf = [];
    /// <summary>
    /// _positionOf[b] is band b's index in the fold's band order.
    /// </summary>
    private int[] _positionOf = [];
    /// <summary>
    /// One subgraph per band holding only that band's nodes; its local node and edge indices are
    /// mapped back through G.Index and _edgeIndex.
    /// </summary>
    private Graph[] _bandGraphs = [];
    private readonly Dictionary<EdgeId, int> _edgeIndex = new(EdgeId.Ordinal);
    /// <summary>
    /// The per-band rankings of each kept merged ranking, appended together with it so that index r
    /// matches Rankings[r].
    /// </summary>
    private readonly List<Ranking[]> _bandRankings = new();

    public long LeavesUnder(int r, int o, ImmutableArray<int> e, long cap)
    {
        // An upper estimate saturated at cap: the windows, times each band's
        // segment count, times the pair-choice list length for the crossing
        // budget of horizontal against vertical steps.
        var lists = EdgeListsOf(r, o);
        var ranks = Rankings[r].Rank; var maxRank = Rankings[r].MaxRank;
        var band = new Dictionary<int, int>();
        var across = new int[e.Length]; var along = new int[e.Length];
        for (int id = 0; id < e.Length; id++)
        {
            _m.Step();
            // e[id] picks edge id's choice from its list, as FrameOf does.
            var ch = lists[id][e[id]];
            // Only the bands are needed here, so the route gets no tracks.
            var ri = new RouteInfo { Edge = id, Choice = ch, Source = G.From(id), Target = G.To(id), FromSide = PlanSide(ch.From), ToSide = PlanSide(ch.To), Band = new int?[ch.Word.Segments], Track = new double[ch.Word.Segments] };
            if (_fold == null) AssignBands(ri, ranks[ri.Source], ranks[ri.Target], maxRank);
            else AssignFoldBands(ri, ranks);
            foreach (var b in ri.Band) if (b is int bk) band[bk] = band.GetValueOrDefault(bk) + 1;
            foreach (var st in ch.Word.Steps) if (st.Axis == Axis.X) across[id]++; else along[id]++;
        }
        long total = Windows.Length;
        // A band gap with s segments offers s orders, the sorted one plus s-1 adjacent swaps as
        // FrameOf builds them, so the product counts band-order combinations; single-segment gaps
        // add a factor of 1.
        foreach (int s in band.Values) total = Mul(total, s, cap);
        long budget = 0;
        for (int a = 0; a < e.Length; a++)
            for (int c = a + 1; c < e.Length; c++) budget += across[a] * along[c] + along[a] * across[c];
        // The budget is clamped to fit an int before the pair-choice list length is looked up.
        total = Mul(total, PairSpec.ListLength((int)Math.Min(budget, 268435455L)), cap);
        return total;
    }
    /// <summary>
    /// Saturating product: returns cap once a*b would exceed it, tested by division so the product
    /// never overflows; a b of 0 or less is divided as 1. Example: cap 1000, a 300, b 4: 300 &gt;
    /// 250, so 1000.
    /// </summary>
    private static long Mul(long a, long b, long cap) => a > cap / Math.Max(1L, b) ? cap : Math.Min(cap, a * b);
    public FoldPlan Fold => _fold;
    /// <summary>
    /// Must run before FoldRankings, FoldOrders or any IsTransition call, all of which read the
    /// state set here; the constructor calls it before the rankings are made.
    /// </summary>
    private void InitFold(FoldPlan fold)
    {
        _fold = fold;
        int n = fold.BandCount;
        _bandOf = new int[G.Nodes.Length];
        for (int v = 0; v < G.Nodes.Length; v++) _bandOf[v] = fold.Bands[G.Nodes[v]];
        _positionOf = new int[n];
        // Inverts BandOrder: with BandOrder [2,0,1], band 2 gets position 0, band 0 position 1 and
        // band 1 position 2.
        for (int i = 0; i < n; i++) _positionOf[fold.BandOrder[i]] = i;
        _bandGraphs = new Graph[n];
        for (int b = 0; b < n; b++)
        {
            // Each predicate captures its own copy of the band index, because a for-loop variable
            // is shared by every closure made in the loop.
            int band = b;
            _bandGraphs[b] = new Graph(Request, _m, nd => fold.Bands[nd] == band);
        }
        for (int e = 0; e < G.Edges.Length; e++) _edgeIndex[G.Edges[e].Id] = e;
    }
    /// <summary>
    /// True when the edge joins nodes of two different bands; such edges get no band gap, no
    /// alignment window and their own side rules.
    /// </summary>
    private bool IsTransition(EdgeSpec e) => _fold.Bands[e.From] != _fold.Bands[e.To];

    // One ranking strategy applied to every band alike; the band rankings
    // are merged into one rank per node of the whole graph.
    private List<Ranking> FoldRankings(SearchMeter m, out long duplicates)
    {
        // Each strategy ranks every band's subgraph separately, and the band ranks are written
        // into one whole-graph array through G.Index.
        var strategies = new Func<Graph, SearchMeter, Ranking>[] { Torsavan.Layout.Search.Rankings.FromSources, Torsavan.Layout.Search.Rankings.ToSinks, Torsavan.Layout.Search.Rankings.MinimalSpan };
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var result = new List<Ranking>();
        duplicates = 0;
        foreach (var gen in strategies)
        {
            var rank = new int[G.Nodes.Length];
            var comp = new Ranking[_bandGraphs.Length];
            string name = "";
            for (int b = 0; b < _bandGraphs.Length; b++)
            {
                var bg = _bandGraphs[b];
                comp[b] = gen(bg, m);
                name = comp[b].Name;
                for (int i = 0; i < bg.Nodes.Length; i++) rank[G.Index[bg.Nodes[i]]] = comp[b].Rank[i];
            }
            // The merged ranking takes the strategy name reported by the last band.
            var rk = new Ranking(name + "-per-band", ImmutableArray.Create(rank.ToArray()));
            m.Charge(rank.Length);
            // Rankings equal by key count as duplicates; only kept ones add their per-band
            // rankings, which keeps _bandRankings aligned with the returned list.
            if (seen.Add(rk.Key)) { result.Add(rk); _bandRankings.Add(comp); }
            else duplicates++;
        }
        return result;
    }

    // The i-th order combines the i-th orders of the bands (the last one of
    // a band with fewer).
    private List<OrderEntry> FoldOrders(int r, out long duplicates)
    {
        // Uses the per-band rankings stored for merged ranking r.
        var ranking = _bandRankings[r];
        int n = _bandGraphs.Length;
        var orders = new List<OrderEntry>[n];
        duplicates = 0;
        int max = 0;
        for (int b = 0; b < n; b++)
        {
            orders[b] = Orders.Generate(_bandGraphs[b], ranking[b], _opt.BarycentrePasses, _m, out long d);
            duplicates += d;
            max = Math.Max(max, orders[b].Count);
        }
        int maxRank = Rankings[r].MaxRank;
        var result = new List<OrderEntry>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // max is the largest order count of any band, so up to max combined orders are built
        // before duplicates are dropped.
        for (int i = 0; i < max; i++)
        {
            // Rows are indexed by rank up to the merged ranking's maximum; each row collects the
            // bands' items band after band in band index order.
            var crossing = new List<Item>[maxRank + 1];
            for (int k = 0; k <= maxRank; k++) crossing[k] = new List<Item>();
            for (int b = 0; b < n; b++)
            {
                var bg = _bandGraphs[b];
                // A band with fewer orders repeats its last one: with bands of 3 and 1 orders,
                // pass 2 combines order 2 of the first with order 0 of the second.
                var layout = orders[b][Math.Min(i, orders[b].Count - 1)];
                foreach (var row in layout.Ranks)
                    foreach (var it in row)
                    {
                        _m.Step();
                        // Band-local node and edge indices become whole-graph ones; -1 marks an
                        // absent node or edge and is kept as -1.
                        int node = it.Node >= 0 ? G.Index[bg.Nodes[it.Node]] : -1;
                        int edge = it.Edge >= 0 ? _edgeIndex[bg.Edges[it.Edge].Id] : -1;
                        crossing[it.Rank].Add(new Item(node, edge, it.Rank, it.Lane));
                    }
            }
            var projection = ImmutableArray.ToImmutableArray(crossing.Select(l => ImmutableArray.ToImmutableArray(l)));
            var key = OrderEntry.ProjectionKey(projection.Select(l => l.AsEnumerable()), i => G.Nodes[i].Value);
            _m.Charge(key.Length / 16 + 1);
            // Pass names count from 1 and follow i even when earlier passes were duplicates.
            if (seen.Add(key)) result.Add(new OrderEntry("fold-pass-" + (i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture), projection, key));
            else duplicates++;
        }
        return result;
    }

    /// <summary>
    /// An edge's dummy item belongs to the band of the edge's source node.
    /// </summary>
    private int BandOfItem(Item it) => it.Node >= 0 ? _bandOf[it.Node] : _bandOf[G.From(it.Edge)];

    // The relative order of an edge's ends: by lane, or by band position
    // within one lane, and the band's reading direction for an in-band edge.
    private RelativeOrder FoldedOrder(EdgeSpec edge)
    {
        int bf = _fold.Bands[edge.From], bt = _fold.Bands[edge.To];
        int lf = Request.LaneIndex(Request.Node(edge.From).Lane), lt = Request.LaneIndex(Request.Node(edge.To).Lane);
        // dir is -1 for an edge inside a reversed band, 1 inside any other band, and 0 for a
        // transition.
        int dir = bf == bt ? (_fold.IsReversed(bf) ? -1 : 1) : 0;
        // Example: both ends in one lane, source band at position 2 and target band at position 0
        // give -1; ends in lanes 0 and 3 give 1 whatever the bands.
        return new RelativeOrder(lf == lt ? Math.Sign(_positionOf[bt] - _positionOf[bf]) : Math.Sign(lt - lf), dir);
    }

    // A reversed band is mirrored top to bottom, so its local top and
    // bottom sides trade places in the plan.
    internal static Side LocalToPlan(Side local, bool reversed) => reversed
        ? local switch { Side.Top => Side.Bottom, Side.Bottom => Side.Top, _ => local }
        : local;

    private bool TargetAfter(EdgeSpec e)
    {
        // A negative lane index counts as lane 0.
        int lf = Math.Max(0, Request.LaneIndex(Request.Node(e.From).Lane));
        int lt = Math.Max(0, Request.LaneIndex(Request.Node(e.To).Lane));
        // Lanes decide first; within one lane the band positions decide, and equal positions give
        // false.
        return lf != lt ? lt > lf : _positionOf[_fold.Bands[e.To]] > _positionOf[_fold.Bands[e.From]];
    }

    // A transition leaves its source at the local bottom or toward the
    // target's side, and enters its target at the local top or from the
    // source's side.
    internal (Side SrcPrimary, Side SrcSecond, Side TgtPrimary, Side TgtSecond) TransitionSides(EdgeSpec e)
    {
        // The primary sides are mirrored for reversed bands, while the lateral ones are left and
        // right, which mirroring leaves unchanged. Example: a target after its source, both bands
        // unreversed, leaves from the plan bottom or the right and enters at the plan top or the
        // left.
        bool fs = _fold.IsReversed(_fold.Bands[e.From]);
        bool ts = _fold.IsReversed(_fold.Bands[e.To]);
        bool after = TargetAfter(e);
        return (
            LocalToPlan(Side.Bottom, fs),
            after ? Side.Right : Side.Left,
            LocalToPlan(Side.Top, ts),
            after ? Side.Left : Side.Right);
    }

    private ImmutableArray<ImmutableArray<EdgeChoice>> FoldEdgeLists(int r, int o)
    {
        var order = OrdersOf(r)[o];
        var ranks = Rankings[r].Rank;
        var pos = order.Positions();
        var fromSide = new Side[G.Edges.Length];
        var toSide = new Side[G.Edges.Length];
        // Default local sides by the number of edges to place; a used side
        // falls back to the first free one of a fixed order.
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
        // used holds local sides per node. LocalToPlan only swaps top and bottom, so applying it
        // to a plan side gives the local side back, as the passes below do before reserving.
        var used = new HashSet<(int, Side)>();

        // The item after an outgoing edge is its target when the edge spans at most one rank, else
        // the edge's dummy on the next rank; InKey mirrors this for the item before an incoming
        // edge.
        ItemKey OutKey(int e) => ranks[G.To(e)] - ranks[G.From(e)] <= 1
            ? ItemKey.Real(G.To(e), ranks[G.To(e)])
            : ItemKey.Dummy(e, ranks[G.From(e)] + 1);
        ItemKey InKey(int e) => ranks[G.To(e)] - ranks[G.From(e)] <= 1
            ? ItemKey.Real(G.From(e), ranks[G.From(e)])
            : ItemKey.Dummy(e, ranks[G.To(e)] - 1);
        // A taken side yields to the first free side of the given order, or stays as wanted when
        // all of them are taken.
        Side Pick(int v, Side want, Side[] sides) =>
            used.Contains((v, want)) ? sides.FirstOrDefault(s => !used.Contains((v, s)), want) : want;
        // Whether node v is the outermost item of its lane and band cell on
        // the given side of its rank.
        bool AtCellEdge(int v, Side side)
        {
            var row = order.Ranks[ranks[v]];
            int self = -1, first = -1, last = -1;
            for (int i = 0; i < row.Length; i++)
            {
                // Only items of the node's own lane and band count, so neighbours in other cells
                // of the rank do not make it inner.
                if (row[i].Lane != G.LaneOf[v] || BandOfItem(row[i]) != _bandOf[v]) continue;
                if (first < 0) first = i;
                last = i;
                if (row[i].Node == v) self = i;
            }
            // Any side other than Right is tested against the first item of the cell.
            return side == Side.Right ? self == last : self == first;
        }
        // A transition faces its lateral side when the node is outermost on
        // it, its flow side otherwise; a used preference yields to the other.
        Side PickTransition(int v, bool rev, Side facing, Side flow)
        {
            // Example: a node outermost on the right, with a rightward transition, prefers Right
            // and falls back to its primary side only if Right is taken; when both are taken the
            // preferred side is kept.
            var (first, second) = AtCellEdge(v, facing) ? (facing, flow) : (flow, facing);
            if (!used.Contains((v, LocalToPlan(first, rev)))) return first;
            return used.Contains((v, LocalToPlan(second, rev))) ? first : second;
        }

        for (int e = 0; e < G.Edges.Length; e++)
        {
            _m.Step();
            var ed = G.Edges[e];
            int from = G.From(e), to = G.To(e);
            // First pass: sides fixed by the request are reserved before any default is picked, so
            // the defaults steer around them.
            if (ed.FromSide is { } pf) used.Add((from, LocalToPlan(PlanSide(pf), _fold.IsReversed(_bandOf[from]))));
            if (ed.ToSide is { } pt) used.Add((to, LocalToPlan(PlanSide(pt), _fold.IsReversed(_bandOf[to]))));
        }

        for (int e = 0; e < G.Edges.Length; e++)
        {
            _m.Step();
            var ed = G.Edges[e];
            int from = G.From(e), to = G.To(e);
            bool rev = _fold.IsReversed(_bandOf[from]), rev2 = _fold.IsReversed(_bandOf[to]);
            // Fixed sides are stored as plan sides; only transitions get defaults in this pass, so
            // they claim their sides before in-band edges do.
            if (ed.FromSide is { } fx) fromSide[e] = PlanSide(fx);
            if (ed.ToSide is { } tx) toSide[e] = PlanSide(tx);
            if (IsTransition(ed))
            {
                var (spf, flowf, spt, flowt) = TransitionSides(ed);
                if (ed.FromSide == null)
                {
                    fromSide[e] = PickTransition(from, rev, flowf, spf);
                    used.Add((from, LocalToPlan(fromSide[e], rev)));
                }
                if (ed.ToSide == null)
                {
                    toSide[e] = PickTransition(to, rev2, flowt, spt);
                    used.Add((to, LocalToPlan(toSide[e], rev2)));
                }
            }
        }

        for (int v = 0; v < G.Nodes.Length; v++)
        {
            _m.Step();
            bool rev = _fold.IsReversed(_bandOf[v]);
            // Outgoing in-band edges with a free source side take defaults by their count and
            // position order: two such edges get Bottom then Right in local terms, mirrored into
            // plan sides for a reversed band.
            var outs = G.Out[v].Where(e => !IsTransition(G.Edges[e]) && G.Edges[e].FromSide == null).OrderBy(e => pos[OutKey(e)]).ThenBy(e => e).ToList();
            for (int k = 0; k < outs.Count; k++)
            {
                var cs = Pick(v, choicesFor[Math.Min(outs.Count, 4) - 1][Math.Min(k, 3)], [Side.Bottom, Side.Right, Side.Left, Side.Top]);
                fromSide[outs[k]] = LocalToPlan(cs, rev);
                used.Add((v, cs));
            }
        }
        for (int v = 0; v < G.Nodes.Length; v++)
        {
            _m.Step();
            bool rev = _fold.IsReversed(_bandOf[v]);
            var ins = G.In[v].Where(e => !IsTransition(G.Edges[e]) && G.Edges[e].ToSide == null).OrderBy(e => pos[InKey(e)]).ThenBy(e => e).ToList();
            // The index subtracts 1 only for a non-empty list, so a node without incoming edges
            // reads row 0 and the loop does not run; three incoming edges get Left, Top, Right.
            var inEff = choicesTo[Math.Min(ins.Count, 4) - (ins.Count != 0 ? 1 : 0)];
            for (int k = 0; k < ins.Count; k++)
            {
                var cs = Pick(v, inEff[Math.Min(k, inEff.Length - 1)], [Side.Top, Side.Left, Side.Right, Side.Bottom]);
                toSide[ins[k]] = LocalToPlan(cs, rev);
                used.Add((v, cs));
            }
        }

        // Counters: words offered within the bend limit, words dropped, and
        // the same pair for transitions.
        long tot = 0, dr = 0, totT = 0, drT = 0;
        var lists = ImmutableArray.CreateBuilder<ImmutableArray<EdgeChoice>>(G.Edges.Length);
        for (int e = 0; e < G.Edges.Length; e++)
        {
            var ed = G.Edges[e];
            bool trans = IsTransition(ed);
            var (spf, flowf, spt, flowt) = trans ? TransitionSides(ed) : default;
            // Offers respect sides fixed by the request, the folded relative order of the edge's
            // ends and the bend limit.
            var offer = EdgeOffers.For(Request.Map, ed.FromSide, ed.ToSide, FoldedOrder(ed), _opt.MaxBends);
            long offered = 0;
            // offered counts every catalogue word within the bend limit over all allowed place
            // pairs before any filtering, so dr counts words dropped by the offers and by the
            // transition filter below.
            PhysicalPlace[] froms = ed.FromSide is { } fp ? [fp] : Enum.GetValues<PhysicalPlace>();
            PhysicalPlace[] tos = ed.ToSide is { } tp ? [tp] : Enum.GetValues<PhysicalPlace>();
            foreach (var ps in froms)
                foreach (var pt in tos)
                {
                    _m.Step();
                    offered += RouteCatalogue.ForPlan(PlanSide(ps), PlanSide(pt)).Count(w => w.Bends <= _opt.MaxBends);
                }
            var chosen = new List<(int Defaults, int Bends, int Fs, int Ts, string Text, EdgeChoice Value)>();
            foreach (var (pf, pt, words) in offer.Pairs)
            {
                var fa = PlanSide(pf);
                var fb = PlanSide(pt);
                if (trans)
                {
                    // An unfixed transition end must use its primary or its lateral side.
                    if (ed.FromSide == null && fa != spf && fa != flowf) continue;
                    if (ed.ToSide == null && fb != spt && fb != flowt) continue;
                }
                // defaults is 0, 1 or 2: how many ends differ from the default sides.
                int defaults = (fa != fromSide[e] ? 1 : 0) + (fb != toSide[e] ? 1 : 0);
                foreach (var w in words)
                {
                    _m.Step();
                    chosen.Add((defaults, w.Bends, (int)fa, (int)fb, w.Text, new EdgeChoice(ed.Id, pf, pt, w)));
                }
            }
            // Fewest changes from the default sides first, then fewest bends, then side values and
            // word text, so index 0 is the default route and ties break the same way on every run.
            chosen.Sort((a, b) => { int c = a.Defaults.CompareTo(b.Defaults); if (c == 0) c = a.Bends.CompareTo(b.Bends); if (c == 0) c = a.Fs.CompareTo(b.Fs); if (c == 0) c = a.Ts.CompareTo(b.Ts); if (c == 0) c = string.CompareOrdinal(a.Text, b.Text); return c; });
            lists.Add([.. chosen.Select(i => i.Value)]);
            tot += offered;
            dr += offered - chosen.Count;
            if (trans)
            {
                totT += offered;
                drT += offered - chosen.Count;
            }
        }
        // Only the first call sets WordCounts; later edge lists leave it unchanged.
        WordCounts ??= new FoldWordCounts(tot, dr, totT, drT);
        return lists.MoveToImmutable();
    }

    // Word counts of the first folded edge lists built.
    public FoldWordCounts WordCounts { get; private set; }

    private double[] FoldNodeXs(OrderEntry order)
    {
        int nLanes = G.LaneCount, nBands = _fold.BandCount;
        // cell[l,b] is the widest rank of lane l within band b, in items including dummies; an
        // empty cell stays 0 slots wide.
        var cell = new int[nLanes, nBands];
        foreach (var row in order.Ranks)
            for (int l = 0; l < nLanes; l++)
                for (int b = 0; b < nBands; b++)
                {
                    int lane = l, band = b;
                    cell[l, b] = Math.Max(cell[l, b], row.Count(x => x.Lane == lane && BandOfItem(x) == band));
                }
        // Each lane holds its bands side by side in band order.
        var slot = new double[nLanes, nBands];
        double width = 0;
        for (int l = 0; l < nLanes; l++)
            for (int k = 0; k < nBands; k++)
            {
                // Within each lane the bands follow BandOrder, with two margins between
                // neighbouring bands and none after a lane's last band, so the next lane starts
                // right after it.
                int b = _fold.BandOrder[k];
                slot[l, b] = width;
                width += cell[l, b] * _slot;
                if (k + 1 < nBands) width += 2 * _margin;
            }
        var x = new double[G.Nodes.Length];
        foreach (var row in order.Ranks)
            for (int l = 0; l < nLanes; l++)
                for (int b = 0; b < nBands; b++)
                {
                    int lane = l, band = b;
                    var items = row.Where(it => it.Lane == lane && BandOfItem(it) == band).ToList();
                    for (int k = 0; k < items.Count; k++)
                    {
                        _m.Step();
                        // Items are centred in their cell: with cell 3 and one item the node sits
                        // 1.5 slots from the cell start; dummies take a place but get no x.
                        if (items[k].Node >= 0)
                            x[items[k].Node] = slot[l, b] + ((cell[l, b] - items.Count) / 2.0 + k + 0.5) * _slot;
                    }
                }
        return x;
    }

    // Gaps keyed by band and gap index within the band.
    private static int FoldGapKey(int band, int gap) => band * FoldStride + gap + 1;
    /// <summary>
    /// Example: band 2, gap 0 gives key 2000001 and the name f000002b000001; band and gap are
    /// recovered by division, as GapLow does, only while gap + 1 stays below FoldStride.
    /// </summary>
    private static string FoldBandName(int key) => "f" + (key / FoldStride).ToString("D6", CultureInfo.InvariantCulture) + "b" + (key % FoldStride).ToString("D6", CultureInfo.InvariantCulture);

    // Inner horizontal segments of an in-band route run in a gap of their
    // band, chosen as in the unfolded case but in the band's reading
    // direction; transitions get no band.
    private void AssignFoldBands(RouteInfo ri, ImmutableArray<int> ranks)
    {
        int band = _bandOf[ri.Source];
        // Transitions keep no band, so FoldRows places their inner y tracks relative to their
        // neighbours.
        if (band != _bandOf[ri.Target]) return;
        int m = ri.Segments;
        var horizontals = new List<int>();
        for (int i = 1; i < m - 1; i++) if (ri.Step(i).Axis == Axis.X) horizontals.Add(i);
        if (horizontals.Count == 0) return;
        int rowMax = 0;
        // rowMax is the band's own highest rank, so the clamp uses the band's rows rather than the
        // whole graph's.
        for (int v = 0; v < G.Nodes.Length; v++) if (_bandOf[v] == band) rowMax = Math.Max(rowMax, ranks[v]);
        int dir = _fold.IsReversed(band) ? -1 : 1;
        // Multiplying by dir reads the step signs in the band's local direction, since a reversed
        // band is drawn mirrored.
        int toward = dir * (ri.Step(0).Axis == Axis.Y ? ri.Step(0).Sign : ri.Step(1).Sign);
        int away = dir * (ri.Step(m - 1).Axis == Axis.Y ? ri.Step(m - 1).Sign : ri.Step(m - 2).Sign);
        int r = ranks[ri.Source], t = ranks[ri.Target];
        // Example, unreversed band: source rank 1 with a first vertical step toward higher ranks
        // gives the gap below rank 1; target rank 3 reached by a step toward higher ranks gives
        // the gap below rank 2. Only the last of two or more horizontals takes the target-side
        // gap.
        int rr = Math.Clamp(toward > 0 ? r : r - 1, -1, rowMax);
        int rt = Math.Clamp(away > 0 ? t - 1 : t, -1, rowMax);
        for (int i = 0; i < horizontals.Count; i++)
            ri.Band[horizontals[i]] = FoldGapKey(band, horizontals.Count >= 2 && i == horizontals.Count - 1 ? rt : rr);
    }

    // Row y coordinates of a folded layout: every band stacks its ranks and
    // gaps from the top, and reversed bands are mirrored.
    private double[] FoldRows(Frame f, List<TrackGap> gaps)
    {
        int nBands = _fold.BandCount;
        var rankMax = new int[nBands];
        // Ranks here are band-local, so each band gets its own row arrays.
        for (int v = 0; v < G.Nodes.Length; v++) rankMax[_bandOf[v]] = Math.Max(rankMax[_bandOf[v]], f.Ranks[v]);
        var rows = new double[nBands][];
        for (int b = 0; b < nBands; b++) rows[b] = new double[rankMax[b] + 1];
        for (int v = 0; v < G.Nodes.Length; v++)
            rows[_bandOf[v]][f.Ranks[v]] = Math.Max(rows[_bandOf[v]][f.Ranks[v]], _halfH[v]);

        var bandTracks = new Dictionary<int, List<SegmentRef>>();
        for (int g = 0; g < gaps.Count; g++)
            if (f.Gaps[g].Band is int bk)
            {
                bandTracks[bk] = new List<SegmentRef>(gaps[g].Order.ToList());
            }

        double pad = _margin;
        var gapStart = new Dictionary<int, double>();
        var y = new double[nBands][];
        double bandTop = 0;
        // As in the unfolded stack: two margins of padding plus one margin per track, with room
        // for at least one track.
        double GapHeight(int key) => 2 * pad + Math.Max(1, bandTracks.TryGetValue(key, out var t) ? t.Count : 0) * _margin;
        // Reversed bands are flipped about bandTop, the height of the tallest band. bandTop is
        // final only after the stacking loop, so MapY and GapLow are called only after it.
        double MapY(int band, double local) => _fold.IsReversed(band) ? bandTop - local : local;
        double GapLow(int key)
        {
            int band = key / FoldStride;
            // In a reversed band the mapped end of a gap has the smaller y, so the minimum gives
            // the gap's top edge in plan coordinates.
            double lo = gapStart[key], hi = lo + GapHeight(key);
            return Math.Min(MapY(band, lo), MapY(band, hi));
        }
        for (int b = 0; b < nBands; b++)
        {
            y[b] = new double[rankMax[b] + 1];
            double s = 0;
            // Every band starts at local y 0, since the bands sit side by side in x.
            gapStart[FoldGapKey(b, -1)] = 0;
            s += GapHeight(FoldGapKey(b, -1));
            for (int i = 0; i <= rankMax[b]; i++)
            {
                y[b][i] = s + rows[b][i];
                s = y[b][i] + rows[b][i];
                gapStart[FoldGapKey(b, i)] = s;
                s += GapHeight(FoldGapKey(b, i));
            }
            bandTop = Math.Max(bandTop, s);
        }

        var rowY = new double[G.Nodes.Length];
        for (int v = 0; v < G.Nodes.Length; v++) rowY[v] = MapY(_bandOf[v], y[_bandOf[v]][f.Ranks[v]]);

        // y tracks: terminal horizontal segments at their node sides, banded
        // ones at their slot in their gap, the rest one margin off their
        // neighbour toward the route's ends.
        foreach (var ri in f.Routes)
        {
            var (s1, s2) = PlacePoint(ri.Source, ri.FromSide, f.NodeX, rowY);
            var (t1, t2) = PlacePoint(ri.Target, ri.ToSide, f.NodeX, rowY);
            for (int k = 0; k < ri.Segments; k++)
            {
                if (ri.Step(k).TrackAxis != Axis.Y) continue;
                // Unbanded inner tracks: the one before the last segment sits one margin back from
                // the target side, against the last step. The one after the first sits one margin
                // past the source side, along the first step; any other moves one margin on from
                // the track two back. Example: source side y 300, first step +1 and margin 64 give
                // 364.
                if (k == 0) ri.Track[k] = s2;
                else if (k == ri.Segments - 1) ri.Track[k] = t2;
                else if (ri.Band[k] is int bk)
                {
                    int t = bandTracks[bk].IndexOf(Seg(ri.Edge, k));
                    ri.Track[k] = GapLow(bk) + pad + (t + 0.5) * _margin;
                }
                else if (k + 1 == ri.Segments - 1) ri.Track[k] = t2 - ri.Step(ri.Segments - 1).Sign * _margin;
                else if (k - 1 == 0) ri.Track[k] = s2 + ri.Step(0).Sign * _margin;
                else ri.Track[k] = ri.Track[k - 2] + ri.Step(k - 1).Sign * _margin;
            }
        }
        return rowY;
    }
}
