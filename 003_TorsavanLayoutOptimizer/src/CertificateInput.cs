namespace Torsavan.Layout.Optimizer;

using Torsavan.Layout.Solver;

/// <summary>A point, a flow and a coefficient vector, shaped the way the certifier speaks.</summary>
/// <remarks>
/// Alongside them it carries the start, end and weight of every constraint they refer to.
/// Every collection arrives behind <see cref="IReadOnlyList{T}" />.
/// </remarks>
public sealed record CertificateInput(
    int VariableCount,
    IReadOnlyList<long> Coefficients,
    IReadOnlyList<int> From,
    IReadOnlyList<int> To,
    IReadOnlyList<Dyadic> Weights,
    IReadOnlyList<long> Flow,
    IReadOnlyList<Dyadic> Point);
