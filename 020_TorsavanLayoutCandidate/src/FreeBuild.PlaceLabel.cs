using System.Collections.Immutable;
using System.Globalization;
using System.Numerics;
using System.Security.Cryptography;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Optimizer;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Candidate;

/// <summary>
/// P9.9 phases 2-5.  Free order shares P9.4.1's topological grid -- lines follow nodes along progress, one gutter per column and row, sources in edge order -- while every other port lands where its model activation line is: the flowing axis is bent to follow, across ports stack on the node, and a port off that axis uses the node size A9.0 scored.
/// </summary>
internal sealed partial class FreeBuild
{
    private double Guess(int e, Side from, Side to)
    {
        var (cf, cft) = FlowSides(_from[e]);
        var (ct, ctt) = FlowSides(_to[e]);
        return EndCost(_from[e], e, true, from, cf, cft) + EndCost(_to[e], e, false, to, ct, ctt);
    }

    private (long bends, long length) Totals()
    {
        long bends = OffFirst();
        long length = 0;
        for (int e = 0; e < _m; e++)
        {
            _b.Step();
            var path = _path[e];
            bends += path.Count - 2;
            for (int k = 0; k + 1 < path.Count; k++)
                length += Math.Abs(path[k + 1].Item1 - path[k].Item1) + Math.Abs(path[k + 1].Item2 - path[k].Item2);
        }
        return (bends, length);
    }

    private long Heuristic(int c, int ei, int ej)
        => Math.Abs(_xs[c / _ny] - _xs[ei]) + Math.Abs(_ys[c % _ny] - _ys[ej]);

    private static List<(long, long)> Merge(List<(long, long)> pts)
    {
        var r = new List<(long, long)>();
        foreach (var p in pts)
        {
            if (r.Count > 0 && r[^1] == p) continue;
            if (r.Count >= 2 && r[^2].Item1 == r[^1].Item1 && r[^1].Item1 == p.Item1 || r.Count >= 2 && r[^2].Item2 == r[^1].Item2 && r[^1].Item2 == p.Item2)
                r[^1] = p;
            else r.Add(p);
        }
        return r;
    }

    // ---------- labels: model order from the jog, nearest free ground, never over the layout ----------

    /// <summary>A natural return turns twice at the corridor head-room instead of hanging the label off the first turn.</summary>
    private bool CorridorReturn(int e)
        => _ret[e] && _lab[e] && _kind[_from[e]] != ShapeKind.Decision && LaneOf(_from[e]) == LaneOf(_to[e]);

    /// <summary>A label where the head-room is: beside the carrier, beyond the mouth's lower-lane end, clear of the source and of every other lane's spine.</summary>
    private bool CorridorLabel(int e)
    {
        var path = _path[e];
        if (path.Count is not (4 or 5)) return false;       // a degenerate loop coincides with the mouth's own cross
        int sigma = _flip ? -1 : 1;
        // The jog must run straight across between its first two turns and step back against the
        // flow direction; sigma turns that test around when the layout is flipped.
        if (aij(path[1]) != aij(path[2]) || sigma * (aii(path[2]) - aii(path[1])) >= 0) return false;
        int s = _from[e];
        long lw = _across ? _lw[e] : _lh[e], lh = (_across ? _lh[e] : _lw[e]) / 2;
        long along = _flip ? _x1[s] + _dE : (_across ? _x0[s] : _y0[s]) - _dE;
        long f = along - sigma * lw;                        // the label's near end, as far along the travel as its length allows
        // A four-point path must clear CorridorEnd from the second turn; any other length needs
        // only the 19456-unit standoff.
        if (sigma * (f - aii(path[2])) < (path.Count == 4 ? CorridorEnd : 19456)) return false;
        long j = aij(path[1]);
        var box = _across ? (Math.Min(f, along), j - lh, Math.Max(f, along), j + lh) : (j - lh, f, j + lh, along);
        if (!LabelFits(e, 1, box)) return false;
        _labelBox[e] = box;
        Reserve(box);
        return true;
    }

