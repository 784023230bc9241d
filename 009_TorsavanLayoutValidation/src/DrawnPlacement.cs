using System.Collections.Immutable;

namespace Torsavan.Layout.Validation;

/// <summary>
/// One drawn sub-column: a creating gateway's lane, its creator, its
/// position along that lane, and the pool members its rows stack.
/// </summary>
/// <param name="Lane">The shared lane.</param>
/// <param name="Creator">The creating gateway.</param>
/// <param name="Position">Index along the lane; 0 is nearest the creator.</param>
/// <param name="Members">Pool nodes on the sub-column, top to bottom.</param>
public sealed record DrawnSubColumn(
    string Lane,
    string Creator,
    long Position,
    ImmutableArray<string> Members);

/// <summary>A sink attachment: the choice it leaves, and the sink's row.</summary>
/// <param name="Sink">The shared sink.</param>
/// <param name="Choice">The choice this attachment serves.</param>
/// <param name="Row">The pool member the attachment leaves.</param>
public sealed record DrawnSinkRow(string Sink, long Choice, long Row);

/// <summary>
/// A drawn placement, in the canonical shape: one per supporting rule —
/// sub-column assignments for the left-right pass, sink attachments for
/// the top-down sinks pass.
/// </summary>
/// <param name="Rule">The placement rule.</param>
/// <param name="SubColumns">The sub-column assignments (left-right).</param>
/// <param name="SinkRows">The sink attachments (sinks pass).</param>
/// <param name="SinkArrivals">Choices rejoined below their sinks (top-down).</param>
public sealed record DrawnPlacement(
    string Rule,
    ImmutableArray<DrawnSubColumn> SubColumns,
    ImmutableArray<DrawnSinkRow> SinkRows,
    ImmutableArray<string> SinkArrivals);
