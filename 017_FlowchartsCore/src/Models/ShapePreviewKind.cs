using System.Drawing;

namespace Flowcharts.Core.Models;

/// <summary>
/// Canonical offline preview shape kinds, independent of the Core's
/// semantic <see cref="FlowchartShapeType"/> model. The mapping lives in
/// <see cref="FlowchartShapeKindMap"/>.
/// </summary>
public enum FlowchartShapePreviewKind
{
    /// <summary>Standard process step — rectangle with sharp corners.</summary>
    Rectangle,
    /// <summary>Decision — diamond shape for yes/no questions.</summary>
    Diamond,
    /// <summary>Start/end terminator — pill with rounded ends.</summary>
    Stadium,
    /// <summary>Input/output I/O symbol — parallelogram.</summary>
    Parallelogram,
    /// <summary>Connector — small ellipse used as a flow hub or junction.</summary>
    Ellipse,
    /// <summary>Alternate process — rounded rectangle with softer corners.</summary>
    RoundedRectangle,
    /// <summary>Predefined process — rectangle with double-struck borders.</summary>
    PredefinedProcess,
    /// <summary>Preparation/initialization — regular hexagon.</summary>
    Hexagon,
    /// <summary>Document — rectangle with a wavy bottom edge.</summary>
    Document,
    /// <summary>Card — rectangle with notched edges.</summary>
    Card,
    /// <summary>Manual input — parallelogram with one sloped edge.</summary>
    ManualInput,
    /// <summary>Manual operation — trapezoid.</summary>
    Trapezoid,
    /// <summary>Offpage connector — pentagon with a point facing down.</summary>
    OffpageConnector,
    /// <summary>Internal storage — rectangle with an inset border.</summary>
    InternalStorage,
    /// <summary>Magnetic disk — cylinder.</summary>
    MagneticDisk,
    /// <summary>Punched tape — rectangle with a wavy edge.</summary>
    PunchedTape,
    /// <summary>Stored data — rectangle with a curved bottom edge.</summary>
    StoredData,
    /// <summary>Display — rectangle with a curved right edge.</summary>
    Display,
    /// <summary>Delay — half-circle on the right.</summary>
    Delay,
    /// <summary>Summing junction — circle divided into four quadrants.</summary>
    SummingJunction
}

/// <summary>
/// Canonical mapping from the Core's <see cref="FlowchartShapeType"/> enum to
/// the preview renderer's <see cref="FlowchartShapePreviewKind"/> enum.
/// </summary>
public static class FlowchartShapeKindMap
{
    /// <summary>
    /// Maps a semantic <see cref="FlowchartShapeType"/> to its renderable
    /// <see cref="FlowchartShapePreviewKind"/>. Unmapped or invalid values
    /// default to <see cref="FlowchartShapePreviewKind.Rectangle"/> so the
    /// preview always shows something valid.
    /// </summary>
    public static FlowchartShapePreviewKind ToPreviewKind(FlowchartShapeType type) => type switch
    {
        FlowchartShapeType.Process => FlowchartShapePreviewKind.Rectangle,
        FlowchartShapeType.Decision => FlowchartShapePreviewKind.Diamond,
        FlowchartShapeType.Terminator => FlowchartShapePreviewKind.Stadium,
        FlowchartShapeType.Document => FlowchartShapePreviewKind.Document,
        FlowchartShapeType.Data => FlowchartShapePreviewKind.Parallelogram,
        FlowchartShapeType.Card => FlowchartShapePreviewKind.Card,
        FlowchartShapeType.AlternateProcess => FlowchartShapePreviewKind.RoundedRectangle,
        FlowchartShapeType.PredefinedProcess => FlowchartShapePreviewKind.PredefinedProcess,
        FlowchartShapeType.ManualInput => FlowchartShapePreviewKind.ManualInput,
        FlowchartShapeType.ManualOperation => FlowchartShapePreviewKind.Trapezoid,
        FlowchartShapeType.Connector => FlowchartShapePreviewKind.Ellipse,
        FlowchartShapeType.OffpageConnector => FlowchartShapePreviewKind.OffpageConnector,
        FlowchartShapeType.InternalStorage => FlowchartShapePreviewKind.InternalStorage,
        FlowchartShapeType.MagneticDisk => FlowchartShapePreviewKind.MagneticDisk,
        FlowchartShapeType.PunchedTape => FlowchartShapePreviewKind.PunchedTape,
        FlowchartShapeType.StoredData => FlowchartShapePreviewKind.StoredData,
        FlowchartShapeType.Display => FlowchartShapePreviewKind.Display,
        FlowchartShapeType.Delay => FlowchartShapePreviewKind.Delay,
        FlowchartShapeType.SummingJunction => FlowchartShapePreviewKind.SummingJunction,
        FlowchartShapeType.Preparation => FlowchartShapePreviewKind.Hexagon,
        _ => FlowchartShapePreviewKind.Rectangle
    };
}
