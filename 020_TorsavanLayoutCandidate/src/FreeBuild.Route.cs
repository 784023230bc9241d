using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Torsavan.Layout.Model.Frames;

namespace Torsavan.Layout.Candidate;

/// <summary>
/// The free build's routing core: the sides every line's ends take, the step test of the grid,
/// the search that lays one line over the grid, the pass that lays them all, the lines in a failed
/// line's way, the laying of a searched trunk, and the repair that moves a blamed line's end.
/// </summary>
internal sealed partial class FreeBuild
{
    /// <summary>
    /// Gives every line its two sides: first the sides the request, split trees, banks and
    /// cross-lane returns pin; then each join's shared side; then every other end the free side
    /// that costs least, a straight claim taking its own side: the returns' ends first (last when
    /// the round places returns last), then the other lines, nearest first. Throws a Refusal when
    /// an end finds no side.
    /// </summary>
    private void AssignPorts()
    {
        TrunksClear();
        _sFrom = new Side[_m];
        _sTo = new Side[_m];
        var set = new bool[_m, 2];
        _edgeSides = _runs > 1;
        int[] claim = StraightClaims();
        ReturnsYield(claim);
        bool Holds(int v, Side s, int except)
        {
            for (int a = 0; a < _m; a++)
                if (a != except && (set[a, 0] && _from[a] == v && _sFrom[a] == s || set[a, 1] && _to[a] == v && _sTo[a] == s)) return true;
            return false;
        }
        void Put(int e, bool isOut, Side s)
        {
            if (isOut) _sFrom[e] = s; else _sTo[e] = s;
            set[e, isOut ? 0 : 1] = true;
        }
        for (int e = 0; e < _m; e++)
        {
            _b.Step();
            // Split trees and banks leave downward and arrive from above, as their builds lay them.
            if (_authFrom[e] is { } a) Put(e, true, a);
            else if (_forkOf[e] >= 0) Put(e, true, SideSplits ? SideSite(_forkOf[e]) : Side.Bottom);
            else if (_bankOf[e] >= 0) Put(e, true, Side.Bottom);
            if (_authTo[e] is { } t) Put(e, false, t);
            else if (_forkOf[e] >= 0 || _bankOf[e] >= 0) Put(e, false, Side.Top);
            else if (CrossLaneReturn(e) && !_freed.Contains(e)) Put(e, false, Facing(e));
        }
        SmallJoinsChosen();
        PartJoins();
        for (int j = 0; j < _joins.Count; j++)
        {
            if (_joinParted[j]) continue;
            var (w, arms) = _joins[j];
            if (_smallJoin[j])
            {
                // A seated small join already holds its side.
                foreach (int e in arms) Put(e, false, _sTo[e]);
                continue;
            }
            var (start, end) = FlowSides(w);
            Side? pick = null;
            double least = double.MaxValue;
            foreach (var s in LineSides.FourSides)
            {
                _b.Step();
                if (Holds(w, s, -1) || FacesRowGutter(w, s) || _a.Sizes.LooseTwo?.Reserves(_id[w], s) == true) continue;
                if (JoinSideCost(w, arms, s, start, end) is { } cost && cost < least) { least = cost; pick = s; }
            }
            if (pick is null) throw new Refusal("FreeJoinSide", "the entries of " + _id[w].Value + " find no side they may share");
            foreach (int e in arms) Put(e, false, pick.Value);
        }
        foreach (int e in Enumerable.Range(0, _m).OrderBy(d => _ret[d] ? (_returnsLast ? int.MaxValue : -1) : CellsApart(d)))
        {
            foreach (bool isOut in (bool[])[true, false])
            {
                if (set[e, isOut ? 0 : 1]) continue;
                int v = isOut ? _from[e] : _to[e];
                var (start, end) = FlowSides(v);
                Side? pick = null;
                // A straight claim the line holds at this end takes its side.
                for (int s = 0; s < 4 && pick is null; s++)
                    if (claim[v * 4 + s] == e && !Holds(v, (Side)s, e) && !_banned.Contains((v, e, (Side)s))) pick = (Side)s;
                // The flow-edge sides are offered to a forward line only on a second look.
                for (int pass = 0; pass < 2 && pick is null; pass++)
                {
                    double least = double.MaxValue;
                    foreach (var s in LineSides.FourSides)
                    {
                        _b.Step();
                        if (Holds(v, s, e) || _banned.Contains((v, e, s)) || FacesRowGutter(v, s)
                            || _a.Sizes.LooseTwo?.Reserves(_id[v], s) == true) continue;
                        int holder = claim[v * 4 + (int)s];
                        if (holder >= 0 && holder != e && !_freed.Contains(holder)) { _claimsBound = true; continue; }
                        if (pass == 0 && !_ret[e] && (isOut ? s == start && !OnFlowEdge(v, false) : s == end && !OnFlowEdge(v, true))) continue;
                        double cost = EndCost(v, e, isOut, s, start, end);
                        if (cost < least) { least = cost; pick = s; }
                    }
                }
                if (pick is null) throw new Refusal("FreeNoSide", "the " + (isOut ? "exit" : "entry") + " of line " + _req.Edges[e].Id.Value + " finds no free side of " + _id[v].Value);
                Put(e, isOut, pick.Value);
            }
        }
    }

