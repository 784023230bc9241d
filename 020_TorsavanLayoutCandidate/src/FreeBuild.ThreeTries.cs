using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;

namespace Torsavan.Layout.Candidate;

internal sealed partial class FreeBuild
{
    // The three ends meet at a common site and leave it in three different headings:
    //   first, all three ends meet at one cell clear of the port;
    //   then one end runs on past the junction gap and the other two part from it there.
    // Every choice is offered with its cost and indices as the comparator's key.
    private void ThreeTries(List<(long C, int S, int P1, int P2, int P3, int A0, int Hd0, int M1, int M2, int M3, int FM, int FH, int FY)> tries,
        int[] members, int si, List<(Side S, int B, int H, long[] Best, List<int> Take)>[] ends, long[] dist,
        (long X, long Y) port, int back, long reach, long laneLo, long laneHi)
    {
        // every site where all three ends meet, leaving each in a different heading class: stepping off
        // the cheapest turn into its own reach, turning only where it stands clear of the meeting site
        for (int i = 0; i < ends[0].Count; i++)
            for (int k = 0; k < ends[1].Count; k++)
                for (int l = 0; l < ends[2].Count; l++)
                {
                    var r = new[] { ends[0][i], ends[1][k], ends[2][l] };
                    if (r.Any(x => x.H == back)) continue;
                    foreach (int e in r[0].Take)
                    {
                        _b.Step();
                        if (Math.Abs(_xs[e / _ny] - port.X) + Math.Abs(_ys[e % _ny] - port.Y) < reach) continue;
                        for (int h = 0; h < 4; h++)
                        {
                            // dist holds the cost to reach cell e arriving in heading h;
                            // long.MaxValue marks an unreached state, so it is skipped before any
                            // sum can overflow.
                            long at = dist[e * 4 + h];
                            if (at == long.MaxValue) continue;
                            for (int a = 0; a < 4; a++)
                            {
                                // h ^ 1 is treated as the reverse of h, so no end may leave the
                                // site straight back along the arrival. Each end's Best must also
                                // be reachable in its own slot.
                                if (a == (h ^ 1) || r[0].Best[e * 4 + a] == long.MaxValue || !TurnStep(e, a, h)) continue;
                                for (int b = 0; b < 4; b++)
                                {
                                    if (b == a || b == (h ^ 1) || r[1].Best[e * 4 + b] == long.MaxValue || !TurnStep(e, b, h)) continue;
                                    for (int c = 0; c < 4; c++)
                                    {
                                        if (c == a || c == b || c == (h ^ 1) || r[2].Best[e * 4 + c] == long.MaxValue || !TurnStep(e, c, h)) continue;
                                        int[] ht = { a, b, c };
                                        int turns = 0;
                                        // Each end pays one bend for turning off the arrival
                                        // heading h at the site and one more when its leaving
                                        // heading differs from the heading it must arrive in at
                                        // its own end. With all three turning on both counts, that
                                        // is 6 bends.
                                        for (int j = 0; j < 3; j++) turns += (ht[j] == h ? 0 : 1) + (ht[j] == r[j].H ? 0 : 1);
                                        long g = at + r[0].Best[e * 4 + a] + r[1].Best[e * 4 + b] + r[2].Best[e * 4 + c] + turns * BendCost;
                                        // The three -1 fields mark a plain three-way meeting with
                                        // no folded run, so TryOrder ranks these ahead of
                                        // run-based candidates of equal cost and indices.
                                        Offer(tries, (g, si, i, k, l, e, h, a, b, c, -1, -1, -1));
                                    }
                                }
                            }
                        }
                    }
                }

        // a site already carrying steps already taken, the other ends meeting in distinct slots (a branch
        // tree or a bus, in their order) and leaving the heading slots too
        var sites = new List<(int V, long Y)>();
        for (int s = 0; s < 3; s++)
        {
            // t and u are the two ends other than s, in ascending order: s=0 gives 1,2; s=1 gives
            // 0,2; s=2 gives 0,1.
            int t = s == 0 ? 1 : 0, u = s == 2 ? 1 : 2;
            for (int j = 0; j < ends[s].Count; j++)
            {
                var e = ends[s][j];
                if (e.H == back) continue;
                foreach (int cell in e.Take)
                {
                    _b.Step();
                    if (Math.Abs(_xs[cell / _ny] - port.X) + Math.Abs(_ys[cell % _ny] - port.Y) < reach) continue;
                    // a site either leaves the branches one heading each, or it folds the shortest of them
                    // into a run whose every cell past the junction gap is offered
                    for (int dy = 0; dy < 4; dy++)
                    {
                        long hy = dist[cell * 4 + dy];
                        if (hy == long.MaxValue) continue;
                        for (int a = 0; a < 4; a++)
                        {
                            if (a == (dy ^ 1) || !TurnStep(cell, a, dy)) continue;
                            sites.Clear();

                            var step = Steps[a];
                            int x = cell / _ny, y = cell % _ny;
                            int edX = dy;
                            long runLength = 0;
                            // The run is walked under the rules of members[t], the end that will
                            // part from it. It stops at the first step that Open refuses.
                            while (Open(members[t], x, y, a, edX, laneLo, laneHi, false, -1, -1, _noAvoid, out _))
                            {
                                _b.Step();
                                int nx = x + step.Dx, ny = y + step.Dy;
                                if (!_rules.LinesAgainstFlow && AgainstFlow((_xs[x], _ys[y]), (_xs[nx], _ys[ny]))) break;
                                runLength += Math.Abs(_xs[nx] - _xs[x]) + Math.Abs(_ys[ny] - _ys[y]);
                                (x, y, edX) = (nx, ny, a);
                                // Only cells at least JunctionGap along the run become branch
                                // sites, so a split never lands inside the gap.
                                if (runLength < JunctionGap) continue;
                                sites.Add((V(x, y), runLength));
                            }
                            if (sites.Count == 0) continue;
                            for (int a2 = 0; a2 < 4; a2++)
                            {
                                if (a2 == a || a2 == (dy ^ 1) || e.Best[cell * 4 + a2] == long.MaxValue || !TurnStep(cell, a2, dy)) continue;
                                for (int j3 = 0; j3 < ends[t].Count; j3++)
                                {
                                    var e2 = ends[t][j3];
                                    if (e2.H == back) continue;
                                    for (int k = 0; k < ends[u].Count; k++)
                                    {
                                        var e3 = ends[u][k];
                                        if (e3.H == back) continue;
                                        int[] r = new int[3];
                                        (r[s], r[t], r[u]) = (j, j3, k);
                                        foreach (var (v, runLength2) in sites)
                                        {
                                            for (int a3 = 0; a3 < 4; a3++)
                                            {
                                                if (a3 == (a ^ 1) || e2.Best[v * 4 + a3] == long.MaxValue || !TurnStep(v, a3, a)) continue;
                                                for (int b2 = 0; b2 < 4; b2++)
                                                {
                                                    if (b2 == a3 || b2 == (a ^ 1) || e3.Best[v * 4 + b2] == long.MaxValue || !TurnStep(v, b2, a)) continue;
                                                    // Seven possible bends are counted. End s pays for
                                                    // its turn at cell and at its own end. The run pays
                                                    // for its turn off dy. At v, each of the other two
                                                    // ends pays for turning off the run heading a and
                                                    // for differing from its own end heading.
                                                    int turns = (a2 == dy ? 0 : 1) + (a == dy ? 0 : 1) + (a2 == e.H ? 0 : 1) + (a3 == a ? 0 : 1) + (b2 == a ? 0 : 1) + (a3 == e2.H ? 0 : 1) + (b2 == e3.H ? 0 : 1);
                                                    // runLength2 is the length of the folded run up to
                                                    // site v. It is charged once, because both parting
                                                    // ends share it.
                                                    long g = hy + e.Best[cell * 4 + a2] + runLength2 + e2.Best[v * 4 + a3] + e3.Best[v * 4 + b2] + turns * BendCost;
                                                    int[] rr = new int[3];
                                                    (rr[s], rr[t], rr[u]) = (a2, a3, b2);
                                                    // FM, FH and FY record the end that folded, the run
                                                    // heading and the site cell, so the run can be
                                                    // rebuilt from the try.
                                                    Offer(tries, (g, si, r[0], r[1], r[2], cell, dy, rr[0], rr[1], rr[2], s, a, v));
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
    }

    // every member of the three-end candidate space is ordered by this same comparator: the cost first,
    // then every index in turn as a tiebreak
    private static int TryOrder((long C, int S, int P1, int P2, int P3, int A0, int Hd0, int M1, int M2, int M3, int FM, int FH, int FY) p,
        (long C, int S, int P1, int P2, int P3, int A0, int Hd0, int M1, int M2, int M3, int FM, int FH, int FY) q)
        => p.C != q.C ? p.C.CompareTo(q.C)
         : p.S != q.S ? p.S.CompareTo(q.S)
         : p.P1 != q.P1 ? p.P1.CompareTo(q.P1)
         : p.P2 != q.P2 ? p.P2.CompareTo(q.P2)
         : p.P3 != q.P3 ? p.P3.CompareTo(q.P3)
         : p.A0 != q.A0 ? p.A0.CompareTo(q.A0)
         : p.Hd0 != q.Hd0 ? p.Hd0.CompareTo(q.Hd0)
         : p.M1 != q.M1 ? p.M1.CompareTo(q.M1)
         : p.M2 != q.M2 ? p.M2.CompareTo(q.M2)
         : p.M3 != q.M3 ? p.M3.CompareTo(q.M3)
         : p.FM != q.FM ? p.FM.CompareTo(q.FM)
         : p.FH != q.FH ? p.FH.CompareTo(q.FH)
         : p.FY.CompareTo(q.FY);

    // Keep the best 16 routes in the comparator order.
    private static void Offer(List<(long C, int S, int P1, int P2, int P3, int A0, int Hd0, int M1, int M2, int M3, int FM, int FH, int FY)> tries,
        (long C, int S, int P1, int P2, int P3, int A0, int Hd0, int M1, int M2, int M3, int FM, int FH, int FY) t)
    {
        int i = tries.Count;
        while (i > 0 && TryOrder(t, tries[i - 1]) < 0) i--;
        // An insertion point at 16 or beyond means the candidate is worse than every kept route,
        // so it is dropped before the list grows.
        if (i >= 16) return;
        tries.Insert(i, t);
        // At most one extra entry exists here, so trimming index 16 holds the size at 16.
        if (tries.Count > 16) tries.RemoveAt(16);
    }

    // a turn onto heading k is allowed only where its first step stays on the grid and is at least 8192 long
    private bool TurnStep(int c, int k, int h)
    {
        // Going straight on needs no first step, and stacked lanes lift the minimum-length rule
        // entirely.
        if (k == h || _rules.StackedLanes) return true;
        var (dx, dy) = Steps[k];
        int x = c / _ny, y = c % _ny;
        int nx = x + dx, ny = y + dy;
        // The first step must stay on the grid and measure at least 8192. For example,
        // neighbouring columns 4096 apart refuse the turn.
        return nx >= 0 && ny >= 0 && nx < _nx && ny < _ny && Math.Abs(_xs[nx] - _xs[x]) + Math.Abs(_ys[ny] - _ys[y]) >= 8192;
    }

    // a stub is closed when every grid cell strictly between its end and its port is blocked
    private bool StubClosed(int end, (long X, long Y) port)
    {
        int ex = end / _ny, ey = end % _ny;
        // A stub sharing its port's column is vertical, so only the cells in that column are
        // tested. Otherwise the stub is treated as horizontal along the end's row.
        if (_xs[ex] == port.X)
        {
            for (int j = 0; j < _ny; j++)
                if (_ys[j] > Math.Min(port.Y, _ys[ey]) && _ys[j] < Math.Max(port.Y, _ys[ey]) && !_blocked[V(ex, j)]) return false;
        }
        else
        {
            for (int i = 0; i < _nx; i++)
                if (_xs[i] > Math.Min(port.X, _xs[ex]) && _xs[i] < Math.Max(port.X, _xs[ex]) && !_blocked[V(i, ey)]) return false;
        }
        return true;
    }

    // where edge e arrives on a given side — one argument for the gates, with the model never touched
    private int ArrivalGate(int e, Side side)
    {
        // _sTo[e] is swapped only for the length of the Gate call and then restored, so the caller
        // sees no change.
        var save = _sTo[e]; _sTo[e] = side;
        int g = Gate(_to[e], side, e);
        _sTo[e] = save;
        return g;
    }

    // a branch walked to the trunk's endpoint under the trunk's own rules, the branch kept to one heading
    // so no pipe turns back on itself
    private bool BusWalked(int e, int c, int hIn, int k, int to, long laneLo, long laneHi, List<int> cells)
    {
        var (dx, dy) = Steps[k];
        int x = c / _ny, y = c % _ny;
        int edIn = hIn;
        while (V(x, y) != to)
        {
            _b.Step();
            if (!Open(e, x, y, k, edIn, laneLo, laneHi, false, -1, -1, _noAvoid, out _)) return false;
            int nx = x + dx, ny = y + dy;
            if (!_rules.LinesAgainstFlow && AgainstFlow((_xs[x], _ys[y]), (_xs[nx], _ys[ny]))) return false;
            (x, y, edIn) = (nx, ny, k);
            cells.Add(V(x, y));
        }
        return true;
    }

    // the lowest cost from the start cell and heading to every cell and heading, bends charged; the
    // returned parent table rebuilds the route
    private (long[] Best, int[] Parent) TrunkReach(int a, int start, int heading, long laneLo, long laneHi)
    {
        long size = (long)_nx * _ny * 4;
        var best = new long[size]; Array.Fill(best, long.MaxValue);
        var parent = new int[size];
        var queue = new PriorityQueue<int, long>();
        int s = start * 4 + heading;
        best[s] = 0; parent[s] = -1; queue.Enqueue(s, 0);
        while (queue.TryDequeue(out int at, out long d))
        {
            _b.Step();
            long length = best[at];
            // The queue keeps stale entries instead of updating them. One whose priority exceeds
            // the settled cost is an outdated copy and is skipped.
            if (d > length) continue;
            int c = at / 4, h = at % 4, x = c / _ny, y = c % _ny;
            for (int k = 0; k < 4; k++)
            {
                // never step straight back against the incoming heading h
                if (k == (h ^ 1) || !Open(a, x, y, k, h, laneLo, laneHi, false, -1, -1, _noAvoid, out _)) continue;
                var step = Steps[k];
                int nx = x + step.Dx, ny = y + step.Dy;
                if (!_rules.LinesAgainstFlow && AgainstFlow((_xs[x], _ys[y]), (_xs[nx], _ys[ny]))) continue;
                // A change of heading adds BendCost on top of the step length. Costs only grow
                // along a route, which is what lets the first settled dequeue be final.
                long nd = length + Math.Abs(_xs[nx] - _xs[x]) + Math.Abs(_ys[ny] - _ys[y]) + (k == h ? 0 : BendCost);
                int t = V(nx, ny) * 4 + k;
                // Only a strictly lower cost replaces an entry, so the first parent found is kept
                // on ties.
                if (nd >= best[t]) continue;
                best[t] = nd; parent[t] = at;
                queue.Enqueue(t, nd);
            }
        }
        return (best, parent);
    }

    // the cells from which edge e reaches its end cell arriving in heading hEnd: the straight run back
    // from the end, and from each of its cells a straight run perpendicular to it; per cell and heading
    // the shortest length to the end, and the cells in the order they were first reached
    private (long[] Best, List<int> Take) Approaches(int e, Side to, int end, int hEnd, long laneLo, long laneHi)
    {
        long n = _nx * _ny * 4;
        var best = new long[n]; Array.Fill(best, long.MaxValue);
        var starts = new List<int>();
        void Reached(int u, int w, long length)
        {
            // A cell enters starts the first time any of its four headings is reached. The list
            // therefore holds each cell once, in order of discovery.
            if (best[u * 4] == long.MaxValue && best[u * 4 + 1] == long.MaxValue && best[u * 4 + 2] == long.MaxValue && best[u * 4 + 3] == long.MaxValue) starts.Add(u);
            best[u * 4 + w] = Math.Min(best[u * 4 + w], length);
        }
        int tx = end / _ny, ty = end % _ny;
        if (!MoveAllowed(e, (_xs[tx], _ys[ty]), Port(_to[e], to))) return (best, starts);
        var (dx, dy) = Steps[hEnd];
        int x = tx, y = ty;
        while (true)
        {
            _b.Step();
            long tail = Math.Abs(_xs[tx] - _xs[x]) + Math.Abs(_ys[ty] - _ys[y]);
            for (int k = 0; k < 4; k++)
            {
                // side runs only perpendicular to the end heading
                if (k >> 1 == hEnd >> 1 || (x != tx || y != ty) && !Open(e, x, y, hEnd, k, laneLo, laneHi, false, ty, hEnd, _noAvoid, out _)) continue;
                var step = Steps[k];
                int cx = x - step.Dx, cy = y - step.Dy;
                while (cx >= 0 && cy >= 0 && cx < _nx && cy < _ny)
                {
                    _b.Step();
                    if (!Open(e, cx, cy, k, k, laneLo, laneHi, false, ty, hEnd, _noAvoid, out _)) break;
                    Reached(V(cx, cy), k, tail + Math.Abs(_xs[x] - _xs[cx]) + Math.Abs(_ys[y] - _ys[cy]));
                    cx -= step.Dx; cy -= step.Dy;
                }
            }
            int px = x - dx, py = y - dy;
            // The straight run back stops at the grid edge or the first cell Open refuses.
            if (px < 0 || py < 0 || px >= _nx || py >= _ny || !Open(e, px, py, hEnd, hEnd, laneLo, laneHi, false, ty, hEnd, _noAvoid, out _)) break;
            (x, y) = (px, py);
            Reached(V(x, y), hEnd, Math.Abs(_xs[tx] - _xs[x]) + Math.Abs(_ys[ty] - _ys[y]));
        }
        return (best, starts);
    }

    // The exclusive target end of a private spine: from cell c it either runs straight on to the end when
    // k is the end heading, or turns exactly once onto the end heading. Every cell it takes must be open,
    // and the end must be allowed for the port.
    private bool Private(int e, Side to, int c, int hIn, int k, int end, int hEnd, long laneLo, long laneHi, List<int> cells)
    {
        int tx = c / _ny, ty = c % _ny;
        int px = end / _ny, py = end % _ny;
        var (dx, dy) = Steps[k];
        int cx = px, cy = py;
        if (k == hEnd)
        {
            // Running straight requires c to share the end's row or column and the end to lie
            // ahead in direction k.
            if (dx != 0 ? ty != py || Math.Sign(px - tx) != dx : tx != px || Math.Sign(py - ty) != dy) return false;
        }
        else
        {
            // A turn onto the end heading's own axis would be a reversal, so it is refused.
            if (k >> 1 == hEnd >> 1) return false;
            (cx, cy) = dx == 0 ? (tx, py) : (px, ty);
            var (ddx, ddy) = Steps[hEnd];
            // The corner must lie strictly ahead of c along k. The end must not lie behind the
            // corner along hEnd, and it may coincide with it.
            if ((cx - tx) * dx + (cy - ty) * dy <= 0 || (px - cx) * ddx + (py - cy) * ddy < 0) return false;
        }
        int x = tx, y = ty, edIn = hIn;
        foreach (var (phase, ex, ey) in new[] { (k, cx, cy), (hEnd, px, py) })
        {
            while (x != ex || y != ey)
            {
                _b.Step();
                if (!Open(e, x, y, phase, edIn, laneLo, laneHi, false, py, hEnd, _noAvoid, out _)) return false;
                var next = Steps[phase];
                (x, y, edIn) = (x + next.Dx, y + next.Dy, phase);
                cells.Add(V(x, y));
            }
        }
        return MoveAllowed(e, (_xs[px], _ys[py]), Port(_to[e], to));
    }

    private bool Against(List<(long X, long Y)> p)
    {
        for (int i = 0; i + 1 < p.Count; i++) if (AgainstFlow(p[i], p[i + 1])) return true;
        return false;
    }

    // the label of edge e on the segment of its route that leaves the split: past a lead of 19456 from the
    // split and short of the segment's far end (the terminal zone where the segment ends the route), the
    // label is centred on the free stretch and reserved once it fits
    private bool TrunkLabel(int e, (long X, long Y) split)
    {
        if (!_lab[e]) return true;
        _why = "no room for the label after the split of its trunk";
        var p = _path[e];
        int at = 0;
        while (at + 1 < p.Count && (!Between(split, p[at], p[at + 1]) || split == p[at + 1])) at++;
        if (at + 1 >= p.Count) return false;
        var c = p[at + 1];
        bool terminal = at + 2 == p.Count;
        // On the last segment, a port placed inside the target outline leaves no room, so the
        // label is refused.
        if (terminal && OutlinePorts.Inside(_kind[_to[e]], Physical(_sTo[e]))) return false;
        bool horizontal = split.Y == c.Y;
        long run = Math.Abs(c.X - split.X) + Math.Abs(c.Y - split.Y);
        long along = horizontal ? _lw[e] : _lh[e];
        long across = (horizontal ? _lh[e] : _lw[e]) / 2;
        long lead = 19456;
        // For example, with run 60000 on a middle segment, span is 60000 - 19456 = 40544. The free
        // stretch is then 21088, which must cover along, and the centre lies (19456 + 40544) / 2 =
        // 30000 from the split.
        long span = run - (terminal ? TerminalZone : 19456);
        // An odd lead + span would put the centre off an integer coordinate, so it is refused. The
        // label's near edge must also stay LabelToJunction clear of the split.
        if (span - lead < along || (lead + span) % 2 != 0 || (lead + span) / 2 - along / 2 < LabelToJunction) return false;

        // the label box centred on the free stretch of the run; it must fit before it is reserved
        long sign = horizontal ? Math.Sign(c.X - split.X) : Math.Sign(c.Y - split.Y);
        long mid = (horizontal ? split.X : split.Y) + sign * ((lead + span) / 2);
        long fixd = horizontal ? split.Y : split.X;
        var box = horizontal
            ? (mid - along / 2, fixd - across, mid + along / 2, fixd + across)
            : (fixd - across, mid - along / 2, fixd + across, mid + along / 2);
        // The box is reserved only after LabelFits accepts it, so a refused label claims no space.
        if (!LabelFits(e, at, box)) return false;
        _labelBox[e] = box;
        Reserve(box);
        return true;
    }

    private int[] TreeOrder(int[] g)
    {
        // the member outside the pair that shares the longest run goes first, the pair after it
        long a = SharedInk(_path[g[0]], _path[g[1]]);
        long b = SharedInk(_path[g[0]], _path[g[2]]);
        long cshared = SharedInk(_path[g[1]], _path[g[2]]);
        // Only a strictly longest a moves g[2] first. A strictly longest b moves g[1] first. Ties,
        // or a longest g[1]–g[2] share, keep the given order.
        if (a <= b || a <= cshared) return b > a && b > cshared ? new[] { g[1], g[0], g[2] } : new[] { g[0], g[1], g[2] };
        return new[] { g[2], g[0], g[1] };
    }

    private static long SharedInk(List<(long X, long Y)> p, List<(long X, long Y)> q)
    {
        // Shared ink is counted only between routes that start at the same point. It is measured
        // from there until their directions first part.
        if (p.Count == 0 || q.Count == 0 || p[0] != q[0]) return 0;
        int i = 0, j = 0;
        var (x, y) = p[0];
        long length = 0;
        while (i + 1 < p.Count && j + 1 < q.Count)
        {
            // Zero-length steps, where a route's next point is the current point, are skipped so
            // that they do not end the walk.
            if (p[i + 1] == (x, y)) { i++; continue; }
            if (q[j + 1] == (x, y)) { j++; continue; }
            var dp = (Math.Sign(p[i + 1].X - x), Math.Sign(p[i + 1].Y - y));
            var dq = (Math.Sign(q[j + 1].X - x), Math.Sign(q[j + 1].Y - y));
            if (dp != dq) break;
            // The walk advances by the shorter of the two current segments, so both routes stay on
            // one point together.
            long step = Math.Min(Math.Abs(p[i + 1].X - x) + Math.Abs(p[i + 1].Y - y), Math.Abs(q[j + 1].X - x) + Math.Abs(q[j + 1].Y - y));
            x += dp.Item1 * step; y += dp.Item2 * step; length += step;
        }
        return length;
    }

    private static bool Between((long X, long Y) q, (long X, long Y) a, (long X, long Y) b)
        => a.X != b.X ? q.Y == a.Y && q.X >= Math.Min(a.X, b.X) && q.X <= Math.Max(a.X, b.X)
                      : q.X == a.X && q.Y >= Math.Min(a.Y, b.Y) && q.Y <= Math.Max(a.Y, b.Y);

    private void TrunkRecords(ImmutableArray<DrawnRoute32> routes, ImmutableArray<Materializer.TreeRecord32>.Builder trees, ImmutableArray<MultiwayPartitionChoice>.Builder partitions)
    {
        for (int i = 0; i < _m; i++)
            if (_trunkFollow[i] >= 0)
            {
                _b.Step();
                var site = Physical(_sFrom[i]);
                int[] g = Members(i);
                // Ordinal sorting keeps member ids in a stable order that does not depend on
                // culture.
                var ids = g.Select(x => _req.Edges[x].Id).OrderBy(x => x.Value, StringComparer.Ordinal).ToImmutableArray();
                var order = g.Length == 3
                    ? TreeOrder(g).Select(x => _req.Edges[x].Id).ToArray().ToImmutableArray()
                    : ids;
                // A site whose plan side is Bottom is recorded as a bus; every other site is recorded as a
                // spine.
                var c = new TreeChoice(false, _id[_from[i]], site, order) { Multiway = true, Topology = Plan(_sFrom[i]) == Side.Bottom ? "bus" : "spine" };
                trees.Add(Materializer.FreeMultiwayRecord(c, routes, _b));

                // the beside-trunk partition where there is one; otherwise every member branches at the site itself
                partitions.Add(BesideTrunk(i, g, ids, site) ?? new MultiwayPartitionChoice(_id[_from[i]], ImmutableCollectionsMarshal.AsImmutableArray(ids.Select(x => new MultiwayBranchChoice(x, site)).ToArray()), new[] { new MultiwaySiteChoice(site, true, ids) }.ToImmutableArray()));
            }
    }
}
