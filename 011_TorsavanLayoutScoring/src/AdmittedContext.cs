using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text;
using Torsavan.Layout.Model;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Scoring;

/// <summary>
/// The admitted authored input: the request and the measurement records accepted for it, frozen in their
/// accepted order, together with its comparison context and the readings it is read under. Every change
/// yields a new context whose comparison identity is admitted afresh.
/// </summary>
public sealed class AdmittedContext
{
    /// <summary>
    /// Cached once per context; the request and reading it derives from never change after
    /// construction, so the first value stays correct.
    /// </summary>
    private ScoringRequest? _effective;
    /// <summary>
    /// Cached v2 comparison context for this context's readings; built on first request by
    /// ComparisonFor.
    /// </summary>
    private ComparisonContext? _v2;
    /// <summary>
    /// Cached fold comparison context, derived from the v2 context; built on first request by
    /// FoldComparison.
    /// </summary>
    private ComparisonContext? _fold;

    /// <summary>
    /// Every reading defaults to null, so a context built with only the request, records and
    /// comparison is read under none of them. Every derivation below passes the full list back in,
    /// so a new reading parameter must be threaded through each of those calls and through
    /// ContextAdmission.Identity, or the derived context silently drops it.
    /// </summary>
    internal AdmittedContext(
        ScoringRequest request,
        ImmutableArray<MeasurementRecord> records,
        ComparisonContext comparison,
        DomainProfile profile = DomainProfile.R7,
        string? sizeOrigin = null,
        string? slideObstacles = null,
        UsableRectangle? pool = null,
        string? kindReading = null,
        string? looseReading = null,
        int? looseRank = null,
        LaneReading? laneReading = null,
        ReturnLabelReading? returnLabels = null,
        LooseTwoBinding? looseTwo = null,
        ReturnLabelReading? processLabels = null)
    {
        Comparison = comparison;
        // Records are split by carrier kind into id-keyed lookups. ToImmutableDictionary throws on
        // a duplicate id within one kind, so admission must already have made ids unique per kind;
        // the same id may appear once per kind.
        Nodes = records.Where(r => r.Kind == CarrierKind.Node).ToImmutableDictionary(r => r.Id, StringComparer.Ordinal);
        Labels = records.Where(r => r.Kind == CarrierKind.EdgeLabel).ToImmutableDictionary(r => r.Id, StringComparer.Ordinal);
        Headers = records.Where(r => r.Kind == CarrierKind.LaneHeader).ToImmutableDictionary(r => r.Id, StringComparer.Ordinal);
        Request = request;
        Profile = profile;
        SizeOrigin = sizeOrigin;
        SlideObstacles = slideObstacles;
        Pool = pool;
        KindReading = kindReading;
        LooseReading = looseReading;
        LooseRank = looseRank;
        LaneReading = laneReading;
        // A held reading replaces the derivation the layout would otherwise make.
        ReturnLabels = returnLabels;
        ProcessLabels = processLabels;
        LooseTwo = looseTwo;
        // Records keeps the accepted order alongside the keyed lookups, because the identity and
        // the rung ladders read the records in that order.
        Records = records;
    }

    internal ScoringRequest Request { get; }

    public DomainProfile Profile { get; }

    /// <summary>The size-origin/1 reading in force, or null when the input is under the context alone.</summary>
    public string? SizeOrigin { get; }

    /// <summary>
    /// The obstacle-admission reading in force, or null when the input is not under slide-obstacles/1. The
    /// measured ladder attached exactly when this is present (native rule, bundle round 6, Q34).
    /// </summary>
    public string? SlideObstacles { get; }

    /// <summary>
    /// The usable rectangle (DEFERRED-CONTRACT, bundle round 1, Q9): the ballast replaces the
    /// slide-containment preference, it neither enables nor disables the Surface Policy, and the
    /// fixed-size rungs fit-test against the rectangle's own geometry where spec-conformant-path-slide/1's
    /// say-so parameter falls back on the slide. Walls record Q5's v1 0.5, finding B's sum-before-quarter
    /// rule; a gap below is the documented minimum clearance. Null when no authority is in scope.
    /// </summary>
    public UsableRectangle? Pool { get; }

    /// <summary>The node-kind/1 reading in force, or null.</summary>
    public string? KindReading { get; }

    /// <summary>The under-determination/1 reading in force, or null.</summary>
    public string? LooseReading { get; }

    /// <summary>
    /// The slot of this assignment in the derived family under-determination/1 is read in, or null when the
    /// context was not derived under loose-bands/1. A context carrying this is one element of one finite
    /// family: it is the slot layout has chosen for these positions, and it leaves the layout no room to
    /// choose again (under-determination/1, loose-bands/1). On every other context the loose nodes are read
    /// by their declared positions, exactly as under under-determination/1 alone.
    /// </summary>
    public int? LooseRank { get; }

    /// <summary>The number of request nodes the reference placed by declaration rather than by position.</summary>
    public int LooseNodeCount => LooseReading is null ? 0 : Request.Nodes.Values.Count(n => n.Loose is not null);

    /// <summary>
    /// The lane arrangement under lane-reorientation/1, or null when the layout declared none and the
    /// input is therefore not under the reading.
    /// </summary>
    public LaneReading? LaneReading { get; }

    /// <summary>
    /// The derived decision-return-labels/1 reading in force, or null when the context was not bound to a
    /// return-label authority alone (decision-return-labels/1; the authority is AUTHOR-LATE, DEFERRED-CONTRACT,
    /// bundles round 5 and 6: the six recorded closed venues do not include the branching process). A held
    /// reading replaces the derivation.
    /// </summary>
    public ReturnLabelReading? ReturnLabels { get; }

    /// <summary>
    /// The context this one becomes off the return-label authority (decision-return-labels/1), or this very
    /// context when the reading is already held or the graph draws nothing back at a decision.
    /// </summary>
    public AdmittedContext UnderDecisionReturnLabels()
    {
        // Idempotent: a held reading, whether bound or already derived, is never bound again.
        if (ReturnLabels is not null) return this;
        bool any = false;
        foreach (var edge in Request.Edges.Values)
        {
            // A candidate is a labelled edge leaving a node of kind "2" for a node in another
            // lane. The edge must have a target, both ends must be request nodes, and both must
            // carry a lane; an edge within one lane, or touching a lane-less node, does not count.
            if (edge.Label is not null &&
                Request.Nodes.TryGetValue(edge.From, out RequestNode? from) &&
                string.Equals(from.Kind, "2", StringComparison.Ordinal) &&
                edge.To is { } to && Request.Nodes.TryGetValue(to, out RequestNode? target) &&
                from.Lane is { } laneFrom && target.Lane is { } laneTo &&
                !LaneId.Ordinal.Equals(laneFrom, laneTo))
            {
                any = true;
            }
        }
        // With no candidate edge the reading has nothing to say, so the context and its identity
        // stay as they are.
        if (!any) return this;
        // The process reading is passed through unchanged, so binding the decision reading never
        // clears a process reading already held.
        return Rebound(ReturnLabelReading.Bound(), ProcessLabels);
    }

    /// <summary>
    /// The derived process-return-labels/1 reading in force, or null when the context was not bound to
    /// process-return-labels/1 alone.
    /// </summary>
    public ReturnLabelReading? ProcessLabels { get; }

    /// <summary>
    /// The context this one becomes off process-return-labels/1, or this very context when the reading is
    /// already held or the driver draws no candidate edge at all.
    /// </summary>
    public AdmittedContext UnderProcessReturnLabels()
    {
        // Idempotent in the same way as UnderDecisionReturnLabels.
        if (ProcessLabels is not null) return this;
        // The transfer is lane-independent (process-return-labels/1), so where no labelled candidate
        // transition is drawn at all there is no edge to transfer and the reading has nothing to say.
        bool any = false;
        foreach (var edge in Request.Edges.Values)
        {
            // Unlike the decision case, neither the target nor the lanes are read here: any
            // labelled edge whose source is a request node not of kind "2" counts.
            if (edge.Label is not null &&
                Request.Nodes.TryGetValue(edge.From, out RequestNode? from) &&
                !string.Equals(from.Kind, "2", StringComparison.Ordinal))
            {
                any = true; // any drawn labelled transition from a node other than a decision is a candidate
            }
        }
        if (!any) return this;
        // The two readings replace a derivation independently: rebinding the second keeps the first.
        return Rebound(ReturnLabels, ReturnLabelReading.ProcessBound());
    }

    /// <summary>
    /// Accepts the scorer's derived readings for a context bound to one or both authorities alone.
    /// A reading that was not bound alone must come back as the very same instance, compared by
    /// reference rather than by value. A bound decision reading must come back derived and not as a
    /// process reading.
    /// </summary>
    internal AdmittedContext WithReturnLabelReadings(ReturnLabelReading? decision, ReturnLabelReading? process)
    {
        ReturnLabelReading? held = ReturnLabels;
        // Guard: at least one of the two readings must be held and not derived, otherwise there is
        // nothing to derive from.
        if (held is null || held.Derived)
        {
            held = ProcessLabels;
            if (held is null || held.Derived)
                throw new InvalidOperationException("candidate edges are derived once, from a context bound to a return-label authority alone");
        }
        held = ReturnLabels;
        if (held is not null && !held.Derived)
        {
            // A reading bound alone is a decision-authority reading; a reading the scorer derived is one of
            // the two and says which.
            if (decision is null || !decision.Derived || decision.Process)
                throw new InvalidOperationException("a derived decision-return-labels/1 reading carries its candidate edges");
        }
        held = ReturnLabels;
        if (held is null || held.Derived)
        {
            // Reference comparison: both sides are null when no decision reading was held, which
            // passes.
            if (!ReferenceEquals(decision, ReturnLabels))
                throw new InvalidOperationException("a reading that was not bound alone is kept as it is");
        }
        held = ProcessLabels;
        if (held is not null && !held.Derived && process is not null)
        {
            if (process is null || !process.Derived || !process.Process || process.Edges.IsEmpty)
                throw new InvalidOperationException("a derived process-return-labels/1 reading carries at least one candidate edge");
        }
        held = ProcessLabels;
        if (held is null || held.Derived)
        {
            // As above for the process side. A fresh equal instance is refused, so callers must
            // pass the held object back.
            if (!ReferenceEquals(process, ProcessLabels))
                throw new InvalidOperationException("a reading that was not bound alone is kept as it is");
        }
        return Rebound(decision, process);
    }

