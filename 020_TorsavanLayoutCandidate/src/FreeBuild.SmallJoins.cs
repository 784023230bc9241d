using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;

namespace Torsavan.Layout.Candidate;

internal sealed partial class FreeBuild
{
    private static readonly long Pitch = Units(Convention.RouteToRoute);
    private static readonly (int Dx, int Dy)[] Steps = [(1, 0), (-1, 0), (0, 1), (0, -1)];
    private static readonly Comparer<int> IntOrder = Comparer<int>.Create((p, q) => p.CompareTo(q));
    private static readonly Comparer<long> LongOrder = Comparer<long>.Create((p, q) => p.CompareTo(q));
    private static readonly int[] RightFirst = [1, 0, 2, 3];
    private static readonly Comparison<(int, int)> BendsFirst =
        (a, b) => a.Item1 != b.Item1 ? b.Item1.CompareTo(a.Item1) : a.Item2.CompareTo(b.Item2);
    private static readonly ConditionalWeakTable<AdaptedRequest, Dictionary<string, MemoFold>> SweepMemo = new();

    /// <summary>
    /// The partition choice for the multiway at <paramref name="e"/>'s source: the trunk's
    /// members at <paramref name="site"/> and every other outbound branch at its own site, or
    /// null when there is no other branch.
    /// </summary>
    private MultiwayPartitionChoice BesideTrunk(
        int e,
        int[] group,
        ImmutableArray<EdgeId> members,
        PhysicalPlace site)
    {
        var b = _from[e];
        var choices = new List<(int Order, MultiwaySiteChoice Site)>
        {
            (SiteOrder(_sFrom[e]), new MultiwaySiteChoice(site, true, members)),
        };
        var branches = new List<MultiwayBranchChoice>();
        foreach (var m in members)
        {
            branches.Add(new MultiwayBranchChoice(m, site));
        }
        for (var d = 0; d < _m; d++)
        {
            if (_from[d] != b || _ret[d] || Array.IndexOf(group, d) >= 0) continue;
            var s = Physical(_sFrom[d]);
            branches.Add(new MultiwayBranchChoice(_req.Edges[d].Id, s));
            choices.Add((
                SiteOrder(_sFrom[d]),
                new MultiwaySiteChoice(s, false, [_req.Edges[d].Id])));
        }
        // Only the trunk's own site means there is no other branch, so there is nothing to
        // partition.
        if (choices.Count == 1) return null;
        // Branches are sorted by ordinal edge id and sites by side order, so the result does not
        // depend on edge index order.
        branches.Sort((x, y) => string.CompareOrdinal(x.Edge.Value, y.Edge.Value));
        choices.Sort((x, y) => x.Order.CompareTo(y.Order));
        var sites = ImmutableArray.CreateBuilder<MultiwaySiteChoice>(choices.Count);
        foreach (var z in choices) sites.Add(z.Site);
        return new MultiwayPartitionChoice(_id[b], branches.ToImmutableArray(), sites.ToImmutable());
    }

    /// <summary>Bottom, right, left, top: the order the splits are counted and tried in.</summary>
    private static int SiteOrder(Side side) => side switch
    {
        Side.Bottom => 0,
        Side.Right => 1,
        Side.Left => 2,
        _ => 3,
    };

    /// <summary>
    /// Records a small join at <c>w</c>: every non-return edge into it, when there are two to
    /// sixteen, none is forked, banked or direct, their fixed entry sides agree, and, unless the
    /// rules allow decision joins, at most one comes from a decision.
    /// </summary>
    private void SmallJoin(int w)
    {
        if (!_rules.SmallJoins || _ring) return;
        var arms = new List<int>();
        Side? wanted = null;
        var decisions = 0;
        for (var d = 0; d < _m; d++)
        {
            _b.Step();
            if (_to[d] != w || _ret[d]) continue;
            // A forked, banked or direct arm rules out the whole join, not just that arm.
            if (_forkOf[d] >= 0 || _bankOf[d] >= 0 || Direct(d)) return;
            if (_authTo[d] is { } s)
            {
                // Arms with fixed entry sides must all agree on one side, else there is no join.
                if (wanted is { } r && r != s) return;
                wanted = s;
            }
            if (_kind[_from[d]] == ShapeKind.Decision) decisions++;
            arms.Add(d);
        }
        // A join needs two to sixteen arms. Decision-sourced arms are capped at one unless the
        // rules allow decision joins.
        if (arms.Count < 2 || arms.Count > 16 || (!_rules.DecisionJoins && decisions > 1)) return;
        _smallJoins.Add(_joins.Count);
        _joins.Add((w, arms));
    }

