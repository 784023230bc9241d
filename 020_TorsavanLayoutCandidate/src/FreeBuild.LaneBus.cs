using System.Globalization;
using Torsavan.Layout.Model;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;
using Torsavan.Layout.Model.Identity;

namespace Torsavan.Layout.Candidate;

internal sealed partial class FreeBuild
{
    // The lane bus: a fork's members run from v down one trunk on v's own column,
    // each drop turning off along its own track in the gutter below v's row to its
    // target's gate, and a target straight below continuing the trunk. Null once
    // laid, else the reason it could not be.
    private string? LaneBusBuild(int t, int v, List<int> members)
    {
        var laneV = _laneOf[v];                          // v's own lane
        var n = members.Count;
        var arrow = n.ToString(CultureInfo.InvariantCulture);
        // The gutter below v's row.
        var g = Hg(_run[v], _row[v] + 1);
        var tx = _cx[v];
        var vi = Array.BinarySearch(_xs, tx);
        // The trunk must sit on an existing grid column; a negative BinarySearch result means it
        // does not.
        if (vi < 0) return "its trunk has no track (lane bus of " + arrow + ")";
        var drops = new List<(long Abs, int E)>();
        int cont = -1;                                   // the one that continues, straight
        foreach (var m in members)
        {
            _b.Step();
            var cut = _to[m];
            var d = _cx[cut] - tx;
            if (d == 0)
            {
                if (cont >= 0) return "two targets lie under the trunk (lane bus of " + arrow + ")";
                cont = m;
            }
            else
            {
                if (Math.Abs(d) < JunctionGap)
                    return "the target of " + _req.Edges[m].Id.Value + " lies " + Pt(Math.Abs(d))
                        + " across from the trunk, nearer than 19 (lane bus of " + arrow + ")";
                drops.Add((Math.Abs(d), m));
            }
        }
        // Charges the budget for the sort, n·⌈log2 n⌉ with at least 1. For example, 5 drops cost
        // 5·3 = 15.
        _b.Charge((long)drops.Count * Math.Max(1, (int)Math.Ceiling(Math.Log2(Math.Max(2, drops.Count)))));
        // Farthest drops come first and ties go to the lower edge index, so the stack order is
        // deterministic. The spacing check below depends on this descending order.
        drops.Sort((a, b2) => a.Abs != b2.Abs ? b2.Abs.CompareTo(a.Abs) : a.E.CompareTo(b2.E));
        foreach (var sgn in new[] { -1, 1 })
        {
            long prev = -1;
            foreach (var (abs, e) in drops)
                if (Math.Sign(_cx[_to[e]] - tx) == sgn)
                {
                    // Each side is checked on its own. Since offsets fall along the sorted list,
                    // prev minus abs is the gap between neighbouring drops, for example 40 and 25
                    // give 15, which fails a gap of 19.
                    if (prev >= 0 && prev - abs < JunctionGap)
                        return "two drops lie nearer than 19 (lane bus of " + arrow + ")";
                    prev = abs;
                }
        }
        // Order along the gutter: the drops, farthest first, then the
        // continuing member.
        var stack = new List<int>(n);

        foreach (var (_, m) in drops) stack.Add(m);
        if (cont >= 0) stack.Add(cont);
        _forkOrder[t] = stack;
        // The gutter's first track: below the owner's row band and its pad.
        var sy1 = _rowTop[Rr(_run[v], _row[v])] + _rowH[Rr(_run[v], _row[v])] + _padHi[0, Hg(_run[v], _row[v] + 1)];
        // v's own gate below it, on the trunk's column
        int cs = Gate(v, Side.Bottom, -1);
        if (cs < 0 || cs / _ny != vi) return "its trunk has no gate (lane bus of " + arrow + ")";
        // Each drop's column and the track of its target's gate.
        var k = cont >= 0 ? n - 1 : n;
        var yr = new long[k];
        var nr = new int[k];
        var col = new int[k];
        var end = new int[k];
        for (var a = 0; a < k; a++)
        {
            var cut = _to[stack[a]];
            col[a] = Array.BinarySearch(_xs, _cx[cut]);
            var hg2 = Gate(cut, Side.Top, stack[a]);
            if (col[a] < 0 || hg2 < 0 || hg2 / _ny != col[a])
                return "the drop into " + _id[cut].Value + " has no track (lane bus of " + arrow + ")";
            end[a] = hg2 % _ny;
        }
        string? free = null;
        bool Free(int c) => !_blocked[c] && _owner[c] < 0;
        bool RowFree(int a2, int ai)
        {
            var ss = Math.Sign(col[a2] - vi);
            for (int x = vi; x != col[a2]; x += ss)
            { _b.Step(); if (!Free(V(x + ss, ai)) || !_hFree[V(Math.Min(x, x + ss), ai)]) { free ??= "(" + Pt(_xs[x + ss]) + ", " + Pt(_ys[ai]) + ")"; return false; } }
            for (int yy = ai; yy < end[a2]; yy++)
            { _b.Step(); if (!Free(V(col[a2], yy + 1)) || !_vFree[V(col[a2], yy)]) { free ??= "(" + Pt(_xs[col[a2]]) + ", " + Pt(_ys[yy + 1]) + ")"; return false; } }
            return true;
        }
        var cellSeen = new HashSet<int>();
        var cells = new List<int>();
        var stepSeen = new HashSet<(int, int)>();
        var steps = new List<(int, int)>();

        void Walk(int i0, int j0, int i1, int j1)
        {
            var si = Math.Sign(i1 - i0); var sj = Math.Sign(j1 - j0);
            int a = i0, bb = j0; { _b.Step(); if (cellSeen.Add(V(a, bb))) cells.Add(V(a, bb)); }
            while (a != i1 || bb != j1)
            {
                _b.Step(); int c0 = V(a, bb);
                a += si; bb += sj;
                int d0 = V(a, bb);
                if (stepSeen.Add((Math.Min(c0, d0), Math.Max(c0, d0)))) steps.Add((Math.Min(c0, d0), Math.Max(c0, d0)));
                if (cellSeen.Add(d0)) cells.Add(d0);
            }
        }

        // Each drop takes the next free gutter track at or below its stop: the
        // first one below v's baseline, each next one a bus row gap below the last.
        var r = 0; long stop = 0, last = 0, prevLab = 0;
        for (var a = 0; a < k; a++)
        {
            _b.Step();
            var lab = _lab[stack[a]] ? _lh[stack[a]] : 0L;
            stop = a == 0
                       ? Math.Max(_y1[v] + _dE + lab / 2, _ys[cs % _ny])
                       : last + BusRowGap(prevLab, lab);
            bool done = false;
            // The track index r is shared across drops and advances past each track taken, so no
            // two drops can claim the same gutter track and each lies below the last.
            for (; r < _th[g]; r++)
            {
                var yq = sy1 + r * Pitch;
                if (yq < stop) continue;
                var ai = Array.BinarySearch(_ys, yq);
                // A track must lie at or below the trunk's gate and strictly above the target's
                // gate, otherwise the stem would run upward or have no length.
                if (ai < 0 || ai < cs % _ny || ai >= end[a]) continue;
                if (!RowFree(a, ai)) continue;
                yr[a] = yq; nr[a] = ai; done = true; r++; break;
            }
            if (!done)
            {
                // The rows the rest would need, a bus row gap between drops.
                var mid2 = stop; var pl2 = lab;
                for (int q = a + 1; q < k; q++) { var lq = _lab[stack[q]] ? _lh[stack[q]] : 0L; mid2 += BusRowGap(pl2, lq); pl2 = lq; }
                // The ceiling of the span in pitches, plus one for the first track. For example, a
                // span of 50 with a pitch of 20 gives 3 + 1 = 4 tracks.
                var need = (int)((mid2 - sy1 + Pitch - 1) / Pitch) + 1;
                // Leaves the growth request that LaneBusGrows reads. The false flag marks it as a
                // gutter's horizontal tracks.
                _treeNeed = (false, g, need, members[0]);
                return "the gutter after " + _id[v].Value + "'s row holds " + _th[g] + " track(s) and no free row for junction "
                       + (a + 1) + " of " + arrow + (free == null ? "" : ", the first closed at " + free)
                       + "; its rows need " + need + " (lane bus, G_out)";
            }
            prevLab = lab; last = yr[a];
        }

        // The lists that RowFree probing may have touched are dropped, so only the final chosen
        // path is collected by Walk below.
        cells = new List<int>(); steps = new List<(int, int)>();
        cellSeen = []; stepSeen = [];
        // Where the trunk ends: the last drop's track, or the continuing
        // member's gate.
        var last0 = k > 0 ? nr[k - 1] : cs % _ny;
        if (cont >= 0)
        {
            var cutC = Gate(_to[cont], Side.Top, cont);
            // The continuing member must enter on the trunk's own column, below the deepest drop's
            // track, or the trunk would fold back on itself.
            if (cutC < 0 || cutC / _ny != vi || cutC % _ny <= last0)
                return "the continuing member " + _req.Edges[cont].Id.Value + " has no track (lane bus of " + arrow + ")";
            last0 = cutC % _ny;
        }
        Walk(vi, cs % _ny, vi, last0);
        for (int a2x = 0; a2x < stack.Count; a2x++)
        {
            int a3 = stack[a2x];
            var cut = _to[a3];
            if (a3 == cont)
            { _forkPath[a3] = Merge([Port(v, Side.Bottom), Port(cut, Side.Top)]); continue; }
            Walk(vi, nr[a2x], col[a2x], nr[a2x]);            // the mid-row piece
            Walk(col[a2x], nr[a2x], col[a2x], end[a2x]);      // the anchor stem
            _forkPath[a3] = Merge([Port(v, Side.Bottom), (tx, yr[a2x]), (_cx[cut], yr[a2x]), Port(cut, Side.Top)]);
        }
        // Every cell is checked before any cell is written, so a failing bus leaves the ownership
        // grid untouched.
        foreach (var ci in cells) { _b.Step(); if (_blocked[ci] || _owner[ci] >= 0) return "a point of it at (" + Pt(_xs[ci / _ny]) + ", " + Pt(_ys[ci % _ny]) + ") is taken, " + (_blocked[ci] ? "blocked" : "held by " + _req.Edges[_owner[ci]].Id.Value) + " (lane bus of " + arrow + ")"; }
        foreach (var (s0, s1) in steps) { _b.Step(); var ok = s0 % _ny == s1 % _ny ? _hFree[s0] : _vFree[s0]; if (!ok) return "a stretch of it at (" + Pt(_xs[s0 / _ny]) + ", " + Pt(_ys[s0 % _ny]) + ") is closed (lane bus of " + arrow + ")"; }
        // Each labelled member's box: a drop's centred on its own track between
        // the trunk and its target, inside its lane's borders; the continuing
        // member's from DropLabel.
        var labSeen = new List<((long X0, long Y0, long X1, long Y1), int E)>();
        for (int a5 = 0; a5 < stack.Count; a5++)
        {
            _b.Step();
            var e2 = stack[a5];
            var cut = _to[e2];
            if (!_lab[e2]) continue;
            (long X0, long Y0, long X1, long Y1) box;
            if (e2 == cont)
            {
                var ctn = DropLabel(e2, k > 0 ? yr[k - 1] : _y1[v]);
                if (ctn is null)
                    return "the continuing member " + _req.Edges[e2].Id.Value + "'s own stretch holds no label (lane bus of " + arrow + ")";
                box = ctn.Value;
            }
            else
            {
                var sgn = Math.Sign(_cx[cut] - tx);
                var lane = _laneOf[cut] == laneV; // the target shares v's lane
                // A label lies between the junction and the target on the drop's side, kept 76
                // units away from the target and from the lane border. The factor of 256 matches
                // the scale of the other coordinates here.
                var vmin = sgn > 0 ? tx + LabelToJunction : Math.Max(_cx[cut] + 76 * 256, _border[laneV] + 76 * 256);
                var vmax = sgn > 0 ? Math.Min(_cx[cut] - 76 * 256, _border[laneV + 1] - 76 * 256) : tx - LabelToJunction;
                if (vmax - vmin < _lw[e2])
                {
                    var need = _lw[e2] - (vmax - vmin);
                    // Picks the lane border on the side the drop runs toward. At the outer lane
                    // there is none, and -1 blocks any growth request.
                    var no = sgn > 0 ? laneV + 1 < _lanes ? _laneLo[laneV + 1] : -1 : laneV > 0 ? _laneLo[laneV] : -1;
                    // Growth is asked for only when the target lies in another lane. The true flag
                    // makes LaneBusGrows add vertical tracks.
                    if (!lane && no > 0) _treeNeed = (true, no, (int)((need + Pitch - 1) / Pitch), members[0]);
                    return "the label of " + _req.Edges[e2].Id.Value + " finds " + Pt(Math.Max(0, vmax - vmin))
                        + " of the " + Pt(_lw[e2]) + " it needs on its own stretch in lane " + _req.Lanes[laneV].Id.Value
                        + ", " + Pt(need) + " short (lane bus of " + arrow + ", W_out)";
                }
                // The label box is built from halves of the stretch and of the width. An odd sum
                // or width would put its edges off the grid, so such a label is refused rather
                // than rounded.
                if ((vmin + vmax) % 2 != 0 || _lw[e2] % 2 != 0)
                    return "the label of " + _req.Edges[e2].Id.Value + " has no exact centre on its own stretch (lane bus of " + arrow + ")";
                var mid = (vmin + vmax) / 2;
                box = (mid - _lw[e2] / 2, yr[a5] - _lh[e2] / 2, mid + _lw[e2] / 2, yr[a5] + _lh[e2] / 2);
            }
            // A pitch clear of every other member's path, bar pieces that run
            // along the trunk itself.
            for (int c4 = 0; c4 < stack.Count; c4++)
            if (c4 != a5)
            {
                var path = _forkPath[stack[c4]];
                if (path is null) continue;
                for (int s3 = 0; s3 + 1 < path.Count; s3++) { _b.Step();
                    var p0 = path[s3]; var p1 = path[s3 + 1];
                    // Segments lying wholly on the trunk column are skipped, since every drop
                    // shares the trunk.
                    if (p0.X != tx || p1.X != tx)
                        if (RectSegDistanceSq(box, p0, p1) < (Pitch * Pitch))
                        return "the label of " + _req.Edges[e2].Id.Value + " comes nearer than a pitch to " + _req.Edges[stack[c4]].Id.Value
                               + " (lane bus of " + arrow + ")";
                }
            }
            if (!LabelFitsAlone(e2, box))
                return "the label of " + _req.Edges[e2].Id.Value + " finds no room on its own stretch (lane bus of " + arrow + ")";
            labSeen.Add((box, a5));
        }
        // Written only once every label has passed.
        foreach (var (tb, a6) in labSeen) _labelBox[stack[a6]] = tb;
        // A gate of -2 marks these cells as held by the bus rather than by a gate. All cells are
        // owned by the first member.
        foreach (var ci in cells) { _owner[ci] = members[0]; _gate[ci] = -2; }
        foreach (var (st, en) in steps) Occupy(st, en);
        foreach (var (tb, _) in labSeen) Reserve(tb);
        // Records how deep the last, lowest drop reaches below the gutter's first track; this runs
        // only when there is at least one drop.
        if (k > 0) Reaches(g, yr[k - 1] - sy1); // the deepest drop's reach into the gutter
        return null;
    }