    /// <summary>
    /// Shared by the return-label derivations. It replaces both return-label slots and keeps the
    /// records and every other reading. The rung is copied because the constructor has no rung
    /// parameter.
    /// </summary>
    private AdmittedContext Rebound(ReturnLabelReading? reading, ReturnLabelReading? process)
    {
        // Admit once more, now carrying the derived reading, so what this context reports is what the
        // scorer scored rather than what the input said before the scorer read it.
        ComparisonContext c = Comparison;
        return new AdmittedContext(
            Request, Records,
            new ComparisonContext(
                ContextAdmission.Identity(Request, Records, c.GeometryConvention, c.MeasurementConvention,
                    c.SizeConvention, c.ValidationProfile, c.Basis.GetValueOrDefault(),
                    c.Policy, Profile, SizeOrigin, SlideObstacles, Pool, KindReading, LooseReading, LooseRank, LaneReading, reading, LooseTwo,
                    process),
                c.Policy, c.ScorePolicyVersion, c.GeometryConvention, c.MeasurementConvention, c.SizeConvention, c.ValidationProfile, c.Basis.GetValueOrDefault()),
            Profile, SizeOrigin, SlideObstacles, Pool, KindReading, LooseReading, LooseRank, LaneReading, reading, LooseTwo, process)
        { Rung = Rung };
    }

    /// <summary>
    /// The loose band assignment under loose-bands/2, or null when the layout declared none. A context holds
    /// one loose-band reading or the other: a context carrying a LooseTwoBinding is a loose-bands/2 context.
    /// </summary>
    public LooseTwoBinding? LooseTwo { get; }

    /// <summary>
    /// The context this one becomes under loose-bands/2: <paramref name="bands"/>, a band per loose node in
    /// the request's loose-node order, each 0 or 1, and the layout read changes together with the comparison
    /// context. No parallel corridors: the U reads exactly as under chain-and-bands/2.
    /// </summary>
    public AdmittedContext WithLooseBandsTwo(IReadOnlyList<int> bands) => WithLooseBandsTwo(bands, parallel: false);
    /// <summary>
    /// The context this one becomes under loose-bands/2 with its parallel relations laid out as bundles:
    /// <paramref name="parallel"/>, each member's corridors on an ordered side of one band, folded in order.
    /// With parallel false a pair's U is the corridor the reading holds and the parallel relation is one it mentions.
    /// </summary>
    public AdmittedContext WithLooseBandsTwo(IReadOnlyList<int> bands, bool parallel)
    {
        // Validation order matters for callers: null bands, then a missing loose-bands/1 reading,
        // then a band already held, then each band's range. No context is built until every check
        // passes.
        ArgumentNullException.ThrowIfNull(bands);
        if (LooseReading is null) throw new InvalidOperationException(
            "loose-bands/2 lays out loose nodes the context reads under loose-bands/1");
        // One loose-band reading at a time: a rank from loose-bands/1 and a loose-bands/2 binding
        // never coexist.
        if (LooseTwo is not null || LooseRank is not null)
            throw new InvalidOperationException("a context holds one loose band assignment");
        foreach (int band in bands)
            if (band is not (0 or 1))
                throw new ArgumentOutOfRangeException(nameof(bands), "a band is 0 (before the first lane) or 1 (after the last)");
        // The band list is copied, so later changes to the caller's list do not reach the binding.
        // The parallel text enters the identity through the binding, so editing a single character
        // of it changes the comparison identity of every parallel context.
        var binding = new LooseTwoBinding([.. bands],
            parallel
                ? "loose-parallel-links/1 (within loose-bands/2: the k >= 2 links between a successive pair u then v of a loose run, " +
                  "in parallel-bundles/1's member order (unlabelled first, then the label's rendering identity, then the edge id), " +
                  "are drawn at side midpoints only, the centre unused: the first is the spine, one straight segment from u's flow-end side " +
                  "to v's flow-start side; the next each take a forward U on a cross side free at both ends, the side facing away from the " +
                  "lanes before the side facing them; each further one takes, on a side carrying none of the group's corridors, a fan-in " +
                  "converging into the spine's join at v's flow-start side (one shared last segment and arrowhead), else a fan-out from the " +
                  "spine's fork at u's flow-end side, else a loop through both; any further one is a loop nested inside every corridor " +
                  "already on the side with fewer of them, the outer side on a tie, so no count is capped; a cross side is free when " +
                  "neither the attachment nor an earlier group of the run holds it; junctions take runs LT, LT + 19, ... from their shared " +
                  "side in member order, measured from u's or v's box; corridor offsets from the band's centre line, read at D 14 so the " +
                  "band is reserved before any D is chosen, are R6's offset (raised to the larger box half plus 14 plus half the label's " +
                  "cross extent when labelled, and beyond the spine's label) for the innermost corridor of a side and each next one " +
                  "max(22, the two labels' half cross extents plus 8) further out; the spine's label is centred on the centre line " +
                  "mid-gap, 13.5 from every junction; a forward U's or fan-in's label lies on its corridor with its near edge exactly D " +
                  "beyond u's box, a fan-out's or loop's 4.75 after its arm, every far edge 7 before a bend into an arrowhead segment and " +
                  "4.75 before any other; the pair's gap is the largest of the spine's link gap and every member's demand; each band has " +
                  "an outer and an inner reach (its content's largest distance from its centre line away from the lanes and toward them), " +
                  "the centre line the outer reach from the pool edge and the lanes 8 beyond the inner reach)"
                : null);
        ComparisonContext c = Comparison;
        return new AdmittedContext(
            Request, Records,
            new ComparisonContext(
                ContextAdmission.Identity(Request, Records, c.GeometryConvention, c.MeasurementConvention,
                    c.SizeConvention, c.ValidationProfile, c.Basis.GetValueOrDefault(),
                    c.Policy, Profile, SizeOrigin, SlideObstacles, Pool, KindReading, LooseReading, LooseRank, LaneReading, ReturnLabels, binding,
                    ProcessLabels),
                c.Policy, c.ScorePolicyVersion, c.GeometryConvention, c.MeasurementConvention, c.SizeConvention, c.ValidationProfile, c.Basis.GetValueOrDefault()),
            Profile, SizeOrigin, SlideObstacles, Pool, KindReading, LooseReading, LooseRank, LaneReading, ReturnLabels, binding, ProcessLabels)
        { Rung = Rung };
    }

    /// <summary>
    /// The effective request under the lane reading: the request with every asserted orientation replaced
    /// by the orientation the layout derived. The request itself when no derived lane reading is in force.
    /// </summary>
    internal ScoringRequest EffectiveRequest => LaneReading is { Derived: true } reading
        ? System.Threading.LazyInitializer.EnsureInitialized(ref _effective, () => Effective(Request, reading))
        : Request;

    /// <summary>
    /// Builds the effective request under a derived lane reading. Every request lane must appear in
    /// the reading; a lane missing from it throws KeyNotFoundException at the lookup below.
    /// </summary>
    private static ScoringRequest Effective(ScoringRequest request, LaneReading reading)
    {
        // Only the orientation, and for a lane with a header its side and band, change under
        // lane-reorientation/1: everything else the metrics read stays exactly as asserted.
        var by = new Dictionary<string, EffectiveLane>(reading.Lanes.Length, StringComparer.Ordinal);
        foreach (EffectiveLane lane in reading.Lanes) by[lane.Id] = lane;
        var lanes = new Dictionary<LaneId, RequestLane>(request.Lanes.Count, LaneId.Ordinal);
        foreach (var (id, lane) in request.Lanes)
        {
            EffectiveLane e = by[id.Value];
            // Only a lane with a header takes the derived side and band. The band is the reading's
            // single Thickness, shared by every header lane, not a per-lane value.
            lanes[id] = lane.HeaderText is not null
                ? lane with
                {
                    Orientation = e.Orientation, HeaderSide = e.Side, HeaderBandPt = reading.Thickness,
                }
                : lane with { Orientation = e.Orientation };
        }
        // Everything but the lanes is carried over from the request by the with-expression.
        return request with { Lanes = lanes.AsReadOnly() };
    }

    /// <summary>
    /// The context this one becomes once the stored orientations are derived under lane-reorientation/1
    /// (WANT 4), or this very context when the reading is already held or no lane's orientation differs from
    /// the one the flow direction determines. The model is byte-identical under both readings: the reading
    /// fills what the declaration left open.
    /// </summary>
    public AdmittedContext UnderLaneReorientation()
    {
        if (LaneReading is not null) return this;
        // The orientation the flow determines: a top-to-bottom or bottom-to-top flow means
        // Vertical, any other flow means Horizontal. The match is ordinal and case-sensitive.
        string determined = Direction is FlowDirection.TopDown or FlowDirection.BottomUp
            ? "Vertical" : "Horizontal";
        bool any = false;
        foreach (var lane in Request.Lanes.Values)
            if (lane.Orientation is { } o && !string.Equals(o, determined, StringComparison.Ordinal)) any = true;
        if (!any) return this;
        // The records are kept as they are; only WithLaneReading later replaces them alongside the
        // derived reading.
        return Rebound(Records, LaneReading.Bound());
    }

    internal AdmittedContext WithLaneReading(LaneReading derived, ImmutableArray<MeasurementRecord> records)
    {
        // Only a bound, underived reading may be derived, and only once: a null or already derived
        // reading is refused.
        if (LaneReading is not { Derived: false }) throw new InvalidOperationException(
            "effective lanes are derived once, from a context bound to lane-reorientation/1 alone");
        // The records may change their values but not their count, so each record still pairs with
        // its carrier.
        if (!derived.Derived || records.Length != Records.Length) throw new InvalidOperationException(
            "a derived lane reading carries every lane and every record");
        return Rebound(records, derived);
    }

    /// <summary>
    /// Shared by the lane derivations. Unlike the return-label Rebound, this one replaces the
    /// records, and the identity is computed over the new records.
    /// </summary>
    private AdmittedContext Rebound(ImmutableArray<MeasurementRecord> records, LaneReading? reading)
    {
        // Admit once more, now carrying the derived reading, so what this context reports is what the
        // scorer scored rather than what the input said before the scorer read it.
        ComparisonContext c = Comparison;
        return new AdmittedContext(
            Request, records,
            new ComparisonContext(
                ContextAdmission.Identity(Request, records, c.GeometryConvention, c.MeasurementConvention,
                    c.SizeConvention, c.ValidationProfile, c.Basis.GetValueOrDefault(),
                    c.Policy, Profile, SizeOrigin, SlideObstacles, Pool, KindReading, LooseReading, LooseRank, reading, ReturnLabels, LooseTwo, ProcessLabels),
                c.Policy, c.ScorePolicyVersion, c.GeometryConvention, c.MeasurementConvention, c.SizeConvention, c.ValidationProfile, c.Basis.GetValueOrDefault()),
            Profile, SizeOrigin, SlideObstacles, Pool, KindReading, LooseReading, LooseRank, reading, ReturnLabels, LooseTwo, ProcessLabels)
        { Rung = Rung };
    }

