/*
 * Lays the nodes of a line graph out on a grid of columns and rows. Rank gives each node a
 * longest-path rank, Order sorts each rank's nodes by barycentre sweeps, and Deepest then tries
 * cuttings of the ranks into runs; Cut places each run's nodes into columns and CloseColumns packs
 * them. Rank must run before Order and Cut, because both read `_rank` and `_ranks`. The methods
 * share their state through fields such as `_rank`, `_run`, `_row`, `_col`, `_way` and `_cols`, so
 * each Cut replaces the previous cutting's placement. SidewaysTailOrder and Sideways switch a
 * trailing chain of single-node ranks in and out, TreePartition builds the branch and site choices
 * at a node, and ForkFold names the first split tree or bank that a cutting breaks.
 */
namespace Torsavan.Layout.Candidate;

using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;

internal sealed partial class FreeBuild
{
    // Tries cuttings from the deepest run down, first plain and then tucked when tucking is
    // possible; the first cutting that fits wins, otherwise one rank per run.
    private int Deepest(List<int>[] order)
    {
        // Layouts with rows per lane take a separate search, so none of the state below is
        // touched.
        if (_rowsPerLane) return DeepestAlongLanes(order);
        // `_folds` gathers one " k:WxH" entry for each plain cutting that did not fit.
        _folds = "";
        _rowsPass = _rules.Rows;
        // Restored in the finally block, so the caller sees the value from before the attempts,
        // whichever way the method returns.
        var mixedCommon = _commonFits;
        try
        {
            // Pass 0 lays out plain; pass 1 runs only when tucking is possible and repeats every
            // cutting with tucking on.
            for (var pass = 0; pass < 2; pass++)
            {
                if (pass == 1 && !Tuckable) break;
                _tucking = pass == 1;
                // The deepest run comes first: with 7 ranks, k=7 gives a single run of seven rows,
                // and each lower k gives more and shallower runs.
                for (var k = _ranks; k >= 1; k--)
                {
                    _b.Step();
                    Cut(order, k);
                    RowGutters(); InitialGutters();
                    // The pads are sized from the `_cols`, `_runs` and `_rows` that Cut has just
                    // set, so they must be rebuilt after every Cut.
                    _padLo = new long[2, _cols + 1]; _padHi = new long[2, _runs * (_rows + 1)];
                    for (var c = 0; c <= _cols; c++) { _padLo[0, c] = _arrive; _padLo[1, c] = _arrive; }
                    for (var s = 0; s < _runs * (_rows + 1); s++) { _padHi[0, s] = _arrive; _padHi[1, s] = _arrive; }
                    Coordinates();
                    if (Fits()) return k;
                    // Only plain failures are recorded; tucked attempts add nothing to `_folds`.
                    if (pass == 0) _folds += " " + k.ToString(System.Globalization.CultureInfo.InvariantCulture)
                        + ":" + Pt(_layoutW) + "x" + Pt(_layoutH);
                }
            }
            // When no cutting fits, the answer falls back to one rank per run, with tucking
            // switched off.
            _tucking = false;
            return 1;
        }
        finally { _commonFits = mixedCommon; }
    }

