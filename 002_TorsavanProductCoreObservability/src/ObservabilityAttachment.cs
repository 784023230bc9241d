namespace Torsavan.Product.Core.Observability;

/// <summary>A file sent along with a captured message.</summary>
public sealed record ObservabilityAttachment(byte[] Content, string FileName, string? ContentType = null);
