/*
 * Lists the product updates available and applies one product's update, reporting progress as a
 * double.
 */
using BriviNia.Core.Models;

namespace BriviNia.Core.Interfaces;

public interface IUpdateService
{
    Task<IReadOnlyList<UpdateInfo>> GetAvailableUpdatesAsync(CancellationToken ct = default);
    Task UpdateProductAsync(string productId, IProgress<double>? progress, CancellationToken ct = default);
}
