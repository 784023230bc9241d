using System.Collections.Generic;
using Torsavan.Product.Core.Ai.Models;

namespace Torsavan.Product.Core.Ai.Mcp;

/// <summary>
/// The per-turn outcome the MCP server reports for one agent turn.
/// </summary>
public sealed record TurnOutcome(
		OutcomeStatus Status,
		IReadOnlyList<RejectedOp> RejectedOps,
		string NewLogicalHash,
		int? NewRevision,
		string CorrelationId,
		bool StaleHashConflict = false);
