using System.Collections.Generic;

namespace Torsavan.Product.Core.Ai.Registries;

/// <summary>Per-dimension style catalog — see Torsavan.DeckOps.md §11.3.</summary>
public sealed record TorsavanStyleRegistries(
    StyleDimRegistry Color,
    StyleDimRegistry Line,
    StyleDimRegistry Arrowhead);

/// <summary>One style dimension's accepted values. <see cref="SemanticValues"/>
/// is non-empty when the dim is enum-shaped; <see cref="LiteralPattern"/> is
/// non-null when the dim is regex-shaped (e.g. <c>^#[0-9A-F]{6}$</c> for
/// hex colors so the LLM can emit any concrete hex).</summary>
public sealed record StyleDimRegistry(
    IReadOnlySet<string> SemanticValues,
    string? LiteralPattern = null);
