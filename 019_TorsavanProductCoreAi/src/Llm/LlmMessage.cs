namespace Torsavan.Product.Core.Ai.Llm;

/// <summary>One conversation message: its role (<c>"user"</c> or <c>"assistant"</c>) and ordered blocks.</summary>
public sealed record LlmMessage(string Role, IReadOnlyList<LlmContentBlock> Content)
{
    /// <summary>A message holding one text block.</summary>
    public static LlmMessage Text(string role, string text) => new(role, [new LlmTextBlock(text)]);
}