    // Cuts the ranks into runs of `k` rows, turning every other run unless newspaper order is
    // set, then gives each node its side within the run and its column across lanes and runs.
    private void Cut(List<int>[] order, int k)
    {
        _k = k;
        // `_runs` rounds up: 7 ranks at k=3 give 3 runs, and the last run holds a single rank.
        _runs = (_ranks + k - 1) / k; _rows = k;
        _row = new int[_n]; _col = new int[_n]; _run = new int[_n]; _way = new FreeRunWay[_runs];
        if (_rowsPerLane) LaneRuns(k);
        var lanes = System.Math.Max(1, _lanes);
        var side = new int[_n];
        var width = new int[lanes, _runs];
        if (_rowsPerLane) PlaceAlongLanes(order, side, width);
        // Under rows per lane this loop never runs, because PlaceAlongLanes has already filled
        // `side` and `width`.
        for (var run = 0; run < _runs && !_rowsPerLane; run++)
        {
            var f0 = run * k; var f1 = System.Math.Min(_ranks, f0 + k);
            // Run 0 flows forward and, unless newspaper order is set, each odd run flows the other
            // way, making a snake.
            _way[run] = new FreeRunWay(true, _newspaper || run % 2 == 0 ? 1 : -1, f0, f1 - f0, k);
            var adjacent = false;
            // `adjacent` becomes true when any rank of the run holds two consecutive members where
            // the first steps before the second; it is checked only when side steps exist.
            for (var r = f0; r < f1 && !adjacent && _sideSteps > 0; r++)
            {
                var chain = new List<int>(order[r]); if (_way[run].Sign < 0) chain.Reverse();
                // The loop tests one pair in its increment clause and stops at the first hit.
                for (var c = 0; c + 1 < chain.Count && !adjacent; adjacent = StepBefore(chain[c], chain[c + 1]), c++) _b.Step();
            }
            for (var r = f0; r < f1; r++)
            {
                // `j` is the rank's place within the run, and the run's way maps it to a grid row.
                var j = r - f0; var row = _way[run].Row(j);
                // `used[lane]` holds the last column taken in that lane of this rank; -1 means
                // none, so the first node lands at column 0.
                var used = new int[lanes]; Array.Fill(used, -1);
                var members = new List<int>(order[r]); if (_way[run].Sign < 0) members.Reverse();
                var centred = CentredBranches(members, run, f0);
                var centredOverlap = false;
                foreach (var node in members)
                {
                    _b.Step();
                    var lane = LaneOf(node);
                    // A gap set for this node at this rank reserves columns ahead of it, taken
                    // from the side the run's flow approaches it from.
                    if (_gapRank?[node] == r) used[lane] += _way[run].Sign > 0 ? _gapBefore[node] : _gapAfter[node];
                    var prev = new List<int>();
                    // `prev` collects the columns of the node's non-side predecessors on forward
                    // lines that lie earlier in this run and in the same lane.
                    for (var e = 0; e < _m; e++) if (!_ret[e] && _to[e] == node && _run[_from[e]] == run && LaneOf(_from[e]) == lane && _rank[_from[e]] >= f0 && _rank[_from[e]] < r && !SideNode(_from[e])) prev.Add(side[_from[e]]);
                    var s = used[lane] + 1;
                    // When side steps sit in this run, a lane's first plain node starts at column
                    // 1 at the earliest.
                    if (adjacent && used[lane] < 0 && !SideNode(node)) s = System.Math.Max(s, 1);
                    var sw = SideNode(node) ? members.IndexOf(node) : -1;
                    // A side node that steps before its next member is set one column left of the
                    // lower median of that member's predecessors.
                    if (sw >= 0 && sw + 1 < members.Count && StepBefore(node, members[sw + 1]))
                    {
                        var after = new List<int>(); var next = members[sw + 1];
                        for (var e = 0; e < _m; e++)
                        {
                            _b.Step();
                            if (!_ret[e] && _to[e] == next && _run[_from[e]] == run && LaneOf(_from[e]) == lane && _rank[_from[e]] >= f0 && _rank[_from[e]] < r && !SideNode(_from[e])) after.Add(side[_from[e]]);
                        }
                        // The lower median index (Count-1)/2 picks 5 from [2,5,9] and 2 from
                        // [2,5].
                        if (after.Count > 0) { after.Sort(IntOrder); s = System.Math.Max(s, after[(after.Count - 1) / 2] - 1); }
                    }
                    if (prev.Count > 0)
                    {
                        // The node aims at the lower median column of its predecessors.
                        prev.Sort(IntOrder); var wanted = prev[(prev.Count - 1) / 2];
                        // A centred group spreads around its bank only when the predecessors'
                        // median is the bank's column.
                        if (centred.TryGetValue(node, out var info) && side[info.Item1] == wanted)
                        {
                            // The group's first member decides, for the rest of its rank, whether
                            // the group would overlap: always when tucking, otherwise when it
                            // would reach past the lane's current width.
                            if (info.Item3 == 0) centredOverlap = _tucking || !(System.Math.Max(s, wanted) + info.Item2 - 1 < width[lane, run]);
                            // The offset is place minus (size-1)/2: a group of 3 gets -1, 0, 1 and
                            // a group of 4 gets -1, 0, 1, 2.
                            if (centredOverlap) wanted += info.Item3 - (info.Item2 - 1) / 2;
                        }
                        // A node never moves left of `s`, so columns keep growing along the rank
                        // within a lane.
                        s = System.Math.Max(s, wanted);
                    }
                    if (SideSplits) s = SideColumn(node, run, side, s, used[lane] + 1);
                    // `width` is one past the largest column used in that lane and run.
                    _run[node] = run; _row[node] = row; side[node] = s; used[lane] = s; width[lane, run] = System.Math.Max(width[lane, run], s + 1);
                    // A node spanning several columns claims them all, so the next node starts
                    // after its last one.
                    if (Span(node) > 1) { used[lane] += Span(node) - 1; width[lane, run] = System.Math.Max(width[lane, run], s + Span(node)); }
                }
            }
        }
        // Each fork bank on a forward run moves to the lower median column of its branches there,
        // held between its rank's neighbours: with neighbours at 1 and 5 and branches at [4,6,8],
        // Clamp(6, 2, 4) gives 4.
        foreach (var (bank, branches) in _forks)
        {
            if (!_way[_run[bank]].WithFlow || SideSplits) continue;
            var near = new List<int>();
            foreach (var e in branches) if (_run[_to[e]] == _run[bank] && LaneOf(_to[e]) == LaneOf(bank)) near.Add(side[_to[e]]);
            if (near.Count == 0) continue;
            near.Sort(IntOrder);
            var floor = 0;
            var ceiling = int.MaxValue;
            foreach (var node in order[_rank[bank]])
            {
                if (node == bank || _run[node] != _run[bank] || LaneOf(node) != LaneOf(bank)) continue;
                if (side[node] < side[bank]) floor = System.Math.Max(floor, side[node] + 1);
                else ceiling = System.Math.Min(ceiling, side[node] - 1);
            }
            // Taking the larger of floor and ceiling keeps Clamp's minimum from exceeding its
            // maximum when the neighbours leave no room.
            side[bank] = System.Math.Clamp(near[(near.Count - 1) / 2], floor, System.Math.Max(floor, ceiling));
            width[LaneOf(bank), _run[bank]] = System.Math.Max(width[LaneOf(bank), _run[bank]], side[bank] + 1);
        }
        var emptyLane = EmptyLanes();
        // An empty lane still gets one column in run 0, so it keeps a place on the grid.
        for (var l = 0; l < emptyLane.Length; l++) if (emptyLane[l]) width[l, 0] = 1;
        var paletted = new int[lanes, _runs];
        var laneLo = new int[lanes];
        var laneHi = new int[lanes];
        var run0 = 0;
        // Offsets are laid lane by lane, each lane's runs side by side: widths [[3,2],[1,4]] start
        // the runs at 0, 3, 5 and 6, lane 0 spans 0..4, lane 1 spans 5..9, and `_cols` becomes 10.
        for (var l = 0; l < lanes; l++)
        {
            laneLo[l] = run0;
            for (var t = 0; t < _runs; t++) { paletted[l, t] = run0; run0 += width[l, t]; }
            laneHi[l] = run0 - 1;
        }
        _cols = run0;
        for (var i = 0; i < _n; i++) _col[i] = paletted[LaneOf(i), _run[i]] + side[i];
        if (Tucked) Tuck();
        // Mirroring reflects each column inside its own lane's range, so nodes never cross into
        // another lane.
        if (_mirror) for (var i = 0; i < _n; i++) _col[i] = laneLo[LaneOf(i)] + laneHi[LaneOf(i)] - _col[i];
        if (_lanes > 0) _laneLo = laneLo;
        if (_rules.EndsBeside && !_rowsPerLane) EndsBeside();
        // CloseColumns comes last because it renumbers every column set above.
        CloseColumns();
    }

