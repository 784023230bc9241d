namespace Torsavan.Product.Core.Ai.Models.Vision
{
    /// <summary>
    /// Request envelope for image → diagram extraction. Pairs an inline
    /// image payload with optional correlation metadata. The image is
    /// always inline (we don't accept file uploads, URLs, or attachment
    /// references) so the api controller can hash and cache without a
    /// per-request blob lookup.
    /// </summary>
    public sealed record VisionExtractRequest(
        int SchemaVersion,
        string ProductId,
        VisionImagePayload Image,
        string? CorrelationId = null);
}
