/*
 * Exposes three MCP tools that turn an agent's edge requests into change ops for the current turn.
 * Each tool gets the TorsavanMcpServer from the injected provider and its active turn via
 * RequireTurn. It then appends one op per input to that turn's Builder, in input order, so a batch
 * of N inputs yields N ops and an empty list appends nothing. Only addEdges returns data: the ids
 * the builder allocates, which later calls in the turn use to refer to the new edges.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Torsavan.Product.Core.Ai.Models.ChangeOps;
using Microsoft.Extensions.DependencyInjection;
using ModelContextProtocol.Server;

namespace Torsavan.Product.Core.Ai.Mcp.Tools;

/// <summary>
/// MCP tools for edge mutations. Parallels <see cref="NodeTools"/> — each
/// mutating tool appends an op to the scratch builder; bulk per turn;
/// destructive semantics land in a confirmation-panel badge.
/// </summary>
[McpServerToolType]
public static class EdgeTools {

	/// <summary>
	/// The flags are hints for the MCP client. Adding is not idempotent because each call appends
	/// fresh ops with fresh ids, so repeating it creates duplicate edges.
	/// </summary>
	[McpServerTool(
		Name = "addEdges",
		Title = "Add edges",
		Idempotent = false, Destructive = false, OpenWorld = false, ReadOnly = false)]
	[Description(
		"Append one or more edges to Tier 1. Returns server-allocated ids — " +
		"use those in subsequent calls.")]
	public static AddEdgesResult AddEdges(
			IServiceProvider services,
			IReadOnlyList<AddEdgeInput> edges) {
		var server = services.GetRequiredService<Torsavan.Product.Core.Ai.Mcp.TorsavanMcpServer>();
		var turn = server.RequireTurn();
		// The list is sized to the input count. The result holds one AddedEdge per input in the
		// same order, so the caller can match each returned id to its request by position.
		var added = new List<AddedEdge>(edges.Count);
		foreach (var e in edges) {
			var op = turn.Builder.AppendAddEdge(e.From, e.To, e.Label,
					e.FromAnchor, e.ToAnchor, e.Reason);
			added.Add(new AddedEdge(op.Id));
		}
		return new AddEdgesResult(added);
	}

	[McpServerTool(
		Name = "updateEdges",
		Title = "Update edges",
		Idempotent = true, Destructive = false, OpenWorld = false, ReadOnly = false)]
	[Description(
		"Rewire or relabel existing edges. Omit a field to leave it unchanged.")]
	public static void UpdateEdges(
			IServiceProvider services,
			IReadOnlyList<UpdateEdgeInput> edges) {
		var server = services.GetRequiredService<Torsavan.Product.Core.Ai.Mcp.TorsavanMcpServer>();
		var turn = server.RequireTurn();
		foreach (var e in edges) {
			turn.Builder.AppendUpdateEdge(new UpdateEdgeOp(
					e.Id, e.From, e.To, e.Label, e.FromAnchor, e.ToAnchor, e.Reason));
		}
	}

	[McpServerTool(
		Name = "removeEdges",
		Title = "Remove edges",
		Idempotent = true, Destructive = true, OpenWorld = false, ReadOnly = false)]
	[Description(
		"Remove the named edges; orphan edge overrides are garbage-collected " +
		"automatically.")]
	public static void RemoveEdges(
			IServiceProvider services,
			IReadOnlyList<RemoveEntityInput> edges) {
		var server = services.GetRequiredService<Torsavan.Product.Core.Ai.Mcp.TorsavanMcpServer>();
		var turn = server.RequireTurn();
		foreach (var e in edges) {
			// Only the id and reason travel in the op. Dependent cleanup is left to whatever
			// applies the op later.
			turn.Builder.AppendRemoveEdge(new RemoveOp(e.Id, e.Reason));
		}
	}
}
