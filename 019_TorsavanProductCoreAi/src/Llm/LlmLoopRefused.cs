namespace Torsavan.Product.Core.Ai.Llm;

/// <summary>
/// A terminal AI failure for one mutation turn: the private client loop raised this instead
/// of completing, and <see cref="ILlmStreamClient"/> surfaces it the same way — a terminal,
/// non-throwing event. Code/Message carry the exact, already-user-presentable copy the
/// writer produced. The four usage values are the usage the loop had accumulated before
/// this terminal.
/// </summary>
/// <param name="Upgradable">
/// True when this refusal is the AI-allowance ceiling and upgrading the workspace would
/// lift it (taxonomy <c>ai_allowance_reached</c>). False (the default) for every other
/// terminal.
/// </param>
public sealed record LlmLoopRefused(
    string Code, string Message, int? InputTokens = null, int? OutputTokens = null,
    int? CacheCreationInputTokens = null, int? CacheReadInputTokens = null,
    bool Upgradable = false) : LlmLoopEvent;
