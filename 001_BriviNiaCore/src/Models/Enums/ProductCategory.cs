/*
 * Lists product categories, with All listed ahead of the specific ones.
 */
namespace BriviNia.Core.Models.Enums;

public enum ProductCategory
{
    All,
    PowerPoint,
    Excel,
    Teams,
    Web
}
