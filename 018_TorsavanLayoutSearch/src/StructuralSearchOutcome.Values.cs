/*
 * Lists twenty outcomes a structural search can report. They cover first-valid, fallback and best
 * results; budget, ceiling, allowance and limit stops; usable-area failures; missing measurement;
 * a failed independent check; and a diagnostic forced slot.
 */
namespace Torsavan.Layout.Search;

public enum StructuralSearchOutcome
{
    OutOfScope,
    FirstValidInDeclaredOrder,
    FallbackWithCrossings,
    NoEligibleDrawingInDeclaredSearch,
    ProposalCeilingReached,
    BudgetEnded,
    Cancelled,
    PrepassSublimitReached,
    SealingReserveExhausted,
    ZeroAllowance,
    MissingMeasurement,
    BestFoundAtWorkLimit,
    BestInDeclaredSearch,
    UsableAreaEmpty,
    UsableRectangleTooSmall,
    NoEligibleDrawingInUsableAreas,
    UsableRectangleCeilingReached,
    ObstacleLimitExceeded,
    IndependentCheckFailed,
    DiagnosticForcedSlot
}
