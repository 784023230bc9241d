using System.Text;
using System.Text.Json;

namespace Torsavan.Product.Core.Ai.Llm;

public sealed partial class AnthropicLlmStreamClient
{
    /// <summary>Output budget used when the request names none; the Messages API requires one.</summary>
    private const int DefaultMaxTokens = 4096;

    /// <summary>
    /// Writes the Messages API body for a streamed call: model, max_tokens, system, messages
    /// (blocks by <see cref="SerializeContentBlocks"/>), tools and temperature. With
    /// <see cref="LlmRequest.CachePrefix"/> the last block of the history carries a 1-hour
    /// <c>cache_control</c> marker, so tools, system and history are cached as one prefix.
    /// </summary>
    private static HttpContent SerializeBody(LlmRequest request)
    {
        var messages = new List<Dictionary<string, object?>>(request.Messages.Count);
        foreach (var message in request.Messages)
        {
            messages.Add(new Dictionary<string, object?>
            {
                ["role"] = message.Role,
                ["content"] = SerializeContentBlocks(message.Content),
            });
        }
        if (request.CachePrefix && messages.Count > 0
            && messages[^1]["content"] is List<Dictionary<string, object?>> { Count: > 0 } lastBlocks)
        {
            lastBlocks[^1]["cache_control"] = new Dictionary<string, object?> { ["type"] = "ephemeral", ["ttl"] = "1h" };
        }

        var body = new Dictionary<string, object?>
        {
            ["max_tokens"] = request.MaxTokens ?? DefaultMaxTokens,
            ["stream"] = true,
            ["messages"] = messages,
        };
        if (request.Model is not null) body["model"] = request.Model;
        if (!string.IsNullOrEmpty(request.SystemPrompt)) body["system"] = request.SystemPrompt;
        if (request.Temperature is not null) body["temperature"] = request.Temperature;
        if (request.Tools is { Count: > 0 })
        {
            body["tools"] = request.Tools.Select(t => new Dictionary<string, object?>
            {
                ["name"] = t.Name,
                ["description"] = t.Description,
                ["input_schema"] = t.InputSchema,
            }).ToList();
        }

        return new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, ApplicationJson);
    }
}
