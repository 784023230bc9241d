using System.Numerics;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Search;

/// <summary>The sizing rule the search's class boxes and header brackets share: every box size is
/// a whole number of quarter points.</summary>
internal static class SizePolicy
{
    /// <summary>Rounds a magnitude up to the next quarter point; a value already on a quarter
    /// keeps its own exponent. For example 89/8 gives 45/4.</summary>
    internal static Dyadic RoundUpToQuarter(Dyadic value)
    {
        if (value.Exponent >= -2)
        {
            return value;
        }
        var unit = BigInteger.One << (-2 - value.Exponent);
        var quotient = BigInteger.DivRem(value.Mantissa, unit, out var remainder);
        if (remainder.Sign > 0)
        {
            quotient += 1;
        }
        return Dyadic.Create(quotient, -2);
    }
}