    /// <summary>Marks the small and wide joins, then starts every small join apart.</summary>
    private void SmallJoinsRead()
    {
        _smallJoin = new bool[_joins.Count];
        foreach (var t in _smallJoins)
        {
            _b.Step();
            _smallJoin[t] = true;
        }
        WideJoinsRead();
        SmallJoinsApart();
    }

    /// <summary>
    /// Parts every small join: its arms leave the join, and a wide one hands them back to the
    /// join before it.
    /// </summary>
    private void SmallJoinsApart()
    {
        foreach (var t in _smallJoins)
        {
            _b.Step();
            _joinParted[t] = true;
            foreach (var e in _joins[t].Arms)
            {
                _b.Step();
                _joinOf[e] = -1;
            }
            if (_wideJoin[t]) WideJoinApart(t);
        }
    }

    /// <summary>
    /// Seats every small join on the side <see cref="SmallJoinSide"/> picks, or parts it; when
    /// any is seated, saves the freed set and the join order for a later give-up.
    /// </summary>
    private void SmallJoinsChosen()
    {
        var f = false;
        _smallFailed = -1;
        foreach (var t in _smallJoins)
        {
            _b.Step();
            var arms = _joins[t].Arms;
            var s = SmallJoinSide(t);
            f |= s.HasValue;
            _joinParted[t] = !s.HasValue;
            foreach (var e in arms)
            {
                _b.Step();
                if (s.HasValue) _sTo[e] = s.Value;
                else _joinOf[e] = -1;
            }
            if (_wideJoin[t]) WideJoinChosen(t, s.HasValue);
        }
        if (!f) return;
        // Snapshots are taken only when some join is seated, so a give-up can restore the state
        // from before routing used those seats.
        _smallFreed = _freed.ToArray();
        _smallOrder = (List<int>[])_joinOrder.Clone();
    }

    /// <summary>
    /// The side <paramref name="t"/>'s arms join on, or null when one of its seats is banned,
    /// no side is free, or joining costs no less than keeping the arms apart.
    /// </summary>
    private Side? SmallJoinSide(int t)
    {
        var (b, arms) = _joins[t];
        foreach (var x in LineSides.FourSides)
        {
            _b.Step();
            // Join seat bans use -1 - t in the edge slot, so they never collide with per-edge
            // bans, which use edge indices of zero or more.
            if (_banned.Contains((b, -1 - t, x))) return null;
        }
        var start = _way[_run[b]].FlowStart;
        var chosen = -1;
        var loose = 0;
        var dist = int.MaxValue;
        Side? seat = null;
        // Step -1 tries the run's flow-start side first, and the loop then skips it among the four
        // sides. Since only a strictly lower cost replaces the seat, the flow start wins ties.
        for (var step = -1; step < 4; step++)
        {
            _b.Step();
            var side = step < 0 ? start : LineSides.FourSides[step];
            if (step >= 0 && side == start) continue;
            if (SmallCollector(t, side) is not { } c || c >= dist) continue;
            // The other-sides mask is costly, so it is built only once some side has a usable
            // collector cost.
            if (chosen < 0) chosen = SmallOtherSides(t, out loose);
            if ((chosen & (1 << (int)side)) != 0) continue;
            seat = side;
            dist = c;
        }
        // Sides still open at the join's cell: four minus the sides other edges pin and minus one
        // per edge left loose. With two sides pinned and one loose edge only one side is free, so
        // a join must fit on it.
        var free = 4 - loose - BitOperations.PopCount((uint)Math.Max(chosen, 0));
        if (seat == null || free < 1) return null;
        if (_wideJoin[t])
        {
            return dist < WideApart(t, chosen) ? seat : null;
        }
        // Keeping arms apart needs one free side per arm, so with fewer free sides than arms the
        // apart cost is treated as unbounded and any workable seat wins.
        var best = free < arms.Count ? int.MaxValue : SmallApart(arms, 0, chosen, false);
        // Entering on the flow-end side is allowed only on a second try, and only when the base
        // cell sits on the flow edge, so the plain try is always made first.
        if (best == int.MaxValue && free >= arms.Count && OnFlowEdge(b, true))
            best = SmallApart(arms, 0, chosen, true);
        // A tie goes to keeping the arms apart: the join is seated only when it costs strictly
        // less.
        return dist < best ? seat : null;
    }