    private bool PlaceLabel(int e)
    {
        // A natural return that carries a label inside one lane takes only the corridor placement;
        // if that fails the label is not tried on the path's legs.
        if (CorridorReturn(e)) return CorridorLabel(e);
        if (Direct(e) && _path[e].Count == 2) return DirectLabel(e);
        var path = _path[e];
        for (int i = path.Count - 1, k = 0; k < i; k++)
        {
            var (ax, ay) = path[k];
            var (bx, by) = path[k + 1];
            bool horizontal = ay == by;
            long len = horizontal ? _lw[e] : _lh[e], half = horizontal ? _lh[e] / 2 : _lw[e] / 2;
            long lo = horizontal ? Math.Min(ax, bx) : Math.Min(ay, by);
            long hi = horizontal ? Math.Max(ax, bx) : Math.Max(ay, by);
            int sign = horizontal ? Math.Sign(bx - ax) : Math.Sign(by - ay);
            // A leg end is fixed when it is an interior turn, not a node end; fixed ends keep a
            // 19456-unit standoff so the label stays clear of the bend.
            bool lowFixed = sign > 0 ? k != 0 : k + 1 != i;
            bool highFixed = sign > 0 ? k + 1 != i : k != 0;
            long loAllowed = lo + (lowFixed ? 19456 : 0);
            long hiAllowed = hi - (highFixed ? 19456 : 0);
            if (k + 1 == i)
            {
                // A label on the last leg sits off the node; reserve the port's own zone so the model-order jog still fits beside it.
                if (sign > 0) hiAllowed = Math.Min(hiAllowed, hi - TerminalZone);
                else loAllowed = Math.Max(loAllowed, lo + TerminalZone);
            }
            if (hiAllowed - loAllowed < len) continue;
            long fixedCoordinate = horizontal ? ay : ax;
            // Candidates step in U from the leg's starting end, so the first fit is the one
            // nearest where the leg leaves; a leg shorter than the label is skipped whole.
            for (long offset = 0; offset <= hiAllowed - loAllowed - len; offset += U)
            {
                _b.Step();
                long start = sign > 0 ? loAllowed + offset : hiAllowed - len - offset;
                var box = horizontal
                    ? (start, fixedCoordinate - half, start + len, fixedCoordinate + half)
                    : (fixedCoordinate - half, start, fixedCoordinate + half, start + len);
                if (!LabelFits(e, k, box)) continue;
                _labelBox[e] = box;
                Reserve(box);
                return true;
            }
        }
        return false;
    }

    private bool LabelFits(int e, int carrier, (long x0, long y0, long x1, long y1) box)
    {
        // the whole grown box (node clearance touches its edges) inside the instance, off other nodes, off carriers and the boxes already placed
        if (box.x0 < _ix0 || box.y0 < _iy0 || box.x1 > _ix1 || box.y1 > _iy1) return false;
        if (!InSourceLane(e, box)) return false;
        for (int v = 0; v < _n; v++)
            if (RectRectDistanceSq(box, (_x0[v], _y0[v], _x1[v], _y1[v])) < _dE * _dE) return false;
        for (int b = 0; b < _m; b++)
        {
            // Placed label boxes keep a 4U gap between each other; the edge's own earlier box is
            // ignored so it can be placed again.
            if (b != e && _labelBox[b] is { } g && RectRectDistanceSq(box, g) < (4 * U) * (4 * U)) return false;
            var p = _path[b];
            // A sibling may cross the carrier's own leg, but not run along it: a label over its own edge's line is no free ground.
            if (p != null) for (int k = 0; k + 1 < p.Count; k++) if (b != e || k != carrier)
            {
                // Every other leg, and the sibling legs of this same edge, must stay 19456 units
                // off the box; only the carrier leg itself may touch it.
                if (RectSegDistanceSq(box, p[k], p[k + 1]) < 19456L * 19456L) return false;
                if (b != e && _ret[b] && InCorridor(box, p[k], p[k + 1])) return false;   // the head-room belongs to the jog's two cross legs
            }
        }
        return true;
    }

