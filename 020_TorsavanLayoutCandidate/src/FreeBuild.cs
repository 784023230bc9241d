/*
 * Lays out a flow graph on a grid. It reads the variant and sweep numbers into layout and routing
 * flags, then ranks the nodes and groups edges into forks, banks and joins. Next it tries fold
 * counts from the deepest rank count downwards. For each fold it assigns ports and routes,
 * retrying with bans, claim release, a second "returns last" round, memo replay and repair. Rounds
 * grows the coordinates around a failing edge until every edge routes or the area no longer fits.
 * Most of this shares the per-edge arrays (_from, _to, _ret, _bankOf, _joinOf), the ban set and
 * the budget _b, whose Ceiling is put back to Cap on every exit from Laid.
 */
using Torsavan.Layout.Model;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Optimizer;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Torsavan.Layout.Candidate;

internal sealed partial class FreeBuild
{
    /// <summary>
    /// Returns the best outcome over all tried rank counts and folds, or throws a Refusal naming
    /// the last failing line or the last no-fit reason. Example: _variant 3 gives flat 3, so mirror
    /// and across are on; _variant 6 gives ring, flat 2, no mirror, across.
    /// </summary>
    private FreeOutcome Laid()
    {
        // Variants 4 and up pick the ring layout; what remains encodes mirror in its low bit and
        // across in its next bit.
        _ring = _variant >= 4;
        int flat = _ring ? _variant - 4 : _variant;
        _mirror = flat % 2 == 1;
        _across = flat >= 2;
        _flip = Flips(_ring);
        // Sweep levels build on each other: 2 and up enables rip-up, 3 and up places labels after
        // routing, and only 4 enables repair, memo replay and the centred second pass.
        _ripUp = _sweep >= 2;
        _labelsAfter = _sweep >= 3;
        _repair = _sweep == 4;
        _newspaper = _rules.SameDirectionPass;
        if (_ring)
        {
            // Ring variants skip all the ranking, ordering and folding below.
            return RunRing();
        }
        Read();
        Rank();
        ForkRanks();
        if (SideSplits)
        {
            SideRows();
        }
        List<int>[] order = Order();
        if (SideSplits)
        {
            SideOrder(order);
        }
        // The lane measurement only feeds a subscribed listener and is not used by the search; it
        // is skipped when there are no lanes.
        Action<LaneRowsReport> laneListener = LaneRowsFit.Listener;
        if (laneListener != null && _lanes > 0)
        {
            laneListener(LaneRowsFit.Measure(LaneRowsRead(order)));
        }
        SidewaysTailOrder(order);
        FanOutOrder(order);
        int lastFailed = -1;
        string lastNoFit = null;
        FreeOutcome best = null;
        // Side splits and OneRunAbove start from the full rank count; with OneRunAbove the while
        // condition below then allows only that one count.
        int top = Deepest(order);
        if (SideSplits)
        {
            top = _ranks;
        }
        if (_rules.OneRunAbove.HasValue)
        {
            top = _ranks;
        }
        // A budget stop still returns the best outcome found so far if there is one, and rethrows
        // otherwise.
        try
        {
            int found = 0;
            _startMoved = false;
            // Pass 1 lays the runs centred. It runs only for rows-per-lane repair sweeps with a
            // non-default departure, when the first pass found nothing and the start was moved.
            for (int pass = 0; pass < 2; pass++)
            {
                _centred = pass == 1;
                if (_centred && (!_rowsPerLane || !_repair || _d == Convention.DepartureDefault || best != null || !_startMoved))
                {
                    break;
                }
                int ranks = top;
                // Rank counts are tried from top downwards, and the search ends once three folds
                // have routed.
                while (ranks >= 1 && found < 3 && (!_rules.OneRunAbove.HasValue || ranks == _ranks))
                {
                    // While stop is negative every fold up to Passes(ranks) is tried; once a
                    // routed fold sets stop, only folds up to stop remain.
                    for (int fold = 0, stop = -1; fold < Passes(ranks) && (stop < 0 || fold <= stop); fold++)
                    {
                        // A seeded run (SeedK >= 0) tries only the one rank count and fold it
                        // names.
                        if (SeedK >= 0 && (ranks != SeedK || fold != SeedPass))
                        {
                            continue;
                        }
                        List<int>[] prepared = Prepare(fold, ranks, order);
                        if (prepared == null)
                        {
                            continue;
                        }
                        // Cut may change _runH, so it is saved here and put back on paths that
                        // skip the fold or that belong to the extra folds after stop is set.
                        long[] savedRunH = _runH;
                        Cut(prepared, ranks);
                        if (SeedK >= 0)
                        {
                            SeedMoves();
                        }
                        // A fold is dropped when the way vote finds all ways the same, or when the
                        // same-direction pass is on and the fold does not yield several runs.
                        if (_wayVote && _sameWays || _newspaper && !SeveralRuns)
                        {
                            _runH = savedRunH;
                            continue;
                        }
                        // A non-null result is a reason the fold cannot be held; it becomes the
                        // latest no-fit message.
                        string held = HeldFold();
                        if (held != null)
                        {
                            if (stop >= 0)
                            {
                                _runH = savedRunH;
                            }
                            lastNoFit = held;
                            continue;
                        }
                        if (!RowGutters())
                        {
                            if (stop >= 0)
                            {
                                _runH = savedRunH;
                            }
                            continue;
                        }
                        // Bans, freed edges, claim release and join order are per fold, so they
                        // start empty before the first attempt.
                        _banned.Clear();
                        _freed.Clear();
                        _claimsOff = false;
                        Array.Clear(_joinOrder);
                        bool routed = false;
                        int blamed = -1;
                        string memoKey = MemoKey(ranks, fold);
                        // Memos are looked up only in the repair sweep and stored only in other
                        // sweeps. A memo is replayed only if its recorded chain work does not
                        // exceed the budget left.
                        MemoFold memo = memoKey != null && _repair ? MemoFind(memoKey) : null;
                        bool replay = memo != null && !(memo.ChainWork > _b.Remaining);
                        long spentBefore = _b.Spent;
                        string noFitBefore = lastNoFit;
                        int failedBefore = lastFailed;
                        bool trunkTouched = false;
                        MemoAttempt lastInputs = null;
                        MemoAttempt gridInputs = null;
                        (Side[] From, Side[] To)? firstSides = null;
                        (HashSet<(int, int, Side)> Banned, bool ClaimsOff, List<int>[] JoinOrder, int Blamed)? firstRound = null;
                        // Round 1 reruns the attempts with returning edges placed last; it runs
                        // only when round 0 did not route and ReturnsLast accepts the blamed edge.
                        // Round 0's bans, claim flag, join order and blamed edge are kept in
                        // firstRound.
                        for (int round = 0; round < 2 && !routed && !replay; round++)
                        {
                            if (round == 1)
                            {
                                if (!ReturnsLast(blamed))
                                {
                                    break;
                                }
                                firstRound = (new HashSet<(int, int, Side)>(_banned), _claimsOff, (List<int>[])_joinOrder.Clone(), blamed);
                                GivenUpSidesCleared();
                                _claimsOff = false;
                                Array.Clear(_joinOrder);
                                blamed = -1;
                            }
                            _returnsLast = round == 1;
                            int attempt = 0;
                            // Up to five attempts, or one when demanded. A decrement of attempt
                            // makes a retry free. On attempt 0 a Refusal from AssignPorts
                            // propagates out of Laid, but on later attempts it just ends the
                            // attempts.
                            while (attempt <= (_demanded ? 0 : 4) && !routed)
                            {
                                _first.Clear();
                                if (attempt == 0)
                                {
                                    AssignPorts();
                                }
                                else
                                {
                                    try
                                    {
                                        AssignPorts();
                                    }
                                    catch (Refusal)
                                    {
                                        break;
                                    }
                                }
                                if (Tucked)
                                {
                                    LoopSides();
                                }
                                // The sides chosen by the very first attempt are remembered. If
                                // round 1's first attempt chooses exactly the same sides, it would
                                // only repeat round 0, so the round is abandoned.
                                if (attempt == 0 && round == 0 && !firstSides.HasValue)
                                {
                                    firstSides = ((Side[])_sFrom.Clone(), (Side[])_sTo.Clone());
                                }
                                if (attempt == 0 && round == 1 && firstSides.HasValue)
                                {
                                    (Side[] From, Side[] To) sides = firstSides.Value;
                                    if (sides.From.SequenceEqual(_sFrom) && sides.To.SequenceEqual(_sTo))
                                    {
                                        break;
                                    }
                                }
                                // Work spent before routing, to which the trunk trial's work is
                                // added, is what Routed receives as the cost of this fold.
                                long spent = _b.Spent;
                                RoutedFold laying = Laying(fold);
                                InitialGutters();
                                OuterTracks();
                                // Sweep 1 checks facing tracks before routing. On failure, giving
                                // up a small join retries at no attempt cost; otherwise the
                                // attempts end.
                                if (_sweep == 1 && !FacingTracks())
                                {
                                    if (!SmallJoinGivenUp())
                                    {
                                        break;
                                    }
                                    attempt--;
                                }
                                else
                                {
                                    string noFitBeforeRound = lastNoFit;
                                    int failedBeforeRound = lastFailed;
                                    // Memo inputs are captured only when a memo could be stored,
                                    // that is outside the repair sweep.
                                    MemoAttempt inputs = memoKey != null && !_repair ? MemoInputs() : null;
                                    int growth;
                                    int failedHere;
                                    // The flag marks trunk trials as allowed only while Rounds
                                    // runs, and the finally resets it even on a budget stop.
                                    _trunkTrials = true;
                                    try
                                    {
                                        growth = Rounds(ranks, ref lastNoFit, ref lastFailed, out failedHere);
                                    }
                                    finally
                                    {
                                        _trunkTrials = false;
                                    }
                                    spent += _trunkWork;
                                    if (inputs != null)
                                    {
                                        lastInputs = inputs;
                                        if (_gridBuilt)
                                        {
                                            gridInputs = inputs;
                                        }
                                    }
                                    // Any trunk work or drawing marks the fold as touched, which
                                    // later keeps its failure from being memoised.
                                    if (_trunkWork > 0L || _trunkDrawn != null)
                                    {
                                        trunkTouched = true;
                                    }
                                    FreeOutcome drawn = _trunkDrawn;
                                    // The trunk drawing with the lowest CompareRank across all
                                    // folds is kept as the trunk best.
                                    if (drawn != null && (_trunkBest == null || drawn.CompareRank(_trunkBest) < 0))
                                    {
                                        _trunkBest = drawn;
                                    }
                                    _trunkDrawn = null;
                                    // The no-fit message is reported only when Rounds replaced it,
                                    // checked by reference identity rather than by text.
                                    Observe("fold", ranks, fold, attempt, growth, failedHere, ReferenceEquals(lastNoFit, noFitBeforeRound) ? null : lastNoFit);
                                    // A non-negative growth means every edge routed after that
                                    // many growth rounds. Laid returns at once when Routed
                                    // declines to go on or Short(0L) holds; otherwise only the
                                    // attempts end.
                                    if (growth >= 0)
                                    {
                                        routed = true;
                                        found++;
                                        FreeOutcome previous = best;
                                        if (!Routed(laying, growth, spent, ref best))
                                        {
                                            return WithTrunk(best);
                                        }
                                        Sides(previous, _routed[_routed.Count - 1], ref best);
                                        if (!Short(0L))
                                        {
                                            break;
                                        }
                                        return WithTrunk(best);
                                    }
                                    // Failure responses come in order: give up a small join, then
                                    // release claims once, then ban the failing edge's current end
                                    // sides. A given-up join restores the failure record so it is
                                    // not blamed, and on the very first attempt it also drops the
                                    // remembered sides because they will change.
                                    if (SmallJoinGivenUp())
                                    {
                                        if (attempt == 0 && round == 0)
                                        {
                                            firstSides = null;
                                        }
                                        lastFailed = failedBeforeRound;
                                        lastNoFit = noFitBeforeRound;
                                        attempt--;
                                    }
                                    else if (_claimsBound && !_claimsOff)
                                    {
                                        _claimsOff = true;
                                        attempt--;
                                    }
                                    else
                                    {
                                        if (failedHere < 0)
                                        {
                                            break;
                                        }
                                        blamed = failedHere;
                                        // The single | makes sure both ends are added to the ban
                                        // set. If neither is new, another attempt would repeat the
                                        // same assignment, so the attempts stop.
                                        bool newBan = _banned.Add((_from[failedHere], failedHere, _sFrom[failedHere])) | _banned.Add((_to[failedHere], failedHere, _sTo[failedHere]));
                                        if (!newBan)
                                        {
                                            break;
                                        }
                                    }
                                }
                                attempt++;
                            }
                        }
                        // When round 1 also failed, round 0's bans and blamed edge are restored,
                        // so the memo and repair below work from round 0.
                        if (!routed && !replay && firstRound.HasValue)
                        {
                            var saved = firstRound.Value;
                            _banned.Clear();
                            _banned.UnionWith(saved.Banned);
                            _claimsOff = saved.ClaimsOff;
                            _joinOrder = saved.JoinOrder;
                            blamed = saved.Blamed;
                        }
                        if (replay)
                        {
                            // Replay reproduces the memoised failure, then charges whatever part
                            // of the recorded chain work the replay did not spend. Example:
                            // ChainWork 500, replay spent 120, so 380 is owed, banked through the
                            // rules' bank when one is set, else charged directly.
                            blamed = MemoReplay(memo, ranks, ref lastNoFit, ref lastFailed);
                            long owed = memo.ChainWork - (_b.Spent - spentBefore);
                            if (owed > 0L)
                            {
                                WorkBank bank = _rules.Bank;
                                if (bank != null)
                                {
                                    bank.Bank(_b, owed);
                                }
                                else
                                {
                                    _b.Charge(owed);
                                }
                            }
                        }
                        else if (memoKey != null && !_repair && !routed && blamed >= 0 && !_demanded && !trunkTouched && lastInputs != null && gridInputs != null)
                        {
                            MemoStore(memoKey, gridInputs, lastInputs, blamed, noFitBefore, lastNoFit, failedBefore, lastFailed, _b.Spent - spentBefore);
                        }
                        _returnsLast = false;
                        // Repair is tried only in sweep 4, for an undemanded failure with a blamed
                        // edge.
                        if (!routed && _repair && !_demanded && blamed >= 0 && Repair(blamed, fold, ref best))
                        {
                            routed = true;
                            found++;
                            if (Short(0L))
                            {
                                return WithTrunk(best);
                            }
                        }
                        // A routed fold in rows-per-lane mode whose result still has stands
                        // against earns one later fold. That fold is 1 or 2 on, doubled when banks
                        // from above exist. Example: fold 3 with tail splits and bankable gives
                        // stop 7; fold is set to 6, so the loop's increment tries fold 7 next.
                        if (routed && stop < 0 && _rowsPerLane && !_wayVote && !SeveralRuns && _routed[_routed.Count - 1].Stands.Against > 0)
                        {
                            stop = fold + (TailSplits(ranks) ? 2 : 1) * (_bankable ? 2 : 1);
                            fold = stop - 1;
                            continue;
                        }
                        if (stop >= 0)
                        {
                            _runH = savedRunH;
                        }
                        // A routed fold ends the folds for this rank count. The next lower count
                        // is still tried until three folds have routed.
                        if (routed)
                        {
                            break;
                        }
                    }
                    ranks--;
                }
            }
            // Polish runs once over the best result after both passes.
            Polish(order, ref best);
        }
        catch (StageBudget.StopException stopped)
        {
            StoppedShort(stopped);
            FreeOutcome partial = WithTrunk(best);
            if (partial != null)
            {
                return partial;
            }
            throw;
        }
        finally
        {
            _b.Ceiling = Cap;
        }
        FreeOutcome result = WithTrunk(best);
        if (result != null)
        {
            _b.Ceiling = Cap;
            return result;
        }
        // A routing failure is reported in preference to a no-fit reason; the folds skipped before
        // routing are appended to the latter.
        if (lastFailed >= 0)
        {
            throw new Refusal("FreeRouteNotFound", "line " + _req.Edges[lastFailed].Id.Value + " finds no clean route or label room at any fold that fits (last: " + _why + ")");
        }
        throw new Refusal("FreeNoFit", (lastNoFit ?? "no fold fits") + "; folds before routing" + _folds);
    }

