/*
 * Message carrying a list of products; it stores the passed list reference without copying it.
 */
using System.Collections.Generic;
using BriviNia.Core.Models;

namespace BriviNia.Core.Messages;

public sealed class ProductCatalogUpdatedMessage
{
    public ProductCatalogUpdatedMessage(IReadOnlyList<Product> products)
    {
        Products = products;
    }

    public IReadOnlyList<Product> Products { get; }
}
