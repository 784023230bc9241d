/*
 * Immutable records that report a transaction's outcome status and, optionally, each rejected
 * operation with its reason.
 */
using System.Collections.Generic;

namespace Torsavan.Product.Core.Ai.Models;

public sealed record RejectedOp(string OpId, string Reason, string? Subject = null);

public sealed record TransactionOutcome(OutcomeStatus Status, IReadOnlyList<RejectedOp>? RejectedOps = null);
