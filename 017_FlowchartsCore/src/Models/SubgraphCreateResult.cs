/*
 * Immutable outcome of creating a subgraph, compared by value.
 */
using System.Diagnostics.CodeAnalysis;

namespace Flowcharts.Core.Models;

[ExcludeFromCodeCoverage(Justification = "Synthesized record operator equality is non-deterministic between coverage compile passes, producing phantom uncovered regions. Covered by tests at runtime.")]
public sealed record SubgraphCreateResult
{
    /// <summary>
    /// Required, so every result must state success; Id and Error stay null unless set.
    /// </summary>
    public required bool Success { get; init; }
    public string? Id { get; init; }
    public string? Error { get; init; }
}