    /// <summary>
    /// The context this one becomes once a loose band is assigned to it (under-determination/1): the slot
    /// layout has chosen for the loose nodes. The measurement records are unchanged, and so are the slot
    /// policy, §7, and the few-bends metric (declared in the reading). The model hash and the
    /// authored-input digest are those of the authored request under either reading, so <i>rank</i>, the one
    /// field that differs, sits outside both: the assignment is a presentation choice, not part of the
    /// authored input.
    /// </summary>
    public AdmittedContext WithLooseBandRank(int rank)
    {
        // A rank only makes sense for a context with a loose reading, and it cannot sit beside a
        // loose-bands/2 binding.
        if (LooseReading is null)
            throw new InvalidOperationException("a band assignment needs a context read under loose-bands/1");
        if (LooseTwo is not null) throw new InvalidOperationException(
            "a context holds one loose band assignment");
        // Zero is a valid rank and only negatives are refused. No upper bound is checked here, and
        // a context already holding a rank may be given another one.
        System.ArgumentOutOfRangeException.ThrowIfNegative(rank);
        ComparisonContext c = Comparison;
        return new AdmittedContext(
            Request, Records,
            new ComparisonContext(
                ContextAdmission.Identity(Request, Records, c.GeometryConvention, c.MeasurementConvention,
                    c.SizeConvention, c.ValidationProfile, c.Basis.GetValueOrDefault(),
                    c.Policy, Profile, SizeOrigin, SlideObstacles, Pool, KindReading, LooseReading, rank, LaneReading, ReturnLabels, LooseTwo,
                    ProcessLabels),
                c.Policy, c.ScorePolicyVersion, c.GeometryConvention, c.MeasurementConvention, c.SizeConvention, c.ValidationProfile, c.Basis.GetValueOrDefault()),
            Profile, SizeOrigin, SlideObstacles, Pool, KindReading, LooseReading, rank, LaneReading, ReturnLabels, LooseTwo, ProcessLabels)
        { Rung = Rung };
    }

    internal ImmutableDictionary<string, MeasurementRecord> Nodes { get; }
    internal ImmutableDictionary<string, MeasurementRecord> Labels { get; }
    internal ImmutableDictionary<string, MeasurementRecord> Headers { get; }

    public ComparisonContext Comparison { get; }

    /// <summary>
    /// Only two policies are served here: the context's own comparison is returned for
    /// ReadingForwardV1, and a lazily built context for ReadingForwardDagV2. Any other policy
    /// throws.
    /// </summary>
    internal ComparisonContext ComparisonFor(ComparisonPolicy policy)
    {
        if (policy == ComparisonPolicy.ReadingForwardV1) return Comparison;
        if (policy != ComparisonPolicy.ReadingForwardDagV2)
            throw new ArgumentOutOfRangeException(nameof(policy), "an undefined policy reached the context; the scorer refuses it first");
        ComparisonContext c = Comparison;
        // Basis!.Value throws when the comparison has no basis, where the other derivations fall
        // back on a default basis. The v2 context takes ScoreVector.ScorePolicy rather than the
        // comparison's own score-policy version.
        return System.Threading.LazyInitializer.EnsureInitialized(ref _v2, () => new ComparisonContext(
            ContextAdmission.Identity(Request, Records, c.GeometryConvention, c.MeasurementConvention,
                c.SizeConvention, c.ValidationProfile, c.Basis!.Value,
                policy, Profile, SizeOrigin, SlideObstacles, Pool, KindReading, LooseReading, LooseRank, LaneReading,
                ReturnLabels, LooseTwo, ProcessLabels),
            policy,
            ScoreVector.ScorePolicy,
            c.GeometryConvention, c.MeasurementConvention, c.SizeConvention, c.ValidationProfile, c.Basis!.Value));
    }

    /// <summary>
    /// The v3 comparison context, provisional in the DETERMINATION/1 determination reading's own bytes (closure
    /// authorisation, round 8; AC-5 held the policy identifier out of the interface while the ruling was
    /// outstanding). Asserted to be the v2 model under the fold policy: the artifact and the sensitivity
    /// table are regenerated under this identity and namespace alone, so a verdict read from them can be
    /// traced to it. The full provisional external record is named at the reader beside it.
    /// </summary>
    internal ComparisonContext FoldComparison()
    {
        ComparisonContext v2 = ComparisonFor(ComparisonPolicy.ReadingForwardDagV2);
        // Identity = lowercase hex SHA-256 of the UTF-8 prefix joined to the v2 identity. Any
        // change to the prefix, or to anything in the v2 identity, gives a new fold identity. The
        // v2 context is built first so the lambda captures a value that is already computed.
        return System.Threading.LazyInitializer.EnsureInitialized(ref _fold, () => new ComparisonContext(
            Convert.ToHexStringLower(SHA256.HashData(
                Encoding.UTF8.GetBytes("reading-forward-dag-fold-v1-provisional;" + v2.Identity))),
            "c1-fresh-first-domain/1; reading-forward-dag-fold-v1-provisional",
            v2));
    }

    public string Identity => Comparison.Identity;
    public RunProvenance Provenance => Request.Provenance;

    /// <summary>The accepted measurement records, in acceptance order.</summary>
    public ImmutableArray<MeasurementRecord> Records { get; }

    /// <summary>
    /// The context this one becomes once sizes are assigned to nodes: accepted measurements ARE assigned
    /// sizes, not alongside them, so the existing seam is how a native vocabulary reaches the comparison.
    /// Every measurement moves with the size it measures (finding A). A size below the assigned floor is
    /// refused and the carrier unchanged.
    /// </summary>
    public Outcome<AdmittedContext> WithNodeSizes(IReadOnlyDictionary<NodeId, NodeSizing> nodes)
        => WithNativeSizes(nodes, new Dictionary<LaneId, HeaderSizing>());

    /// <summary>
    /// Assigns node and lane-header sizes together (native-sizing/1). A measurement moves with the size it
    /// measures, so an assigned node size moves the node's text block through the same measured seam as
    /// before, to `measurement-kind/1` closure that is documented rather than enumerated into the contract.
    /// </summary>
    public Outcome<AdmittedContext> WithNativeSizes(
        IReadOnlyDictionary<NodeId, NodeSizing> nodes,
        IReadOnlyDictionary<LaneId, HeaderSizing> headers)
        => WithNativeSizes(nodes, headers, new Dictionary<EdgeId, Dyadic>());

    /// <summary>
    /// Assigns label widths too (plan-sizing/1, PROV-26 §6): <paramref name="labelWidths"/>, each label's
    /// second dimension (10.2.1 §11; <c>width</c> is the label's wrap width when given, and a link's label
    /// carries none, so this is its only dimension). A measurement moves with the size it measures, so the
    /// new width rewraps the label and grows its height through the same seam as a node's; a label with no
    /// entry keeps its width.
    /// </summary>
    public Outcome<AdmittedContext> WithNativeSizes(
        IReadOnlyDictionary<NodeId, NodeSizing> nodes,
        IReadOnlyDictionary<LaneId, HeaderSizing> headers,
        IReadOnlyDictionary<EdgeId, Dyadic> labelWidths)
    {
        // Labels are checked before nodes and headers are even null-checked. A bad label width is
        // therefore reported before an ArgumentNullException for the other maps.
        ArgumentNullException.ThrowIfNull(labelWidths);
        // plan-sizing/1: a label's second dimension is, like a node's, not free above its own floor; a
        // width below the label's own width is refused by finding range (round 15, B).
        var labelById = labelWidths.ToDictionary(kv => kv.Key.Value, kv => kv.Value, StringComparer.Ordinal);
        foreach (MeasurementRecord r in Records.Where(r => r.Kind == CarrierKind.EdgeLabel && labelById.ContainsKey(r.Id)))
        {
            Dyadic width = labelById[r.Id];
            // The width must survive a round trip through float: anything a binary32 cannot hold
            // exactly, including values out of float range, is refused.
            if (!IsBinary32(width))
                return Outcome<AdmittedContext>.Reject(ScoreRejection.NonFiniteNumber,
                    $"the label of edge '{r.Id}' is assigned a width that is not a binary32 value");
            // A record with no width has no floor, so any binary32 width is accepted for it. An
            // equal width passes.
            if (r.Width is { } floor && width < floor)
                return Outcome<AdmittedContext>.Reject(ScoreRejection.AssignedSizeBelowFloor,
                    $"the label of edge '{r.Id}' is assigned width {width}, below its own {floor}");
        }
        ArgumentNullException.ThrowIfNull(nodes);
        ArgumentNullException.ThrowIfNull(headers);
        // Headers are checked in ordinal lane order, so when several fail the first reported
        // rejection is reproducible.
        foreach (var (laneId, height) in headers.OrderBy(kv => kv.Key, LaneId.Ordinal))
        {
            // An entry for an unknown lane, or for a lane without header text, is refused rather
            // than ignored.
            if (!Request.Lanes.TryGetValue(laneId, out RequestLane? lane) || lane.HeaderText is null)
                return Outcome<AdmittedContext>.Reject(ScoreRejection.ExtraMeasurementRecord,
                    "lane '" + laneId.Value + "' has no header");
            foreach (Dyadic dim in new[] { height.Thickness, height.LineLength, height.BlockHeight })
                if (!IsBinary32(dim))
                    return Outcome<AdmittedContext>.Reject(ScoreRejection.NonFiniteNumber,
                        "the header of lane '" + laneId.Value + "' is assigned a value that is not a binary32 value");
            // native-header-band/1: a header's assigned thickness is the native band its lane was placed
            // in -- the authored band under lane-reorientation/1, there being no authored one -- and the
            // band is not free above it, so an assigned thickness below that band is refused. Round 15,
            // B, met inside the metric's own declared epistemic bound (14.4).
            Dyadic? band = HeaderBandFloor(laneId);
            // A null floor (no declared band, or a derived reading without this lane) lets any
            // thickness through.
            if (band is { } floor && height.Thickness < floor)
                return Outcome<AdmittedContext>.Reject(ScoreRejection.AssignedSizeBelowFloor,
                    $"the header of lane '{laneId.Value}' is assigned thickness {height.Thickness}, below its {
                        (LaneReading is { Derived: true } ? "native band under lane-reorientation/1" : "authored band")} {floor}");
        }
        // Every request node must have an entry, checked in ordinal order. Extra entries for nodes
        // the request lacks are not refused; they match no record and so change nothing.
        foreach (RequestNode node in Request.Nodes.Values.OrderBy(n => n.Id, NodeId.Ordinal))
        {
            if (!nodes.TryGetValue(node.Id, out NodeSizing? s))
                return Outcome<AdmittedContext>.Reject(ScoreRejection.MissingMeasurement,
                    $"node '{node.Id.Value}' has no assigned size");
            foreach (Dyadic dim in new[] { s.Width, s.Height, s.NeedWidth, s.NeedHeight })
                if (!IsBinary32(dim))
                    return Outcome<AdmittedContext>.Reject(ScoreRejection.NonFiniteNumber,
                        $"node '{node.Id.Value}' is assigned a value that is not a binary32 value");
            // size-origin/1 (10.2.1 9.1): whatever minimum reading is in force, the floor of its policy's
            // kind remains an assigned size's minimum; a sizeHint floor rewraps and read-only falls back
            // to the native band height by geometry-constraints/1 6(f). Exact dyadic comparison: the
            // floor is a converted binary32, and an equal size is accepted.
            if (Scoring.SizeOrigin.IsMinimum(SizeOrigin, node.SizePolicyKind) &&
                (s.Width < node.FloorWidth || s.Height < node.FloorHeight))
                return Outcome<AdmittedContext>.Reject(ScoreRejection.AssignedSizeBelowFloor,
                    $"node '{node.Id.Value}' is assigned {s.Width} x {s.Height}, below its authored floor {
                        node.FloorWidth} x {node.FloorHeight}");
            // The line count multiplies the line height in the node's own block height and so reaches
            // its label placement and any wrap demand, and the magnitude guard above admits negative
            // reals: a negative line count is refused at the assignment door, and only resolved lines
            // are accepted (torsavan-layout-v1.md, Sizes and measurement records).
            if (s.Lines < 0)
                return Outcome<AdmittedContext>.Reject(ScoreRejection.NegativeSize,
                    $"node '{node.Id.Value}' line count is negative");
        }
        var byId = nodes.ToDictionary(kv => kv.Key.Value, kv => kv.Value, StringComparer.Ordinal);
        var headerById = headers.ToDictionary(kv => kv.Key.Value, kv => kv.Value, StringComparer.Ordinal);
        // Each record is rewritten by its own kind's map only. A node id that matches a header or
        // label id does not cross over, because the kind is tested before the lookup.
        var assigned = Records.Select(r => r.Kind == CarrierKind.Node && byId.TryGetValue(r.Id, out NodeSizing? s)
                ? r with
                {
                    Width = s.Width, Height = s.Height,
                    // The assigned width is what the wrap actually used; the carrier's checks (>= 0,
                    // line height * lines + 2 * padding <= measured height) bound the rest, which holds
                    // because the same need_height drove both (tests/provenance.rs).
                    MeasuredWidth = s.NeedWidth, MeasuredHeight = s.NeedHeight, LineCount = s.Lines
                }
                : r.Kind == CarrierKind.LaneHeader && headerById.TryGetValue(r.Id, out HeaderSizing? h)
                    ? r with { Thickness = h.Thickness, MeasuredWidth = h.LineLength,
                        MeasuredHeight = h.BlockHeight, LineCount = h.Lines }
                    : r.Kind == CarrierKind.EdgeLabel && labelById.TryGetValue(r.Id, out Dyadic lw)
                        ? r with { Width = lw }
                        : r).ToImmutableArray();
        // The identity is computed over the rewritten records, so any assigned size changes the
        // comparison identity even when no reading changes.
        ComparisonContext old = Comparison;
        return Outcome<AdmittedContext>.Accept(new AdmittedContext(
            Request, assigned,
            new ComparisonContext(
                ContextAdmission.Identity(Request, assigned, old.GeometryConvention, old.MeasurementConvention,
                    old.SizeConvention, old.ValidationProfile, old.Basis.GetValueOrDefault(),
                    old.Policy, Profile, SizeOrigin, SlideObstacles, Pool, KindReading, LooseReading, LooseRank, LaneReading, ReturnLabels, LooseTwo, ProcessLabels),
                old.Policy, old.ScorePolicyVersion, old.GeometryConvention, old.MeasurementConvention, old.SizeConvention, old.ValidationProfile, old.Basis.GetValueOrDefault()),
            Profile, SizeOrigin, SlideObstacles, Pool, KindReading, LooseReading, LooseRank, LaneReading, ReturnLabels, LooseTwo, ProcessLabels)
        { Rung = Rung });
    }

