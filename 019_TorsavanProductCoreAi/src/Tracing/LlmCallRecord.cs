namespace Torsavan.Product.Core.Ai.Tracing;

/// <summary>
/// One LLM call as observed by a host product, after the wire response (or the throw) has been
/// received. The record is transport-neutral: no Opik fields, no relay types.
/// </summary>
/// <param name="StartedAt">When the request was sent.</param>
/// <param name="EndedAt">
/// When the response was fully read — or, for a failed call, when the failure was observed.
/// </param>
/// <param name="RequestedModel">The model named on the request as sent.</param>
/// <param name="Status">
/// Whether the call produced a response that could be accounted for (including a <c>max_tokens</c>
/// truncation) or not.
/// </param>
/// <param name="ServedModel">
/// The model that actually produced the output, from the response body's <c>model</c> field — may
/// differ from <paramref name="RequestedModel"/> (alias resolution). Absent when <paramref name="Status"/>
/// is <see cref="LlmCallStatus.Error"/>.
/// </param>
/// <param name="StopReason">
/// The response's <c>stop_reason</c> (<c>end_turn</c>, <c>tool_use</c>, <c>max_tokens</c>, …).
/// </param>
/// <param name="ErrorType">How the call failed.</param>
/// <param name="RequestId">The provider's request id (the <c>Request-Id</c> response header).</param>
/// <param name="InputTokens">Fresh input tokens billed. <c>0</c> is a real value ("nothing new hit"), not a missing-field sentinel.</param>
/// <param name="OutputTokens">Output tokens billed.</param>
/// <param name="CacheCreationInputTokens">Input tokens written to the default 5-minute cache tier; null when omitted — record as omitted, never as 0.</param>
/// <param name="CacheCreation1hInputTokens">
/// Input tokens written to the opt-in 1-hour cache tier; null when omitted. A call that never
/// opts in has no reason to expect this to be non-null.
/// </param>
/// <param name="CacheReadInputTokens">Input tokens served from the prompt cache; null when omitted.</param>
/// <param name="Shape">The request's shape stamps (model, effort, thinking mode, max tokens, action name).</param>
/// <param name="Content">
/// The call's input/output text, when content capture was requested. Null when content capture
/// wasn't requested.
/// </param>
/// <param name="SpanId">
/// The W3C <c>span-id</c> of this call's own client span. <c>Null</c> when there is no span id
/// to propagate (no exporter configured, or the span wasn't sampled).
/// </param>
public sealed record LlmCallRecord(
    DateTimeOffset StartedAt,
    DateTimeOffset EndedAt,
    string RequestedModel,
    LlmCallStatus Status,
    string? ServedModel = null,
    string? StopReason = null,
    string? ErrorType = null,
    string? RequestId = null,
    int? InputTokens = null,
    int? OutputTokens = null,
    int? CacheCreationInputTokens = null,
    int? CacheCreation1hInputTokens = null,
    int? CacheReadInputTokens = null,
    LlmCallShape? Shape = null,
    LlmCallContent? Content = null,
    string? SpanId = null
);