    /// <summary>
    /// The sides of a join's cell that other edges already spend: gutters and reservations,
    /// forks, fixed ends, cross-lane returns and straight neighbours. <paramref name="loose"/>
    /// counts the edges left without a side of their own.
    /// </summary>
    private int SmallOtherSides(int t, out int loose)
    {
        var (b, arms) = _joins[t];
        var c = 0;
        var site = -1;
        loose = 0;
        foreach (var x in LineSides.FourSides)
        {
            _b.Step();
            if (!FacesRowGutter(b, x) && _a.Sizes.LooseTwo?.Reserves(_id[b], x) != true)
                continue;
            c |= 1 << (int)x;
        }
        for (var e = 0; e < _m; e++)
        {
            _b.Step();
            var outb = _from[e] == b;
            // && binds tighter than ||, so this skips edges that neither leave nor enter b, and
            // the join's own arms.
            if (!outb && _to[e] != b || arms.Contains(e)) continue;
            Side? pinned;
            if (outb && _forkOf[e] >= 0)
            {
                // Members of one fork share a single site, so only the first member of each run of
                // a fork is counted.
                if (_forkOf[e] == site) continue;
                site = _forkOf[e];
                pinned = SideSplits ? SideSite(site) : _way[_run[b]].FlowEnd;
            }
            else if ((outb ? _authFrom[e] : _authTo[e]) is { } p)
            {
                pinned = p;
            }
            else if (!outb && CrossLaneReturn(e))
            {
                pinned = Facing(e);
            }
            else
            {
                pinned = SmallStraight(b, e, outb);
            }
            // Each side is counted once. A second edge pinned to a side already spent counts as
            // loose, as does an edge with no pinned side.
            if (pinned is { } k && (c & (1 << (int)k)) == 0)
            {
                c |= 1 << (int)k;
                continue;
            }
            loose++;
        }
        return c;
    }

    /// <summary>
    /// The side an unpinned edge between two cells of one run, on one row or column, ends on at
    /// <paramref name="w"/> when the cells between them are empty.
    /// </summary>
    private Side? SmallStraight(int w, int e, bool isOut)
    {
        var v = isOut ? _to[e] : _from[e];
        // Only cells of one run that share exactly one of row or column can face each other
        // straight. Equal rows and equal columns (the same cell), or a diagonal, give null.
        if (_ret[e] || _run[v] != _run[w] || (_row[v] == _row[w]) == (_col[v] == _col[w])) return null;
        var dr = Math.Sign(_row[v] - _row[w]);
        var dc = Math.Sign(_col[v] - _col[w]);
        if (!SmallCellsEmpty(
            _run[w],
            _row[w],
            _col[w],
            dr,
            dc,
            Math.Abs(_row[v] - _row[w]) + Math.Abs(_col[v] - _col[w]) - 1)) return null;
        return dc > 0 ? Side.Right : dc < 0 ? Side.Left : dr > 0 ? Side.Bottom : Side.Top;
    }

