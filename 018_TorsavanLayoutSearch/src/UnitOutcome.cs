namespace Torsavan.Layout.Search;

/// <summary>
/// What happened to one unit of work.
/// </summary>
public enum UnitOutcome
{
    Evaluated,
    Interrupted,
    UnitUnfunded,
    Unreached,
    SkippedByDesign,
    BeyondChainEnd,
    Duplicate,
    PrecheckPruned,
    MissingMeasurement,
    AssignmentOutsideContext,
    /// <summary>The unit ran its proposals to the end.</summary>
    Exhausted,
    /// <summary>The unit's work budget ended before it finished.</summary>
    WorkBudget,
    /// <summary>The unit stopped at a proof's limit.</summary>
    ProofLimit,
    /// <summary>The unit was put off to a later sweep.</summary>
    Deferred
}
