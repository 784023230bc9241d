namespace Torsavan.Product.Core.Ai.Tracing;

/// <summary>
/// Options for relaying per-call LLM traces to an Opik project.
/// </summary>
/// <param name="ProjectName">The Opik project every relayed span lands in.</param>
/// <param name="ProductSlug">Named on every relayed span as the OpenTelemetry <c>service.name</c> resource attribute.</param>
/// <param name="AppVersion">Optional, same resource-attribute plumbing as <paramref name="ProductSlug"/>. Null omits the attribute.</param>
/// <param name="SpoolDirectory">Optional override for the spool directory; null uses the default.</param>
/// <param name="Provider">Which LLM provider's client surface is relayed — <c>"anthropic"</c> by default.</param>
/// <param name="MaxSpooledBatches">Maximum number of batches held in the spool (default <c>500</c>).</param>
/// <param name="SpoolRetention">Optional time spooled batches are kept.</param>
/// <param name="MaxReplaysPerSend">Maximum spooled batches replayed per send.</param>
public sealed record OpikRelayTraceOptions(
    string ProjectName,
    string ProductSlug,
    string? AppVersion = null,
    string? SpoolDirectory = null,
    string Provider = "anthropic",
    int MaxSpooledBatches = 500,
    TimeSpan? SpoolRetention = null,
    int MaxReplaysPerSend = 20
);