    private void Reserve((long, long, long, long) box)
    {
        const long Off = 19456;
        var g = (box.Item1 - Off, box.Item2 - Off, box.Item3 + Off, box.Item4 + Off);
        // Free ground for the labels, not only the nodes: _blocked is endpoints-only (segments discount their own nodes), so a global rectangle would gate a clean seam.
        for (int i = 0; i < _nx; i++) for (int j = 0; j < _ny; j++)
        {
            long x = _xs[i], y = _ys[j];
            int v = V(i, j);
            // Grid points owned by a node stay open so that node's own segments can still end
            // there; only free points inside the grown box are blocked.
            if (x > g.Item1 && x < g.Item3 && y > g.Item2 && y < g.Item4 && _owner[v] < 0) _blocked[v] = true;
            // A horizontal step is closed when any part of it overlaps the grown box, not just its
            // endpoints, so a route cannot cross the label.
            if (i + 1 < _nx && y > g.Item2 && y < g.Item4 && _xs[i + 1] > g.Item1 && x < g.Item3) _hFree[v] = false;
            if (j + 1 < _ny && x > g.Item1 && x < g.Item3 && _ys[j + 1] > g.Item2 && y < g.Item4) _vFree[v] = false;
        }
    }

    private static long RectRectDistanceSq((long, long, long, long) a, (long, long, long, long) b)
    {
        // The gap on each axis is zero when the boxes overlap on it, so touching or overlapping
        // boxes give distance zero.
        long dx = Math.Max(0, Math.Max(b.Item1 - a.Item3, a.Item1 - b.Item3));
        long dy = Math.Max(0, Math.Max(b.Item2 - a.Item4, a.Item2 - b.Item4));
        return dx * dx + dy * dy;
    }

    /// <summary>
    /// An axis-aligned segment is treated as its own thin bounding box, which gives the exact
    /// distance for orthogonal legs.
    /// </summary>
    private static long RectSegDistanceSq((long, long, long, long) a, (long x, long y) p, (long x, long y) q)
        => RectRectDistanceSq(a, (Math.Min(p.x, q.x), Math.Min(p.y, q.y), Math.Max(p.x, q.x), Math.Max(p.y, q.y)));

    /// <summary>The ordered repair: each grower gets its turn; when none applies, the gutters around both ends go one more.</summary>
    private bool Grow(int e)
    {
        // The growers are tried in a fixed order and the first that changes anything ends this
        // repair; only when all decline do the end gutters widen.
        if (LaneBusGrows(e)) return true;            // P9.9.8: the side a wide lane limits falls to the other foot, before blame falls anywhere
        if (MeasuredLabelGrows(e)) return true;      // P9.9.9: make the hole the measured label had fit, then measure again
        if (TuckLabelGrows(e)) return true;          // a3.3: tuck the label that missed its own lane's room under the wire it was caught by
        if (_rowsPerLane && _labelsAfter && _rung is not null && _rules.LabelRoom && LabelRoomGrowth(e)) return true;
        if (_ring || SideSplits)
        {
            if (RingGrowsLabel(e)) return true;      // a ring does not retry the mesh's cheap buffer: its hole has no buffer to be missing
        }
        if (StackedLabelGrows(e) is { } stacked) return stacked;
        bool grew = false;
        // Both ends widen their column, right gutter and the row gutters above and below; the
        // result is false only when all eight counters are at their cap.
        foreach (int v in (int[])[_from[e], _to[e]])
        {
            grew |= Add(_tv, _col[v]);
            grew |= Add(_tv, RightGutter(v));
            grew |= Add(_th, Hg(_run[v], _row[v]));
            grew |= Add(_th, Hg(_run[v], _row[v] + 1));
        }
        return grew;
    }

