using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using Torsavan.Product.Core.Ai.Models;
using Torsavan.Product.Core.Ai.Models.ChangeOps;
using ModelContextProtocol.Server;
using Torsavan.Product.Core.Ai.Registries;

namespace Torsavan.Product.Core.Ai.Mcp.Tools;

/// <summary>
/// MCP tools for node mutations. Each appends an op to the turn's scratch
/// builder. Bulk per turn is the contract; destructive semantics land in
/// the client's confirmation-panel badge.
/// </summary>
[McpServerToolType]
public static class NodeTools {

	/// <summary>The grounding half of an unknown-group error: how to proceed
	/// once the named group is known to be absent.</summary>
	private const string OmitOnAdd =
		"omit groupId to place the node outside every group";
	/// <summary>
	/// Update advice differs from add: an omitted groupId on update keeps the current group rather
	/// than ungrouping.
	/// </summary>
	private const string OmitOnUpdate =
		"omit groupId to leave the node's group unchanged";

	[McpServerTool(
		Name = "addNodes",
		Title = "Add nodes",
		Idempotent = false, Destructive = false, OpenWorld = false, ReadOnly = false)]
	[Description(
		"Append one or more nodes to Tier 1. Returns server-allocated ids " +
		"alongside labels — use those ids in subsequent calls within this turn " +
		"(addEdges, updateNodes, setStyle, setLayout constraints).")]
	public static AddNodesResult AddNodes(
			IServiceProvider services,
			IReadOnlyList<AddNodeInput> nodes) {
		var turn = services.GetRequiredService<Torsavan.Product.Core.Ai.Mcp.TorsavanMcpServer>().RequireTurn();
		// Kinds are checked before any op is appended, so an unknown kind rejects the whole batch
		// with nothing applied.
		RequireKnownKinds(services, nodes.Select(n => n.Kind));
		// The invalid input plus the set it draws from, so the agent can
		// self-correct in one retry (mutations reject as a whole batch).
		RequireKnownGroups(turn,
			nodes.Select(n => (Subject: "'" + n.Label + "'", n.GroupId)),
			OmitOnAdd);
		// Appending starts only after both checks pass; a throw from either leaves the builder
		// untouched by this call.
		var added = new List<AddedNode>(nodes.Count);
		foreach (var n in nodes) {
			var op = turn.Builder.AppendAddNode(n.Kind, n.Label, n.GroupId, n.Reason, n.IconName);
			added.Add(new AddedNode(op.Id, op.Label));
		}
		return new AddNodesResult(added);
	}

	[McpServerTool(
		Name = "updateNodes",
		Title = "Update nodes",
		Idempotent = true, Destructive = false, OpenWorld = false, ReadOnly = false)]
	[Description(
		"Partial update of one or more existing nodes. Omit a field to leave it " +
		"unchanged.")]
	public static void UpdateNodes(
			IServiceProvider services,
			IReadOnlyList<UpdateNodeInput> nodes) {
		var turn = services.GetRequiredService<Torsavan.Product.Core.Ai.Mcp.TorsavanMcpServer>().RequireTurn();
		// A null kind means the field is omitted and passes the check.
		RequireKnownKinds(services, nodes.Select(n => n.Kind));
		// The subject uses the node's label when found, so the error names nodes the agent can
		// recognise.
		RequireKnownGroups(turn,
			nodes.Select(n => (Subject: NodeNamed(turn, n.Id), n.GroupId)),
			OmitOnUpdate);
		foreach (var n in nodes) {
			turn.Builder.AppendUpdateNode(new UpdateNodeOp(
					n.Id, n.Label, n.Kind, n.GroupId, n.Reason));
		}
	}

	[McpServerTool(
		Name = "removeNodes",
		Title = "Remove nodes",
		Idempotent = true, Destructive = true, OpenWorld = false, ReadOnly = false)]
	[Description(
		"Cascade-removes dependent edges and orphan override entries " +
		"automatically. Pass the full list of ids to clear in one call (e.g. for " +
		"\"clear the diagram\" prompts).")]
	public static void RemoveNodes(
			IServiceProvider services,
			IReadOnlyList<RemoveEntityInput> nodes) {
		var server = services.GetRequiredService<Torsavan.Product.Core.Ai.Mcp.TorsavanMcpServer>();
		var turn = server.RequireTurn();
		foreach (var n in nodes) {
			turn.Builder.AppendRemoveNode(new RemoveOp(n.Id, n.Reason));
		}
	}

