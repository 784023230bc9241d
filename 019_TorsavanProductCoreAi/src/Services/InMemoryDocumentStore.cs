using System.Collections.Concurrent;
using Torsavan.Product.Core.Ai.Interfaces;
using Torsavan.Product.Core.Ai.Models.Document;

namespace Torsavan.Product.Core.Ai.Services;

/// <summary>
/// Holds each slide's <see cref="TorsavanDocument"/> in memory, keyed by slide id. A full-document
/// store: a save replaces the slide's document and the prior document is not consulted.
/// </summary>
public sealed class InMemoryDocumentStore : IDocumentStore
{
    private readonly ConcurrentDictionary<string, TorsavanDocument> _documents = new(StringComparer.Ordinal);

    public Task<TorsavanDocument?> GetAsync(string slideId, CancellationToken cancellationToken = default)
        => Task.FromResult(_documents.TryGetValue(slideId, out var doc) ? doc : null);

    public Task SaveAsync(string slideId, TorsavanDocument document, TorsavanDocument? priorDoc = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(document);
        _documents[slideId] = document;
        return Task.CompletedTask;
    }
}
