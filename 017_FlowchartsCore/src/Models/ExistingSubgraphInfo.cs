namespace Flowcharts.Core.Models;

/// <summary>
/// Describes an existing subgraph frame found in the active document (the fields of
/// <see cref="SubgraphCreateRequest"/>, plus the shape name).
/// </summary>
public sealed record ExistingSubgraphInfo(
    string Name,
    string Id,
    string Label,
    float X,
    float Y,
    float Width,
    float Height);