    // Grows what the lane bus of t asked for: a gutter's horizontal tracks, or
    // a run's vertical tracks; true if it grew.
    private bool LaneBusGrows(int t)
    {
        if (_laneBusNeed is not { } need) return false;
        var (tr, nd, w, by) = need;
        if (by != t) return false;
        _laneBusNeed = null;
        // A gutter only grows, never shrinks. If it already has w tracks, nothing changes and the
        // call returns false.
        if (!tr) { if (_th[nd] >= w) return false; _th[nd] = w; return true; }
        // A run gains tracks in pairs, 2 * w, one per side. Either branch clears the request so it
        // is not applied twice.
        _tv[nd] += 2 * w; return true;
    }

    // The fork feeding every member of w's bank, if that fork is a lane trunk
    // in w's run two rows above w; else -1.
    private int EvenTree(int w, List<int> members)
    {
        int f = -1;
        // All members must be fed by one and the same fork. A member fed by none, or a second
        // fork, gives -1.
        foreach (var m in members) { _b.Step(); var g = _feedOf[_from[m]]; if (g < 0 || f >= 0 && g != f) return -1; f = g; }
        if (f < 0) return -1;
        var (u, mem) = _forks[f];
        if (!LaneTrunkOf(u, mem) || _run[w] != _run[u] || _row[w] != _row[u] + 2) return -1;
        return f;
    }

