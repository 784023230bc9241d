using System.Text.Json.Serialization;

namespace Flowcharts.Core.Models;

/// <summary>
/// How the diagram layout is generated.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum FlowchartLayoutMode
{
    /// <summary>Layout is generated programmatically by the layout engine.</summary>
    AutoLayout,

    /// <summary>Layout is produced by the AI.</summary>
    AiLayout,

    /// <summary>Layout is mostly deterministic with selective AI usage.</summary>
    Hybrid
}

/// <summary>
/// Primary flow direction of the generated layout.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum FlowchartLayoutDirection
{
    /// <summary>Top-to-bottom flow (vertical).</summary>
    TopDown,

    /// <summary>Left-to-right flow (horizontal).</summary>
    LeftToRight
}

/// <summary>
/// Diagram settings applied to new drawings.
/// </summary>
public sealed class FlowchartDiagramSettings
{
    /// <summary>How the layout is generated.</summary>
    public FlowchartLayoutMode LayoutMode { get; set; }

    /// <summary>Primary flow direction of the generated layout.</summary>
    public FlowchartLayoutDirection LayoutDirection { get; set; }

    /// <summary>Spacing preset applied between shapes during layout.</summary>
    public FlowchartLayoutSpacing LayoutSpacing { get; set; } = FlowchartLayoutSpacing.Normal;

    /// <summary>Type of diagram that was generated; omitted from JSON when null.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? DiagramType { get; set; }

    /// <summary>Returns the default diagram settings.</summary>
    public static FlowchartDiagramSettings Defaults() => new();

    /// <summary>Creates a copy with the specified diagram type.</summary>
    public FlowchartDiagramSettings WithDiagramType(string? diagramType) =>
        new()
        {
            LayoutMode = LayoutMode,
            LayoutDirection = LayoutDirection,
            LayoutSpacing = LayoutSpacing,
            DiagramType = diagramType
        };
}
