using System.Text.Json;

namespace Torsavan.Product.Core.Ai.Llm;

/// <summary>
/// A provider-agnostic streaming chat request: everything an implementation
/// of <see cref="ILlmStreamClient"/> needs to open a streamed turn.
/// </summary>
/// <param name="Messages">
/// Ordered conversation history, excluding the system prompt (carried
/// separately in <see cref="SystemPrompt"/>).
/// </param>
/// <param name="SystemPrompt">
/// System instructions for the turn, or null when none are needed.
/// </param>
/// <param name="Tools">Tools the model may invoke, in advertised order.</param>
/// <param name="Model">Model identifier, or null to use the implementation's default.</param>
/// <param name="MaxTokens">
/// Upper bound on generated tokens, or null to use the implementation's
/// default.
/// </param>
/// <param name="Temperature">
/// Sampling temperature, or null to use the implementation's default.
/// </param>
/// <param name="MaxStreamRestarts">
/// Cap on mid-stream restart attempts after a transient truncation.
/// </param>
/// <param name="Feature">The feature the call bills to (sent as a header), or null.</param>
/// <param name="CachePrefix">Keep the tools+system+history prefix in the 1-hour prompt cache.</param>
/// <param name="TraceTurnId">The traced turn this call is recorded against, or null.</param>
public sealed record LlmRequest(
    IReadOnlyList<LlmMessage> Messages,
    string? SystemPrompt,
    IReadOnlyList<LlmToolSpec> Tools,
    string? Model = null,
    int? MaxTokens = null,
    double? Temperature = null,
    int MaxStreamRestarts = 1,
    string? Feature = null,
    bool CachePrefix = false,
    string? TraceTurnId = null);

/// <summary>
/// One message in a conversation history, tagged with its speaker role.
/// </summary>
/// <param name="Role">Who authored this message.</param>
/// <param name="Content">Ordered content parts that make up the message.</param>
public sealed record LlmConversationMessage(LlmMessageRole Role, IReadOnlyList<LlmContentPart> Content);

/// <summary>Identifies the speaker for a conversation message.</summary>
public enum LlmMessageRole
{
    /// <summary>A message authored by the end user.</summary>
    User,
    /// <summary>A message authored by the model / assistant.</summary>
    Assistant,
}

/// <summary>
/// One element of a <see cref="LlmConversationMessage"/>'s content.
/// </summary>
public abstract record LlmContentPart;

/// <summary>Plain text content within a message.</summary>
/// <param name="Text">The text payload.</param>
public sealed record LlmTextContent(string Text) : LlmContentPart;

/// <summary>
/// A model-requested tool invocation, echoed back so a follow-up request can
/// pair a tool result with the call that produced it.
/// </summary>
/// <param name="ToolUseId">Identifier the provider assigned to this invocation.</param>
/// <param name="ToolName">Name of the tool the model asked to run.</param>
/// <param name="Input">
/// The arguments the model supplied, or null when the tool takes none.
/// </param>
public sealed record LlmToolUseRecord(string ToolUseId, string ToolName, JsonElement? Input);

/// <summary>
/// The outcome of executing a tool call, supplied back to the model.
/// </summary>
/// <param name="ToolUseId">The id of the <see cref="LlmToolUseRecord"/> this result answers.</param>
/// <param name="Content">The tool's output, as text or a structured JSON value.</param>
/// <param name="IsError">True when the tool reported a failure rather than output.</param>
public sealed record LlmToolResultContent(string ToolUseId, JsonElement Content, bool IsError);

/// <summary>
/// One tool the model may invoke during a turn.
/// </summary>
/// <remarks>
/// <see cref="McpToolSpecFactory"/> derives this from the SDK's generated tool
/// description; the schema is forwarded as generated.
/// </remarks>
/// <param name="Name">Tool name as advertised to the model.</param>
/// <param name="Description">Human-readable description of what the tool does.</param>
/// <param name="InputSchema">Draft 2020-12 JSON Schema for the tool's arguments.</param>
/// <param name="Annotations">Optional title and hints from the tool's metadata.</param>
public sealed record LlmToolSpec(
    string Name,
    string Description,
    JsonElement InputSchema,
    LlmToolAnnotations? Annotations = null);