    private bool MeasuredLabelGrows(int e)
    {
        // One repair per label: a second guess at an unfit hole papers over the
        // real failure, and leaves gutter the original never gave back.
        if (!_rules.MeasuredLabelGrowth || !_repair || _ring || _why != "no room for the label"
            || !_labelGrown.Add(e)) return false;
        int v = _from[e];
        // The hole that must grow is the one the measured label had to fit through: the gutter beside a left or right stub, the band between a source's ranks when it is top or bottom.
        var (pad, span, at, extra) = _sFrom[e] switch
        {
            Side.Right => (_padLo, 0, RightGutter(v), _dE + _lw[e] + 19456),
            Side.Left => (_padLo, 1, _col[v], _dE + _lw[e] + 19456),
            Side.Bottom => (_padHi, 0, Hg(_run[v], _row[v] + 1), _dE + _lh[e] + 19456),
            _ => (_padHi, 1, Hg(_run[v], _row[v]), _dE + _lh[e] + 19456),
        };
        // The pad is only raised, never lowered, so a gutter that is already wide enough reports
        // no growth.
        if (pad[span, at] >= extra) return false;
        pad[span, at] = extra;
        return true;
    }

    /// <summary>
    /// Each gutter may grow at most eight times, which bounds the repair loop.
    /// </summary>
    private static bool Add(int[] t, int g) { if (t[g] >= 8) return false; t[g]++; return true; }

    private long FlowExtent()
    {
        long minAxis = long.MaxValue, maxAxis = long.MinValue;
        for (int v = 0; v < _n; v++)
        {
            _b.Step();
            minAxis = Math.Min(minAxis, _x0[v]);
            maxAxis = Math.Max(maxAxis, _x1[v]);
        }
        for (int e = 0; e < _m; e++)
        {
            _b.Step();
            foreach (var (x, y) in _path[e])
            {
                // Each path point widens the extent by three quarters of U on both sides, as room
                // for the line's stroke.
                minAxis = Math.Min(minAxis, x - 3 * U / 4);
                maxAxis = Math.Max(maxAxis, x + 3 * U / 4);
            }
            if (_labelBox[e] is { } box)
            {
                minAxis = Math.Min(minAxis, box.Item1);
                maxAxis = Math.Max(maxAxis, box.Item3);
            }
        }
        // The sum of the extremes is the value a mirror needs: reflecting x to (min+max)−x maps
        // the drawing back onto its own span.
        return minAxis + maxAxis;
    }

    private Materializer.TreeRecord32 JoinRecord(int v, List<int> members)
    {
        var join = _sTo[members[0]];
        var ordered = new List<(long runs, int edge)>();
        foreach (int e in members)
        {
            var path = _path[e];
            // Length of the final leg into the node, measured as the Manhattan distance of its
            // last two points.
            ordered.Add((Math.Abs(path[^1].Item1 - path[^2].Item1) + Math.Abs(path[^1].Item2 - path[^2].Item2), e));
        }
        // Bundle rank: the longest final run owns the mouth, then edge order.
        ordered.Sort((a, b) => a.runs != b.runs ? b.runs.CompareTo(a.runs) : a.edge.CompareTo(b.edge));
        var tree = new TreeChoice(true, _id[v], Physical(join),
            [.. ordered.Select(x => _req.Edges[x.edge].Id)]);
        var outgoing = ImmutableArray.CreateBuilder<(string Id, (float, float) Anchor, EdgeId Edge, string Attach)>(ordered.Count - 1);
        var outgoingSegments = ImmutableArray.CreateBuilder<(string, (float, float), (float, float), int, int)>(ordered.Count - 1);
        // The shared node side is one origin; each later bundle foot starts at
        // its parent.
        var @from = OutlineEnd(v, join, SlidePoint(_path[ordered[0].edge][^1]));
        // Each later bundle member gets a junction at its second-last point; its attach side is
        // the direction from that elbow back to the third-last point.
        for (int k = 0; k + 1 < ordered.Count; k++)
        {
            var later = _path[ordered[k + 1].edge];
            var elbow = SlidePoint(later[^2]);
            var end = SlidePoint(later[^3]);
            string attach = end.Item1 < elbow.Item1 ? "Left"
                : end.Item1 > elbow.Item1 ? "Right"
                : end.Item2 < elbow.Item2 ? "Top" : "Bottom";
            outgoing.Add((tree.Id + "/j" + (k + 1).ToString(CultureInfo.InvariantCulture),
                elbow, _req.Edges[ordered[k + 1].edge].Id, attach));
        }
        for (int k = 0; k + 1 < ordered.Count; k++)
        {
            var a = outgoing[k].Anchor;
            // Segments chain each junction to the next, and the last junction to the shared origin
            // on the node outline.
            var b = k + 2 < ordered.Count ? outgoing[k + 1].Anchor : @from;
            outgoingSegments.Add((tree.Id + "/s" + (k + 1).ToString(CultureInfo.InvariantCulture), a, b, 1, k + 2));
        }
        return new Materializer.TreeRecord32(tree, outgoing.MoveToImmutable(), outgoingSegments.MoveToImmutable());
    }