    /// <summary>
    /// Grows the layout around failing edges: up to 24 growth rounds, or one when demanded. Each
    /// round sets coordinates, checks the area and lane ends, builds the grid, routes every edge
    /// with rip-up, then tries a trunk and join reordering. The return value is the number of
    /// growth rounds used, or -1; failedHere holds the last edge that failed routing.
    /// </summary>
    private int Rounds(int k, ref string lastNoFit, ref int lastFailed, out int failedHere)
    {
        // Ring growth is reset only for side splits or laned rungs with label room; label growth
        // is reset on every call.
        if (SideSplits || _rowsPerLane && _rung != null && _rules.LabelRoom)
        {
            _ringGrown.Clear();
        }
        _labelGrown.Clear();
        Pads();
        failedHere = -1;
        _gridBuilt = false;
        _trunkDrawn = null;
        _trunkWork = 0L;
        _smallFailed = -1;
        int round = 0;
        while (round < (_demanded ? 1 : 24))
        {
            Coordinates();
            if (!Fits())
            {
                // The message names the rank count, the needed size against the inner area and the
                // rounds used.
                lastNoFit = "the layout of " + k.ToString(CultureInfo.InvariantCulture) + " rank(s) per run needs " + Pt(_layoutW) + " x " + Pt(_layoutH) + " of " + Pt(_ix1 - _ix0) + " x " + Pt(_iy1 - _iy0) + " after " + round.ToString(CultureInfo.InvariantCulture) + " growth round(s)";
                return -1;
            }
            Centre();
            if (!LaneEndsClear())
            {
                lastNoFit = "the layout of " + k.ToString(CultureInfo.InvariantCulture) + " rank(s) per run comes within 8 of its lanes' ends after " + round.ToString(CultureInfo.InvariantCulture) + " growth round(s)";
                return -1;
            }
            // Fold crossings are reported only on the first round of each call.
            if (round == 0)
            {
                Action<FoldCrossingReport> crossingListener = FoldCrossings.Listener;
                if (crossingListener != null)
                {
                    crossingListener(FoldCrossings.Count(FoldCrossingsRead()));
                }
            }
            // A laid grid from recorded charge tapes is used only when a run bank is set, the
            // recorder keeps tapes and rip-up is on; otherwise the grid is built afresh.
            ChargeTapes tapes = RunBank != null ? _b.Recorder as ChargeTapes : null;
            LaidGrid laidGrid = tapes != null && _ripUp ? Laid(tapes) : null;
            if (laidGrid == null)
            {
                Grid();
            }
            _gridBuilt = true;
            // A small join failing while the grid is built aborts this fold without growing.
            if (_smallFailed >= 0)
            {
                return -1;
            }
            int failed = RouteAll(null);
            List<Ripped> ripped = new List<Ripped>();
            // Up to six rip-ups, each rerouting after freeing the edges that block the failing
            // one. The work of finding blockers and of rerouting is taped separately per rip.
            for (int rip = 0; failed >= 0 && _ripUp && rip < 6; rip++)
            {
                List<(long, long)> blockTape = tapes?.Start() ?? new List<(long, long)>();
                List<int> blockers;
                try
                {
                    blockers = Blockers(failed);
                }
                finally
                {
                    tapes?.Stop(blockTape);
                }
                if (blockers == null)
                {
                    break;
                }
                // The snapshot holds the blockers, first-routed edges, freed edges in sorted
                // order, and both side arrays, so a repeated state can be recognised.
                RipState state = new RipState(blockers.ToArray(), _first.ToArray(), _freed.Order(IntOrder).ToArray(), (Side[])_sFrom.Clone(), (Side[])_sTo.Clone());
                if (tapes != null && rip < 5)
                {
                    // If a state recurs within the first five rips, the cycle is banked, routing
                    // runs once from the cycle's front, and rip-up stops.
                    int repeat = Repeated(ripped, state);
                    if (repeat >= 0)
                    {
                        RipState cycle = BankCycle(ripped, repeat, rip, blockTape);
                        Regrid(laidGrid);
                        failed = RouteAll(cycle.Front.ToList());
                        break;
                    }
                }
                List<(long, long)> routeTape = tapes?.Start() ?? new List<(long, long)>();
                try
                {
                    Regrid(laidGrid);
                    failed = RouteAll(blockers);
                }
                finally
                {
                    tapes?.Stop(routeTape);
                }
                ripped.Add(new Ripped(state, blockTape, routeTape));
            }
            // The small-join failure from routing is kept across the trunk trial so the trial
            // cannot change the checks below.
            int smallFailed = _smallFailed;
            if (failed >= 0)
            {
                TrunkTrial(failed, round);
            }
            _smallFailed = smallFailed;
            // After a full route, up to two join reorders are tried, each rebuilding the grid and
            // rerouting. The loop ends as soon as a reroute fails or no reorder is made.
            for (int reorder = 0; failed < 0 && reorder < 2 && ReorderJoins(); failed = RouteAll(null), reorder++)
            {
                Grid();
            }
            if (failed < 0)
            {
                // Even with every edge routed, a join whose arms keep the wrong order counts as a
                // failure of that edge.
                int? outOfOrder = JoinOutOfOrder();
                if (outOfOrder.HasValue)
                {
                    int edge = outOfOrder.Value;
                    failed = edge;
                    _why = "its join's arms keep the wrong order";
                    SmallJoinOutOfOrder(edge);
                }
            }
            if (failed < 0)
            {
                return round;
            }
            if (_smallFailed >= 0)
            {
                return -1;
            }
            lastFailed = failed;
            failedHere = failed;
            // Growth is tied to the failed edge; when nothing can grow, the fold fails.
            if (!Grow(failed))
            {
                return -1;
            }
            round++;
        }
        return -1;
    }

