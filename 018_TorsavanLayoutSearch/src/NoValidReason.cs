/*
 * Gives the reasons a search may end with no valid result.
 */
using Torsavan.Layout.Candidate;
using Torsavan.Layout.Model.Identity;

namespace Torsavan.Layout.Search;

public enum NoValidReason
{
    OfferedSpaceExhausted,
    RestartsExhaustedWithoutIncumbent,
    BudgetEnded
}
