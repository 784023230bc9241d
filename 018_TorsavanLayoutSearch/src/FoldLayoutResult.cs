/*
 * Carries the result of a fold layout search as an init-only object: its status and refusal, the
 * plan and bands, an optional drawing with its evidence, stage records and counts, and the work
 * budget against the work spent.
 */
using System.Collections.Immutable;
using Torsavan.Layout.Candidate;
using Torsavan.Layout.Evaluation;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Validation;

namespace Torsavan.Layout.Search;

public sealed class FoldLayoutResult
{
    public required SearchStatus Status { get; init; }
    /// <summary>
    /// Nullable, so it can stay unset when the status needs no reason.
    /// </summary>
    public NoValidReason? NoValidReason { get; init; }
    public FoldEligibilityOutcome Refused { get; init; }
    public required FoldPlan Plan { get; init; }
    public required FoldBands Bands { get; init; }
    /// <summary>
    /// Null when the search bound no drawing; Materialized and Fold are optional in the same way.
    /// </summary>
    public ValidatedDrawing? Drawing { get; init; }
    public ScoreVector Vector { get; init; }
    public MaterializedDrawing? Materialized { get; init; }
    public FoldEvidence? Fold { get; init; }
    public float? DepartureLength { get; init; }
    public long? WinnerFoundAt { get; init; }
    /// <summary>
    /// Required members must be set in the object initializer, or construction does not compile.
    /// </summary>
    public required ImmutableArray<StageRecord> Stages { get; init; }
    public required SearchCounts Counts { get; init; }
    public required string WordCounts { get; init; }
    public required ImmutableArray<bool> SpaceBuilt { get; init; }
    public required long Budget { get; init; }
    public required long Spent { get; init; }
    public long ElapsedMs { get; init; }
    public required SearchOptions Options { get; init; }
}
