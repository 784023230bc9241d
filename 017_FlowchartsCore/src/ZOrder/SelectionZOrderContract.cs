using System.Collections.Generic;

namespace Flowcharts.Core.ZOrder;

/// <summary>
/// One member of a selection with the Z position it held when captured.
/// </summary>
public readonly record struct ZSelectionEntry(string Name, int Position);

/// <summary>
/// One shape of the selection with its shape id and Z position.
/// </summary>
public readonly record struct ZSelectedShape(string Name, int Id, int Position);

/// <summary>
/// Captured selection state for post-selection z-order enforcement: the shape count, the
/// self-reorder stamp at capture time and the selected shapes.
/// </summary>
public sealed record SelectionZOrderSnapshot(int ShapeCount, int SelfReorderStamp, IReadOnlyList<ZSelectedShape> Shapes);
