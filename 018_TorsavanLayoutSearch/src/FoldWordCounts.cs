/*
 * Holds four counts, offered and filtered for words and for transitions, and renders them as one
 * summary line.
 */
using System.Globalization;

namespace Torsavan.Layout.Search;

internal sealed record FoldWordCounts(long Offered, long Filtered, long TransitionOffered, long TransitionFiltered)
{
    /// <summary>
    /// InvariantCulture keeps the numbers the same under any current culture, so 12345 prints as
    /// "12345" with no group separator.
    /// </summary>
    public override string ToString() =>
        "catalogue route-catalog (RouteCatalogue.ForPlan, words of at most MaxBends bends): " +
        "offered " + Offered.ToString(CultureInfo.InvariantCulture) + ", filtered " +
        Filtered.ToString(CultureInfo.InvariantCulture) + "; transitions offered " +
        TransitionOffered.ToString(CultureInfo.InvariantCulture) + ", filtered " +
        TransitionFiltered.ToString(CultureInfo.InvariantCulture);
}
