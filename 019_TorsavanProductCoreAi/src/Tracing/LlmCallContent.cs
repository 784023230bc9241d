using System.Collections.Generic;
using Torsavan.Product.Core.Ai.Llm;

namespace Torsavan.Product.Core.Ai.Tracing;

/// <summary>
/// The content-dependent capture for one LLM call: the newest message's blocks, the output
/// text and the tool calls.
/// </summary>
public sealed record LlmCallContent(
    IReadOnlyList<LlmContentBlock> NewestMessage,
    string OutputText,
    IReadOnlyList<LlmToolUseEvent> ToolCalls);
