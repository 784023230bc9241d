/*
 * Checks for, downloads and stages launcher updates, then applies a staged update either at exit
 * or right away with a restart. A separate call gives a disk-space verdict before applying staged
 * files.
 */
using BriviNia.Core.Models;

namespace BriviNia.Core.Interfaces;

public interface ILauncherUpdateService
{
    bool IsInstalled { get; }

    string? CurrentInstalledVersion { get; }

    Task<LauncherUpdateCheck> CheckAsync(CancellationToken ct = default);

    bool RearmSuppressedApply();

    DiskSpaceVerdict CheckStagedApplySpace();

    Task<LauncherUpdate?> DownloadAsync(
        IProgress<int>? progress = null,
        CancellationToken ct = default);

    bool HasStagedUpdate { get; }

    void ApplyStagedOnExit();

    Task<bool> TryApplyStagedAndRestartAsync(bool restartMinimized, bool relaunchHost = false);
}
