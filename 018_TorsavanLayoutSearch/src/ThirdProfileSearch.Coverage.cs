/*
 * Turns the state a finished search run leaves behind into reports and outcomes, and maps stage
 * indices and option sets to group numbers, frontiers, labels and fingerprints. Label widths are
 * certified against the inner frame's width, and each width that changes is written into the
 * caller's dictionary; that dictionary is the only thing here that gets modified. The coverage
 * builders read counters and reached-sets from a shared Run and join clauses into one sentence,
 * returning null when their wave has nothing to report. Coverage tallies unit outcomes over the
 * visible unit rows. Classify picks the outcome and winner from the best result through a fixed
 * order of checks.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Numerics;
using System.Text;
using Torsavan.Layout.Candidate;
using Torsavan.Layout.Measurement;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;
using Exact = Torsavan.Layout.Measurement.Exact;

namespace Torsavan.Layout.Search;

// Policy only: phase M's opaque authorities supply every value; the optimizer is never opened here.
internal static partial class ThirdProfileSearch
{
    /// <summary>
    /// Returns null when every edge-label record certifies, otherwise the message for the first
    /// failure; widths found before a failure stay written into the dictionary. Records are taken
    /// in ordinal id order, so which label is reported first does not depend on record order.
    /// </summary>
    public static string? LabelWidthsOf(
        AdmittedContext context,
        AdaptedRequest adapted,
        Dictionary<EdgeId, Dyadic> widths
    )
    {
        // The limit handed to the certifier is the inner frame's width, MaxX minus MinX; if the
        // dyadic subtraction cannot be formed, the limit falls back to zero.
        Model.Frames.Rect<Model.Frames.Slide> inner = adapted.Sizes.Inner;
        Exact width =
            Exact.FromDyadic(Dyadic.TryAdd(inner.MaxX, -inner.MinX, out Dyadic w) ? w : Dyadic.Zero);
        foreach (
            MeasurementRecord r in context
                .Records.Where(r => r.Kind == CarrierKind.EdgeLabel)
                .OrderBy(r => r.Id, StringComparer.Ordinal)
        )
        {
            // Width and Height are read with the null-forgiving operator, so every edge-label
            // record is expected to carry both.
            Exact a = Exact.FromDyadic(r.Width!.Value);
            Exact b = Exact.FromDyadic(r.Height!.Value);
            // The first argument is the larger of width and height, so a 3 x 5 label is asked for
            // a width from 5, not 3; a null result aborts the whole pass with the message below.
            if (NativeQueries.CertifiableLabelWidth(a >= b ? a : b, b, width) is not Exact n)
            {
                return "LabelWidthNotCertifiable: the label of edge "
                    + r.Id
                    + " ("
                    + a
                    + " x "
                    + b
                    + ") has no quarter-point width up to "
                    + width
                    + " whose probe adjustment 16000 x H / W is an integer";
            }
            // Only a certified width that differs from the measured width is written, so an
            // unchanged label leaves any existing dictionary entry as it was.
            if (n != a)
            {
                // Single requires exactly one request edge whose id value equals the record id;
                // zero or several matches throw instead of picking one.
                widths[adapted.Request.Edges.Single(e => e.Id.Value == r.Id).Id] = n.ToDyadic()!.Value;
            }
        }
        return null;
    }

    /// <summary>
    /// Describes attachment-vector coverage for the loose-bands/2 scene derived from the request
    /// sizes; there is nothing to say without a scene or with no attached component, hence null.
    /// </summary>
    private static string? AttachmentCoverage(Run run, AdaptedRequest adapted)
    {
        // Counts are formatted with the invariant culture so the text does not depend on the
        // machine's locale.
        string N(long v) => v.ToString(CultureInfo.InvariantCulture);
        LooseTwoScene? scene = LooseTwoSizes.Of(adapted.Sizes);
        if (scene is null || scene.Attached.Length == 0)
        {
            return null;
        }
        // The order-digit clause appears only when OrderLength is positive, and the gap-digit
        // clause only inside it when gap runs exist; the slots-without-vector and
        // first-not-reached parts are appended only when present.
        return "loose-bands/2 attachment vectors ("
            + N(scene.Attached.Length)
            + " attached component(s), one template digit each, in the published order: all straight, then by bend count, then lexicographically"
            + (
                scene.OrderLength > 0
                    ? "; each with its band orders, "
                        + N(scene.OrderLength)
                        + " order digit(s), the canonical first, then lexicographic permutation successors"
                        + (
                            scene.GapRuns.IsEmpty
                                ? ""
                                : ", " + N(scene.GapRuns.Length) + " of them gap digits of unattached runs, each band's an odometer before its permutation"
                        )
                    : ""
            )
            + "): started over all units "
            + N(run.AttachmentVectorsReached)
            + ", canonical slots whose vectors were all judged "
            + N(run.AttachmentSlotsCompleted)
            + (run.AttachmentSlotsWithoutVector > 0 ? ", slots without a valid vector " + N(run.AttachmentSlotsWithoutVector) + " (engine-defect evidence)" : "")
            + (run.AttachmentFirstNotReached is { } b ? "; " + b : "");
    }

    /// <summary>
    /// Counts how many offered pair-wave arrangements the run reached, matching by index against
    /// PairReached. Example: wave indices 4, 5, 6 with only 5 reached gives offered 3, reached 1,
    /// not reached 2, first not reached arrangement 4.
    /// </summary>
    private static string? PairWaveCoverage(
        Run run,
        List<(int Index, string Description)> wave
    )
    {
        if (wave.Count == 0)
        {
            return null;
        }
        // firstMissing is the default tuple when every entry was reached, but it is only read when
        // reached is below the count.
        int reached = wave.Count(w => run.PairReached.Contains(w.Index));
        (int Index, string Description) firstMissing = wave.FirstOrDefault(w => !run.PairReached.Contains(w.Index));
        return "pair-wave/1: offered "
            + wave.Count.ToString(CultureInfo.InvariantCulture)
            + ", reached "
            + reached.ToString(CultureInfo.InvariantCulture)
            + ", not reached "
            + (wave.Count - reached).ToString(CultureInfo.InvariantCulture)
            + (
                reached < wave.Count
                    ? "; first not reached arrangement "
                        + firstMissing.Index.ToString(CultureInfo.InvariantCulture)
                        + " "
                        + firstMissing.Description
                    : ""
            );
    }

    /// <summary>
    /// Builds up to four clauses separated by "; ": the tree wave, the placement role combinations,
    /// the laned-roles/2 wave, and then either the incoming-groups or the fork-only clause. Null is
    /// returned only when none of them, nor either unsupported note, applies.
    /// </summary>
    private static string? TreeWaveCoverage(
        Run run,
        List<(int Index, string Description)> wave
    )
    {
        if (
            wave.Count == 0
            && run.PlacementOffers == 0
            && run.RoleCounts.IsEmpty
            && run.ForkRoots.Count == 0
            && run.ForkUnsupported is null
            && run.IncomingTargets.Count == 0
            && run.IncomingUnsupported is null
        )
        {
            return null;
        }
        StringBuilder txt = new();
        if (wave.Count > 0)
        {
            // Reached and skipped are disjoint subsets of the wave, because skipped excludes
            // reached indices. Their sum therefore never exceeds the offer count. Example: 10
            // offered, 6 reached, 3 skipped gives not reached 1.
            int reached = wave.Count(w => run.TreeReached.Contains(w.Index));
            int skipped = wave.Count(w => run.TreeProofSkipped.Contains(w.Index) && !run.TreeReached.Contains(w.Index));
            (int Index, string Description) hole = wave.FirstOrDefault(w => !run.TreeReached.Contains(w.Index) && !run.TreeProofSkipped.Contains(w.Index));
            // The skip count and the proof paragraph are shown only when at least one
            // TreeProofCovered flag is set.
            int proofCovered = run.TreeProofCovered.Count(c => c);
            txt.Append(
                "decision-split/1, laned-fan-in/1 and decision-roles/1: offered "
                    + Number(wave.Count)
                    + ", reached "
                    + Number(reached)
                    + (proofCovered > 0 ? ", skipped on the over-capacity proof " + Number(skipped) : "")
                    + ", not reached "
                    + Number(wave.Count - reached - skipped)
                    + (
                        reached + skipped < wave.Count
                            ? "; first not reached arrangement " + Number(hole.Index) + " " + hole.Description
                            : ""
                    )
                    + (
                        proofCovered > 0
                            ? "; the over-capacity proof covers "
                                + Number(proofCovered)
                                + " of these offers: none of its edges leaves root(s) "
                                + string.Join(",", run.ForkOverCapacity)
                                + ", which every slot of it keeps ordinary with fewer places than exits, so each slot ends without a place for an exit; skipped "
                                + Number(run.TreeProofSkips)
                                + " time(s) over all units and passes, never built, not a claim that the request is infeasible"
                            : ""
                    )
            );
        }
        // Placement offers occupy the indices PlacementStart to PlacementStart + PlacementOffers -
        // 1 inside TreeReached. Example: start 20, 5 offers, reached {20, 21, 23} gives reached 3
        // and firstPlace 2, printed as arrangement 22 with PlacementName(2).
        if (run.PlacementOffers > 0)
        {
            int start = run.PlacementStart;
            int reachedPlace = run.TreeReached.Count(i => i >= start && i < start + run.PlacementOffers);
            // The value -1 means every role combination was reached, which drops the
            // first-not-reached clause.
            int firstPlace = -1;
            for (int i = 0; i < run.PlacementOffers; i++)
            {
                if (!run.TreeReached.Contains(start + i))
                {
                    firstPlace = i;
                    break;
                }
            }
            txt.Append(
                (txt.Length > 0 ? "; " : "")
                    + "laned-roles/1 with sink-rows/1 and sink-arrival/1: role combinations offered "
                    + Number(run.PlacementOffers)
                    + ", reached "
                    + Number(reachedPlace)
                    + ", not reached "
                    + Number(run.PlacementOffers - reachedPlace)
                    + "; sink-row choices beyond the normal ones built "
                    + Number(run.SinkRowsBuilt)
                    + (
                        run.NormalPlacesCounted > 0
                            ? "; place alternatives and return assignments of normal joint choices that counted their own sink-row choices "
                                + Number(run.NormalPlacesCounted)
                            : ""
                    )
                    + (
                        firstPlace >= 0
                            ? "; first role combination not reached arrangement "
                                + Number(start + firstPlace)
                                + " "
                                + run.PlacementName(firstPlace)
                            : ""
                    )
                    + "; the route scope is SinkArrival's straight-up and side-then-up subset, the track-graph router is not built"
            );
        }
        if (!run.RoleCounts.IsEmpty)
        {
            // A null RoleVectors means discovery did not count the vectors, so the text says
            // unknown instead of a number.
            string vectors = run.RoleVectors is { } rv ? rv.ToString(CultureInfo.InvariantCulture) : "unknown (not counted in discovery)";
            txt.Append(
                (txt.Length > 0 ? "; " : "")
                    + "laned-roles/2 (arrangement-order/5, wave 11 at arrangement "
                    + Number(run.RolesStart)
                    + "): joint role vectors per unit "
                    + vectors
                    + " over ("
                    + string.Join(",", run.RoleCounts.Select(c => Number(c)))
                    + "); units that entered wave 11 "
                    + Number(run.RoleWaveUnits)
                    + ", that judged all of it "
                    + Number(run.RoleWaveCompleted)
                    + "; role vectors reached over all units "
                    + Number(run.RoleVectorsReached)
                    + (
                        run.RoleSinkCount == 0
                            ? ", no eligible sink, so no row choice to vary"
                            : ", of which ended before the sink rows " + Number(run.RoleVectorsBeforeRows) + " (their row choices end alike and are not built); row choices beyond the normal joint row built " + Number(run.RoleRowsBuilt)
                    )
                    + (run.RoleFirstNotReached is { } rm ? "; " + rm : "")
                    + "; completion covers the supported projection only, the semantic remainder stays unimplemented (the track-graph router)"
            );
        }
        // The incoming counts are BigInteger values, which the int-based Number helper cannot
        // take.
        static string Biguint(BigInteger v) => v.ToString(CultureInfo.InvariantCulture);
        // Both wave-12 clauses below need a fork root or an incoming target; without either, only
        // the unsupported notes that are set get appended before returning.
        if (run.ForkRoots.Count == 0 && run.IncomingTargets.Count == 0)
        {
            foreach (string? u in new[] { run.ForkUnsupported, run.IncomingUnsupported })
            {
                if (u is not null)
                {
                    txt.Append((txt.Length > 0 ? "; " : "") + u);
                }
            }
            return txt.ToString();
        }
        // Incoming targets take precedence: the combined fork-and-incoming clause is written, and
        // the fork roots may then be empty, which prints as "none".
        if (run.IncomingTargets.Count > 0)
        {
            // Semantic, site and construction counts all come from this one IncomingChoiceCount
            // snapshot, printed as big integers.
            IncomingChoiceCount c = run.IncomingCounts;
            txt.Append(
                (txt.Length > 0 ? "; " : "")
                    + "wave 12 (arrangement-order/6, at arrangement "
                    + Number(run.ForkStart)
                    + "): process-bus-fork/1 eligible roots "
                    + (run.ForkRoots.Count == 0 ? "none" : string.Join(",", run.ForkRoots))
                    + "; incoming-groups/2 offered participants "
                    + string.Join(",", run.IncomingTargets)
                    + " over "
                    + Number(run.IncomingEdges)
                    + " forward incoming edge(s) ("
                    + string.Join(",", run.IncomingSizes.Select(s => Number(s)))
                    + "); semantic site vectors "
                    + Biguint(c.SemanticSites)
                    + ", of which "
                    + Biguint(c.SiteRemainder)
                    + (run.IncomingLaned ? " put an edge outside the back site, outside the laned projection" : " put an edge at the flow site, outside the declared projection")
                    + "; semantic joint choices of site and construction "
                    + Biguint(c.Semantic)
                    + ", of which the declared projection ("
                    + (run.IncomingLaned ? "laned: the bank of every arrival at the back site" : "back banks, side-aligned groups at the sides, straight and bent direct arrivals")
                    + ") holds "
                    + Biguint(c.Declared)
                    + " and leaves "
                    + Biguint(c.Remainder)
                    + " as the unimplemented remainder, never enumerated; producer restrictions inside the declared projection, not semantic impossibility: a side-aligned group has exactly one collinear member and its drops attach in ordinal order, the fork order a target receives is the first participant's request naming it, and a member's spacing across the flow comes only from the fork that places its source; joint choices per unit "
                    + Biguint(run.IncomingJoint)
                    + " ("
                    + Number(run.ForkRoots.Count)
                    + " eligible root(s), each process-fork vector with the empty incoming vector and the declared choices, less the all-ordinary fork vector with the empty one, left to arrangement 0's construction); units that entered wave 12 "
                    + Number(run.ForkWaveUnits)
                    + ", that judged all of it "
                    + Number(run.ForkWaveCompleted)
                    + "; joint choices reached over all units "
                    + Number(run.ForkVectorsReached)
                    + ", incoming site vectors reached "
                    + Number(run.IncomingSitesReached)
                    + ", construction vectors reached "
                    + Number(run.IncomingConstructionsReached)
                    + (
                        run.ForkOverCapacity.Count > 0
                            ? "; over-capacity proof: the ordinary construction of root(s) "
                                + string.Join(",", run.ForkOverCapacity)
                                + " leaves each by its flow-end and two side places only (its flow-start place only into a true sink), one end per place, fewer than its forward exits, and no incoming construction claims a place of it, so every joint choice keeping it ordinary ends without a place for an exit; the declared incoming choices of "
                                + Number(run.IncomingProofSkips)
                                + " such process-fork vector(s) over all units were skipped on that proof, not built"
                            : ""
                    )
                    + (run.ForkFirstNotReached is { } f ? "; " + f : "")
                    + (run.ForkUnsupported is { } fu ? "; " + fu : "")
                    + (run.IncomingUnsupported is { } iu ? "; " + iu : "")
            );
        }
        else
        {
            // Reached only when fork roots exist and no incoming target does; as with the role
            // wave, a null ForkVectors prints as unknown.
            string vectors = run.ForkVectors is { } rv ? rv.ToString(CultureInfo.InvariantCulture) : "unknown (not counted in discovery)";
            txt.Append(
                (txt.Length > 0 ? "; " : "")
                    + "process-bus-fork/1 (arrangement-order/6, wave 12 at arrangement "
                    + Number(run.ForkStart)
                    + "): eligible roots "
                    + string.Join(",", run.ForkRoots)
                    + "; process-fork vectors per unit "
                    + vectors
                    + " beyond the all-ordinary one; units that entered wave 12 "
                    + Number(run.ForkWaveUnits)
                    + ", that judged all of it "
                    + Number(run.ForkWaveCompleted)
                    + "; vectors reached over all units "
                    + Number(run.ForkVectorsReached)
                    + (run.ForkFirstNotReached is { } f ? "; " + f : "")
                    + "; the construction projection is the unlabelled root fork, lane-free or laned with one target per lane outside the root's; the incoming groups are not part of this wave's vectors"
                    + (run.ForkUnsupported is { } fu ? "; " + fu : "")
            );
        }
        return txt.ToString();
    }

    /// <summary>
    /// Builds the coverage record from the first `units` unit rows only; rows past that point do
    /// not affect any count, the initial stop or the truncation flag.
    /// </summary>
    private static CoverageRecord Coverage(
        Run run,
        int beyondCut,
        int units,
        bool newUnsearched
    )
    {
        List<UnitRow> visible = run.Units.Take(units).ToList();
        ImmutableSortedDictionary<string, int>.Builder counts = ImmutableSortedDictionary.CreateBuilder<string, int>(
            StringComparer.Ordinal
        );
        // Every pairing of an existing stage with an outcome gets a key "stage outcome", even at
        // zero, in an ordinal sorted dictionary so the key order is fixed.
        foreach (string stage in run.Names.Take(run.ExistingStages))
        {
            foreach (UnitOutcome outcome in Enum.GetValues<UnitOutcome>())
            {
                counts[stage + " " + outcome.ToString()] = visible.Count(u =>
                    u.Stage == stage && u.Outcome == outcome
                );
            }
        }
        // The initial stop is the first visible row that was interrupted or hit a work budget or
        // proof limit.
        UnitRow? initial = visible.FirstOrDefault(u =>
            u.Outcome is UnitOutcome.Interrupted or UnitOutcome.WorkBudget or UnitOutcome.ProofLimit
        );
        // workLimit counts budget and proof-limit rows; unknown counts every row that is none of
        // those two nor MissingMeasurement, so interrupted rows fall into unknown.
        int workLimit = visible.Count(u => u.Outcome is UnitOutcome.WorkBudget or UnitOutcome.ProofLimit);
        int unknown = visible.Count(u => u.Outcome is not (UnitOutcome.WorkBudget or UnitOutcome.ProofLimit or UnitOutcome.MissingMeasurement));
        // Any limit hit, any interruption, or an unsearched new-family scope marks the coverage as
        // truncated.
        bool truncated =
            workLimit > 0 || visible.Any(u => u.Outcome is UnitOutcome.Interrupted) || newUnsearched;
        // With no stopping row, a lost proof is named only when the new-family scope is also
        // unsearched; ProofLost on its own yields "none".
        string initialName =
            initial is null
                ? run.ProofLost is not null && newUnsearched
                    ? "a bound that lost its proof"
                    : newUnsearched
                        ? "phase N's new-family scope, unsearched"
                        : "none"
                : initial.Stage + " " + initial.Descriptor + " " + initial.Outcome;
        return new CoverageRecord(
            counts.ToImmutable(),
            initialName,
            beyondCut,
            truncated,
            unknown,
            workLimit
        );
    }

    // phase N's five-stage prefix never meets phase M's Complete: Pending is
    // recorded from the prefix, not from the leftover decode.
    private static (StructuralSearchOutcome Outcome, Result? Winner) Classify(
        Run run,
        Result? best,
        bool truncated,
        bool latched,
        bool fourth,
        int units
    )
    {
        // A pending best yields no winner, and is checked before latching, so a latched pending
        // run reports Cancelled with a null winner.
        if (best?.Pending == true)
        {
            return (latched ? StructuralSearchOutcome.Cancelled : StructuralSearchOutcome.MissingMeasurement, null);
        }
        // Phase N never extends the unattributed enumeration or changes its winner.
        if (fourth && best?.Key is { Crossings: > 0 })
        {
            // Dropping a crossing winner here, before the latched check, means a cancelled
            // fourth-profile run never reports a crossing winner.
            best = null; // the stop at the retained tier matches the full run's fallback
        }
        // A latched run keeps its best as the winner but is always Cancelled.
        if (latched)
        {
            return (StructuralSearchOutcome.Cancelled, best);
        }
        // A strict best cut short runs no fallback: what was bought is reported, not the fallback.
        if (fourth && best is not null && truncated)
        {
            // In the fourth profile, a best found in a truncated run is reported as found at the
            // work limit before any zero-crossing rule is tried.
            return (StructuralSearchOutcome.BestFoundAtWorkLimit, best);
        }
        // A zero-crossing winner picked after the declared search is never Complete: the fallback tiers are unbought.
        if (
            fourth
            && best?.Key is { Crossings: 0 }
            && best.StageName is "S2" or "S4" or "S2 lanes" or "S4 lanes"
        )
        {
            // These stage names are checked before StopsSearch, so a zero-crossing winner from
            // them is never classified as first valid.
            return (StructuralSearchOutcome.BestInDeclaredSearch, best);
        }
        // A zero-crossing stage winner pins nothing once a further router is declared.
        if (fourth && best?.Key is { Crossings: 0 } && !run.StopsSearch(best))
        {
            return (StructuralSearchOutcome.BestInDeclaredSearch, best);
        }
        // Outside the rules above, a zero-crossing best is the first valid drawing in declared
        // order.
        if (best?.Key is { Crossings: 0 })
        {
            return (StructuralSearchOutcome.FirstValidInDeclaredOrder, best);
        }
        // Any other remaining best has crossings, and outside the fourth profile it is reported as
        // a fallback with crossings.
        if (best is not null)
        {
            return (StructuralSearchOutcome.FallbackWithCrossings, best);
        }
        // With no best left, a missing measurement among the visible units outranks both budget
        // and no-eligible-drawing.
        if (run.Units.Take(units).Any(u => u.Outcome == UnitOutcome.MissingMeasurement))
        {
            return (StructuralSearchOutcome.MissingMeasurement, null);
        }
        // Without a best, truncation separates an exhausted budget from a declared search that
        // found nothing eligible.
        return (truncated ? StructuralSearchOutcome.BudgetEnded : StructuralSearchOutcome.NoEligibleDrawingInDeclaredSearch, null);
    }

    // First hop: existing stages keep their placement, the structural ladder sits at its contracted position, phase N's prefix labels its own stages.
    internal static int GroupOf(int stage)
    {
        // Stages 0-3 map to group 0, 4-5 to 1, 6-7 to 2, and 8 and above to 3; negative indices
        // land in group 0.
        return stage < 4 ? 0 : stage < 6 ? 1 : stage < 8 ? 2 : 3;
    }

    internal static int FrontierOf(int stage)
    {
        // Stages below 4 have no frontier (-1), 4-7 belong to frontier 0, and 8 and above to
        // frontier 1, which marks the structural stages.
        return stage < 4 ? -1 : stage < 8 ? 0 : 1;
    }

    // Diagnostic orders join the structural family, so side-spacing family configuration applies to them.
    private static bool IsStructuralStage(int stage) => FrontierOf(stage) == 1;

    /// <summary>
    /// The name's position in FourthStageNames decides; a name that is not listed gives -1 and so
    /// is not a post-phase stage.
    /// </summary>
    internal static bool IsPostPhaseStage(string stageName) =>
        Array.IndexOf(FourthStageNames, stageName) >= 4;

    /// <summary>
    /// Index 8 and above matches FrontierOf's frontier 1, keeping the name test and the index test
    /// in step.
    /// </summary>
    internal static bool IsStructuralStageName(string stageName) =>
        Array.IndexOf(FourthStageNames, stageName) >= 8;

    // Structural proposal slots are admitted policy, never the production gate; mixing one with the others stays rejected upstream.
    // The join constructor refuses every other pairing: a slot's own optimizer state is not explored, and the default/toggling spelling routes orthogonally.
    internal static StructuralAdmission AdmissionOf(StructuralOptions opt) =>
        !opt.IsolatedStructural && opt.DiagnosticSlot is null
            ? StructuralAdmission.None
            : new StructuralAdmission(openDegree: true, regionAdmission: true);

    // Changing the shape vocabulary changes the cleared slot, so the sanctioned axis versions the labels.
    // Phase N's gate named no router, so the stacked axes leave its spelling unchanged; the carrier router's gate labels its configuration.
    internal static string QualityName(StructuralOptions opt) =>
        opt.StageQualityFive ? "stage-quality/5" : "stage-quality/6";

    /// <summary>
    /// The slot enters the text through its string conversion.
    /// </summary>
    internal static string DiagnosticIdentity(ProposalSlot slot) =>
        "diagnostic algorithm-fingerprint/1 " + slot;

    /// <summary>
    /// A diagnostic slot takes precedence over isolation; a run with neither gets an empty prefix,
    /// so production text is left unprefixed.
    /// </summary>
    internal static string StructuralPrefix(StructuralOptions opt) =>
        opt.DiagnosticSlot is { } slot
            ? DiagnosticIdentity(slot) + "; "
            : opt.IsolatedStructural
                ? "structural-isolated/1: phase E and tree-waves not run; never a production result; "
                : "";

    // Diagnostic slots stay lineage-distinct from phase M's spellings;
    // the structural slice adds tolerance only with its own token.
    internal static AlgorithmFingerprint FingerprintOf(StructuralOptions opt) =>
        AlgorithmFingerprint.UnderSlices(
            opt.DiagnosticSlot is not null
                ? null
                : opt.IsolatedStructural
                    ? AlgorithmFingerprint.For(opt.Profile, "structural-isolated/1")
                    : opt.StageQualityFive
                        ? AlgorithmFingerprint.For(opt.Profile, "stage-quality/5")
                        : AlgorithmFingerprint.ForRun(opt.Profile, opt.NodeSizing, opt.Router),
            opt.ConservingSlices
        );
}
