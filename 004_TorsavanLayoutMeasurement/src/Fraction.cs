using System.Globalization;
using System.Numerics;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Measurement;

/// <summary>
/// The typed-fraction encoding: a dyadic number m / 2^k stored as a numerator over a power-of-two
/// denominator, reduced so that numerator and denominator are coprime.
/// </summary>
public static class TypedFraction
{
    /// <summary>
    /// The exact number an object encodes. Refusing is a verdict, not a crash: a form that does not
    /// match the encoding raises a FractionRefusal naming the rule it broke.
    /// </summary>
    public static Exact Value(JNode node)
    {
        // The object must have exactly two members, so an extra member is refused even when num
        // and den are present.
        if (node is not JObj o || o.Count != 2 || !o.Has("num") || !o.Has("den")) throw new FractionRefusal("NotAFraction");
        // A string in either member chooses this branch, so a mixed pair reaches the mixed-form
        // verdict rather than the integer check.
        if (o["num"] is JStr || o["den"] is JStr)
        {
            // Integers beyond the safe range, as decimal-integer strings. Both members must take
            // the same form: mixed is a verdict. Every digit string must be a decimal integer with no
            // plus sign, no negative zero and no leading zero.
            if (o["num"] is not JStr ns || o["den"] is not JStr ds) throw new FractionRefusal("FractionMixedForm");
            foreach (string t in new[] { ns.Value, ds.Value })
            {
                if (t.StartsWith('+')) throw new FractionRefusal("FractionPlusSign");
                if (t == "-0") throw new FractionRefusal("FractionNegativeZero");
                if (!IsDecimal(t)) throw new FractionRefusal("FractionLeadingZeroOrNotDecimal");
            }
            // IsDecimal has accepted both digit strings, so they parse as decimal integers.
            BigInteger sn = BigInteger.Parse(ns.Value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture);
            BigInteger sd = BigInteger.Parse(ds.Value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture);
            // A string form is required exactly when the value is outside the safe range; inside it,
            // the string form is a verdict.
            if (BigInteger.Abs(sn) <= RecordJson.SafeMagnitude && sd <= RecordJson.SafeMagnitude) throw new FractionRefusal("FractionStringFormInsideSafeRange");
            return Finish(sn, sd);
        }
        if (o["num"] is not JInt nj || o["den"] is not JInt dj) throw new FractionRefusal("FractionMembersNotIntegers");
        return Finish(nj.Value, dj.Value);

        static Exact Finish(BigInteger num, BigInteger den)
        {
            // The power-of-two rule is checked before the reduction rule, so 3/6 is refused for
            // its denominator.
            if (den.Sign <= 0 || !den.IsPowerOfTwo) throw new FractionRefusal("FractionDenominatorNotPowerOfTwo");
            // Over a power-of-two denominator, coprime means an odd numerator, or 0/1 for zero,
            // since gcd(0, d) is d. So 2/4 and 0/2 are refused, while 1/2 is accepted.
            if (!BigInteger.GreatestCommonDivisor(num, den).IsOne) throw new FractionRefusal("FractionNotReduced");
            return Exact.Ratio(num, den);
        }
    }

    /// <summary>
    /// The typed encoding for a dyadic number, as two integer members where both fit in the safe range
    /// and decimal-integer strings where they do not. A number that is not dyadic is refused.
    /// </summary>
    public static JObj Store(Exact v)
    {
        if (!v.Den.IsPowerOfTwo) throw new ArgumentException("not dyadic", nameof(v));
        // This uses the same threshold that Value requires, so whatever Store writes reads back
        // through Value. Members are written in den, num order.
        if (BigInteger.Abs(v.Num) <= RecordJson.SafeMagnitude && v.Den <= RecordJson.SafeMagnitude)
            return new JObj(("den", JNode.Of(v.Den)), ("num", JNode.Of(v.Num)));
        return new JObj(("den", JNode.Of(v.Den.ToString(CultureInfo.InvariantCulture))),
                        ("num", JNode.Of(v.Num.ToString(CultureInfo.InvariantCulture))));
    }

    private static bool IsDecimal(string t)
    {
        int i = t.StartsWith('-') ? 1 : 0;
        if (i >= t.Length) return false;
        // A leading zero is allowed only as the whole number. The "-0" case has already been
        // refused above.
        if (t[i] == '0') return i + 1 == t.Length;   // only zero itself
        for (int k = i; k < t.Length; k++) if (t[k] is < '0' or > '9') return false;
        return true;
    }
}

/// <summary>A value that does not take the typed-fraction form.</summary>
public sealed class FractionRefusal(string rule) : Exception(rule)
{
    public string Rule { get; } = rule;
}

/// <summary>
/// Millipoints and centipoints as integers, without a floating-point path. A conversion that would
/// leave a remainder is refused: a 0.0005 pt shift is 0.5 mpt and is refused.
/// </summary>
public static class Units
{
    /// <summary>Points as millipoints.</summary>
    public static long Mpt(Dyadic points) => Scaled(points, 1000, "millipoints");

    /// <summary>Points as centipoints.</summary>
    public static long Cpt(Dyadic points) => Scaled(points, 100, "centipoints");

    public static long Mpt(decimal points) => Scaled(points, 1000, "millipoints");
    public static long Cpt(decimal points) => Scaled(points, 100, "centipoints");

    private static long Scaled(decimal v, int factor, string unit)
    {
        decimal scaled = v * factor;
        if (scaled != decimal.Truncate(scaled))
            throw new CanonException($"{v.ToString(CultureInfo.InvariantCulture)} pt is not an exact number of {unit}");
        // The range is ±(2^53 - 1). The remainder check runs first, so an inexact value reports
        // that rather than the range.
        if (scaled > 9007199254740991m || scaled < -9007199254740991m)
            throw new CanonException($"{v.ToString(CultureInfo.InvariantCulture)} pt in {unit} lies outside the integer range");
        return (long)scaled;
    }

    private static long Scaled(Dyadic v, int factor, string unit)
    {
        // v = mantissa * 2^exponent. Scale the integer, then check the power-of-two remainder.
        BigInteger scaled = v.Mantissa * factor;
        if (v.Exponent < 0)
        {
            BigInteger divisor = BigInteger.One << -v.Exponent;
            // Example: 3/8 pt is 3·2^-3, and 3 × 1000 = 3000, which divided by 8 gives 375 mpt. By
            // contrast, 1/16 pt in centipoints is 100/16, which leaves remainder 4 and is refused.
            BigInteger q = BigInteger.DivRem(scaled, divisor, out BigInteger rem);
            if (!rem.IsZero) throw new CanonException($"{v.ToFractionString()} pt is not an exact number of {unit}");
            scaled = q;
        }
        else scaled <<= v.Exponent;
        if (scaled > 9007199254740991L || scaled < -9007199254740991L)
            throw new CanonException($"{v.ToFractionString()} pt in {unit} lies outside the integer range");
        return (long)scaled;
    }
}
