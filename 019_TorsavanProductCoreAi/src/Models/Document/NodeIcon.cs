namespace Torsavan.Product.Core.Ai.Models.Document;

/// <summary>An icon shown on a node, by its kebab-case icon name.</summary>
public sealed record NodeIcon(string Name);
