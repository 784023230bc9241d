using Flowcharts.Core.Services;

namespace Flowcharts.Core.Models;

/// <summary>
/// The measurement frame the node editor's no-wrap text fit binds to: the node's bounds as
/// the host reports them (top, and height in the editor convention — positive for a
/// top-anchored editor field, negative below the bottom for a descending one), horizontal
/// text padding, the autofit width fraction, plus the autofit record the fit is measured
/// against. Host-neutral measurement inputs. <see cref="ShapeType"/> is the flowchart
/// preset of the node, when known — it selects the wrapping provider for flowcharts, and
/// is left unset for non-flowchart nodes.
/// </summary>
public sealed record NoWrapEditFrame(
    float Top,
    float Height,
    float MarginLeft,
    float MarginRight,
    float TextAreaWidthFraction,
    FlowchartShapeType? ShapeType = null,
    NoWrapFitRecord? Record = null);
