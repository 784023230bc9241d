using System;
using System.Collections.Generic;
using System.Linq;

namespace Torsavan.Layout.Candidate;

internal sealed partial class FreeBuild
{
    // The label on a direct run, centred on the part of the run short of the
    // terminal zone; it fails when that part is odd in length, too short for the
    // label, or the box does not fit.
    private bool DirectLabel(int e)
    {
        (var l, var b) = (_path[e][0], _path[e][1]);
        bool across   = l.Y == b.Y;
        // The label's long side lies along the run and its thickness across it, so a vertical run
        // swaps the width and height.
        long run      = across ? _lw[e] : _lh[e], thick = across ? _lh[e] / 2 : _lw[e] / 2;
        long len      = across ? Math.Abs(b.X - l.X) : Math.Abs(b.Y - l.Y);
        // The run short of the terminal zone must halve evenly, and its half must leave at least
        // _dE beyond half the label's run; e.g. len 40, TerminalZone 10 gives 30, which is even,
        // so its half 15 must be no less than run / 2 + _dE.
        if ((len - TerminalZone) % 2 != 0 || (len - TerminalZone) / 2 - run / 2 < _dE)
        {
            return false;
        }

        long dir = across ? Math.Sign(b.X - l.X) : Math.Sign(b.Y - l.Y);
        // The label centre lies half of (len - TerminalZone) from the start toward the end; with
        // the start at x 100, len 40, TerminalZone 10 and the run heading left, that is 100 - 15 =
        // 85.
        long c   = (across ? l.X : l.Y) + dir * ((len - TerminalZone) / 2);
        long r   = across ? l.Y : l.X;
        (long,long,long,long) box = across
            ? (c - run / 2, r - thick, c + run / 2, r + thick)
            : (r - thick, c - run / 2, r + thick, c + run / 2);
        if (!LabelFits(e, 0, box))
        {
            return false;
        }

        // The box is stored and reserved only after it fits, so a failed label leaves no
        // reservation behind.
        _labelBox[e] = box;
        Reserve(box);
        return true;
    }


    // An exit's partition choice: a branch per outgoing edge in id order, the
    // direct edge at its own side; then that side as a site of its own, and the
    // shared site carrying the tree.
    private MultiwayPartitionChoice SidePartition(int v, Torsavan.Layout.Model.Frames.PhysicalPlace site,
        System.Collections.Immutable.ImmutableArray<Torsavan.Layout.Model.Identity.EdgeId> tree)
    {
        var ids = new List<Torsavan.Layout.Model.Identity.EdgeId>();
        Torsavan.Layout.Model.Frames.PhysicalPlace? at = null; Torsavan.Layout.Model.Identity.EdgeId? connected = null;
        for (int e = 0; e < _m; e++)
        {
            // Return edges take no branch in the partition.
            if (_from[e] != v || _ret[e])
            {
                continue;
            }

            ids.Add(_req.Edges[e].Id);
            if (Direct(e))
            {
                at = Physical(_sFrom[e]); connected = _req.Edges[e].Id;
            }
        }
        // Ordinal sorting keeps the branch order independent of culture and of edge index order.
        ids.Sort((a, b) => string.CompareOrdinal(a.Value, b.Value));

        var b1 = System.Collections.Immutable.ImmutableArray.CreateBuilder<MultiwayBranchChoice>(ids.Count);
        foreach (var x in ids)
        {
            // Only the direct edge is placed at its own side; every other branch goes to the
            // shared site.
            b1.Add(new MultiwayBranchChoice(x, x.Equals(connected) ? at!.Value : site));
        }

        var sites = System.Collections.Immutable.ImmutableArray.CreateBuilder<MultiwaySiteChoice>(2);
        // The direct side becomes a separate, non-shared site only when some exit edge is direct.
        if (connected is not null && at is not null)
        {
            var c = connected;
            sites.Add(new MultiwaySiteChoice(at.Value, false, [c]));
        }

        sites.Add(new MultiwaySiteChoice(site, true, tree));
        return new MultiwayPartitionChoice(_id[v], b1.ToImmutable(), sites.ToImmutable());
    }


