using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Candidate;

/// <summary>The free build's drawing of the routed fold, and the side trials kept on it.</summary>
internal sealed partial class FreeBuild
{
    /// <summary>
    /// Draws the routed fold on the slide: the nodes, the routes (ends on the outline where a
    /// shape's port lies inside its box), the labels and lanes, the split, bank, join and trunk
    /// records with their partitions, and the runs the fold was read in; weighed by its bends,
    /// length and cost.
    /// </summary>
    private FreeOutcome Output(int round)
    {
        _flipSum = FlowExtent();
        var facts = _a.Facts;
        var nodes = ImmutableArray.CreateBuilder<DrawnNode32>(_n);
        for (int v = 0; v < _n; v++)
        {
            _b.Step();
            if (!facts.Nodes.TryGetValue(_id[v], out var fact)) throw new Refusal("FreeNodeFacts", "node " + _id[v].Value + " has no font and line count");
            nodes.Add(new DrawnNode32(_id[v], SlideBox((_x0[v], _y0[v], _x1[v], _y1[v])), fact.Height, fact.Width));
        }
        var routes = ImmutableArray.CreateBuilder<DrawnRoute32>(_m);
        var labels = ImmutableArray.CreateBuilder<DrawnLabel32>();
        int against = 0;
        for (int e = 0; e < _m; e++)
        {
            _b.Step();
            var path = _path[e];
            var points = ImmutableArray.CreateBuilder<(float X, float Y)>(path.Count);
            for (int i = 0; i < path.Count; i++)
            {
                var at = SlidePoint(path[i]);
                if (i == 0) at = OutlineEnd(_from[e], _sFrom[e], at);
                else if (i == path.Count - 1) at = OutlineEnd(_to[e], _sTo[e], at);
                points.Add(at);
            }
            var id = _req.Edges[e].Id;
            routes.Add(new DrawnRoute32(id, _id[_from[e]], Physical(_sFrom[e]), _id[_to[e]], Physical(_sTo[e]), points.MoveToImmutable()));
            if (_labelBox[e] is { } box && facts.LabelFontPt.TryGetValue(id, out var font))
                labels.Add(new DrawnLabel32(id, SlideBox(box), font));
            if (!_ret[e] && Against(path)) against++;
        }
        var drawn = routes.MoveToImmutable();
        var lanes = ImmutableArray.CreateBuilder<DrawnLane32>(_lanes);
        for (int l = 0; l < _lanes; l++)
        {
            var lane = _req.Lanes[l];
            long x0 = _border[l], x1 = _border[l + 1];
            Box32? header = null;
            Dyadic? headerFont = null;
            if (lane.HasHeader && _header > 0)
            {
                header = SlideBox(_headerAtEnd ? (x0, _poolY1 - _header, x1, _poolY1) : (x0, _poolY0, x1, _poolY0 + _header));
                headerFont = facts.HeaderFontPt.TryGetValue(lane.Id, out var hf) ? hf : null;
            }
            lanes.Add(new DrawnLane32(lane.Id, SlideBox((x0, _poolY0, x1, _poolY1)), header, headerFont));
        }
        var trees = ImmutableArray.CreateBuilder<Materializer.TreeRecord32>();
        var partitions = ImmutableArray.CreateBuilder<MultiwayPartitionChoice>();
        for (int t = 0; t < _forks.Count; t++)
        {
            var (v, members) = _forks[t];
            var site = Physical(_sFrom[members[0]]);
            var ids = (_forkOrder[t] ?? members).Select(e => _req.Edges[e].Id).ToImmutableArray();
            var tree = new TreeChoice(false, _id[v], site, ids) { Multiway = true, Topology = "bus", LastResort = LastResortOf(t, v, members) };
            trees.Add(Materializer.FreeMultiwayRecord(tree, drawn, _b));
            // The partition lists the tree's branches in ordinal edge order, as the validator
            // rebuilds it; the tree record keeps their travel order.
            var ordinal = ids.Sort(EdgeIdOrder);
            partitions.Add(SideSplits ? SidePartition(v, site, ordinal) : TreePartition(v, site, ordinal));
        }
        var incoming = ImmutableArray.CreateBuilder<IncomingPartitionChoice>(_banks.Count);
        for (int k = 0; k < _banks.Count; k++)
        {
            var (w, members) = _banks[k];
            var ids = (_bankOrder[k] ?? members).Select(e => _req.Edges[e].Id).ToImmutableArray();
            trees.Add(Materializer.FreeBankRecord(new TreeChoice(true, _id[w], Physical(Side.Top), ids) { Incoming = true, Construction = IncomingConstructions.Bank }, drawn));
            incoming.Add(IncomingPartition(w));
        }
        for (int j = 0; j < _joins.Count; j++)
            if (!_joinParted[j]) trees.Add(JoinRecord(_joins[j].Base, _joins[j].Arms));
        TrunkRecords(drawn, trees, partitions);
        var runs = new List<FreeRun>();
        for (int r = 0; r < _runs; r++) runs.AddRange(RecordRuns(r, Direction(_way[r])));
        var record = new FreeRecord(FreePlacement.Version, [.. runs]) { Partitions = partitions.ToImmutable(), Incoming = incoming.MoveToImmutable() };
        var drawing = Materializer.Free(nodes.MoveToImmutable(), drawn, labels.ToImmutable(), lanes.MoveToImmutable(), trees.ToImmutable(), _d, record);
        var (bends, length) = Totals();
        string detail = _k.ToString(CultureInfo.InvariantCulture) + " rank(s) per run in " + _runs.ToString(CultureInfo.InvariantCulture)
            + " run(s), variant " + _variant.ToString(CultureInfo.InvariantCulture) + ", sweep " + _sweep.ToString(CultureInfo.InvariantCulture)
            + ", " + round.ToString(CultureInfo.InvariantCulture) + " growth round(s)";
        var outcome = FreeOutcome.Drawn(drawing, record, (int)bends, length / (double)U, Cost(), detail,
            sameDirection: _newspaper, oneWay: !SeveralRuns, against: against, strictReading: _rules.StrictReading,
            bendsFirst: _rules.BendsBeforeCost, mirrored: _flip, runOrder: _rules.RunOrder, runWraps: _rules.RunWraps,
            foldsBack: FoldTurnsBack(against));
        outcome.Snakes = Snakes();
        outcome.CommonFits = _commonFits;
        return outcome;
    }

