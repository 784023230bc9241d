using System.Text.Json;
using Torsavan.Product.Core.Ai.Models.ChangeOps;

namespace Torsavan.Product.Core.Ai.Models;

public sealed record TorsavanAiTransaction(
    string Intent,
    bool? DryRun = null,
    LogicalChanges? LogicalChanges = null,
    PresentationChanges? PresentationChanges = null
);

/// <summary>
/// Only the first nine members are required. Approval, client, correlation and conversation
/// references and the intent default to null when absent.
/// </summary>
public sealed record TorsavanChangeEvent(
    int SchemaVersion,
    string DocumentId,
    int Revision,
    DateTimeOffset OccurredAt,
    string ProductId,
    ClientProvenance Client,
    EventActor Actor,
    EventChanges Changes,
    EventOutcome Outcome,
    string? ApprovalId = null,
    DateTimeOffset? AppliedAt = null,
    string? ClientId = null,
    string? CorrelationId = null,
    string? ConversationId = null,
    string? Intent = null
);

/// <summary>
/// Tier is a bare int, and nothing here limits its range. Payload maps names to raw JsonElement
/// values, so each one needs its own validation by whoever reads it.
/// </summary>
public sealed record EventChanges(int Tier, IReadOnlyDictionary<string, JsonElement> Payload);

public sealed record EventOutcome(OutcomeStatus Status, IReadOnlyList<RejectedOp>? Rejected = null);

public sealed record HealthResponse(bool Ok, string Llm, string Db);