    // Every cross-lane return whose slot at its target another edge already
    // claims is released into the pool.
    private void ReturnsYield(int[] claim)
    {
        if (!_rules.ReturnYield || !_claims)
        {
            return;
        }

        for (int e = 0; e < _m; e++)
        {
            _b.Step();
            if (!CrossLaneReturn(e))
            {
                continue;
            }

            // The claim table holds four slots per node; which of the first two a return reads
            // depends on whether it faces, and -1 there means unclaimed.
            int holder = claim[_to[e] * 4 + (Facing(e) != 0 ? 1 : 0)];
            // A return that holds its own slot stays put; only one displaced by another edge is
            // freed.
            if (holder >= 0 && holder != e)
            {
                _freed.Add(e);
            }
        }
    }

    // The better of the best trunk pass and the outcome in hand, when the budget
    // still covers it, compared like any candidate's.
    private FreeOutcome WithTrunk(FreeOutcome best)
    {
        var drawn = _trunkBest;
        if (drawn is not null)
        {
            // A trunk outcome that needs more than the remaining budget is not taken, and the
            // shortfall is recorded instead.
            if (_b.Units - _b.Spent < Reserve(drawn))
            {
                _short = true;
            }
            else if (!OverLengthCap(drawn, best))
            {
                Keep(ref best, drawn);
            }
        }

        // The room cap applies whether or not the trunk was kept.
        return WithinRoomCap(best);
    }

    // --- reserved trunks

    // Whether an edge already belongs to a trunk.
    private bool InTrunk(int e) => _trunkLead.Length != 0 && (_trunkLead[e] >= 0 || _trunkFollow[e] >= 0);

    private void TrunksClear()
    {
        if (_trunkLead.Length != _m)
        {
            // The arrays are reallocated only when the edge count changes; otherwise they are
            // reused and only reset.
            _trunkLead = new int[_m]; _trunkFollow = new int[_m];
            _trunkFrom = new Torsavan.Layout.Model.Frames.Side[_m]; _trunkTo = new Torsavan.Layout.Model.Frames.Side[_m];
        }

        // -1 marks an edge as neither following a lead nor being led by one.
        Array.Fill(_trunkLead, -1);
        Array.Fill(_trunkFollow, -1);
    }

    // The number of declared trunks: leads with a follower.
    private int TrunkCount()
    {
        int n = 0;
        for (int e = 0; e < _m; e++)
        {
            // Only a lead records a first follower, so each trunk counts once however many members
            // it has.
            if (_trunkFollow[e] >= 0)
            {
                n++;
            }
        }

        return n;
    }

    // A trunk's lead opens it and its followers join, in declaration order.
    private int[] Members(int lead)
    {
        var m = new List<int>(1) { lead };
        for (int e = 0; e < _m; e++)
        {
            // Followers are found by scanning in edge index order, which is the order they were
            // declared.
            if (_trunkLead[e] == lead)
            {
                m.Add(e);
            }
        }

        return m.ToArray();
    }

    // The exits of a decision that may share a trunk: two, or three when the
    // rules allow, each to a distinct target.
    private int[] TrunkGroup(int e)
    {
        int v = _from[e];
        // Only decision exits that go with the flow, or any exit when lines against the flow are
        // allowed, may share a trunk.
        if (!_rules.SharedTrunks || _ret[e] || _kind[v] != ShapeKind.Decision
            || !(_rules.LinesAgainstFlow || _way[_run[v]].WithFlow))
        {
            return null;
        }

        var g = new List<int>();
        var seen = new HashSet<int>();
        for (int e2 = 0; e2 < _m; e2++)
        {
            if (_from[e2] == v && !_ret[e2])
            {
                // Two exits to the same target cannot share a trunk, so the whole group is
                // refused.
                if (!seen.Add(_to[e2]))
                {
                    return null;
                }

                g.Add(e2);
            }
        }

        if (g.Count is < 2 or > 3 || g.Count == 3 && !_rules.ThreeMemberTrunks)
        {
            return null;
        }

        foreach (int m in g)
        {
            // Declared sides, forks, banks and joins settle their own routes.
            if (_authFrom[m] is not null || _authTo[m] is not null
                || _forkOf[m] >= 0 || _bankOf[m] >= 0 || _joinOf[m] >= 0)
            {
                return null;
            }

            // Every target shares the exit's lane.
            if (_lanes > 0 && (_laneOf[_to[m]] != _laneOf[v]))
            {
                return null;
            }
        }

        return g.ToArray();
    }

