/*
 * Immutable result records for AI operations. They cover extracting a graph from an image with
 * token counts and attempt details, yes-or-no entitlement and allowance answers, and a stop chunk
 * summarizing a turn's transaction outcome, layout state, rejected operations and usage. The
 * records hold data only: required members must be set in every object initializer, while optional
 * ones default to null, false or an empty list.
 */
using Torsavan.Product.Core.Ai.Models;

namespace Flowcharts.Core.Bridge;

public sealed record AiExtractFromImageResult
{
    public required string ExtractionId { get; init; }
    public required string ImageHash { get; init; }
    public required AiExtractedGraph Graph { get; init; }
    public required int TokensIn { get; init; }
    public required int TokensOut { get; init; }
    public required bool Cached { get; init; }
    public required int AttemptCount { get; init; }
    /// <summary>
    /// These three are optional and stay null when an initializer omits them.
    /// </summary>
    public string? ErrorType { get; init; }
    public int? HttpStatus { get; init; }
    public string? RefusalCode { get; init; }
}

public sealed record AiImageToFlowchartEntitlementResult
{
    public required bool Entitled { get; init; }
}

public sealed record AiAllowanceCheckResult
{
    public required bool Allowed { get; init; }
}

public sealed record AiTurnStopChunk
{
    /// <summary>
    /// Defaults to "stop", but being init-only, an initializer may still replace it.
    /// </summary>
    public string Kind { get; init; } = "stop";
    public required string TransactionId { get; init; }
    public required OutcomeStatus TransactionOutcome { get; init; }
    public bool StaleConflict { get; init; }
    public bool BlockedBySlideContent { get; init; }
    public bool LayoutNotApplied { get; init; }
    public bool LayoutPartlyRestored { get; init; }
    public string? LayoutRefusal { get; init; }
    public string? LayoutRefusalReason { get; init; }
    public bool SwimlanesWithheld { get; init; }
    public required string LayoutEngine { get; init; }
    /// <summary>
    /// Starts as an empty list rather than null, so readers can enumerate it without a null check.
    /// </summary>
    public IReadOnlyList<RejectedOp> RejectedOps { get; init; } = [];
    /// <summary>
    /// Nullable, so an unset hash or revision reads as null rather than an empty string or zero.
    /// </summary>
    public string? NewLogicalHash { get; init; }
    public int? NewRevision { get; init; }
    public int? InputTokens { get; init; }
    public int? OutputTokens { get; init; }
    public int? CacheCreationInputTokens { get; init; }
    public int? CacheReadInputTokens { get; init; }
    public double? CostUsd { get; init; }
    public required long LatencyMs { get; init; }
    public string? PromptVersion { get; init; }
    public string? ResponseText { get; init; }
    public string? StopReason { get; init; }
    public string? RefusalCode { get; init; }
    public string? RefusalMessage { get; init; }
}
