namespace Torsavan.Layout.Optimizer;

using System.Numerics;
using Torsavan.Layout.Solver;

/// <summary>Where a value lands in single precision, and whether it lands there exactly.</summary>
internal static class Binary32
{
    public static Binary32Reading Read(string variable, Dyadic value)
    {
        var rounded = Convert(value);
        var finite = float.IsFinite(rounded);
        var exact = false;

        // Exactness means the rounded float converts back to the very same dyadic, not just to a
        // close one.
        if (finite && Dyadic.TryFromBinary32(rounded, out var back) && back == value)
        {
            // An exact value of zero carries no sign over a round trip, since 0.0 and -0.0
            // compare equal, so its exactness is read from the sign bit of the reading
            // instead. Every other value is positive or negative and compares faithfully.
            exact = !value.IsZero || BitConverter.SingleToInt32Bits(rounded) == 0;
        }

        return new Binary32Reading(variable, value, rounded, finite, exact);
    }

    private static float Convert(Dyadic value)
    {
        // Zero is answered directly; every other value is its mantissa scaled by a power of two.
        if (value.IsZero) return 0f;

        // Going through double first rounds once to 53 bits and then again to 24, and ScaleB
        // brings the exponent back in.
        return (float)Math.ScaleB((double)value.Mantissa, value.Exponent);
    }
}
