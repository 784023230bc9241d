namespace Torsavan.Product.Core.Ai.Models.Document;

/// <summary>
/// Per-element style overrides, the layout override and the provenance of each overridden field,
/// keyed by <see cref="ProvenanceKeys"/>.
/// </summary>
public sealed record Overrides(
    IReadOnlyDictionary<string, NodeOverride> Nodes,
    IReadOnlyDictionary<string, EdgeOverride> Edges,
    LayoutOverride? Layout,
    IReadOnlyDictionary<string, FieldProvenance>? Provenance = null);
