/*
 * Holds what one structural layout search produced: the outcome and a detail note, the drawing and
 * its context, score and proposal data, router facts, counters, timings and phase records. Most
 * members are set once through init, while a few have internal setters so code in the same
 * assembly can fill them after construction. The internal copy methods use MemberwiseClone, so
 * each copy shares its arrays and referenced objects with the source and changes only the fields
 * it assigns.
 */
using System.Collections.Immutable;
using System.Globalization;
using Torsavan.Layout.Candidate;
using Torsavan.Layout.Evaluation;
using Torsavan.Layout.Model;
using Torsavan.Layout.Optimizer;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Validation;

namespace Torsavan.Layout.Search;

public sealed class StructuralLayoutResult
{
    public required StructuralResult Scope { get; init; }
    AdmittedContext? _drawingContext;
    /// <summary>
    /// After WithoutDrawing clears the backing field, this getter returns null even though the
    /// property type is non-nullable.
    /// </summary>
    public AdmittedContext DrawingContext { get => _drawingContext!; init => _drawingContext = value; }
    /// <summary>
    /// Outcome is backed by a plain field so WithoutDrawing can change it on a copy after init.
    /// </summary>
    StructuralSearchOutcome _outcome;
    public required StructuralSearchOutcome Outcome { get => _outcome; init => _outcome = value; }
    string _detail = "";
    public string Detail
    {
        get => _detail;
        init => _detail = value;
    }
    public ValidatedDrawing? Drawing { get; internal set; }
    public MaterializedDrawing? Materialized { get; internal set; }
    internal ReferenceGeometry? KeptReference { get; set; }
    public ScoreVector? Vector { get; init; }
    public ProposalEnvelope? Envelope { get; init; }
    public ProposalRow? Winner { get; init; }
    public ImmutableArray<ProposalRow> Proposals { get; init; } = ImmutableArray<ProposalRow>.Empty;
    public ImmutableArray<UnitRow> Units { get; init; } = ImmutableArray<UnitRow>.Empty;
    public ImmutableArray<DiagnosticSlotRecord> Diagnostic { get; init; } = ImmutableArray<DiagnosticSlotRecord>.Empty;
    public ImmutableArray<RouterRunSummary> RouterRuns { get; init; } = ImmutableArray<RouterRunSummary>.Empty;
    public float? DepartureLength { get; init; }
    public int Crossings { get; init; }
    public int ProposalsBuilt { get; init; }
    public int ProposalsRejectedCheaply { get; init; }
    public int CandidatesSolvedAndValidated { get; init; }
    public long? FirstEligibleTicks { get; init; }
    public long ElapsedTicks { get; init; }
    public string NodeSizing { get; internal set; }
    public string SizingLine { get; internal set; }
    public long Banked { get; internal set; }
    public PlacementCheck? Placement { get; internal set; }
    public OrderingRecordPass? OrderingRecord { get; internal set; }
    public string? DrawingIdentity { get; internal set; }
    public RouterProvenance? Router { get; init; }
    public RouterSessionFacts? RouterSession { get; init; }
    public RouterRunSummary? RouterSummary { get; init; }
    public string? UniformScale { get; init; }
    public FreeRecord? FreePlacement { get; init; }
    public int FreeBends { get; init; }
    public double FreeRouteLength { get; init; }
    bool _stoppedByToken;
    public bool StoppedByToken
    {
        // A result whose outcome is Cancelled reports true even when the flag was never set.
        get => _stoppedByToken || Outcome == StructuralSearchOutcome.Cancelled;
        init => _stoppedByToken = value;
    }
    /// <summary>
    /// Returns this same instance if StoppedByToken is already true, including for a Cancelled
    /// outcome; otherwise it returns a copy with the flag set and leaves the original unchanged.
    /// </summary>
    internal StructuralLayoutResult Stopped()
    {
        if (StoppedByToken)
            return this;
        var r = (StructuralLayoutResult)MemberwiseClone();
        r._stoppedByToken = true;
        return r;
    }
    /// <summary>
    /// Builds a copy with the new outcome and clears the drawing, context, materialized drawing,
    /// identity and placement. Scores, proposals, counters and phase records are kept. The note
    /// goes in front of the old detail: note "n" with detail "d" gives "n; d", and with an empty
    /// detail it gives "n; ".
    /// </summary>
    internal StructuralLayoutResult WithoutDrawing(
        StructuralSearchOutcome outcome, string note)
    {
        var r = (StructuralLayoutResult)MemberwiseClone();
        r._outcome = outcome;
        r._detail = note + "; " + _detail;
        r._drawingContext = null;
        r.Materialized = null;
        r.Drawing = null;
        r.DrawingIdentity = null;
        r.Placement = null;
        return r;
    }
    /// <summary>
    /// Adds work to Spent on a copy, so Spent 10 and work 5 gives 15. The note is appended straight
    /// after the old detail with no separator.
    /// </summary>
    internal StructuralLayoutResult WithWorkBeside(long work, string note)
    {
        var r = (StructuralLayoutResult)MemberwiseClone();
        r._spent = _spent + work;
        r._detail = _detail + note;
        return r;
    }
    public string Imbalance { get; init; }
    public bool Provisional { get; init; }
    public CoverageRecord? Coverage { get; init; }
    public Prepass4? Prepass { get; init; }
    public FamilyPhaseRecord? FamilyPhases { get; init; }
    public UsableAreaRecord? UsableArea { get; init; }
    public LaneReading? LaneReading { get; init; }
    public ReturnLabelReading? ReturnLabels { get; init; }
    public ReturnLabelReading? ProcessLabels { get; init; }
    public LooseTwoRun? LooseTwo { get; init; }
    internal SealFinalization? Finalization { get; init; }
    public AlgorithmFingerprint? Fingerprint { get; init; }
    /// <summary>
    /// Spent is backed by _spent so WithWorkBeside can add to it on a copy.
    /// </summary>
    public long Spent { get => _spent; init => _spent = value; }
    long _spent;
    /// <summary>
    /// A Cancelled outcome with detail "d" and Spent 15 gives "Cancelled: d (15 units)"; with an
    /// empty detail the colon part is left out.
    /// </summary>
    public override string ToString() =>
        Outcome.ToString() + (Detail.Length > 0 ? ": " + Detail : "")
        + " (" + Spent.ToString(CultureInfo.InvariantCulture) + " units)";
}
