/*
 * Holds one constant, a work ceiling of 48,000,000 units.
 */
namespace Torsavan.Layout.Search;

public static class WorkCeiling
{
    public const long Units = 48_000_000;
}
