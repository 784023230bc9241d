using System.Collections.Immutable;
using System.Globalization;
using System.Text;
using Torsavan.Layout.Candidate;
using Torsavan.Layout.Model;
using Torsavan.Layout.Optimizer;
using Torsavan.Layout.Measurement;
using Torsavan.Layout.Validation;
using Torsavan.Layout.Scoring;

namespace Torsavan.Layout.Search;

/// <summary>
/// The turn of the dedicated two-band loose search. The inner optimizer runs once per assignment,
/// each run charged to the one declared budget, and the first success in the declared assignment
/// order wins. An assignment the analysis marks as skipped, or whose equal share cannot pay the
/// binding and a run, is recorded in a group line. The binding is paid before the run, and the
/// rest of the share goes to the run.
/// </summary>
internal static class LooseTwoSearch
{
    /// <summary>The fixed charge of one assignment cursor step, paid whether it reaches a run or not.</summary>
    private const long NoteWork = 2;

    /// <summary>The characters reserved for the rendering of any long value.</summary>
    private const long LongChars = 20;

    private const string Unbound = "protected finalization refused the binding";

    private const string Skipped = " skipped by the charged capacity proof";
    private const string FirstSuccess = "; the first success in declared assignment order, assignments are not compared by key";
    private const string NotFirst = ", were cut, unfunded or ended for a missing measurement, so no first success in declared assignment order is claimed; assignments are not compared by key";
    private const string Limits = "; NoEligibleDrawingInDeclaredSearch covers loose-bands/2's declared family with its construction limits, not every placement";

    /// <summary>Why the work ran out between two assignments.</summary>
    private const string Unpaid = "the next assignment's cursor step or bookkeeping could not be paid from the ";

    /// <summary>Analyses loose-bands/2, spending the one declared budget.</summary>
    public static LooseTwoRun Enter(AdmittedContext context, Torsavan.Layout.Candidate.StageBudget db, string looseOneRefusal, out bool stopped)
        => Enter(context, db, looseOneRefusal, parallel: false, out stopped);

    /// <summary>As <see cref="Enter(AdmittedContext, Torsavan.Layout.Candidate.StageBudget, string, out bool)"/>, passing the parallel request on to the analysis.</summary>
    public static LooseTwoRun Enter(
        AdmittedContext context,
        Torsavan.Layout.Candidate.StageBudget db,
        string looseOneRefusal,
        bool parallel,
        out bool stopped)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(db);
        long before = db.Spent;
        LooseTwoAnalysis? analysis = LooseTwoScene.TryAnalyse(context, db, parallel, out stopped);
        if (stopped || analysis is null)
        {
            // No analysis means no assignment count is reported, only the work the attempt spent.
            return new LooseTwoRun(looseOneRefusal, null, null, db.Spent - before, ImmutableArray<string>.Empty);
        }

        if (analysis.Refusal is not null)
        {
            // A refused analysis reports zero assignments, as distinct from the null count of a
            // stopped one.
            return new LooseTwoRun(looseOneRefusal, analysis, System.Numerics.BigInteger.Zero, db.Spent - before, ImmutableArray<string>.Empty);
        }

