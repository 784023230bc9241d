/*
 * Starts a product by id and action, optionally with a template, and reports whether that product
 * is currently running.
 */
using BriviNia.Core.Models;

namespace BriviNia.Core.Interfaces;

public interface ILaunchService
{
    /// <summary>
    /// launchPath defaults to "ui" when the caller omits it.
    /// </summary>
    Task<LaunchResult> LaunchProductAsync(string productId, string action,
        string? templateId = null, string launchPath = "ui", CancellationToken ct = default);

    Task<ProductRunState> GetProductStateAsync(string productId, CancellationToken ct = default);
}
