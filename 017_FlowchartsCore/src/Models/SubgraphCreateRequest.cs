namespace Flowcharts.Core.Models;

/// <summary>
/// An <see cref="RtOperationKind.AddSubgraph"/> operation's semantic fields, as
/// returned by <c>FlowchartRoundTripService.BuildSubgraphCreateRequest</c>.
/// Kept free of Mermaid parsing types so <c>FlowchartRenderer</c>'s shape-create
/// handler can consume it without depending on them.
/// </summary>
public sealed record SubgraphCreateRequest
{
    /// <summary>Assigned subgraph id (operation <c>Id</c>, falling back to <c>ReferenceId</c>).</summary>
    public required string Id { get; init; }

    /// <summary>Subgraph title text — empty when the source declares no title.</summary>
    public string Label { get; init; } = string.Empty;

    /// <summary>Frame X (slide pt), from the operation's <c>X</c>.</summary>
    public required float X { get; init; }

    /// <summary>Frame Y (slide pt).</summary>
    public required float Y { get; init; }

    /// <summary>Frame width (slide pt).</summary>
    public required float Width { get; init; }

    /// <summary>Frame height (slide pt).</summary>
    public required float Height { get; init; }
}
