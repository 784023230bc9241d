namespace Torsavan.Product.Core.Ai.Llm;

/// <summary>
/// The writer's behaviors; each resolves to a system prompt and tools through
/// <see cref="IAiBehaviorCatalog"/>.
/// </summary>
public enum AiBehavior
{
    /// <summary>Compose a new slide from scratch.</summary>
    Generate,
    /// <summary>Rewrite an existing slide.</summary>
    Refine,
    /// <summary>Clarify a request about an existing slide.</summary>
    Clarify,
}

/// <summary>Resolves the system prompt and advertised tools for an <see cref="AiBehavior"/>.</summary>
public interface IAiBehaviorCatalog
{
    /// <summary>System prompt for the behavior.</summary>
    string SystemPrompt(AiBehavior behavior);

    /// <summary>Tools advertised to the model for the behavior.</summary>
    IReadOnlyList<LlmToolSpec> Tools(AiBehavior behavior);

    /// <summary>
    /// Retry hook: given the user prompt, return a stricter variant for a retry, or the
    /// prompt unchanged.
    /// </summary>
    string ApplyStrictRetry(string userPrompt);
}