    /// <summary>
    /// Returns the non-return out-edges of v as a fork, or null. It needs at least 3 branches under
    /// row rules and 4 otherwise, no authored side on any branch, and no two branches to the same
    /// target.
    /// </summary>
    private List<int> Fork(int v)
    {
        List<int> branches = new List<int>();
        HashSet<int> targets = new HashSet<int>();
        for (int e = 0; e < _m; e++)
        {
            if (_from[e] == v && !_ret[e])
            {
                if (_authFrom[e].HasValue || _authTo[e].HasValue || !targets.Add(_to[e]))
                {
                    return null;
                }
                branches.Add(e);
            }
        }
        if (branches.Count < (_rules.Rows ? 3 : 4))
        {
            return null;
        }
        return branches;
    }

    /// <summary>
    /// Needs room splits and more than four ends counting at most one entry. Example: 3 entries and
    /// 4 exits give 1 + 4 = 5, so it goes on; 2 entries and 3 exits give 4, so it returns null.
    /// After that it needs two or more branches with distinct targets and no authored sides. Each
    /// edge costs a budget step.
    /// </summary>
    private List<int> RoomFork(int v, int entries, int exits)
    {
        if (!_rules.RoomSplits || Math.Min(entries, 1) + exits <= 4)
        {
            return null;
        }
        List<int> branches = new List<int>();
        HashSet<int> targets = new HashSet<int>();
        for (int e = 0; e < _m; e++)
        {
            _b.Step();
            if (_from[e] == v && !_ret[e])
            {
                if (_authFrom[e].HasValue || _authTo[e].HasValue || !targets.Add(_to[e]))
                {
                    return null;
                }
                branches.Add(e);
            }
        }
        if (branches.Count < 2)
        {
            return null;
        }
        return branches;
    }

