namespace Torsavan.Product.Core.Ai.Llm;

/// <summary>
/// MCP-derived behavioral metadata; <c>null</c> marks means "unknown".
/// </summary>
/// <param name="Title">Author-supplied tool title; takes precedence over McpServerToolAttribute.Title for the LLM-facing display name.</param>
public sealed record LlmToolAnnotations(
    string? Title = null,
    bool? ReadOnly = null,
    bool? Destructive = null,
    bool? Idempotent = null,
    bool? OpenWorld = null);