    // The members of one rank that share a split tree's bank in this run, three or more in a row:
    // each maps to its bank, the size of the group and its place in it.
    private Dictionary<int, (int, int, int)> CentredBranches(List<int> members, int run, int first)
    {
        var centred = new Dictionary<int, (int, int, int)>();
        // Side splits and layouts without forks centre nothing.
        if (SideSplits || _forks.Count == 0) return centred;
        var bankAt = new int[members.Count];
        for (var i = 0; i < members.Count; i++)
        {
            bankAt[i] = -1;
            // When several fork lines reach a member from a qualifying bank, the last one in line
            // order sets `bankAt`.
            for (var e = 0; e < _m; e++)
            {
                if (_to[e] != members[i] || _forkOf[e] < 0) continue;
                var bank = _from[e];
                if (_rank[bank] >= first && _rank[bank] < _rank[members[i]] && _run[bank] == run
                    && LaneOf(bank) == LaneOf(members[i]) && _way[run].WithFlow) bankAt[i] = bank;
            }
        }
        var lo = 0;
        // The members are split into maximal stretches with the same `bankAt`; bankAt [-1,4,4,4,7]
        // gives members 1 to 3 the entries (4,3,0), (4,3,1) and (4,3,2).
        while (lo < members.Count)
        {
            var hi = lo;
            while (hi < members.Count && bankAt[hi] == bankAt[lo]) hi++;
            if (bankAt[lo] >= 0 && hi - lo >= 3)
                for (var i = lo; i < hi; i++) centred[members[i]] = (bankAt[lo], hi - lo, i - lo);
            lo = hi;
        }
        return centred;
    }