    /// <summary>
    /// Whether <paramref name="count"/> cells from (<paramref name="row"/>, <paramref name="col"/>)
    /// along (<paramref name="dr"/>, <paramref name="dc"/>) are clear: no cell of another run
    /// shares their columns, and no cell of this run stands in them.
    /// </summary>
    private bool SmallCellsEmpty(int run, int row, int col, int dr, int dc, int count)
    {
        if (count <= 0) return true;
        for (var x = 0; x < _n; x++)
        {
            _b.Step();
            var mlo = _col[x];
            var mhi = _col[x] + Span(x) - 1;
            if (dc != 0)
            {
                // Along a row, a cell blocks when its column span overlaps the checked columns and
                // it belongs to another run, or to this run on the same row. Other runs block
                // across every row.
                if (mhi >= Math.Min(col + dc, col + dc * count)
                    && mlo <= Math.Max(col + dc, col + dc * count) && (_run[x] != run || _row[x] == row))
                    return false;
            }
            else if (col >= mlo && col <= mhi)
            {
                var d = (_row[x] - row) * dr;
                // Along a column, a cell of another run in that column always blocks. A cell of
                // this run blocks only when it lies 1 to count steps ahead.
                if (_run[x] != run || d >= 1 && d <= count) return false;
            }
        }
        return true;
    }

    /// <summary>
    /// The cost of seating <paramref name="t"/>'s arms on <paramref name="side"/>'s line: one
    /// for each arm that crosses over to it through empty cells and three for each other one
    /// off the line, or null when an arm cannot reach the seat in order.
    /// </summary>
    private int? SmallCollector(int t, Side side)
    {
        var (b, arms) = _joins[t];
        if (Span(b) > 1) return null;
        var (da, db) = Out(side);
        var line = 0;
        var multi = 0;
        var past = false;
        for (var i = 0; i < arms.Count; i++)
        {
            _b.Step();
            var e = arms[i];
            var v = _from[e];
            if (_run[v] != _run[b] || Span(v) > 1 || !SmallMayEnter(e, side, false)) return null;
            // d is the distance along the seat's outward direction and must be positive. An arm at
            // or behind the base cannot reach that side's line.
            var d = (_col[v] - _col[b]) * da + (_row[v] - _row[b]) * db;
            var across = da != 0 ? _row[v] - _row[b] : _col[v] - _col[b];
            if (d <= 0 || !SmallMayLeave(e, SmallArmSide(side, across))) return null;
            for (var j = 0; j < i; j++)
            {
                _b.Step();
                var c = _from[arms[j]];
                var d2 = (_col[c] - _col[b]) * da + (_row[c] - _row[b]) * db;
                var across2 = da != 0 ? _row[c] - _row[b] : _col[c] - _col[b];
                // Each pair of arms must reach the seat line in a nesting order. Two at one
                // distance would meet. An arm on the line itself must be the farthest. On one side
                // of the line, an arm farther across must be nearer along, else their paths
                // cross.
                if (d2 == d
                    || across == 0 && d < d2
                    || across2 == 0 && d2 < d
                    || across != 0 && Math.Sign(across) == Math.Sign(across2)
                        && Math.Abs(across) != Math.Abs(across2)
                        && (Math.Abs(across) > Math.Abs(across2)) == (d > d2))
                    return null;
            }
            if (across == 0) past = true;
            line = Math.Max(line, d);
        }
        // The base's own line must be clear up to the farthest arm. When an arm sits on that line
        // its cell ends the run, so one cell fewer is checked.
        if (!SmallCellsEmpty(_run[b], _row[b], _col[b], db, da, past ? line - 1 : line)) return null;
        foreach (var e in arms)
        {
            _b.Step();
            var v = _from[e];
            var across = da != 0 ? _row[v] - _row[b] : _col[v] - _col[b];
            // An arm off the line crosses over to it: one when the cells it passes are empty,
            // three when it must route around them.
            if (across != 0)
                multi += SmallCellsEmpty(
                    _run[b],
                    _row[v],
                    _col[v],
                    da != 0 ? -Math.Sign(across) : 0,
                    da != 0 ? 0 : -Math.Sign(across),
                    Math.Abs(across) - 1)
                        ? 1
                        : 3;
        }
        return multi;
    }

