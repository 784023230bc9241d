using Torsavan.Product.Core.Ai.Interfaces;
using Torsavan.Product.Core.Ai.Models;

namespace Torsavan.Product.Core.Ai.Services;

/// <summary>
/// Change event sink that discards every event.
/// </summary>
public sealed class NoOpChangeEventSink : IChangeEventSink
{
    /// <summary>
    /// Completes immediately and ignores cancellation.
    /// </summary>
    public Task EmitAsync(TorsavanChangeEvent changeEvent, CancellationToken cancellationToken = default)
        => Task.CompletedTask;
}
