using Torsavan.Layout.Model.Frames;
using System;
using System.Collections.Generic;

namespace Torsavan.Layout.Candidate;

/// <summary>
/// One flowchart request on the wire of its consumer: direction, nodes, lanes, edges.
/// Specs, not domain tokens (Doc 33 §4.1).
///
/// `Upstream` is the derived out-degree(s) the JSON wire never carried: present and
/// counting the request's own edges (the shared in-process scoping answers from the live
/// chart) → that one chart; present for OTHER charts too (the ambient multi-chart host,
/// counted ONLY over this envelope's edges) → each named chart its own count;
/// absent → admission classifies structurally, degrade-closed.
/// </summary>
public sealed record RequestInput(
	FlowDirection Direction,
	IReadOnlyList<NodeSpec> Nodes,
	IReadOnlyList<LaneSpec> Lanes,
	IReadOnlyList<EdgeSpec> Edges)
{
	/// <summary>
	/// A delegate so the out-degree map is produced only when asked; a null delegate, or one
	/// returning null, means no upstream counts, and admission then classifies structurally.
	/// </summary>
	internal Func<IReadOnlyDictionary<string, int>?>? Upstream { get; init; }
}
