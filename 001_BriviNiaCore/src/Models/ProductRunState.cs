/*
 * Records whether a product is running, with Unknown when that cannot be told.
 */
namespace BriviNia.Core.Models;

public enum ProductRunState
{
    Unknown,
    Running,
    NotRunning
}
