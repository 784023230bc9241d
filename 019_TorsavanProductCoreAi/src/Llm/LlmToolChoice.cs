namespace Torsavan.Product.Core.Ai.Llm;

/// <summary>How the model should choose (or be forced onto) a tool.</summary>
public sealed record LlmToolChoice(LlmToolChoiceMode Mode, string? ToolName = null)
{
    /// <summary>
    /// Shared default where the model decides for itself whether to call a tool; ToolName stays
    /// null.
    /// </summary>
    public static readonly LlmToolChoice Auto = new(LlmToolChoiceMode.Auto);

    /// <summary>Force the model onto the named tool (when supported).</summary>
    public static LlmToolChoice ForceTool(string toolName) => new(LlmToolChoiceMode.Tool, toolName);
}
