using System.Globalization;
using System.Linq;
using System.Numerics;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Optimizer;

/// <summary>One rational coefficient in a constraint layer.</summary>
public readonly record struct KernelConstant(BigInteger Numerator, BigInteger Denominator)
{
    /// <summary>An integer constant.</summary>
    public static KernelConstant Integer(long value) => new(value, BigInteger.One);

    /// <summary>A rational constant built from the given numerator and denominator.</summary>
    public static KernelConstant Fraction(long numerator, long denominator) => new(numerator, denominator);

    /// <inheritdoc/>
    public override string ToString() => Denominator.IsOne
        ? Numerator.ToString(CultureInfo.InvariantCulture)
        : Numerator.ToString(CultureInfo.InvariantCulture) + "/" + Denominator.ToString(CultureInfo.InvariantCulture);
}

/// <summary>One difference constraint with an exact weight.</summary>
public sealed record KernelConstraint(string Id, string From, string To, KernelConstant Weight);