    private IEnumerable<long> EvenLines()
    {
        // Each tree-gutter track of a bank's trunk, mirrored about the centre of
        // the row below it, where it falls within the next gutter's tracks.
        if (_rules.LaneBus && _lanes != 0)
        {
            if (_rules.LastResort == LaneTrunkLastResort.UnevenColumn) yield break;
            foreach (var (w, members) in _banks) { int t = EvenTree(w, members); if (t >= 0) {
                var (u, _) = _forks[t];
                int r = _run[u], rw = _row[u];
                int grB = Hg(r, rw + 1), g = Hg(r, rw + 2);
                var cl = _rowTop[Rr(r, rw + 1)] + _rowH[Rr(r, rw + 1)] / 2;
                var below = _rowTop[Rr(r, rw + 1)] + _rowH[Rr(r, rw + 1)];
                var last = below + _padHi[0, g] + (Math.Max(1, _th[g]) - 1) * Pitch;
                for (int p = 0; p < _th[grB]; p++) { _b.Step(); var lu = _rowTop[Rr(r, rw)] + _rowH[Rr(r, rw)] + _padHi[0, grB] + p * Pitch;
                    // Mirror about the row's centre line, lv = 2cl - lu. For example, cl = 100 and
                    // lu = 80 give lv = 120.
                    var lv = 2 * cl - lu;
                    // Only lines strictly below the row and no deeper than the next gutter's last
                    // track are yielded.
                    if (lv > below && lv <= last) yield return lv; } } }
        }
    }

