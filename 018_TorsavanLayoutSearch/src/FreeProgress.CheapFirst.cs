/*
 * Searches through a fixed ordering of candidate passes for a layout drawing, keeping the best
 * validated result in Held and making notes on each choice. CheapFirst and Stacked are resumable:
 * their step counters and per-step variant counters are fields, so a call that runs out of budget
 * or is cut can pick up at the same step next time. After each pass, SameDirection may try up to
 * four same-direction variants. Each variant is drawn, may be redrawn with common rows by
 * OnCommonRows, and is compared against the held drawing. It is then validated before it replaces
 * Held or is offered onward. Replaces sets the shared ordering of corners, bends and cost, and the
 * Nudge methods split one budget across the jog and corner stages.
 */
using System.Globalization;
using System.Text.Json;
using Torsavan.Layout.Candidate;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;
using Torsavan.Layout.Validation;

namespace Torsavan.Layout.Search;

internal sealed partial class FreeProgress
{
    /// <summary>
    /// Lists the names of sizes whose no-run trial flag is set and for which Inset holds. It is
    /// empty until the flag array has been allocated.
    /// </summary>
    internal IReadOnlyList<string> NoRunTight
    {
        get
        {
            // Copied into a local so that the null check narrows it for the lambda below.
            bool[]? tried = _noRunTried;
            if (tried is null)
                return [];
            return [.. Enumerable.Range(0, _sizes.Count)
                .Where(at => tried[at] && Inset(at))
                .Select(at => _sizes[at].Item1)];
        }
    }
    /// <summary>
    /// Returns false when the work stops early: a Stop from Try or from the same-direction pass, or
    /// own-size mode reaching steps for other sizes. Returns true only once both the ordered steps
    /// and the replacement sweep are finished. Since _step, _replaceStep, _variant and _same
    /// persist, a later call continues where this one left off.
    /// </summary>
    private bool CheapFirst(ref long spent, long budget, CancellationToken token,
                            ISyntheticSizeProvider provider, bool ownSizeOnly, int sweeps, int passes)
    {
        // The order is built once, so the sweeps and passes given on later calls do not reshape
        // it.
        _order ??= CheapFirstOrder(sweeps, passes);
        while (_step < _order.Count)
        {
            (int at, bool upper, int pass, int rank) = _order[_step];
            // Once a drawing is held, only its own step and steps whose rank is not worse than the
            // held rank are tried. Steps already marked tried are skipped when the call is
            // resumed.
            if ((Held is null || _heldStep == _step || rank <= _heldRank)
                && (_stepTried is null || !_stepTried[_step]))
            {
                // Steps from _ownSteps on belong to other sizes, so own-size mode stops here and
                // only reports whether this size is at its first rung.
                if (ownSizeOnly && _step >= _ownSteps)
                {
                    AtFirstRung = _sizes[at].Item3 is not null || TightBoxes(at);
                    return false;
                }
                FreeHeld? before = Held;
                Tried tried = Try(at, upper, pass, sweeps, ref spent, budget, token, provider,
                    ownSizeOnly, out PassAt passAt);
                // A stopped step is left unmarked so that a resumed call retries it. Deferred
                // (size, upper) pairs stay unmarked as well.
                if (tried != Tried.Stop && !_deferred.Contains((at, upper)))
                    (_stepTried ??= new bool[_order.Count])[_step] = true;
                // A reference comparison detects whether Try installed a new holder.
                if (!ReferenceEquals(Held, before))
                {
                    // No note is made when the same step improves its own holder.
                    if (before is not null && _heldStep != _step)
                        Notes.Add($"{before.Name} variant {before.Variant.ToString(CultureInfo.InvariantCulture)}"
                                  + $" replaced by {Held!.Name} variant {Held.Variant.ToString(CultureInfo.InvariantCulture)}, which ranks ahead");
                    _heldStep = _step;
                    _heldRank = rank;
                    _heldUpper = upper;
                    // The sweep cap is fixed once, at the first replacement; a negative value
                    // means it has not been set yet.
                    if (_rules.SweepReplacement && _sweepCap < 0)
                        _sweepCap = SweepCap(spent);
                }
                if (tried == Tried.Stop)
                    return false;
                // The same-direction pass runs only when Newspaper runs are allowed, the size was
                // not refused and this step holds the drawing or an onward target exists. One more
                // condition must hold: a pass left open by an earlier call, a held drawing that is
                // neither same-direction nor one-way, the same-direction onward rule, or an onward
                // target.
                if (tried != Tried.SizeRefused && (_heldStep == _step || Onward is not null)
                    && (_sameOpen || Held?.Drawn is { SameDirection: false, OneWay: false }
                        || SameDirectionHeldOnward || Onward is not null)
                    && _rules.NewspaperRuns)
                {
                    // _sameOpen stays true if SameDirection stops. A resumed call then re-enters
                    // the pass at the saved _same, even if the conditions above no longer hold.
                    _sameOpen = true;
                    if (!SameDirection(ref spent, budget, token, passAt))
                        return false;
                    _sameOpen = false;
                }
            }
            _step++;
            _variant = 0;
            _same = 0;
        }
        // The replacement sweep revisits only the steps ranked after the held rank that share the
        // held size and upper flag. It ends once the spend measured by Taken reaches the sweep
        // cap.
        while (_rules.SweepReplacement && Held is not null && _replaceStep < _order.Count)
        {
            (int at, bool upper, int pass, int rank) = _order[_replaceStep];
            if (rank > _heldRank && at == _heldAt && upper == _heldUpper)
            {
                if (_sweepCap >= 0 && Taken(spent) >= _sweepCap)
                    break;
                _behind = true;
                Tried tried = Try(at, upper, pass, sweeps, ref spent, budget, token, provider,
                    ownSizeOnly, out _);
                _behind = false;
                if (tried == Tried.Stop)
                    return false;
            }
            _replaceStep++;
            _variant = 0;
            _same = 0;
        }
        return true;
    }
    internal bool HeldUpper => _heldUpper;
    /// <summary>
    /// Redraws a drawing with common rows allowed, and keeps the redraw only if it reads no worse
    /// than the original and StraightAhead favours it. Without a drawing, when common rows do not
    /// fit, on straight turns, when the rules already exclude common rows or when no budget is
    /// left, the original is returned untouched.
    /// </summary>
    private FreeOutcome OnCommonRows(FreeOutcome own, FreeRules rules,
                                     Func<FreeRules, StageBudget, FreeOutcome> draw,
                                     ref long spent, long budget, CancellationToken token)
    {
        if (own.Drawing is null || !own.CommonFits || own.StraightTurns || rules.WithoutCommonRows
            || spent >= budget)
            return own;
        if (Held is { } held)
        {
            // If the original already reads worse than the held drawing, or reads equal with two
            // or more extra bends, the redraw is skipped to save budget.
            int reading = own.CompareReading(held.Drawn);
            if (reading > 0 || reading == 0 && own.Bends > held.Drawn.Bends + 1)
                return own;
        }
        StageBudget common = new(budget - spent, token) { Recorder = Tapes() };
        FreeOutcome drawn = draw(rules, common);
        spent += common.Spent;
        if (drawn.Drawing is null)
            return own;
        if (drawn.CompareReading(own) > 0 || drawn.StraightAhead(own) >= 0)
            return own;
        return drawn;
    }
    internal Func<FreeOutcome, bool>? Refuses { get; init; }
    /// <summary>
    /// Returns the first reason, in a fixed order, why the behind drawing loses on reading to the
    /// ahead one. The last branch counts lines against the reading direction and appends the tail.
    /// </summary>
    private static string AgainstReading(FreeOutcome behind, FreeOutcome ahead, string tail)
    {
        if (behind.ReadsAgainst && !ahead.ReadsAgainst)
            return " reading against the direction";
        if (behind.ReadsAgainst == ahead.ReadsAgainst && behind.StartsOff > ahead.StartsOff)
            return $" {behind.StartsOff.ToString(CultureInfo.InvariantCulture)} source(s) off the flow-start side";
        if (behind.StackedAgainst && !ahead.StackedAgainst)
            return " its runs stacked against the flow";
        if (behind.StepsBack && !ahead.StepsBack && behind.Against <= ahead.Against)
            return " its runs stepping against the reading order";
        return $" {behind.Against.ToString(CultureInfo.InvariantCulture)} line(s) against the reading direction{tail}";
    }
    private bool SameDirectionHeldOnward => _rules.SameDirectionOnward && Held?.Drawn?.SameDirection == true;
    /// <summary>
    /// Draws same-direction variants 0 to 3 for a pass; named passes marked as seeded are passed
    /// over. Returns false on budget, cut, seek end or interruption, with _same left at the variant
    /// to resume from.
    /// </summary>
    private bool SameDirection(ref long spent, long budget, CancellationToken token, PassAt pass)
    {
        if (pass.Name is null || pass.Name.Contains(", seeded", StringComparison.Ordinal))
            return true;
        (string name, AdmittedContext read, AdaptedRequest? adapted, Dyadic departure, int sweep,
            UniformScale? rung, bool rowsPerLane, _, bool tight, _) = pass;
        // Stacked lanes are kept only at stacked level 2 or higher.
        FreeRules passRules = _rules with { SameDirectionPass = true,
            StackedLanes = _rules.StackedLanes && _stackedLevel >= 2, DeclaredInset = pass.Inset,
            HoldTrunkTrials = _trialsHeld };
        for (; _same < 4; _same++)
        {
            if (spent >= budget || Cut(token))
                return false;
            if (_seeking && spent >= _seekEnd)
                return false;
            // While seeking, only variant 0 is drawn; the others are skipped without spending.
            if (_seeking && _same != 0)
                continue;
            StageBudget stage = new((_seeking ? Math.Min(budget, _seekEnd) : budget) - spent, token) { Recorder = Tapes() };
            // Set after the validator refused a mirrored drawing of this very name and variant, so
            // the retry is drawn unmirrored.
            bool unmirrored = _unmirror is (string n, int v, true) && n == name && v == _same;
            FreeRules sizeRules = _seeking
                ? passRules with { RunWraps = true, OneRunAbove = SeeksOneRun ? 1024 : passRules.OneRunAbove } : passRules;
            if (_unside is (string sn, int sv, true) && sn == name && sv == _same)
                sizeRules = sizeRules with { SideSteps = false };
            // Drawn first without common rows; OnCommonRows then decides whether the common-row
            // redraw wins.
            FreeOutcome outcome = FreePlacement.Draw(adapted!, departure, _same, stage,
                sweep, sizeRules with { WithoutCommonRows = true }, rung, rowsPerLane, null, unmirrored, Bank);
            spent += stage.Spent;
            outcome = OnCommonRows(outcome, sizeRules, (r, rb) => FreePlacement.Draw(adapted!, departure, _same,
                rb, sweep, r, rung, rowsPerLane, null, unmirrored, Bank), ref spent, budget, token);
            // An uninterrupted attempt consumes the unmirror request, so the retry happens only
            // once.
            if (unmirrored && outcome.Refusal != "Interrupted")
                _unmirror = null;
            string prefix = $"{name} variant {_same.ToString(CultureInfo.InvariantCulture)} in same-direction runs";
            if (outcome.Drawing is null)
            {
                if (outcome.Refusal == "Interrupted")
                {
                    Notes.Add(prefix + " Interrupted");
                    if (outcome.Detail.EndsWith(" Cancelled", StringComparison.Ordinal))
                        Stopped = true;
                    else
                        Cut(token);
                    return false;
                }
                Notes.Add($"{prefix} {outcome.Refusal}");
                continue;
            }
            // While seeking, Unclean or else EndsNearer gives a reason to reject the drawing; null
            // means neither objects.
            if (_seeking && (Unclean(outcome) ?? EndsNearer(outcome)) is { } gap)
            {
                Notes.Add($"{prefix}{gap}, the held drawing stands");
                continue;
            }
            if (KeepsNearSide(outcome.StraightOnTrunk, _same, Held?.Variant))
            {
                Notes.Add($"{prefix} drawn by straight-on trunks, laid from the far"
                          + " side across the flow: the held drawing stands");
                continue;
            }
            // Relies on Held or Onward being set; the caller enters this pass only when this step
            // holds the drawing or an onward target exists.
            FreeHeld best = (Held ?? Onward)!;
            // The corners the terminal equality compares with, computed once and carried
            // into FreeHeld.
            int startCorners = _rules.StartCorners
                ? PlacementRules.Corners(read, outcome.Drawing) : 0;
            int reading = outcome.CompareReading(best.Drawn);
            int form = reading == 0 ? outcome.CompareForm(best.Drawn) : 0;
            // Without an onward target, the variant wins on better reading, then on better form at
            // equal reading. At full equality it wins only against a same-direction holder,
            // through Replaces or the even-variant tie-break. form is 0 whenever reading differs,
            // so form < 0 implies equal reading.
            if (!(Onward is not null
                    ? OnwardWeighs(outcome, rung)
                    : reading < 0 || form < 0 || reading == 0 && form == 0
                        && best.Drawn.SameDirection
                        && (Replaces(startCorners, outcome.Bends,
                            outcome.Cost, best.Corners, best.Drawn.Bends, best.Drawn.Cost, outcome.Drawing.Routes.Length,
                            _rules.BendsBeforeCost)
                            || PlainBreaksTie(_same, outcome, startCorners, best))))
            {
                Notes.Add($"{prefix}{(reading > 0 ? AgainstReading(outcome, best.Drawn, ", not fewer") : $" {outcome.Bends.ToString(CultureInfo.InvariantCulture)} bends, not held")}");
                continue;
            }
            if (spent >= budget || Cut(token))
                return false;
            // Inset passes are reduced to the minimum inset before declaring icons. The result is
            // then scaled to the rung, and geometry is read at the canvas of _read when scaled.
            MaterializedDrawing transformed = NodeIconLayout.Declare(pass.Inset
                ? NodeInset.Minimum(outcome.Drawing, read) : outcome.Drawing, read);
            MaterializedDrawing byRung = rung is null ? transformed : UniformScaleDrawing.Scale(transformed, rung);
            AdmittedContext geometryRead = rung is null ? read : read.AtCanvasOf(_read);
            // Drawings whose record has partitions are validated with the structural capability.
            ValidationCapability capability = outcome.Record.Partitions.IsEmpty
                ? ValidationCapability.LinkCompactLanes4 : ValidationCapability.LinkCompactLanes4Structural;
            // The tolerance is 8 for tight passes and 14 otherwise, and the validator gets at
            // least one unit of budget.
            ValidationOutcome checkedOutcome = AdomainValidator.Validate(geometryRead,
                byRung.GeometryJson, tight ? 8f : 14f,
                DrawingConvention.V45R9, capability,
                _relaxations, Math.Max(1, budget - spent), token);
            spent += checkedOutcome.Validated?.Spent ?? checkedOutcome.Failure!.Spent;
            // A drawing the validator accepts can still be refused by the Refuses hook; the note
            // then shows no rule, since there is no failure.
            if (checkedOutcome.Validated is null || (Refuses?.Invoke(outcome) ?? false))
            {
                // A mirrored refusal is remembered on its own, so the retried variant does
                // not repeat the mirror.
                if (outcome.Mirrored)
                    _unmirror = (name, _same, true);
                // A flipped side step that failed is tried once again without side steps.
                bool sideRefused = !outcome.Mirrored && outcome.SideStepped;
                if (sideRefused)
                    _unside = (name, _same, true);
                if (spent >= budget || Cut(token))
                    return false;
                Notes.Add($"{prefix}{(outcome.Mirrored ? " mirrored along the flow" : "")}" +
                    $" refused by the validator: {checkedOutcome.Failure?.Rules.FirstOrDefault()}" +
                    $"{(outcome.Mirrored ? "; laid out again as laid"
                        : sideRefused ? "; laid out again without side steps" : "")}");
                // Undoes the loop increment so that the same variant is drawn again unmirrored or
                // without side steps.
                if (outcome.Mirrored || sideRefused)
                    _same--;
                continue;
            }
            if (Onward is not null)
            {
                OnwardOffer(new FreeHeld(outcome, byRung, checkedOutcome.Validated,
                    geometryRead, name, rung, _same, departure, startCorners, read, pass.Inset, 0), prefix, ref spent, budget, token);
                if (Stopped)
                    return false;
            }
            else
            {
                Notes.Add($"{best.Name} variant {best.Variant.ToString(CultureInfo.InvariantCulture)} replaced by {prefix}, {outcome.Bends.ToString(CultureInfo.InvariantCulture)} bends");
                // A holder found while seeking takes the pass name and moves the held size to _at;
                // otherwise the previous holder's name is kept.
                bool seeking = _seeking;
                Held = new FreeHeld(outcome, byRung, checkedOutcome.Validated,
                    geometryRead, seeking ? name : best.Name, rung, _same, departure, startCorners, read, pass.Inset, 0);
                if (seeking)
                    { _heldAt = _at; _heldUpper = rowsPerLane || pass.Ring; }
                // Seeking ends at the first accepted drawing that neither reads against the
                // direction nor folds back.
                if (!outcome.ReadsAgainst && !outcome.FoldsBack)
                    _seeking = false;
            }
        }
        return true;
    }
    /// <summary>
    /// Tries stacked levels 2 and then 3, each with the cheap passes for every size first, then the
    /// late passes, each with and without flow. With sweeps 5 under tight departure, cheap is
    /// min(3,5)×2 = 6; with passes 8, the early round covers passes 0–5 and the late round 6–7.
    /// Returns true at the first held drawing or when the allowance or order runs out.
    /// </summary>
    private bool Stacked(ref long spent, long budget, CancellationToken token,
                         ISyntheticSizeProvider provider, int sweeps, int passes)
    {
        if (_stackedOrder is null)
        {
            int cheap = Math.Min(3, sweeps) * (_rules.TightDeparture ? 2 : 1);
            _stackedOrder = new();
            foreach (int level in new[] { 2, 3 })
                foreach (bool late in new[] { false, true })
                    for (int at = 0; at < _sizes.Count; at++)
                        for (int pass = late ? cheap : 0; pass < (late ? passes : cheap); pass++)
                            foreach (bool withFlow in new[] { true, false })
                                _stackedOrder.Add((level, at, pass, withFlow));
        }
        long cap = StackedCap;
        while (_stackedStep < _stackedOrder.Count)
        {
            // A positive StackedCap is an allowance shared by all stacked steps; zero or less
            // means no allowance.
            if (cap > 0 && _stackedSpent >= cap)
            {
                Notes.Add($"the stacked levels' allowance of {cap.ToString(CultureInfo.InvariantCulture)} units ended with no drawing");
                return true;
            }
            (int level, int at, int pass, bool withFlow) = _stackedOrder[_stackedStep];
            _stackedLevel = level;
            _withFlow = withFlow;
            long before = spent;
            // The budget is narrowed to what is left of the allowance.
            Tried tried = Try(at, true, pass, sweeps, ref spent,
                cap > 0 ? Math.Min(budget, spent + (cap - _stackedSpent)) : budget,
                token, provider, false, out _);
            _stackedSpent += spent - before;
            // A stop caused by using up the allowance is not treated as a stop. The step advances,
            // and the next loop turn reports the allowance as ended.
            if (tried == Tried.Stop && (cap <= 0 || _stackedSpent < cap))
                return false;
            if (Held is not null)
            {
                Notes.Add($"the stacked levels drew after {_stackedSpent.ToString(CultureInfo.InvariantCulture)} units");
                return true;
            }
            _stackedStep++;
            _variant = 0;
        }
        return true;
    }
    public long StackedCap { get; init; }
    private static ISyntheticSizeProvider? HalfInset(ISyntheticSizeProvider provider)
        => (provider as IContentNeedProvider)?.HalfInset;
    /// <summary>
    /// Fewer corners win when the bends stay within the cap PlacementRules.WithinBendsCap sets for
    /// the line count; more corners lose under the same test in reverse. At equal corners, a
    /// nonzero turns decides by its sign; otherwise the lower cost wins, unless bendsFirst is set
    /// and the bends differ. Every other case, including a corner difference that fails the bends
    /// cap, falls to fewer bends.
    /// </summary>
    internal static bool Replaces(int corners, long bends, long cost, int heldCorners, long heldBends,
                                  long heldCost, int lines, bool bendsFirst = false, int turns = 0)
    {
        if (corners < heldCorners && PlacementRules.WithinBendsCap(bends, heldBends, lines))
            return true;
        if (corners > heldCorners && PlacementRules.WithinBendsCap(heldBends, bends, lines))
            return false;
        if (corners == heldCorners && turns != 0)
            return turns < 0;
        if (corners == heldCorners && (!bendsFirst || bends == heldBends))
            return cost < heldCost;
        return bends < heldBends;
    }
    /// <summary>
    /// On an exact tie in corners, bends and cost, an even variant displaces an odd holder that is
    /// not one-way when PlainSideFirst is on.
    /// </summary>
    private bool PlainBreaksTie(int number, FreeOutcome drawn, int corners, FreeHeld held)
        => _rules.PlainSideFirst && number % 2 == 0 && held.Variant % 2 == 1 && !held.Drawn.OneWay
           && corners == held.Corners && drawn.Bends == held.Drawn.Bends && drawn.Cost == held.Drawn.Cost;
    private void LeaveCut() => _cutShort = false;
    // A drawing's displacement from the current geometry: the summed horizontal and
    // vertical shift of the centers of the nodes both place.
    internal double Displacement(MaterializedDrawing drawing)
    {
        ReferenceGeometry? geometry = _read.CurrentGeometry;
        if (geometry is null)
            return 0.0;
        Dictionary<string, (double X, double Y)> placed = new(StringComparer.Ordinal);
        foreach (ReferenceNode node in geometry.Nodes)
            placed[node.Id.Value] = (Exact(node.Box.X) + Exact(node.Box.Width) / 2.0,
                Exact(node.Box.Y) + Exact(node.Box.Height) / 2.0);
        double sum = 0.0;
        using JsonDocument document = JsonDocument.Parse(drawing.GeometryJson);
        foreach (JsonElement node in document.RootElement.GetProperty("nodes").EnumerateArray())
        {
            if (!placed.TryGetValue(node.GetProperty("nodeId").GetString()!, out (double X, double Y) from))
                continue;
            JsonElement box = node.GetProperty("box");
            double x = box.GetProperty("x").GetDouble() + box.GetProperty("width").GetDouble() / 2.0;
            double y = box.GetProperty("y").GetDouble() + box.GetProperty("height").GetDouble() / 2.0;
            sum += Math.Abs(x - from.X) + Math.Abs(y - from.Y);
        }
        return sum;
    }
    /// <summary>
    /// Mantissa times two to the exponent: mantissa 3 with exponent −1 gives 1.5.
    /// </summary>
    private static double Exact(Dyadic value)
        => (double)value.Mantissa * Math.Pow(2.0, value.Exponent);
    private bool Seeded(int at)
        => _sizes[at].Item1.EndsWith(SeededSize, StringComparison.Ordinal);
    /// <summary>
    /// Finds the other size whose name differs from this one only by the seeded suffix, in either
    /// direction, and returns its sized pair.
    /// </summary>
    private (AdmittedContext, AdaptedRequest)? SizedTwin(int at)
    {
        string name = _sizes[at].Item1;
        for (int other = 0; other < _sizes.Count; other++)
        {
            if (other != at && (_sizes[other].Item1 == name + SeededSize || name == _sizes[other].Item1 + SeededSize))
                return _sized[other];
        }
        return null;
    }
    /// <summary>
    /// Null unless seeding; otherwise tells whether the held drawing came from a seeded size.
    /// </summary>
    public string? Stability => _seeding
        ? Held is null || !Held.Name.Contains(SeededSize, StringComparison.Ordinal) ? "global" : "seeded"
        : null;
    internal string Census(FreeHeld best)
    {
        try
        {
            // An InvalidOperationException from building the census is turned into a fixed unread
            // note.
            return (_nudgeNote is { } note ? note + "; " : "") + NudgeCensus.Note(CensusOf(best));
        }
        catch (InvalidOperationException)
        {
            return "nudge-census/1: unread, an id the census cannot decode";
        }
    }
    private NudgeJogs.Applied CornerApply(MaterializedDrawing drawing,
        IReadOnlyList<NudgeCensus.Candidate> moves)
        => NudgeCorners.Apply(drawing, moves, _read.Direction,
            PlacementRules.ForwardEnds(_read));
    /// <summary>
    /// The jog and corner stages share one budget: Left is measured from Spent at entry, so the
    /// corner stage gets only what the jog stage left. Corners are skipped once the jog stage has
    /// stopped the search.
    /// </summary>
    internal void Nudge(long budget, CancellationToken token, bool corners = true)
    {
        long from = Spent;
        long Left() => budget - (Spent - from);
        if (_rules.JogNudge)
            Nudge(Left(), token,
                c => c.Jog.Plan, NudgeJogs.Apply, "nudge-jogs/1");
        if (corners && CornerNudge && !Stopped)
            Nudge(Left(), token, c => c.Corner.Plan, CornerApply, "nudge-corners/1");
    }
    /// <summary>
    /// Runs the corner stage alone, without checking the jog rule or CornerNudge.
    /// </summary>
    internal void NudgeCornersAhead(long budget, CancellationToken token)
        => Nudge(budget, token, c => c.Corner.Plan, CornerApply, "nudge-corners/1");
}
