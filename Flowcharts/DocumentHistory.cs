using System.Collections.Concurrent;
using Torsavan.Product.Core.Ai.Interfaces;
using Torsavan.Product.Core.Ai.Models.Document;

namespace Flowcharts;

/// <summary>
/// The slides' documents with their undo history: every committed change (a save with the
/// document it replaced) can be undone and redone, which is what the model's undo and redo tools
/// run. A step answers the logical hash of the state it left; null when there is nothing to step.
/// </summary>
internal sealed class DocumentHistory(IDocumentStore store) : IDocumentStore, IUndoRedoHost
{
    private readonly ConcurrentDictionary<string, (Stack<TorsavanDocument> Undo, Stack<TorsavanDocument> Redo)> _steps =
        new(StringComparer.Ordinal);

    public Task<TorsavanDocument?> GetAsync(string slideId, CancellationToken cancellationToken = default) =>
        store.GetAsync(slideId, cancellationToken);

    public async Task SaveAsync(string slideId, TorsavanDocument document, TorsavanDocument? priorDoc = null,
        CancellationToken cancellationToken = default)
    {
        await store.SaveAsync(slideId, document, priorDoc, cancellationToken);
        if (priorDoc is null) return;
        var steps = Steps(slideId);
        lock (steps.Undo)
        {
            steps.Undo.Push(priorDoc);
            steps.Redo.Clear();
        }
    }

    public Task<string> TryUndoAsync(string slideId, CancellationToken cancellationToken = default) =>
        StepAsync(slideId, undo: true, cancellationToken);

    public Task<string> TryRedoAsync(string slideId, CancellationToken cancellationToken = default) =>
        StepAsync(slideId, undo: false, cancellationToken);

    private async Task<string> StepAsync(string slideId, bool undo, CancellationToken cancellationToken)
    {
        var current = await store.GetAsync(slideId, cancellationToken);
        var steps = Steps(slideId);
        TorsavanDocument target;
        lock (steps.Undo)
        {
            var (from, to) = undo ? (steps.Undo, steps.Redo) : (steps.Redo, steps.Undo);
            if (current is null || from.Count == 0) return null!;
            target = from.Pop();
            to.Push(current);
        }

        var restored = target with
        {
            Header = target.Header with { Revision = current.Header.Revision + 1, UpdatedAt = DateTimeOffset.UtcNow },
        };
        await store.SaveAsync(slideId, restored, current, cancellationToken);
        return current.Header.LogicalHash;
    }

    private (Stack<TorsavanDocument> Undo, Stack<TorsavanDocument> Redo) Steps(string slideId) =>
        _steps.GetOrAdd(slideId, _ => (new Stack<TorsavanDocument>(), new Stack<TorsavanDocument>()));
}
