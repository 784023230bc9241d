/*
 * Reads a product package manifest from a directory whose package is already extracted.
 */
using BriviNia.Core.Models.Products;

namespace BriviNia.Core.Interfaces;

public interface IProductManifestReader
{
    Task<ProductPackageManifest> ReadAsync(string extractedDirectory, CancellationToken ct = default);
}
