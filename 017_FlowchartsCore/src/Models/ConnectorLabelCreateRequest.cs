namespace Flowcharts.Core.Models;

/// <summary>
/// Optional label bounds for <see cref="Flowcharts.Core.IConnectorService.Create"/>. The shape <c>Name</c>
/// is always assigned to the connector; the label shape is named <c>{Name}-label</c> (or explicit <c>Name</c>).
/// </summary>
public sealed record ConnectorLabelCreateRequest
{
    public required string Name { get; init; }
    /// <summary>
    /// Position and size are all required, so a label request never carries partial bounds.
    /// </summary>
    public required float X { get; init; }
    public required float Y { get; init; }
    public required float Width { get; init; }
    public required float Height { get; init; }
    /// <summary>
    /// Defaults to empty rather than null, so a label created without text reads as blank.
    /// </summary>
    public string Text { get; init; } = string.Empty;
}