    /// <summary>The side an arm leaves its own cell on toward the seat: across from its offset, else facing the seat.</summary>
    private static Side SmallArmSide(Side side, int across) => side switch
    {
        Side.Left or Side.Right => across > 0 ? Side.Top : across < 0 ? Side.Bottom : side == Side.Left ? Side.Right : Side.Left,
        _ => across > 0 ? Side.Left : across < 0 ? Side.Right : side == Side.Top ? Side.Bottom : Side.Top,
    };

    private bool SmallMayEnter(int e, Side side, bool edge)
    {
        var v = _to[e];
        if (_banned.Contains((v, e, side))) return false;
        if (_authTo[e] is { } s) return s == side;
        return side != _way[_run[v]].FlowEnd || edge && OnFlowEdge(v, true);
    }

    private bool SmallMayLeave(int e, Side side)
    {
        var v = _from[e];
        if (_banned.Contains((v, e, side))) return false;
        if (FacesRowGutter(v, side) || _a.Sizes.LooseTwo?.Reserves(_id[v], side) == true) return false;
        if (_authFrom[e] is { } s) return s == side;
        return side != _way[_run[v]].FlowStart;
    }

    /// <summary>
    /// The cheapest entry bends for <paramref name="members"/> from <paramref name="k"/> on,
    /// each entering a side not yet <paramref name="taken"/>, or <see cref="int.MaxValue"/> when
    /// they cannot all be kept apart.
    /// </summary>
    private int SmallApart(List<int> members, int k, int taken, bool edge)
    {
        if (k == members.Count) return 0;
        var e = members[k];
        var best = int.MaxValue;
        foreach (var s in LineSides.FourSides)
        {
            _b.Step();
            if ((taken & (1 << (int)s)) != 0 || !SmallMayEnter(e, s, edge)) continue;
            // Exhaustive search over side assignments, with one distinct side per member. Arms are
            // at most sixteen and sides four, so any join with more than four members returns
            // MaxValue at once.
            var rest = SmallApart(members, k + 1, taken | (1 << (int)s), edge);
            if (rest != int.MaxValue) best = Math.Min(best, rest + SmallEntryBends(e, s));
        }
        return best;
    }

    /// <summary>Bends a member pays for entering <paramref name="side"/>'s seat.</summary>
    private int SmallEntryBends(int e, Side side)
    {
        var v = _from[e];
        var b = _to[e];
        var (da, db) = Out(side);
        var d = (_col[v] - _col[b]) * da + (_row[v] - _row[b]) * db;
        var across = da != 0 ? _row[v] - _row[b] : _col[v] - _col[b];
        // An arm straight in line with the seat enters with no bend when the path is clear, else
        // it pays two for a detour.
        if (d > 0 && across == 0)
            return SmallCellsEmpty(_run[b], _row[b], _col[b], db, da, d - 1) ? 0 : 2;
        // An arm ahead but off the line pays one bend, an arm on the line behind pays three to
        // turn back around, and any other pays two.
        return d > 0 ? 1 : across == 0 ? 3 : 2;
    }

    /// <summary>Whether <paramref name="t"/> is a small join seated on a side other than <paramref name="side"/>.</summary>
    private bool SmallJoinElsewhere(int t, Side side)
        => _smallJoin[t] && _sTo[_joins[t].Arms[0]] != side;

