using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using System.Threading;
using Torsavan.Layout.Candidate;
using Torsavan.Layout.Model;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Validation;

namespace Torsavan.Layout.Search;

internal sealed partial class FreeProgress
{
    /// <summary>
    /// Tries one size (index into _sizes) for one sweep placement: sizes its nodes once, then lays
    /// out each orientation from _variant onward, validates what it draws and keeps the best-ranked
    /// drawing as Held. Stop means the pass is left open and _variant holds where it resumes;
    /// SizeRefused means this size gives nothing at this place; Done means every orientation was
    /// tried.
    /// </summary>
    private Tried TryPass(int at, bool upper, int place, int sweeps, ref long spent, long budget, CancellationToken token, ISyntheticSizeProvider provider, bool ownSizeOnly, out PassAt pass)
    {
        var (rule, textCtx, rung) = _sizes[at];
        if (TightBoxes(at) || TightRung(at))
        {
            // Tight boxes and tight rungs size with the header held to at least the node inset's
            // side when the rules let the header yield, so that text context is the one both
            // sizings below read.
            if (_rules.HeaderYield) textCtx = textCtx.WithHeaderMinimum(NodeInset.Side);
        }
        // The budget and token are checked before any refusal is recorded, so a cut call never
        // marks a size refused that it did not try.
        if (spent >= budget || Cut(token))
        {
            pass = default;
            return Tried.Stop;
        }
        // With only the own size allowed, any later index ends the call and flags that the first
        // rung was reached instead of refusing the size.
        if (ownSizeOnly && at > _ownAt)
        {
            AtFirstRung = true;
            pass = default;
            return Tried.Stop;
        }
        if (upper && Seeded(at))
        {
            pass = default;
            return Tried.SizeRefused;
        }
        // The running slide-wide pass replaced no lower pass: a node may not exceed the own size a held
        // pass holds as unbeatable (RESEARCH_PLAN section 28.6).
        if (Onward is not null && Seeded(at))
        {
            pass = default;
            return Tried.SizeRefused;
        }
        // A size refused once stays refused for the whole run; _refused is only ever set, never
        // cleared here.
        if (_refused[at])
        {
            pass = default;
            return Tried.SizeRefused;
        }
        if (TightRung(at) && TightRungSkipped(at, rule, rung))
        {
            pass = default;
            return Tried.SizeRefused;
        }
        // Sizes already found to fit no fold at the default inset wait while only the default
        // inset is tried; they are deferred, not refused, so they come back after the grid stages.
        if (_defaultOnly
            && _waits is not null && _waits[at])
        {
            Defer(at, upper, rule.ToString() + ": the default inset fits no fold, left for tight boxes until after the grid stages");
            pass = default;
            return Tried.SizeRefused;
        }
        if (_defaultOnly && NoRoom(at) && !Rival(at))
        {
            Defer(at, upper, rule.ToString() + ": answers no room, left until after the grid stages");
            pass = default;
            return Tried.SizeRefused;
        }
        // Once the grid stages drew at the own size, a tight-box or no-room size that is not a
        // rival is refused for good, which keeps it from costing work again.
        if (OwnSizeDrawn && (TightBoxes(at) || NoRoom(at))
            && !Rival(at))
        {
            Notes.Add(rule.ToString() + ": not tried, the grid stages drew at the own size");
            _refused[at] = true;
            pass = default;
            return Tried.SizeRefused;
        }
        // Stacked level 3 is the half inset pass; its sizing lives in _halfSized and _halfRefused,
        // apart from the plain _sized and _refused.
        var halfPass = _stackedLevel == 3;
        if (halfPass && TightBoxes(at))
        {
            Notes.Add(rule.ToString() + " at half inset: not tried, the own size's half inset is the same");
            pass = default;
            return Tried.SizeRefused;
        }
        // An inset size whose sized nodes all declare the inset would size the same at half inset,
        // so it is refused once and noted only the first time.
        if (halfPass && Inset(at) && _sized[at] is { } need
            && need.Item2.SizedNodes.All(n => NodeInset.Declares(n.Kind)))
        {
            _halfRefused ??= new bool[_sizes.Count];
            if (!_halfRefused[at]) Notes.Add(rule.ToString() + " at half inset: not tried, the same as at the tight need's inset");
            _halfRefused[at] = true;
            pass = default;
            return Tried.SizeRefused;
        }
        // Half inset words come from the tight need for an inset size, from the plain provider otherwise.
        ISyntheticSizeProvider halfWords = null!;
        if (halfPass)
        {
            var words = Inset(at) ? ((IContentNeedProvider)provider).Tight : provider;
            halfWords = HalfInset(words);
        }
        // No half inset words means the half pass has nothing to size with, so the size is refused
        // quietly.
        if (halfPass && halfWords is null)
        {
            pass = default;
            return Tried.SizeRefused;
        }
        if (halfPass)
        {
            _halfSized ??= new (AdmittedContext Context, AdaptedRequest Adapted)?[_sizes.Count];
            _halfRefused ??= new bool[_sizes.Count];
            if (_halfRefused[at])
            {
                pass = default;
                return Tried.SizeRefused;
            }
            if (_halfSized[at] is null)
            {
                // Half inset sizing happens at most once per size; the result is cached, and a
                // refusal is cached in _halfRefused.
                var given = FreePlacementStage.Sized(textCtx, halfWords, false, budget - spent, token, out var workHalf, out var whyHalf, null);
                spent += workHalf;
                if (given is null)
                {
                    // A sizing that reached the budget is cut, not answered: the story stops here (section 36.2).
                    if (Cut(token) || spent >= budget)
                    {
                        pass = default;
                        return Tried.Stop;
                    }
                    Notes.Add(rule.ToString() + " at half inset: " + whyHalf);
                    _halfRefused[at] = true;
                    pass = default;
                    return Tried.SizeRefused;
                }
                _halfSized[at] = given;
            }
        }
        else if (_sized[at] is null)
        {
            // One more sizing pass first, at the plain size's rung, when an own aspect grew the boxes no
            // committed need answered: the all-dimensions basis before settling for a short read (section 36.11).
            if (SizedTwin(at) is { } twin) _sized[at] = twin;
        }
        // Plain sizing likewise runs at most once per size: a null _sized entry means not yet
        // sized, since a refusal sets _refused and returns.
        if (!halfPass && _sized[at] is null)
        {
            // Tight boxes and tight rungs are sized with the tight need, every other size with the plain
            // provider; the pass's own aspect is passed along either way.
            var tight = ((IContentNeedProvider)provider).Tight;
            var words = TightBoxes(at) || TightRung(at) ? tight : provider;
            var given = FreePlacementStage.Sized(textCtx, words, false, budget - spent, token, out var sizingWork, out var whyTight, _aspects.TryGetValue(at, out var aspect) ? aspect : null);
            spent += sizingWork;
            // The default inset fitting no fold while the tight boxes found one (RESEARCH_PLAN section 36.22):
            // the frontier keeps the size and re-sizes it with tight boxes at the size's key rung.
            if (given is not null && rung is not null && !TightRung(at) && _rules.TextNeedSizing && (GridRungSteps is not int cap || rung.StepCount < cap))
            {
                var rungBudget = new StageBudget(budget - spent, token);
                // FoldFits answers three ways: true fits, false fits no fold, and null means its
                // budget or token ran out, which stops the call.
                var runsWithDefaultInset = FreePlacement.FoldFits(given.Value.Item2, Convention.DepartureDefault, rungBudget, _rules with { StackedLanes = false }, false);
                spent += rungBudget.Spent;
                if (runsWithDefaultInset is null) { Cut(token); pass = default; return Tried.Stop; }
                // While only the default inset is tried, a size that fits no fold is marked in
                // _waits so the early check above defers it on later calls without measuring
                // again.
                if (runsWithDefaultInset == false && _defaultOnly)
                {
                    (_waits ??= new bool[_sizes.Count])[at] = true;
                    Defer(at, upper, rule.ToString() + ": the default inset fits no fold, left for tight boxes until after the grid stages");
                    pass = default;
                    return Tried.SizeRefused;
                }
                // The pattern "is var defaultPass" always matches, so the tight resizing runs
                // whenever the default inset fits no fold, and defaultPass may be null.
                if (runsWithDefaultInset == false && FreePlacementStage.Sized(textCtx, tight, false, budget - spent, token, out var workRetry, out var whyRetry, _aspects.TryGetValue(at, out var retryAspect) ? retryAspect : null) is var defaultPass)
                {
                    spent += workRetry;
                    // The cut play lays this same sizing again first of all; refusing here is the same as
                    // standing here for good (RESEARCH_PLAN section 36.15).
                    if (defaultPass is null && (Cut(token) || spent >= budget))
                    {
                        pass = default;
                        return Tried.Stop;
                    }
                    Notes.Add(rule.ToString() + ": the default inset fits no fold, " + (defaultPass is not null ? "tight boxes" : "the default boxes kept, the tight ones " + whyRetry));
                    if (defaultPass is not null)
                    {
                        // The tight sizing replaces the default one and the size is marked a tight
                        // rung, so later calls size and check it as one.
                        given = defaultPass;
                        (_tightRung ??= new bool[_sizes.Count])[at] = true;
                    }
                }
            }
            if (given is null)
            {
                // A null sizing that met the budget or token is a cut, not an answer, so the size
                // is not refused and can be tried again.
                if (Cut(token) || spent >= budget)
                {
                    pass = default;
                    return Tried.Stop;
                }
                Notes.Add(rule.ToString() + ": " + whyTight);
                _refused[at] = true;
                pass = default;
                return Tried.SizeRefused;
            }
            _sized[at] = given;
        }
        var (context, adapted) = halfPass ? _halfSized[at]!.Value : _sized[at]!.Value;
        // An inset pass charges the same wallets keys and sizing already pay (RESEARCH_PLAN section 38.67).
        var declaredInset = Inset(at);
        var laneEncoding = _read.LaneCount > 0;
        // A lane reading asks for rows per lane on the upper side; without lanes the upper side is a ring.
        var rowsPerLane = laneEncoding && upper;
        var ring = !laneEncoding && upper;
        // Below stacked level 2 stacked lanes are switched off; from level 2 the lanes follow
        // _withFlow. Rows apply only where neither rows per lane nor a ring is in use.
        var rules = (_stackedLevel >= 2 ? _rules with { LanesWithFlow = _withFlow } : _rules with { StackedLanes = false }) with
        {
            DeclaredInset = declaredInset,
            Rows = _rowsAt.Contains(at) && !rowsPerLane && !ring,
            RowsOnly = _rowsAt.Contains(at) && !_aspects.ContainsKey(at),
        };
        // A label that grew over the constraint is routed around, but only at the candidate whose own
        // constraint it broke (RESEARCH_PLAN section 38.130).
        if (at != _growthAt) rules = rules with { MeasuredLabelGrowth = false };
        // A node the running stage held that this pass's size no longer fits holds its lines the pass
        // pays for (RESEARCH_PLAN section 39.12).
        if (_trialsHeld && !NoRoom(at)) rules = rules with { HoldTrunkTrials = true };
        // A size with no room, or a rival size while another rival is held, ends at the fourth sweep.
        var (sweep, tightDeparture) = Pass(place, sweeps, _rules.TightDeparture);
        // Pass maps the place to a sweep from 0 to 4, and a tight departure flag. Sweeps 3 and 4
        // are refused for a no-room size, and for a rival size while a different rival size is
        // held.
        if ((NoRoom(at) || (Rival(at) && Held is not null && Rival(_heldAt) && _heldAt != at)) && sweep >= 3)
        {
            pass = default;
            return Tried.SizeRefused;
        }
        var departure = tightDeparture ? Convention.DepartureTight : Convention.DepartureDefault;
        var named = tightDeparture ? rule + " at D 8" : rule.ToString();
        var cross = _stackedLevel == 0 ? "" : "one column per lane" + (halfPass ? " at half inset" : "") + (_withFlow ? " with the flow, " : ", ");
        var lane = _stackedLevel > 0 ? cross : rowsPerLane ? "rows per lane, " : "";
        // The label names the lane form, the sweep and the ring. Held.Name is compared with it, so
        // the same label means the same kind of pass at another orientation.
        var label = lane + (sweep == 0 ? named : sweep == 1 ? named + " with facing tracks" : sweep == 2 ? named + " rerouted" : sweep == 3 ? named + " with labels after routing" : named + " repaired") + (ring ? " ring" : "");
        pass = new PassAt(label, context, adapted, departure, sweep, rung, rowsPerLane, ring, tightDeparture, declaredInset);
        var seeding = Seeded(at);
        // A plain first pass at a rung whose one-run retry was not yet spent may size again with tight
        // boxes when every orientation found no fit (section 38.148).
        var oneRunSettled = _rules.OneRunAbove is not null && rung is not null && place == 0 && !declaredInset && !halfPass
            && _rules.TextNeedSizing && _read.LooseNodeCount == 0 && (_noRunTried is not { } said || !said[at]);
        var anyDrawn = false;
        var anyNoFit = false;
        // _variant is a field so a stopped pass resumes at the same orientation. Rings and
        // unseeded passes lay out four orientations; a seeded pass lays out one.
        for (; _variant < (ring ? 4 : seeding ? 1 : 4); _variant++)
        {
            // A pass cut short earlier is rewound to the cut orientation and stopped, so the call
            // can lay it out again from there.
            if (_cutShort)
            {
                // The cut play's objection is the call's to give, not this pass's budget's: this call may
                // lay the pass again first of all (RESEARCH_PLAN section 36.15).
                _variant = _cutVariant;
                return Tried.Stop;
            }
            if (spent >= budget || Cut(token))
            {
                return Tried.Stop;
            }
            // Ring orientations follow RingOrder and are drawn as 4 plus that number; the others
            // are drawn at the index itself.
            var number = ring ? RingOrder[_variant] : _variant;
            // A frontier stretch ends short of the pass's budget (RESEARCH_PLAN section 39.8).
            if (_seeking && spent >= _seekEnd)
            {
                return Tried.Stop;
            }
            // While seeking, only the plain first orientation is laid out.
            if (_seeking && (ring || seeding || number != 0))
            {
                continue;
            }
            // With this size already holding a ring drawing, the odd ring orientation ends the
            // loop.
            if (ring && number % 2 == 1 && Held is not null && _heldAt == at)
            {
                break;
            }
            // The -1 sweep key marks a ring no-fit that holds at every sweep; a FreeRingNoFit adds
            // both the orientation and its pair (number ^ 1).
            if (ring && _ringNoFit.Contains((at, tightDeparture, -1, number)))
            {
                Notes.Add(label + " variant " + number.ToString(CultureInfo.InvariantCulture) + " FreeRingNoFit as before at this size");
                continue;
            }
            // Sweeps 1 and 4 reuse the sweep before's no-fit and record it under their own sweep,
            // so that the chain carries on.
            if (ring && (sweep == 1 || sweep == 4) && _ringNoFit.Contains((at, tightDeparture, sweep - 1, number)))
            {
                _ringNoFit.Add((at, tightDeparture, sweep, number));
                Notes.Add(label + " variant " + number.ToString(CultureInfo.InvariantCulture) + " FreeNoFit as in the sweep before");
                continue;
            }
            var sideStepRefused = !seeding && _unside is { } unside && unside == (label, number, false);
            // A no-fit order is replayed from its tape only for a plain reading no earlier refusal relaxed.
            var replayable = NoFitReplay && Bank is not null && !seeding && !ring && _read.LooseNodeCount == 0
                && !(_unmirror is { } mirrored && mirrored == (label, number, false))
                && !(_unroom is { } roomed && roomed == (label, number))
                && !sideStepRefused;
            // A tape is recorded only where NoFitRepeat names a later sweep that could replay it.
            var tape = replayable && NoFitRepeat(sweep, tightDeparture) is not null ? new ChargeTape() : null;
            var cutShortLimit = (_seeking ? Math.Min(budget, _seekEnd) : budget) - spent;
            // A seeded pass is limited to 3,000,000 work units in all, across calls. For example,
            // with 2,400,000 spent the next orientation is capped at 600,000 or the remaining call
            // budget, whichever is smaller.
            var budgetLimit = seeding && _rules.SeedAllowance ? 3000000L - _seedSpent : long.MaxValue;
            if (budgetLimit <= 0) { Notes.Add(label + ", seeded: not laid out, the seed's allowance is spent"); continue; }
            var limit = Math.Min(cutShortLimit, budgetLimit);
            var orientationBudget = new StageBudget(limit, token) { Recorder = Tapes(tape) };
            if (ring && !_ringMemo.ContainsKey(at)) _ringMemo[at] = new RingMemo();
            var done = "";
            var unmirrored = !seeding && !ring && _unmirror is { } reprieve && reprieve == (label, number, false);
            var withoutRoom = !seeding && _unroom is { } decided && decided == (label, number);
            var restated = rules with { WithoutRoom = withoutRoom || rules.WithoutRoom, RunWraps = _seeking || rules.RunWraps, OneRunAbove = SeeksOneRun ? 1024 : rules.OneRunAbove };
            if (restated.SideSteps)
            {
                restated = restated with
                {
                    SideSteps = !sideStepRefused && rung is null && (sweep == 0 || Held is { Rung: null }),
                };
            }
            // A tape is replayed only for an argument that matches exactly: the same sizing and
            // rung objects by reference and equal rules. Otherwise the order is laid out again.
            if (replayable && _noFit.TryGetValue((at, upper, _stackedLevel, _withFlow, tightDeparture, number, sweep), out var argument)
                && ReferenceEquals(argument.Item2, adapted) && ReferenceEquals(argument.Item4, rung) && argument.Item3 == restated)
            {
                // The same question met before with no fit: its tape is replayed instead of laying the
                // order out again (RESEARCH_PLAN section 38.168).
                var replayCancelled = false;
                // The replay charges the recorded work to the budget. If it cannot be charged in
                // full, the call stops, and a cancel marks Stopped.
                var kept = Bank!.TryBank(orientationBudget, argument.Item5.Runs, out replayCancelled);
                spent += orientationBudget.Spent;
                var cut = label + " variant " + number.ToString(CultureInfo.InvariantCulture);
                if (!kept) { Notes.Add(cut + " Interrupted"); if (replayCancelled) Stopped = true; else Cut(token); return Tried.Stop; }
                // A replayed entry is removed, so each stored no-fit is replayed at most once.
                _noFit.Remove((at, upper, _stackedLevel, _withFlow, tightDeparture, number, sweep));
                Notes.Add(cut + " FreeNoFit as in " + argument.Item1);
                continue;
            }
            var box = seeding ? FreePlacement.DrawSeeded(adapted, departure, orientationBudget, out done, sweep, rules with { WithoutCommonRows = true }, rung)
                : FreePlacement.Draw(adapted, departure, ring ? 4 + number : number, orientationBudget, sweep, restated with { WithoutCommonRows = true }, rung, rowsPerLane, ring ? _ringMemo[at] : null, unmirrored, Bank);
            spent += orientationBudget.Spent;
            if (seeding) _seedSpent += orientationBudget.Spent;
            // Unseeded, unstepped passes outside seeking get the common-rows attempt, which
            // charges its own work to spent.
            if (!seeding && rung is null && !_seeking) box = OnCommonRows(box, restated, (r, rb) => FreePlacement.Draw(adapted, departure, ring ? 4 + number : number, rb, sweep, r, rung, rowsPerLane, ring ? _ringMemo[at] : null, unmirrored, Bank), ref spent, budget, token);
            // A one-time relaxation is cleared once it has been used, unless the draw was
            // interrupted and will run again.
            if (unmirrored && box.Refusal != "Interrupted") _unmirror = null;
            if (withoutRoom && box.Refusal != "Interrupted") _unroom = null;
            var tried = seeding ? $"{label} ({done})" : label + " variant " + number.ToString(CultureInfo.InvariantCulture);
            // A route-not-found counts as drawn for the one-run retry: only orientations that all
            // find no fit trigger the retry.
            if (box.Drawing is not null || box.Refusal == "FreeRouteNotFound")
            {
                anyDrawn = true;
            }
            else if (box.Refusal == "FreeNoFit")
            {
                anyNoFit = true;
            }
            if (box.Drawing is null)
            {
                // The seed's step ran out of its own allowance, not the call's budget: the allowance is
                // marked spent and the next orientation goes on (RESEARCH_PLAN section 38.171).
                if (box.Refusal == "Interrupted" && seeding && budgetLimit < cutShortLimit && !box.Detail.EndsWith(" Cancelled", StringComparison.Ordinal))
                {
                    _seedSpent = 3000000L;
                    Notes.Add(tried + " FreeSeedAllowance");
                    continue;
                }
                // An interrupt from a cancel sets Stopped; any other interrupt is a budget cut
                // recorded through Cut.
                if (box.Refusal == "Interrupted") { Notes.Add(tried + " Interrupted"); if (box.Detail.EndsWith(" Cancelled", StringComparison.Ordinal)) Stopped = true; else Cut(token); return Tried.Stop; }
                Notes.Add(tried + " " + box.Refusal + (ring ? " (work " + orientationBudget.Spent.ToString(CultureInfo.InvariantCulture) + ")" : ""));
                // A no-fit pass whose tape ran complete keeps the order as a replayable argument for a
                // later sweep (RESEARCH_PLAN section 38.157).
                if (tape is not null && tape.Complete && box.Refusal == "FreeNoFit" && NoFitRepeat(sweep, tightDeparture) is int omit)
                    _noFit[(at, upper, _stackedLevel, _withFlow, tightDeparture, number, omit)] = (tried, adapted, restated, rung, tape);
                if (ring && box.Refusal == "FreeNoFit") _ringNoFit.Add((at, tightDeparture, sweep, number));
                if (ring && box.Refusal == "FreeRingNoFit") { _ringNoFit.Add((at, tightDeparture, -1, number)); _ringNoFit.Add((at, tightDeparture, -1, number ^ 1)); }
                continue;
            }
            // The cut-short state, including the held drawing from before, is kept so the stage
            // can lay the pass again from this orientation.
            if (box.CutShort && !_seeking && limit < budgetLimit)
            {
                // The pass may be cut short: it is laid again from its start when the stage goes on
                // (RESEARCH_PLAN section 36.15).
                _cutShort = true;
                _cutVariant = _variant;
                _beforeCut = (Held, _heldAt, _heldUpper, _heldDisplacement);
                Notes.Add(tried + " cut short by this call's work: laid out again when the stage goes on");
            }
            if (Upward(box, ring) is { } upwardWhy) { Notes.Add(tried + upwardWhy); continue; }
            // A lane reading that runs across the slide as a whole, one row, is offered as the recovery
            // (RESEARCH_PLAN section 38.146, 38.147).
            var stacked = false;
            // A recovery drawing costs one unit per node plus one per run member. For example, 12
            // nodes and 5 run members cost 17, charged before TopDown runs.
            if (_recovering && !ring && RecoveryReading.Reads(_read.Direction, _read.LaneCount) && box.Record is { } laid && box.Drawing is { } stacking)
            {
                // The reading costs one unit per node and one per run member.
                var cost = stacking.Nodes.Length + RecoveryReading.Members(laid.Runs);
                if (spent + cost > budget || Cut(token)) { Notes.Add(tried + " Interrupted"); return Tried.Stop; }
                spent += cost;
                if (RecoveryReading.TopDown(_read.Direction, _read.LaneCount, laid.Runs, Centres(stacking)) is { } top)
                {
                    var wanted = _selection.Wants(top);
                    // The top string is compared with the exact text of the last-resort row
                    // reading, so that text must match what TopDown returns.
                    Notes.Add(tried + (wanted || top != " runs across the slide as a whole, one row: kept as the recovery's last resort" ? top : " runs across the slide as a whole, one row: not kept, " + (_selection.Chosen is not null ? "a drawing that goes downward is held" : "a row is kept already")));
                    if (!wanted) continue;
                    stacked = true;
                }
            }
            if (_seeking)
            {
                if ((Unclean(box) ?? EndsNearer(box)) is { } off)
                {
                    Notes.Add(tried + off + ", the held drawing stands");
                    continue;
                }
            }
            // A size with no room for some plain line does not keep a drawing that reads against the
            // direction (RESEARCH_PLAN section 36.48, 36.96).
            if (Rival(at) && NoRoom(at) && (box.Against > 0 || box.ReadsAgainst))
            {
                Notes.Add(tried + " reads against the direction, ahead of the plain own size: the size ends");
                _refused[at] = true;
                return Tried.SizeRefused;
            }
            if (Onward is not null && !OnwardWeighs(box, rung)) continue;
            var corners = _rules.StartCorners ? PlacementRules.Corners(context, box.Drawing) : 0;
            // The drawing turns as few nodes as the held one (RESEARCH_PLAN section 37.80).
            var earlier = Held;
            var turned = earlier is null ? 0 : box.CompareReading(earlier.Drawn);
            // Form is compared only when both drawings name their kinds (RESEARCH_PLAN section 37.90).
            var explored = earlier is not null && box.Kinds is not null && earlier.Drawn.Kinds is not null;
            var form = explored ? box.CompareForm(earlier!.Drawn) : 0;
            var ahead = earlier is null ? 0 : box.StraightAhead(earlier.Drawn);
            var reading = seeding ? Displacement(box.Drawing) : 0.0;
            var settled = false;
            if (seeding && Held is not null && _heldAt == at)
            {
                // Nearness is one reading: a drawing that left the reference closer overall is not held
                // against one whose nodes sit nearer on balance (RESEARCH_PLAN section 36.28).
                if (reading >= _heldDisplacement)
                {
                    Notes.Add(tried + " nodes " + reading.ToString("0.###", CultureInfo.InvariantCulture) + " pt from the reference in all, not nearer");
                    continue;
                }
                settled = true;
            }
            else if (_relaxations.LineCrossings && Held is { } heldCrossing && CrossingCount(box.Drawing) is var taken && CrossingCount(heldCrossing.Drawing) is var keptCrossings && taken != keptCrossings)
            {
                // Fewer line crossings are the whole reading (RESEARCH_PLAN section 37.19).
                if (taken > keptCrossings) { Notes.Add(tried + " " + taken.ToString(CultureInfo.InvariantCulture) + " crossing(s), not fewer"); continue; }
                settled = true;
            }
            // A drawing folded by the straight-on trunks and laid from the far side across the flow does
            // not replace the held drawing (RESEARCH_PLAN section 38.215).
            if (!settled && !seeding && KeepsNearSide(box.StraightOnTrunk, number, Held?.Variant)) { Notes.Add(tried + " drawn by straight-on trunks, laid from the far side across the flow: the held drawing stands"); continue; }
            // Replacement is weighed only against a held drawing with the same label, a same-size
            // sweep replacement, or when both sizes are rivals; other cases fall through and the
            // new drawing replaces the held one.
            if (!settled && Held is { } heldNow
                && (turned == 0 && ahead > 0 || !Rival(_heldAt) || !NoRoom(_heldAt) || !Rival(at) || NoRoom(at) || heldNow.Drawn.Bends <= box.Bends + 1L && heldNow.Drawn.Snakes <= box.Snakes)
                && (heldNow.Name == label || _rules.SweepReplacement && _heldAt == at && (_order is null || _behind) || Rival(_heldAt) && Rival(at)))
            {
                // Among readings that agree, fewer bends then fewer corners held first (RESEARCH_PLAN
                // section 36.58); this drives the behind sweeps as well.
                var replaces = turned < 0 || turned == 0 && (ahead < 0 || ahead == 0 && (Replaces(corners, box.Bends, box.Cost, heldNow.Corners, heldNow.Drawn.Bends, heldNow.Drawn.Cost, box.Drawing.Routes.Length, _rules.BendsBeforeCost, form) || !ring && PlainBreaksTie(number, box, corners, heldNow)));
                if (!replaces)
                {
                    Notes.Add(tried + (turned > 0 ? AgainstReading(box, heldNow.Drawn, ", not fewer") : ahead > 0 ? " turning round a fold, the held drawing turning straight" : corners > heldNow.Corners ? " " + corners.ToString(CultureInfo.InvariantCulture) + " start(s) and end(s) off their corners, not fewer" : corners == heldNow.Corners ? " route length " + box.RouteLength.ToString(CultureInfo.InvariantCulture) + " pt, not shorter" : " " + box.Bends.ToString(CultureInfo.InvariantCulture) + " bends, over 0.2 bends per line more for fewer starts and ends off their corners"));
                    continue;
                }
            }
            // The budget is checked again before validation, so validation never starts on a spent
            // budget.
            if (spent >= budget || Cut(token))
            {
                return Tried.Stop;
            }
            var validate = declaredInset ? NodeInset.Minimum(box.Drawing, context) : box.Drawing;
            // The inset-sized bodies are declared once (RESEARCH_PLAN section 36.54).
            validate = NodeIconLayout.Declare(validate, context);
            // A stepped drawing is validated at its own size's basis (RESEARCH_PLAN section 36.33).
            var held = rung is not null ? UniformScaleDrawing.Scale(validate, rung) : validate;
            // A stepped drawing's validation measures the stepped routes against the canvas it is read on
            // (RESEARCH_PLAN section 37.198).
            var validateContext = rung is null ? context : context.AtCanvasOf(_read);
            // A drawing with partitions is checked as classified, every other one as unclassified
            // (RESEARCH_PLAN section 38.206).
            var routeCap = box.Record.Partitions.IsEmpty ? ValidationCapability.LinkCompactLanes4 : ValidationCapability.LinkCompactLanes4Structural;
            // Validation always gets at least one unit so it can report instead of failing at
            // zero; tight departure validates at 8 and the default at 14.
            var checkedBox = AdomainValidator.Validate(validateContext, held.GeometryJson, tightDeparture ? 8f : 14f, DrawingConvention.V45R9, routeCap, _relaxations, Math.Max(1L, budget - spent), token);
            spent += checkedBox.Validated?.Spent ?? checkedBox.Failure!.Spent;
            var validated = checkedBox.Validated;
            // The engine's own permission refuses the drawing too (RESEARCH_PLAN section 38.183).
            if (validated is null || Refuses?.Invoke(box) == true)
            {
                // A retried order keeps its mirror and pattern: only the rejected part is relaxed
                // (RESEARCH_PLAN section 36.83, 36.95).
                var keepLine = box.Mirrored && !seeding;
                if (keepLine) _unmirror = (label, number, false);
                var keepRoom = !keepLine && !seeding && !withoutRoom && box.RoomDecided;
                if (keepRoom) _unroom = (label, number);
                var sideStepWasRefused = !keepLine && !keepRoom && !seeding && box.SideStepped;
                if (sideStepWasRefused) _unside = (label, number, false);
                if (spent >= budget || Cut(token))
                {
                    return Tried.Stop;
                }
                Notes.Add(tried + (box.Mirrored ? " mirrored along the flow" : "") + " refused by the validator: " + checkedBox.Failure?.Rules.FirstOrDefault().ToString() + (keepLine ? "; laid out again as laid" : keepRoom ? "; laid out again without the room term" : sideStepWasRefused ? "; laid out again without side steps" : ""));
                if (keepLine || keepRoom || sideStepWasRefused) _variant--;
                continue;
            }
            if (Held is not null && Held.Name == label)
            {
                Notes.Add(label + " variant " + Held.Variant.ToString(CultureInfo.InvariantCulture) + (turned < 0 ? AgainstReading(Held.Drawn, box, ", more") : Held.Corners > corners ? " " + Held.Corners.ToString(CultureInfo.InvariantCulture) + " start(s) and end(s) off their corners, more" : Held.Corners < corners ? " " + Held.Drawn.Bends.ToString(CultureInfo.InvariantCulture) + " bends, over 0.2 bends per line more for fewer starts and ends off their corners" : " route length " + Held.Drawn.RouteLength.ToString(CultureInfo.InvariantCulture) + " pt, longer"));
            }
            else if (Held is { } held2 && Rival(_heldAt) && Rival(at))
            {
                Notes.Add(held2.Name + " variant " + held2.Variant.ToString(CultureInfo.InvariantCulture) + " replaced by " + tried + ", which ranks ahead");
            }
            // The validated drawing is the scaled one, held, while box keeps the unscaled layout
            // the ranking compares.
            var found = new FreeHeld(box, held, validated, validateContext, label, rung, number, departure, corners, context, declaredInset, 0);
            if (Onward is not null)
            {
                // The running slide-wide pass ranks this size's drawing ahead of the frontier
                // (RESEARCH_PLAN section 28.6, 35.42).
                OnwardOffer(found, tried, ref spent, budget, token);
                if (Stopped) return Tried.Stop;
            }
            else if (!_recovering || _selection.Offer(new KeptRow(found, at, upper), stacked ? " runs across the slide as a whole, one row: kept as the recovery's last resort" : null))
            {
                Held = found;
                // Seeking ends only once a held drawing neither reads against the direction nor
                // folds back.
                if (!box.ReadsAgainst && !box.FoldsBack) _seeking = false;
                _heldAt = at;
                _heldUpper = upper;
                _heldDisplacement = reading;
            }
        }
        if (_cutShort)
        {
            // The pass stays open: it is laid again from the cut orientation (RESEARCH_PLAN section 36.21).
            _variant = _cutVariant;
            return Tried.Stop;
        }
        // A one-run size whose orientations found no fit and drew nothing is sized once more with tight
        // boxes and tried again (RESEARCH_PLAN section 36.78).
        if (oneRunSettled && anyNoFit && !anyDrawn)
        {
            // The one-run retry always sizes with the header minimum when the header may yield,
            // like the tight sizing at the start.
            var kept = _aspects.TryGetValue(at, out var widths) ? widths : ((int, int)?)null;
            var ran = _rules.HeaderYield ? textCtx.WithHeaderMinimum(NodeInset.Side) : textCtx;
            var given = FreePlacementStage.Sized(ran, ((IContentNeedProvider)provider).Tight, false, budget - spent, token, out var lifted, out var why, kept);
            spent += lifted;
            if (given is null && (Cut(token) || spent >= budget))
            {
                return Tried.Stop;
            }
            // The retry ran whether or not it settled: it is never spent again for this size.
            (_noRunTried ??= new bool[_sizes.Count])[at] = true;
            Notes.Add(rule.ToString() + ": the default inset does not fit one run, " + (given is not null ? "tight boxes" : "the default boxes kept, the tight ones " + why));
            if (given is not null)
            {
                _sized[at] = given;
                (_tightRung ??= new bool[_sizes.Count])[at] = true;
                // The new tight sizing restarts at the first orientation with a fresh recursive
                // pass over the same place.
                _variant = 0;
                return TryPass(at, upper, place, sweeps, ref spent, budget, token, provider, ownSizeOnly, out pass);
            }
        }
        // A seeking pass is not recorded as tried or completed, so the full pass still runs later.
        if (!_seeking) { _passesTried.Add((at, upper, place)); _completed.Add((at, upper, _stackedLevel, _withFlow, place)); }
        return Tried.Done;
    }
}
