/*
 * Exposes MCP tools that turn an agent's group (swimlane) requests into change ops on the active
 * turn's builder. Each tool gets the TorsavanMcpServer from the provider, calls RequireTurn, then
 * appends one op per input in input order. Only addGroups returns data: it pairs each allocated id
 * with the op's label. Node tools in the same turn accept those ids, because their group check
 * also reads Builder.AddedGroups.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Torsavan.Product.Core.Ai.Models.ChangeOps;
using Microsoft.Extensions.DependencyInjection;
using ModelContextProtocol.Server;

namespace Torsavan.Product.Core.Ai.Mcp.Tools;

/// <summary>
/// MCP tools for group (swimlane) mutations. Parallels <see cref="NodeTools"/>
/// and <see cref="EdgeTools"/> — each mutating tool appends an op to the
/// scratch builder; bulk per turn; destructive semantics land in a
/// confirmation-panel badge.
/// </summary>
[McpServerToolType]
public static class GroupTools {

	[McpServerTool(
		Name = "addGroups",
		Title = "Add groups",
		Idempotent = false, Destructive = false, OpenWorld = false, ReadOnly = false)]
	[Description(
		"Append one or more groups (swimlanes) to Tier 1. Returns server-allocated " +
		"ids + labels.")]
	public static AddGroupsResult AddGroups(
			IServiceProvider services,
			IReadOnlyList<AddGroupInput> groups) {
		var server = services.GetRequiredService<Torsavan.Product.Core.Ai.Mcp.TorsavanMcpServer>();
		var turn = server.RequireTurn();
		var added = new List<AddedGroup>(groups.Count);
		foreach (var g in groups) {
			// The label in the result comes from the op rather than from the input, so the agent
			// sees the label the builder stored.
			var op = turn.Builder.AppendAddGroup(g.Label, g.Kind, g.ParentGroupId,
				g.Reason, g.Orient, g.HdrPos);
			added.Add(new AddedGroup(op.Id, op.Label));
		}
		return new AddGroupsResult(added);
	}

	[McpServerTool(
		Name = "updateGroups",
		Title = "Update groups",
		Idempotent = true, Destructive = false, OpenWorld = false, ReadOnly = false)]
	[Description(
		"Partial update of one or more existing groups. Omit a field to leave " +
		"it unchanged.")]
	public static void UpdateGroups(
			IServiceProvider services,
			IReadOnlyList<UpdateGroupInput> groups) {
		var server = services.GetRequiredService<Torsavan.Product.Core.Ai.Mcp.TorsavanMcpServer>();
		var turn = server.RequireTurn();
		foreach (var g in groups) {
			// Every input field is copied into the op as given. Fields the agent leaves unset
			// reach the op unchanged, and the Description promises the agent that omitted fields
			// stay as they are.
			turn.Builder.AppendUpdateGroup(new UpdateGroupOp(
				g.Id, g.Label, g.Kind, g.ParentGroupId, g.Reason, g.Orient, g.HdrPos));
		}
	}

	/// <summary>
	/// Destructive lets the client flag this call for confirmation. Each RemoveOp carries only the
	/// id and reason.
	/// </summary>
	[McpServerTool(
		Name = "removeGroups",
		Title = "Remove groups",
		Idempotent = true, Destructive = true, OpenWorld = false, ReadOnly = false)]
	[Description(
		"Remove the named groups. Member nodes' groupId clears (they do NOT " +
		"cascade-remove).")]
	public static void RemoveGroups(
			IServiceProvider services,
			IReadOnlyList<RemoveEntityInput> groups) {
		var server = services.GetRequiredService<Torsavan.Product.Core.Ai.Mcp.TorsavanMcpServer>();
		var turn = server.RequireTurn();
		foreach (var g in groups) {
			turn.Builder.AppendRemoveGroup(new RemoveOp(g.Id, g.Reason));
		}
	}
}
