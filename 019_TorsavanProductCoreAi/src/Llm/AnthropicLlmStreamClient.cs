using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using Torsavan.Product.Core.Ai.Exceptions;
using Torsavan.Product.Core.Ai.Services;
using Microsoft.Extensions.Logging;

namespace Torsavan.Product.Core.Ai.Llm;

/// <summary>
/// The standard Claude Messages API client. The wire format here is Anthropic's, not ours: it is
/// the shape <c>torsavan-ai</c> proxies to Bedrock today, the shape Anthropic itself adopted for
/// Claude Managed Agents, and the shape every Claude integration in an MCP client is built
/// against. Because it is standard, the endpoint is deliberately NOT a property of this class.
/// </summary>
/// <remarks>
/// Why the endpoint is injected rather than inherited from the base address: the same wire client
/// is handed to two different proxies, and they differ at exactly one level — whether the path
/// ends in <c>/v1</c>. Anthropic's own Messages API is served at <c>/v1/messages</c> under a root,
/// so the common base is the bare host; Bedrock puts the version in the model path
/// (<c>{host}/model/{modelId}/invoke</c>) and so the common base is <c>{host}/v1</c>. Each
/// registered client gets its own <see cref="HttpClient"/> (see
/// <c>ModelProxyServiceCollectionExtensions.AddProxiedLlmProvider</c>); sharing one client across
/// the two modes would send exactly one of them to the wrong URL.
/// </remarks>
public sealed partial class AnthropicLlmStreamClient : ILlmStreamClient
{
    private const string MessagesPath = "v1/messages";

    public const string ProductHeaderName = "X-LLM-Product";
    public const string FeatureHeaderName = "X-LLM-Feature";

    /// <summary>
    /// Anthropic's gated "extended cache TTL" beta. Required for the 1-hour cache window — without
    /// this header it silently falls back to 5 minutes.
    /// </summary>
    private const string ExtendedCacheTtlBeta = "extended-cache-ttl-2025-04-11";

    /// <summary>
    /// The wire's media type.
    /// </summary>
    private const string ApplicationJson = "application/json";

    /// <summary>
    /// The pending request's correlation id, minted by the proxies and echoed on the response
    /// headers. Read from the headers and stamped onto the stop and error events.
    /// </summary>
    private const string RequestIdHeader = "request-id";


    private readonly HttpClient _http;
    private readonly ILogger<AnthropicLlmStreamClient> _log;

    // Read once at construction: the value never changes for a client's lifetime, and resolving
    // it per call would mean threading a provider through every hop of this client.
    private readonly string _productSlug;