    /// <summary>
    /// Collects the return edges into i that are not in a bank. Their authored sides are passed to
    /// the eligibility check apart from the sides of i's other ends, which include every exit
    /// whether or not it is banked.
    /// </summary>
    private List<int> ReturnsOnly(int i, int have)
    {
        List<int> returns = new List<int>();
        List<Side?> returnSides = new List<Side?>();
        List<Side?> otherSides = new List<Side?>();
        for (int e = 0; e < _m; e++)
        {
            _b.Step();
            if (_to[e] == i && _bankOf[e] < 0)
            {
                if (_ret[e])
                {
                    returns.Add(e);
                    returnSides.Add(_authTo[e]);
                }
                else
                {
                    otherSides.Add(_authTo[e]);
                }
            }
            if (_from[e] == i)
            {
                otherSides.Add(_authFrom[e]);
            }
        }
        if (!ReturnJoins.Eligible(have, returns.Count, returnSides, otherSides))
        {
            return null;
        }
        return returns;
    }

    /// <summary>
    /// Rebuilds the join and bank classification from scratch, so it can be called again after
    /// branches are released. For each node, small nodes go to small joins. Others may take a bank,
    /// which folds its entries into one end; any remaining excess becomes one join whose entries
    /// share a side. Example: 6 ends and a bank of 3 leaves 6 - 2 = 4, so nothing more is needed.
    /// </summary>
    private void Merges(bool combs)
    {
        _combs = combs;
        _aboveBanks = 0;
        _joinOf = new int[_m];
        Array.Fill(_joinOf, -1);
        _joins.Clear();
        _smallJoins.Clear();
        _wideJoins.Clear();
        _bankOf = new int[_m];
        Array.Fill(_bankOf, -1);
        _banks.Clear();
        int[] ends = _ends;
        int[] depths = null;
        LaneFeeds();
        for (int v = 0; v < _n; v++)
        {
            bool laned = false;
            // Nodes with at most four ends need no join unless a laned bank applies; under row
            // rules, three or more forward entries keep a node out of this path.
            if (_left[v] <= 4 && (!_rules.Rows || ForwardIn(v) < 3))
            {
                if (!LanedBank(v))
                {
                    SmallJoin(v);
                    continue;
                }
                laned = true;
            }
            int left = _left[v];
            List<int> bank;
            if (!laned)
            {
                bank = Bank(v) ?? (combs ? null : BankFromAbove(v, left));
            }
            else
            {
                bank = LanedMembers(v);
            }
            if (bank != null)
            {
                // Bank is asked again to tell a fork bank from a bank from above; only the latter
                // sets _bankable and counts toward _aboveBanks.
                if (!laned && Bank(v) == null)
                {
                    _bankable = true;
                    _aboveBanks++;
                }
                foreach (int e in bank)
                {
                    _bankOf[e] = _banks.Count;
                }
                _banks.Add((v, bank));
                left -= bank.Count - 1;
                if (left <= 4)
                {
                    continue;
                }
            }
            if (left <= 4)
            {
                SmallJoin(v);
                continue;
            }
            List<int> entries = new List<int>();
            List<int> decisionEntries = new List<int>();
            for (int e = 0; e < _m; e++)
            {
                if (_to[e] == v && _bankOf[e] < 0)
                {
                    // Returns and entries from non-decision nodes join first; entries from
                    // decisions are held back and added only as needed.
                    if (_ret[e] || _kind[_from[e]] != ShapeKind.Decision)
                    {
                        entries.Add(e);
                    }
                    else
                    {
                        decisionEntries.Add(e);
                    }
                }
            }
            if (_rules.ReturnJoins)
            {
                List<int> returns = ReturnsOnly(v, left);
                if (returns != null)
                {
                    entries = returns;
                }
            }
            // Decision entries are sorted only when some of them will be taken.
            if (_rules.DecisionJoins && decisionEntries.Count > 1 && (entries.Count < 2 || left - entries.Count + 1 > 4))
            {
                FarthestFirst(decisionEntries, ref depths);
            }
            bool taken = false;
            // Decision entries are added while the join is too small or leaves more than four
            // ends. After one is taken, more are added while over three ends remain and more
            // decisions follow. Example: 6 ends, 1 entry and 3 decisions gives 2 entries (5 ends
            // left), then 3 entries (4 ends left), then it stops at the last decision.
            for (int i = 0; _rules.DecisionJoins && i < decisionEntries.Count; i++)
            {
                bool tooFew = entries.Count < 2 || left - entries.Count + 1 > 4;
                bool roomLeft = taken && left - entries.Count + 1 > 3 && i < decisionEntries.Count - 1;
                if (!tooFew && !roomLeft)
                {
                    break;
                }
                entries.Add(decisionEntries[i]);
                taken = true;
            }
            // The join takes one side, and the node's remaining ends must fit in at most four.
            if (entries.Count < 2 || left - entries.Count + 1 > 4)
            {
                throw new Refusal("FreeEndsOverFour", "node " + _id[v].Value + " has " + ends[v].ToString(CultureInfo.InvariantCulture) + " ends; free-placement/1 joins a node's entries into one side in this build, and its other ends would still need more than the other three sides");
            }
            if (entries.Count > 16)
            {
                throw new Refusal("FreeJoinTooLarge", "node " + _id[v].Value + " has " + entries.Count.ToString(CultureInfo.InvariantCulture) + " entries; a join holds at most " + 16.ToString(CultureInfo.InvariantCulture));
            }
            // All authored entry sides must agree, since the join enters by one side.
            Side? side = null;
            foreach (int e in entries)
            {
                Side? authored = _authTo[e];
                if (authored.HasValue)
                {
                    if (side.HasValue && side.Value != authored.Value)
                    {
                        throw new Refusal("FreeJoinAuthoredSides", "the entries of " + _id[v].Value + " name two sides; a join enters by one");
                    }
                    side = authored;
                }
            }
            foreach (int e in entries)
            {
                _joinOf[e] = _joins.Count;
            }
            _joins.Add((v, entries));
            WideJoin(v);
        }
        // Per-join arrays are sized to the final join count.
        _joinOrder = new List<int>[_joins.Count];
        _joinAssigned = new List<int>[_joins.Count];
        _joinParted = new bool[_joins.Count];
        SmallJoinsRead();
    }