    /// <summary>
    /// A bank's target's incoming partition, as the validator rebuilds it from the routes: every
    /// forward arrival in ordinal edge order at the place it enters by, then one group per place in
    /// the order back, right, left, flow (the bank at the back, a side's several arrivals
    /// side-aligned, a lone arrival straight or bent as its route runs).
    /// </summary>
    private IncomingPartitionChoice IncomingPartition(int w)
    {
        var arrivals = Enumerable.Range(0, _m).Where(e => _to[e] == w && !_ret[e]).OrderBy(e => _req.Edges[e].Id, Comparer<EdgeId>.Create(EdgeIdOrder)).ToList();
        var groups = ImmutableArray.CreateBuilder<IncomingGroupChoice>();
        foreach (var side in (Side[])[Side.Top, Side.Right, Side.Left, Side.Bottom])
        {
            var members = arrivals.Where(e => Plan(_sTo[e]) == side).ToList();
            if (members.Count == 0) continue;
            var construction = members.Count > 1 ? side == Side.Top ? IncomingConstructions.Bank : IncomingConstructions.SideAligned
                : _path[members[0]].Count == 2 ? IncomingConstructions.Straight : IncomingConstructions.Bent;
            groups.Add(new IncomingGroupChoice(Physical(_sTo[members[0]]), construction, [.. members.Select(e => _req.Edges[e].Id)], members.Count > 1));
        }
        return new IncomingPartitionChoice(_id[w], [.. arrivals.Select(e => new IncomingArrivalChoice(_req.Edges[e].Id, Physical(_sTo[e])))], groups.ToImmutable());
    }

    /// <summary>
    /// Routes the whole fold again on the sides now set; when every line stands, no join's arms
    /// cross and the drawing ranks before <paramref name="current"/>, returns it. Otherwise the
    /// sides, routes and labels are put back and null is returned.
    /// </summary>
    private FreeOutcome SidesTried(FreeOutcome current, Side[] sFrom, Side[] sTo)
    {
        var paths = (List<(long X, long Y)>[])_path.Clone();
        var cells = (List<int>[])_cells.Clone();
        var boxes = ((long, long, long, long)?[])_labelBox.Clone();
        Grid();
        if (RouteAll(null) < 0 && !JoinOutOfOrder().HasValue)
        {
            var drawn = Output(0);
            if (drawn.CompareRank(current) < 0) return drawn;
        }
        (_sFrom, _sTo, _path, _cells, _labelBox) = (sFrom, sTo, paths, cells, boxes);
        return null;
    }

