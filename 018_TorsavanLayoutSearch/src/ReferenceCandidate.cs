/*
 * Checks a caller-supplied geometry (the reference) before the layout search and, after the
 * search, decides whether the search's drawing or the reference is published. Before runs Check,
 * which tests that the reference fits the request, finds a size assignment whose sizes match it
 * (Match), then builds and validates drawings over up to sixteen flag combinations and records the
 * outcome in a Checked value. After reads that value together with the search result: a search
 * drawing equal to the reference is kept with a note, a validated reference is ranked through
 * StrictlyAhead, and otherwise the first press may be replayed through a caller-supplied delegate.
 * Keeping marks the chosen result with KeptReference, which AsSupplied later uses to write the
 * reference's own numbers back into the drawing and its geometry JSON. The two AsyncLocal hooks
 * are the only shared state, and Before must run ahead of the search whose result is handed to
 * After.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Torsavan.Layout.Candidate;
using Torsavan.Layout.Measurement;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Optimizer;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;
using Torsavan.Layout.Validation;

namespace Torsavan.Layout.Search;

/// <summary>
/// reference-candidate/1: a supplied geometry, checked like a drawing the search would draw, and published
/// when the search has nothing ranking ahead of it.
/// </summary>
internal static partial class ReferenceCandidate
{
    /// <summary>
    /// The notes below spell this identifier as a literal prefix instead of reading this constant.
    /// </summary>
    public const string Version = "reference-candidate/1";

    /// <summary>1/128 pt: the tolerance for the reference's sizes and geometry.</summary>
    public const double Precision = 0.0078125;

    /// <summary>1/100 pt: the tolerance for font sizes.</summary>
    public const double FontPrecision = 0.01;

    /// <summary>1/2 pt: the tolerance for a lane's header band.</summary>
    public const double HeaderBandPrecision = 0.5;

    /// <summary>Half an English metric unit, in points.</summary>
    private const double HalfEmu = 0.5 / 12700.0;

    /// <summary>
    /// The readable form of Precision used in notes; nothing derives it from Precision, so the two
    /// change together by hand.
    /// </summary>
    private const string PrecisionText = "1/128 pt";

    /// <summary>Test hook entered before the first press is replayed; inert when unset.</summary>
    internal static readonly AsyncLocal<Action<CancellationToken>?> ReplayEntry = new();

    /// <summary>Test hook entered after the reference was checked before the search; inert when unset.</summary>
    internal static readonly AsyncLocal<Action<CancellationToken>?> SearchEntry = new();

    /// <summary>
    /// Rule set used only at the end of each failed validation in Check: a failure sets
    /// TwinPossible only when it has violations and none of them is in this set, and After replays
    /// the first press only when TwinPossible is set.
    /// </summary>
    private static readonly HashSet<ValidationRule> NeverInAnEngineDrawing = new()
    {
        ValidationRule.MalformedDrawing, ValidationRule.NotBinary32, ValidationRule.DuplicateProperty, ValidationRule.RectangleDomain,
        ValidationRule.Identity, ValidationRule.Size, ValidationRule.RouteShape, ValidationRule.RouteSelfOverlap,
        ValidationRule.EndAtPlace, ValidationRule.Heading, ValidationRule.AuthoredSide, ValidationRule.OwnEndpointContact,
        ValidationRule.OwnEndpointInk, ValidationRule.RouteClearance, ValidationRule.LabelCarrier, ValidationRule.LabelCentred,
        ValidationRule.LabelInterval, ValidationRule.CarrierTooShort, ValidationRule.LabelClearance, ValidationRule.NodeSeparation,
        ValidationRule.LaneOrder, ValidationRule.HeaderBand, ValidationRule.HeaderCrossExtent, ValidationRule.NodeInLane,
        ValidationRule.InnerRectangle, ValidationRule.NodeClearance, ValidationRule.LabelNodeClearance, ValidationRule.NodeRatioOffGrid,
        ValidationRule.ObstacleClearance, ValidationRule.NodeContentRegion, ValidationRule.IconMemberMismatch, ValidationRule.IconSizeMismatch,
        ValidationRule.IconGapViolated, ValidationRule.IconOutsideContent, ValidationRule.IconMarginMissing, ValidationRule.UniformScaleFactor,
        ValidationRule.UniformScaleMismatch,
    };

    /// <summary>
    /// A supplied geometry checked before the search: whether it fits the request, and whether a drawing
    /// built on it validates.
    /// </summary>
    public static Checked? Before(
        AdmittedContext context,
        StructuralOptions opt,
        ISizeProvider provider,
        CancellationToken token)
    {
        // A null result makes After return the search result untouched, so switching the option
        // off or supplying no current geometry leaves the search's outcome as it is.
        if (opt.WithoutReferenceCandidate || context.CurrentGeometry is not { } reference) return null;
        var before = Check(context, reference, opt, provider, token);
        // The hook runs only once the check has finished, whatever its outcome, and receives the
        // caller's token.
        SearchEntry.Value?.Invoke(token);
        return before;
    }

    /// <summary>
    /// Each early return carries the work spent so far. NoCandidate marks a reference that can
    /// never be published unless the search draws it; Why marks one that only failed validation;
    /// Valid carries the first validated drawing.
    /// </summary>
    private static Checked Check(
        AdmittedContext context,
        ReferenceGeometry reference,
        StructuralOptions opt,
        ISizeProvider provider,
        CancellationToken token)
    {
        // This adjusted context is used for the fit test, for the size match and, through laid, as
        // the validation and published context.
        var under = context.UnderSizeOrigin().UnderSlideObstacles();
        // CaptionedTwin repeats the fit test with the extra flag set; when that second test finds
        // no problem, After may still accept a search drawing that equals the reference through
        // shared captions.
        if (ReferenceDrawing.Unfit(under, reference) is { } problem)
            return new Checked(reference, under)
            {
                NoCandidate = $"the reference does not fit the request, {problem}",
                CaptionedTwin = ReferenceDrawing.Unfit(under, reference, true) is null,
            };

        // Both interfaces are required: the provider must be a content-need provider and a
        // synthetic size provider, and a provider with only one of them ends the check with its
        // name in the note.
        if (provider is not IContentNeedProvider || provider is not ISyntheticSizeProvider synthetic)
            return new Checked(reference, under) { NoCandidate = $"sizes from {provider.Name}, which the free layout stage does not size through" };

        // Passed by ref so Match adds its sizing work even when it finds no match.
        long spent = 0;
        if (Match(under, reference, opt, synthetic, token, ref spent) is not { } hit)
            return new Checked(reference, under) { Why = $"no size assignment of the request has the reference's sizes within {PrecisionText}", Spent = spent };
        var (sized, rung, tightBoxes, halfInset) = hit;

        // Under a rung, validation runs on the sized context moved onto the canvas of the adjusted
        // request; without a rung the sized context is validated as it is.
        var laid = rung is null ? sized : sized.AtCanvasOf(under);

        var noted = new List<string>();
        // Attempts are deduplicated on geometry JSON plus the tight and dense flags, so
        // combinations that differ only in perNode or undone but draw the same geometry are
        // validated once.
        var seen = new HashSet<(string, bool, bool)>();
        // Dense attempts, which add the line-crossings relaxation, are allowed only when relaxed
        // free layout is on or line crossings are already relaxed.
        var floor = !opt.WithoutRelaxedFree || opt.Relaxations.LineCrossings;
        bool clearance = false, possible = false;
        // Up to sixteen attempts with tight varying fastest: the first builds with all flags
        // false, the second with only tight set, and all eight non-dense attempts come before any
        // dense one.
        foreach (var dense in new[] { false, true })
        foreach (var undone in new[] { false, true })
        foreach (var perNode in new[] { false, true })
        foreach (var tight in new[] { false, true })
        {
            // Break leaves only the tight loop, so every dense combination re-tests this and is
            // skipped; clearance only ever turns true, so dense attempts run only after a
            // non-dense failure reported a LineCrossing violation.
            if (dense && !(floor && clearance)) break;
            // A stop here yields a Why note rather than NoCandidate, with TwinPossible left false,
            // so After does not replay the first press.
            if (token.IsCancellationRequested) return new Checked(reference, under) { Why = "stopped while the reference was validated", Spent = spent };
            var departure = tight ? Convention.DepartureTight : Convention.DepartureDefault;
            // Each supplied value passes through LaidOut with the matched rung and the undone
            // flag; header bands are compared within HeaderBandPrecision.
            var built = ReferenceDrawing.Build(reference, sized, v => LaidOut(v, rung, undone), departure, perNode, HeaderBandPrecision);
            if (built is null) return new Checked(reference, under) { NoCandidate = "the reference has a size or side the drawing cannot take", Spent = spent };
            // When the tight provider made the match, node boxes are reduced to their minimum
            // inset before icon layout is declared.
            var inset = NodeIconLayout.Declare(tightBoxes ? NodeInset.Minimum(built, sized) : built, sized);
            var drawing = rung is not null ? UniformScaleDrawing.Scale(inset, rung) : inset;
            // A repeated geometry is skipped without a note, so noted may list fewer than sixteen
            // attempts.
            if (!seen.Add((drawing.GeometryJson, tight, dense))) continue;

            var relaxed = dense ? opt.Relaxations with { LineCrossings = true } : opt.Relaxations;
            // The departure length passed to the validator (8 or 14) matches the departure
            // convention chosen for the build, and the same value is stored with a validated
            // result.
            var verdict = AdomainValidator.Validate(laid, drawing.GeometryJson,
                tight ? 8f : 14f, DrawingConvention.V45R9, ValidationCapability.LinkCompactLanes4, relaxed, 1L << 40, token);
            // Work is charged from whichever side of the verdict is present.
            spent += verdict.Validated?.Spent ?? verdict.Failure.Spent;
            // Describes the attempt for the notes; for example, no rung, tight set and every other
            // flag clear gives "own size at D 8".
            var how = (rung is null ? "own size" : $"shrink {rung.Text}")
                      + (halfInset ? " at half inset" : "")
                      + (tightBoxes ? " with tight boxes" : "")
                      + (tight ? " at D 8" : "")
                      + (perNode ? ", each node a run" : "")
                      + (undone ? ", the host's rounding undone" : "")
                      + (dense ? ", under line-crossings/1" : "");
            // The first validated attempt wins and is returned with the laid context as the
            // published one, so the flag order above is also the order of preference.
            if (verdict.Validated is { } certificate)
                return new Checked(reference, under) { Valid = new Validated(drawing, certificate, laid, tight ? 8f : 14f, rung, how), Spent = spent };

            // A default (uninitialised) violations array is treated as empty, so the Any and All
            // calls below do not fail on it.
            var violations = verdict.Failure.Violations.IsDefaultOrEmpty ? ImmutableArray<Violation>.Empty : verdict.Failure.Violations;
            clearance |= violations.Any(x => x.Rule == ValidationRule.LineCrossing);
            // A failure carrying only a LineCrossing violation sets this flag, since that rule is
            // not in the set; a failure with no violations at all never sets it.
            possible |= !violations.IsEmpty && violations.All(x => !NeverInAnEngineDrawing.Contains(x.Rule));
            // Only the first violation is recorded; a failure without violations is recorded by
            // its kind.
            noted.Add(how + ": " + (violations.IsEmpty ? verdict.Failure.Kind.ToString() : violations[0].Rule + " " + violations[0].Detail));
        }
        var note = $"the reference refused by the validator ({string.Join("; ", noted)})";
        return new Checked(reference, under) { Why = note, TwinPossible = possible, Spent = spent };
    }

    /// <summary>
    /// Decides in this order: no check; a reference that cannot be a candidate; a search drawing
    /// equal to the reference; a validated reference (published on stop, otherwise ranked); a stop;
    /// no twin possible; and finally a replay of the first press.
    /// </summary>
    public static StructuralLayoutResult After(
        StructuralLayoutResult run,
        Checked? before,
        AdmittedContext context,
        StructuralOptions opt,
        CancellationToken token,
        Func<AdmittedContext, StructuralLayoutResult>? replay = null)
    {
        // No Checked means Before was skipped or found no current geometry.
        if (before is null) return run;
        var reference = before.Reference;
        var read = before.Read;
        long spent = before.Spent;

        if (before.NoCandidate is { } way)
        {
            // Only a reference that passed the fit test with the extra flag may still be
            // recognised as the search's own drawing here; any other non-candidate only adds its
            // reason to the result.
            if (before.CaptionedTwin && run.Materialized is var drawn
                && drawn is not null && Same(drawn, reference!))
                return Keeping(Noted(run, "the search's drawing is the reference within 1/128 pt (its labelled edges without a label of their own a shared caption's); published as supplied", spent), reference!);
            return Noted(run, way + "; no candidate", spent);
        }

        // An equal drawing keeps the search's own result and certificate; only the note and
        // KeptReference are added, so AsSupplied can later restore the reference's exact numbers.
        if (run.Materialized is { } drew && Same(drew, reference!))
            return Keeping(Noted(run, "the search's drawing is the reference within 1/128 pt; published as supplied", spent), reference!);

        // A stop counts whether the search reported it or the token was cancelled after the search
        // returned.
        var stopped = run.StoppedByToken || token.IsCancellationRequested;
        if (before.Valid is { } valid)
        {
            // With a stop, the reference validated before the search is published without ranking,
            // and the result is marked stopped.
            if (stopped)
                return Keeping(Kept(run, valid.Drawing, valid.Certificate, valid.Published,
                    valid.Departure, valid.Rung, $"the token cut the search; the reference, validated before it ({valid.How}), is published", spent).Stopped(), reference!);
            return Ranked(run, read!, opt, reference!, valid.Drawing, valid.Certificate, valid.Published,
                valid.Departure, valid.Rung, valid.How, spent);
        }

        // Reached only when the reference did not validate, so a stop leaves nothing to publish
        // from it.
        if (stopped) return Noted(run, before.Why + "; the token cut the search; no candidate", spent);

        if (!before.TwinPossible) return Noted(run, before.Why + "; no twin is possible, so the first press is not replayed; no candidate", spent);
        // The remaining case: validation failed, but every failure was of a kind TwinPossible
        // allows, so a replay may still draw the reference.
        return Replayed(run, read!, opt, reference!, context, replay, token, before.Why!, spent);
    }

    /// <summary>
    /// Replays the first press without the supplied geometry; when it draws the reference, the reference
    /// is ranked against the search's drawing.
    /// </summary>
    private static StructuralLayoutResult Replayed(
        StructuralLayoutResult run, AdmittedContext read, StructuralOptions opt,
        ReferenceGeometry reference, AdmittedContext context, Func<AdmittedContext, StructuralLayoutResult>? replay,
        CancellationToken token, string why, long spent)
    {
        // Without a replay delegate, or once cancelled, the validation reason is reported and the
        // search result stands.
        if (replay is null || token.IsCancellationRequested) return Noted(run, why + "; no candidate", spent);
        ReplayEntry.Value?.Invoke(token);
        // The delegate is given the context with its current geometry removed.
        var first = replay(context.WithoutCurrentGeometry());
        // The replay's work is added to the check's work; the publishing branches below subtract
        // it again where the replay result itself is returned.
        spent += first.Spent;
        if (token.IsCancellationRequested || first.StoppedByToken) return Noted(run, why + $"; the first press replayed (work {I(first.Spent)}) was stopped by the token; no candidate", spent).Stopped();

        // The replay counts only when it draws something Same accepts as the reference.
        if (first.Materialized is not { } drawn || !Same(drawn, reference))
            return Noted(run, why + $"; the first press replayed (work {I(first.Spent)}) {(first.Materialized is null ? "draws nothing" : "draws another drawing")}; no candidate", spent);

        var how = $"the first press replayed, work {I(first.Spent)}, its drawing the reference within {PrecisionText}";
        // Steps come from the uniform scale named by the replay's result, or 1024 when none
        // matches; the reference's own displacement term is zero.
        var mine = TermsOf(read, opt, drawn, read.UniformScales().FirstOrDefault(x => x.Text == first.UniformScale)?.StepCount ?? 1024, 0d);
        // When the search drew nothing, the replay's result is published; spent already contains
        // first.Spent, so, for example, a search spending 500, a check spending 40 and a replay
        // spending 300 give spent 340, and 500 + 340 − 300 = 540 is added beside the replay's own
        // work.
        if (run.Materialized is not { } best) return Keeping(
            first.WithWorkBeside(run.Spent + spent - first.Spent, $"; reference-candidate/1: {why}; the search drew nothing; the reference ({how}, {mine.Text}) is published"), reference);
        var (won, theirs) = Ahead(run, read, opt, reference, best, mine);
        var note = $"{why}; the reference ({how}, {mine.Text}) against the search's drawing ({theirs})";
        // Ties go to the reference: the search's drawing is published only when StrictlyAhead
        // holds.
        return won ? Noted(run, note + ": the search's drawing ranks ahead and is published", spent)
            : Keeping(first.WithWorkBeside(run.Spent + spent - first.Spent, $"; reference-candidate/1: {note}: the search's drawing does not rank ahead; the reference is published"), reference);
    }

    /// <summary>
    /// Invariant culture keeps work counts free of locale digit grouping in notes.
    /// </summary>
    private static string I(long value) => value.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// The validated reference against the search's drawing: published unless the search's drawing
    /// ranks strictly ahead.
    /// </summary>
    private static StructuralLayoutResult Ranked(
        StructuralLayoutResult run, AdmittedContext read, StructuralOptions opt,
        ReferenceGeometry reference, MaterializedDrawing drawing, ValidatedDrawing certificate,
        AdmittedContext published, float departure, UniformScale? rung, string how, long spent)
    {
        // Reference terms use the matched rung's step count, or 1024 at own size, and a zero
        // displacement.
        var mine = TermsOf(read, opt, drawing, rung?.StepCount ?? 1024, 0d);
        // With no search drawing the validated reference is published without comparison.
        if (run.Materialized is not { } best)
            return Keeping(Kept(run, drawing, certificate, published, departure, rung,
                $"the search drew nothing; the reference ({how}, {mine.Text}) is published", spent), reference);
        var (won, theirs) = Ahead(run, read, opt, reference, best, mine);
        var note = $"the reference ({how}, {mine.Text}) against the search's drawing ({theirs})";
        // Only a strict lead keeps the search's drawing; equal terms publish the reference.
        if (won) return Noted(run, note + ": the search's drawing ranks ahead and is published", spent);
        return Keeping(Kept(run, drawing, certificate, published, departure, rung,
            note + ": the search's drawing does not rank ahead; the reference is published", spent), reference);
    }

    /// <summary>
    /// Measures the search's drawing with its own scale step count (1024 when the run names no
    /// known scale) and its node displacement from the reference, then returns the strict-lead
    /// verdict and a readable summary of the search's terms.
    /// </summary>
    private static (bool Won, string Read) Ahead(
        StructuralLayoutResult run, AdmittedContext read, StructuralOptions opt,
        ReferenceGeometry reference, MaterializedDrawing best, ReferenceTerms mine)
    {
        int steps = read.UniformScales().FirstOrDefault(x => x.Text == run.UniformScale)?.StepCount ?? 1024;
        var theirs = TermsOf(read, opt, best, steps, Displacement(reference, best));
        return (StrictlyAhead(theirs, mine, best.Routes.Length, best.Nodes.Length, opt),
            (run.UniformScale ?? "own size") + ", " + theirs.Text);
    }

    /// <summary>Whether the search's terms rank strictly ahead of the reference's.</summary>
    internal static bool StrictlyAhead(ReferenceTerms theirs, ReferenceTerms mine, int lines, int nodes, StructuralOptions opt)
    {
        // Computed first but consulted only after crossings, orientation, steps and
        // against-reading terms all tie.
        int turns = PlacementRules.CompareTurns(theirs.Bends, theirs.Turned, theirs.Turns, mine.Bends, mine.Turned, mine.Turns, opt.ReadingTurnAllowance);
        // Terms compare lexicographically; fewer crossings decides first.
        if (theirs.Crossings != mine.Crossings) return theirs.Crossings < mine.Crossings;
        // When exactly one side runs backwards, the search leads only if the reference is the
        // backwards one.
        if (theirs.Backwards != mine.Backwards) return mine.Backwards;
        if (theirs.StartsOff != mine.StartsOff) return theirs.StartsOff < mine.StartsOff;
        // Fewer steps lead only within the bends cap; for example, when the search has fewer steps
        // but its bends exceed the cap relative to the reference's, it does not lead, and when it
        // has more steps it still leads if the reference's step advantage breaks the cap.
        if (theirs.Steps != mine.Steps)
            return theirs.Steps < mine.Steps
                ? PlacementRules.WithinBendsCap(theirs.Bends, mine.Bends, lines)
                : !PlacementRules.WithinBendsCap(mine.Bends, theirs.Bends, lines);
        if (theirs.Against != mine.Against)
        {
            // Unless strict reading is switched off, fewer lines against the reading direction
            // decide outright; otherwise the same bends cap as for steps applies.
            if (!opt.WithoutStrictReading) return theirs.Against < mine.Against;
            return theirs.Against < mine.Against
                ? PlacementRules.WithinBendsCap(theirs.Bends, mine.Bends, lines)
                : !PlacementRules.WithinBendsCap(mine.Bends, theirs.Bends, lines);
        }
        // A negative comparison means the search's turns rank better.
        if (turns != 0) return turns < 0;
        if (theirs.Bends != mine.Bends) return theirs.Bends < mine.Bends;
        // Past this point the search can win only if its nodes stay close to the supplied boxes:
        // the total displacement may not exceed Precision per node, for example 10 nodes allow
        // 0.078125 pt.
        if (theirs.Displacement > Precision * nodes) return false;
        if (!opt.WithoutRouteTerms && theirs.OverMinimum != mine.OverMinimum) return theirs.OverMinimum < mine.OverMinimum;
        // The under-fourteen term counts only with WithClearanceEight; otherwise a full tie
        // returns false and the reference is kept.
        return opt.WithClearanceEight && theirs.UnderFourteen != mine.UnderFourteen && theirs.UnderFourteen < mine.UnderFourteen;
    }

    /// <summary>
    /// Gathers one drawing's ranking terms; the displacement and step count come from the caller.
    /// </summary>
    private static ReferenceTerms TermsOf(AdmittedContext read, StructuralOptions opt, MaterializedDrawing drawing, int steps, double displacement)
    {
        // Without reading direction, forward is null, so orientation and against-reading terms are
        // zero and turn kinds are not counted.
        var forward = opt.WithoutReadingDirection ? null : PlacementRules.ForwardEnds(read);
        bool kinds = forward is not null && !opt.WithoutReadingKinds;
        var (backwards, startsOff) = forward is not null && !opt.WithoutOrientation
            ? PlacementRules.Orientation(drawing, forward, read.Direction)
            : (false, 0);
        int against = forward is null ? 0 : PlacementRules.AgainstReading(drawing, forward, read.Direction, opt.WithLinesAgainstFlow, kinds);
        var (turned, turnCount) = kinds ? PlacementRules.TurnedRuns(drawing, read.Direction) : (0, 0);
        // Each route adds its point count minus two, so a straight two-point route adds 0 and a
        // four-point route adds 2.
        long bends = 0;
        foreach (var route in drawing.Routes)
            bends += route.Points.Length - 2;
        // Only the second item of the route terms is used, as the over-minimum term.
        return new ReferenceTerms(FreeProgress.CrossingCount(drawing), backwards, startsOff, steps, against, turned, turnCount,
            bends, displacement, PlacementRules.RouteTerms(drawing).Item2, PlacementRules.UnderFourteen(drawing));
    }

    /// <summary>the total absolute displacement of the drawing's own nodes from the supplied boxes.</summary>
    private static double Displacement(ReferenceGeometry reference, MaterializedDrawing drawing)
    {
        // Sums, over nodes present in both, the horizontal plus vertical distance between drawn
        // and supplied box centres; for example, supplied x 10 and width 20 give centre 20, drawn
        // x 11 gives centre 21, adding 1.
        var centres = new Dictionary<string, (double X, double Y)>(StringComparer.Ordinal);
        foreach (var n in reference.Nodes)
            centres[n.Id.Value] = (D(n.Box.X) + D(n.Box.Width) / 2, D(n.Box.Y) + D(n.Box.Height) / 2);
        double total = 0;
        // Drawn nodes without a supplied box add nothing.
        foreach (var node in drawing.Nodes)
            if (centres.TryGetValue(node.Id.Value, out var c))
                total += Math.Abs(node.Box.X + node.Box.Width / 2 - c.X) + Math.Abs(node.Box.Y + node.Box.Height / 2 - c.Y);
        return total;
    }

    /// <summary>
    /// The first size assignment of the request whose sizes match the reference's: the request as stated
    /// and under each rung the reference's fonts agree with, with the default and the tight providers,
    /// then half-inset sizings for stacked lanes.
    /// </summary>
    private static (AdmittedContext Sized, UniformScale? Rung, bool Tight, bool HalfInset)? Match(
        AdmittedContext read,
        ReferenceGeometry reference,
        StructuralOptions opt,
        ISyntheticSizeProvider provider,
        CancellationToken token,
        ref long spent)
    {
        // Readings are the request as stated, then one per uniform scale whose first stated node
        // font agrees with the reference's; the first reading that sizes to the reference's sizes
        // wins.
        var rules = FreePlacementStage.Rules(opt);
        // The cast holds because Check admits only providers implementing both interfaces.
        IContentNeedProvider tightProvider = ((IContentNeedProvider)provider).Tight;
        // A request with no loose nodes and no lanes also tries the last entry of BoxAspects.All
        // besides the default aspect.
        bool compact = read.LooseNodeCount == 0 && read.LaneCount == 0;
        var readings = new List<(AdmittedContext Context, UniformScale? Rung)> { (read, null) };
        foreach (var scale in read.UniformScales())
            if (FontsAt(reference, read, scale))
                readings.Add((read.UnderUniformScale(scale), scale));

        foreach (var (context, rung) in readings)
        {
            // Without a rung the comparison uses the sized values unchanged.
            Func<Dyadic, Dyadic> shrink = rung is null ? v => v : rung.Shrink;
            foreach (var tight in new[] { false, true })
            {
                // The tight provider is tried only when the rules size by text need.
                if (tight && !rules.TextNeedSizing) continue;
                // With header yield, the tight pass first tries the context with the side inset as
                // header minimum, then the plain one; Distinct drops the second when it equals the
                // first.
                var starts = tight && rules.HeaderYield
                    ? new[] { context.WithHeaderMinimum(NodeInset.Side), context }
                    : new[] { context };
                foreach (var start in starts.Distinct())
                {
                    var aspects = compact
                        ? new (int, int)?[] { null, BoxAspects.All[BoxAspects.All.Length - 1] }
                        : new (int, int)?[] { null };
                    foreach (var aspect in aspects)
                    {
                        // A stop returns null, which Check reports in the same way as no match.
                        if (token.IsCancellationRequested) return null;
                        ISyntheticSizeProvider sizes = tight ? tightProvider : provider;
                        // The sizing budget is effectively unbounded at 2^61 − 1; its work is
                        // charged even when the sizing fails.
                        var sized = FreePlacementStage.Sized(start, sizes, false, (1L << 61) - 1, token, out long work, out _, aspect);
                        spent += work;
                        // The first match returns, with HalfInset false, so the loop order is the
                        // order of preference.
                        if (sized is { } found
                            && ReferenceDrawing.SizesMatch(reference, found.Item1, shrink, Precision, FontPrecision, HeaderBandPrecision))
                            return (found.Item1, rung, tight, false);
                    }
                }
            }
        }

        // A second phase, tried only after every ordinary sizing failed, for stacked lanes with at
        // least one lane; it sizes through the half-inset providers.
        if (rules.StackedLanes && read.LaneCount > 0 && provider is IContentNeedProvider need)
        {
            foreach (var (context, rung) in readings)
            {
                Func<Dyadic, Dyadic> shrink = rung is null ? v => v : rung.Shrink;
                // Here the tight provider is tried only under a rung.
                foreach (var tight in rung is null ? new[] { false } : new[] { false, true })
                {
                    if (tight && !rules.TextNeedSizing) continue;
                    var halfInset = tight ? need.Tight.HalfInset : need.HalfInset;
                    var starts = tight && rules.HeaderYield
                        ? new[] { context.WithHeaderMinimum(NodeInset.Side), context }
                        : new[] { context };
                    foreach (var start in starts.Distinct())
                    {
                        if (token.IsCancellationRequested) return null;
                        // Half-inset sizing uses only the default aspect.
                        var sized = FreePlacementStage.Sized(start, halfInset, false, (1L << 61) - 1, token, out long work, out _, null);
                        spent += work;
                        if (sized is { } found
                            && ReferenceDrawing.SizesMatch(reference, found.Item1, shrink, Precision, FontPrecision, HeaderBandPrecision))
                            return (found.Item1, rung, tight, true);
                    }
                }
            }
        }
        return null;
    }

    /// <summary>Whether the first node font the reference states agrees with the request's under the rung.</summary>
    private static bool FontsAt(ReferenceGeometry reference, AdmittedContext read, UniformScale rung)
    {
        // Maps every node record to its font size; a repeated id keeps its last font.
        var fonts = new Dictionary<string, Dyadic>(StringComparer.Ordinal);
        foreach (var record in read.Records)
            if (record.Kind == CarrierKind.Node)
                fonts[record.Id] = record.FontSizePt;
        // Decides on the first reference node that states a font and has a record; for example, a
        // record font of 12 pt that a rung shrinks to 9 agrees with a stated 9 pt within 0.01. No
        // such node gives false.
        foreach (var node in reference.Nodes)
            if (node.FontPt is { } font && fonts.TryGetValue(node.Id.Value, out var own))
                return Math.Abs(D(rung.Shrink(own)) - D(font)) <= FontPrecision;
        return false;
    }

    /// <summary>
    /// The value as laid out: the simplest dyadic within the value's half-step (widened by half an EMU
    /// when the host's rounding is undone), scaled by the rung.
    /// </summary>
    private static float LaidOut(Dyadic value, UniformScale? rung, bool undone)
    {
        // The value's float form, its half ulp (plus half an EMU when undone) and the rung's step
        // count over 1024 bound an interval, and the coarsest power-of-two multiple inside it is
        // taken; for example, 10 at own size has half step 2^-21, and Simplest returns 10.
        float exact = (float)D(value);
        double scale = rung is null ? 1d : rung.StepCount / 1024d;
        double half = HalfStep(exact) + (undone ? HalfEmu : 0d);
        float simplest = (float)Simplest((exact - half) * scale, (exact + half) * scale);
        // Without undone, the simplest value must reproduce the float exactly (through the rung's
        // shrink when scaled); otherwise the plain float, or the float times the scale, is
        // returned. With undone the simplest value is always kept.
        if (!undone && (rung is null ? simplest : rung.Shrink(simplest)) != exact)
            return rung is not null ? (float)(exact * scale) : exact;
        return simplest;
    }

    private static double HalfStep(float value)
    {
        // Half the gap to the next float above the magnitude; at 1.0 the gap is 2^-23, so the half
        // step is 2^-24.
        float magnitude = Math.Abs(value);
        return ((double)MathF.BitIncrement(magnitude) - magnitude) / 2d;
    }

    private static double Simplest(double lo, double hi)
    {
        // Tries steps from 2^24 down to 2^-40 and returns the smallest multiple of the first step
        // that reaches into [lo, hi], so the coarsest representable value wins; the midpoint is
        // used when no step between those bounds fits.
        for (int exponent = 24; exponent >= -40; exponent--)
        {
            double step = Math.ScaleB(1d, exponent);
            double candidate = Math.Ceiling(lo / step) * step;
            if (candidate <= hi) return candidate;
        }
        return (lo + hi) / 2d;
    }

    /// <summary>
    /// Sets the mark on the given result and returns that same instance.
    /// </summary>
    private static StructuralLayoutResult Keeping(StructuralLayoutResult result, ReferenceGeometry reference)
    {
        result.KeptReference = reference;
        return result;
    }

    /// <summary>Writes the kept reference's own values back into the published drawing.</summary>
    public static StructuralLayoutResult AsSupplied(StructuralLayoutResult result)
    {
        // Does nothing unless the result both kept a reference and has a drawing.
        if (result.KeptReference is not { } reference || result.Materialized is not { } drawing) return result;
        // The drawing is replaced only when Supplied reports a change.
        if (Supplied(drawing, reference) is { } supplied)
            result.Materialized = supplied;
        return result;
    }

    private static MaterializedDrawing? Supplied(MaterializedDrawing drawing, ReferenceGeometry reference)
    {
        // Reference parts are keyed by id; ToDictionary throws on a repeated id.
        var nodes = reference.Nodes.ToDictionary(n => n.Id.Value, StringComparer.Ordinal);
        var lanes = reference.Lanes.ToDictionary(l => l.Id.Value, StringComparer.Ordinal);
        var routes = reference.Routes.ToDictionary(r => r.Id.Value, StringComparer.Ordinal);
        var labels = reference.Labels.ToDictionary(l => l.Id.Value, StringComparer.Ordinal);
        // Changed tracks differences in the drawn records, spelled tracks edits to the JSON; with
        // neither, Supplied returns null.
        bool changed = false;

        var drawnNodes = ImmutableArray.CreateBuilder<DrawnNode32>(drawing.Nodes.Length);
        foreach (var node in drawing.Nodes)
        {
            // A supplied node takes the reference box converted to floats and keeps its drawn font
            // when the reference states none.
            var kept = nodes.TryGetValue(node.Id.Value, out var supplied)
                ? node with { Box = ToBox(supplied.Box), FontPt = supplied.FontPt ?? node.FontPt }
                : node;
            changed |= kept != node;
            drawnNodes.Add(kept);
        }

        var drawnLanes = ImmutableArray.CreateBuilder<DrawnLane32>(drawing.Lanes.Length);
        foreach (var lane in drawing.Lanes)
        {
            var kept = lanes.TryGetValue(lane.Id.Value, out var supplied)
                ? lane with
                {
                    Bounds = ToBox(supplied.Bounds),
                    Header = supplied.HeaderBand is not null && lane.Header.HasValue ? ToBox(supplied.HeaderBand) : lane.Header,
                    HeaderFontPt = supplied.HeaderFontPt ?? lane.HeaderFontPt,
                }
                : lane;
            changed |= kept != lane;
            drawnLanes.Add(kept);
        }

        var drawnRoutes = ImmutableArray.CreateBuilder<DrawnRoute32>(drawing.Routes.Length);
        foreach (var route in drawing.Routes)
        {
            var kept = route;
            // Points are taken from the reference only when both routes have the same number of
            // points.
            if (routes.TryGetValue(route.Id.Value, out var supplied) && supplied.Points.Length == route.Points.Length)
            {
                var points = ImmutableArray.CreateBuilder<(float, float)>(supplied.Points.Length);
                foreach (var (x, y) in supplied.Points)
                    points.Add((F(x), F(y)));
                var moved = points.MoveToImmutable();
                // Kept stays the original route when the converted points equal the drawn ones, so
                // no change is counted for them.
                if (!moved.SequenceEqual(route.Points))
                    kept = route with { Points = moved };
            }
            changed |= !ReferenceEquals(kept, route);
            drawnRoutes.Add(kept);
        }

        var drawnLabels = ImmutableArray.CreateBuilder<DrawnLabel32>(drawing.Labels.Length);
        foreach (var label in drawing.Labels)
        {
            var kept = labels.TryGetValue(label.Id.Value, out var supplied)
                ? label with { Box = ToBox(supplied.Box), FontPt = supplied.FontPt ?? label.FontPt }
                : label;
            changed |= kept != label;
            drawnLabels.Add(kept);
        }

        // Captions follow the box of the label that carries them; the first label with an id wins.
        var carriers = new Dictionary<string, Box32>(StringComparer.Ordinal);
        foreach (var label in drawnLabels)
            carriers.TryAdd(label.Id.Value, label.Box);
        var captions = ImmutableArray.CreateRange(drawing.Captions,
            c => carriers.TryGetValue(c.Carrier.Value, out var box) ? c with { Box = box } : c);
        changed |= !captions.SequenceEqual(drawing.Captions);

        // The drawing's geometry JSON is edited in place; the reference's own text, when present
        // and an object, supplies the exact number tokens to write.
        var json = JsonNode.Parse(drawing.GeometryJson)!.AsObject();
        JsonObject? text = reference.Text is { } suppliedText ? JsonNode.Parse(suppliedText) as JsonObject : null;
        bool spelled = false;

        // Indexes the reference text's array entries under a member by their string key, keeping
        // the first entry per id; missing text or a missing member gives an empty map.
        Dictionary<string, JsonObject> Keyed(string member, string key)
        {
            var keyed = new Dictionary<string, JsonObject>(StringComparer.Ordinal);
            foreach (var item in text?[member] as JsonArray ?? new JsonArray())
                if (item is JsonObject entry && entry[key] is JsonValue value && value.TryGetValue<string>(out var id))
                    keyed.TryAdd(id, entry);
            return keyed;
        }

        // Writes the reference's own numeric token when one is given, otherwise the float value,
        // and skips the write when the serialized text already matches, so spelled turns true only
        // on a real edit.
        void Number(JsonObject at, string name, JsonNode? given, float value)
        {
            JsonNode written = given is JsonValue number && number.GetValueKind() == JsonValueKind.Number
                ? number.DeepClone()
                : JsonValue.Create(value);
            if (at[name] is { } present && string.Equals(present.ToJsonString(), written.ToJsonString(), StringComparison.Ordinal))
                return;
            at[name] = written;
            spelled = true;
        }

        // Writes the four box fields only when the target is a JSON object.
        void Box(JsonNode? at, Box32 box, JsonNode? given)
        {
            if (at is not JsonObject target) return;
            Number(target, "x", given?["x"], box.X);
            Number(target, "y", given?["y"], box.Y);
            Number(target, "width", given?["width"], box.Width);
            Number(target, "height", given?["height"], box.Height);
        }

        var byNode = drawnNodes.ToDictionary(n => n.Id.Value, StringComparer.Ordinal);
        var givenNodes = Keyed("nodes", "nodeId");
        // Only entries whose id appears in both the reference and the drawn nodes are rewritten;
        // others keep their JSON.
        foreach (var item in json["nodes"]?.AsArray() ?? new JsonArray())
        {
            if (item is not JsonObject entry) continue;
            var id = (string)entry["nodeId"]!;
            if (nodes.TryGetValue(id, out var suppliedNode) && byNode.TryGetValue(id, out var drawn))
            {
                var given = givenNodes.GetValueOrDefault(id);
                Box(entry["box"], drawn.Box, given?["box"]);
                // A font is written only when the reference stated one.
                if (suppliedNode.FontPt.HasValue)
                    Number(entry, "fontPt", given?["fontPt"], F(drawn.FontPt));
            }
        }

        var byLane = drawnLanes.ToDictionary(l => l.Id.Value, StringComparer.Ordinal);
        var givenLanes = Keyed("lanes", "laneId");
        foreach (var item in json["lanes"]?.AsArray() ?? new JsonArray())
        {
            if (item is not JsonObject entry) continue;
            var id = (string)entry["laneId"]!;
            if (lanes.TryGetValue(id, out var suppliedLane) && byLane.TryGetValue(id, out var drawn))
            {
                var given = givenLanes.GetValueOrDefault(id);
                Box(entry["bounds"], drawn.Bounds, given?["bounds"]);
                if (suppliedLane.HeaderBand is not null && drawn.Header is { } header)
                    Box(entry["headerBand"], header, given?["headerBand"]);
                // The header font is written only when the JSON already has that field and the
                // reference stated a header font.
                if (drawn.HeaderFontPt is { } headerFont && suppliedLane.HeaderFontPt.HasValue && entry["headerFontPt"] is not null)
                    Number(entry, "headerFontPt", given?["headerFontPt"], F(headerFont));
            }
        }

        var byRoute = drawnRoutes.ToDictionary(r => r.Id.Value, StringComparer.Ordinal);
        var givenRoutes = Keyed("routes", "edgeId");
        foreach (var item in json["routes"]?.AsArray() ?? new JsonArray())
        {
            if (item is not JsonObject entry) continue;
            var id = (string)entry["edgeId"]!;
            // Points are rewritten only when the reference, the drawn route and the JSON array all
            // have the same count.
            if (routes.TryGetValue(id, out var suppliedRoute) && byRoute.TryGetValue(id, out var drawn)
                && suppliedRoute.Points.Length == drawn.Points.Length
                && entry["points"] is JsonArray points && points.Count == drawn.Points.Length)
            {
                var givenPoints = givenRoutes.GetValueOrDefault(id)?["points"] as JsonArray;
                for (int p = 0; p < points.Count; p++)
                {
                    if (points[p] is not JsonObject point) continue;
                    // A given point token is used only when the reference text's point array has
                    // the same length.
                    var given = givenPoints is not null && givenPoints.Count == points.Count ? givenPoints[p] : null;
                    Number(point, "x", given?["x"], drawn.Points[p].Item1);
                    Number(point, "y", given?["y"], drawn.Points[p].Item2);
                }
            }
        }

        var byLabel = drawnLabels.ToDictionary(l => l.Id.Value, StringComparer.Ordinal);
        var givenLabels = Keyed("labels", "edgeId");
        foreach (var item in json["labels"]?.AsArray() ?? new JsonArray())
        {
            if (item is not JsonObject entry) continue;
            var id = (string)entry["edgeId"]!;
            if (labels.TryGetValue(id, out var suppliedLabel) && byLabel.TryGetValue(id, out var drawn))
            {
                var given = givenLabels.GetValueOrDefault(id);
                Box(entry["box"], drawn.Box, given?["box"]);
                if (suppliedLabel.FontPt.HasValue)
                    Number(entry, "fontPt", given?["fontPt"], F(drawn.FontPt));
            }
        }

        // A shared label's box is taken from the drawn label of its first owner, when that owner
        // is a supplied label.
        foreach (var tree in json["mergeTrees"]?.AsArray() ?? new JsonArray())
        {
            if (tree?["sharedLabel"] is not JsonObject shared) continue;
            if (shared["owners"] is JsonArray owners && owners.Count > 0
                && owners[0] is JsonValue first && first.TryGetValue<string>(out var owner)
                && labels.ContainsKey(owner) && byLabel.TryGetValue(owner, out var carrier))
                Box(shared["box"], carrier.Box, givenLabels.GetValueOrDefault(owner)?["box"]);
        }

        // Nothing changed and nothing was respelled, so the caller keeps the drawing it has.
        if (!changed && !spelled) return null;
        // Each builder received exactly one entry per drawn element and was created with that
        // capacity, as MoveToImmutable requires.
        return drawing with
        {
            Nodes = drawnNodes.MoveToImmutable(),
            Lanes = drawnLanes.MoveToImmutable(),
            Routes = drawnRoutes.MoveToImmutable(),
            Labels = drawnLabels.MoveToImmutable(),
            Captions = captions,
            GeometryJson = spelled ? json.ToJsonString() : drawing.GeometryJson,
        };
    }

    /// <summary>
    /// Converts through double, so the float is the nearest to the dyadic's double value.
    /// </summary>
    private static float F(Dyadic d) => (float)D(d);

    /// <summary>
    /// Adds the check's work and appends the note to the search result's detail; the search's
    /// drawing stays the published one.
    /// </summary>
    private static StructuralLayoutResult Noted(StructuralLayoutResult run, string note, long spent)
        => run.WithWorkBeside(spent, "; reference-candidate/1: " + note);

    /// <summary>
    /// Builds a fresh result that publishes the given drawing and certificate while copying the
    /// run's statistics; outcome is first valid in declared order, work is the run's plus the
    /// check's, the drawing identity is recomputed from the certificate and the uniform scale comes
    /// from the rung.
    /// </summary>
    internal static StructuralLayoutResult Kept(
        StructuralLayoutResult run, MaterializedDrawing drawing, ValidatedDrawing certificate,
        AdmittedContext published, float departure, UniformScale? rung, string note, long spent)
        => new StructuralLayoutResult
        {
            Scope = run.Scope,
            Outcome = StructuralSearchOutcome.FirstValidInDeclaredOrder,
            Detail = run.Detail + "; reference-candidate/1: " + note,
            Drawing = certificate,
            Materialized = drawing,
            DrawingContext = published,
            DepartureLength = departure,
            Spent = run.Spent + spent,
            Provisional = run.Provisional,
            Coverage = run.Coverage,
            Units = run.Units,
            Prepass = run.Prepass,
            FamilyPhases = run.FamilyPhases,
            UsableArea = run.UsableArea,
            LaneReading = run.LaneReading,
            ReturnLabels = run.ReturnLabels,
            ProcessLabels = run.ProcessLabels,
            LooseTwo = run.LooseTwo,
            Diagnostic = run.Diagnostic,
            Fingerprint = run.Fingerprint,
            DrawingIdentity = run.Fingerprint?.DrawingIdentity(certificate),
            Proposals = run.Proposals,
            ProposalsBuilt = run.ProposalsBuilt,
            ProposalsRejectedCheaply = run.ProposalsRejectedCheaply,
            CandidatesSolvedAndValidated = run.CandidatesSolvedAndValidated,
            ElapsedTicks = run.ElapsedTicks,
            UniformScale = rung?.Text,
            RouterSummary = run.RouterSummary,
            RouterRuns = run.RouterRuns,
            StoppedByToken = run.StoppedByToken,
        };

    /// <summary>
    /// Mantissa times 2^exponent; for example mantissa 3 and exponent -2 give 0.75.
    /// </summary>
    private static double D(Dyadic d) => Math.ScaleB((double)d.Mantissa, d.Exponent);

    internal static bool Near(double value, Dyadic supplied, double within = Precision)
        => Math.Abs(value - D(supplied)) <= within;

    /// <summary>
    /// A box is near only when all four of its values are within the tolerance.
    /// </summary>
    internal static bool Near(Box32 box, ReferenceBox supplied, double within = Precision)
        => Near(box.X, supplied.X, within) && Near(box.Y, supplied.Y, within)
           && Near(box.Width, supplied.Width, within) && Near(box.Height, supplied.Height, within);

    /// <summary>
    /// False when the reference states no font.
    /// </summary>
    internal static bool FontNear(Dyadic font, Dyadic? supplied)
        => supplied is { } value && Math.Abs(D(font) - D(value)) <= FontPrecision;

    /// <summary>
    /// Whether a drawing is the reference within Precision: every supplied node, lane, label and
    /// route point stands where the drawing has it.
    /// </summary>
    private static bool Same(MaterializedDrawing drawing, ReferenceGeometry reference)
    {
        // The drawing must hold exactly as many nodes as the reference, each within Precision; a
        // repeated drawn node id makes ToDictionary throw.
        var nodes = drawing.Nodes.ToDictionary(n => n.Id.Value, StringComparer.Ordinal);
        if (nodes.Count != reference.Nodes.Length
            || reference.Nodes.Any(n => !nodes.TryGetValue(n.Id.Value, out var node) || !Near(node.Box, n.Box)))
            return false;
        var lanes = drawing.Lanes.ToDictionary(l => l.Id.Value, StringComparer.Ordinal);
        // Lanes with no supplied bounds are not compared; any other lane must be drawn within
        // Precision.
        if (reference.Lanes.Any(l => l.Bounds is { } bounds
                && (!lanes.TryGetValue(l.Id.Value, out var lane) || !Near(lane.Bounds, bounds))))
            return false;
        // A label may stand as the drawing's own label or as the shared caption it carries.
        var labels = new Dictionary<string, Box32>(StringComparer.Ordinal);
        // Drawn labels come first, so a caption box fills in only for owners without a label of
        // their own.
        foreach (var label in drawing.Labels) labels.TryAdd(label.Id.Value, label.Box);
        foreach (var caption in drawing.Captions)
            foreach (var owner in caption.Owners) labels.TryAdd(owner.Value, caption.Box);
        if (reference.Labels.Any(l => !labels.TryGetValue(l.Id.Value, out var box) || !Near(box, l.Box)))
            return false;
        // Every supplied route must be drawn with the same point count and each point within
        // Precision; drawn routes absent from the reference are ignored.
        var routes = drawing.Routes.ToDictionary(r => r.Id.Value, StringComparer.Ordinal);
        return reference.Routes.All(r => routes.TryGetValue(r.Id.Value, out var route)
            && route.Points.Length == r.Points.Length
            && route.Points.Select((p, i) => Near(p.X, r.Points[i].X) && Near(p.Y, r.Points[i].Y)).All(x => x));
    }

    /// <summary>
    /// Each field converts through F, the nearest float to the dyadic's double value.
    /// </summary>
    internal static Box32 ToBox(ReferenceBox box) => new(F(box.X), F(box.Y), F(box.Width), F(box.Height));
}