    public AnthropicLlmStreamClient(HttpClient http, ILogger<AnthropicLlmStreamClient> log, string productSlug)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        _log = log ?? throw new ArgumentNullException(nameof(log));
        // Whitespace-only counts as missing, since it would trim to an empty header value.
        if (string.IsNullOrWhiteSpace(productSlug))
        {
            throw new ArgumentException(
                "A product slug is required so the call bills to the right provider key.",
                nameof(productSlug));
        }
        // Trimmed once here so every request sends the same value with no stray whitespace.
        _productSlug = productSlug.Trim();
    }

    public async IAsyncEnumerable<LlmStreamEvent> StreamAsync(
        LlmRequest request,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        _log.LogInformation(
            "[AnthropicLlm] POST {Path} (model={Model}, maxTokens={MaxTokens}, messages={MsgCount}, tools={ToolCount})",
            MessagesPath, request.Model, request.MaxTokens, request.Messages.Count, request.Tools?.Count ?? 0);

        // The path is relative so it resolves against the HttpClient's base address; a base
        // without a trailing slash would drop its last segment.
        using var message = new HttpRequestMessage(HttpMethod.Post, MessagesPath)
        {
            Content = SerializeBody(request),
        };
        // The product header is sent on every call; the feature header only when a non-blank
        // feature is given, trimmed.
        message.Headers.Add(ProductHeaderName, _productSlug);
        if (!string.IsNullOrWhiteSpace(request.Feature))
        {
            message.Headers.Add(FeatureHeaderName, request.Feature.Trim());
        }
        if (request.CachePrefix)
        {
            // The tools+system+history prefix sits resident and is re-read at the 0.10x rate for
            // the rest of the agent loop — a whole session can be hundreds of iterations.
            message.Headers.Add("anthropic-beta", ExtendedCacheTtlBeta);
        }

        // A front proxy can reject the call before any model is involved: torsavan-ai verifies the
        // API key and every per-product gate (feature flag, membership, pack, cap) before it
        // opens a stream, so those refusals arrive as ordinary HTTP status codes — 401/402/403/429
        // — with the same error body the non-streaming path sees. Surfacing them as an
        // LlmErrorEvent would let callers treat a refusal as a blank answer.
        using var response = await _http.SendAsync(
            message, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
        {
            // Read the body while the response is still alive: the refused-call JSON is the only
            // way to see *why* (which gate tripped). A transport failure while reading it just
            // yields an empty string and no detail.
            string body;
            try
            {
                // The body is read as a string once so the three helpers below can each parse it
                // without touching the network again.
                body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is HttpRequestException or IOException)
            {
                _log.LogWarning(
                    ex,
                    "[AnthropicLlm] {Uri} failed: {Status}; its error body could not be read",
                    message.RequestUri, (int)response.StatusCode);
                // An empty body makes every helper return its default, so the status alone decides
                // what follows.
                body = string.Empty;
            }

            _log.LogWarning(
                "[AnthropicLlm] {Uri} failed: {Status} type={ErrorType} message={ErrorMessage} requestId={RequestId} ({BodyChars} chars of body)",
                message.RequestUri, (int)response.StatusCode,
                TryReadErrorType(body), TryReadErrorMessage(body),
                response.Headers.TryGetValues(RequestIdHeader, out var requestIds)
                    ? requestIds.FirstOrDefault() : null, body.Length);

            // HTTP/2 carries no reason phrase; a blank one falls through to the next fallback.
            var reason = string.IsNullOrWhiteSpace(response.ReasonPhrase)
                ? null
                : response.ReasonPhrase;
            // Fallback order is gateway message, then reason phrase, then a fixed text, so the
            // exception message is never null or blank.
            var upstreamMessage = TryReadErrorMessage(body) ?? reason ?? "request failed";

            // Only the allowance refusal becomes an event; every other failure is thrown.
            if (response.StatusCode == HttpStatusCode.PaymentRequired
                && TryReadErrorType(body) == "ai_allowance_reached")
            {
                // The gateway's own message is passed through unchanged.
                yield return new LlmRefusalEvent(
                    Code: "ai_allowance_reached",
                    Message: upstreamMessage,
                    Upgradable: TryReadUpgradable(body));
                // Nothing follows the refusal event, and no stream is opened, since the body has
                // already been read as an error envelope.
                yield break;
            }

            // Any other refusal throws with the status code as its error code.
            throw new AiGatewayException(response.StatusCode, $"http-{(int)response.StatusCode}", upstreamMessage);
        }

        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);

        // The header is read before the body is consumed; FirstOrDefault yields null for an empty
        // value list, which leaves the parser's id in place.
        var upstreamRequestId = response.Headers.TryGetValues(RequestIdHeader, out var ids)
            ? ids.FirstOrDefault() : null;

        var raw = SseFrameReader.ReadDataFramesAsync(stream, cancellationToken);

        var events = AnthropicMessagesStreamParser.ParseAsync(raw, _log, cancellationToken);
        // The wrapper goes outside the parser so a transport failure raised anywhere in reading,
        // framing or parsing is caught at one point.
        events = EndOnReadFailure(events, cancellationToken);

        await foreach (var ev in events.ConfigureAwait(false))
        {
            // The parser views the BODY's id. torsavan-ai writes the same id into the headers; a
            // proxy that does not fill the body would otherwise leave the value this client was
            // built to surface empty on its own success path. The header's id is stamped onto the
            // stop and error events.
            var outgoing = upstreamRequestId is not null
                ? ev switch
                {
                    LlmStopEvent stop => stop with { RequestId = upstreamRequestId },
                    LlmErrorEvent error => error with { RequestId = upstreamRequestId },
                    _ => ev,
                }
                : ev;
            if (outgoing is LlmStopEvent stopped)
            {
                _log.LogInformation(
                    "[AnthropicLlm] stop reason={Reason} servedModel={Served} in={In} out={Out} cacheWrite={CacheWrite} cacheWrite1h={CacheWrite1h} cacheRead={CacheRead} requestId={RequestId}",
                    stopped.StopReason, stopped.ModelId ?? "(unreported)",
                    stopped.InputTokens, stopped.OutputTokens,
                    stopped.CacheCreationInputTokens, stopped.CacheCreation1hInputTokens,
                    stopped.CacheReadInputTokens, stopped.RequestId ?? "(unreported)");

                // A proxy that maps every model string onto one Bedrock profile makes the "2 small
                // calls on Haiku, 3 big calls on Sonnet" routing a no-op while looking correct at
                // the call site. Say so loudly rather than letting the bill be the first signal.
                if (stopped.ModelId is not null
                    && !string.Equals(stopped.ModelId, request.Model, StringComparison.Ordinal))
                {
                    // Compared ordinally and only when the stop event reports a model, so an
                    // unreported model never triggers this warning.
                    _log.LogWarning(
                        "[AnthropicLlm] served model {Served} differs from requested {Requested} — the proxy did not honor the model field",
                        stopped.ModelId, request.Model);
                }
            }
            yield return outgoing;
        }
    }

    private async IAsyncEnumerable<LlmStreamEvent> EndOnReadFailure(
        IAsyncEnumerable<LlmStreamEvent> events,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var enumerator = events.GetAsyncEnumerator(cancellationToken);
        try
        {
            while (true)
            {
                bool dropped = false;
                try
                {
                    // A null MoveNextAsync is left to the parser's own contract; only the move,
                    // never the yield, sits inside the try, because C# forbids yield return inside
                    // a try that has a catch clause, which is why the drop is recorded in a flag
                    // and reported after the try closes.
                    if (!await enumerator.MoveNextAsync().ConfigureAwait(false))
                    {
                        yield break;
                    }
                }
                catch (Exception ex) when (ex is HttpRequestException or IOException)
                {
                    // A reset stream is not a model decision and must not read as one: no
                    // terminal frame means no completed answer, whatever the reset swallowed
                    // looks like as text.
                    _log.LogWarning(ex, "[AnthropicLlm] the connection dropped while the answer was arriving");
                    // Only HttpRequestException and IOException are turned into an event;
                    // cancellation and parser failures still propagate to the caller unchanged.
                    dropped = true;
                }
                if (dropped)
                {
                    // A dropped stream ends with one error event and nothing after it, so a
                    // consumer never sees a stop event for an answer that did not complete.
                    yield return new LlmErrorEvent(
                        Message: "The response stream ended before the model finished.",
                        ErrorType: "incomplete_stream");
                    yield break;
                }
                yield return enumerator.Current;
            }
        }
        finally
        {
            // Disposing the inner enumerator here also runs the parser's and frame reader's own
            // cleanup, whether the loop ended normally, by a drop, or because the consumer stopped
            // early.
            await enumerator.DisposeAsync();
        }
    }

    /// <summary>
    /// Lifts a readable <c>error.message</c> out of an Anthropic error envelope for the log.
    /// Never throws: this is passive telemetry and must not disturb the failure path it decorates.
    /// </summary>
    private static string? TryReadErrorMessage(string? body)
    {
        if (string.IsNullOrWhiteSpace(body))
        {
            return null;
        }
        try
        {
            using var doc = JsonDocument.Parse(body);
            // Each step checks the JSON kind first because TryGetProperty on a non-object and
            // GetString on a non-string throw InvalidOperationException, which the catch below
            // does not cover.
            if (doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("error", out var errorEl)
                && errorEl.ValueKind == JsonValueKind.Object
                && errorEl.TryGetProperty("message", out var messageEl)
                && messageEl.ValueKind == JsonValueKind.String)
            {
                var message = messageEl.GetString();
                // A blank message returns null so the caller's fallback chain moves on to the
                // reason phrase.
                return string.IsNullOrWhiteSpace(message) ? null : message;
            }
        }
        catch (JsonException) { }
        return null;
    }

    /// <summary>
    /// Lifts the refusal's machine code out of an Anthropic error envelope, covering the two
    /// shapes this gateway produces: torsavan-ai's <c>{ "error": { "type": ... } }</c> and a
    /// top-level <c>"type"</c> other than <c>"error"</c>. Never throws.
    /// </summary>
    private static string? TryReadErrorType(string? body)
    {
        if (string.IsNullOrWhiteSpace(body))
        {
            return null;
        }
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
            {
                return null;
            }
            // The nested type wins; a top-level type is a fallback and is ignored when it equals
            // "error", which would otherwise hide the real code.
            if (doc.RootElement.TryGetProperty("error", out var errorEl)
                && errorEl.ValueKind == JsonValueKind.Object
                && errorEl.TryGetProperty("type", out var typeEl)
                && typeEl.ValueKind == JsonValueKind.String
                && !string.IsNullOrWhiteSpace(typeEl.GetString()))
            {
                return typeEl.GetString();
            }
            if (doc.RootElement.TryGetProperty("type", out var topType)
                && topType.ValueKind == JsonValueKind.String)
            {
                var value = topType.GetString();
                if (!string.IsNullOrWhiteSpace(value) && !string.Equals(value, "error", StringComparison.Ordinal))
                {
                    return value;
                }
            }
        }
        catch (JsonException) { }
        return null;
    }

    /// <summary>
    /// Reads the cap refusal's loop flag, whether the gateway nests it under <c>error</c> or
    /// writes it at the top level. Never throws.
    /// </summary>
    private static bool TryReadUpgradable(string? body)
    {
        if (string.IsNullOrWhiteSpace(body))
        {
            return false;
        }
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
            {
                return false;
            }
            // Only a JSON true counts; the string "true", a number or a missing flag all read as
            // false.
            if (doc.RootElement.TryGetProperty("upgradable", out var beside)
                && beside.ValueKind == JsonValueKind.True)
            {
                return true;
            }
            if (doc.RootElement.TryGetProperty("error", out var errorEl)
                && errorEl.ValueKind == JsonValueKind.Object
                && errorEl.TryGetProperty("upgradable", out var nested)
                && nested.ValueKind == JsonValueKind.True)
            {
                return true;
            }
        }
        catch (JsonException) { }
        return false;
    }

    /// <summary>
    /// Each block becomes a dictionary keyed with the Messages API's field names, so the JSON
    /// serializer writes them as-is.
    /// </summary>
    private static List<Dictionary<string, object?>> SerializeContentBlocks(
        IReadOnlyList<LlmContentBlock> blocks)
    {
        var result = new List<Dictionary<string, object?>>(blocks.Count);
        foreach (var block in blocks)
        {
            switch (block)
            {
                case LlmTextBlock text:
                    result.Add(new Dictionary<string, object?>
                    {
                        ["type"] = "text",
                        ["text"] = text.Text,
                    });
                    break;
                case LlmToolUseBlock toolUse:
                    result.Add(new Dictionary<string, object?>
                    {
                        ["type"] = "tool_use",
                        ["id"] = toolUse.Id,
                        ["name"] = toolUse.Name,
                        ["input"] = toolUse.Input,
                    });
                    break;
                case LlmToolResultBlock toolResult:
                    var blockDict = new Dictionary<string, object?>
                    {
                        ["type"] = "tool_result",
                        ["tool_use_id"] = toolResult.ToolUseId,
                        ["content"] = toolResult.Content,
                    };
                    // is_error is added only when set, so successful results send no such field
                    // rather than false.
                    if (toolResult.IsError)
                    {
                        blockDict["is_error"] = true;
                    }
                    result.Add(blockDict);
                    break;
                case LlmImageBlock image:
                    result.Add(new Dictionary<string, object?>
                    {
                        ["type"] = "image",
                        ["source"] = new Dictionary<string, object?>
                        {
                            ["type"] = "base64",
                            ["media_type"] = image.MediaType,
                            ["data"] = image.Base64Data,
                        },
                    });
                    break;
                default:
                    // An unknown block type fails the whole request before anything is sent,
                    // rather than silently dropping content.
                    throw new ArgumentOutOfRangeException(
                        nameof(blocks), block.GetType().Name, "Unknown LlmContentBlock type");
            }
        }
        return result;
    }
}
