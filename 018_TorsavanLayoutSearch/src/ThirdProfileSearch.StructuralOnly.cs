/*
 * Runs the structural-only layout search and turns its result into one StructuralLayoutResult. The
 * work allowance W is split into prepass, structural stages and a sealing reserve. A replay may
 * spend what the stages leave unused. The best candidate then passes an ordered chain of gates
 * that picks the outcome: diagnostic slot, pending text gate, zero-crossing gate, sealing cost,
 * cancellation, truncation, and finally the no-drawing cases. StructuralCoverage tallies unit
 * outcomes for the two structural stages. Schedule, RowReach, Result and Run hold the deferral
 * bookkeeping, sink-row reach, candidate record and search state that the search reads and writes.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using Torsavan.Layout.Candidate;
using Torsavan.Layout.Evaluation;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;
using Torsavan.Layout.Validation;

namespace Torsavan.Layout.Search;

internal static partial class ThirdProfileSearch
{
    /// <summary>
    /// The gate order matters: a pending text gate is reported before the crossing gate runs.
    /// Sealing is charged before cancellation is checked, so a cancelled run with an incumbent can
    /// still end as SealingReserveExhausted. Every branch after the diagnostic slot returns through
    /// the local Finish, so the mark, summary and tables are added the same way each time.
    /// </summary>
    private static StructuralLayoutResult StructuralOnlySearch(Run run, StructuralResult scope, StructuralOptions opt, Prepass4 prepass4, Stopwatch clock, string mark, long budget, long w, bool ceilinged, bool stress, long sublimit, long reserve, long prepass, int beyondCut, string beyondKinds, ProtectedFinalization sealExtension, CancellationToken token)
    {
        // Invariant culture keeps every number in the detail and summary text the same on any
        // machine locale.
        static string N(long value) => value.ToString(CultureInfo.InvariantCulture);

        // A non-null slot makes this a diagnostic forced-slot run. It skips replay and returns
        // before the fingerprint, gates and sealing.
        ProposalSlot slot = opt.DiagnosticSlot;
        // Second is true for every WorkSchedule value other than the exact string "work-slices/1",
        // null included. It later selects the work-slices/2 label and allows replay.
        var schedule = new Schedule(opt.WorkSchedule != "work-slices/1");
        // Clamped at zero: with W 1000, prepass 100 and reserve 50 the stages get 850. With W 120,
        // prepass 100 and reserve 50 they get 0, not -30.
        long structuralBudget = Math.Max(0L, w - prepass - reserve);
        var (best, stageWork, phases, truncated) = run.StructuralPhase(structuralBudget, schedule);
        // Spent grows in steps: prepass and stage work here, consumed replay credit next, then
        // sealing and protected units once a winner is chosen.
        long spent = prepass + stageWork;
        string replayDetail = "";
        // Replay runs only on a normal (non-diagnostic) conserving run under the second schedule.
        if (slot == null && run.Conserving && schedule.Second)
        {
            // The credit is the structural budget the stages left unused, e.g. 850 budgeted and
            // 600 used gives 250.
            long replayCredit = Math.Max(0L, structuralBudget - stageWork);
            // The predicate accepts every unit, and the current best is passed in as incumbent.
            // The replay's best then replaces it.
            var (replayed, replayUnspent, replayNote) = run.Replay(replayCredit, schedule, _ => true, best);
            best = replayed;
            // Only consumed credit is charged: 250 offered and 40 returned unspent adds 210 to
            // spent.
            spent += replayCredit - replayUnspent;
            replayDetail = "; " + replayNote;
        }

        // A lost bound is folded into the truncation flag below, so coverage never claims
        // completeness after a bound decision was invalidated.
        bool boundsLost = run.InvalidateBounds();
        string familyPhases =
            (slot != null
                ? "diagnostic forced slot " + slot + "; not a production result; normal-search reach and work are not measured by this run"
                : "structural-isolated/1")
            + ": " + phases + replayDetail
            + (boundsLost ? "; a bound lost its proof (" + run.ProofLost + "): every stop or skip a bound decided is invalidated and no completeness is claimed" : "");
        // The structural truncation and lost bounds both mark coverage as truncated. The with
        // expression copies the record and fills in the beyond-cut kinds and the phase text.
        CoverageRecord coverage = StructuralCoverage(run, beyondCut, truncated | boundsLost) with { BeyondCut = beyondKinds, FamilyPhases = familyPhases };
        // A stress run reports W as given. Otherwise the note says whether W was capped to the
        // production allowance or granted as requested.
        string ceilingNote = stress
            ? "stress run, not a production result: W " + N(w) + " as the caller set it; "
            : "work-ceiling/3: W " + N(w) + (ceilinged ? " (the production allowance; " + N(budget) + " requested)" : " (as requested, within the production allowance " + N(48000000L) + ")") + "; ";
        // Built before sealing is charged, so the summary shows prepass, stages and replay but not
        // sealing. The replay part appears only when replay consumed a positive amount.
        string summary = ceilingNote + (schedule.Second ? "work-slices/2" : "work-slices/1")
            + ": W " + N(w) + ", prepass " + N(prepass) + " of " + N(sublimit)
            + ", sealing reserve " + N(reserve)
            + ", structural stages " + N(stageWork) + " of " + N(structuralBudget)
            + (spent > prepass + stageWork ? ", replay " + N(spent - prepass - stageWork) : "")
            + "; coverage " + coverage;

        // Diagnostic results carry no drawing and are always provisional. Only construction
        // capability is reported, with the diagnostic records copied out.
        if (slot != null)
        {
            // Rows and units are stamped with the mark and copied to arrays before wrapping, so
            // later changes to run.Rows or run.Units do not show in the result.
            return new StructuralLayoutResult
            {
                Scope = scope,
                Outcome = StructuralSearchOutcome.DiagnosticForcedSlot,
                Detail = DiagnosticIdentity(slot) + "; " + Tag(N(run.Diagnostic.Count) + " unit(s) built the forced slot; construction capability only, not normal-search reachability within W; " + summary),
                Proposals = ImmutableCollectionsMarshal.AsImmutableArray(run.Rows.Select(StampRow).ToArray()),
                ProposalsBuilt = run.Built,
                ProposalsRejectedCheaply = run.Cheap,
                CandidatesSolvedAndValidated = run.Solved,
                FirstEligibleTicks = run.FirstEligibleTicks,
                ElapsedTicks = clock.ElapsedTicks,
                Spent = spent,
                Provisional = true,
                Coverage = coverage,
                Units = ImmutableCollectionsMarshal.AsImmutableArray(run.Units.Select(StampUnit).ToArray()),
                Prepass = prepass4,
                Diagnostic = ImmutableCollectionsMarshal.AsImmutableArray(run.Diagnostic.ToArray()),
            };
        }

        // The fingerprint pairs the algorithm names with the conserving-slices setting. Only
        // results returned through Finish carry it.
        var fingerprint = AlgorithmFingerprint.UnderSlices(AlgorithmFingerprint.For("link-compact-lanes/4", "structural-isolated/1"), opt.ConservingSlices);
        // Stays null unless a seal extension prices, refuses or finalizes the winner.
        SealFinalization finalization = null;
        // A pending best cannot be drawn. Without a latch or cancellation the outcome is
        // MissingMeasurement; otherwise it is Cancelled. Neither case returns a drawing.
        if (best != null && best.Pending)
        {
            if (!run.Latched && !token.IsCancellationRequested)
            {
                return Finish(StructuralSearchOutcome.MissingMeasurement, "the best candidate's text gate waits on missing final records (" + best.GateDetail + ")", null);
            }
            return Finish(StructuralSearchOutcome.Cancelled, "cancelled; the best candidate's text gate waits on missing final records, so no drawing", null);
        }

        // This suffix is appended to the cancelled, none-eligible and budget-ended details, so a
        // rejected candidate stays visible after best is cleared.
        string rejected = "";
        if (best != null)
        {
            TotalKey key = best.Key;
            // A null key skips the gate. Any positive crossing count drops best, so no later
            // branch can emit it.
            if (key != null && key.Crossings > 0)
            {
                Result crossing = best;
                rejected = "; the zero-crossing output gate rejected the best candidate found, " + crossing.StageName + " with " + N(crossing.Key.Crossings) + " crossing(s), which is not returned";
                best = null;
            }
        }

        // Latching on cancellation sends the run to the Cancelled branch after sealing, even if
        // the structural phase ended normally.
        if (token.IsCancellationRequested)
        {
            run.Latched = true;
        }

        if (best != null)
        {
            // The sealing cost is the geometry scan's value count plus the coverage record's value
            // count.
            SealScan scan = ScanSeal(best.Leaf.Materialized.GeometryJson);
            long sealing = scan.Values + coverage.Values;
            if (sealExtension == null)
            {
                // With no extension the plain reserve is the limit. For example, a scan of 30 plus
                // coverage 15 is 45, which exceeds a reserve of 40, so no drawing is returned.
                if (sealing > reserve)
                {
                    return Finish(StructuralSearchOutcome.SealingReserveExhausted, "SealingReserveExhausted: sealing needs " + N(sealing) + " units and the reserve holds " + N(reserve) + "; no drawing", null);
                }
                spent += sealing;
            }
            else
            {
                // The extension prices protected finalization for the exact candidate that would
                // be sealed, including its departure length and scan.
                long protectedUnits = sealExtension.Price(new SealedCandidate(best.Leaf.Validated, best.Leaf.Materialized, best.Context, best.Key, DepartureOf(best), scan));
                // The extension's admitted amount replaces the raw reserve as the limit in this
                // branch.
                long admitted = sealExtension.Admitted(reserve);
                // The second test runs only when sealing fits, so admitted minus sealing is not
                // negative. For example, admitted 100, sealing 60 and protected 50 gives 50 > 40,
                // so the candidate is refused.
                if (sealing > admitted || protectedUnits > admitted - sealing)
                {
                    // Recorded before returning, so the refused amounts travel in the result's
                    // Finalization.
                    finalization = SealFinalization.Refused(sealing, protectedUnits, admitted);
                    return Finish(StructuralSearchOutcome.SealingReserveExhausted, "SealingReserveExhausted: sealing needs " + N(sealing) + " units and protected finalization " + N(protectedUnits) + ", together " + N(sealing + protectedUnits) + ", and the reserve holds " + N(admitted) + "; no drawing", null);
                }
                // Both costs are charged only after they fit, then the extension finalizes with
                // the same three numbers it was judged on.
                spent += sealing + protectedUnits;
                finalization = sealExtension.Finalize(sealing, protectedUnits, admitted);
            }
        }

        // A latched run emits its incumbent if one survived the gates and sealing. Otherwise the
        // detail carries any crossing rejection.
        if (run.Latched)
        {
            return Finish(StructuralSearchOutcome.Cancelled, best == null ? "cancelled with no validated incumbent" + rejected : "cancelled; the best validated incumbent is emitted from the sealing reserve", best);
        }

        // A winner under truncated coverage is only the best among what was explored. The detail
        // names the first unit not reached.
        if (best != null && coverage.SizeSearchTruncated)
        {
            StageQuality quality = best.Key.Quality;
            return Finish(StructuralSearchOutcome.BestFoundAtWorkLimit,
                "WorkLimit: the allowance of " + N(w)
                + " units ended before the structural stages completed (first not reached " + coverage.FirstNotReached
                + "); the best validated drawing among those explored, " + best.StageName
                + (quality == null ? "" : " (" + quality + ")")
                + "; no completed search or optimality is claimed", best);
        }

        // Reached only with untruncated coverage, so every reachable structural unit was judged.
        if (best != null)
        {
            StageQuality quality = best.Key.Quality;
            return Finish(StructuralSearchOutcome.BestInDeclaredSearch,
                best.StageName + (quality == null ? "" : " (" + quality + ")")
                + "; termination DeclaredExhaustion: every reachable unit of the structural stages was judged; within the structural family alone, no comparison with phase E or tree-waves, no global optimality claimed", best);
        }

        // With no winner, a single unit that ended for a missing measurement outranks the plain
        // no-eligible outcomes.
        int missing = run.Units.Count(u => u.Outcome == UnitOutcome.MissingMeasurement);
        if (missing > 0)
        {
            return Finish(StructuralSearchOutcome.MissingMeasurement, N(missing) + " unit(s) ended for a missing measurement; " + N(run.Built) + " proposals built", null);
        }

        // Ordinal containment: the note is added once if any unit's detail includes the
        // NoStructuralSlot text.
        string noSlot = run.Units.Any(u => u.Detail.Contains(NoStructuralSlot, StringComparison.Ordinal)) ? "; " + NoStructuralSlot : "";
        // Untruncated coverage means the declared search finished without an eligible drawing.
        // Truncated coverage means the budget ran out first.
        if (!coverage.SizeSearchTruncated)
        {
            return Finish(StructuralSearchOutcome.NoEligibleDrawingInDeclaredSearch, N(run.Built) + " proposals built, none eligible" + noSlot + rejected, null);
        }
        return Finish(StructuralSearchOutcome.BudgetEnded, "WorkLimit: the allowance of " + N(w) + " units ended with no validated drawing" + noSlot + rejected, null);

        // The run-name mark leads every reason the run writes.
        string Tag(string text) => mark.Length == 0 ? text : mark + "; " + text;
        // The with copy keeps every other field of the row and only prefixes its detail with the
        // mark.
        ProposalRow StampRow(ProposalRow r) => r with { Detail = Tag(r.Detail) };
        UnitRow StampUnit(UnitRow u) => u with { Detail = Tag(u.Detail) };

        // Every outcome after the diagnostic slot carries the sealed winner when there is one,
        // the run's tables and the structural-isolated/1 fingerprint; a structural-only run is
        // never a production result, so it stays provisional.
        StructuralLayoutResult Finish(StructuralSearchOutcome outcome, string detail, Result? winner) => new()
        {
            Scope = scope,
            Outcome = outcome,
            Detail = Tag(detail + "; " + summary),
            Drawing = winner?.Leaf.Validated,
            Materialized = winner?.Leaf.Materialized,
            Vector = winner?.Leaf.Vector,
            Envelope = winner?.Envelope,
            Winner = winner is null ? null : StampRow(winner.Row),
            DrawingContext = winner?.Context,
            DepartureLength = winner is null ? null : DepartureOf(winner),
            Crossings = winner?.Key.Crossings ?? 0,
            Imbalance = winner?.Imbalance,
            Router = winner?.Router,
            RouterSession = winner?.Session,
            Proposals = ImmutableCollectionsMarshal.AsImmutableArray(run.Rows.Select(StampRow).ToArray()),
            ProposalsBuilt = run.Built,
            ProposalsRejectedCheaply = run.Cheap,
            CandidatesSolvedAndValidated = run.Solved,
            FirstEligibleTicks = run.FirstEligibleTicks,
            ElapsedTicks = clock.ElapsedTicks,
            Spent = spent,
            Provisional = true,
            Coverage = coverage,
            Units = ImmutableCollectionsMarshal.AsImmutableArray(run.Units.Select(StampUnit).ToArray()),
            Prepass = prepass4,
            Finalization = finalization,
            Fingerprint = fingerprint,
        };
    }

    /// <summary>
    /// Tallies unit outcomes for the stages at Names[8] and Names[9] and derives the truncation
    /// flag and first-not-reached text. The unsearched flag forces truncation even when every unit
    /// row looks complete.
    /// </summary>
    private static CoverageRecord StructuralCoverage(Run run, int beyondCut, bool unsearched)
    {
        List<UnitRow> units = run.Units;
        // Ordinal sorting keeps key order independent of culture. Every stage-outcome pair gets a
        // key, zero counts included.
        ImmutableSortedDictionary<string, int>.Builder outcomes = ImmutableSortedDictionary.CreateBuilder<string, int>(StringComparer.Ordinal);
        foreach (int stage in new[] { 8, 9 })
        {
            foreach (UnitOutcome outcome in Enum.GetValues<UnitOutcome>())
            {
                // Keys read "<stage name> <outcome>". A unit is counted only if its Stage string
                // equals the stage's name exactly.
                outcomes[run.Names[stage] + " " + outcome] = units.Count(u => u.Stage == run.Names[stage] && u.Outcome == outcome);
            }
        }

        // The first match in list order, not the earliest stage. Deferred units qualify here
        // though they are not counted as not reached below.
        UnitRow first = units.FirstOrDefault(u => u.Outcome is UnitOutcome.Deferred or UnitOutcome.Unreached or UnitOutcome.UnitUnfunded);
        int notReached = units.Count(u => u.Outcome is UnitOutcome.Unreached or UnitOutcome.UnitUnfunded);
        // Deferred units count as judged. Only Unreached, UnitUnfunded and Interrupted units are
        // excluded.
        int judged = units.Count(u => !(u.Outcome is UnitOutcome.Unreached or UnitOutcome.UnitUnfunded or UnitOutcome.Interrupted));
        // Interrupted units truncate coverage without adding to notReached.
        bool truncated = (notReached > 0 || units.Any(u => u.Outcome == UnitOutcome.Interrupted)) | unsearched;
        // With no such unit, the text is "the structural discovery, interrupted" when unsearched
        // forced truncation, and "none" otherwise.
        string firstNotReached = first != null
            ? first.Stage + " " + first.Descriptor + " " + first.Outcome
            : unsearched ? "the structural discovery, interrupted" : "none";
        return new CoverageRecord(outcomes.ToImmutable(), firstNotReached, beyondCut, truncated, judged, notReached);
    }

    private static readonly string[] StageNames = { "S1", "S3" };

    /// <summary>
    /// Twelve stage labels in a fixed order.
    /// </summary>
    private static readonly string[] FourthStageNames = { "S1", "S3", "S2", "S4", "S1 new", "S3 new", "S2 lanes", "S4 lanes", "S1 regions", "S3 regions", "S2 regions", "S4 regions" };

    /// <summary>
    /// Wraps Dyadic.CompareTo as a Comparer instance for APIs that need one.
    /// </summary>
    private static readonly Comparer<Dyadic> DyadicOrder = Comparer<Dyadic>.Create((p, q) => p.CompareTo(q));

    /// <summary>
    /// Both formatters print a long with invariant culture, so their output is identical.
    /// </summary>
    internal static string FormatUnits(long v) => v.ToString(CultureInfo.InvariantCulture);

    internal static string FormatCount(long v) => v.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// One evaluated candidate. Key.Crossings drives the zero-crossing gate, Pending with
    /// GateDetail drives the text gate, and StageName labels it in outcome text.
    /// </summary>
    private sealed class Result
    {
        public required ProposalRow Row { get; init; }
        public required LeafOutcome Leaf { get; init; }
        public required ProposalEnvelope Envelope { get; init; }
        public required string Imbalance { get; init; }
        public required TotalKey Key { get; init; }
        /// <summary>
        /// True while the candidate's text gate waits on final records. Such a candidate is never
        /// drawn.
        /// </summary>
        public bool Pending { get; init; }
        public AdmittedContext Context { get; init; }
        public RouterProvenance Router { get; init; }
        public RouterSessionFacts Session { get; init; }
        public (int, Dyadic)? Return { get; init; }
        public string GateDetail { get; init; } = "";
        public string StageName { get; init; } = "";
    }

    /// <summary>
    /// Work-slice bookkeeping shared across stages. Second selects the schedule variant. Unstarted
    /// and Deferred index the same deferred units by stage and by (stage, index).
    /// </summary>
    private sealed class Schedule
    {
        public long Bookkeeping;
        public long Proved;
        public int ProofsUnfunded;
        public long Dominated;
        public readonly HashSet<int> BoundReached;
        public readonly HashSet<int> Closed;
        public readonly Dictionary<(int, int), string> Keys;
        public readonly Dictionary<int, List<int>> Unstarted;
        public readonly Dictionary<(int, int), (UnitOutcome, string)> Deferred;

        public Schedule(bool second)
        {
            Second = second;
            BoundReached = new HashSet<int>();
            Closed = new HashSet<int>();
            Keys = new Dictionary<(int, int), string>();
            Unstarted = new Dictionary<int, List<int>>();
            Deferred = new Dictionary<(int, int), (UnitOutcome, string)>();
        }

        public bool Second { get; }

        /// <summary>
        /// The per-stage list keeps call order and keeps repeats, while Deferred keeps only the
        /// last outcome and detail given for a (stage, index) pair.
        /// </summary>
        public void Defer(int stage, int index, UnitOutcome outcome, string detail)
        {
            if (!Unstarted.TryGetValue(stage, out List<int> list))
            {
                Unstarted[stage] = list = new List<int>();
            }
            list.Add(index);
            Deferred[(stage, index)] = (outcome, detail);
        }

        /// <summary>
        /// Returns the first index deferred for the stage, which is not necessarily the smallest.
        /// int.MaxValue when none, so it compares above every real index.
        /// </summary>
        public int First(int stage)
        {
            if (!Unstarted.TryGetValue(stage, out List<int> list) || list.Count <= 0)
            {
                return int.MaxValue;
            }
            return list[0];
        }

        /// <summary>
        /// Counts list entries across all stages, so an index deferred twice counts twice.
        /// </summary>
        public int NeverStarted => Unstarted.Values.Sum(l => l.Count);
    }

    /// <summary>
    /// Accumulates sink-row reach across proposals: the largest alternative count, element-wise
    /// maximum domains, counted proposals at a nonzero place, and the domains first seen at the
    /// least place, along with whether a later proposal with the same attachments showed different
    /// ones.
    /// </summary>
    internal sealed class RowReach
    {
        private int _least;
        private bool _ordinal;
        public int Alternatives;
        public int[] Domains;
        public int CountedPlaces;
        public int[] LeastDomains;
        public string LeastMoved;
        private bool _zeroVector;
        private bool _leastFromZero;
        private OrdinalVector _leastAttachments;

        public RowReach(int least, bool ordinal)
        {
            _least = least;
            _ordinal = ordinal;
            // Starts true and stays true until ZeroVectorJudged is called. Its value at the first
            // least-place proposal is stored in _leastFromZero.
            _zeroVector = true;
        }

        public void ZeroVectorJudged()
        {
            _zeroVector = false;
        }

        /// <summary>
        /// Ordinal mode or an all-zero row vector is always judged (an empty vector counts as all
        /// zero). Otherwise the least place's domains must have been recorded before the zero
        /// vector was judged, with no difference seen since.
        /// </summary>
        public bool JudgedBelow(OrdinalVector rows)
        {
            if (!_ordinal && !rows.Items.All(r => r == 0))
            {
                return LeastDomains != null && _leastFromZero && LeastMoved == null;
            }
            return true;
        }

        /// <summary>
        /// Null proposals are ignored. Proposals with empty domains still update the counters and
        /// alternatives but nothing else.
        /// </summary>
        public void Absorb(StructuralProposal p)
        {
            if (p == null)
            {
                return;
            }
            if (p.Counted && p.Slot.Place != 0)
            {
                CountedPlaces++;
            }
            Alternatives = Math.Max(Alternatives, p.SinkRowAlternatives);
            ImmutableArray<int> domains = p.SinkRowDomains;
            if (domains.IsEmpty)
            {
                return;
            }
            // The first non-empty domains fix the array length. For example, Domains [2,5]
            // absorbing [3,1,4] becomes [3,5]; a shorter input updates only its prefix.
            if (Domains == null)
            {
                Domains = new int[domains.Length];
            }
            for (int i = 0; i < Domains.Length && i < domains.Length; i++)
            {
                Domains[i] = Math.Max(Domains[i], domains[i]);
            }
            // Only proposals at the least place feed LeastDomains and LeastMoved.
            if (p.Slot.Place != _least)
            {
                return;
            }
            if (LeastDomains == null)
            {
                // The first least-place domains are copied, along with the zero-vector state and
                // attachments at that moment.
                LeastDomains = domains.AsSpan().ToArray();
                _leastFromZero = _zeroVector;
                _leastAttachments = p.Slot.Attachments;
                return;
            }
            // Set once only, and only for the same attachments as the first least-place proposal,
            // so a different attachment vector is never reported as a move.
            if (LeastMoved == null && p.Slot.Attachments == _leastAttachments && !p.SinkRowDomains.SequenceEqual(LeastDomains))
            {
                LeastMoved = "the least place's sink-row domains (" + string.Join(",", p.SinkRowDomains) + ") at " + p.Slot + " differ from its first (" + string.Join(",", LeastDomains) + ")";
            }
        }
    }

    private sealed partial class Run
    {
        private AdmittedContext _context;
        private CancellationToken _token;
        private StructuralOptions _options;
        private ISizeProvider _sizes;
        private AdaptedRequest _request;
        private readonly int _arrangements;
        private int _unitIndex;
        /// <summary>
        /// Every result copies these rows and stamps each with the mark.
        /// </summary>
        public readonly List<ProposalRow> Rows;
        /// <summary>
        /// Unit rows that coverage, missing-measurement counting and the NoStructuralSlot note all
        /// read.
        /// </summary>
        public readonly List<UnitRow> Units;
        private readonly Dictionary<(NodeId, int), (Dyadic height, Dyadic area)> _needs;
        private readonly HashSet<(NodeId, int)> _missingNeeds;
        private readonly Dictionary<(NodeId, int), int> _lines;
        private readonly Dictionary<string, (AdmittedContext, AdaptedRequest)?> _assigned;
        private readonly Dictionary<(LaneId, Dyadic, Dyadic), NativeHeaderReading> _brackets;
        private readonly Dictionary<(NodeId, int), Dyadic> _blocks;
        private readonly Dictionary<(NodeId, int), int> _rechecks;
        private int _level;
        private string _recheck;
        private const int RecheckRetries = 2;
        private readonly bool _ratio;
        private readonly bool _textBox;
        private readonly Dictionary<(NodeId, int), ScriptedNeed> _textNeeds;
        private readonly Dictionary<NodeId, TextBox> _textBoxes;
        private long _tableWork;
        private readonly Dictionary<(int, int), Dyadic> _chainAreas;
        private Dictionary<LaneId, HeaderSizing> _headerSizes;
        public Dictionary<EdgeId, Dyadic> LabelWidths;
        private AdmittedContext _ctx;
        private AdaptedRequest _ad;
        private readonly SideSolveMemo _solveMemo;
        private readonly Dictionary<int, List<Dictionary<NodeId, (Dyadic, Dyadic)>>> _chains;
        private readonly HashSet<(int, string)> _assignments;
        private int _order;
        /// <summary>
        /// Built, Solved and Cheap are copied unchanged into the result counters. Built also
        /// appears in the no-drawing details.
        /// </summary>
        public int Built;
        public int Solved;
        public int Cheap;
        /// <summary>
        /// Set on cancellation in StructuralOnlySearch. Once set, a surviving incumbent ends as
        /// Cancelled instead of a normal outcome.
        /// </summary>
        public bool Latched;
        public long? FirstEligibleTicks;
        public Stopwatch Clock;
        public List<SizeDescriptor> Descriptors;
        public Action<UnitRow> AfterUnit;
        public HashSet<(int, int)> Carried;
        public bool CarryApplies;
        /// <summary>
        /// Indexed by stage number. StructuralCoverage reads entries 8 and 9 as stage names.
        /// </summary>
        public string[] Names;
        public int ExistingStages;
        public int UnitCeiling;
        public int PairWaveStart;
        public readonly SortedSet<int> PairReached;
        public int TreeWaveStart;
        public int TreeWaveEnd;
        public int NewCeiling;
        public int PlacementStart;
        private int _placementBuilt;
        public long SinkRowsBuilt;
        public long NormalPlacesCounted;
        public int PlacementOffers;
        public Func<long, string> PlacementName;
        public HashSet<string> PlacementSinks;
        public int RolesStart;
        public ImmutableArray<int> RoleCounts;
        public BigInteger? RoleVectors;
        public BigInteger? ForkVectors;
        public Func<OrdinalVector, string> RoleName;
        public string RoleReport;
        public int RoleSinkCount;
        public long RoleVectorsReached;
        public long RoleVectorsBeforeRows;
        public long RoleRowsBuilt;
        public string RoleFirstNotReached;
        public int ForkStart;
        public IReadOnlyList<string> ForkRoots;
        public long ForkWaveUnits;
        public long ForkWaveCompleted;
        public long ForkVectorsReached;
        public string ForkFirstNotReached;
        public string ForkUnsupported;
        public IReadOnlyList<string> IncomingTargets;
        public IReadOnlyList<int> IncomingSizes;
        public bool IncomingLaned;
        public IncomingChoiceCount IncomingCounts;
        public BigInteger IncomingJoint;
        public long IncomingSitesReached;
        public long IncomingConstructionsReached;
        public IReadOnlyList<string> ForkOverCapacity;
        public long IncomingProofSkips;
        public int IncomingEdges;
        public string IncomingUnsupported;
        public readonly SortedSet<int> TreeReached;
        public ImmutableArray<bool> TreeProofCovered;
        public readonly SortedSet<int> TreeProofSkipped;
        public long TreeProofSkips;
        private readonly Dictionary<(NodeId, int), long> _needCost;
        private readonly Dictionary<string, long> _adaptCost;
        public Prepass4 Prepass;
        private (UnitOutcome Outcome, string Detail)? _foldBlocked;
        private bool _foldCertified;
        private int? _returnCount;
        private bool _afPremiseBroken;
        private bool _deferredStop;
        private bool _vectorsOpen;
        public long AttachmentVectorsReached;
        public long AttachmentSlotsCompleted;
        public long AttachmentSlotsWithoutVector;
        public string AttachmentFirstNotReached;
        private bool _unitFloorStop;
        public int FloorStops;
        public readonly List<int> BoundRows;
        /// <summary>
        /// Quoted in the phase text when InvalidateBounds reports that a bound lost its proof.
        /// </summary>
        public string ProofLost;
        private int? _classFloor;
        private bool _classPremiseBroken;
        public bool PhaseNSkippedByBound;
        public bool ShareApplied;
        public readonly HashSet<int> ClosedByFloor;
        private bool _replay;
        public long RoleWaveUnits;
        public long RoleWaveCompleted;
        public bool PhaseLSkippedByBound;
        private Result _laneIncumbent;
        private readonly Dictionary<ProposalSlot, (string, StructuralProposal)> _nogoods;
        public long NogoodSkips;
        public long NogoodShadowHits;
        public long NogoodShadowMisses;
        public long NogoodShadowWork;
        public string NogoodShadowFirstMiss;
        public long SpanBoundHits;
        public long SpanBoundOtherName;
        public long SpanBoundMisses;
        public long SpanBoundWork;
        public string SpanBoundFirstMiss;
        private bool _definitive;
        private readonly bool _routerOn;
        private readonly RouterRunSummary _tally;
        private Result _lastHeld;
        private const int SessionRecordChars = 640;
        private const long ReturnCompareUnits = 4L;
        private readonly Dictionary<List<Result>, long[]> _groupNotes;
        private const string NoteOrdinal = " alternative ";
        private const string NoteProblem = " of problem ";
        private const string NoteAlternative = ", alternative ";
        private const string NoteSegments = "; router metrics (facts): segments ";
        private const string NoteBends = ", bends ";
        private const string NoteLength = ", length ";
        private const long ProvenanceValues = 8L;
        private long? _returnFamily;
        private List<(NodeId, NodeId)> _forwardEnds;
        public long OrderingRebuilds;
        private MultiwayDiscovery _multiwayDiscovery;
        public string MultiwayCoverage;
        /// <summary>
        /// Counted and copied into the diagnostic forced-slot result.
        /// </summary>
        public readonly List<DiagnosticSlotRecord> Diagnostic;
        private LeafOutcome _structuralLeaf;
        public string StructuralStep;
        private int _structuralOffered;
        private ImmutableArray<int>? _regionDomains;
        public long RegionValidationBound;
        private readonly List<(int, int, int, int)> _regionLearned;
        private RegionPairScreen _regionPairs;
        private long _regionPairRefused;
        private readonly Dictionary<string, string> _poolRefused;
        private string _poolKey;
        private bool _poolEndsUnit;
        public bool SharedLadderOpen;
        private bool _structuralDrawn;
        private MultiwayDiscovery _sharedDiscovery;
        private bool _sharedRead;
        private bool? _hasTail;
        private int? _aroundCandidates;
    }
}
