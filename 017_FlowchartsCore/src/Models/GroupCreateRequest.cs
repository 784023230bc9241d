namespace Flowcharts.Core.Models;

/// <summary>
/// Intent-shaped request for creating a flowchart group. Callers provide the target rectangle and
/// styling intent; <see cref="Services.FlowchartGraphMutationService"/> owns the bind, assign,
/// metadata, z-order, and label steps. If an AccentSlot is supplied, it must already be resolved
/// against the effective theme.
/// </summary>
public sealed record GroupCreateRequest
{
    /// <summary>Target group rectangle in page-drawing coordinates.</summary>
    public required float X { get; init; }

    /// <summary>Target group rectangle in page-drawing coordinates.</summary>
    public required float Y { get; init; }

    /// <summary>Target group width in points.</summary>
    public required float Width { get; init; }

    /// <summary>Target group height in points.</summary>
    public required float Height { get; init; }

    /// <summary>
    /// Traffic-light slot character ('1'..'5'); when set the solver expands it into a JSON_CUSTOM
    /// override. Null leaves the group to the theme's default band. Callers that supply a slot
    /// own theme resolution before creating the request; the mutation service owns the downstream
    /// bind/assign/label workflow.
    /// </summary>
    public int? AccentSlot { get; init; }
}