    /// <summary>
    /// Invokes the size-origin/1 designation (10.2.1 9.1): under it, an authored floor whose sizePolicy is
    /// <c>sizeHint</c> (or absent) is provenance only, and only a <c>userMinimum</c> floor is the assigned
    /// minimum. A context so designated carries the reading in its comparison identity; a size assigned
    /// below a userMinimum floor is refused with [Rejected AssignedSizeBelowFloor]. Idempotent.
    /// </summary>
    public AdmittedContext UnderSizeOrigin()
    {
        // Idempotent: an existing designation is kept and never replaced.
        if (SizeOrigin is not null) return this;
        ComparisonContext c = Comparison;
        return new AdmittedContext(
            Request, Records,
            new ComparisonContext(
                ContextAdmission.Identity(Request, Records, c.GeometryConvention, c.MeasurementConvention,
                    c.SizeConvention, c.ValidationProfile, c.Basis.GetValueOrDefault(),
                    c.Policy, Profile,
                    "size-origin/1 (sizePolicy kind userMinimum: the floor is a hard minimum; sizeHint or an undeclared authoredFloor: provenance only)",
                    SlideObstacles, Pool, KindReading, LooseReading, LooseRank, LaneReading, ReturnLabels, LooseTwo, ProcessLabels),
                c.Policy, c.ScorePolicyVersion, c.GeometryConvention, c.MeasurementConvention, c.SizeConvention, c.ValidationProfile, c.Basis.GetValueOrDefault()),
            Profile,
            "size-origin/1 (sizePolicy kind userMinimum: the floor is a hard minimum; sizeHint or an undeclared authoredFloor: provenance only)",
            SlideObstacles, Pool, KindReading, LooseReading, LooseRank, LaneReading, ReturnLabels, LooseTwo, ProcessLabels)
        { Rung = Rung };
    }

    /// <summary>Invokes native-header-band/1 (round 15, B): the band is the largest of every lane header's
    /// measured block height grown by <paramref name="inset"/> on each side, exact in dyadics and rounded up
    /// to a quarter point, and every header thickness above that band is brought down to it. This very
    /// context when no thickness is above the band or the arithmetic leaves the Dyadic domain.</summary>
    public AdmittedContext WithHeaderMinimum(Dyadic inset)
    {
        // Band = measured height + 2 × inset, rounded up to a quarter point. For example, a
        // measured height of 17.3 with an inset of 4 gives 25.3, which rounds up to 25.5.
        Dyadic two = default, band = default;
        Dyadic? required = null;
        foreach (MeasurementRecord r in Records)
            if (r.Kind == CarrierKind.LaneHeader && r.Thickness is not null)
            {
                // A header whose sums overflow the Dyadic domain abandons the whole change, not
                // just that header.
                if (!Dyadic.TryAdd(r.MeasuredHeight, inset, out two) || !Dyadic.TryAdd(two, inset, out band))
                    return this;
                Dyadic up = QuarterUp(band);
                // The required band is the largest over all headers, so one tall header raises it
                // for every lane.
                if (required is not { } m || up > m) required = up;
            }
        // Only thicknesses strictly above the band move, and only down; a thinner header is left
        // thin. With no header records, or nothing to move, the context is returned as it is.
        if (required is not { } need || !Records.Any(r => r.Kind == CarrierKind.LaneHeader && r.Thickness is { } t && need < t))
            return this;
        var moved = Records.Select(r => r.Kind == CarrierKind.LaneHeader && r.Thickness is { } t && need < t
            ? r with { Thickness = need } : r).ToImmutableArray();
        ComparisonContext c = Comparison;
        return new AdmittedContext(
            Request, moved,
            new ComparisonContext(
                ContextAdmission.Identity(Request, moved, c.GeometryConvention, c.MeasurementConvention,
                    c.SizeConvention, c.ValidationProfile, c.Basis.GetValueOrDefault(),
                    c.Policy, Profile, SizeOrigin, SlideObstacles, Pool, KindReading, LooseReading, LooseRank, LaneReading, ReturnLabels, LooseTwo, ProcessLabels),
                c.Policy, c.ScorePolicyVersion, c.GeometryConvention, c.MeasurementConvention, c.SizeConvention, c.ValidationProfile, c.Basis.GetValueOrDefault()),
            Profile, SizeOrigin, SlideObstacles, Pool, KindReading, LooseReading, LooseRank, LaneReading, ReturnLabels, LooseTwo, ProcessLabels) { Rung = Rung };
    }
    /// <summary>
    /// Rounds up to the quarter-point lattice. A value already on it, exponent -2 or above, is
    /// returned unchanged. Example: 13/8 has mantissa 13 and exponent -3, so the scale is 2; 13 ÷ 2
    /// gives 6 remainder 1, which rounds up to 7, giving 7/4 = 1.75.
    /// </summary>
    private static Dyadic QuarterUp(Dyadic v)
    {
        if (v.Exponent >= -2) return v;
        var scale = System.Numerics.BigInteger.One << (-2 - v.Exponent);
        var q = System.Numerics.BigInteger.DivRem(v.Mantissa, scale, out var r);
        // Only a positive remainder rounds up. A negative value's remainder is zero or negative,
        // so it rounds toward zero, which is upward for negatives.
        if (r.Sign > 0) q += 1;
        return Dyadic.Create(q, -2);
    }

    /// <summary>
    /// Invokes slide-obstacles/1: <c>isBackground</c>, <c>clearancePt</c> and <c>placeholder</c> are
    /// admitted on an obstacle; a foreground obstacle's bounds grow by its clearance, authored or 8 pt,
    /// before it is clipped or ignored; a background obstacle and a placeholder without text exclude no
    /// space. Idempotent; a usable rectangle bound to this context is not carried into the new one.
    /// </summary>
    public AdmittedContext UnderSlideObstacles()
    {
        // Idempotent: an existing reading is kept, and so is any rectangle already bound to it.
        if (SlideObstacles is not null) return this;
        ComparisonContext c = Comparison;
        return new AdmittedContext(
            Request, Records,
            new ComparisonContext(
                ContextAdmission.Identity(Request, Records, c.GeometryConvention, c.MeasurementConvention,
                    c.SizeConvention, c.ValidationProfile, c.Basis.GetValueOrDefault(),
                    c.Policy, Profile, SizeOrigin,
                    "slide-obstacles/1 (isBackground, clearancePt and placeholder admitted on an obstacle; a foreground obstacle's bounds grow by its clearance, authored or 8 pt, before it is clipped or ignored; a background obstacle and a placeholder without text exclude no space)",
                    null, KindReading, LooseReading, LooseRank, LaneReading, ReturnLabels, LooseTwo, ProcessLabels),
                c.Policy, c.ScorePolicyVersion, c.GeometryConvention, c.MeasurementConvention, c.SizeConvention, c.ValidationProfile, c.Basis.GetValueOrDefault()),
            Profile, SizeOrigin,
            "slide-obstacles/1 (isBackground, clearancePt and placeholder admitted on an obstacle; a foreground obstacle's bounds grow by its clearance, authored or 8 pt, before it is clipped or ignored; a background obstacle and a placeholder without text exclude no space)",
            null, KindReading, LooseReading, LooseRank, LaneReading, ReturnLabels, LooseTwo, ProcessLabels)
        { Rung = Rung };
    }

