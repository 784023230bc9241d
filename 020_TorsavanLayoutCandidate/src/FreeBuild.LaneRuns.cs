/*
 * Cuts each lane's ranks into runs and places their cells, then sets the vertical position of each
 * run. LaneRuns picks how many ranks each run of a lane holds, which way each lane reads and how
 * far each run is shifted, and fills _runs, _way and _runLane. PlaceAlongLanes reads those to fill
 * _run, _row and local columns, which LevelledTop then uses to line runs up across lanes. Prepare
 * and Demand reshape the rank order before a pass. The remaining methods choose or check the sides
 * where lines meet cells, and export the state to an observer or a crossing count.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using Torsavan.Layout.Model;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Optimizer;
using Torsavan.Layout.Scoring;

namespace Torsavan.Layout.Candidate;

/// <summary>Builds the free-frontier construction from a folding.</summary>
sealed partial class FreeBuild
{
    /// <summary>
    /// Chooses run depths for depth k, then for each lane in index order picks a reading direction
    /// and a per-run offset. A lane's links to lower-numbered lanes are scored against signs and
    /// offsets already fixed for those lanes.
    /// </summary>
    void LaneRuns(int k)
    {
        // per[lane] is the number of lane ranks one run of that lane holds.
        int[] per = new int[_lanes];
        // Ranks in run lo of a lane; the last run may be short. Example: 7 ranks with per 3 gives
        // runs of 3, 3 and 1.
        int Count(int lane, int lo) => Math.Min(_laneRanks[lane].Count, (lo + 1) * per[lane]) - lo * per[lane];
        // Position of a cell within its run, counted from the run's reading end. Odd runs flip
        // direction unless _newspaper or WithFlowLanes is set. Example: per 3, lane row 4 gives
        // run 1, place 1; on a reversed 3-rank run that is 3-1-1 = 1.
        int RowIn(int lt, int nj)
        {
            int lane = _laneOf[lt];
            int of = _laneRow[lt] / per[lane];
            int on = _laneRow[lt] - of * per[lane];
            return ((_newspaper || WithFlowLanes || of % 2 == 0 ? nj : -nj) > 0 ? on : Count(lane, of) - 1 - on);
        }
        // Without _laneDeep every lane uses k, capped at its rank count and kept at least 1.
        if (_laneDeep is null)
            for (int i = 0; i < _lanes; i++) per[i] = Math.Min(k, Math.Max(1, _laneRanks[i].Count));
        else
        {
            // Depths already worked out for this k are reused from _laneAt.
            int[]? here = k <= _laneTop ? _laneAt[k] : null;
            if (here is not null) per = here;
            else
            {
                // Depths for k+1 are the base for stepping one shallower.
                int[]? below = k < _laneTop ? _laneAt[k + 1] : null;
                // Where a run outgrew the band, only the lanes holding such a run go one shallower; the others keep the depth below.
                bool[] fork = new bool[_lanes];
                bool anyFork = false;
                // Run heights are only trusted when there is one per run lane.
                if (_runH.Length == _runLane.Length)
                    for (int r = 0; r < _runH.Length; r++)
                        if (_runH[r] > _iy1 - _iy0) { fork[_runLane[r]] = true; anyFork = true; }
                // If no run outgrew the band, every lane drops by one; with a fork only the forked
                // lanes do. Without depths for k+1, each lane's deepest depth is reduced by the
                // distance from _laneTop.
                for (int i = 0; i < _lanes; i++)
                    per[i] = below is not null
                        ? Math.Max(1, below[i] - (!fork[i] && anyFork ? 0 : 1))
                        : Math.Clamp(_laneDeep[i] - (_laneTop - k), 1, Math.Max(1, _laneRanks[i].Count));
                if (k <= _laneTop) _laneAt[k] = per;
            }
        }
        // Run heights are cleared once depths are chosen, because the runs are rebuilt below.
        _runH = [];
        int rows = 0;
        // Run count is the ceiling of each lane's ranks over its depth, summed over lanes.
        for (int i = 0; i < _lanes; i++) rows += (_laneRanks[i].Count + per[i] - 1) / per[i];
        int width = 1;
        // width is the longest run in ranks across all lanes; shorter runs get the difference as
        // room to shift.
        for (int i = 0; i < _lanes; i++) width = Math.Max(width, Math.Min(per[i], _laneRanks[i].Count));
        int[] sign = new int[_lanes];
        int[][] back = new int[_lanes][];
        for (int i = 0; i < _lanes; i++)
        {
            int rows_i = (_laneRanks[i].Count + per[i] - 1) / per[i];
            // Only forward links whose higher lane is i, stored with the end in lane i first, so
            // the far end's lane is already decided.
            List<(int Out, int In)> between = [];
            for (int t = 0; t < _m; t++)
            {
                _b.Step();
                int u = _from[t], v = _to[t];
                if (!_ret[t] && _laneOf[u] != _laneOf[v] && Math.Max(_laneOf[u], _laneOf[v]) == i)
                    between.Add(_laneOf[u] == i ? (u, v) : (v, u));
            }
            long best = long.MaxValue;
            // Tries head = 1 and, unless WithFlowLanes, head = -1.
            for (int head = 1; head >= (WithFlowLanes ? 1 : -1); head -= 2)
            {
                int[] sub = new int[rows_i];
                long misaligned = 0;
                for (int r = 0; r < rows_i; r++)
                {
                    // room is how many places this run can slide along the widest run.
                    int room = width - Count(i, r);
                    var desires = new List<int>();
                    foreach (var (uO, vO) in between)
                    {
                        if (_laneRow[uO] / per[i] != r) continue;
                        // Each desire is the shift that would put this end level with its far end,
                        // including the far run's chosen offset.
                        desires.Add(RowIn(vO, sign[_laneOf[vO]]) + back[_laneOf[vO]][_laneRow[vO] / per[_laneOf[vO]]] - RowIn(uO, head));
                    }
                    // With no desires the run is centred in its room.
                    int offset = room / 2;
                    int bestV = -1;
                    long bestSpread = long.MaxValue;
                    foreach (int d in desires)
                    {
                        _b.Step();
                        int candidate = Math.Clamp(d, 0, room);
                        int matched = 0;
                        long spread = 0;
                        foreach (int e in desires) { if (e == candidate) matched++; spread += Math.Abs(e - candidate); }
                        // Picks the clamped desire most others equal exactly, breaking ties by
                        // smaller total distance, keeping the first on a full tie. Example:
                        // desires 2, 2, 5 with room 4 give offset 2, matched 2, spread 3.
                        if (matched > bestV || (matched == bestV && spread < bestSpread)) { bestV = matched; bestSpread = spread; offset = candidate; }
                    }
                    sub[r] = offset;
                    foreach (int d in desires) misaligned += Math.Abs(d - offset);
                }
                // Counts pairs of links into the same far lane whose order here is the reverse of
                // their order there.
                long crossings = 0;
                for (int p = 0; p < between.Count; p++)
                    for (int q = p + 1; q < between.Count; q++)
                    {
                        _b.Step();
                        var (a1, b1) = between[p];
                        var (a2, b2) = between[q];
                        if (_laneOf[b1] != _laneOf[b2]) continue;
                        long top = RowIn(a1, head) + sub[_laneRow[a1] / per[i]];
                        long other = RowIn(a2, head) + sub[_laneRow[a2] / per[i]];
                        long aim1 = RowIn(b1, sign[_laneOf[b1]]) + back[_laneOf[b1]][_laneRow[b1] / per[_laneOf[b1]]];
                        long aim2 = RowIn(b2, sign[_laneOf[b2]]) + back[_laneOf[b2]][_laneRow[b2] / per[_laneOf[b2]]];
                        if ((top - other) * (aim1 - aim2) < 0) crossings++;
                    }
                // Crossings dominate: one crossing outweighs any misalignment below 2^32, so
                // misalignment only breaks ties.
                long value = crossings * (1L << 32) + misaligned;
                if (value < best) { best = value; sign[i] = head; back[i] = sub; }
            }
        }
        // With flow lanes the ways are not re-voted and are taken as unchanged.
        if (_wayVote && WithFlowLanes) _sameWays = true;
        else if (_wayVote) VotedWays(per, sign);
        _runs = rows;
        _rows = 1;
        _way = new FreeRunWay[rows];
        _runLane = new int[rows];
        int r2 = 0;
        for (int i = 0; i < _lanes; i++)
        {
            int n = 0;
            // Each chunk of per[i] lane ranks becomes one run, with the same alternating direction
            // RowIn uses.
            for (int lo = 0; lo < _laneRanks[i].Count; lo += per[i])
            {
                int count = Math.Min(_laneRanks[i].Count, lo + per[i]) - lo;
                _way[r2] = new FreeRunWay(true, _newspaper || WithFlowLanes || n % 2 == 0 ? sign[i] : -sign[i], lo, count, count);
                _runLane[r2] = i;
                _rows = Math.Max(_rows, count);
                n++;
                r2++;
            }
        }
    }

    /// <summary>
    /// For each run and each lane rank in it, places the lane's cells of that rank left to right in
    /// the run's reading direction. A cell's column never falls below the previous cell's plus one,
    /// and width[lane, run] ends up one past the largest column used.
    /// </summary>
    void PlaceAlongLanes(List<int>[] order, int[] local, int[,] width)
    {
        for (int r = 0; r < _runs; r++)
        {
            int lane = _runLane[r];
            FreeRunWay w = _way[r];
            for (int j = w.First; j < w.First + w.Count; j++)
            {
                int row = w.Row(j - w.First);
                var along = new List<int>();
                foreach (int v in order[_laneRanks[lane][j]])
                    if (_laneOf[v] == lane) along.Add(v);
                // Backward runs take the rank's cells in reverse order.
                if (w.Sign < 0) along.Reverse();
                int last = -1;
                foreach (int v in along)
                {
                    _b.Step();
                    var barely = new List<int>();
                    // Columns of forward predecessors in the same lane that sit on earlier ranks
                    // of this run.
                    for (int t = 0; t < _m; t++)
                        if (!_ret[t] && _to[t] == v && _laneOf[_from[t]] == lane && _laneRow[_from[t]] >= w.First && _laneRow[_from[t]] < j)
                            barely.Add(local[_from[t]]);
                    int cell = last + 1;
                    // Pulls the cell to the lower median of those columns. Example: 2, 5, 7 gives
                    // 5; 2, 5 gives 2.
                    if (barely.Count > 0) { barely.Sort(IntOrder); cell = Math.Max(cell, barely[(barely.Count - 1) / 2]); }
                    // A cell alone on its rank is placed by BesideItsLine instead.
                    if (along.Count == 1) cell = BesideItsLine(v, r, j, cell, barely.Count, local, width);
                    _run[v] = r;
                    _row[v] = row;
                    local[v] = cell;
                    last = cell;
                    width[lane, r] = Math.Max(width[lane, r], cell + 1);
                }
            }
        }
    }

    /// <summary>
    /// Returns the top for run r inside the band _iy0 to _iy1 that levels it with earlier runs.
    /// Each cross-lane forward line from r to a lower-numbered run proposes the top that puts both
    /// rows' centres level; proposals outside the band are dropped.
    /// </summary>
    long LevelledTop(int r)
    {
        long minTop = _iy0, maxTop = _iy1 - _runH[r];
        var anchors = new List<long>();
        for (int j = 0; j < _m; j++)
        {
            _b.Step();
            if (_ret[j] || _laneOf[_from[j]] == _laneOf[_to[j]]) continue;
            int mine = _run[_from[j]] == r ? _from[j] : _run[_to[j]] == r ? _to[j] : -1;
            int theirs = mine == _from[j] ? _to[j] : _from[j];
            if (mine < 0 || _run[theirs] >= r) continue;
            long target = _rowTop[Rr(_run[theirs], _row[theirs])] + _rowH[Rr(_run[theirs], _row[theirs])] / 2
                - _rowTop[Rr(r, _row[mine])] - _rowH[Rr(r, _row[mine])] / 2;
            if (target >= minTop && target <= maxTop) anchors.Add(target);
        }
        // Default is the run centred in the band.
        long top = _iy0 + (_iy1 - _iy0 - _runH[r]) / 2;
        // Where no cross-lane line reaches this run and it holds a cell nothing leads into, it goes to the top.
        if (anchors.Count == 0 && _startSide)
        {
            var pulled = new bool[_n];
            // Marks every cell some forward line leads into, whatever its lane.
            for (int j = 0; j < _m; j++) if (!_ret[j]) pulled[_to[j]] = true;
            for (int m = 0; m < _n; m++)
                if (_run[m] == r && !pulled[m]) { if (minTop != top) _startMoved = true; return minTop; }
        }
        // The value most lanes meet at is the one with fewest to cross.
        int best = 0;
        // Takes the most frequent proposal; on equal counts the first seen wins. Example: 40, 80,
        // 80 gives 80.
        foreach (long candidate in anchors)
        {
            int count = 0;
            foreach (long other in anchors) if (other == candidate) count++;
            if (count > best) { best = count; top = candidate; }
        }
        return top;
    }

    /// <summary>How many ways of locally ordering an edge a layout may then try against the acceptance gates.</summary>
    int Passes(int k) => (_rules.Rows && !_rules.RowsOnly ? 2 : 1) * (TailSplits(k) ? 2 : 1) * (_bankable ? 2 : 1) * (_rules.PlacementDemands && !_rowsPerLane && _sweep == 0 && _d == Convention.DepartureDefault ? 2 : 1) * (_rowsPerLane ? 2 : 1);

    /// <summary>
    /// Maps the pass number onto one combination of side splitting, merging, way voting and demand
    /// moves, applies the first ones, and returns the order to lay out.
    /// </summary>
    List<int>[] Prepare(int pass, int k, List<int>[] order)
    {
        pass = RowsPass(pass, Passes(k));
        PartedJoinsBack();
        SmallJoinsApart();
        int kinds = TailSplits(k) ? 2 : 1;
        int cycle = kinds * (_bankable ? 2 : 1);
        // Within a cycle, the low part (modulo kinds) chooses sideways splitting and the high part
        // chooses merges; passes past the first cycle switch on way voting when rows run per lane.
        int sub = pass % cycle;
        _wayVote = _rowsPerLane && !(pass < cycle);
        _startSide = _rowsPerLane && !_centred;
        Sideways(sub % kinds == 0 && TailSplits(k));
        if (_bankable) Merges(sub >= kinds);
        var chosen = _sideways ? _sideOrder : order;
        _demanded = false;
        // Demand moves are only tried on the first cycle and under the default departure with no
        // sweep.
        if (!_rules.PlacementDemands || _rowsPerLane || _sweep != 0 || _d != Convention.DepartureDefault || pass >= cycle) return chosen;
        var demanded = Demand(chosen);
        _demanded = demanded is not null;
        return demanded;
    }

    /// <summary>
    /// Pulls some cells up one rank into their only forward predecessor's rank, either to open a
    /// lane or to empty the last rank. Works on a copy of the order and returns null when nothing
    /// moved; otherwise it also writes the new ranks to _rank and _ranks.
    /// </summary>
    List<int>[]? Demand(List<int>[] order)
    {
        var seen = new int[_n];
        var stillToCome = new int[_n];
        var folding = new int[_n];
        // seen counts forward lines out of a cell, stillToCome forward lines into it, and folding
        // all lines out, returns included.
        for (int i = 0; i < _m; i++)
        {
            folding[_from[i]]++;
            if (!_ret[i]) { seen[_from[i]]++; stillToCome[_to[i]]++; }
        }
        var rank = (int[])_rank.Clone();
        List<int>[]? moved = null;
        for (int e = 0; e < _m; e++)
        {
            _b.Step();
            int a = _from[e], bIdx = _to[e];
            if (_ret[e] || a == bIdx || _joinOf[e] >= 0 || _forkOf[e] >= 0 || _bankOf[e] >= 0
                || stillToCome[bIdx] != 1 || rank[bIdx] != rank[a] + 1) continue;
            bool opensLane = _lanes > 0 && _laneOf[a] != _laneOf[bIdx] && seen[a] == 1 && !HoldsSideToward(a, e, _laneOf[bIdx]) && !HoldsSideToward(bIdx, e, _laneOf[a]);
            // A cell only leaves the last rank if it has no outgoing lines at all, is alone there
            // and stays in its predecessor's lane.
            bool lastOfRow = folding[bIdx] == 0 && rank[bIdx] == _ranks - 1 && (moved ?? order)[rank[bIdx]].Count == 1 && (_lanes == 0 || _laneOf[a] == _laneOf[bIdx]);
            if (!opensLane && !lastOfRow) continue;
            moved ??= Copy(order);
            moved[rank[bIdx]].Remove(bIdx);
            var into = moved[rank[a]];
            // A cell that empties the last rank goes right after its predecessor; one opening a
            // lane goes to the end of the rank.
            into.Insert(lastOfRow ? into.IndexOf(a) + 1 : into.Count, bIdx);
            // The new rank is kept, so later lines from this cell are tested from its new rank.
            rank[bIdx] = rank[a];
        }
        if (moved is null) return null;
        Array.Copy(rank, _rank, _n);
        int rows = 0;
        // Ranks left empty at the end are cut off. Example: emptying rank 5 of 6 leaves 5 ranks.
        for (int v = 0; v < _n; v++) rows = Math.Max(rows, rank[v] + 1);
        _ranks = rows;
        return moved[..rows];
    }

    /// <summary>
    /// Copies each rank's list, so edits to the copy leave the caller's order as it was.
    /// </summary>
    static List<int>[] Copy(List<int>[] order)
    {
        var copy = new List<int>[order.Length];
        for (int i = 0; i < order.Length; i++) copy[i] = new List<int>(order[i]);
        return copy;
    }

    /// <summary>Is some other pulled link already carrying a way out of this cell toward the lane?</summary>
    bool HoldsSideToward(int v, int line, int lane)
    {
        // -1, 0 or 1 for which way the target lane lies from v.
        int side = Math.Sign(lane - _laneOf[v]);
        for (int i2 = 0; i2 < _m; i2++)
        {
            _b.Step();
            if (i2 == line || _ret[i2]) continue;
            int other = _from[i2] == v ? _to[i2] : _to[i2] == v ? _from[i2] : -1;
            // A forward line other than the given one, from v to a cell in a lane on that same
            // side, counts.
            if (other >= 0 && other != v && Math.Sign(_laneOf[other] - _laneOf[v]) == side) return true;
        }
        return false;
    }

    /// <summary>Calls the observer with the current state. Cheap to say, free when nobody listens.</summary>
    void Observe(string site, int k, int pass, int attempt, int round, int failed, string noFit)
    {
        // Nothing is built when no observer is set.
        var on = _rules.Observer;
        if (on is null) return;
        var nodes = ImmutableArray.CreateBuilder<FreeFoldNode>(_n);
        for (int v = 0; v < _n; v++)
            nodes.Add(new FreeFoldNode(_id[v].Value, _rank[v], _run[v], _row[v], _col[v], _w[v], _h[v], _lanes == 0 ? -1 : _laneOf[v], _kind[v].ToString()));
        var lines = ImmutableArray.CreateBuilder<FreeFoldLine>(_m);
        for (int i2 = 0; i2 < _m; i2++)
            lines.Add(new FreeFoldLine(_req.Edges[i2].Id.Value, _id[_from[i2]].Value, _id[_to[i2]].Value,
                _ret[i2], _sFrom[i2].ToString(), _sTo[i2].ToString(), _lab[i2] ? _lw[i2] : 0L, _lab[i2] ? _lh[i2] : 0L));
        on(new FreeFoldTrace(site, _variant, _sweep, _rung?.Text, k, pass, attempt, round,
            failed, failed >= 0 ? _why : null, noFit, _b.Spent,
            _layoutW, _layoutH, _ix1 - _ix0, _iy1 - _iy0,
            _header, ImmutableCollectionsMarshal.AsImmutableArray(_headerMin.ToArray()),
            nodes.MoveToImmutable(), lines.MoveToImmutable()));
    }

    /// <summary>The folded walk the laid-out folding is judged on, from its own coordinates.</summary>
    FoldCrossingInput FoldCrossingsRead() => new()
    {
        K = _k,
        RowsPerLane = _rowsPerLane,
        Runs = _runs,
        From = _from,
        To = _to,
        Return = _ret,
        EdgeId = [.. _req.Edges.Select(x => x.Id.Value)],
        Run = _run,
        Row = _row,
        X = _cx,
        Y = _cy
    };

    /// <summary>Sides to offer at this cell's end of this line, in order. The preferred side is always offered first.</summary>
    List<Side> SideChoices(int e, bool isOut, int released)
    {
        // pinned ends only ever offer the preferred side.
        int v = isOut ? _from[e] : _to[e];
        Side preferred = isOut ? _sFrom[e] : _sTo[e];
        var choices = new List<Side> { preferred };
        bool pinned = isOut ? _authFrom[e] is not null || _forkOf[e] >= 0 || _bankOf[e] >= 0 || InTrunk(e)
            : _authTo[e] is not null || _joinOf[e] >= 0 || _forkOf[e] >= 0 || _bankOf[e] >= 0 || CrossLaneReturn(e) || InTrunk(e);
        if (pinned) return choices;
        var (fromSide, toSide) = FlowSides(v);
        void Offer(Side s)
        {
            if (s == preferred || Taken(v, s, e, released)) return;
            // For a forward line, the flow side at each end is offered only when OnFlowEdge holds
            // for v.
            if (!_ret[e] && isOut && s == fromSide && !OnFlowEdge(v, false)) return;
            if (!_ret[e] && !isOut && s == toSide && !OnFlowEdge(v, true)) return;
            choices.Add(s);
        }
        foreach (Side s in LineSides.FourSides) Offer(s);
        return choices;
    }

    /// <summary>Whether a return line at either end of the failed line leaves on the side facing the other end.</summary>
    bool ReturnsLast(int failed)
    {
        // Checks both ends of the failed line. Within one run the direction to the other end uses
        // column and row differences; across runs it uses the sign of the centre offset.
        if (!_rules.ReturnsLast || _demanded || failed < 0) return false;
        foreach (var p in new (int A, int B)[] { (_from[failed], _to[failed]), (_to[failed], _from[failed]) })
        {
            var (a, b) = p;
            int dc = _run[a] == _run[b] ? _col[b] - _col[a] : Math.Sign(_cx[b] - _cx[a]);
            int dr = _run[a] == _run[b] ? _row[b] - _row[a] : Math.Sign(_cy[b] - _cy[a]);
            for (int e = 0; e < _m; e++)
            {
                _b.Step();
                if (!_ret[e] || e == failed) continue;
                // Side of return line e at cell a, from whichever end a is; lines not touching a
                // are skipped.
                if ((_from[e] != a ? _to[e] == a ? _sTo[e] : default(Side?) : _sFrom[e]) is not { } s) continue;
                if ((s == Side.Right && dc > 0) || (s == Side.Left && dc < 0) || (s == Side.Bottom && dr > 0) || (s == Side.Top && dr < 0)) return true;
            }
        }
        return false;
    }

    /// <summary>Lets each lane take the way its lines to earlier lanes vote for, and notes whether that kept the ways already chosen.</summary>
    void VotedWays(int[] per, int[] sign)
    {
        // Lanes are voted in index order, so each lane reads the final votes of the lower lanes
        // its links reach.
        int[] vote = new int[_lanes];
        for (int i = 0; i < _lanes; i++)
        {
            int votes = 0;
            for (int t = 0; t < _m; t++)
            {
                _b.Step();
                int u = _from[t], v = _to[t];
                if (_ret[t] || _laneOf[u] == _laneOf[v] || Math.Max(_laneOf[u], _laneOf[v]) != i) continue;
                int inLane = _laneOf[u] == i ? u : v;
                int far = inLane == u ? v : u;
                int other = _laneOf[far];
                // A far run read in reverse flips that lane's vote, and so does a reversed run on
                // this side, unless _newspaper is set.
                int shape = vote[other] * (_newspaper || _laneRow[far] / per[other] % 2 == 0 ? 1 : -1);
                votes += shape * (_newspaper || _laneRow[inLane] / per[i] % 2 == 0 ? 1 : -1);
            }
            // A tie, or a lane with no such links, reads forward; the lowest lane therefore always
            // reads forward.
            vote[i] = votes < 0 ? -1 : 1;
        }
        // Records whether the votes matched the earlier signs before overwriting them.
        _sameWays = vote.AsSpan().SequenceEqual(sign);
        vote.CopyTo(sign, 0);
    }

    /// <summary>
    /// More than the minimum: one run per lane with rows per lane, otherwise a single run.
    /// </summary>
    bool SeveralRuns => _runs > (_rowsPerLane ? _lanes : 1);

    Side? TurnSide(int e, bool isOut)
    {
        int u = _from[e], v = _to[e];
        // Only plain forward lines under _newspaper can turn into the next run.
        if (!_newspaper || _ret[e] || _joinOf[e] >= 0 || _forkOf[e] >= 0 || _bankOf[e] >= 0) return null;
        bool turns = _rowsPerLane ? _laneOf[u] == _laneOf[v] && _laneRow[v] == _laneRow[u] + 1 : _rank[v] == _rank[u] + 1;
        if (_run[v] != _run[u] + 1 || !turns) return null;
        bool later = _col[v] > _col[u];
        // Each end takes the side facing the other end's column; equal columns count as not later.
        return isOut == later ? Side.Right : Side.Left;
    }

    Side? Outward(int v)
    {
        int lo = _lanes > 0 ? _laneLo[_laneOf[v]] : 0, hi = _lanes > 0 ? _laneHi[_laneOf[v]] : _cols - 1;
        // Twice the column minus the lane's column span: positive past the middle. Example:
        // columns 2 to 6, column 5 gives 2, so Right; column 4 gives 0, so no side.
        int vote = 2 * _col[v] - lo - hi;
        return vote > 0 ? Side.Right : vote < 0 ? Side.Left : null;
    }

    /// <summary>Which side a line between neighbouring stacked lanes faces, toward its other end.</summary>
    Side? StackedFacing(int e, bool isOut)
    {
        int a = _from[e], b = _to[e];
        return _rules.StackedLanes && _rowsPerLane && Math.Abs(_laneOf[a] - _laneOf[b]) == 1
            ? (isOut ? _col[b] > _col[a] : _col[a] > _col[b]) ? Side.Right : Side.Left : (Side?)null;
    }

    /// <summary>Whether a labelled forward line leaves its source sideways under stacked lanes.</summary>
    bool StackedSideLabel(int e) => _rules.StackedLanes && e >= 0 && _lab[e] && !_ret[e]
        && _forkOf[e] < 0 && _bankOf[e] < 0 && (_sFrom[e] is Side.Left or Side.Right);

    /// <summary>For a line running down a column past other cells, the side away from where those cells' cross-lane lines go.</summary>
    Side? StackedSide(int e)
    {
        int a = _from[e], b = _to[e];
        // Applies only to a line staying in one column and run that spans at least one cell
        // between its ends.
        if (!_rules.StackedLanes || !_rowsPerLane || a == b || _col[a] != _col[b] || _run[a] != _run[b] || Math.Abs(_row[a] - _row[b]) < 2) return null;
        bool left = false, right = false;
        int lo = Math.Min(_row[a], _row[b]), hi = Math.Max(_row[a], _row[b]);
        for (int i = 0; i < _m; i++)
        {
            int u = _from[i], v = _to[i];
            if (_laneOf[u] == _laneOf[v]) continue;
            foreach (var p in new (int A, int B)[] { (u, v), (v, u) })
            {
                var (t, far) = p;
                if (_col[t] != _col[a] || _run[t] != _run[a] || !(_row[t] > lo && _row[t] < hi)) continue;
                // A far end in the same column counts as right.
                if (_col[far] < _col[t]) left = true; else right = true;
            }
        }
        // Faces away from the one side used by cross-lane lines in between; if both sides or
        // neither are used, returns go right and forward lines left.
        return left != right ? left ? Side.Right : Side.Left : _ret[e] ? Side.Right : Side.Left;
    }

    /// <summary>Whether making room for a stacked label changed anything; null where the rule does not apply.</summary>
    bool? StackedLabelGrows(int e)
    {
        if (!_rules.StackedLanes) return null;
        int a = _from[e], b = _to[e];
        // For a failed cross-lane path, wall is a's own column when b lies left of it, otherwise
        // the next one.
        if (_why.StartsWith("no path", StringComparison.Ordinal) && _laneOf[a] != _laneOf[b])
        {
            int wall = _col[b] < _col[a] ? _col[a] : _col[a] + 1;
            return Add(_tv, wall) | Add(_tv, wall);
        }
        if (_why == "no room for the label" && _path[e] is { Count: 2 } fold && fold[0].Y == fold[1].Y && Math.Abs(_col[a] - _col[b]) == 1)
        {
            int wall = Math.Max(_col[a], _col[b]);
            return Add(_tv, wall) | Add(_tv, wall);
        }
        if (_why == "no room for the label" && _path[e] is { Count: > 2 } wide && AcrossLabelGrows(e, wide) is { } grown) return grown;
        if (_why == "no room for the label" && _path[e] is { Count: > 2 } labelled)
        {
            // The label sits on the longest run of the route that stays inside its lane.
            long gap = 0, boundary = 0;
            int ai = _laneOf[a];
            // Only vertical pieces strictly inside a's lane borders count; the longest one's X
            // becomes boundary.
            for (int k = 0; k + 1 < labelled.Count; k++)
                if (labelled[k].X == labelled[k + 1].X && labelled[k].X > _border[ai] && labelled[k].X < _border[ai + 1] && Math.Abs(labelled[k + 1].Y - labelled[k].Y) > gap)
                {
                    var (c, r) = labelled[k];
                    boundary = c; gap = Math.Abs(labelled[k + 1].Y - labelled[k].Y);
                }
            // Finds the gap between columns that holds boundary; c = 0 is before the first column
            // and c = _cols after the last.
            for (int c = 0; gap > 0 && c <= _cols; c++)
            {
                long lo = c == 0 ? long.MinValue : _colLeft[c - 1] + _colW[c - 1];
                long hi = c == _cols ? long.MaxValue : _colLeft[c];
                if (boundary < lo || boundary > hi) continue;
                // side 0 is a's right gutter, 1 is a's own column, -1 anything else.
                int side = c == RightGutter(a) ? 0 : c == _col[a] ? 1 : -1;
                long need = _dE + _lw[e] / 2;
                // Raising the padding to half the label width plus _dE counts as a change.
                if (side >= 0 && _padLo[side, c] < need) { _padLo[side, c] = need; return true; }
                return Add(_tv, c) | (Border(c) && Add(_tv, c));
            }
        }
        if (_col[a] != _col[b] || _run[a] != _run[b]) return null;
        if (_sFrom[e] is Side.Left or Side.Right) return Add(_tv, _sFrom[e] == Side.Left ? _col[a] : RightGutter(a));
        if (_why != "no room for the label") return null;
        // Band just below the upper end's row; its padding must fit the label's height.
        int band = Hg(_run[a], Math.Min(_row[a], _row[b]) + 1);
        long pad = _dE + _lh[e] + TerminalZone + U;
        if (_padHi[0, band] < pad) { _padHi[0, band] = pad; return true; }
        return Add(_th, band);
    }

    static int ShortSegment(List<(long X, long Y)> merged)
    {
        // Looks for the first segment under 8192 in Manhattan length, skipping the first and last
        // segments, and returns the index of its start point, or -1 if there is none.
        for (int i = 1; i + 2 < merged.Count; i++)
            if (Math.Abs(merged[i + 1].X - merged[i].X) + Math.Abs(merged[i + 1].Y - merged[i].Y) < 8192L) return i;
        return -1;
    }

    /// <summary>Whether an outgoing cross-lane line leaves on the side away from its target.</summary>
    bool AwayFromTarget(int e, bool isOut, Side side)
    {
        if (!_rules.StackedLanes || !isOut || _ret[e] || _laneOf[_from[e]] == _laneOf[_to[e]]) return false;
        // Away means Left when the target's column is greater, otherwise Right, so equal columns
        // count Right as away.
        return side == (_col[_to[e]] > _col[_from[e]] ? Side.Left : Side.Right);
    }

    /// <summary>The other end's side of a line within one column, where that end comes first and leaves sideways.</summary>
    Side? StackedOtherEnd(int v, int e, bool isOut)
    {
        int a = _from[e], b = _to[e];
        if (!_rules.StackedLanes || a == b || _col[a] != _col[b] || _run[a] != _run[b]) return null;
        // Only applies when the other end has a lower cell index than v.
        if ((isOut ? b : a) >= v) return null;
        Side other = isOut ? _sTo[e] : _sFrom[e];
        return other is Side.Left or Side.Right ? other : null;
    }
}