    // ---------- choice mapping ----------

    private Side Local(Side s) => _across ? s switch
    {
        Side.Top => Side.Left,
        Side.Left => Side.Top,
        Side.Bottom => Side.Right,
        _ => Side.Bottom,
    } : s;
    private Side FlipX(Side s) => _flip ? s switch
    {
        Side.Right => Side.Left,
        Side.Left => Side.Right,
        _ => s,
    } : s;
    /// <summary>
    /// The flip is applied before the axis swap; reversing the order would give the wrong side when
    /// both are on.
    /// </summary>
    private Side Plan(Side s) => Local(FlipX(s));

    private PhysicalPlace Physical(Side s)
    {
        s = Plan(s);
        if (!PlaceMap.ToPhysical(_map, s).TryGetValue(out var place)) throw new Refusal("FreeSideMap", "side " + s + " has no physical place");
        return place;
    }

    private string Direction(FreeRunWay way)
    {
        int sp, sa;
        if (way.Vertical) { sp = way.Sign; sa = 0; } else { sa = way.Sign; sp = 0; }
        if (_flip) sa = -sa;
        var (x0, y0) = _across ? SlideVector(sp, sa) : SlideVector(sa, sp);
        long dx = x0, dy = y0;
        return dx > 0 ? "Right" : dx < 0 ? "Left" : dy > 0 ? "Down" : "Up";
    }

    private (float x, float y) SlidePoint((long, long) p)
    {
        // The mirror is done in layout units before rotation so it stays exact in integers.
        if (_flip) p = (_flipSum - p.Item1, p.Item2);
        var (x, y) = _across ? SlideVector(p.Item2, p.Item1) : SlideVector(p.Item1, p.Item2);
        // Division by U instead of 4096 assumes U is the point unit; SlideBox divides by 4096
        // directly.
        return (x / (float)U, y / (float)U);
    }

    private Box32 SlideBox((long, long, long, long) b)
    {
        if (_flip) b = (_flipSum - b.Item3, b.Item2, _flipSum - b.Item1, b.Item4);
        var (a0, c0) = _across ? SlideVector(b.Item2, b.Item1) : SlideVector(b.Item1, b.Item2);
        var (a1, c1) = _across ? SlideVector(b.Item4, b.Item3) : SlideVector(b.Item3, b.Item4);
        long l = Math.Min(a0, a1), t = Math.Min(c0, c1), r = Math.Max(a0, a1), bo = Math.Max(c0, c1);
        // The post-rotation box.
        return new Box32(l / 4096f, t / 4096f, (r - l) / 4096f, (bo - t) / 4096f);
    }

    private static long Units(Dyadic d)
    {
        // A value must scale by 2^12 to a whole number; for example 1/8 point becomes 512 units,
        // while 1/8192 point is refused.
        if (!d.TryScaleByPowerOfTwo(12, out var u) || u.Exponent < 0)
            throw new Refusal("FreeSizeOffGrid", "the value " + d.ToFractionString() + " is not a whole number of 4096ths of a point");
        // The shift is done on the big-integer mantissa, so the range check after it sees the true
        // value before narrowing.
        var m = u.Mantissa << u.Exponent;
        if (m > long.MaxValue || m < long.MinValue)
            throw new Refusal("FreeSizeOffGrid", "the value " + d.ToFractionString() + " is out of range");
        return (long)m;
    }

