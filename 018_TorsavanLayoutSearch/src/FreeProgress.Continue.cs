using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using Torsavan.Layout.Candidate;
using Torsavan.Layout.Scoring;

namespace Torsavan.Layout.Search;

internal sealed partial class FreeProgress
{
    /// <summary>Widens every size with each loose-band assignment the request admits; refused assignments are noted and left out.</summary>
    private List<(string name, AdmittedContext context, UniformScale scale)> LooseSizes(List<(string name, AdmittedContext context, UniformScale scale)> sizes)
    {
        // The budget here is unlimited, so charges only count work. The finally block adds it to
        // Spent on every exit, including a refusal or an exception.
        var work = StageBudget.Unlimited();
        var loose = new List<(string name, AdmittedContext context, UniformScale scale)>();
        try
        {
            var analysis = LooseTwoScene.Analyse(_read, work, _rules.LooseParallelLinks);
            if (analysis.Refusal is not null)
            {
                Notes.Add("loose-bands/2 refuses the request: " + analysis.Detail);
                // A refusal gives back an empty list, not the sizes passed in, so the caller gets
                // no loose sizes at all.
                return loose;
            }

            var bandSets = new List<ImmutableArray<int>>();
            var assignments = analysis.Assignments();
            ImmutableArray<int> bands = default;
            string? skipped = null;
            bool last = false;
            // Skipped assignments are noted but kept out of bandSets, so they never widen a size.
            while (assignments.TryNext(work, out bands, out skipped, out last))
            {
                if (skipped is not null)
                    Notes.Add("loose-bands/2 bands " + string.Join<int>(",", bands) + " skipped: " + skipped);
                else
                    bandSets.Add(bands);
            }

            foreach (var (name, context, scale) in sizes)
            {
                foreach (var set in bandSets)
                {
                    // Binding work is charged once for each size and band set pair, so the cost
                    // grows as sizes times admitted sets.
                    UsableArea.TryCharge(work, analysis.BindingWork(context));
                    loose.Add((name + ", loose bands " + string.Join<int>(",", set), context.WithLooseBandsTwo(set, analysis.Parallel), scale));
                }
            }
            return loose;
        }
        finally
        {
            Spent += work.Spent;
        }
    }

    public long Spent { get; private set; }

    public List<string> Notes { get; } = [];

    public FreeHeld? Held { get; private set; }

    /// <summary>True once the whole walk is finished.</summary>
    public bool Done { get; private set; }

    public bool AtFirstRung { get; private set; }

    public bool OwnSizeDrawn { get; set; }

    public int? GridRungSteps { get; set; }

    /// <summary>The sweeps the process had tried before this call began.</summary>
    public IReadOnlySet<(int at, bool upper, int steps, bool flow, int sweep)>? CheapSweepsTried { get; init; }
    public IReadOnlySet<(int at, bool upper, int steps, bool flow, int sweep)> Completed => _completed;

    /// <summary>The cheap sweeps skipped without running because they were tried before.</summary>
    public int CheapSkipped { get; private set; }
    /// <summary>The sweeps tried before this call began.</summary>
    public IReadOnlySet<(int at, bool upper, int steps, bool flow, int sweep)>? SweepsTried { get; init; }
    /// <summary>The sweeps skipped without running because they were tried before.</summary>
    public int TriedSkipped { get; private set; }

    public bool Stopped { get; private set; }
    private bool Cut(CancellationToken token)
    {
        if (!token.IsCancellationRequested) return false;
        Stopped = true;
        return true;
    }

    /// <summary>Maps a place in the walk to its sweep and whether it is the tight-departure variant; the first three sweeps come first, in both variants.</summary>
    private static (int sweep, bool tight) Pass(int place, int sweeps, bool tightToo)
    {
        // Pass puts the cheap sweeps (at most three) first, in both variants, then the rest.
        // Example: five sweeps with tight departure gives ten places; places 0-2 are sweeps 0-2
        // plain, 3-5 are sweeps 0-2 tight, 6-7 are sweeps 3-4 plain and 8-9 are sweeps 3-4 tight.
        int cheap = Math.Min(3, sweeps);
        int variants = tightToo ? 2 : 1;
        if (place < cheap * variants)
            return (place % cheap, place >= cheap);
        // Past the cheap block, rest counts through the remaining sweeps once per variant, so rest
        // >= sweeps - cheap marks the tight half. When sweeps is three or fewer every place falls
        // in the first branch and this division is never reached.
        int rest = place - cheap * variants;
        return (cheap + rest % (sweeps - cheap), rest >= sweeps - cheap);
    }