    // Drops the columns no node and no empty lane uses, then records each lane's column range.
    private void CloseColumns()
    {
        var used = new bool[_cols];
        for (var v = 0; v < _n; v++)
            for (var s = 0; s < Span(v) && _col[v] + s < _cols; s++) used[_col[v] + s] = true;
        var emptyLane = EmptyLanes();
        for (var l = 0; l < emptyLane.Length; l++) if (emptyLane[l]) used[_laneLo[l]] = true;
        var closed = new int[_cols];
        var count = 0;
        // `closed[c]` counts the used columns before c: used [T,F,T,T] gives [0,1,1,2] and a count
        // of 3.
        for (var c = 0; c < _cols; c++) { closed[c] = count; if (used[c]) count++; }
        for (var v = 0; v < _n; v++) _col[v] = closed[_col[v]];
        _cols = count;
        if (_lanes == 0) return;
        var emptyCol = new int[_lanes];
        // Empty lanes' columns are read before `_laneLo` is replaced below.
        for (var l = 0; l < _lanes; l++) emptyCol[l] = emptyLane[l] ? closed[_laneLo[l]] : -1;
        _colLane = new int[_cols];
        _laneLo = new int[_lanes];
        _laneHi = new int[_lanes];
        // The fill values let the first node of each lane set both ends of its range.
        Array.Fill(_laneLo, int.MaxValue);
        Array.Fill(_laneHi, -1);
        for (var v = 0; v < _n; v++)
        {
            _colLane[_col[v]] = _laneOf[v];
            _laneLo[_laneOf[v]] = System.Math.Min(_laneLo[_laneOf[v]], _col[v]);
            _laneHi[_laneOf[v]] = System.Math.Max(_laneHi[_laneOf[v]], _col[v]);
        }
        for (var l = 0; l < _lanes; l++)
            if (emptyLane[l]) { _colLane[emptyCol[l]] = l; _laneLo[l] = emptyCol[l]; _laneHi[l] = emptyCol[l]; }
    }

