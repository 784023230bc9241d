/*
 * Records where a catalog came from: bundled with the app or downloaded from a CDN.
 */
namespace BriviNia.Core.Models.Products;

public enum CatalogSource
{
    Bundled,

    Cdn,
}
