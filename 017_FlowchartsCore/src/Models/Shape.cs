namespace Flowcharts.Core.Models;

/// <summary>Complete semantic flowchart shape type enumeration.</summary>
public enum FlowchartShapeType
{
    /// <summary>Standard process shape - rectangle (default flowchart shape).</summary>
    Process,
    /// <summary>Decision shape - diamond shape for decision points.</summary>
    Decision,
    /// <summary>Terminator shape - rounded rectangle for start/end points.</summary>
    Terminator,
    /// <summary>Document shape - rectangle with wavy bottom edge.</summary>
    Document,
    /// <summary>Data shape - parallelogram for input/output data.</summary>
    Data,
    /// <summary>Card shape - rectangle with notches.</summary>
    Card,
    /// <summary>Alternate process shape - rounded rectangle (alternate process).</summary>
    AlternateProcess,
    /// <summary>Predefined process shape - rectangle with double border.</summary>
    PredefinedProcess,
    /// <summary>Manual input shape - parallelogram with slanted left edge.</summary>
    ManualInput,
    /// <summary>Manual operation shape - trapezoid.</summary>
    ManualOperation,
    /// <summary>Connector shape - small circle for flow connections.</summary>
    Connector,
    /// <summary>Offpage connector shape - pentagon pointing down.</summary>
    OffpageConnector,
    /// <summary>Internal storage shape - rectangle with top border.</summary>
    InternalStorage,
    /// <summary>Magnetic disk shape - cylinder for storage.</summary>
    MagneticDisk,
    /// <summary>Punched tape shape - wavy top and bottom edges.</summary>
    PunchedTape,
    /// <summary>Stored data shape - rectangle with wavy bottom edge.</summary>
    StoredData,
    /// <summary>Display shape - curved right side.</summary>
    Display,
    /// <summary>Delay shape - half circle on right side.</summary>
    Delay,
    /// <summary>Summing junction shape - circle with X.</summary>
    SummingJunction,
    /// <summary>Preparation shape - hexagon for initialization/setup steps.</summary>
    Preparation
}

/// <summary>
/// Spacing preset between shapes during layout generation.
/// </summary>
public enum FlowchartLayoutSpacing
{
    /// <summary>Compact spacing — shapes are positioned close together.</summary>
    Condensed,

    /// <summary>Standard spacing with generous vertical gaps.</summary>
    Normal
}

/// <summary>
/// Anchor record describing an existing flowchart shape in the active document.
/// </summary>
public sealed record FlowchartShapeAnchorData
{
    /// <summary>
    /// Every member is required, so an anchor cannot be built without Id, ShapeType and the full
    /// rectangle; X, Y, Width and Height are set together and are read as one bounding box.
    /// </summary>
    public required string Id { get; init; }
    /// <summary>
    /// The semantic kind is kept rather than a preview kind; FlowchartShapeKindMap.ToPreviewKind
    /// turns it into a preview shape when one is needed.
    /// </summary>
    public required FlowchartShapeType ShapeType { get; init; }
    /// <summary>
    /// Floats match ExistingSwimlaneInfo, so anchor and swimlane bounds compare without conversion.
    /// </summary>
    public required float X { get; init; }
    public required float Y { get; init; }
    /// <summary>
    /// Nothing here rejects zero or negative sizes; a zero Width still builds a valid record.
    /// </summary>
    public required float Width { get; init; }
    public required float Height { get; init; }
}