    /// <summary>How many rows and columns apart a line's two ends stand. The nearest lines take their
    /// sides and are routed first, ties in line order, as the first commit lays a node's lines: a
    /// join's arms and a fork's drops nearest first, a decision's own edges nearest target first.</summary>
    private int CellsApart(int e) => Math.Abs(_col[_to[e]] - _col[_from[e]]) + Math.Abs(_row[_to[e]] - _row[_from[e]]);

    /// <summary>The line a cell's holder stands for: a trunk's follower counts as its lead.</summary>
    private int Group(int e) => _trunkLead.Length != 0 && _trunkLead[e] >= 0 ? _trunkLead[e] : e;

    /// <summary>
    /// Whether line <paramref name="e"/> may step from cell (x, y), which it reached heading
    /// <paramref name="ed"/>, one cell on in heading <paramref name="h"/>: the stretch is free, the
    /// next cell is neither blocked, nor another line's gate, nor outside the lane range, nor held by
    /// another line unless <paramref name="cross"/> lets it cross there straight
    /// (<paramref name="crosses"/>); no line turns on a cell another holds; and, unless
    /// <paramref name="noAvoid"/>, a run keeps a pitch off another line's parallel stretch, except
    /// the steps in the end heading onto the end row.
    /// </summary>
    private bool Open(int e, int x, int y, int h, int ed, long laneLo, long laneHi, bool cross, int endRow, int endHeading, bool noAvoid, out bool crosses)
    {
        crosses = false;
        var (dx, dy) = Steps[h];
        int nx = x + dx, ny = y + dy;
        if (nx < 0 || ny < 0 || nx >= _nx || ny >= _ny) return false;
        int c = V(x, y), n = V(nx, ny);
        if (h != ed && _owner[c] >= 0 && Group(_owner[c]) != Group(e)) return false;
        if (!(dx != 0 ? _hFree[V(Math.Min(x, nx), y)] : _vFree[V(x, Math.Min(y, ny))])) return false;
        if (_blocked[n] || _xs[nx] < laneLo || _xs[nx] > laneHi) return false;
        if (_gate[n] != -1 && _gate[n] != e) return false;
        if (_owner[n] >= 0 && Group(_owner[n]) != Group(e))
        {
            if (!cross || !CrossesAt(e, x, y, nx, ny, h, ed)) return false;
            crosses = true;
        }
        if (noAvoid || h == endHeading && ny == endRow) return true;
        if (dx != 0)
        {
            foreach (int j in _nearY[y]) if (_hUsed[V(Math.Min(x, nx), j)] && _owner[V(x, j)] != e) return false;
        }
        else
        {
            foreach (int i in _nearX[x]) if (_vUsed[V(i, Math.Min(y, ny))] && _owner[V(i, y)] != e) return false;
        }
        return true;
    }