    /// <summary>
    /// Depths are computed once per Merges call and shared through the ref. They are the longest
    /// path over non-return edges, found by repeated relaxation for at most n + 1 passes and
    /// stopping as soon as a pass changes nothing. Example: a→b→c gives 0, 1, 2. Branches are then
    /// sorted by ascending depth of their source, with ties broken by edge index.
    /// </summary>
    private void FarthestFirst(List<int> branches, ref int[] depths)
    {
        if (depths == null)
        {
            depths = new int[_n];
            for (int pass = 0; pass <= _n; pass++)
            {
                bool changed = false;
                for (int e = 0; e < _m; e++)
                {
                    _b.Step();
                    if (!_ret[e] && depths[_to[e]] < depths[_from[e]] + 1)
                    {
                        depths[_to[e]] = depths[_from[e]] + 1;
                        changed = true;
                    }
                }
                if (!changed)
                {
                    break;
                }
            }
        }
        int[] at = depths;
        branches.Sort((x, y) =>
        {
            _b.Step();
            int byDepth = at[_from[x]].CompareTo(at[_from[y]]);
            if (byDepth == 0)
            {
                return x.CompareTo(y);
            }
            return byDepth;
        });
    }

    /// <summary>
    /// Banks every non-return entry of w into one end. It fails on any authored side, on more than
    /// one decision source when decision joins are off, and when a held bank is refused. Example:
    /// with have 6, three entries leave 4 ends and pass, while two leave 5 and fail.
    /// </summary>
    private List<int> BankFromAbove(int w, int have)
    {
        List<int> entries = new List<int>();
        int decisions = 0;
        for (int e = 0; e < _m; e++)
        {
            if (_to[e] == w && !_ret[e])
            {
                if (_authFrom[e].HasValue || _authTo[e].HasValue)
                {
                    return null;
                }
                if (_kind[_from[e]] == ShapeKind.Decision)
                {
                    decisions++;
                }
                entries.Add(e);
            }
        }
        if (!_rules.DecisionJoins && decisions > 1)
        {
            return null;
        }
        if (_holding && !BankHeld(w, entries))
        {
            return null;
        }
        if (entries.Count < 2 || have - entries.Count + 1 > 4)
        {
            return null;
        }
        return entries;
    }

