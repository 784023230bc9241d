using Torsavan.Product.Core.Ai.Models;

namespace Torsavan.Product.Core.Ai.Interfaces;

/// <summary>Emits change events to viewers / session for browser debounce logic.</summary>
public interface IChangeEventSink
{
    /// <summary>
    /// Implementations receive the event after a change; viewers debounce on it.
    /// </summary>
    Task EmitAsync(TorsavanChangeEvent changeEvent, CancellationToken cancellationToken = default);
}