    /// <summary>
    /// The cells of the cheapest route of line <paramref name="e"/> from the gate of its exit to
    /// the gate of its entry (or its pick on a join's spine), length and bends charged, never
    /// turning back; null when none. With <paramref name="through"/> other lines are looked
    /// through, so the route shows whose lines stand in the way.
    /// </summary>
    private List<int> Search(int e, bool through)
    {
        int s = Gate(_from[e], _sFrom[e], e);
        int t = _spineAt[e] >= 0 ? _spineAt[e] : Gate(_to[e], _sTo[e], e);
        if (s < 0 || t < 0 || _blocked[s] || _blocked[t]) return null;
        var (ox, oy) = Out(_sFrom[e]);
        var (ix, iy) = Out(_sTo[e]);
        int start = s * 4 + Heading(ox, oy), inward = Heading(-ix, -iy);
        int ti = t / _ny, tj = t % _ny;
        // Charged a step per state taken from the queue, as TrunkReach searches the same grid.
        long size = (long)_nx * _ny * 4;
        var best = new long[size];
        Array.Fill(best, long.MaxValue);
        var parent = new int[size];
        var queue = new PriorityQueue<int, long>();
        best[start] = 0;
        parent[start] = -1;
        queue.Enqueue(start, Heuristic(s, ti, tj));
        while (queue.TryDequeue(out int at, out long d))
        {
            _b.Step();
            int c = at / 4, h = at % 4, x = c / _ny, y = c % _ny;
            // Stale copies of a state whose cost has since dropped are skipped.
            if (d > best[at] + Heuristic(c, ti, tj)) continue;
            if (c == t && h != (inward ^ 1))
            {
                var cells = new List<int>();
                for (int k = at; k >= 0; k = parent[k]) cells.Add(k / 4);
                cells.Reverse();
                return cells;
            }
            for (int k = 0; k < 4; k++)
            {
                if (k == (h ^ 1)) continue;
                bool open = through ? Through(x, y, k) : Open(e, x, y, k, h, long.MinValue, long.MaxValue, true, tj, inward, _noAvoid, out _);
                if (!open) continue;
                var (dx, dy) = Steps[k];
                int nx = x + dx, ny = y + dy, n = V(nx, ny);
                long nd = best[at] + Math.Abs(_xs[nx] - _xs[x]) + Math.Abs(_ys[ny] - _ys[y]) + (k == h ? 0 : BendCost);
                // Arriving at the end across its inward heading costs the last bend there.
                if (n == t && k != inward) nd += BendCost;
                int next = n * 4 + k;
                if (nd >= best[next]) continue;
                best[next] = nd;
                parent[next] = at;
                queue.Enqueue(next, nd + Heuristic(n, ti, tj));
            }
        }
        return null;

        // A step other lines do not close: the grid's own blocks and the boxes' keep-out only.
        bool Through(int x, int y, int k)
        {
            var (dx, dy) = Steps[k];
            int nx = x + dx, ny = y + dy;
            if (nx < 0 || ny < 0 || nx >= _nx || ny >= _ny || _blocked[V(nx, ny)]) return false;
            int lo = dx != 0 ? V(Math.Min(x, nx), y) : V(x, Math.Min(y, ny));
            return dx != 0 ? _hFree[lo] || _hUsed[lo] : _vFree[lo] || _vUsed[lo];
        }
    }

    /// <summary>Holds a line's cells and the stretches between them; a cell another line holds stays its.</summary>
    private void Claim(int owner, List<int> cells)
    {
        for (int i = 0; i < cells.Count; i++)
        {
            if (_owner[cells[i]] < 0) _owner[cells[i]] = owner;
            if (i > 0 && cells[i] != cells[i - 1]) Occupy(cells[i - 1], cells[i]);
        }
    }

    /// <summary>The path of a line through its cells, from its exit port to its entry port.</summary>
    private List<(long X, long Y)> PathOf(int e, List<int> cells)
    {
        var points = new List<(long, long)> { Port(_from[e], _sFrom[e]) };
        foreach (int c in cells) points.Add((_xs[c / _ny], _ys[c % _ny]));
        points.Add(Port(_to[e], _sTo[e]));
        return Merge(points);
    }

    /// <summary>Whether a line's label stands: it has none, it is placed, or it is placed now.</summary>
    private bool Labelled(int e) => !_lab[e] || _labelBox[e] is not null || PlaceLabel(e);

    /// <summary>
    /// Routes every line on the grid just laid: the lines of <paramref name="front"/> first, then
    /// those the rip-ups put first, then the rest nearest first (lines entering a lane inside
    /// another's span first, returns last when asked, freed lines after the ones holding their
    /// places).
    /// Split trees and banks take the paths their builds laid, and a trunk's members are laid
    /// together. Labels are placed after each line, or after all of them when placed after routing.
    /// Returns the first line that fails, its reason in _why, or -1 when every line stands.
    /// </summary>
    private int RouteAll(List<int> front)
    {
        _path = new List<(long X, long Y)>[_m];
        _cells = new List<int>[_m];
        _unrouted = -1;
        int Fail(int e, string why)
        {
            if (why != null) _why = why;
            _unrouted = e;
            return e;
        }
        if (_forkFail >= 0) return Fail(_forkFail, _forkWhy);
        if (_joinFail >= 0) return Fail(_joinFail, "its join finds no spine to meet on");
        if (_labelFail >= 0) return Fail(_labelFail, "no room for the label");
        var order = new List<int>();
        void Take(int e)
        {
            if (!order.Contains(e)) order.Add(e);
        }
        foreach (int e in front ?? []) Take(e);
        foreach (int e in _first) Take(e);
        var rest = Enumerable.Range(0, _m).Where(e => !order.Contains(e)).OrderBy(CellsApart).ToList();
        if (_lanes > 0) EnteringFirst(rest);
        foreach (int e in rest) if (!(_returnsLast && _ret[e]) && !_freed.Contains(e)) Take(e);
        foreach (int e in rest) Take(e);
        foreach (int e in order)
        {
            _b.Step();
            if (_path[e] is not null) continue;
            if (_forkPath[e] is { } fork) { _path[e] = fork; continue; }
            if (_bankPath[e] is { } bank) { _path[e] = bank; continue; }
            if (InTrunk(e))
            {
                int left = TrunkRouted(e);
                if (left >= 0) return Fail(left, null);
                continue;
            }
            var cells = Search(e, false);
            if (cells is null) return Fail(e, "no path from its " + _sFrom[e] + " side to the " + _sTo[e] + " side of " + _id[_to[e]].Value);
            Claim(e, cells);
            _cells[e] = cells;
            _path[e] = PathOf(e, cells);
            if (!_labelsAfter && !Labelled(e)) return Fail(e, "no room for the label");
        }
        if (_labelsAfter)
            foreach (int e in order)
                if (!Labelled(e)) return Fail(e, "no room for the label");
        return -1;
    }

