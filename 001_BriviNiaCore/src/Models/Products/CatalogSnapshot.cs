using System;
using System.Collections.Generic;
using System.Linq;

namespace BriviNia.Core.Models.Products;

/// <summary>
/// Result of a catalog fetch. <see cref="FloorSourcedProductIds"/> identifies which entries
/// were substituted from <see cref="CatalogSource.EmbeddedFloor"/> rather than from the remote —
/// useful for diagnostics ("5 of 12 products fell back to floor").
/// </summary>
public sealed record CatalogSnapshot(
    IReadOnlyList<ProductManifestEntry> Products,
    DateTimeOffset                       FetchedAtUtc,
    CatalogSource                        Source,
    string?                              Channel,
    int                                  SchemaVersion)
{
    /// <summary>
    /// Defaults to an empty set, so a snapshot built without it reports no floor-sourced products.
    /// The default compares ids ignoring case; a set supplied through init keeps whatever comparer
    /// it was built with.
    /// </summary>
    public IReadOnlySet<string> FloorSourcedProductIds { get; init; }
        = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
}
