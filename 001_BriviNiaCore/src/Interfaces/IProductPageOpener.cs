/*
 * Tries to open a product's page by id and reports success as a bool.
 */
namespace BriviNia.Core.Interfaces;

public interface IProductPageOpener
{
    bool TryOpen(string productId);
}
