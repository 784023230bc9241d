namespace Torsavan.Product.Core.Ai.Models.Document;

/// <summary>The document's palette and its header and body fonts.</summary>
public sealed record Theme(string PaletteId, string FontHeader, string FontBody);
