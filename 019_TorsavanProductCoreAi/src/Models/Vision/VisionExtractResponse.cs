namespace Torsavan.Product.Core.Ai.Models.Vision
{
    /// <summary>
    /// Response envelope for image → diagram extraction. <c>ImageHash</c> is the
    /// hex sha256 of the raw image bytes used for cache lookup; clients can
    /// surface it to the command log so retries hit the cache.
    /// </summary>
    public sealed record VisionExtractResponse(
        string ExtractionId,
        string ImageHash,
        ExtractedGraph Graph,
        int TokensIn,
        int TokensOut,
        bool Cached);
}
