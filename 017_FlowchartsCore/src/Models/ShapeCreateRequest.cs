namespace Flowcharts.Core.Models;

/// <summary>
/// Request for creating one flowchart node shape (the <c>syncCreateShape</c> message).
/// </summary>
public sealed record ShapeCreateRequest
{
    /// <summary>Product shape id, e.g. <c>torsavan_17_2</c>.</summary>
    public required string Id { get; init; }

    public required FlowchartShapeType ShapeType { get; init; }

    /// <summary>Shape text — empty for none.</summary>
    public string Label { get; init; } = string.Empty;

    /// <summary>Bounds in slide points.</summary>
    public required float X { get; init; }
    public required float Y { get; init; }
    public required float Width { get; init; }
    public required float Height { get; init; }
}
