/*
 * Declares how to test for, create, retarget, read and delete directory junctions; only creation
 * and retargeting are asynchronous and cancellable.
 */
namespace BriviNia.Core.Interfaces;

public interface IJunctionManager
{
    bool IsJunction(string path);
    Task CreateAsync(string junctionPath, string targetDir, CancellationToken ct = default);
    Task ReplaceAsync(string junctionPath, string newTargetDir, CancellationToken ct = default);
    string? ReadTarget(string junctionPath);
    void Delete(string junctionPath);
}
