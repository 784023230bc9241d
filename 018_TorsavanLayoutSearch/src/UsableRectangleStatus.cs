/*
 * Status of one usable rectangle: drawn, failed, skipped or not reached.
 */
namespace Torsavan.Layout.Search;

public enum UsableRectangleStatus
{
    None,
    Drawn,
    RanNoDrawing,
    VerificationFailed,
    NotConfirmedByRecount,
    SkippedByBound,
    NotReachedRunLimit,
    NotReachedAllowance,
    NotReachedCancelled
}
