namespace Torsavan.Product.Core.Observability;

/// <summary>
/// The <c>sentry-trace</c> and <c>baggage</c> header values that carry a trace across a process boundary.
/// </summary>
public sealed class ObservabilityTraceHeaders
{
    public static ObservabilityTraceHeaders Empty { get; } = new();

    public string? SentryTrace { get; init; }

    public string? Baggage { get; init; }

    public bool HasContent => !string.IsNullOrEmpty(SentryTrace) || !string.IsNullOrEmpty(Baggage);
}
