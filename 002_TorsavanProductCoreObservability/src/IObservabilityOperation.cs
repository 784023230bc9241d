using System;

namespace Torsavan.Product.Core.Observability;

/// <summary>
/// A timed unit of work begun by <see cref="IObservabilityService.BeginOperation"/>; disposing it ends it.
/// </summary>
public interface IObservabilityOperation : IDisposable
{
    void SetNumber(string key, double value);

    void SetTag(string key, string value);

    void Fail(Exception exception);
}
