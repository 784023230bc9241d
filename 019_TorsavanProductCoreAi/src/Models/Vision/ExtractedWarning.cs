namespace Torsavan.Product.Core.Ai.Models.Vision
{
    /// <summary>
    /// Structured warning surfaced by a vision extraction. Stable kinds the
    /// canvas client converts into the same "warning" chat bubbles that
    /// smart-create and Review produce.
    /// </summary>
    /// <param name="Kind">
    /// Short identifier — stable when client UI keys off it.
    /// </param>
    /// <param name="NodeId">Optional locator for node-targeted warnings.</param>
    /// <param name="EdgeId">Optional locator for edge-targeted warnings.</param>
    public sealed record ExtractedWarning(
        string Kind,
        string? NodeId = null,
        string? EdgeId = null,
        string? Note = null);
}