    // The branch and site choices at `v`: a plain tree keeps its one site; otherwise fork
    // branches stay at the site and the other lines gather by the side they leave from.
    private MultiwayPartitionChoice TreePartition(int v, PhysicalPlace site, ImmutableArray<EdgeId> tree, EdgeId? caption = null)
    {
        // Without a far-from entry at `v` and without a caption, the whole tree keeps its single
        // site.
        if (!_farFrom.Contains(v) && caption is null)
        {
            var only = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(tree, id => new MultiwayBranchChoice(id, site)));
            return new MultiwayPartitionChoice(_id[v],
                System.Runtime.InteropServices.ImmutableCollectionsMarshal.AsImmutableArray(only),
                System.Runtime.InteropServices.ImmutableCollectionsMarshal.AsImmutableArray(new MultiwaySiteChoice[] { new(site, true, tree) }));
        }
        var branches = new List<(EdgeId, PhysicalPlace)>();
        // The sorted side key makes the groups come out in a fixed order.
        var groups = new SortedDictionary<int, (PhysicalPlace Place, List<EdgeId> Ids)>(IntOrder);
        for (var e = 0; e < _m; e++)
        {
            _b.Step();
            if (_from[e] != v || _ret[e]) continue;
            // Fork branches stay at the tree's site; every other line is grouped by its leaving
            // side in the fixed order South, North, East, then West.
            if (_forkOf[e] >= 0) { branches.Add((_req.Edges[e].Id, site)); continue; }
            var place = Physical(_sFrom[e]);
            branches.Add((_req.Edges[e].Id, place));
            var side = _sFrom[e] == Side.Bottom ? 0 : _sFrom[e] == Side.Top ? 1 : _sFrom[e] == Side.Right ? 2 : 3;
            if (!groups.TryGetValue(side, out var group)) groups[side] = group = (place, new());
            group.Ids.Add(_req.Edges[e].Id);
        }
        // Branches are listed in the order of their places, not in line order.
        branches.Sort((a, b) => PhysicalPlaceOrder(a.Item2, b.Item2));
        var sites = ImmutableArray.CreateBuilder<MultiwaySiteChoice>(groups.Count + 1);
        // The tree's own site always comes first and is the only one flagged true; each group adds
        // one site after it.
        sites.Add(new MultiwaySiteChoice(site, true, tree));
        foreach (var (_, (gp, ids)) in groups)
        {
            ids.Sort(EdgeIdOrder);
            sites.Add(new MultiwaySiteChoice(gp, false, System.Runtime.InteropServices.ImmutableCollectionsMarshal.AsImmutableArray(ids.ToArray())));
        }
        return new MultiwayPartitionChoice(_id[v],
            System.Runtime.InteropServices.ImmutableCollectionsMarshal.AsImmutableArray(System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(branches, PlacedBranch))),
            sites.ToImmutable());
    }

    // Why the split trees and banks cannot keep their folded layout at this cutting, or null.
    private string? ForkFold()
    {
        // Forks are checked before banks, and only the first problem found is reported.
        foreach (var (bank, branches) in _forks)
        {
            if (!_way[_run[bank]].WithFlow)
                return "the split tree of " + _id[bank].Value + " lies in a run against the flow at "
                    + _k.ToString(System.Globalization.CultureInfo.InvariantCulture) + " rank(s) per run";
            foreach (var e in branches)
                if (_run[_to[e]] != _run[bank])
                    return "branch " + _req.Edges[e].Id.Value + " of the split tree of " + _id[bank].Value
                        + " ends in another run at " + _k.ToString(System.Globalization.CultureInfo.InvariantCulture) + " rank(s) per run";
        }
        foreach (var (bank, entries) in _banks)
        {
            // Laying the runs across the flow refuses every bank outright.
            if (_across) return "the bank of " + _id[bank].Value + " collects along the flow; variants 2 and 3 lay the runs across it";
            if (!_way[_run[bank]].WithFlow)
                return "the bank of " + _id[bank].Value + " lies in a run against the flow at "
                    + _k.ToString(System.Globalization.CultureInfo.InvariantCulture) + " rank(s) per run";
            foreach (var e in entries)
                if (_run[_from[e]] != _run[bank])
                    return "entry " + _req.Edges[e].Id.Value + " of the bank of " + _id[bank].Value
                        + " leaves another run at " + _k.ToString(System.Globalization.CultureInfo.InvariantCulture) + " rank(s) per run";
        }
        return null;
    }

    // Records the plain ranks and, when the rules ask for a sideways tail, an order in which the
    // trailing single-node ranks of the tail join the tail's first rank.
    private void SidewaysTailOrder(List<int>[] order)
    {
        // The plain ranks are kept before any early return, so Sideways can always restore them.
        _plainRank = (int[])_rank.Clone(); _plainRanks = _ranks;
        if (!_rules.SidewaysTail || _rowsPerLane) return;
        var t = StructuralProducer.TailOf(_req, _b);
        if (t.Length < 2) return;
        var index = new Dictionary<NodeId, int>();
        for (var i = 0; i < _n; i++) index[_id[i]] = i;
        var tail = t.Select(x => index[x]).ToArray();
        var first = tail[0]; var rank = _rank[first];
        // Each later tail node must sit exactly one rank beyond the previous one and be the only
        // node of its rank.
        for (var i = 1; i < tail.Length; i++)
            if (_rank[tail[i]] != rank + i || order[rank + i].Count != 1) return;
        // The tail must end at the last rank.
        if (_ranks != rank + tail.Length) return;
        _tail = tail;
        _sideOrder = new List<int>[rank + 1];
        for (var layer = 0; layer < rank; layer++) _sideOrder[layer] = order[layer];
        var joined = new List<int>(order[rank]);
        // The rest of the tail goes right after its first node: [a, first, b] with tail [first,
        // t1, t2] becomes [a, first, t1, t2, b].
        joined.InsertRange(joined.IndexOf(first) + 1, tail.Skip(1));
        _sideOrder[rank] = joined;
    }

    // Whether the tail's first rank and the last plain rank fall in different runs at `k` ranks per run.
    private bool TailSplits(int k) => _tail.Length >= 2 && !((_plainRank[_tail[0]] / k) == (_plainRanks - 1) / k);

    // Takes the tail's ranks, or their plain share again; `_ranks` follows the ranks held.
    private void Sideways(bool on)
    {
        // Every call first resets to the plain ranks, so switching on or off twice in a row gives
        // the same result.
        _sideways = on; Array.Copy(_plainRank, _rank, _n); _ranks = _plainRanks;
        if (!on) return;
        for (var i = 1; i < _tail.Length; i++) _rank[_tail[i]] = _rank[_tail[0]];
        // With the tail's first node at rank 4, every later tail node joins rank 4 and `_ranks`
        // becomes 5.
        _ranks = _rank[_tail[0]] + 1;
    }

    // The local side a planned place maps to, mirrored as the layout is; a place outside the plan is refused.
    private Side PlanSide(PhysicalPlace p, EdgeId e)
    {
        if (!PlaceMap.ToPlan(_map, p).TryGetValue(out var s)) throw new Refusal("FreeAuthoredSide", "line " + e.Value + " names a side outside the plan");
        // The plan side is turned into a local side, then mirrored like the layout.
        return FlipX(Local(s));
    }

    // Longest-path ranks along the forward lines; side lines, and lines handed off between lanes,
    // keep their rank.
    private void Rank()
    {
        if (_rowsPerLane) { RankAlongLanes(); return; }
        _rank = new int[_n];
        // Lines are relaxed repeatedly until no rank grows; a rank still changing in pass `_n`
        // means a cycle of forward lines and refuses the input.
        for (var pass = 0; pass <= _n; pass++)
        {
            var changed = false;
            for (var e = 0; e < _m; e++)
            {
                _b.Step();
                if (_ret[e]) continue;
                // Since && binds tighter than ||, a line steps 0 when it is a side line, or when
                // hand-off ranks apply and its ends are in different lanes.
                var step = SideLine(e) || _rules.HandOffRanks && _lanes > 0 && _laneOf[_from[e]] != _laneOf[_to[e]] ? 0 : 1;
                if (_rank[_to[e]] < _rank[_from[e]] + step)
                {
                    _rank[_to[e]] = _rank[_from[e]] + step;
                    changed = true;
                }
            }
            if (!changed) break;
            if (pass == _n) throw new Refusal("FreeSkeletonCycle", "the forward lines form a cycle that no natural return breaks");
        }
        // With no lines and no lanes each node gets its own rank, in index order.
        if (_m == 0 && _lanes == 0) UnconnectedRanks();
        _ranks = 0;
        // `_ranks` is one past the highest rank, and stays 0 when there are no nodes.
        for (var v = 0; v < _n; v++) _ranks = System.Math.Max(_ranks, _rank[v] + 1);
    }

    private void UnconnectedRanks()
    {
        for (var v = 0; v < _n; v++)
        {
            _b.Step();
            _rank[v] = v;
        }
    }

    // The nodes of each rank in order: long lines get a stand-in per rank crossed, four rounds of
    // barycentre sweeps settle the order, and side nodes are then set beside their node.
    private List<int>[] Order()
    {
        var rankOf = InputSized.List<int>(_b, _n * 2L, "free.items");
        for (var v = 0; v < _n; v++) rankOf.Add(_rank[v]);
        var up = InputSized.List<List<int>>(_b, _n * 2L, "free.up");
        var down = InputSized.List<List<int>>(_b, _n * 2L, "free.down");
        for (var v = 0; v < _n; v++)
        {
            up.Add(new List<int>());
            down.Add(new List<int>());
        }
        for (var e = 0; e < _m; e++)
        {
            _b.Step();
            if (_ret[e] || SideLine(e)) continue;
            var last = _from[e];
            for (var r = _rank[_from[e]] + 1; r < _rank[_to[e]]; r++)
            {
                _b.Step();
                var standIn = rankOf.Count;
                rankOf.Add(r);
                up.Add(new List<int> { last });
                down.Add(new List<int>());
                down[last].Add(standIn);
                last = standIn;
            }
            down[last].Add(_to[e]);
            up[_to[e]].Add(last);
        }
        var layers = new List<int>[_ranks];
        for (var r = 0; r < _ranks; r++) layers[r] = new List<int>();
        for (var i = 0; i < rankOf.Count; i++)
        {
            _b.Step();
            layers[rankOf[i]].Add(i);
        }
        // Starting positions are each item's index in its layer.
        var pos = new double[rankOf.Count];
        foreach (var layer in layers)
            for (var i = 0; i < layer.Count; i++) pos[layer[i]] = i;
        for (var round = 0; round < 4; round++)
        {
            // Each round sweeps down using upper neighbours, then back up using lower neighbours.
            for (var r = 1; r < _ranks; r++) Sweep(layers[r], up, pos);
            for (var r = _ranks - 2; r >= 0; r--) Sweep(layers[r], down, pos);
        }
        var sources = new List<int>();
        // Sources are plain nodes with lines leaving but none arriving; only two or more of them
        // trigger untangling.
        for (var v = 0; v < _n; v++) if (up[v].Count == 0 && down[v].Count > 0 && !SideNode(v)) sources.Add(v);
        // `_gapRank` is cleared here so that gaps from an earlier ordering are dropped; Untangled
        // may set it again.
        _gapRank = null;
        if (sources.Count > 1) layers = Untangled(layers, sources, up, down, rankOf);
        var order = new List<int>[_ranks];
        for (var r = 0; r < _ranks; r++)
        {
            order[r] = new List<int>();
            foreach (var x in layers[r]) if (x < _n) order[r].Add(x);
        }
        var besideAfter = new bool[_n];
        for (var r = 0; r < _ranks && _sideSteps > 0; r++)
            for (var e = 0; e < _m; e++)
            {
                _b.Step();
                // Side nodes are placed rank by rank, in line order within each rank.
                if (!SideLine(e) || _rank[_from[e]] != r) continue;
                var owner = _from[e];
                var sideNode = _to[e];
                var fedFromAfter = false;
                for (var f = 0; f < _m; f++)
                {
                    _b.Step();
                    if (!_ret[f] && _to[f] == owner && SideNode(_from[f]) && besideAfter[_from[f]]) fedFromAfter = true;
                }
                // A side node goes after its owner unless the owner is fed by a side node already
                // placed after its own node; then it goes before.
                besideAfter[sideNode] = !fedFromAfter;
                var layer = order[r];
                layer.Remove(sideNode);
                // The owner's index is read after the removal, so it stays correct whichever side
                // the node was on.
                layer.Insert(layer.IndexOf(owner) + (besideAfter[sideNode] ? 1 : 0), sideNode);
            }
        return order;
    }

    // Reorders one layer by the mean position of each item's neighbours, keeping ties and
    // neighbourless items in their former order.
    private void Sweep(List<int> layer, List<List<int>> neighbours, double[] pos)
    {
        var keyed = new (double Key, int Item, int Was)[layer.Count];
        for (var i = 0; i < layer.Count; i++)
        {
            _b.Step();
            var item = layer[i];
            var near = neighbours[item];
            var key = pos[item];
            // An item with no neighbours keeps its current position as its key.
            if (near.Count > 0)
            {
                var sum = 0d;
                foreach (var x in near) sum += pos[x];
                key = sum / near.Count;
            }
            keyed[i] = (key, item, i);
        }
        // Ties fall back to the former index, keeping the order stable even though Array.Sort is
        // not.
        Array.Sort(keyed, (p, q) => p.Key != q.Key ? p.Key.CompareTo(q.Key) : p.Was.CompareTo(q.Was));
        for (var i = 0; i < layer.Count; i++)
        {
            layer[i] = keyed[i].Item;
            // Positions change at once, so the next layer in the same sweep sees this layer's new
            // order.
            pos[keyed[i].Item] = i;
        }
    }
}
