using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Torsavan.Layout.Candidate;
using Torsavan.Layout.Model;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Scoring;

namespace Torsavan.Layout.Search;

internal sealed partial class FreeProgress
{
    /// <summary>The sized placement at a size with its name and inset, or null when the
    /// size was not sized.</summary>
    internal (string Name, AdmittedContext Context, AdaptedRequest Request, bool Inset)? Sizing(int at)
    {
        if (_sized[at] is not { } sized)
            return null;
        return (_sizes[at].Name, sized.Read, sized.Request, Inset(at));
    }

    internal int Places => _sizes.Count;

    /// <summary>Applies the return joins to the first sized request; false when no size
    /// was sized.</summary>
    public bool? ReturnJoinsApply(StageBudget budget)
    {
        // Only the first sized size in size order is used. Apply's null passes through.
        foreach (var sized in _sized)
        {
            if (sized is { } found)
                return ReturnJoins.Apply(found.Request.Request, budget);
        }
        // No sized size gives false, not null.
        return false;
    }

    private long Round(
        long budget, CancellationToken token, ISyntheticSizeProvider provider, Func<string, string> note)
    {
        var spent = 0L;
        var notes = Notes.Count;
        LeaveCut();
        _second = true;
        _defaultOnly = false;
        try
        {
            // Mode is 3 without labels after routing, 4 without crossing repair, and 5 with both.
            // The span below caps it at 3.
            var mode = !_rules.LabelsAfterRouting ? 3 : !_rules.CrossingRepair ? 4 : 5;
            var scheduleSpan = Math.Min(3, mode);
            // A tight departure doubles the steps, so each span is walked once per departure.
            var steps = scheduleSpan * (_rules.TightDeparture ? 2 : 1);
            var dark = new bool[_sizes.Count];
            // Two passes: the steps that open a schedule span first, then the others.
            foreach (var odd in new[] { false, true })
            for (var p = 0; p < _sizes.Count && Held is null; p++)
            for (var step = 0; step < steps && Held is null && !dark[p]; step++)
            {
                // Parsed as (step % scheduleSpan == 0) == odd. The first pass takes only the steps
                // that open a span and the second takes the rest. With a span of 3 and 6 steps,
                // that is 0 and 3 first, then 1, 2, 4 and 5.
                if (step % scheduleSpan == 0 == odd ||
                    _passesTried.Contains((p, false, step)))
                    continue;
                _variant = 0;
                _same = 0;
                var tried = Try(p, false, step, mode, ref spent, budget, token, provider, false, out _);
                // A stop still hands back whatever budget is left.
                if (tried == Tried.Stop)
                    return Math.Max(0, budget - spent);
                // A size that refuses sizing is marked dark and skips its remaining steps in both
                // passes.
                if (tried == Tried.SizeRefused)
                    dark[p] = true;
            }
            return Math.Max(0, budget - spent);
        }
        finally
        {
            _second = false;
            Spent += spent;
            // Inserted at the count taken on entry, so the round's summary precedes the notes the
            // round itself added. The finally block runs on early stops too.
            Notes.Insert(notes, note((Held is { } got ? "drawn at " + got.Name : "no drawing") +
                ", work " + spent.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        }
    }

    /// <summary>In the second round, refuses a drawing whose record reads a run of several
    /// members upward, when the flow runs sideways without lanes.</summary>
    private string? Upward(FreeOutcome drawn, bool ring)
    {
        // Applies only in the second round, to a non-ring sideways flow without lanes.
        if (_second && !ring && drawn.Record is not null && _read.LaneCount <= 0 &&
            (_read.Direction is FlowDirection.LeftRight or FlowDirection.RightLeft) &&
            drawn.Record.Runs.Any(r => r.Direction == "Up" && r.Members.Length > 1))
            return " has a column read upward, refused";
        return null;
    }

    /// <summary>Set by the session for every mechanism.</summary>
    public WorkBank? Bank { get; init; }

    public bool CornerNudge { get; init; }

    public bool NoFitReplay { get; init; }

    public bool RipUpReplay { get; init; }

    /// <summary>The sweep a no-fit retry repeats at: the first sweep of the tight boxes
    /// repeats at two, the fourth sweep at four, any other at none.</summary>
    private static int? NoFitRepeat(int sweep, bool tight) =>
        sweep is 0 && tight ? 2 : sweep is 3 ? 4 : null;

    /// <summary>
    /// Odd variants are the cross-reversed ones.
    /// </summary>
    internal static bool CrossReversed(int variant) => variant % 2 == 1;

    /// <summary>True for a marked cross-reversed variant when the held variant is not
    /// cross-reversed.</summary>
    internal static bool KeepsNearSide(bool marked, int variant, int? heldVariant) =>
        marked && heldVariant is { } heldAt && CrossReversed(variant) && !CrossReversed(heldAt);

    /// <summary>
    /// Indices are renumbered to positions in kept. The rival range becomes the first and last kept
    /// positions inside it, or -1 for both when none survive.
    /// </summary>
    private void KeepSizes(IReadOnlyList<int> kept, ref int rivalsFrom, ref int rivalsTo)
    {
        var sizes = new List<(string, AdmittedContext, UniformScale)>(kept.Count);
        var aspects = new Dictionary<int, (int W, int H)>();
        var routedAt = new List<int>();
        var (from, to) = (-1, -1);
        for (var k = 0; k < kept.Count; k++)
        {
            var i = kept[k];
            sizes.Add(_sizes[i]);
            if (_aspects.TryGetValue(i, out var aspect))
                aspects[k] = aspect;
            if (_rowsAt.Contains(i))
                routedAt.Add(k);
            if (rivalsFrom >= 0 && i >= rivalsFrom && i <= rivalsTo)
            {
                if (from < 0)
                    from = k;
                to = k;
            }
        }
        _sizes.Clear();
        _sizes.AddRange(sizes);
        _aspects.Clear();
        foreach (var (i, aspect) in aspects)
            _aspects[i] = aspect;
        _rowsAt.Clear();
        _rowsAt.UnionWith(routedAt);
        (rivalsFrom, rivalsTo) = (from, to);
    }

    /// <summary>Each size's read flags: the aspect it declares, its routed-row flag,
    /// and the rival group it stands in.</summary>
    internal IReadOnlyList<(string Name, (int W, int H)? Aspect, bool Routed, bool Rival)> SizeFlags =>
        [.. _sizes.Select((s, at) => (s.Item1, _aspects.TryGetValue(at, out var a) ? a : ((int W, int H)?)null,
            _rowsAt.Contains(at), Rival(at)))];

    /// <summary>The best drawing the onward cap accepted, or null. Once set, a
    /// drawing is better than it only with fewer bends.</summary>
    public FreeHeld? Onward { get; init; }

    public IReadOnlySet<(int Size, bool Upper, int Step, bool Reversed, int Mode)>? Laid { get; init; }

    /// <summary>Asked of a drawing with fewer bends than the fewest so far; when it answers
    /// false, the grid's drawing ranks ahead and the drawing is not kept.</summary>
    public Func<FreeProgress, FreeHeld, bool>? OnwardAhead { get; init; }

    public List<string> Weighed { get; } = [];

    public FreeHeld? Fewest { get; private set; }

    /// <summary>Takes the fewest-bend drawing, when there is one, as the held drawing.</summary>
    public void HoldFewest()
    {
        // Without a fewest drawing, Held is left as it is.
        if (Fewest is null)
            return;
        (Held, _heldAt, _heldUpper) = (Fewest, _fewestAt, _fewestUpper);
    }

    /// <summary>True once the grid stage started a round.</summary>
    public bool StackedReached => _stackedOrder is not null;

    /// <summary>True once the search is done or its schedule has run out.</summary>
    public bool ScheduleEnded =>
        Done || _order is { } order && _step >= order.Count;

    /// <summary>
    /// Asks whether the flow stands in one run at the widest rung before routing, sizing
    /// that rung first where needed; null when cut or out of budget.
    /// </summary>
    public bool? OneRunFits(long budget, CancellationToken token, ISyntheticSizeProvider provider, out string? note)
    {
        note = null;
        var rungs = _read.UniformScales();
        // Loose nodes or an absence of rungs answer false without spending work.
        if (rungs.IsEmpty || _read.LooseNodeCount > 0)
            return false;
        var wide = rungs[^1];
        var folds = Held is { } held && FreePlacementStage.LastRungFold(this, held);
        // A held drawing at a rung with at least as many steps as the widest answers false, unless
        // it folds at the last rung.
        if (Held is { Rung: { } lower } && lower.StepCount >= wide.StepCount && !folds)
            return false;
        var name = "shrink " + wide.Text;
        var spent = 0L;
        try
        {
            if (budget <= 0 || Cut(token))
                return null;
            var at = _sizes.FindIndex(s => s.Scale == wide);
            var sized = at < 0 ? null : _sized[at];
            var under = _read.UnderUniformScale(wide);
            // The tight flag is read only when the wide rung was already sized.
            var wideTight = sized.HasValue && _tightRung?[at] == true;
            if (!sized.HasValue)
            {
                sized = FreePlacementStage.Sized(under, provider, false, budget, token, out var s, out _);
                spent += s;
                if (sized is not null && _rules.TextNeedSizing)
                {
                    var document = new StageBudget(budget - spent, token);
                    var fold = FreePlacement.FoldFits(
                        sized.Value.Request, Convention.DepartureDefault, document,
                        _rules with { StackedLanes = false }, false, null, false);
                    spent += document.Spent;
                    // A null fold means the work was cut, and it is reported as null, not as a
                    // misfit.
                    if (fold is not { } clears)
                    {
                        Cut(token);
                        return null;
                    }
                    if (!clears)
                    {
                        var retry = FreePlacementStage.Sized(under, ((IContentNeedProvider)provider).Tight, false,
                            budget - spent, token, out var ts, out _);
                        spent += ts;
                        if (retry is null && (Cut(token) || spent >= budget))
                            return null;
                        if (retry is not null)
                            sized = retry;
                        // Records whether the tight boxes replaced the sizing, so the tight retry
                        // below is not repeated.
                        wideTight = retry is not null;
                    }
                }
            }
            if (!sized.HasValue)
            {
                if (Cut(token) || spent >= budget)
                    return null;
                note = "one-run-reserve/1: " + name + " is not sized, work " +
                    spent.ToString(System.Globalization.CultureInfo.InvariantCulture);
                return false;
            }
            // Whether the sized flow's cells stand in one run at the widest rung before routing,
            // and failing that, with rows per lane, in one run for each lane; null when cut.
            bool? AsksOneRun(AdaptedRequest request, Torsavan.Layout.Solver.Dyadic at, bool eachLane, out bool inLanes)
            {
                inLanes = false;
                var check = new StageBudget(budget - spent, token);
                var whole = FreePlacement.FoldFits(request, at, check, _rules with { StackedLanes = false }, oneRun: true, rung: wide);
                spent += check.Spent;
                if (whole is not false || !eachLane)
                    return whole;
                check = new StageBudget(budget - spent, token);
                var each = FreePlacement.FoldFits(request, at, check, _rules with { StackedLanes = false }, oneRun: true, rung: wide, rowsPerLane: true);
                spent += check.Spent;
                inLanes = each == true;
                return each;
            }
            var departure = _rules.TightDeparture ? Convention.DepartureTight : Convention.DepartureDefault;
            var lanes = _read.LaneCount > 0 && _rules.RowsPerLane;
            var perLane = false;
            var run = AsksOneRun(sized.Value.Request, departure, lanes, out perLane);
            if (run is null)
            {
                Cut(token);
                return null;
            }
            var leg = "";
            if (run is false && !wideTight && _rules.TextNeedSizing)
            {
                var second = FreePlacementStage.Sized(_rules.HeaderYield ? under.WithHeaderMinimum(NodeInset.Side) : under,
                    ((IContentNeedProvider)provider).Tight, false, budget - spent, token, out var w, out _);
                spent += w;
                // A failed tight sizing is null only when cut or out of budget. Otherwise the
                // first answer stands.
                if (second is null && (Cut(token) || spent >= budget))
                    return null;
                if (second is not null)
                {
                    run = AsksOneRun(second.Value.Request, departure, lanes, out perLane);
                    if (run is null)
                    {
                        Cut(token);
                        return null;
                    }
                    leg = run.Value ? " with tight boxes" : ", with tight boxes either,";
                }
            }
            // The flag is set only on a fitting answer, so a failed ask leaves it false.
            OneRunEachLane = run.Value && perLane;
            var stands = !run.Value ? "does not stand in one run" :
                perLane ? "stands in one run for each lane" : "stands in one run";
            var lanePart = run.Value || !lanes ? "" :
                leg.Length > 0 ? " nor in one for each lane," : ", nor in one for each lane,";
            note = "one-run-reserve/1: the flow " + stands + " at " + name + leg + lanePart +
                " before routing, work " + spent.ToString(System.Globalization.CultureInfo.InvariantCulture);
            return run;
        }
        finally
        {
            // Work is added to Spent on every exit, including null returns.
            Spent += spent;
        }
    }

    /// <summary>True when the flow stands in one run for each lane at the widest rung.</summary>
    public bool OneRunEachLane { get; private set; }

    /// <summary>
    /// A drawing with no rung counts as 1024 steps.
    /// </summary>
    private static int TextSteps(UniformScale? rung) => rung?.StepCount ?? 1024;

    private static int LineBends(MaterializedDrawing drawing)
    {
        var bends = 0;
        foreach (var route in drawing.Routes)
            bends += route.Points.Length - 2;
        return bends;
    }

    /// <summary>Whether a drawing drawn at the rung weighs ahead of the one the cap
    /// accepted: no fewer text steps, no worse on any fault, and fewer bends, or as many
    /// at fewer steps.</summary>
    private bool OnwardWeighs(FreeOutcome drawn, UniformScale rung)
    {
        var onward = Onward!;
        var steps = TextSteps(rung);
        // A drawing at fewer text steps than the cap's never weighs ahead, whatever its bends.
        if (steps < TextSteps(onward.Rung))
            return false;
        var measured = (Fewest ?? onward).Drawn;
        if ((drawn.ReadsAgainst && !measured.ReadsAgainst) ||
            drawn.StartsOff > measured.StartsOff ||
            (drawn.StackedAgainst && !measured.StackedAgainst) ||
            drawn.Against > measured.Against ||
            (drawn.StepsBack && !measured.StepsBack) || drawn.WrapsBack > measured.WrapsBack)
            return false;
        // A negative value means the cap's bends are not cached yet. They are taken once,
        // including the cap's nudged-off count.
        if (_onwardRaw < 0)
        {
            var raw = LineBends(onward.Drawing) + onward.NudgedOff;
            var stippled = TextSteps(onward.Rung);
            _onwardRaw = raw;
            _onwardRawSteps = stippled;
        }
        var bends = LineBends(drawn.Drawing);
        return bends < _onwardRaw || (bends == _onwardRaw && steps < _onwardRawSteps);
    }

    /// <summary>Nudges one drawn drawing, weighs it against the fewest-bend drawing so far,
    /// and keeps it where it has fewer bends and the grid's drawing does not rank ahead.</summary>
    private void OnwardOffer(FreeHeld found, string which, ref long spent, long budget, CancellationToken token)
    {
        var raw = LineBends(found.Drawing);
        var stippled = TextSteps(found.Rung);
        // The onward bends are reset to this drawing's, replacing the cached value OnwardWeighs
        // compares against.
        _onwardRaw = raw;
        _onwardRawSteps = stippled;
        var spending = Spent;
        var nudgeNote = _nudgeNote;
        (Held, _heldAt, _heldUpper, _nudgeNote) = (found, _onwardAt, _onwardUpper, null);
        Nudge(budget - spent, token, true);
        var moved = Held!;
        var movedNote = _nudgeNote;
        spent += Spent - spending;
        // The fewest-bend drawing so far, or the cap's own while there is none.
        var measured = Fewest ?? Onward!;
        var movedBends = LineBends(moved.Drawing);
        var measuredBends = LineBends(measured.Drawing);
        // Equal bends count as an improvement only when a fewest drawing already exists and the
        // new one has fewer text steps. A stop never improves.
        var improves = !Stopped && (movedBends < measuredBends ||
            (movedBends == measuredBends && Fewest is not null && TextSteps(moved.Rung) < TextSteps(measured.Rung)));
        // The grid is consulted only for an improving drawing. A null callback never vetoes it.
        var ahead = improves && OnwardAhead?.Invoke(this, moved) == false;
        (Held, _heldAt, _heldUpper, Spent, _nudgeNote) = (null, -1, false, spending, nudgeNote);
        if (Stopped)
            return;
        var report = which + " with " + movedBends.ToString(System.Globalization.CultureInfo.InvariantCulture) +
            " bends after " + spent.ToString(System.Globalization.CultureInfo.InvariantCulture) + " units";
        if (ahead)
        {
            Weighed.Add(report + ", fewer but the grid's drawing ranks ahead of it");
            return;
        }
        if (improves)
        {
            (Fewest, _fewestAt, _fewestUpper, _nudgeNote) = (moved, _onwardAt, _onwardUpper, movedNote);
            Weighed.Add(report + ", kept");
        }
        else
            Weighed.Add(report + ", not fewer");
    }

    /// <summary>
    /// True when the rung is skipped at its tight boxes: during the tight sweep when the grid
    /// stages drew at this shrink or less or the rung before took its tight boxes already,
    /// otherwise left until a rung with more shrink holds a drawing. The reason is noted once
    /// per size.
    /// </summary>
    private bool TightRungSkipped(int at, string sizeName, UniformScale rung)
    {
        string? residual;
        // In the tight sweep, a rung the grid drew at or past, or one whose previous size on the
        // same rung took tight boxes, is skipped. Outside the sweep every call skips.
        if (_tightAfter && GridRungSteps is { } grid && rung.StepCount >= grid)
            residual = "not tried, the grid stages drew at this shrink or less";
        else if (_tightAfter && at > 0 && _sizes[at - 1].Scale == rung && _tightRung?[at - 1] == true)
            residual = "not tried, the rung took its tight boxes already";
        else if (_tightAfter)
            return false;
        else
            residual = "left until a rung with more shrink holds a drawing";
        // The reason is noted once per size, since the set keeps the indices already reported.
        if (_tightLeft.Add(at))
            Notes.Add(sizeName + ": " + residual);
        // Only the tight sweep marks the size refused, which ends its sides loop.
        if (_tightAfter)
            _refused[at] = true;
        return true;
    }

    /// <summary>
    /// Retries the rungs with less shrink than the held drawing's at their tight boxes. A
    /// drawing found there replaces the held one unless it costs over 0.2 bends per line
    /// more; true when it replaced it.
    /// </summary>
    public bool TightAfter(long budget, CancellationToken token, ISyntheticSizeProvider provider)
    {
        LeaveCut();
        if (!_rules.TightRungs || !_rules.TextNeedSizing || budget <= 0 || Stopped ||
            Held is not { } held || held.Rung is not { } existing)
            return false;
        var spent = 0L;
        var (at, upper, displacement) = (_heldAt, _heldUpper, _heldDisplacement);
        // The search state is saved here and restored in the finally block, so the sweep leaves
        // the ordinary search as it was.
        var (level, flow, seeking, defaultOnly, variant, same) =
            (_stackedLevel, _withFlow, _seeking, _defaultOnly, _variant, _same);
        _stackedLevel = 0;
        _withFlow = false;
        _seeking = false;
        _defaultOnly = false;
        _tightAfter = true;
        var improved = false;
        try
        {
            var mode = !_rules.LabelsAfterRouting ? 3 : !_rules.CrossingRepair ? 4 : 5;
            var steps = _rules.TightDeparture ? 2 * mode : mode;
            var sides = _read.LaneCount > 0 && _rules.RowsPerLane ? new[] { false, true } : new[] { false };
            for (var p = 0; p < _sizes.Count && !improved; p++)
            {
                // Only tight rungs with fewer steps than the held rung are tried.
                if (!TightRung(p) || _sizes[p].Scale.StepCount >= existing.StepCount)
                    continue;
                foreach (var side in sides)
                {
                    for (var step = 0; step < steps && !improved; step++)
                    {
                        _variant = 0;
                        var tried = Try(p, side, step, mode, ref spent, budget, token, provider, false, out _);
                        // An improvement shows as Held pointing to a different drawing. A stop
                        // before one returns false.
                        if (!ReferenceEquals(Held, held))
                            improved = true;
                        else if (tried == Tried.Stop)
                            return false;
                        else if (tried == Tried.SizeRefused)
                            break;
                    }
                    if (improved || _refused[p])
                        break;
                }
            }
        }
        finally
        {
            (_stackedLevel, _withFlow, _seeking, _defaultOnly, _variant, _same) =
                (level, flow, seeking, defaultOnly, variant, same);
            _tightAfter = false;
            Spent += spent;
        }
        if (!improved)
            return false;
        var drawn = Held!;
        // The line count is kept at 1 or more, so a drawing with no routes still gets an allowance
        // of one fifth of a bend.
        var bends = Math.Max(drawn.Drawn.Drawing.Routes.Length, 1);
        // The lesser shrink may cost up to 0.2 more bends per line.
        if (drawn.Drawn.Bends * 5 <= held.Drawn.Bends * 5 + bends)
        {
            Notes.Add(drawn.Name + " replaces " + held.Name + ": less shrink, " +
                drawn.Drawn.Bends.ToString(System.Globalization.CultureInfo.InvariantCulture) + " bends against " +
                held.Drawn.Bends.ToString(System.Globalization.CultureInfo.InvariantCulture));
            return true;
        }
        Notes.Add(drawn.Name + " drawn with " +
            drawn.Drawn.Bends.ToString(System.Globalization.CultureInfo.InvariantCulture) +
            " bends, over 0.2 bends per line more than " + held.Name + "'s " +
            held.Drawn.Bends.ToString(System.Globalization.CultureInfo.InvariantCulture) + ": the held drawing stands");
        // A rejected drawing gives way to the previous held drawing and its position.
        Held = held;
        (_heldAt, _heldUpper, _heldDisplacement) = (at, upper, displacement);
        return false;
    }

    /// <summary>Counts the crossings between the segments of different routes.</summary>
    internal static int CrossingCount(MaterializedDrawing drawing)
    {
        var routes = drawing.Routes;
        var crossings = 0;
        for (var i = 0; i < routes.Length; i++)
        {
            // Only pairs of different routes are compared, so a route crossing itself is never
            // counted.
            for (var j = i + 1; j < routes.Length; j++)
            {
                var first = routes[i].Points;
                var second = routes[j].Points;
                for (var a = 0; a + 1 < first.Length; a++)
                {
                    for (var b = 0; b + 1 < second.Length; b++)
                    {
                        if (Crosses(first[a], first[a + 1], second[b], second[b + 1]))
                            crossings++;
                    }
                }
            }
        }
        return crossings;
    }

    /// <summary>True when one segment is vertical, the other is not, and they cross strictly
    /// inside both.</summary>
    private static bool Crosses((float X, float Y) aFrom, (float X, float Y) aTo, (float X, float Y) bFrom, (float X, float Y) bTo)
    {
        var aVertical = aFrom.X == aTo.X;
        var bVertical = bFrom.X == bTo.X;
        if (aVertical == bVertical)
            return false;
        var (vFrom, vTo, hFrom, hTo) = aVertical ? (aFrom, aTo, bFrom, bTo) : (bFrom, bTo, aFrom, aTo);
        var x = vFrom.X;
        var y = hFrom.Y;
        // Strict bounds, so meeting at an endpoint or a T-joint is not a crossing. Parallel pairs
        // return false above. A non-vertical segment is taken at its first point's Y.
        return x > Math.Min(hFrom.X, hTo.X) && x < Math.Max(hFrom.X, hTo.X) &&
            y > Math.Min(vFrom.Y, vTo.Y) && y < Math.Max(vFrom.Y, vTo.Y);
    }

    private static readonly ImmutableArray<((int W, int H)? Aim, bool Normal)> NoRoomSizes =
        ImmutableCollectionsMarshal.AsImmutableArray<((int W, int H)? Aim, bool Normal)>([((3, 1), true)]);

    private static readonly int[] RingOrder = [0, 2, 1, 3];

    /// <summary>Node centers keyed by node id.</summary>
    internal static Dictionary<string, (double X, double Y)> NodeCenters(MaterializedDrawing d)
    {
        // The ordinal comparer keeps ids case-sensitive. A duplicate id keeps the last node's
        // center.
        var m = new Dictionary<string, (double X, double Y)>(d.Nodes.Length, StringComparer.Ordinal);
        foreach (var n in d.Nodes)
            m[n.Id.Value] = (n.Box.X + n.Box.Width / 2d, n.Box.Y + n.Box.Height / 2d);
        return m;
    }

    /// <summary>Each run's mean member center across the flow; NaN for a run with no
    /// placed member.</summary>
    private static double[] RunMeans(Dictionary<string, (double X, double Y)> c, ImmutableArray<FreeRun> runs,
        IReadOnlyDictionary<string, int> run, bool flowIsY)
    {
        var means = new double[runs.Length];
        var counts = new int[runs.Length];
        foreach (var (id, r) in run)
        {
            // Members missing from the drawing are left out of both the sum and the count.
            if (!c.TryGetValue(id, out var p))
                continue;
            // The coordinate across the flow: X when the flow runs along Y.
            means[r] += flowIsY ? p.X : p.Y;
            counts[r]++;
        }
        for (var i = 0; i < means.Length; i++)
            means[i] = counts[i] > 0 ? means[i] / counts[i] : double.NaN;
        return means;
    }
}
