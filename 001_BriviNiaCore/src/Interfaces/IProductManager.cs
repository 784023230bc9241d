/*
 * Serves as the entry point for the product lifecycle: it reads the catalog, installs, updates,
 * uninstalls and launches products, and checks for updates. It also moves products as a set to a
 * target runtime major and reports installed runtime majors, versions and build ids. Further calls
 * ensure that companions, shared native parts and registration shapes are in place. Each call that
 * changes an installation takes a required progress sink rather than an optional one.
 */
using BriviNia.Core.Models;
using BriviNia.Core.Models.Products;

namespace BriviNia.Core.Interfaces;

public interface IProductManager
{
    Task<CatalogSnapshot> GetCatalogAsync(CancellationToken ct = default);

    Task<InstallOutcome> InstallAsync(
        string productId,
        IProgress<InstallProgress> progress,
        CancellationToken ct = default);

    Task<InstallOutcome> UpdateAsync(
        string productId,
        IProgress<InstallProgress> progress,
        CancellationToken ct = default);

    /// <summary>
    /// Returns a list of outcomes, not one, since it acts on the set tied to targetMajor rather
    /// than on a single product id.
    /// </summary>
    Task<IReadOnlyList<InstallOutcome>> UpdateSetAsync(
        int targetMajor,
        IProgress<InstallProgress> progress,
        CancellationToken ct = default);

    Task<int> CountProductsMovedTogetherAsync(
        string productId,
        CancellationToken ct = default);

    IReadOnlyList<InstalledRuntimeMajor> ReadInstalledRuntimeMajors();

    Task ResolvePendingRuntimeMajorSetAsync(CancellationToken ct = default);

    /// <summary>
    /// Unlike install and update, it reports only success or failure as a bool, with no
    /// InstallOutcome.
    /// </summary>
    Task<bool> UninstallAsync(
        string productId,
        IProgress<InstallProgress> progress,
        CancellationToken ct = default);

    Task<bool> LaunchAsync(string productId, CancellationToken ct = default);

    Task<IReadOnlyList<UpdateInfo>> CheckForUpdatesAsync(CancellationToken ct = default);

    Task<ProductPackageManifest?> TryGetInstalledManifestAsync(
        string productId,
        CancellationToken ct = default);

    /// <summary>
    /// These version and build-id reads are synchronous and nullable, so callers must handle a
    /// product with no known value.
    /// </summary>
    string? TryGetInstalledVersion(string productId);

    bool IsAiTaskPaneInstalled();

    string? TryGetInstalledBuildId(string productId);

    Task<IReadOnlyList<InstallOutcome>> InstallAllAsync(
        IProgress<InstallProgress> progress,
        InstallTrigger trigger = InstallTrigger.Manual,
        CancellationToken ct = default);

    Task EnsureCompanionsAsync(CancellationToken ct = default);

    Task EnsureSharedNativeAsync(CancellationToken ct = default);

    Task<bool> EnsureRegistrationShapesAsync(CancellationToken ct = default);
}