    // Whether every member is labelled, all with the same text.
    private bool OneLabel(List<int> members)
    {
        var src = _rules.LabelSource;
        if (src is null) return false;
        AdmittedText? say = null;
        foreach (var m in members)
        {
            _b.Step();
            if (!_lab[m] || !src.Request.Edges.TryGetValue(_req.Edges[m].Id, out var re) || re.Label is not { } t) return false;
            if (say is null) say = t;
            else if (!Equals(say, t)) return false;
        }
        return true;
    }

    // Whether w's bank hangs off a lane tree that crosses lanes.
    private bool LanedBank(int w)
    {
        if (!_rules.LaneBus || _lanes == 0) return false;
        _b.Step();
        if (_bankTree[w] < 0) return false;
        var (u, f) = _forks[_bankTree[w]];
        return CrossLaneTree(u, f);
    }

    // Each laned bank's feed: which lane tree it sits on, per node, traced up
    // from the targets by direction alone. A member fed from no tree, from a
    // second tree, or with an authored side rules the bank out; a bank needs
    // two members fed.
    private void LaneFeeds()
    {
        if (!_rules.LaneBus || _lanes == 0) return;
        _feedOf = new int[_n]; Array.Fill(_feedOf, -1);
        // The first fork found for a target wins, and later ones are ignored.
        for (int e = 0; e < _m; e++) { _b.Step(); if (_forkOf[e] >= 0 && _feedOf[_to[e]] < 0) _feedOf[_to[e]] = _forkOf[e]; }
        _bankTree = new int[_n]; Array.Fill(_bankTree, -1);
        var fed = new int[_n]; var bad = new bool[_n];
        for (int e = 0; e < _m; e++) { _b.Step(); int w = _to[e]; if (_ret[e] || bad[w]) continue;
            int u = _feedOf[_from[e]];
            // Once a node is marked bad it stays excluded for the rest of the loop.
            if (u < 0 || fed[w] > 0 && u != _bankTree[w] || _authFrom[e] is not null || _authTo[e] is not null) { bad[w] = true; _bankTree[w] = -1; continue; }
            _bankTree[w] = u; fed[w]++; }
        // A bank needs at least two fed members. Nodes with fewer are cleared.
        for (int w = 0; w < _n; w++) { _b.Step(); if (fed[w] < 2) _bankTree[w] = -1; }
    }

