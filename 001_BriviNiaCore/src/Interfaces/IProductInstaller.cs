/*
 * Registers and unregisters the installed package of one product type, using its manifest and
 * install directory. Registration returns an IRegistrationUndo that can reverse it.
 */
using BriviNia.Core.Models.Enums;
using BriviNia.Core.Models.Products;

namespace BriviNia.Core.Interfaces;

public interface IProductInstaller
{
    ProductType SupportedType { get; }

    Task<IRegistrationUndo> RegisterAsync(
        ProductPackageManifest manifest,
        string installedDir,
        CancellationToken ct = default);

    Task UnregisterAsync(
        ProductPackageManifest manifest,
        string installedDir,
        CancellationToken ct = default);

    /// <summary>
    /// Takes only the manifest, unlike register and unregister, which also need the installed
    /// directory.
    /// </summary>
    Task<bool> EnsureCurrentRegistrationShapeAsync(
        ProductPackageManifest manifest,
        CancellationToken ct = default);
}