    private static string Pt(long units) => (units / 4096.0).ToString(CultureInfo.InvariantCulture);

    // ---------- P9.9: a forward pair that lines up across one gutter routes dead straight ----------

    private static bool Claimed(int[] claim, int v) => claim[v * 4] >= 0 || claim[v * 4 + 1] >= 0 || claim[v * 4 + 2] >= 0 || claim[v * 4 + 3] >= 0;

    private int[] StraightClaims()
    {
        _claims = _rules.StraightClaims && _sweep != 1 && !_claimsOff;
        _claimsBound = false;
        var claim = new int[_n * 4];
        Array.Fill(claim, -1);
        if (!_claims) return claim;
        for (int e = 0; e < _m; e++)
        {
            _b.Step();
            int s = _from[e], d = _to[e];
            // Returns, self-loops, cross-run pairs, edges already in a join, fork or bank, and
            // edges with set ports never claim a straight side.
            if (_ret[e] || s == d || _run[s] != _run[d] || _joinOf[e] >= 0 || _forkOf[e] >= 0 || _bankOf[e] >= 0) continue;
            if (_authFrom[e] is not null || _authTo[e] is not null) continue;
            if (_row[s] == _row[d] && _col[s] != _col[d])
            {
                bool blocked = false;
                // A node of the same run and row strictly between the two columns blocks the
                // straight line.
                for (int v = 0; v < _n && !blocked; v++) { _b.Step(); if (v != s && v != d && _run[v] == _run[s] && _row[v] == _row[s] && _col[v] > Math.Min(_col[s], _col[d]) && _col[v] < Math.Max(_col[s], _col[d])) blocked = true; }
                if (blocked) continue;
                // Side indices are 0 left, 1 right, 2 top, 3 bottom, so side ^ 1 names the facing
                // side on the other node.
                int side = _col[s] < _col[d] ? 1 : 0;
                // The first edge in edge order keeps a side; later edges leave an existing claim
                // alone.
                if (claim[s * 4 + side] < 0) claim[s * 4 + side] = e;
                if (claim[d * 4 + (side ^ 1)] < 0) claim[d * 4 + (side ^ 1)] = e;
            }
            else if (_col[s] == _col[d] && _row[s] != _row[d])
            {
                bool blocked = false;
                for (int v = 0; v < _n && !blocked; v++) { _b.Step(); if (v != s && v != d && _run[v] == _run[s] && _col[v] == _col[s] && _row[v] > Math.Min(_row[s], _row[d]) && _row[v] < Math.Max(_row[s], _row[d])) blocked = true; }
                if (blocked) continue;
                int side = _row[s] < _row[d] ? 3 : 2;
                if (claim[s * 4 + side] < 0) claim[s * 4 + side] = e;
                if (claim[d * 4 + (side ^ 1)] < 0) claim[d * 4 + (side ^ 1)] = e;
            }
        }
        return claim;
    }

    private (float X, float Y) OutlineEnd(int v, Side join, (float, float) at)
    {
        var place = Physical(join);
        if (!OutlinePorts.Inside(_kind[v], place)) return at;
        var box = SlideBox((_x0[v], _y0[v], _x1[v], _y1[v]));
        var hit = OutlinePorts.Port(_kind[v], Dyadic.FromBinary32(box.X), Dyadic.FromBinary32(box.Y),
            Dyadic.FromBinary32(box.Width), Dyadic.FromBinary32(box.Height), place, out var why);
        if (hit is not (var x, var y)) throw new Refusal("FreeOutlinePort", "node " + _id[v].Value + " at its " + place + " place: " + why);
        if (!Exact32(x, out float fx) || !Exact32(y, out float fy))
            throw new Refusal("FreeOutlinePort", "node " + _id[v].Value + " at its " + place + " place: the port is not binary32-exact");
        return (fx, fy);
    }

    private static bool Exact32(Dyadic v, out float f)
    {
        f = (float)Math.ScaleB((double)v.Mantissa, v.Exponent);
        // The round trip back to a dyadic catches any rounding that the float conversion made.
        return float.IsFinite(f) && Dyadic.TryFromBinary32(f, out var back) && back == v;
    }

