using System.Collections.Immutable;
using Torsavan.Layout.Candidate;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;
using Torsavan.Layout.Validation;

namespace Torsavan.Layout.Search;

/// <summary>One serialization scan's counts.</summary>
internal readonly record struct SealScan(
    long Values, long GeometryValues, long GeometryText, long RoutePoints);

/// <summary>
/// The certificate and the exact outcome of a sealed candidate, together, so that both are read
/// from the same computation.
/// </summary>
internal readonly record struct SealedCandidate(
    ValidatedDrawing Certificate,
    MaterializedDrawing Drawing,
    AdmittedContext Context,
    TotalKey RawKey,
    float DepartureLength,
    SealScan Scan);

/// <summary>
/// What the seal pass reached, with the accounting every outcome shares: the seal's cost,
/// its price and the reserve it was charged against.
/// </summary>
internal sealed record SealFinalization(
    long SealCost,
    long Price,
    long Reserve,
    bool Admitted,
    string? Failure,
    SealedCandidate? Bound,
    TotalKey? EffectiveKey,
    Dyadic? SlideImbalance,
    bool? Better,
    TotalKey? Chosen)
{
    /// <summary>
    /// A refused seal keeps only its accounting: the cost, the price and the reserve. Every outcome
    /// field is null and Admitted is false.
    /// </summary>
    public static SealFinalization Refused(long sealCost, long price, long reserve)
        => new(sealCost, price, reserve, false, null, null, null, null, null, null);
}