    /// <summary>
    /// The lines standing in the way of a failed line: the line's route looked through every other
    /// line, and the lines holding its cells, the failed line first so it is routed before them;
    /// the failed line goes first in later passes too. Null when no other line stands in its way.
    /// </summary>
    private List<int> Blockers(int failed)
    {
        if (InTrunk(failed) || _forkOf[failed] >= 0 || _bankOf[failed] >= 0) return null;
        var cells = Search(failed, true);
        if (cells is null) return null;
        var front = new List<int> { failed };
        foreach (int c in cells)
        {
            int holder = _owner[c];
            if (holder >= 0 && !front.Contains(holder) && _forkOf[holder] < 0 && _bankOf[holder] < 0) front.Add(holder);
        }
        if (front.Count == 1) return null;
        if (!_first.Contains(failed)) _first.Add(failed);
        return front;
    }

    /// <summary>
    /// Lays a searched trunk: the shared cells from the exit to the parting cell, then, where one
    /// member parts there alone (<paramref name="lone"/>), the run the others share on in heading
    /// <paramref name="aux"/> to their own parting cell <paramref name="fork"/>; then each member's
    /// own leg, leaving its parting cell in its heading and turning at most once onto its arrival.
    /// Every member leaves by the launch side. False when a leg or the run does not lay.
    /// </summary>
    private bool TrunkLaid(int[] members, Side launch, List<int> order, int head,
        (Side S, int Gate, int H, int P)[] lines, int lone, int aux, int fork, long lo, long hi)
    {
        int lead = members[0], part = order[^1];
        var run = new List<int>();
        if (lone >= 0 && !BusWalked(members[lone == 0 ? 1 : 0], part, head, aux, fork, lo, hi, run)) return false;
        Claim(lead, order);
        Claim(lead, [part, .. run]);
        for (int k = 0; k < members.Length; k++)
        {
            _b.Step();
            int e = members[k];
            bool onRun = lone >= 0 && k != lone;
            int at = onRun ? fork : part;
            var own = new List<int>();
            if (!Private(e, lines[k].S, at, onRun ? aux : head, lines[k].P, lines[k].Gate, lines[k].H, lo, hi, own)) return false;
            Claim(e, [at, .. own]);
            _sFrom[e] = launch;
            _sTo[e] = lines[k].S;
            _cells[e] = [.. order, .. onRun ? run : [], .. own];
            _path[e] = PathOf(e, _cells[e]);
        }
        return true;
    }

    /// <summary>
    /// Repairs a fold whose blamed line no attempt routed: each end of the line in turn moves to a
    /// neighbouring cell left free, and the fold is routed again there; the first that routes is
    /// drawn and kept. Everything is put back when none does.
    /// </summary>
    private bool Repair(int blamed, int fold, ref FreeOutcome best)
    {
        var kept = KeptColumns();
        var row = (int[])_row.Clone();
        var banned = new HashSet<(int, int, Side)>(_banned);
        var order = (List<int>[])_joinOrder.Clone();
        try
        {
            foreach (int v in (int[])[_from[blamed], _to[blamed]])
            {
                foreach (var (r, c) in FreeNeighbours(v, row, kept.Item1))
                {
                    if (Short()) return false;
                    Lay(kept, banned, order);
                    Array.Copy(row, _row, _n);
                    _row[v] = r;
                    _col[v] = c;
                    CloseColumns();
                    if (HeldFold() is not null || !RowGutters()) continue;
                    long spent = _b.Spent;
                    var laying = Laying(fold);
                    int round = Attempt();
                    if (round < 0) continue;
                    Observe("repair", _k, fold, -1, round, blamed, null);
                    Routed(laying, round, spent, ref best);
                    kept = KeptColumns();
                    row = (int[])_row.Clone();
                    banned = new HashSet<(int, int, Side)>(_banned);
                    order = (List<int>[])_joinOrder.Clone();
                    return true;
                }
            }
            return false;
        }
        finally
        {
            Lay(kept, banned, order);
            Array.Copy(row, _row, _n);
        }
    }
}
