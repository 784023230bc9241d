namespace BriviNia.Core.Models;

/// <summary>
/// Result of a volume free-space check.
/// </summary>
public sealed record DiskSpaceVerdict(
    bool HasSpace,
    long RequiredBytes,
    long AvailableBytes,
    string Drive);