    /// <summary>The side an outbound arm of a seated small join leaves its cell on toward the seat.</summary>
    private Side? SmallArm(int e, bool isOut)
    {
        if (!isOut || _joinOf[e] < 0 || !_smallJoin[_joinOf[e]]) return null;
        var b = _from[e];
        var v = _to[e];
        var side = _sTo[_joins[_joinOf[e]].Arms[0]];
        return SmallArmSide(side, side is Side.Left or Side.Right ? _row[b] - _row[v] : _col[b] - _col[v]);
    }

    /// <summary>Forbids <paramref name="t"/> its current seat; false when already forbidden.</summary>
    private bool SmallJoinGivesUp(int t)
        => _banned.Add((_joins[t].Base, -1 - t, _sTo[_joins[t].Arms[0]]));

    /// <summary>
    /// Bans the seat of the join at <see cref="_smallFailed"/>, else the seat of every join that
    /// is not parted; on any new ban restores the freed set and join order saved when the joins
    /// were chosen. False when nothing new was banned.
    /// </summary>
    private bool SmallJoinGivenUp()
    {
        var given = false;
        if (_smallFailed >= 0)
        {
            given = SmallJoinGivesUp(_smallFailed);
            _smallFailed = -1;
        }
        else foreach (var t in _smallJoins)
        {
            _b.Step();
            // Parted joins hold no seat to ban. A seat already banned adds nothing new.
            if (_joinParted[t] || !SmallJoinGivesUp(t)) continue;
            given = true;
        }
        // Without a new ban a retry would repeat the same outcome, so the caller gets false and
        // the freed set is left alone.
        if (!given) return false;
        _freed.Clear();
        _freed.UnionWith(_smallFreed);
        _joinOrder = (List<int>[])_smallOrder.Clone();
        return true;
    }

    /// <summary>Clears the banned sides, keeping only the small joins' own seat bans.</summary>
    private void GivenUpSidesCleared()
    {
        if (_smallJoins.Count == 0)
        {
            _banned.Clear();
            return;
        }
        var keep = new List<(int, int, Side)>();
        foreach (var t in _smallJoins)
        {
            foreach (var x in LineSides.FourSides)
            {
                _b.Step();
                if (_banned.Contains((_joins[t].Base, -1 - t, x)))
                    keep.Add((_joins[t].Base, -1 - t, x));
            }
        }
        _banned.Clear();
        // Only join seat bans survive. Per-edge bans from this attempt are dropped.
        _banned.UnionWith(keep);
    }

    /// <summary>
    /// Records a refused join: its first arm as the join failure and <paramref name="t"/> as the
    /// small join to give up, each unless already set.
    /// </summary>
    private void SmallJoinRefused(int t)
    {
        // Only the first refusal is recorded. Later ones keep the earliest failing arm and join.
        if (_joinFail < 0) _joinFail = _joins[t].Arms[0];
        if (_smallFailed < 0) _smallFailed = t;
    }

    /// <summary>Marks <paramref name="e"/>'s small join to be given up, unless one already is.</summary>
    private void SmallJoinOutOfOrder(int e)
    {
        if (_joinOf[e] >= 0 && _smallJoin[_joinOf[e]] && _smallFailed < 0)
            _smallFailed = _joinOf[e];
    }

    /// <summary>
    /// The index in <paramref name="points"/> of the arm's gate, or -1 when the room between its
    /// cell and the joint is under the junction gap or, for a labelled edge, under its label.
    /// </summary>
    private int SmallOnLine(
        int e,
        List<int> points,
        long reach,
        long nearer,
        bool along)
    {
        var v = _from[e];
        // Room left after half the source cell's width or height and the nearer offset. A labelled
        // arm also needs space for its label plus the gaps around it.
        var clear = reach - (along ? _w[v] : _h[v]) / 2 - nearer;
        var visit = _dE + (along ? _lw[e] : _lh[e]) + LabelToJunction;
        if (clear < JunctionGap || _lab[e] && clear < visit) return -1;
        return points.IndexOf(Gate(v, _sFrom[e], e));
    }

