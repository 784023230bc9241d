using System.Collections.Generic;

namespace Torsavan.Product.Core.Ai.Models.Document;

/// <summary>
/// Surcharges optionnelles des réglages de l'orchestrateur bloc 1.11.
/// </summary>
public sealed record LayoutOverride(
    string? Algorithm = null,
    string? Direction = null,
    IReadOnlyDictionary<string, IReadOnlyList<LayoutConstraint>>? Constraints = null);