    public void Continue(long budget, CancellationToken token, ISyntheticSizeProvider provider, bool ownSizeOnly = false, bool lastResort = false, bool defaultOnly = false)
    {
        long spent = 0;
        AtFirstRung = false;
        // A call that was cut short brings back the held layout saved before the cut, so a
        // half-finished trial from the last call is never kept as held.
        if (_cutShort)
        {
            (Held, _heldAt, _heldUpper, _heldDisplacement) = _beforeCut;
            _cutShort = false;
        }
        _trialsHeld = ownSizeOnly;
        _defaultOnly = defaultOnly;
        _firstCall = ownSizeOnly | defaultOnly;
        _lastResort = lastResort;
        try
        {
            // The sweep count is 3, 4 or 5 depending on which rules are on. Tight departure
            // doubles the places, and each place is one sweep in one variant.
            int sweeps = !_rules.LabelsAfterRouting ? 3 : !_rules.CrossingRepair ? 4 : 5;
            int places = _rules.TightDeparture ? 2 * sweeps : sweeps;
            if (!defaultOnly && _deferred.Count > 0)
            {
                // Deferred same-direction passes are settled before any new sweep, unless only the
                // default is wanted.
                if (!RunDeferred(ref spent, budget, token, provider, sweeps, places) || Done)
                    return;
            }

            bool laned = _read.LaneCount > 0;
            bool spread = laned ? _rules.RowsPerLane : _rules.Ring;
            if (laned && spread && _rules.CheapSweepsFirst)
            {
                if (!CheapFirst(ref spent, budget, token, provider, ownSizeOnly, sweeps, places))
                {
                    if (Held is not null && _rules.SweepReplacement)
                        Done = true;
                    return;
                }
                if (Held is not null || !_rules.StackedLanes)
                {
                    Done = true;
                    return;
                }
                if (!lastResort)
                    return;
                if (Stacked(ref spent, budget, token, provider, sweeps, places))
                    Done = true;
                return;
            }

            bool atEachSize = laned ? _rules.RowsPerLaneAtEachSize : _rules.RingAtEachSize;
            bool stacked = laned && spread && _rules.StackedLanes;
            // Spread without per-size spread walks every size twice, the second level in the upper
            // form. Per-size spread instead runs two rounds inside each size, and the second round
            // is upper.
            int levels = spread && !atEachSize ? 2 : 1;
            int rounds = spread && atEachSize ? 2 : 1;

            // _level, _at and _sweep are fields, so a later call resumes where this one stopped.
            // Each loop clears the inner index only when it advances.
            for (; _level < levels; _level++, _at = 0)
            {
                for (; _at < _sizes.Count; _at++, _sweep = 0)
                {
                    if (_seeking && _level > 0)
                    {
                        Done = true;
                        return;
                    }
                    if (_seeking)
                    {
                        Done = SeekBySize(ref spent, budget, token, provider, sweeps, places, _at, 0);
                        return;
                    }
                    if (defaultOnly && _level > 0 && _deferred.Count > 0)
                        return;

                    // _sweep counts up to places * rounds. _sweep % places picks the place, and
                    // _sweep >= places marks the upper round.
                    while (_sweep < places * rounds)
                    {
                        var tried = Try(_at, _level == 1 || _sweep >= places, _sweep % places, sweeps, ref spent, budget, token, provider, ownSizeOnly, out var pass);
                        if (tried == Tried.Stop)
                        {
                            if (!_cutShort && Held is not null && _rules.SweepReplacement)
                            {
                                // After a stop the walk ends for good with a held layout unless
                                // both the held size and the current size are rivals.
                                if (!Rival(_heldAt) || !Rival(_at))
                                    Done = true;
                            }
                            return;
                        }
                        if (tried == Tried.SizeRefused)
                            break;

                        bool rivals = Rival(_at) && Rival(_heldAt) && _heldAt != _at;
                        bool sameDirection = _sameOpen
                            || Held?.Drawn is { SameDirection: false, OneWay: false }
                            || SameDirectionHeldOnward
                            || Onward is not null;

                        bool sameRun = false;
                        // A same-direction run needs newspaper runs, a non-ring pass, no rival
                        // pair, and the current size or the next one not to be a rival.
                        if (sameDirection && _rules.NewspaperRuns && !pass.Ring && !rivals && (!Rival(_at) || !Rival(_at + 1)))
                        {
                            _sameOpen = true;
                            // _sameOpen stays set if the run is cut, so the next call retries the
                            // same-direction step first.
                            if (!SameDirection(ref spent, budget, token, pass))
                                return;
                            _sameOpen = false;
                            sameRun = true;
                        }
                        if (!sameRun && Rival(_at) && Rival(_at + 1) && _heldAt == _at && Held?.Name == pass.Name && !pass.Ring)
                            _sameDeferred = pass;

                        if (Held is not null && !_rules.SweepReplacement && !SeeksReading(spent, budget))
                        {
                            Done = !LeavesForLater();
                            return;
                        }
                        if (Held is not null && _sweepCap < 0)
                            _sweepCap = SweepCap(spent);

                        if (!rivals)
                        {
                            if (_sweepCap >= 0 && Taken(spent) >= _sweepCap && !SeeksReading(spent, budget))
                            {
                                if (!Rival(_heldAt) || !Rival(_at + 1))
                                {
                                    Done = !LeavesForLater();
                                    return;
                                }
                                // When both the held size and the next size are rivals, the walk
                                // moves on to the next size instead of finishing.
                                _variant = 0;
                                _same = 0;
                                break;
                            }
                            if (_seeking && _level == 0)
                            {
                                Done = SeekBySize(ref spent, budget, token, provider, sweeps, places, _at, _sweep % places + 1);
                                return;
                            }
                        }

                        _sweep++;
                        _variant = 0;
                        _same = 0;
                    }

                    // A same-direction pass deferred at a rival size runs only once the walk
                    // leaves the rival run and the held layout is at another rival size.
                    if (_sameDeferred is { } deferred
                        && Rival(_at) && !Rival(_at + 1) && Rival(_heldAt) && _heldAt != _at
                        && Held?.Drawn is { SameDirection: false, OneWay: false }
                        && _rules.NewspaperRuns)
                    {
                        if (!SameDirection(ref spent, budget, token, deferred))
                            return;
                        _sameDeferred = null;
                    }

                    if (Held is not null && !SeeksReading(spent, budget) && (!Rival(_heldAt) || !Rival(_at + 1)))
                    {
                        Done = !LeavesForLater();
                        return;
                    }
                }
            }

            // Stacked lanes are a last resort, tried only when nothing is held and lastResort is
            // set. Without it the walk stays not done.
            if (stacked && Held is null)
            {
                if (!lastResort)
                    return;
                if (!Stacked(ref spent, budget, token, provider, sweeps, places))
                    return;
            }
            Done = true;
        }
        finally
        {
            Spent += spent;
        }
    }