    /// <summary>
    /// Records a second, wide join at <c>w</c> beside the join added last, unless one of that
    /// join's arms is a return or all of them are forward arms.
    /// </summary>
    private void WideJoin(int w)
    {
        if (!_rules.SmallJoins || _ring) return;
        var newest = _smallJoins.Count;
        foreach (var e in _joins[^1].Arms)
        {
            _b.Step();
            if (_ret[e]) return;
        }
        var arms = _joins[^1].Arms;
        // A wide join is added only when some arm is not a forward arm. When every arm is forward,
        // the earlier join already covers them.
        if (ForwardIn(w) == arms.Count) return;
        SmallJoin(w);
        // SmallJoin may refuse, so the wide mark is added only when it actually recorded a join.
        if (_smallJoins.Count > newest)
            _wideJoins.Add(_joins.Count - 1);
    }

    /// <summary>Which joins are wide.</summary>
    private void WideJoinsRead()
    {
        _wideJoin = new bool[_joins.Count];
        foreach (var t in _wideJoins)
        {
            _b.Step();
            _wideJoin[t] = true;
        }
    }

    /// <summary>Hands the arms of the join before <paramref name="t"/> back to it, together.</summary>
    private void WideJoinApart(int t)
    {
        // Wide joins always follow the join they widen, so t - 1 is that earlier join.
        _joinParted[t - 1] = false;
        foreach (var e in _joins[t - 1].Arms)
        {
            _b.Step();
            _joinOf[e] = t - 1;
        }
    }

    /// <summary>
    /// Follows <paramref name="t"/>'s verdict: when kept, the join before it parts and
    /// <paramref name="t"/> holds the arms; otherwise the join before it takes them back.
    /// </summary>
    private void WideJoinChosen(int t, bool kept)
    {
        if (!kept)
        {
            WideJoinApart(t);
            return;
        }
        _joinParted[t - 1] = true;
        foreach (var e in _joins[t].Arms)
        {
            _b.Step();
            _joinOf[e] = t;
        }
    }

    /// <summary>
    /// Gives the arms of each wide pair to whichever of its two joins is not parted, the later
    /// one first.
    /// </summary>
    private void WideJoinsHold()
    {
        foreach (var t in _wideJoins)
        {
            _b.Step();
            // The later join takes the arms when it is kept. If both are parted, the arms stay
            // with no join.
            var u = !_joinParted[t] ? t : !_joinParted[t - 1] ? t - 1 : -1;
            if (u >= 0) foreach (var e in _joins[u].Arms)
            {
                _b.Step();
                _joinOf[e] = u;
            }
        }
    }

    /// <summary>
    /// The cheapest cost of seating the join before <paramref name="t"/> on a side not yet
    /// <paramref name="taken"/> while <paramref name="t"/>'s own members stay apart, or
    /// <see cref="int.MaxValue"/> when no side works.
    /// </summary>
    private int WideApart(int t, int taken)
    {
        var older = _joins[t - 1].Arms;
        var members = new List<int>();
        foreach (var e in _joins[t].Arms)
        {
            _b.Step();
            if (!older.Contains(e)) members.Add(e);
        }
        var best = int.MaxValue;
        for (var pass = 0; pass < 2 && best == int.MaxValue; pass++)
        {
            if (pass == 1 && !OnFlowEdge(_joins[t].Base, true)) break;
            foreach (var x in LineSides.FourSides)
            {
                _b.Step();
                if ((taken & (1 << (int)x)) != 0) continue;
                if (WideComb(t - 1, x, pass == 1) is not { } c) continue;
                var best_ = SmallApart(members, 0, taken | (1 << (int)x), pass == 1);
                if (best_ != int.MaxValue)
                    best = Math.Min(best, c + best_);
            }
        }
        return best;
    }

