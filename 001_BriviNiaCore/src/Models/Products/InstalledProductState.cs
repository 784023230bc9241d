namespace BriviNia.Core.Models.Products;

/// <summary>
/// One product's recorded install state.
/// </summary>
public sealed record InstalledProductState(
    string Version,
    string BuildId,
    DateTimeOffset InstalledAtUtc);
