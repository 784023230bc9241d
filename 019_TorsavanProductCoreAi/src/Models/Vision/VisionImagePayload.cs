namespace Torsavan.Product.Core.Ai.Models.Vision
{
    /// <summary>
    /// Inline image payload — bytes are base64-encoded so the request envelope
    /// can travel over plain JSON without a multipart upload. Only PNG and
    /// JPEG are supported (sourced from the canvas's <c>canvas.toImage</c>).
    /// </summary>
    public sealed record VisionImagePayload(
        string MediaType,
        string Data);
}
