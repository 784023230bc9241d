using System.Collections;
using System.Collections.Generic;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Validation;

/// <summary>The numeric order on exact x 2^k magnitudes.</summary>
internal sealed class DyadicOrder : IComparer<Dyadic>
{
    /// <summary>The process-wide instance.</summary>
    public static DyadicOrder Instance { get; } = new();

    /// <inheritdoc/>
    public int Compare(Dyadic x, Dyadic y) => x.CompareTo(y);
}
