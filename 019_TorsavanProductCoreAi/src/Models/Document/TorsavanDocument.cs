namespace Torsavan.Product.Core.Ai.Models.Document;

/// <summary>
/// Document root: <see cref="DocumentHeader"/>, <see cref="Envelope"/>,
/// <see cref="Logical"/> graph view, <see cref="Layout"/> and
/// <see cref="Overrides"/>.
/// </summary>
public sealed record TorsavanDocument(
    DocumentHeader Header,
    Envelope       Envelope,
    Logical        Logical,
    Layout         Layout,
    Overrides      Overrides);