    /// <summary>
    /// The context this one becomes bound to the usable rectangle <paramref name="pool"/> (DEFERRED-CONTRACT),
    /// read under slide-obstacles/1, which is invoked here when it is not yet in force.
    /// </summary>
    public AdmittedContext WithUsableRectangle(UsableRectangle pool)
    {
        ArgumentNullException.ThrowIfNull(pool);
        // The obstacle reading is invoked first, so the rectangle is always read under it. The
        // comparison of that intermediate context supplies the conventions for the new one.
        AdmittedContext closed = UnderSlideObstacles();
        ComparisonContext c = closed.Comparison;
        return new AdmittedContext(
            Request, Records,
            new ComparisonContext(
                ContextAdmission.Identity(Request, Records, c.GeometryConvention, c.MeasurementConvention,
                    c.SizeConvention, c.ValidationProfile, c.Basis.GetValueOrDefault(),
                    c.Policy, Profile, SizeOrigin, closed.SlideObstacles, pool, KindReading, LooseReading, LooseRank, LaneReading, ReturnLabels, LooseTwo, ProcessLabels),
                c.Policy, c.ScorePolicyVersion, c.GeometryConvention, c.MeasurementConvention, c.SizeConvention, c.ValidationProfile, c.Basis.GetValueOrDefault()),
            Profile, SizeOrigin, closed.SlideObstacles, pool, KindReading, LooseReading, LooseRank, LaneReading, ReturnLabels, LooseTwo, ProcessLabels)
        { Rung = Rung };
    }

    /// <summary>
    /// Removes the in-force usable rectangle; every other reading stays. A context without a rectangle is
    /// returned unchanged.
    /// </summary>
    public AdmittedContext WithoutUsableRectangle()
    {
        // Without a rectangle there is nothing to remove, so identity and instance stay the same.
        if (Pool is null) return this;
        ComparisonContext c = Comparison;
        return new AdmittedContext(
            Request, Records,
            new ComparisonContext(
                ContextAdmission.Identity(Request, Records, c.GeometryConvention, c.MeasurementConvention,
                    c.SizeConvention, c.ValidationProfile, c.Basis.GetValueOrDefault(),
                    c.Policy, Profile, SizeOrigin, SlideObstacles, null, KindReading, LooseReading, LooseRank, LaneReading, ReturnLabels, LooseTwo, ProcessLabels),
                c.Policy, c.ScorePolicyVersion, c.GeometryConvention, c.MeasurementConvention, c.SizeConvention, c.ValidationProfile, c.Basis.GetValueOrDefault()),
            Profile, SizeOrigin, SlideObstacles, null, KindReading, LooseReading, LooseRank, LaneReading, ReturnLabels, LooseTwo, ProcessLabels)
        { Rung = Rung };
    }

    /// <summary>
    /// The structural reference message the input declared (backward-link/1), or null when none was
    /// declared and the input is therefore not under the reading at all.
    /// </summary>
    public ReferenceGeometry? CurrentGeometry => Request.References?.CurrentGeometry;

    /// <summary>
    /// The context this one becomes once its structural reference message is read under no reading
    /// (backward-link/1): the reference miss penalty's sibling condition is withdrawn and the references
    /// carrier stays. The measurement records are unchanged; no other authority is read. Returns this very
    /// context when no message was declared.
    /// </summary>
    public AdmittedContext WithoutCurrentGeometry()
    {
        // With no declared message, the context and identity are unchanged. Otherwise only
        // CurrentGeometry is cleared and the rest of References is kept.
        if (Request.References?.CurrentGeometry is null) return this;
        ScoringRequest req = Request with { References = Request.References with { CurrentGeometry = null } };
        ComparisonContext c = Comparison;
        return new AdmittedContext(
            req, Records,
            new ComparisonContext(
                ContextAdmission.Identity(req, Records, c.GeometryConvention, c.MeasurementConvention,
                    c.SizeConvention, c.ValidationProfile, c.Basis.GetValueOrDefault(),
                    c.Policy, Profile, SizeOrigin, SlideObstacles, Pool, KindReading, LooseReading, LooseRank, LaneReading, ReturnLabels, LooseTwo, ProcessLabels),
                c.Policy, c.ScorePolicyVersion, c.GeometryConvention, c.MeasurementConvention, c.SizeConvention, c.ValidationProfile, c.Basis.GetValueOrDefault()),
            Profile, SizeOrigin, SlideObstacles, Pool, KindReading, LooseReading, LooseRank, LaneReading, ReturnLabels, LooseTwo, ProcessLabels)
        { Rung = Rung };
    }

    private static readonly ImmutableDictionary<string, NodeIcon> NoIcons =
        ImmutableDictionary.Create<string, NodeIcon>(StringComparer.Ordinal);
    private ImmutableDictionary<string, NodeIcon>? _icons;
    /// <summary>
    /// Icons are read lazily and cached per context. The race is benign because ReadIcons is pure
    /// over the request.
    /// </summary>
    private ImmutableDictionary<string, NodeIcon> Icons => _icons ??= ReadIcons(Request);

    private static ImmutableDictionary<string, NodeIcon> ReadIcons(ScoringRequest request)
    {
        ImmutableDictionary<string, NodeIcon>.Builder? b = null;
        foreach (RequestNode node in request.Nodes.Values)
            if (node.Icon is { } icon) (b ??= ImmutableDictionary.CreateBuilder<string, NodeIcon>(StringComparer.Ordinal)).Add(node.Id.Value, icon);
        // Shares one empty instance when no node declares an icon, so a request without icons
        // allocates no builder.
        return b?.ToImmutable() ?? NoIcons;
    }

    /// <summary>Whether the request declares icons: the node-icon/1 context.</summary>
    public bool HasIcons => Icons.Count > 0;

    /// <summary>
    /// The icon a node declares, or null when it declares none. Held outside the request's canonical form
    /// (REQUEST.md: no new canonical member), so the input hash is unchanged with or without icons.
    /// </summary>
    public NodeIcon? IconOf(string nodeId)
    {
        ImmutableDictionary<string, NodeIcon> icons = Icons;
        // The lookup is by raw string id; an unknown id yields null rather than throwing.
        return icons is { Count: > 0 } && icons.TryGetValue(nodeId, out NodeIcon? icon) ? icon : null;
    }

    /// <summary>
    /// The textual reading of a found presentation order the request was read under, or null when the
    /// request declared no ordering at all (document-order/1, DEFERRED-2 through DEFERRED-7).
    /// </summary>
    public string? OrderingReading => Request.OrderingReading;

    /// <summary>
    /// The presentation order the request declared, one entry per element the model table counts, empty
    /// when none was declared. An empty result under a declared reading is a recorded exclusion
    /// (DEFERRED-7), not an absent order.
    /// </summary>
    public ImmutableArray<OrderingEntry> Ordering => Request.Ordering;

    /// <summary>
    /// obstacle-presence-rule/1 (DEFERRED-3, carrier-shape reading): true when no usable rectangle is
    /// bound, the context is read under slide-obstacles/1, the request declares obstacles and no pins, the
    /// inner rectangle is known and there are measurement records.
    /// </summary>
    public bool InsideRectangleInScope =>
        Pool is null && SlideObstacles is not null &&
        ObstacleCount > 0 && (Request.Pins is null || Request.Pins.Count == 0) &&
        InnerRectangle() is not null && Records.Length > 0;

    /// <summary>
    /// The context this one becomes under inside-rectangle/1: the canvases' inner rectangle is replaced by
    /// the bound usable rectangle, the obstacles are lifted and the rectangle is unbound. Refused unless the
    /// context is read under slide-obstacles/1 and bound to a usable rectangle.
    /// </summary>
    public AdmittedContext InsideUsableRectangle()
    {
        // Both preconditions are checked together, and the pattern binds the rectangle for use
        // below.
        if (Pool is not { } solved || SlideObstacles is null)
            throw new InvalidOperationException("inside-rectangle/1 takes a context read under slide-obstacles/1 and bound to a usable rectangle");
        Dyadic w = default!, h = default!;
        // Width and height are max minus min, computed exactly. An overflow throws rather than
        // falling back, since the rectangle is the new inner rectangle.
        if (!Dyadic.TryAdd(solved.PoolMaxX, -solved.PoolMinX, out w) ||
            !Dyadic.TryAdd(solved.PoolMaxY, -solved.PoolMinY, out h))
            throw new InvalidOperationException("a usable rectangle's extent left the Dyadic domain");
        SlideBox box = new(solved.PoolMinX, solved.PoolMinY, w, h);
        static AdmittedCanvas? With(AdmittedCanvas? c, ref SlideBox b) => c is null ? null : c with { InnerRect = b };
        // Both canvases take the same box, and a missing canvas stays missing. The rectangle is
        // unbound in the new context (Pool null), so InsideUsableRectangle cannot be applied
        // twice.
        ScoringRequest effective = Request with
        {
            Canvas = With(Request.Canvas, ref box),
            IntentCanvas = With(Request.IntentCanvas, ref box),
            Obstacles = null, // lifted: the obstacle-presence check is closed under this reading
        };
        ComparisonContext c = Comparison;
        return new AdmittedContext(
            effective, Records,
            new ComparisonContext(
                ContextAdmission.Identity(effective, Records, c.GeometryConvention, c.MeasurementConvention,
                    c.SizeConvention, c.ValidationProfile, c.Basis.GetValueOrDefault(),
                    c.Policy, Profile, SizeOrigin, SlideObstacles, null, KindReading, LooseReading, LooseRank, LaneReading, ReturnLabels, LooseTwo, ProcessLabels),
                c.Policy, c.ScorePolicyVersion, c.GeometryConvention, c.MeasurementConvention, c.SizeConvention, c.ValidationProfile, c.Basis.GetValueOrDefault()),
            Profile, SizeOrigin, SlideObstacles, null, KindReading, LooseReading, LooseRank, LaneReading, ReturnLabels, LooseTwo, ProcessLabels)
        { Rung = Rung };
    }

