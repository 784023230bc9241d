/*
 * Reads the update component manifest asynchronously and takes no path argument.
 */
using BriviNia.Core.Models.Updates;

namespace BriviNia.Core.Interfaces;

public interface IUpdateComponentManifestReader
{
    Task<UpdateComponentManifest> ReadAsync(CancellationToken ct = default);
}