    // Declares a trunk: every member's sides are kept for undoing, and each
    // follower leaves by its lead's side.
    private void TrunkDeclare(int[] members, int lead)
    {
        foreach (int e in members)
        {
            _trunkFrom[e] = _sFrom[e];
            _trunkTo[e] = _sTo[e];
            if (e != lead)
            {
                _trunkLead[e] = lead;
                // The first follower is the one recorded on the lead, which is what TrunkCount
                // counts.
                if (_trunkFollow[lead] < 0)
                {
                    _trunkFollow[lead] = e;
                }

                // Only the leaving side is shared; each follower keeps its own arrival side.
                _sFrom[e] = _sFrom[lead];
            }
        }
    }

    // Declares a trunk for the unrouted edge's trial group when no member rides
    // one yet; its lead is the group's first member other than the edge.
    private bool TrunkDeclared(int e)
    {
        int[] g;
        if (e != _unrouted || InTrunk(e) || (g = TrialGroup(e)) is null || g.Any(InTrunk))
        {
            return false;
        }

        // The lead is the first member unless that is the edge itself, in which case the second
        // member is used.
        TrunkDeclare(g, g[0] != e ? g[0] : g[1]);
        StraightOn(g);
        return true;
    }


    // Rolls back a declared trunk: every member gets its own sides back and
    // leaves it.
    private void TrunkUndone(int follow)
    {
        int lead = _trunkLead[follow];
        foreach (int e in Members(lead))
        {
            _sFrom[e] = _trunkFrom[e]; _sTo[e] = _trunkTo[e]; _trunkLead[e] = -1;
        }

        _trunkFollow[lead] = -1;
    }