    /// <summary>
    /// Banks w's non-return entries only when each comes from a target of a branch of one shared
    /// fork and none has an authored side. It needs two or more entries. The inner loop takes the
    /// first branch found that ends at the entry's source.
    /// </summary>
    private List<int> Bank(int w)
    {
        List<int> entries = new List<int>();
        int sharedFork = -1;
        for (int e = 0; e < _m; e++)
        {
            if (_to[e] == w && !_ret[e])
            {
                int fork = -1;
                for (int f = 0; f < _m && fork < 0; f++)
                {
                    if (_forkOf[f] >= 0 && _to[f] == _from[e])
                    {
                        fork = _forkOf[f];
                    }
                }
                if (fork < 0 || sharedFork >= 0 && fork != sharedFork || _authFrom[e].HasValue || _authTo[e].HasValue)
                {
                    return null;
                }
                sharedFork = fork;
                entries.Add(e);
            }
        }
        if (entries.Count < 2)
        {
            return null;
        }
        return entries;
    }

    /// <summary>
    /// Optionally releases far branches and then redoes merges, side lines and ranks. After that it
    /// checks that split trees are not laid across, that every branch ends one rank on, and that
    /// fork bank entries leave from the rank just before.
    /// </summary>
    private void ForkRanks()
    {
        if (_rules.FarBranches && ReleaseFarBranches())
        {
            Merges(false);
            SideLines();
            Rank();
        }
        if (_forks.Count > 0 && _across)
        {
            throw new Refusal("FreeSplitAcross", "a split tree leaves its decision's flow-end side along the flow; variants 2 and 3 lay the runs across it");
        }
        foreach ((int node, List<int> branches) in _forks)
        {
            foreach (int e in branches)
            {
                if (_rank[_to[e]] != _rank[node] + 1)
                {
                    throw new Refusal("FreeSplitReach", "branch " + _req.Edges[e].Id.Value + " of " + _id[node].Value + " ends " + (_rank[_to[e]] - _rank[node]).ToString(CultureInfo.InvariantCulture) + " ranks on; a split tree in this build drops into the next rank");
                }
            }
        }
        foreach ((int node, List<int> members) in _banks)
        {
            foreach (int e in members)
            {
                if (Bank(node) != null && _rank[_from[e]] != _rank[node] - 1)
                {
                    throw new Refusal("FreeBankReach", "entry " + _req.Edges[e].Id.Value + " of " + _id[node].Value + " leaves " + (_rank[node] - _rank[_from[e]]).ToString(CultureInfo.InvariantCulture) + " ranks before it; a bank in this build collects from the rank before");
                }
            }
        }
    }

