/*
 * Loads one catalog snapshot as a single asynchronous, cancellable call.
 */
using BriviNia.Core.Models.Products;

namespace BriviNia.Core.Interfaces;

public interface IProductCatalogSource
{
    Task<CatalogSnapshot> LoadAsync(CancellationToken ct = default);
}