        return new LooseTwoRun(looseOneRefusal, analysis, analysis.AssignmentCount, db.Spent - before, ImmutableArray<string>.Empty);
    }

    /// <summary>
    /// One turn of the stage. The summary note is reserved first; then the assignments are taken in
    /// declared order, each paying its cursor step. A skipped or unfunded assignment joins a group
    /// line; a funded one pays its binding and runs on the rest of its share. The first drawing, a
    /// refused binding, a cancellation or a spent credit ends the turn.
    /// </summary>
    public static LooseTwoTurn Turn(
        AdmittedContext context,
        UsableRectangle r,
        LooseTwoRun two,
        long credit,
        CancellationToken token,
        LayoutPolicy policy,
        StructuralOptions inner4,
        ISizeProvider provider,
        bool stress,
        TotalKey incumbent,
        FinalizationProbes? probes)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(r);
        ArgumentNullException.ThrowIfNull(two);
        LooseTwoAnalysis? analysis = two.Analysis;
        // Turn must only be called after Enter produced an admitting analysis.
        if (analysis is null || analysis.Refusal is not null)
        {
            throw new InvalidOperationException("loose-bands/2 runs a turn only on an analysis that admitted the request");
        }

        LooseTwoAnalysis a = analysis;
        long spent = 0, scheduled = 0;
        bool limit = false;
        AdmittedContext perR = context.WithUsableRectangle(r);
        long binding = a.BindingWork(context);
        int components = a.Components.Length;
        // This value is charged as the character length of any assignment index or count written
        // into a note. It is used for both the single and the range forms below.
        long canonical = (long)components + 1;
        // This is the charged length of the band list. It is six characters per band, the length
        // of both "Before" and "After" padded to the longer, plus one comma between bands. Two
        // bands give 6·2 + 1 = 13, the length of "Before,Before". No bands give 0.
        long keyDraw = 6L * components + Math.Max(components - 1L, 0L);
        LooseTwoAssignments assignments = a.Assignments();
        List<string> notes = [];
        StructuralLayoutResult? last = null;
        StructuralSearchOutcome? cause = null, missing = null;
        bool accepted = false, interrupted = false, noEligible = false;
        System.Numerics.BigInteger firedCount = System.Numerics.BigInteger.Zero, firstUsed = System.Numerics.BigInteger.Zero, lastUsed = System.Numerics.BigInteger.Zero;

        // The summary note is reserved before any assignment: its longest form.
        long summary = "loose-bands/2".Length + 2L + "no assignment reached".Length + 2L + canonical + " of ".Length + canonical
                       + " band assignment(s) reached in canonical order".Length
                       + Math.Max((long)FirstSuccess.Length, "; the first success among the assignments that ran: ".Length + canonical
                           + " earlier assignment(s), the first ".Length + canonical + " and the last ".Length + canonical + NotFirst.Length)
                       + Limits.Length + ", scheduling ".Length + LongChars + 1L + 2L + Unpaid.Length + LongChars + " units left".Length;
        // When even the summary cannot be reserved, no assignment is taken at all. The turn ends
        // with the budget-ended note and "no assignment reached".
        if (summary > credit)
        {
            limit = true;
        }
        else
        {
            spent += summary;
            scheduled += summary;
        }

        // The open group: 0 none, 1 skipped assignments, 2 unfunded assignments.
        int group = 0;
        System.Numerics.BigInteger groupFirst = System.Numerics.BigInteger.Zero, groupLast = System.Numerics.BigInteger.Zero;
        System.Numerics.BigInteger groupCount = System.Numerics.BigInteger.Zero, groupLeft = System.Numerics.BigInteger.Zero;
        ImmutableArray<int> firstBands = ImmutableArray<int>.Empty, lastBands = ImmutableArray<int>.Empty;
        string groupSkip = "";
        long firstA = 0, shareMin = 0, shareMax = 0;

        ImmutableArray<int> bands = default;
        string? skip = null;
        bool cut = false;
        while (!limit && assignments.Reached < assignments.Count)
        {
            // The cursor step, paid from what is left of the credit.
            var ledger = new Torsavan.Layout.Candidate.StageBudget(credit - spent, token);
            bool got = assignments.TryNext(ledger, out bands, out skip, out cut);
            spent += ledger.Spent;
            scheduled += ledger.Spent;
            // A cut cursor step is checked before the got flag, so running out of credit inside
            // the step is reported as a limit rather than as a cursor that ended early.
            if (cut)
            {
                limit = true;
                break;
            }

            // The loop runs only while Reached < Count, so a cursor that yields nothing here
            // breaks that count.
            if (!got)
            {
                throw new InvalidOperationException(
                    "loose-bands/2's assignment cursor ended after " + assignments.Reached.ToString(CultureInfo.InvariantCulture)
                    + " of " + assignments.Count.ToString(CultureInfo.InvariantCulture) + " assignments");
            }

            // The fixed step charge must still be payable after the cursor's own spending.
            // Otherwise the turn stops without recording this assignment.
            if (token.IsCancellationRequested || NoteWork > credit - spent)
            {
                limit = true;
                break;
            }

            spent += NoteWork;
            scheduled += NoteWork;
            // Reached already counts the assignment just taken, so the +1 keeps it among those
            // sharing the credit. With Count 10 and Reached 4, seven assignments share, this one
            // included.
            var remaining = assignments.Count - assignments.Reached + 1;
            if (skip is not null)
            {
                // A skipped assignment opens a skip group unless one is already open; the group line is paid when it opens.
                if (group != 1)
                {
                    // The line is charged once, when the group opens, at the longer of its single
                    // and range forms. Later members of the group therefore add no charge,
                    // whichever form Close finally writes.
                    long lineSkip = 2 + Math.Max(Name(canonical, keyDraw) + Skipped.Length + 2L,
                        "assignments ".Length + 2 * (canonical + 2 + keyDraw + 1) + " to ".Length + 2 + canonical + " in all".Length + Skipped.Length + ", the first: ".Length)
                        + skip.Length;
                    if (lineSkip > credit - spent)
                    {
                        limit = true;
                        break;
                    }

                    // Opening a new group first writes the line of any group of the other kind
                    // that was still open. Its values are overwritten just below.
                    Close(notes, group, groupFirst, groupLast, groupCount, firstBands, lastBands, groupSkip, firstA, groupLeft, shareMin, shareMax, binding);
                    spent += lineSkip;
                    scheduled += lineSkip;
                    groupFirst = assignments.Reached;
                    groupCount = System.Numerics.BigInteger.Zero;
                    firstBands = bands;
                    groupSkip = skip;
                    group = 1;
                }

                groupLast = assignments.Reached;
                lastBands = bands;
                groupCount += 1;
                continue;
            }

            // The run's note line is paid first; the rest is shared equally among the assignments still to run.
            long left = credit - spent;
            long identity = 2 + Name(canonical, keyDraw) + " share ".Length + Chars(left) + " (binding ".Length + Chars(binding)
                            + ", run ".Length + Chars(left) + "): ".Length + OutcomeChars + ", work ".Length + LongChars;
            // The note line is taken off first and the rest is split by floor division. With left
            // 1000, identity 100 and remaining 3, the share is floor(900 / 3) = 300. A note line
            // costing more than what is left gives a share of 0, not a negative one.
            long share = Share(Math.Max(left - identity, 0L), remaining);
            // A share equal to the binding leaves the run nothing, so it counts as unfunded just
            // like a share below it.
            if (identity > left || share <= binding)
            {
                // The share cannot pay the binding and start a run: the assignment joins an unfunded group.
                if (group != 2)
                {
                    // As with a skip group, the longer of the two line forms is charged once, at
                    // opening. The share and the number of assignments left are captured here only
                    // for the single-assignment form.
                    long lineUnfunded = 2 + Math.Max(
                        Name(canonical, keyDraw) + " unfunded: its share floor(".Length + Chars(left) + " / ".Length + canonical + ") = ".Length + Chars(left) + " cannot pay its binding of ".Length,
                        "assignments ".Length + 2 * (canonical + 2 + keyDraw + 1) + " to ".Length + 2 + canonical + " in all, unfunded: their shares floor(A / K), ".Length + 2 * Chars(left) + " to , cannot pay the binding of ".Length)
                        + Chars(binding) + " and start a run".Length;
                    if (lineUnfunded > left)
                    {
                        limit = true;
                        break;
                    }

                    Close(notes, group, groupFirst, groupLast, groupCount, firstBands, lastBands, groupSkip, firstA, groupLeft, shareMin, shareMax, binding);
                    spent += lineUnfunded;
                    scheduled += lineUnfunded;
                    groupFirst = assignments.Reached;
                    groupCount = System.Numerics.BigInteger.Zero;
                    firstBands = bands;
                    firstA = Math.Max(left - identity, 0L);
                    groupLeft = remaining;
                    shareMin = share;
                    shareMax = share;
                    group = 2;
                }

                groupLast = assignments.Reached;
                lastBands = bands;
                groupCount += 1;
                shareMin = Math.Min(shareMin, share);
                shareMax = Math.Max(shareMax, share);
                // Only the first reason is kept. An unfunded assignment reports ZeroAllowance
                // unless an earlier run was already cut.
                cause ??= StructuralSearchOutcome.ZeroAllowance;
                // Unfunded assignments count among those that did not get a full run. Any nonzero
                // firedCount withdraws the first-success-in-order claim at the end.
                if (firedCount.IsZero)
                {
                    firstUsed = assignments.Reached;
                }

                lastUsed = assignments.Reached;
                firedCount += 1;
                continue;
            }

            // A run closes any open group, so a skipped or unfunded assignment after it starts a
            // new line even if it is of the same kind.
            Close(notes, group, groupFirst, groupLast, groupCount, firstBands, lastBands, groupSkip, firstA, groupLeft, shareMin, shareMax, binding);
            group = 0;
            // The note line and the binding are both charged before the run starts. The run itself
            // is charged afterwards by its own reported work.
            spent += identity + binding;
            scheduled += identity + binding;
            var withBands = perR.WithLooseBandsTwo(bands, a.Parallel);

            // The binding is paid; the run gets the rest of the share.
            Func<int, SealedCandidate, SealedCandidate>? candidateProbe = probes?.Candidate;
            var finalization = new ProtectedFinalization(context, r, incumbent,
                candidateProbe is null ? null : new Func<SealedCandidate, SealedCandidate>(c => candidateProbe(r.Index, c)),
                probes?.ReserveCap?.Invoke(r.Index), bands, inner4);
            var run = ThirdProfileSearch.Search(withBands, share - binding, token, policy, inner4, provider,
                null, null, stress, null, finalization, null, null);
            last = run;
            spent += run.Spent;

            // Admitted with no failure means the assignment was drawn. Admitted with a failure
            // means protected finalization refused the binding. Both end the turn.
            accepted = run.Finalization is { Admitted: true, Failure: null };
            bool refused = run.Finalization is { Admitted: true, Failure: not null };
            notes.Add(Named(assignments.Reached, bands) + " share " + I(share) + " (binding " + I(binding) + ", run " + I(share - binding) + "): "
                      + (accepted ? "drawn" : refused ? Unbound : run.Outcome.ToString())
                      + ", work " + I(run.Spent));
            if (run.Outcome == StructuralSearchOutcome.Cancelled || token.IsCancellationRequested)
            {
                interrupted = true;
            }

            if (run.Outcome == StructuralSearchOutcome.MissingMeasurement)
            {
                missing ??= run.Outcome;
            }

            if (run.Outcome == StructuralSearchOutcome.NoEligibleDrawingInDeclaredSearch)
            {
                noEligible = true;
            }

            if (FifthProfileSearch.CutInside(run.Outcome))
            {
                cause ??= run.Outcome;
            }

            // A run that was cut or lacked a measurement and did not draw is counted like an
            // unfunded assignment. It weakens the claim of the first success.
            if (!accepted
                && (FifthProfileSearch.CutInside(run.Outcome) || run.Outcome == StructuralSearchOutcome.MissingMeasurement))
            {
                if (firedCount.IsZero)
                {
                    firstUsed = assignments.Reached;
                }

                lastUsed = assignments.Reached;
                firedCount += 1;
            }

            // The turn stops on the first drawing or refusal, or when the credit is used up even
            // without a limit flag. The Unpaid note is then not written.
            if (accepted || refused || interrupted || spent >= credit)
            {
                break;
            }
        }

        // The group still open closes here.
        Close(notes, group, groupFirst, groupLast, groupCount, firstBands, lastBands, groupSkip, firstA, groupLeft, shareMin, shareMax, binding);
        // A limit hit together with a cancellation is reported as an interruption, not as a budget
        // end.
        if (limit && token.IsCancellationRequested)
        {
            interrupted = true;
        }

        if (limit && !interrupted)
        {
            cause ??= StructuralSearchOutcome.BudgetEnded;
            notes.Add(Unpaid + I(credit - spent) + " units left");
        }

        // When a drawing was found, a missing measurement still wins. Otherwise a clean in-order
        // success keeps the run's outcome, and one preceded by weaker assignments becomes
        // BestFoundAtWorkLimit. Without a drawing, cancellation comes first, then a missing
        // measurement, then the first cut reason, then the last run's outcome.
        StructuralSearchOutcome? choice = accepted ? missing ?? (firedCount.IsZero ? last!.Outcome : StructuralSearchOutcome.BestFoundAtWorkLimit)
            : interrupted ? StructuralSearchOutcome.Cancelled : missing ?? cause ?? last?.Outcome;

        // Only this passage's longest form was reserved in the summary.
        string dumpPassage = !accepted
            ? noEligible ? Limits : ""
            : firedCount.IsZero ? FirstSuccess
              : "; the first success among the assignments that ran: " + firedCount.ToString(CultureInfo.InvariantCulture) + " earlier assignment(s), the first "
                + firstUsed.ToString(CultureInfo.InvariantCulture) + " and the last " + lastUsed.ToString(CultureInfo.InvariantCulture) + NotFirst;
        string note = "loose-bands/2: " + (notes.Count == 0 ? "no assignment reached" : string.Join("; ", notes))
                      + " (" + assignments.Reached.ToString(CultureInfo.InvariantCulture) + " of " + assignments.Count.ToString(CultureInfo.InvariantCulture) + " band assignment(s) reached in canonical order"
                      + dumpPassage + ", scheduling " + I(scheduled) + ")";
        return new LooseTwoTurn(last, spent, scheduled, note, choice, accepted, interrupted);
    }

    /// <summary>Writes the line of a closed group of skipped or unfunded assignments; nothing when no group is open.</summary>
    private static void Close(List<string> notes, int group, System.Numerics.BigInteger first, System.Numerics.BigInteger last, System.Numerics.BigInteger count,
                              ImmutableArray<int> firstBands, ImmutableArray<int> lastBands, string? skip,
                              long firstA, System.Numerics.BigInteger firstLeft, long shareMin, long shareMax, long binding)
    {
        if (group == 0)
        {
            return;
        }

        bool single = count.IsOne;
        string named = single
            ? Named(first, firstBands)
            : "assignments " + first.ToString(CultureInfo.InvariantCulture) + " (" + Bands(firstBands) + ") to "
              + last.ToString(CultureInfo.InvariantCulture) + " (" + Bands(lastBands) + "), " + count.ToString(CultureInfo.InvariantCulture) + " in all";
        if (group == 1)
        {
            notes.Add(named + Skipped + (single ? ": " : ", the first: ") + skip);
        }
        else if (single)
        {
            notes.Add(named + " unfunded: its share floor(" + I(firstA) + " / " + firstLeft.ToString(CultureInfo.InvariantCulture) + ") = " + I(shareMin)
                      + " cannot pay its binding of " + I(binding) + " and start a run");
        }
        else
        {
            notes.Add(named + ", unfunded: their shares floor(A / K), " + I(shareMin) + " to " + I(shareMax)
                      + ", cannot pay the binding of " + I(binding) + " and start a run");
        }
    }

    /// <summary>The readable form of one assignment with its discriminant: <c>assignment 6 (After,After)</c>.</summary>
    private static string Named(System.Numerics.BigInteger index, ImmutableArray<int> bands)
        => "assignment " + index.ToString(CultureInfo.InvariantCulture) + " (" + Bands(bands) + ")";

    /// <summary>The charged length of an assignment's readable form, from the lengths of its index and its bands.</summary>
    private static long Name(long index, long bands)
        => "assignment ".Length + index + 2 + bands + 1;

    /// <summary>An equal share of a credit among the assignments still to run: the floor of <c>credit / left</c>, by integer division.</summary>
    internal static long Share(long credit, System.Numerics.BigInteger left)
    {
        if (left <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(left), "a share is taken by one of the assignments still to run");
        }

        // A nonpositive credit yields 0 without dividing. left is at least 1 here, so the quotient
        // never exceeds credit and fits a long.
        return credit <= 0 ? 0 : (long)((System.Numerics.BigInteger)credit / left);
    }

    /// <summary>The number of characters of a nonnegative value's decimal rendering; a negative value counts as the longest rendering.</summary>
    internal static long Chars(long v)
    {
        // A negative value is charged the longest rendering, so a reserve computed from it never
        // comes out short.
        if (v < 0)
        {
            return LongChars;
        }

        long digits = 1;
        // Zero counts as one digit, and 12345 counts as five.
        for (long r = v / 10; r != 0; r /= 10)
        {
            digits++;
        }

        return digits;
    }

    /// <summary>The measured maximum of a closed outcome set.</summary>
    private static long LongestOutcome()
    {
        long longest = 0;
        foreach (string outcome in Enum.GetNames<StructuralSearchOutcome>())
        {
            longest = Math.Max(longest, (long)outcome.Length);
        }

        // A refused binding is written where an outcome name would stand.
        return Math.Max(longest, Unbound.Length);
    }

    /// <summary>A sequence as its band names in order.</summary>
    private static string Bands(ImmutableArray<int> bands)
    {
        var sb = new System.Text.StringBuilder();
        for (int i = 0; i < bands.Length; i++)
        {
            // Band 0 is written as Before, and every other value as After.
            sb.Append(i == 0 ? "" : ",").Append(bands[i] == 0 ? "Before" : "After");
        }

        return sb.ToString();
    }

    /// <summary>The invariant rendering of a number, as a note names it.</summary>
    private static string I(long v)
        => v.ToString(CultureInfo.InvariantCulture);

    /// <summary>The longest outcome name, measured once.</summary>
    private static readonly long OutcomeChars = LongestOutcome();
}

