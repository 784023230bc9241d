using System.Collections.Generic;

namespace Torsavan.Product.Core.Observability;

/// <summary>A step recorded before an event, sent with the next captured event.</summary>
public sealed class ObservabilityBreadcrumb
{
    public string? Message { get; init; }

    public string? Category { get; init; }

    public string? Type { get; init; }

    public IReadOnlyDictionary<string, object?>? Data { get; init; }

    public ObservabilitySeverity Level { get; init; } = ObservabilitySeverity.Information;
}
