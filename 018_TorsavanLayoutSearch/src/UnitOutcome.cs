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
    AssignmentOutsideContext
}
