/*
 * Immutable record grouping bands and turns under a family and reading; certificate values are
 * optional and set only through init.
 */
using System.Collections.Immutable;

namespace Torsavan.Layout.Validation;

public sealed record DrawnFold(string Family, string Reading, ImmutableArray<DrawnBand> Bands, ImmutableArray<DrawnTurn> Turns)
{
    public string? Certificate { get; init; }
    public float? CertificateBody { get; init; }
}
