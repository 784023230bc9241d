
namespace Flowcharts.Core.Models;

/// <summary>
/// Describes the outcome of a shape-duplicate operation: source name, new name, clone position, and shared fill style.
/// </summary>
public sealed record ShapeDuplicateResult
{
    /// <summary>Name of the source shape that was cloned.</summary>
    public required string SourceName { get; init; }

    /// <summary>Name assigned to the cloned shape.</summary>
    public required string NewName { get; init; }

    /// <summary>Effective shape type of the source (used to choose the clone's template).</summary>
    public required FlowchartShapeType ShapeType { get; init; }

    /// <summary>Label text of the source shape.</summary>
    public required string Label { get; init; }

    /// <summary>Clone placement (slide coordinates), in points.</summary>
    public required float X { get; init; }

    /// <summary>Clone placement (slide coordinates), in points.</summary>
    public required float Y { get; init; }

    /// <summary>Clone width, in points (matches source).</summary>
    public required float Width { get; init; }

    /// <summary>Clone height, in points (matches source).</summary>
    public required float Height { get; init; }

    /// <summary>Fill color of the source, in BGR-packed format.</summary>
    public int? FillColorBgr { get; init; }

    /// <summary>Line (stroke) color of the source, in BGR-packed format.</summary>
    public int? LineColorBgr { get; init; }

    /// <summary>Font color of the source, in BGR-packed format.</summary>
    public int? FontColorBgr { get; init; }
}
