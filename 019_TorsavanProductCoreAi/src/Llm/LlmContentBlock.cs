using System.Text.Json;

namespace Torsavan.Product.Core.Ai.Llm;

/// <summary>One content block of an <see cref="LlmMessage"/>, in the Messages API's block vocabulary.</summary>
public abstract record LlmContentBlock;

/// <summary>Plain text.</summary>
public sealed record LlmTextBlock(string Text) : LlmContentBlock;

/// <summary>A tool call the model made, echoed back so its result can be paired with it.</summary>
public sealed record LlmToolUseBlock(string Id, string Name, IReadOnlyDictionary<string, JsonElement> Input) : LlmContentBlock;

/// <summary>The result of a tool call, answering the <see cref="LlmToolUseBlock"/> with the same id.</summary>
public sealed record LlmToolResultBlock(string ToolUseId, string Content, bool IsError = false) : LlmContentBlock;

/// <summary>An inline base64 image.</summary>
public sealed record LlmImageBlock(string MediaType, string Base64Data) : LlmContentBlock;
