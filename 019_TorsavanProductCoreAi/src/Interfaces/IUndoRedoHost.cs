namespace Torsavan.Product.Core.Ai.Interfaces;

/// <summary>
/// Undo / redo within the single-active-revision user-edit model.
/// </summary>
public interface IUndoRedoHost
{
    /// <summary>Undoes the most recent committed edit step.</summary>
    Task<string> TryUndoAsync(string slideId, CancellationToken cancellationToken = default);

    /// <summary>Redoes the last undone step.</summary>
    Task<string> TryRedoAsync(string slideId, CancellationToken cancellationToken = default);
}
