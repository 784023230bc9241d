namespace Torsavan.Product.Core.Models;

/// <summary>Which presentation a save or close event is about: its token and, once saved, its path.</summary>
public sealed record PresentationEventInfo(string? PresentationToken, string? FullPath);
