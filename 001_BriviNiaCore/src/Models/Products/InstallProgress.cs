using BriviNia.Core.Models.Enums;

namespace BriviNia.Core.Models.Products;

/// <summary>
/// Progress reporting for installers.
/// </summary>
public sealed record InstallProgress(
    string ProductId,
    InstallPhase Phase,
    int PercentComplete,
    string Message);