    // The edges into w, return edges aside.
    private List<int> LanedMembers(int w)
    {
        var members = new List<int>();
        for (int e = 0; e < _m; e++) { _b.Step(); if (_to[e] == w && !_ret[e]) members.Add(e); }
        return members;
    }

    // A lane bus whose members all carry the same label.
    private bool TrunkShaped(int v, List<int> members) => LaneBusOf(v, members) && OneLabel(members);

    /// <summary>
    /// LaneTrunkOf excludes the lane-bus last resort, so a fork is treated as a lane trunk or as a
    /// lane-bus last resort, never both.
    /// </summary>
    private bool LaneTrunkOf(int v, List<int> members) =>
        _rules.LastResort != LaneTrunkLastResort.LaneBus && TrunkShaped(v, members);

    // The last resort that applies to fork t, or null.
    private string? LastResortOf(int t, int v, List<int> members)
    {
        if (_rules.LastResort == LaneTrunkLastResort.LaneBus && TrunkShaped(v, members)) return "lane-bus";
        // The bounds check lets _unevenOf be shorter than the fork count. Forks past its end have
        // no uneven-column resort.
        if (_rules.LastResort == LaneTrunkLastResort.UnevenColumn && t < _unevenOf.Length && _unevenOf[t]) return "uneven-column";
        return null;
    }
}
