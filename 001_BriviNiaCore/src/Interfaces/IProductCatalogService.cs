/*
 * Lists catalog products, either all of them or only those in one category.
 */
using BriviNia.Core.Models;
using BriviNia.Core.Models.Enums;

namespace BriviNia.Core.Interfaces;

public interface IProductCatalogService
{
    Task<IReadOnlyList<Product>> GetProductsAsync(CancellationToken ct = default);
    Task<IReadOnlyList<Product>> GetProductsByCategoryAsync(ProductCategory category, CancellationToken ct = default);
}