    /// <summary>A side trial's drawing after a fold was routed: it may stand for the fold, and it is kept as any candidate, unless it reads worse than the drawing held before the fold.</summary>
    private void FoldSideDrawn(FreeOutcome held, RoutedFold fold, ref FreeOutcome chosen, FreeOutcome drawn)
    {
        if (held is not null && drawn.CompareReading(held) > 0) return;
        if (drawn.CompareRank(fold.Stands) < 0) fold.Stands = drawn;
        Keep(ref chosen, drawn);
    }

    /// <summary>A side trial's drawing after straightening: kept as any candidate, unless it reads worse than the drawing held before the polish.</summary>
    private void PolishSideDrawn(FreeOutcome held, ref FreeOutcome chosen, FreeOutcome drawn)
    {
        if (held is not null && drawn.CompareReading(held) > 0) return;
        Keep(ref chosen, drawn);
    }

    /// <summary>
    /// The routed fold as line-sides/1 sees it: its lines, their sides and bends, the sides each end
    /// could take, and trials that route the fold again with one or two lines' ends moved, keeping
    /// what draws better.
    /// </summary>
    private sealed class FoldSides(FreeBuild f, int k, FreeOutcome drawn, long work, Action<FreeOutcome> kept) : ILineSideRouting
    {
        private FreeOutcome _drawn = drawn;

        public int Lines => f._m;

        public bool CanTry => f._k == k && !f.Short(work);

        public bool Movable(int line) => f._path[line] is { Count: > 2 } && f._forkOf[line] < 0 && f._bankOf[line] < 0 && !f.InTrunk(line);

        public (Side, Side) Sides(int line) => (f._sFrom[line], f._sTo[line]);

        public int RouteBends(int line) => f._path[line].Count - 2;

        public List<Side> Choices(int line, bool fromEnd) => f.SideChoices(line, fromEnd);

        public List<Side> Choices(int line, bool fromEnd, int among) => f.SideChoices(line, fromEnd, among);

        public int LeastBends(int line, Side from, Side to)
            => LineSides.LeastBends(f.Box(f._from[line]), from, f.Box(f._to[line]), to, f._clear);

        public double Preference(int line, Side from, Side to) => f.Guess(line, from, to);

        public bool Try(int line, Side from, Side to) => TryPair(line, from, to, -1, default, default);

        public bool TryPair(int line, Side from, Side to, int other, Side otherFrom, Side otherTo)
        {
            var (sFrom, sTo) = ((Side[])f._sFrom.Clone(), (Side[])f._sTo.Clone());
            (f._sFrom[line], f._sTo[line]) = (from, to);
            if (other >= 0) (f._sFrom[other], f._sTo[other]) = (otherFrom, otherTo);
            var better = f.SidesTried(_drawn, sFrom, sTo);
            if (better is null) return false;
            _drawn = better;
            kept(better);
            return true;
        }

        /// <summary>
        /// The sides at each end of the line that another line's end holds: moving that end away
        /// frees the side, and the move closes when the line would bend less there.
        /// </summary>
        public IReadOnlyList<(bool, Side, int, bool, bool)> HeldSides(int line)
        {
            var held = new List<(bool, Side, int, bool, bool)>();
            int bends = RouteBends(line);
            foreach (bool fromEnd in (bool[])[true, false])
            {
                int v = fromEnd ? f._from[line] : f._to[line];
                for (int p = 0; p < f._m; p++)
                {
                    if (p == line || !Movable(p)) continue;
                    foreach (bool partnerFrom in (bool[])[true, false])
                    {
                        if ((partnerFrom ? f._from[p] : f._to[p]) != v) continue;
                        var side = partnerFrom ? f._sFrom[p] : f._sTo[p];
                        if (side == (fromEnd ? f._sFrom[line] : f._sTo[line])) continue;
                        var (a, c) = fromEnd ? (side, f._sTo[line]) : (f._sFrom[line], side);
                        held.Add((fromEnd, side, p, partnerFrom, LeastBends(line, a, c) < bends));
                    }
                }
            }
            return held;
        }
    }
}
