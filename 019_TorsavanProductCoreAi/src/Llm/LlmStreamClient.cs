using Torsavan.Product.Core.Ai.Exceptions;

namespace Torsavan.Product.Core.Ai.Llm;

/// <summary>
/// Shared vocabulary for LLM loop failures. The writer and relay loops
/// terminate with these strings; the IDENTIFIER a caller observes must be
/// the value here.
/// </summary>
/// <remarks>
/// <see cref="LlmErrorTypes"/> is the single definition point for provider error taxonomy.
/// All provider-type reviews and dispatch decisions must consume this central vocabulary; ad-hoc
/// provider-type strings and inline switch cases are forbidden outside this module.
/// </remarks>
public static class LlmErrorTypes
{
    /// <summary>
    /// The provider's "busy" error type: a mid-stream <c>error</c> (or its HTTP
    /// precursor) whose body names this string. Treat matched strings
    /// defensively — the vendor may rename it.
    /// </summary>
    public const string Overloaded = "overloaded_error";

    /// <summary>Rate-limit error type; retained for classifier completeness.</summary>
    public const string RateLimited = "rate_limit_error";

    /// <summary>
    /// The typed <c>incomplete_stream</c> terminal.
    /// </summary>
    public const string IncompleteStream = "incomplete_stream";

    /// <summary>
    /// The max-rounds bound: a terminal the writer passes to
    /// <see cref="LlmLoopRefused"/>.
    /// </summary>
    public const string MaxRounds = "max-rounds";
}

/// <summary>
/// Vocabulary for the writer's refusal <b>taxonomy codes</b> — the <c>code</c> slot of a
/// refusal. Distinct from <see cref="LlmErrorTypes"/> (provider error-type vocabulary).
/// </summary>
public static class LlmRefusalCodes
{
    /// <summary>
    /// AI-allowance refusal: the allowance limit was reached.
    /// </summary>
    public const string AllowanceReached = "ai_allowance_reached";
}

/// <summary>
/// A provider-agnostic streaming chat client: implementations open a
/// streamed turn described by <see cref="LlmRequest"/> and surface it as an
/// ordered sequence of <see cref="LlmStreamEvent"/> values.
/// </summary>
public interface ILlmStreamClient
{
    /// <summary>
    /// Streams the events of one chat turn in order.
    /// </summary>
    /// <param name="request">The chat turn to stream.</param>
    /// <param name="cancellationToken">Cancels the turn.</param>
    IAsyncEnumerable<LlmStreamEvent> StreamAsync(
        LlmRequest request,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// Consults the controller at a turn-boundary stop. Returns a continuation
/// message, or <c>null</c> to end the turn normally.
/// </summary>
public delegate Task<string?> LlmStopReview(LlmStopEvent stop, CancellationToken cancellationToken);

/// <summary>Provider-agnostic control over tool choice.</summary>
public enum LlmToolChoiceMode
{
    /// <summary>Model decides.</summary>
    Auto,
    /// <summary>Model must use one of the advertised tools.</summary>
    Any,
    /// <summary>Model must use one named tool.</summary>
    Tool,
    /// <summary>Model must not emit tool use this turn.</summary>
    None,
}

/// <summary>
/// Resolves one server-executed tool invocation and returns the result that the
/// model consumes.
/// </summary>
public delegate Task<LlmToolResult> LlmToolResolver(LlmToolUseEvent toolUse, CancellationToken cancellationToken);