    /// <summary>
    /// Only applies with lanes or fan-out, and only to trees that cross lanes or fan out. When at
    /// least two branches, but not all, reach the next rank, the others leave the fork and give the
    /// node back one end each. Example: 3 of 4 branches near releases 1, while 1 of 3 near releases
    /// none.
    /// </summary>
    private bool ReleaseFarBranches()
    {
        bool released = false;
        if (_lanes == 0 && !_rules.FanOut)
        {
            return false;
        }
        foreach ((int node, List<int> branches) in _forks)
        {
            if (!CrossLaneTree(node, branches) && !FanOutTree(node))
            {
                continue;
            }
            int near = 0;
            foreach (int e in branches)
            {
                _b.Step();
                if (_rank[_to[e]] == _rank[node] + 1)
                {
                    near++;
                }
            }
            if (near != branches.Count && near >= 2)
            {
                // The list is walked backwards so RemoveAt does not shift branches still to be
                // checked.
                for (int i = branches.Count - 1; i >= 0; i--)
                {
                    int e = branches[i];
                    if (_rank[_to[e]] != _rank[node] + 1)
                    {
                        _forkOf[e] = -1;
                        branches.RemoveAt(i);
                        _left[node]++;
                        _farReleased.Add(_req.Edges[e].Id.Value + " of " + _id[node].Value);
                        _farFrom.Add(node);
                    }
                }
                released = true;
            }
        }
        return released;
    }

    /// <summary>
    /// True when any branch target lies in a different lane from v; false when there are no lanes.
    /// </summary>
    private bool CrossLaneTree(int v, List<int> members)
    {
        if (_lanes == 0)
        {
            return false;
        }
        foreach (int e in members)
        {
            _b.Step();
            if (_laneOf[_to[e]] != _laneOf[v])
            {
                return true;
            }
        }
        return false;
    }
}
