/*
 * Final search statuses, from exhaustion to having no valid drawing.
 */
namespace Torsavan.Layout.Search;

public enum SearchStatus
{
    Exhausted,
    LocalOptimum,
    BudgetEnded,
    Cancelled,
    NoValidDrawing
}
