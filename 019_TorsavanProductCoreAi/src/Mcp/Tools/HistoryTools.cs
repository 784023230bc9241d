/*
 * Gives an agent undo and redo as MCP tools over the same IUndoRedoHost the editor uses. Both
 * tools get the server and the host, require an active turn, and hand the host call to
 * RunOwnHistoryStepAsync as a deferred lambda, so the server decides when the step runs. A null
 * transaction id means there was nothing to step: the tool returns a failure code and emits no
 * event. Otherwise it announces the step for the turn's slide and correlation id and returns the
 * id.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Torsavan.Product.Core.Ai.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using ModelContextProtocol.Server;

namespace Torsavan.Product.Core.Ai.Mcp.Tools;

/// <summary>
/// The undo/redo MCP tools. Each drives the same core routine the editor's
/// undo/redo shortcuts do (<see cref="IUndoRedoHost"/>), so an agent can
/// verify a change via the inverse op without knowing the tx ids.
///
/// The step runs through <see cref="TorsavanMcpServer.RunOwnHistoryStepAsync"/>
/// and a successful step is announced as an undo/redo event.
/// </summary>
[McpServerToolType]
public static class HistoryTools {

	/// <summary>
	/// Not idempotent: each call pops a further transaction, so two calls undo two changes.
	/// </summary>
	[McpServerTool(
		Name = "undo",
		Title = "Undo last change",
		Idempotent = false, Destructive = true, OpenWorld = false, ReadOnly = false)]
	[Description(
		"Pop the latest committed transaction off the undo stack and apply its " +
		"inverse. Routes to the same undo path the UI's Ctrl+Z drives. Returns " +
		"the inverted transaction id on success; rejects with nothing-to-undo " +
		"when the stack is empty.")]
	public static async Task<UndoRedoResult> Undo(
			IServiceProvider services,
			CancellationToken cancellationToken) {
		var server = services.GetRequiredService<Torsavan.Product.Core.Ai.Mcp.TorsavanMcpServer>();
		var host = services.GetRequiredService<IUndoRedoHost>();
		var turn = server.RequireTurn();
		// The lambda captures turn.SlideId, so the step acts on the current turn's slide. The same
		// token goes to both the host call and the wrapper.
		var txId = await server.RunOwnHistoryStepAsync(
			turn, () => host.TryUndoAsync(turn.SlideId, cancellationToken), cancellationToken)
			.ConfigureAwait(false);
		// This path emits no event, so listeners only hear about steps that changed something.
		if (txId is null) {
			return new UndoRedoResult(false, null, "nothing-to-undo");
		}
		await server.EmitUndoRedoEventAsync(turn.SlideId, turn.CorrelationId, "undo",
			txId, cancellationToken).ConfigureAwait(false);
		return new UndoRedoResult(true, txId, null);
	}

	[McpServerTool(
		Name = "redo",
		Title = "Redo last undone change",
		Idempotent = false, Destructive = true, OpenWorld = false, ReadOnly = false)]
	[Description(
		"Re-apply the most recently undone transaction. Routes to the same " +
		"redo path the UI's Ctrl+Y drives. Rejects with nothing-to-redo when " +
		"the stack is empty.")]
	public static async Task<UndoRedoResult> Redo(
			IServiceProvider services,
			CancellationToken cancellationToken) {
		var server = services.GetRequiredService<Torsavan.Product.Core.Ai.Mcp.TorsavanMcpServer>();
		var host = services.GetRequiredService<IUndoRedoHost>();
		var turn = server.RequireTurn();
		var txId = await server.RunOwnHistoryStepAsync(
			turn, () => host.TryRedoAsync(turn.SlideId, cancellationToken), cancellationToken)
			.ConfigureAwait(false);
		if (txId is null) {
			return new UndoRedoResult(false, null, "nothing-to-redo");
		}
		// The "redo" kind string here, versus "undo" above, is what tells the two announcements
		// apart.
		await server.EmitUndoRedoEventAsync(turn.SlideId, turn.CorrelationId, "redo",
			txId, cancellationToken).ConfigureAwait(false);
		return new UndoRedoResult(true, txId, null);
	}
}
