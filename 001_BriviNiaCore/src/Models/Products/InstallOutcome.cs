using BriviNia.Core.Models.Enums;

namespace BriviNia.Core.Models.Products;

/// <summary>
/// Terminal outcome of a per-product install attempt.
/// </summary>
public sealed record InstallOutcome(
    string ProductId,
    bool Success,
    ProductInstallFailureReason? Reason,
    long ElapsedMs,
    string? InstalledVersion,
    string? LogPath,
    string? PhaseAtFailure,
    IReadOnlyList<InstallOutcome>? FailedCompanions = null)
{
    /// <summary>
    /// Number of companion products that failed (0 when not applicable).
    /// </summary>
    public int FailedCompanionCount => FailedCompanions?.Count ?? 0;
}