/// <summary>
/// The meter of one search: charge counters against one shared budget ceiling. A charge is a fixed
/// amount of the meter; a polling point is free and only checks cancellation.
/// </summary>
internal sealed class SearchMeter
{
    public SearchMeter(long total, CancellationToken token)
    {
        // A negative total is clamped to 0, so Available and Limit never start below zero.
        Total = total < 0 ? 0 : total;
        Limit = Total;
        Token = token;
    }

    /// <summary>The run's whole total.</summary>
    public long Total { get; }

    /// <summary>Work charged so far.</summary>
    public long Spent { get; private set; }

    /// <summary>
    /// This search's quota — initially the total it was entered with. Lowering it ends the run earlier.
    /// </summary>
    public long Limit { get; set; }

    /// <summary>The run stops cooperatively when this is requested.</summary>
    public CancellationToken Token { get; }

    /// <summary>The work left before the limit.</summary>
    public long Available => Math.Max(0, Limit - Spent);

    /// <summary>Callback invoked after every real charge.
    /// The search sets this to forward charges to the outer observer.</summary>
    public Action<long>? AfterCharge { get; set; }

    /// <summary>How the budget ran out: by cancellation, at a lowered quota, or at the allowed total.</summary>
    public MeterStop StopKind
        => Token.IsCancellationRequested ? MeterStop.Cancelled
           : Limit < Total ? MeterStop.Quota
           : MeterStop.Total;