    /// <summary>
    /// The cost of seating join <paramref name="j"/>'s arms on <paramref name="side"/>'s line:
    /// its collector cost when it has one, else the arms' entry bends, or null when an arm
    /// cannot enter there.
    /// </summary>
    private int? WideComb(int j, Side side, bool edge)
    {
        var arms = _joins[j].Arms;
        foreach (var e in arms)
        {
            _b.Step();
            if (!SmallMayEnter(e, side, edge)) return null;
        }
        if (SmallCollector(j, side) is { } be) return be;
        var c = 0;
        var nat = false;
        foreach (var e in arms)
        {
            _b.Step();
            var d = SmallEntryBends(e, side);
            nat |= d == 0;
            // Each bent arm pays one more than its bends. One shared unit is dropped when no arm
            // enters straight, so the first bent arm pays only its bends.
            c += d == 0 ? 0 : d + 1;
        }
        return nat || c == 0 ? c : c - 1;
    }

    /// <summary>
    /// The line a single-column cell goes on when its small join's arms all come, unpinned and
    /// from distinct cells, from earlier cells of its lane and run on the same line: one past
    /// the line when nothing in the stack reaches beyond it, else the line itself, shifting the
    /// stack over by one when nothing lies before it.
    /// </summary>
    private int BesideItsLine(int v, int run, int row, int line, int entries, int[] local, int[,] width)
    {
        // Two or fewer entries, stacked lanes, or a multi-column cell keep the line unchanged.
        if (entries <= 2 || !_rules.SmallJoins || _rules.StackedLanes || Span(v) > 1) return line;
        var lane = _laneOf[v];
        var first = _way[run].First;
        var t = -1;
        foreach (var j in _smallJoins)
        {
            _b.Step();
            if (_joins[j].Base == v) t = j;
        }
        if (t < 0 || _joins[t].Arms.Count != entries) return line;
        var arms = _joins[t].Arms;
        var top = row;
        for (var k = 0; k < arms.Count; k++)
        {
            _b.Step();
            var e = arms[k];
            var u = _from[e];
            if (_laneOf[u] != lane || _laneRow[u] < first || _laneRow[u] >= row
                || local[u] != line || Span(u) > 1
                || _authFrom[e].HasValue || _authTo[e].HasValue)
                return line;
            for (var o = 0; o < k; o++)
            {
                _b.Step();
                // Two arms from one cell would stack onto the same line, so the cell keeps its
                // line.
                if (_from[arms[o]] == u) return line;
            }
            top = Math.Min(top, _laneRow[u]);
        }
        var after = true;
        var before = true;
        for (var p = 0; p < _n; p++)
        {
            _b.Step();
            if (_laneOf[p] != lane || _laneRow[p] < first || _laneRow[p] >= row) continue;
            // after fails when any cell in the stack reaches past the line. before fails when any
            // cell lies left of it.
            if (local[p] + Span(p) - 1 > line) after = false;
            if (local[p] < line) before = false;
        }
        for (var q = 0; q < _m && (after || before); q++)
        {
            _b.Step();
            var s = _from[q];
            var d = _to[q];
            var sIn = _laneOf[s] == lane && _laneRow[s] >= top && _laneRow[s] < row;
            var dIn = _laneOf[d] == lane && _laneRow[d] >= top && _laneRow[d] < row;
            // Only edges that cross the stack's boundary matter. Edges that stay inside, or stay
            // outside, are skipped.
            if (sIn == dIn) continue;
            var other = sIn ? d : s;
            bool later;
            // In a mirrored layout, lane order flips which side counts as later.
            if (_laneOf[other] != lane) later = (_laneOf[other] > lane) != _mirror;
            else if (_laneRow[other] < first) later = false;
            else if (_laneRow[other] < first + _way[run].Count) continue;
            else later = true;
            if (later) after = false;
            else before = false;
        }
        if (after) return line + 1;
        if (!before) return line;
        // Nothing lies before the line, so the whole stack shifts over by one and the lane and run
        // widen by a column to make room.
        for (var y = 0; y < _n; y++)
        {
            _b.Step();
            if (_laneOf[y] == lane && _laneRow[y] >= first && _laneRow[y] < row) local[y]++;
        }
        width[lane, run]++;
        return line;
    }
}
