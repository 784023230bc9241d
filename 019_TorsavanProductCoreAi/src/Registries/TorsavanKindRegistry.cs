using System.Collections.Generic;

namespace Torsavan.Product.Core.Ai.Registries;

/// <summary>Value kinds LlmCanvasDescriptor enumerates — see Torsavan.DeckOps.md §11.1.</summary>
public sealed record TorsavanKindRegistry(
    IReadOnlySet<string> NodeKinds,
    IReadOnlySet<string> GroupKinds,
    IReadOnlySet<string> LayoutAlgorithms,
    IReadOnlySet<string> Directions,
    IReadOnlySet<string> ConstraintRelations);