    /// <summary>
    /// Charge <paramref name="k"/> units. Refuses a charge it cannot pay.
    /// </summary>
    public void Charge(long k)
    {
        if (Token.IsCancellationRequested)
        {
            throw new SearchStopException(MeterStop.Cancelled);
        }

        // A negative charge is refused as a budget stop, the same as one too large, so Spent never
        // decreases.
        if (k < 0 || k > Limit - Spent)
        {
            throw new SearchStopException(Limit < Total ? MeterStop.Quota : MeterStop.Total);
        }

        Spent += k;
        AfterCharge?.Invoke(Spent);
    }

    /// <summary>Charge one unit — one search-tree node.</summary>
    public void Step() => Charge(1);

    /// <summary>A polling point: free, checking cancellation, charging nothing.</summary>
    public void Poll()
    {
        if (Token.IsCancellationRequested)
        {
            throw new SearchStopException(MeterStop.Cancelled);
        }
    }

    /// <summary>
    /// Absorb a work total another meter of the same budget reported — never above the work left.
    /// </summary>
    public void Absorb(long work)
    {
        // Unlike Charge, an over-report is an inconsistency, not a budget stop, and it is thrown
        // as InvalidOperationException.
        if (work < 0 || work > Limit - Spent)
        {
            throw new InvalidOperationException(
                "an evaluation reported " + work + " units against " + (Limit - Spent) + " available");
        }

        Spent += work;
        AfterCharge?.Invoke(Spent);
    }
}

/// <summary>The exception that carries a cooperative stop through the search to its boundary net.</summary>
internal sealed partial class SearchStopException : Exception
{
    public SearchStopException(MeterStop kind) : base("search stopped: " + kind) => Kind = kind;

    /// <summary>Which budget ran out.</summary>
    public MeterStop Kind { get; }
}