	/// <summary>
	/// Reject a batch naming a node kind the diagram dialect does not
	/// define, with the valid names in the error, so a client corrects in
	/// one retry.
	/// </summary>
	private static void RequireKnownKinds(IServiceProvider services, IEnumerable<string> kinds) {
		// Kind names compare with the registry's own comparer, and the error lists them in ordinal
		// order so the list is stable.
		var known = services.GetRequiredService<TorsavanKindRegistry>().NodeKinds;
		foreach (var kind in kinds) {
			// Only the first unknown kind is reported, unlike groups, where every bad reference is
			// listed.
			if (kind is not null && !known.Contains(kind)) {
				throw new System.ArgumentException(
					$"Unknown node kind '{kind}'. Valid kinds: " +
					string.Join(", ", known.OrderBy(k => k, System.StringComparer.Ordinal)) +
					".");
			}
		}
	}

	/// <summary>
	/// Reject a batch naming a group the diagram does not hold, with the
	/// valid ids and the way out in the error, so the agent stops guessing.
	/// </summary>
	private static void RequireKnownGroups(
			TurnContext turn,
			IEnumerable<(string Subject, string? GroupId)> references,
			string omitAdvice) {
		// Groups this turn removes are gone for the batch's references.
		HashSet<string> removed = turn.Builder.RemovedGroupIds.ToHashSet(StringComparer.Ordinal);
		// Known groups are the merge base plus this turn's additions, minus any this turn removed;
		// a group added and then removed in the same turn counts as unknown.
		var known = turn.MergeBase.Logical.Groups
				.Select(g => (g.Id, g.Label, g.Kind))
				.Concat(turn.Builder.AddedGroups.Select(g => (g.Id, g.Label, g.Kind)))
				.Where(g => !removed.Contains(g.Id))
				.ToList();
		// Ids compare ordinally, so ids differing only in case are different groups.
		HashSet<string> knownIds = known.Select(g => g.Id).ToHashSet(StringComparer.Ordinal);
		// Collect every offending reference rather than the first: one
		// retry corrects the whole subject set.
		var offending = references
				.Where(r => !string.IsNullOrEmpty(r.GroupId) && !knownIds.Contains(r.GroupId!))
				.Select(r => $"node {r.Subject} names group '{r.GroupId}', " +
					(removed.Contains(r.GroupId!) ? "which this turn removed" : "which the diagram does not hold"))
				.ToList();
		// Null or empty groupId counts as omitted and is never an error.
		if (offending.Count == 0) {
			return;
		}
		// With no groups at all, the error steers the agent to omit the id or add a group first
		// instead of listing ids.
		string valid = known.Count == 0
			? $"The diagram has no groups: {omitAdvice}, or add the group with " +
			  "addGroups first and use the id it returns."
			: "Valid group ids: " +
			  string.Join(", ", known.Select(g => $"{g.Id} ('{g.Label}', {g.Kind})")) +
			  ". Use one of these or an id an addGroups call returned in this " +
			  $"turn, or {omitAdvice}.";
		// The message says nothing was applied, which holds because this runs before any append.
		throw new System.ArgumentException(
			"Unknown group id: " + string.Join("; ", offending) +
			". Nothing in this call was applied. " + valid);
	}

	/// <summary>An update's subject phrase: the node's label from the diagram
	/// or this batch when known, with the id beside it.</summary>
	private static string NodeNamed(TurnContext turn, string id) {
		// The diagram's label wins over one added this turn; if neither has the id, only the id is
		// shown, for example 'n7' rather than 'n7' ('Start').
		string? label = turn.MergeBase.Logical.Nodes
				.FirstOrDefault(n => string.Equals(n.Id, id, System.StringComparison.Ordinal))?.Label
			?? turn.Builder.AddedNodes
				.FirstOrDefault(n => string.Equals(n.Id, id, System.StringComparison.Ordinal))?.Label;
		return label is null ? $"'{id}'" : $"'{id}' ('{label}')";
	}
}
