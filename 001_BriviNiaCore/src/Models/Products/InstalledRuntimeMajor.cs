namespace BriviNia.Core.Models.Products;

/// <summary>
/// Installed runtime major version of a product.
/// </summary>
public sealed record InstalledRuntimeMajor(
    string ProductId,
    int Major)
{
    /// <summary>
    /// True when the runtime major is unknown.
    /// </summary>
    public bool IsUnknown => Major == int.MaxValue;
}
