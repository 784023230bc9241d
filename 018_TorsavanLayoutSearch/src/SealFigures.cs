using System.Globalization;

namespace Torsavan.Layout.Search;

/// <summary>
/// The protected-seal figures of one structural search: the sealing cost, the finalization cost, the
/// reserve they are held against, and whether their sum was admitted against that reserve.
/// The <c>ToString</c> form is the <c>seal</c> message, formatted in the invariant culture.
/// </summary>
public sealed record SealFigures(long SealCost, long FinalizationCost, long Reserve, bool Admitted)
{
    /// <summary>The diagnostic text of the seal figures, in the invariant culture.</summary>
    public override string ToString() =>
        "protected seal: sealing " + I(SealCost) + " and finalization " + I(FinalizationCost) + ", together "
        + I(SealCost + FinalizationCost) + (Admitted ? ", admitted and charged against the reserve "
        : ", refused against the reserve ") + I(Reserve);

    /// <summary>
    /// The invariant culture keeps the seal message identical on every machine locale.
    /// </summary>
    private static string I(long v) => v.ToString(CultureInfo.InvariantCulture);
}
