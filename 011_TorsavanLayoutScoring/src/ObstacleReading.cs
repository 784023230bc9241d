using System;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Scoring;

/// <summary>
/// A shape as the adapter attests it under <c>slide-obstacles/1</c>: the authored bounds plus the three
/// accepted members (role, clearance, active-band kind read), nodes and obstacles alike, interleaved in
/// the model in file order (precedence item 10). The source for <see cref="ObstacleInteraction"/>; the
/// attestation is withdrawn at every later edit.
/// </summary>
public sealed record ObstacleReading(
    string Id,
    Dyadic X,
    Dyadic Y,
    Dyadic Width,
    Dyadic Height,
    ObstacleRole Role,
    Dyadic Clearance,
    bool ClearanceAuthored,
    string PlaceholderKind,
    bool? PlaceholderHasText)
{
    /// <summary>The grown rectangle's west edge: the authored X less its clearance.</summary>
    public Dyadic GrownMinX => Sum(X, -Clearance);

    /// <summary>The grown rectangle's low-y edge: the authored Y less its clearance.</summary>
    public Dyadic GrownMinY => Sum(Y, -Clearance);

    /// <summary>The grown rectangle's east edge: the authored right edge plus its clearance.</summary>
    public Dyadic GrownMaxX => Sum(Sum(X, Width), Clearance);

    /// <summary>The grown rectangle's high-y edge: the authored bottom edge plus its clearance.</summary>
    public Dyadic GrownMaxY => Sum(Sum(Y, Height), Clearance);

    /// <summary>
    /// Every grown edge goes through this checked add, so a clearance that would push an edge out
    /// of range throws instead of wrapping. Negation of the clearance in the Min edges happens
    /// before this call.
    /// </summary>
    private static Dyadic Sum(Dyadic a, Dyadic b)
    {
        // TryAdd reports false when the sum leaves the Dyadic domain; the out value is not used in
        // that case.
        if (!Dyadic.TryAdd(a, b, out var sum))
        {
            throw new InvalidOperationException("an obstacle edge left the Dyadic domain");
        }

        return sum;
    }
}