    // ---------- P9.9.3: deepen only the lanes that needed it ----------

    private bool[] EmptyLanes()
    {
        var empty = new bool[_lanes];
        Array.Fill(empty, true);
        // With no lanes the loop never runs, so an empty array is returned.
        for (int v = 0; v < _n && _lanes > 0; v++) empty[_laneOf[v]] = false;
        return empty;
    }

    // Each lane places its nodes along the flow in its own ranks (row = rank
    // index), so the grid runs as deep as its longest lane and one lane's
    // corridors never cost another lane a row.
    private void RankAlongLanes()
    {
        _rank = LaneRows.Ranks(_n, _from, _to, _ret, _laneOf, _b)
            ?? throw new Refusal("FreeSkeletonCycle", "the forward lines form a cycle that no natural return breaks");
        if (_rules.StackedLanes)
            _rank = LaneRows.Stacked(_n, _from, _to, _ret, _laneOf, _rank, _b);
        _ranks = 0;
        // The grid is as deep as the highest rank plus one; with no nodes _ranks stays 0.
        for (int v = 0; v < _n; v++) _ranks = Math.Max(_ranks, _rank[v] + 1);
        var present = new bool[_lanes, _ranks];
        for (int v = 0; v < _n; v++) present[_laneOf[v], _rank[v]] = true;
        _laneRanks = new List<int>[_lanes];
        for (int l = 0; l < _lanes; l++)
        {
            _laneRanks[l] = [];
            for (int r = 0; r < _ranks; r++) { _b.Step(); if (present[l, r]) _laneRanks[l].Add(r); }
        }
        _laneRow = new int[_n];
        // The lane row is the rank's position among the ranks that lane actually uses, so unused
        // ranks leave no gap.
        for (int v = 0; v < _n; v++) { _b.Step(); _laneRow[v] = _laneRanks[_laneOf[v]].BinarySearch(_rank[v], IntOrder); }
    }

    private int DeepestAlongLanes(List<int>[] order)
    {
        _folds = "";
        _laneDeep = null;
        // The search starts at the deepest lane's rank count and, by the guard, never below 1.
        int fold = 1; for (int l = 0; l < _lanes; l++) fold = Math.Max(fold, _laneRanks[l].Count);
        var deep = new int[_lanes];                 // the fold that opened each lane's own row; 0 = still laying below
        // Every fold from deepest down to 1 is laid out; the last pass at fold 1 leaves the final
        // grid state, and _folds records each size.
        for (; fold >= 1; fold--)
        {
            _b.Step();
            Cut(order, fold);
            InitialGutters();
            _padLo = new long[2, _cols + 1]; _padHi = new long[2, _runs * (_rows + 1)];
            for (int c = 0; c <= _cols; c++) { _padLo[0, c] = _clear; _padLo[1, c] = _clear; }
            for (int g = 0; g < _runs * (_rows + 1); g++) { _padHi[0, g] = _clear; _padHi[1, g] = _clear; }
            Coordinates();
            var over = new bool[_lanes];
            // A lane is over when any of its runs is taller than the instance height.
            for (int r = 0; r < _runs; r++) if (_runH[r] > _iy1 - _iy0) over[_runLane[r]] = true;
            // Each lane keeps the first, deepest fold at which it fit, capped by its own rank
            // count.
            for (int l = 0; l < _lanes; l++) if (deep[l] == 0 && !over[l]) deep[l] = Math.Max(1, Math.Min(fold, _laneRanks[l].Count));
            _folds += " " + fold.ToString(CultureInfo.InvariantCulture) + ":" + Pt(_layoutW) + "x" + Pt(_layoutH);
        }
        // A lane that never fit falls back to depth 1.
        _laneTop = 1; for (int l = 0; l < _lanes; l++) { if (deep[l] == 0) deep[l] = 1; _laneTop = Math.Max(_laneTop, deep[l]); }
        _laneDeep = deep;
        _laneAt = new int[_laneTop + 1][];
        return _laneTop;
    }
}
