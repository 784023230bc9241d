using System.Globalization;

namespace Torsavan.Layout.Search;

internal static partial class ThirdProfileSearch
{
    // The report lines write every count and work figure in invariant digits.
    private static string Number(long v) => v.ToString(CultureInfo.InvariantCulture);

    private static string Plural(long v) => v.ToString(CultureInfo.InvariantCulture);

    private static string Dec(long v) => v.ToString(CultureInfo.InvariantCulture);
}
