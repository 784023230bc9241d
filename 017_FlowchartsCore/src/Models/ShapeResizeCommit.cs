using System.Collections.Generic;

namespace Flowcharts.Core.Models;

/// <summary>
/// The pre-resolved result of applying a <see cref="RtOperationKind.ResizeShape"/>
/// operation to the in-memory flowchart. Built by
/// <c>FlowchartRoundTripService.BuildShapeResizeCommit</c> and applied by
/// <c>FlowchartRenderer.ApplyShapeResize</c> — so every decision the renderer
/// would have to make (which ids resolve to real shapes, what bounds to assign)
/// lives in one unit-testable place instead of being duplicated across both
/// consumers. See [FC-0051].
/// </summary>
/// <remarks>
/// A commit is meaningful only against the flowchart snapshot it was built
/// from — <c>ApplyShapeResize</c> re-resolves ids against the same flowchart the
/// commit was computed against, so the two must not drift apart.
/// </remarks>
public sealed record ShapeResizeCommit
{
    /// <summary>Whole-chart vs single-shape resize.</summary>
    public required ShapeResizeKind Kind { get; init; }

    /// <summary>Top-level shapes, in the order this flowchart's <c>Nodes</c> are projected into top-level shapes by <c>FlowchartRenderer</c> — nested child shapes must stay out of this list.</summary>
    public required IReadOnlyList<ResizedShapeInfo> PrimaryShapes { get; init; }

    /// <summary>Slide shapes whose identity is carried via <see cref="ResizedShapeInfo.Id"/> rather than position (today: typed text labels).</summary>
    public required IReadOnlyList<ResizedShapeInfo> AuxiliaryShapes { get; init; }

    /// <summary>Populated only when <see cref="Kind"/> is <see cref="ShapeResizeKind.AllShapes"/>.</summary>
    public float? UniformWidthRatio { get; init; }

    /// <summary>Same as <see cref="UniformWidthRatio"/>, for height.</summary>
    public float? UniformHeightRatio { get; init; }
}
