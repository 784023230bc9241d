using System.Collections.Immutable;
using Torsavan.Layout.Candidate;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Validation;

namespace Torsavan.Layout.Evaluation;

/// <summary>A leaf's outcome, as recorded in the ledger before fold.
/// Exactly one of these per leaf, every time: a leaf missing from the
/// ledger is the SkippedLeaf contamination the fold refuses.  Completed
/// outcomes contribute their witness evidence directly; Rejected
/// contributes negative knowledge; UnsupportedPolicyDomain, EngineDefect and
/// Interrupted are budget-feasible-but-baseline-incomparable
/// (blueprint section 5.7).</summary>
public sealed class LeafOutcome
{
    /// <summary>The constraint ids of the witness evidence.</summary>
    public ImmutableArray<string> WitnessConstraintIds { get; init; } = ImmutableArray<string>.Empty;

    /// <summary>The provenance of the witness evidence.</summary>
    public ImmutableArray<Provenance> WitnessProvenance { get; init; } = ImmutableArray<Provenance>.Empty;

    /// <summary>
    /// Only this assembly can build an outcome, so the fold's one-outcome-per-leaf rule is kept by
    /// code that can see the ledger; init-only evidence members are set alongside this call.
    /// </summary>
    internal LeafOutcome(LeafKind kind, string name, string detail, long spent)
    {
        Kind = kind;
        // Name and Detail are taken as given; ToString reads Detail.Length, so a null Detail
        // throws there.
        Name = name;
        Detail = detail;
        // Spent counts only this leaf's units, so totals come from summing outcomes, not from
        // reading any single one.
        Spent = spent;
    }

    /// <summary>
    /// Kind alone decides IsCompleted; the evidence members are not consulted, so a non-completed
    /// outcome may still carry a RejectedAxis or ValidationFailure.
    /// </summary>
    public LeafKind Kind { get; }

    /// <summary>False for the baseline-incomparable kinds (unsupported policy domain,
    /// engine defect, interrupted); true for every other kind.</summary>
    public bool IsCompleted =>
        Kind is not (LeafKind.UnsupportedPolicyDomain or LeafKind.EngineDefect
             or LeafKind.Interrupted);

    /// <summary>The owning cause of a BindingDomain leaf.</summary>
    public PolicyDomainCause Cause { get; init; }

    /// <summary>The candidate kind / scope / composition name the log shows.</summary>
    public string Name { get; }

    /// <summary>Rejection reason, refusal detail or fold note for the log.</summary>
    public string Detail { get; }

    /// <summary>Coarse units this leaf alone spent.</summary>
    public long Spent { get; }

    /// <summary>The rejected candidate's axis for axis-scoped evidence on a
    /// baseline-incomparable but admissible (near/partial coarse) leaf:
    /// the fold credits probe evidence on the drawing's final per-axis
    /// labels when this axis still carries the directional context
    /// (C30/F22 authority-surface amendment).  Null for completed leaves.</summary>
    public Axis? RejectedAxis { get; init; }

    /// <summary>The structured validation static failure: the oracle matches
    /// on this, never on Detail text (C18).</summary>
    public ValidationFailure? ValidationFailure { get; init; }

    /// <summary>The validated drawing (witness evidence).</summary>
    public ValidatedDrawing? Validated { get; init; }

    /// <summary>The score vector (witness evidence).</summary>
    public ScoreVector? Vector { get; init; }

    /// <summary>The materialized drawing (witness provenance and targets).</summary>
    public MaterializedDrawing? Materialized { get; init; }

    /// <summary>The evidence this leaf contributes to the fold.</summary>
    public FoldEvidence Fold { get; init; }

    /// <summary>
    /// An empty Detail drops the ": " separator, e.g. "Rejected foo (12 units)" versus "Rejected
    /// foo: overlap (12 units)".
    /// </summary>
    public override string ToString() =>
        $"{Kind} {Name}{(Detail.Length > 0 ? ": " + Detail : "")} ({Spent} units)";
}