    // One pass with a trunk declared for the unrouted edge, on build state that is
    // restored afterwards; its outcome becomes the drawn trunk and its cost is
    // counted as trunk work.
    private void TrunkTrial(int e, int round)
    {
        if (!_rules.SharedTrunks || _rules.HoldTrunkTrials || !_trunkTrials || _trunkDrawn is not null)
        {
            return;
        }

        // Every field the pass may replace is captured here, and the arrays are copied where the
        // pass mutates them in place, so the finally block can restore the build exactly.
        var backupB = (_xs, _ys, _nx, _ny, _blocked, _owner, _gate,
            _hFree, _vFree, _hUsed, _vUsed, _nearX, _nearY);
        var backupW = (_spineAt, _joinFail,
            (List<int>[])_joinAssigned.Clone(), _labelBox, _labelFail, _forkPath, _forkOrder,
            _forkFail, _forkWhy, _bankPath, _bankOrder, _laneBusNeed, _treeReach);
        var backupS = (_path, _cells, _why, _unrouted);
        var backupEnds = ((Torsavan.Layout.Model.Frames.Side[])_sFrom.Clone(), (Torsavan.Layout.Model.Frames.Side[])_sTo.Clone());
        int[] backupFirst = _first.ToArray();
        int[] backupFreed = _freed.ToArray();
        if (_rules.StraightOnTrunks)
        {
            // TrialKeep runs before the trunk is declared so that TrialBack can later undo the
            // straight-on changes along with the trunk.
            TrialKeep();
        }

        // If no trunk is declared, nothing has changed yet, so returning here needs no restore.
        if (!TrunkDeclared(e))
        {
            return;
        }

        long spent0 = _b.Spent;
        FreeOutcome outcome = null;
        try
        {
            _keepStubs = _rules.TrialStubs;
            try
            {
                Grid();
            }
            finally
            {
                // Stub keeping is reset even when Grid throws, so later passes are not affected.
                _keepStubs = false;
            }

            if (TrialRouteAll() < 0)
            {
                // Only a pass without a join out of order yields an outcome.
                if (!JoinOutOfOrder().HasValue)
                {
                    try
                    {
                        outcome = Output(round);
                    }
                    catch (Refusal)
                    {
                        // A refused output just means the trial gives no trunk; the refusal is not
                        // propagated.
                        outcome = null;
                    }
                }
            }
        }
        finally
        {
            if (_rules.StraightOnTrunks)
            {
                TrialBack();
            }
            else
            {
                // Without straight-on handling the trunk is undone directly; in either case the
                // sides are then overwritten from the backup.
                TrunkUndone(e);
            }

            (_sFrom, _sTo) = backupEnds;
            (_xs, _ys, _nx, _ny, _blocked, _owner, _gate, _hFree, _vFree, _hUsed, _vUsed, _nearX, _nearY) = backupB;
            (_spineAt, _joinFail, _joinAssigned, _labelBox, _labelFail, _forkPath, _forkOrder,
                _forkFail, _forkWhy, _bankPath, _bankOrder, _laneBusNeed, _treeReach) = backupW;
            (_path, _cells, _why, _unrouted) = backupS; _first.Clear(); _first.AddRange(backupFirst);
            _freed.Clear(); _freed.UnionWith(backupFreed);
            // Whatever the trial spent is charged to trunk work even when it produced nothing.
            _trunkWork += _b.Spent - spent0;
            _rules.Trials?.Add(_b.Spent - spent0);
        }

        // The drawn trunk is set even when the outcome is null, and its being non-null blocks
        // further trials.
        _trunkDrawn = RuleMarked(outcome);
    }

    // Routes the trunk an edge belongs to: -1 once laid, else its last member.
    private int TrunkRouted(int e)
    {
        var m = Members(_trunkLead[e] >= 0 ? _trunkLead[e] : e);
        // -1 means the trunk was laid; otherwise the last member is reported as the one left
        // unrouted.
        return TrunkRoutes(m) ? -1 : m[^1];
    }

    // The sides a trunk may use at a node: its own unless another line holds it,
    // then every other side that no other line and no reservation takes.
    private List<Torsavan.Layout.Model.Frames.Side> TrunkSides(int v, Torsavan.Layout.Model.Frames.Side own, int[] lines)
    {
        bool linked = false;
        for (int e = 0; e < _m && !linked; e++)
        {
            linked = Array.IndexOf(lines, e) < 0
                && ((_from[e] == v && _sFrom[e] == own) || (_to[e] == v && _sTo[e] == own));
        }

        // If another line already holds the node's own side, that side is dropped; the remaining
        // sides must be free of other lines and of reservations.
        var s = linked ? new List<Torsavan.Layout.Model.Frames.Side>() : [own];
        foreach (var other in LineSides.FourSides)
        {
            if (other == own)
            {
                continue;
            }

            bool taken = false;
            for (int e = 0; e < _m && !taken; e++)
            {
                _b.Step();
                taken = Array.IndexOf(lines, e) < 0
                    && ((_from[e] == v && _sFrom[e] == other) || (_to[e] == v && _sTo[e] == other));
            }

            if (taken || _a.Sizes.LooseTwo?.Reserves(_id[v], other) is true)
            {
                continue;
            }

            s.Add(other);
        }

        return s;
    }

