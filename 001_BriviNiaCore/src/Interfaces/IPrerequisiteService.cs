/*
 * Checks all prerequisites into one report and installs one prerequisite with progress reporting.
 * It also reports which desktop runtime major versions are present or bundled.
 */
using BriviNia.Core.Models.Prerequisites;

namespace BriviNia.Core.Interfaces;

public interface IPrerequisiteService
{
    Task<PrerequisiteReport> CheckAllAsync(CancellationToken ct = default);

    bool HasDesktopRuntimeMajor(int major);

    int? BundledDesktopRuntimeMajor { get; }

    Task<InstallResult> InstallAsync(
        PrerequisiteId id,
        IProgress<InstallProgress>? progress = null,
        CancellationToken ct = default,

        string trigger = "manual_retry");
}
