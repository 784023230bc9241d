/*
 * Lists prerequisite install phases; this enum is separate from the InstallPhase of the same name
 * in Models.Products.
 */
namespace BriviNia.Core.Models.Prerequisites;

public enum InstallPhase
{
    Extracting,
    Running,
    Validating,
}
