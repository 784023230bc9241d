using System.Collections.Generic;

namespace Torsavan.Product.Core.Ai.Tracing;

/// <summary>
/// The shape of one LLM call: message count, newest message role and sizes, tools offered,
/// output length and tool call names — never message text.
/// </summary>
public sealed record LlmCallShape(
    int Messages,
    string? NewestRole,
    int NewestTextChars,
    int NewestToolResults,
    int NewestImages,
    int ToolsOffered,
    int OutputTextChars,
    IReadOnlyList<string> ToolCalls);