    private Tried Try(int at, bool upper, int place, int sweeps, ref long spent, long budget, CancellationToken token, ISyntheticSizeProvider provider, bool ownSizeOnly, out PassAt pass)
    {
        if (CheapSweepsTried is { } cheapTried)
        {
            var (sweep, tight) = Pass(place, sweeps, _rules.TightDeparture);
            // This set is keyed by place, not by the sweep Pass returns, and only cheap places
            // that are not tight are skipped here.
            if (sweep < 3 && !tight && cheapTried.Contains((at, upper, _stackedLevel, _withFlow, place)))
            {
                CheapSkipped++;
                pass = default;
                return Tried.Done;
            }
        }

        if (SweepsTried is { } triedBefore)
        {
            var (sweep, tight) = Pass(place, sweeps, _rules.TightDeparture);
            // This set is keyed by sweep index instead, so a plain place is skipped if its sweep
            // was tried before; tight places always run.
            if (!tight && triedBefore.Contains((at, upper, _stackedLevel, _withFlow, sweep)))
            {
                TriedSkipped++;
                pass = default;
                return Tried.Done;
            }
        }

        // A laid place counts as done without charging work or changing the skip counters.
        if (Laid is { } laid && laid.Contains((at, upper, _stackedLevel, _withFlow, place)))
        {
            pass = default;
            return Tried.Done;
        }

        _onwardAt = at;
        _onwardUpper = upper;
        long before = spent;
        var result = TryPass(at, upper, place, sweeps, ref spent, budget, token, provider, ownSizeOnly, out pass);
        // Only work spent by TryPass counts toward seeding, and only while seeding and for a
        // seeded size.
        if (_seeding && Seeded(at))
            _seedWork += spent - before;
        return result;
    }
}
