using System;

namespace Torsavan.Product.Core.Observability;

/// <summary>The operation handed out while the service is not initialized: records nothing.</summary>
public sealed class NullObservabilityOperation : IObservabilityOperation
{
    public static NullObservabilityOperation Instance { get; } = new();

    private NullObservabilityOperation()
    {
    }

    public void SetNumber(string key, double value)
    {
    }

    public void SetTag(string key, string value)
    {
    }

    public void Fail(Exception exception)
    {
    }

    public void Dispose()
    {
    }
}
