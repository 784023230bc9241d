/*
 * Groups a drawing's nodes, keyed by NodeId, with its routes, labels, lanes and font records.
 */
using System.Collections.Generic;
using Torsavan.Layout.Model.Identity;

namespace Torsavan.Layout.Scoring;

/// <summary>
/// Record equality compares collection references, not their contents.
/// </summary>
internal sealed record PlanDrawing(
	IReadOnlyDictionary<NodeId, PlanNode> Nodes,
	IReadOnlyList<PlanRoute> Routes,
	IReadOnlyList<PlanLabel> Labels,
	IReadOnlyList<PlanLane> Lanes,
	IReadOnlyList<FontRecord> Fonts);
