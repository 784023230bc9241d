/*
 * Opens the package stream for one product version, or returns null when there is none.
 */
namespace BriviNia.Core.Interfaces;

public interface IProductPackageSource
{
    Task<ProductPackageStream?> OpenPackageAsync(
        string productId, string version, CancellationToken ct = default);
}