    /// <summary>
    /// This context read against <paramref name="original"/>'s request and its slide-obstacles reading,
    /// with no usable rectangle and no rung.
    /// </summary>
    public AdmittedContext AtRequestOf(AdmittedContext original)
    {
        // Takes the other context's request object and obstacle reading but keeps this context's
        // records and other readings. Pool and rung are reset because neither is carried.
        ArgumentNullException.ThrowIfNull(original);
        ScoringRequest request = original.Request;
        ComparisonContext c = Comparison;
        return new AdmittedContext(request, Records,
            new ComparisonContext(
                ContextAdmission.Identity(request, Records, c.GeometryConvention, c.MeasurementConvention,
                    c.SizeConvention, c.ValidationProfile, c.Basis.GetValueOrDefault(),
                    c.Policy, Profile, SizeOrigin, original.SlideObstacles, null, KindReading, LooseReading, LooseRank, LaneReading, ReturnLabels, LooseTwo, ProcessLabels),
                c.Policy, c.ScorePolicyVersion, c.GeometryConvention, c.MeasurementConvention, c.SizeConvention, c.ValidationProfile, c.Basis.GetValueOrDefault()),
            Profile, SizeOrigin, original.SlideObstacles, null, KindReading, LooseReading, LooseRank, LaneReading, ReturnLabels, LooseTwo, ProcessLabels);
    }

    /// <summary>The uniform-scale/1 rungs this context admits, empty when the reading is out of scope.</summary>
    public ImmutableArray<UniformScale> UniformScales() => !UniformScaleInScope ? [] : ClampLadder();

    /// <summary>
    /// The rungs bound by the smallest text including link labels, empty when the reading is out of scope.
    /// </summary>
    public ImmutableArray<UniformScale> LabelBoundScales() => !UniformScaleInScope ? [] : LabelLadder();

    /// <summary>Both ladders where the reading is in scope leaving obstacles aside, else two empty ladders.</summary>
    internal (ImmutableArray<UniformScale>, ImmutableArray<UniformScale>) MeasuredScales() =>
        !UniformScaleInScopeWithoutObstacles ? ([], []) : (ClampLadder(), LabelLadder());

    /// <summary>
    /// The text ladder merged with the label ladder's steps. Steps are counts of 1/1024, so a step
    /// of 768 is a scale of 0.75.
    /// </summary>
    private ImmutableArray<UniformScale> ClampLadder()
    {
        if (SmallestText is not { } smallest) return [];
        ImmutableArray<UniformScale> ladder = UniformScale.LadderFor(smallest, TextFloor);
        ImmutableArray<UniformScale> labels = LabelLadder();
        if (labels.IsEmpty) return ladder;
        // The union of both ladders' steps, ascending; the text ladder itself when the labels add none.
        var steps = new SortedSet<int>(Comparer<int>.Create((p, q) => p.CompareTo(q)));
        foreach (UniformScale rung in labels) steps.Add(rung.StepCount);
        foreach (UniformScale rung in ladder) steps.Add(rung.StepCount);
        // Same count means the labels added no new step, so the ladder built from the text is
        // returned as it is, with its own rung objects.
        if (steps.Count == ladder.Length) return ladder;
        // Rebuilt from step counts alone. Any per-rung data LadderFor carried beyond the step is
        // lost on this path.
        return [.. steps.Select(s => UniformScale.Of(Dyadic.Create((System.Numerics.BigInteger)s, -10)))];
    }

    private ImmutableArray<UniformScale> LabelLadder()
    {
        if (SmallestTextAll is not { } smallest) return [];
        return UniformScale.LadderFor(smallest, TextFloor);
    }

    /// <summary>Whether uniform-scale/1 is in scope and admits <paramref name="scale"/>.</summary>
    public bool AdmitsUniformScale(UniformScale scale) =>
        UniformScaleInScope && SmallestText is { } smallest && scale.Admitted(smallest, TextFloor);

    /// <summary>
    /// The full scope also requires no obstacles; the declared-but-empty case counts as none.
    /// </summary>
    private bool UniformScaleInScope =>
        (Request.Obstacles is null || Request.Obstacles.Count == 0) && UniformScaleInScopeWithoutObstacles;

    /// <summary>
    /// Needs no rectangle, no pins, a known inner rectangle and at least one record, so an empty
    /// record list has no ladder.
    /// </summary>
    private bool UniformScaleInScopeWithoutObstacles =>
        Pool is null && (Request.Pins is null || Request.Pins.Count == 0) &&
        InnerRectangle() is not null && Records.Length > 0;

    /// <summary>The request's text floor, 8 pt where it declares none.</summary>
    private Dyadic TextFloor => Request.FloorPt ?? Dyadic.FromInteger(8);

    internal Dyadic FloorPt => TextFloor;

