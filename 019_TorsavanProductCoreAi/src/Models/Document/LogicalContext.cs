namespace Torsavan.Product.Core.Ai.Models.Document;

/// <summary>
/// Contexte métier optionnel associé au <see cref="Logical"/>.
/// </summary>
public sealed record LogicalContext(
    string SourceType,
    string LastIntent,
    string? LastTransactionId = null);
