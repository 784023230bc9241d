/*
 * Ways a stage ends; names echo SearchStatus, NoValidReason and MeterStop values.
 */
namespace Torsavan.Layout.Search;

public enum StageEnd
{
    Exhausted,
    LocalOptimum,
    OfferedSpaceExhausted,
    RestartsExhaustedWithoutIncumbent,
    QuotaEnded,
    TotalBudgetEnded,
    Cancelled
}
