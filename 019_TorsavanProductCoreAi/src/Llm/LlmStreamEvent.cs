namespace Torsavan.Product.Core.Ai.Llm;

/// <summary>
/// Base of the closed set of streamed-reply events; consumers dispatch on the concrete record type,
/// so adding a subtype means every switch over events needs a new arm.
/// </summary>
public abstract record LlmStreamEvent;

/// <summary>
/// Carries one text fragment of the reply; fragments are concatenated in arrival order.
/// </summary>
public sealed record LlmTextEvent(string Text) : LlmStreamEvent;

/// <summary>
/// Empty event anchoring the SSE liveness frame; consumers do not act on it.
/// </summary>
public sealed record LlmHeartbeatEvent() : LlmStreamEvent;

/// <summary>
/// Id pairs this call with its later tool result; Arguments holds raw JSON values per parameter
/// name, left unparsed for the tool to bind.
/// </summary>
public sealed record LlmToolUseEvent(
    string Id,
    string Name,
    IReadOnlyDictionary<string, System.Text.Json.JsonElement> Arguments) : LlmStreamEvent;

/// <summary>
/// Terminal event; provider-specific token accounting fields are nullable so
/// every backend can populate only the ones it knows about.
/// </summary>
public sealed record LlmStopEvent(
    string StopReason,
    string? ModelId = null,
    int? InputTokens = null,
    int? OutputTokens = null,
    int? CacheCreationInputTokens = null,
    int? CacheReadInputTokens = null,
    int? CacheCreation1hInputTokens = null,
    string? RequestId = null) : LlmStreamEvent;

/// <summary>
/// Message is required while ErrorType and RequestId stay null when the backend does not report
/// them.
/// </summary>
public sealed record LlmErrorEvent(
    string Message,
    string? ErrorType = null,
    string? RequestId = null) : LlmStreamEvent;

/// <summary>
/// Provider safety-policy decline surfaced as a distinct event because
/// <see cref="Upgradable"/> refusals (Anthropic's cyber_use_case_upgrade spec)
/// can be cleared by Trusted Access Portal or session tier upgrade rather than
/// by rewording the request.
/// </summary>
public sealed record LlmRefusalEvent(
    string Code,
    string Message,
    bool Upgradable = false) : LlmStreamEvent;