    /// <summary>
    /// The room each lane header asks for along the lanes, keyed by lane id: its longest word at the
    /// header's measured character width, scaled down to the floor under the rung in force, plus 12 pt
    /// in a vertical flow and 8 pt otherwise, rounded up to a quarter point. Empty when the inner
    /// rectangle is unknown or the rooms together exceed its extent.
    /// </summary>
    public ImmutableDictionary<string, Dyadic> HeaderRooms()
    {
        ImmutableDictionary<string, Dyadic> none = ImmutableDictionary.Create<string, Dyadic>(StringComparer.Ordinal);
        if (InnerRectangle() is not { } inner) return none;
        bool vertical = Request.Map.Direction is FlowDirection.TopDown or FlowDirection.BottomUp;
        double pad = vertical ? 12 : 8;
        // The font cap is the floor under no rung, and the floor times the rung's enlargement
        // under a rung.
        double cap = Num(TextFloor) * (Rung is not null ? Num(Rung.Enlargement) : 1d);
        double total = 0d;
        var rooms = ImmutableDictionary.CreateBuilder<string, Dyadic>(StringComparer.Ordinal);
        foreach (MeasurementRecord header in Headers.Values)
        {
            // Room = (measured width ÷ characters per line × longest word) × min(1, cap ÷ font) +
            // pad, rounded up to a quarter point. Example: "Order intake desk" has 17 characters
            // on 2 lines, so 9 per line; a measured width of 90 gives 10 per character; the
            // longest word is 6 characters, giving 60; a 10 pt font with an 8 pt cap scales that
            // to 48; adding 12 in a vertical flow gives 60.
            string text = header.Text ?? "";
            // Ceiling division, with the line count and the result each clamped to at least 1, so
            // a zero line count or empty text never divides by zero.
            int perLine = Math.Max(1, (text.Length + Math.Max(1, header.LineCount) - 1) / Math.Max(1, header.LineCount));
            int longest = 0;
            foreach (string word in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                longest = Math.Max(longest, word.Length);
            double font = Num(header.FontSizePt);
            Dyadic room = Dyadic.Create(new System.Numerics.BigInteger(Math.Ceiling(
                (Num(header.MeasuredWidth) / perLine * longest * (font > cap ? cap / font : 1d) + pad) * 4d)), -2);
            rooms[header.Id] = room;
            total += Num(room);
        }
        // The extent is read across the inner rectangle's width in a vertical flow and its height
        // otherwise. If all rooms together do not fit, no room is granted to any lane.
        double across = vertical ? Num(inner.Right) - Num(inner.X) : Num(inner.Bottom) - Num(inner.Y);
        return total > across ? none : rooms.ToImmutable();
    }

    /// <summary>
    /// Lossy conversion through double; used only where the results are rounded onto the quarter
    /// lattice or compared loosely.
    /// </summary>
    private static double Num(Dyadic d) => (double)d.Mantissa * Math.Pow(2d, d.Exponent);

    /// <summary>The smallest font among the records other than link labels and kept texts, or null.</summary>
    private Dyadic? SmallestText
    {
        get
        {
            var kept = KeptText();
            Dyadic? smallest = null;
            foreach (MeasurementRecord r in Records)
                if (r.Kind != CarrierKind.EdgeLabel && !kept.ContainsKey((r.Kind, r.Id)) &&
                    (smallest is not { } s || r.FontSizePt < s))
                    smallest = r.FontSizePt;
            return smallest;
        }
    }

    /// <summary>The smallest font among all records other than kept texts, or null.</summary>
    private Dyadic? SmallestTextAll
    {
        get
        {
            var kept = KeptText();
            Dyadic? smallest = null;
            foreach (MeasurementRecord r in Records)
                if (!kept.ContainsKey((r.Kind, r.Id)) && (smallest is not { } s || r.FontSizePt < s))
                    smallest = r.FontSizePt;
            return smallest;
        }
    }

    /// <summary>
    /// Whether a link label at or above the floor is clamped at <paramref name="scale"/>: the rung does not
    /// admit its font, and the request's edge declares exactly that label font.
    /// </summary>
    private bool ClampedLabel(MeasurementRecord r, UniformScale scale) =>
        r.Kind == CarrierKind.EdgeLabel && r.FontSizePt >= TextFloor && !scale.Admitted(r.FontSizePt, TextFloor)
        && EdgeId.Create(r.Id).TryGetValue(out var edgeId)
        && Request.Edges.TryGetValue(edgeId, out RequestEdge? e)
        && e.LabelFontPt == r.FontSizePt;

    /// <summary>
    /// Extent × floor × enlargement ÷ own font, rounded up to a quarter point. Example: 40 at a 10
    /// pt own font, floor 8, enlargement 1, gives 32.
    /// </summary>
    private static Dyadic ClampedExtent(Dyadic v, Dyadic own, Dyadic floor, UniformScale scale)
    {
        // Double arithmetic, rounded up to the quarter-point lattice.
        double x = Num(v) * Num(floor) * Num(scale.Enlargement) / Num(own);
        return Dyadic.Create(new System.Numerics.BigInteger(Math.Ceiling(x * 4)), -2);
    }

    /// <summary>
    /// The authored fonts below the text floor, keyed by carrier kind and id: node texts, link labels and
    /// lane headers that keep their own size under a rung.
    /// </summary>
    private ImmutableDictionary<(CarrierKind, string), Dyadic> KeptText()
    {
        // Keyed by carrier kind as well as id, because a node, a label and a lane header may share
        // an id.
        Dyadic floor = TextFloor;
        var kept = ImmutableDictionary.CreateBuilder<(CarrierKind, string), Dyadic>();
        foreach (RequestNode n in Request.Nodes.Values)
            if (n.FontPt < floor) kept[(CarrierKind.Node, n.Id.Value)] = n.FontPt;
        foreach (RequestEdge e in Request.Edges.Values)
            if (e.LabelFontPt is { } v && v < floor) kept[(CarrierKind.EdgeLabel, e.Id.Value)] = v;
        foreach (RequestLane l in Request.Lanes.Values)
            if (l.HeaderFontPt is { } v && v < floor) kept[(CarrierKind.LaneHeader, l.Id.Value)] = v;
        return kept.ToImmutable();
    }

    /// <summary>
    /// The request with each node text, link label and lane header that <paramref name="source"/> holds
    /// below <paramref name="floor"/> set to <paramref name="size"/> of the source's font; the request itself
    /// when the source holds none.
    /// </summary>
    private static ScoringRequest WithKeptFonts(ScoringRequest request, ScoringRequest source, Dyadic floor,
        Func<Dyadic, Dyadic> size)
    {
        // Runs only when the source holds some text below the floor. The lookups use the source's
        // keys, so the source and the request must share node, edge and lane ids for a font to
        // move.
        static bool Small(AdmittedText? t, Dyadic floor) => t is not null && t.Font.SizePt < floor;
        if (!source.Nodes.Values.Any(n => Small(n.Text, floor)) &&
            !source.Edges.Values.Any(e => Small(e.Label, floor)) &&
            !source.Lanes.Values.Any(l => Small(l.HeaderText, floor))) return request;
        var nodes = request.Nodes.ToDictionary(kv => kv.Key, kv =>
            source.Nodes.TryGetValue(kv.Key, out RequestNode? from) && Small(from.Text, floor)
                ? kv.Value with { Text = kv.Value.Text! with { Font = kv.Value.Text.Font with { SizePt = size(from.Text!.Font.SizePt) } } }
                : kv.Value, NodeId.Ordinal);
        var edges = request.Edges.ToDictionary(kv => kv.Key, kv =>
            source.Edges.TryGetValue(kv.Key, out RequestEdge? from) && Small(from.Label, floor) && kv.Value.Label is { } own
                ? kv.Value with { Label = own with { Font = own.Font with { SizePt = size(from.Label!.Font.SizePt) } } }
                : kv.Value, EdgeId.Ordinal);
        var lanes = request.Lanes.ToDictionary(kv => kv.Key, kv =>
            source.Lanes.TryGetValue(kv.Key, out RequestLane? from) && Small(from.HeaderText, floor) && kv.Value.HeaderText is { } own
                ? kv.Value with { HeaderText = own with { Font = own.Font with { SizePt = size(from.HeaderText!.Font.SizePt) } } }
                : kv.Value, LaneId.Ordinal);
        return request with { Nodes = nodes.AsReadOnly(), Edges = edges.AsReadOnly(), Lanes = lanes.AsReadOnly() };
    }

    /// <summary>
    /// The request with each label's font replaced by <paramref name="font"/> of its edge where that is
    /// given and differs; the request itself when no label changes.
    /// </summary>
    private static ScoringRequest WithLabelFonts(ScoringRequest request, Func<EdgeId, Dyadic?> font)
    {
        bool any = false;
        var edges = request.Edges.ToDictionary(kv => kv.Key, kv =>
        {
            // Only a differing size is written, so the request object is reused when no label
            // changes.
            Dyadic? size = kv.Value.Label is { } t && font(kv.Key) is { } own && own != t.Font.SizePt ? own : (Dyadic?)null;
            if (size is not { } value) return kv.Value;
            // The flag is set inside the ToDictionary selector, which runs eagerly, so it is final
            // before it is read below.
            any = true;
            return kv.Value with { Label = kv.Value.Label! with { Font = kv.Value.Label.Font with { SizePt = value } } };
        }, EdgeId.Ordinal);
        return any ? request with { Edges = edges.AsReadOnly() } : request;
    }

    /// <summary>The uniform-scale/1 rung in force; null until UnderUniformScale is invoked.</summary>
    public UniformScale? Rung { get; private init; }

    /// <summary>
    /// The context this one becomes under uniform-scale/1 at <paramref name="scale"/>: the canvases are
    /// enlarged by the rung; a text kept below the floor has its font and extents enlarged and rounded up;
    /// a link label whose own font the rung clamps is read at the floor with its extents scaled to it; and
    /// the request's label fonts follow the clamped labels and the labels laid at the floor. Refused where
    /// the context does not admit the rung.
    /// </summary>
    public AdmittedContext UnderUniformScale(UniformScale scale)
    {
        ArgumentNullException.ThrowIfNull(scale);
        // Admission is checked before anything is built, so a refused rung leaves no partial
        // context.
        if (!AdmitsUniformScale(scale))
            throw new InvalidOperationException("uniform-scale/1 does not admit the shrink " + scale.Text + " on this context");
        var kept = KeptText();
        Dyadic floor = TextFloor;
        var clamped = new HashSet<string>(StringComparer.Ordinal);
        var laidAtFloor = new HashSet<string>(StringComparer.Ordinal);
        // ToFloor enlarges by the rung and rounds up via UsableRectangle.Up. The name is kept as
        // it stands.
        Dyadic ToFloor(Dyadic v) => UsableRectangle.Up(scale.Enlarge(v));
        Dyadic? ToFloorNullable(Dyadic? v) => v is { } value ? ToFloor(value) : null;
        Dyadic Clamp(Dyadic v, Dyadic own) => ClampedExtent(v, own, floor, scale);
        Dyadic? ClampNullable(Dyadic? v, Dyadic own) => v is { } value ? Clamp(value, own) : null;
        AdmittedCanvas? Adjust(AdmittedCanvas? c) => c is null ? null : new AdmittedCanvas(
            c.SlideWidth is { } width ? (Dyadic?)scale.Enlarge(width) : null,
            c.SlideHeight is { } height ? (Dyadic?)scale.Enlarge(height) : null,
            c.InnerRect is { } box
                ? new SlideBox(scale.Enlarge(box.X), scale.Enlarge(box.Y), scale.Enlarge(box.Width), scale.Enlarge(box.Height))
                : null);
        // A label is either clamped, or laid at the floor (its record already at the enlarged
        // floor while its declared font is a different one the rung cannot admit), never both.
        foreach (MeasurementRecord r in Records)
            if (ClampedLabel(r, scale)) clamped.Add(r.Id);
            else if (r.Kind == CarrierKind.EdgeLabel && r.FontSizePt == ToFloor(floor)
                && EdgeId.Create(r.Id).TryGetValue(out var edgeId)
                && Request.Edges.TryGetValue(edgeId, out RequestEdge? e) && e.LabelFontPt is { } src
                && src != r.FontSizePt && src >= floor && !scale.Admitted(src, floor)) laidAtFloor.Add(r.Id);
        // Kept texts match only while the record font still equals the kept font. Clamped labels
        // get floor extents scaled from their own font. All other records are left as they are.
        var records = kept.IsEmpty && clamped.Count == 0 ? Records
            : Records.Select(r => kept.TryGetValue((r.Kind, r.Id), out Dyadic w) && r.FontSizePt == w ? r with
                { FontSizePt = ToFloor(r.FontSizePt), MeasuredWidth = ToFloor(r.MeasuredWidth),
                    MeasuredHeight = ToFloor(r.MeasuredHeight), Width = ToFloorNullable(r.Width),
                    Height = ToFloorNullable(r.Height), Thickness = ToFloorNullable(r.Thickness),
                    WrapWidth = ToFloorNullable(r.WrapWidth) }
                : clamped.Contains(r.Id) && r.Kind == CarrierKind.EdgeLabel ? r with
                { FontSizePt = ToFloor(floor), MeasuredWidth = Clamp(r.MeasuredWidth, r.FontSizePt),
                    MeasuredHeight = Clamp(r.MeasuredHeight, r.FontSizePt),
                    Width = ClampNullable(r.Width, r.FontSizePt), Height = ClampNullable(r.Height, r.FontSizePt),
                    Thickness = ClampNullable(r.Thickness, r.FontSizePt), WrapWidth = ClampNullable(r.WrapWidth, r.FontSizePt) }
                : r).ToImmutableArray();
        // The canvases are enlarged first, then kept fonts are enlarged, judged against this
        // context's own request.
        ScoringRequest effective = WithKeptFonts(Request with { Canvas = Adjust(Request.Canvas), IntentCanvas = Adjust(Request.IntentCanvas) },
            Request, floor, f => ToFloor(f));
        // Labels that clamped, or that sit at the floor their authored font cannot reach under this rung,
        // carry the floor font in the request too.
        if (clamped.Count > 0 || laidAtFloor.Count > 0) effective = WithLabelFonts(effective,
            id => clamped.Contains(id.Value) || laidAtFloor.Contains(id.Value) ? (Dyadic?)ToFloor(floor) : null);
        ComparisonContext c = Comparison;
        return new AdmittedContext(
            effective, records,
            new ComparisonContext(
                ContextAdmission.Identity(effective, records, c.GeometryConvention, c.MeasurementConvention,
                    c.SizeConvention, c.ValidationProfile, c.Basis.GetValueOrDefault(),
                    c.Policy, Profile, SizeOrigin, SlideObstacles, Pool, KindReading, LooseReading, LooseRank, LaneReading, ReturnLabels, LooseTwo, ProcessLabels),
                c.Policy, c.ScorePolicyVersion, c.GeometryConvention, c.MeasurementConvention, c.SizeConvention, c.ValidationProfile, c.Basis.GetValueOrDefault()),
            Profile, SizeOrigin, SlideObstacles, Pool, KindReading, LooseReading, LooseRank, LaneReading, ReturnLabels, LooseTwo, ProcessLabels)
        { Rung = scale };
    }

    /// <summary>
    /// This context at <paramref name="original"/>'s canvases: the fonts original kept below its floor are
    /// restored, and under a rung the label fonts original declared; no usable rectangle and no rung are
    /// carried.
    /// </summary>
    public AdmittedContext AtCanvasOf(AdmittedContext original)
    {
        ArgumentNullException.ThrowIfNull(original);
        // The reverse of UnderUniformScale: the canvases come back from the original, and kept
        // fonts are restored to the original's own size (identity function). The floor is the
        // original's.
        ScoringRequest effective = WithKeptFonts(Request with { Canvas = original.Request.Canvas, IntentCanvas = original.Request.IntentCanvas },
            original.Request, original.TextFloor, f => f);
        // Only under a rung are label fonts reset to the original's declared ones, where they are
        // given and differ.
        if (Rung is not null) effective = WithLabelFonts(effective, id => original.Request.Edges.TryGetValue(id, out RequestEdge? e) ? e.LabelFontPt : null);
        ComparisonContext c = Comparison;
        return new AdmittedContext(effective, Records,
            new ComparisonContext(
                ContextAdmission.Identity(effective, Records, c.GeometryConvention, c.MeasurementConvention,
                    c.SizeConvention, c.ValidationProfile, c.Basis.GetValueOrDefault(),
                    c.Policy, Profile, SizeOrigin, SlideObstacles, null, KindReading, LooseReading, LooseRank, LaneReading, ReturnLabels, LooseTwo, ProcessLabels),
                c.Policy, c.ScorePolicyVersion, c.GeometryConvention, c.MeasurementConvention, c.SizeConvention, c.ValidationProfile, c.Basis.GetValueOrDefault()),
            Profile, SizeOrigin, SlideObstacles, null, KindReading, LooseReading, LooseRank, LaneReading, ReturnLabels, LooseTwo, ProcessLabels);
    }

    /// <summary>
    /// Whether this context carries the same authored input as <paramref name="other"/>. An identity
    /// fact, stated once (PLAN §6.1): many contexts are read under one request, and its derived
    /// properties (the loose-declaration signature, the readings-only range) hold of all of them at
    /// once; everything axiomatised per request holds of every sharer simultaneously, never of one
    /// reading alone.
    /// </summary>
    public bool SharesRequestWith(AdmittedContext other)
    {
        ArgumentNullException.ThrowIfNull(other);
        // Reference equality, not structural: contexts that rewrote their request (scale, canvas,
        // geometry, rectangle) no longer share with their source.
        return ReferenceEquals(Request, other.Request);
    }

    /// <summary>
    /// The slide's inner rectangle in point coordinates, or null when the request carries no inner
    /// rectangle or its far edges leave the Dyadic domain (obstacle-presence-rule/1: the check's premises
    /// are declared authorities only).
    /// </summary>
    public (Dyadic X, Dyadic Y, Dyadic Right, Dyadic Bottom)? InnerRectangle()
    {
        // The canvas's rectangle wins; the intent canvas is read only when the canvas has none.
        SlideBox? inner = Request.Canvas?.InnerRect ?? Request.IntentCanvas?.InnerRect;
        if (inner is not { } box) return null;
        return !Dyadic.TryAdd(box.X, box.Width, out Dyadic right) ||
               !Dyadic.TryAdd(box.Y, box.Height, out Dyadic bottom)
            ? null : (box.X, box.Y, right, bottom);
    }

    /// <summary>The flow direction the request declares.</summary>
    public FlowDirection Direction => Request.Map.Direction;

    /// <summary>The number of obstacles the request declares.</summary>
    public int ObstacleCount => Request.Obstacles?.Count ?? 0;

    /// <summary>The number of nodes the request declares.</summary>
    public int NodeCount => Request.Nodes.Count;

    /// <summary>The number of lanes the request declares.</summary>
    public int LaneCount => Request.Lanes.Count;

    /// <summary>
    /// Whether the graph draws a fan: leaving aside return edges (the edges a depth-first walk from the
    /// sources, in ordinal order, finds closing a cycle), a node that leaves to three or more distinct
    /// targets, or a node entered by three or more edges.
    /// </summary>
    public bool HasFan
    {
        get
        {
            // Iteration is ordinal-sorted over the request's identifiers, in both dimensions, so which
            // edges the walk reads as returns is reproducible.
            var ids = new List<NodeId>(Request.Nodes.Keys);
            // Nodes and edges are sorted ordinally so the depth-first walk, and therefore the set
            // of return edges, is reproducible.
            ids.Sort(static (a, b) => string.CompareOrdinal(a.Value, b.Value));
            var edges = new List<RequestEdge>(Request.Edges.Values);
            edges.Sort(static (a, b) => string.CompareOrdinal(a.Id.Value, b.Id.Value));
            var outs = new Dictionary<NodeId, List<RequestEdge>>();
            var inCount = new Dictionary<NodeId, int>();
            foreach (RequestEdge e in edges)
            {
                if (!outs.TryGetValue(e.From, out var list)) outs[e.From] = list = [];
                list.Add(e);
                // In-degree counts every edge, returns included; it is used only to pick the
                // sources that start the walk.
                inCount[e.To] = inCount.GetValueOrDefault(e.To) + 1;
            }
            // State 1 marks a node still on the walk's path; state 2 marks a finished one. An edge
            // reaching a node in state 1 closes a cycle and is a return.
            var state = new Dictionary<NodeId, int>();
            var returns = new HashSet<EdgeId>();
            var stack = new Stack<(NodeId N, int I)>();
            void Walk(NodeId root)
            {
                if (state.ContainsKey(root)) return;
                state[root] = 1; stack.Push((root, 0));
                while (stack.TryPop(out var f))
                {
                    // Each frame is re-pushed with its next edge index before the edge is
                    // followed, which gives an iterative depth-first walk. A node becomes finished
                    // only once its edges are exhausted.
                    if (!outs.TryGetValue(f.N, out var list) || f.I == list.Count) { state[f.N] = 2; continue; }
                    stack.Push((f.N, f.I + 1));
                    RequestEdge e = list[f.I];
                    if (state.TryGetValue(e.To, out int to))
                    { if (to == 1) returns.Add(e.Id); continue; }
                    state[e.To] = 1; stack.Push((e.To, 0));
                }
            }
            // Sources are walked first. The second pass reaches nodes only on cycles with no
            // source, still in ordinal order.
            foreach (NodeId id in ids) if (!inCount.ContainsKey(id)) Walk(id);
            foreach (NodeId id in ids) Walk(id);
            var tin = new Dictionary<NodeId, HashSet<NodeId>>();
            var counted = new Dictionary<NodeId, int>();
            // Fan test over non-return edges: three distinct targets from one node, or three
            // entering edges counted with duplicates, returns true at the first hit.
            foreach (RequestEdge e in edges)
            {
                if (returns.Contains(e.Id)) continue;
                if (!tin.TryGetValue(e.From, out var set)) tin[e.From] = set = [];
                set.Add(e.To);
                counted[e.To] = counted.GetValueOrDefault(e.To) + 1;
                if (set.Count >= 3 || counted[e.To] >= 3) return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Obstacle rectangles in the request's canonical obstacle order (structural-connectivity-basis/1).
    /// </summary>
    public ImmutableArray<ObstacleReading> ObstacleReadings() =>
        Request.Obstacles is null ? [] :
        [
            .. Request.Obstacles.Values.OrderBy(o => o.Id, ObstacleId.Ordinal)
                .Select(o => new ObstacleReading(o.Id.Value, o.Bounds.X, o.Bounds.Y, o.Bounds.Width, o.Bounds.Height,
                    o.IsBackground == true ? ObstacleRole.Background
                    : o.Placeholder is { HasText: false } p && Scoring.SlideObstacles.IsPlaceholderKind(p.Kind) ? ObstacleRole.EmptyPlaceholder
                    : ObstacleRole.Foreground,
                    o.ClearancePt ?? Scoring.SlideObstacles.DefaultClearancePt, o.ClearancePt is not null,
                    o.Placeholder?.Kind!, o.Placeholder?.HasText)),
        ];

    /// <summary>
    /// Lane headers in the request's canonical lane order, for the band-extremes rung's fit test (2026-10-09
    /// adoption): the id, the header's side when the lane has a header, and the assigned band thickness when
    /// the lane has a header (native-header-band/1 treats none as the band above the across extent, which
    /// this surface cannot name from the request alone).
    /// </summary>
    public ImmutableArray<(string Id, string? Header, Dyadic? Thickness)> LaneHeaders() =>
        [.. EffectiveRequest.Lanes.Values.OrderBy(l => l.Id, LaneId.Ordinal)
            .Select(l => (l.Id.Value, l.HeaderText is null ? null : l.HeaderSide, l.HeaderText is null ? (Dyadic?)null : l.HeaderBandPt))];

    /// <summary>
    /// Lanes in declared order (for horizontal rung lane stacking): (id, orientation, header side,
    /// assigned band thickness, header font). The side and font are the header's own properties, and the
    /// band is the assigned thickness; the builders never measure a header and read its side, which is the
    /// dependence the headers' availability predicate removes.
    /// </summary>
    public ImmutableArray<(string Id, string? Orientation, string? Header, Dyadic? Thickness, Dyadic? HeaderFont)> LanesInOrder() =>
        [.. EffectiveRequest.Lanes.Values.OrderBy(l => l.AuthoredOrder ?? long.MaxValue).ThenBy(l => l.Id, LaneId.Ordinal)
            .Select(l => (l.Id.Value, l.Orientation, l.HeaderText is null ? null : l.HeaderSide,
                l.HeaderText is null ? (Dyadic?)null : l.HeaderBandPt, l.HeaderFontPt))];

    /// <summary>
    /// Per-node authored floors for size assignment, in ordinal node order: the id, the lane, the declared
    /// <c>sizePolicy</c> kind (size-origin/1), and the floor width and height.
    /// </summary>
    public ImmutableArray<(string Id, string? Lane, string? Policy, Dyadic Width, Dyadic Height)> NodeFloors() =>
        [.. Request.Nodes.Values.OrderBy(n => n.Id, NodeId.Ordinal)
            .Select(n => (n.Id.Value, n.Lane?.Value, n.SizePolicyKind, n.FloorWidth, n.FloorHeight))];

    /// <summary>
    /// True only when the value survives a round trip through float exactly; an infinite or NaN
    /// result is refused.
    /// </summary>
    private static bool IsBinary32(Dyadic d)
    {
        var f = (float)((double)d.Mantissa * Math.Pow(2, d.Exponent));
        return float.IsFinite(f) && Dyadic.FromBinary32(f) == d;
    }

    /// <summary>
    /// The reading's band floor for a lane's header: under a derived lane-reorientation/1 reading the exact
    /// native band it derived for the placed lane, which is what the metric reads, or null when the reading
    /// holds no such lane; otherwise the lane's authored band. Null where the lane declares no header band.
    /// </summary>
    public Dyadic? HeaderBandFloor(LaneId id)
    {
        // Under a derived reading the authored band is never consulted, even for a lane the
        // reading lacks.
        if (LaneReading is { Derived: true } reading)
        {
            foreach (EffectiveLane lane in reading.Lanes)
                if (string.Equals(lane.Id, id.Value, StringComparison.Ordinal)) return lane.Native;
            return null;
        }
        return Request.Lanes.TryGetValue(id, out RequestLane? l) ? l.HeaderBandPt : null;
    }

    /// <summary>
    /// Declared size policy authorities (kind and the kind minimum, payload) for a node, or null when
    /// the node has none; typed policy data only, no policy evaluation at this layer.
    /// </summary>
    public (string Kind, Dyadic Width, Dyadic Height)? NodeAuthoring(NodeId id) =>
        Request.Nodes.TryGetValue(id, out RequestNode? n) ? (n.Kind, n.FloorWidth, n.FloorHeight) : null;

    /// <summary>The node's declared sizePolicy kind value, or null (size-origin/1).</summary>
    public string? NodeSizePolicy(NodeId id) =>
        Request.Nodes.TryGetValue(id, out RequestNode? n) ? n.SizePolicyKind : null;

    /// <summary>
    /// Whether the node's floor is the assigned minimum under the designation in force (size-origin/1):
    /// every policy's floor as admitted by the parent designation's sole mutually admissible reading,
    /// userMinimum alone under it; the applications rest on compatible-designation's certificate.
    /// </summary>
    public bool FloorIsMinimum(NodeId id) =>
        Request.Nodes.TryGetValue(id, out RequestNode? n) && Scoring.SizeOrigin.IsMinimum(SizeOrigin, n.SizePolicyKind);
}