    // Searches a trunk for the members: each member's reachable arrivals, then, per
    // launch side at the exit, a shared cell at least the head's length away where
    // the lines part, costed by length and bends. The first launch that lays and
    // labels every member wins.
    private bool TrunkRoutes(int[] members)
    {
        int lead = members[0], n = members.Length, from = _from[lead];
        // The head is at least the terminal zone, or _dE plus three quarters of U rounded up to a
        // multiple of U; e.g. U 8 and _dE 10 give 10 + 6 = 16, and 16 rounded up to a multiple of
        // 8 is 16.
        long head = System.Math.Max(TerminalZone, (_dE + 3 * U / 4 + U - 1) / U * U);
        (long lo, long hi) = LaneRange(lead);
        _why = "no trunk from " + _id[from].Value + " parts toward " + (n == 2 ? "both" : "all three") + " targets";

        // Each member's reachable arrivals: side, gate, heading and approaches.
        var cands = new List<(Torsavan.Layout.Model.Frames.Side S, int Gate, int H, long[] Ap, List<int> Cells)>[n];
        for (int k = 0; k < n; k++)
        {
            int e = members[k], to = _to[e];
            cands[k] = [];
            foreach (var s in TrunkSides(to, _trunkTo[e], [e]))
            {
                _b.Step();
                int g = ArrivalGate(e, s);
                // An arrival gate must be open, unowned, and either unclaimed or claimed by this
                // edge.
                if (g < 0 || _blocked[g] || _owner[g] >= 0 || (_gate[g] != -1 && _gate[g] != e))
                {
                    continue;
                }

                var port = Port(to, s);
                if (!StubFree(e, (_xs[g / _ny], _ys[g % _ny]), port)
                    || (s != _trunkTo[e] && !StubClosed(g, port)))
                {
                    continue;
                }

                (int ox, int oy) = Out(s);
                int ih = Heading(-ox, -oy);
                (var ap, var cells) = Approaches(e, s, g, ih, lo, hi);
                if (cells.Count > 0)
                {
                    cands[k].Add((s, g, ih, ap, cells));
                }
            }
        }

        // The launches, as offered by cost.
        var launch = new List<(long Cost, int At, int C0, int C1, int C2, int Cell, int Head,
            int P0, int P1, int P2, int Lone, int Aux, int Fork)>(17);
        var ls = TrunkSides(from, _trunkFrom[lead], members);
        int[][] certs = new int[ls.Count][];
        for (int li = 0; li < ls.Count; li++)
        {
            var s0 = ls[li];
            // A launch whose planned side is the bottom is never tried.
            if (Plan(s0) == Torsavan.Layout.Model.Frames.Side.Bottom)
            {
                continue;
            }

            // Every member needs a reachable arrival.
            if (!cands.Any(l => l.Count == 0))
            {
                int g0 = Gate(from, s0, lead);
                if (g0 < 0 || _blocked[g0]
                    || _owner[g0] >= 0 || (_gate[g0] != -1 && Array.IndexOf(members, _gate[g0]) < 0))
                {
                    continue;
                }

                var pv = Port(from, s0);
                var gp = (_xs[g0 / _ny], _ys[g0 % _ny]);
                if (!MoveAllowed(lead, pv, gp) || !StubFree(lead, pv, gp))
                {
                    continue;
                }

                (int ox0, int oy0) = Out(s0);
                int ih0 = Heading(-ox0, -oy0);
                (var sap, var sct) = TrunkReach(lead, g0, Heading(ox0, oy0), lo, hi);
                certs[li] = sct;
                if (n == 3) ThreeTries(launch, members, li, cands, sap, pv, ih0, head, lo, hi);
                else
                {
                    for (int i0 = 0; i0 < cands[0].Count; i0++) if (cands[0][i0].H != ih0) for (int i1 = 0; i1 < cands[1].Count; i1++) if (cands[1][i1].H != ih0)
                    {
                        var a0 = cands[0][i0].Ap; var a1 = cands[1][i1].Ap;
                        foreach (int c in cands[0][i0].Cells)
                        {
                            _b.Step();
                            // The parting cell must be at least head away from the port in
                            // Manhattan distance.
                            if (Math.Abs(_xs[c / _ny] - pv.X) + Math.Abs(_ys[c % _ny] - pv.Y) < head)
                            {
                                continue;
                            }

                            for (int p1 = 0; p1 < 4; p1++)
                            {
                                if (a0[c * 4 + p1] is long.MaxValue)
                                {
                                    continue;
                                }

                                for (int p2 = 0; p2 < 4; p2++)
                                {
                                    if (p2 == p1 || a1[c * 4 + p2] == long.MaxValue)
                                    {
                                        continue;
                                    }

                                    for (int svh = 0; svh < 4; svh++)
                                    {
                                        long adj = sap[c * 4 + svh];
                                        // Neither branch may reverse the trunk's heading (svh ^ 1
                                        // is the opposite heading), and each turn must pass
                                        // TurnStep.
                                        if (adj == long.MaxValue || p1 == (svh ^ 1) || p2 == (svh ^ 1)
                                            || !TurnStep(c, p1, svh) || !TurnStep(c, p2, svh))
                                        {
                                            continue;
                                        }

                                        // One bend is counted where a branch leaves the trunk's
                                        // heading and one where it differs from its arrival
                                        // heading.
                                        int bnd = (p1 != svh ? 1 : 0) + (p2 != svh ? 1 : 0)
                                            + (p1 != cands[0][i0].H ? 1 : 0) + (p2 != cands[1][i1].H ? 1 : 0);
                                        Offer(launch, (
                                            adj + a0[c * 4 + p1] + a1[c * 4 + p2]
                                                + bnd * BendCost,
                                            li, i0, i1, -1, c, svh, p1, p2, -1, -1, -1, -1));
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        foreach (var l in launch)
        {
            _b.Step(); var outs = certs[l.At];
            var order = new List<int>();
            int lcell = l.Cell * 4 + l.Head;
            // The trunk cells are rebuilt by following back-links from the parting cell until -1,
            // then reversed so they run from the exit outward.
            while (lcell >= 0) { order.Add(lcell / 4); lcell = outs[lcell]; }
            order.Reverse();
            // The cell state is copied before each attempt and restored after any failure, so a
            // failed launch leaves no marks.
            var cells0 = ((int[])_owner.Clone(), (bool[])_hFree.Clone(), (bool[])_vFree.Clone(), (bool[])_hUsed.Clone(), (bool[])_vUsed.Clone(), (bool[])_blocked.Clone());
            _b.Charge(_nx * _ny);
            var picks = new[] { l.C0, l.C1, l.C2 }; var heads = new[] { l.P0, l.P1, l.P2 };
            var lines = new (Torsavan.Layout.Model.Frames.Side S, int Gate, int H, int P)[n];
            for (int k = 0; k < n; k++) { var c = cands[k][picks[k]]; lines[k] = (c.S, c.Gate, c.H, heads[k]); }
            bool laid = TrunkLaid(members, ls[l.At], order, l.Head, lines, l.Lone, l.Aux, l.Fork, lo, hi);
            if (laid)
            {
                var la = (_xs[l.Cell / _ny], _ys[l.Cell % _ny]);
                var lp = l.Fork >= 0 ? (_xs[l.Fork / _ny], _ys[l.Fork % _ny]) : la;
                bool done = true;
                for (int k = 0; done && k < n; k++) done = TrunkLabel(members[k], l.Lone >= 0 && k != l.Lone ? lp : la);
                if (done) return true;
                // When labelling fails, each member's path and label are cleared, and it gets its
                // own arrival side back and the lead's original leaving side.
                foreach (int k in members) { _labelBox[k] = null; _path[k] = null; _cells[k] = null; _sTo[k] = _trunkTo[k]; _sFrom[k] = _trunkFrom[lead]; }
            }
            (_owner, _hFree, _vFree, _hUsed, _vUsed, _blocked) = cells0;
        }

        return false;
    }
}
