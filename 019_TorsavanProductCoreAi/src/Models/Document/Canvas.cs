namespace Torsavan.Product.Core.Ai.Models.Document
{
    /// <summary>
    /// Drawing surface dimensions in EMUs (English Metric Units: 914400 EMU = 1 inch).
    /// Frontend renders to this as a logical coordinate space and handles
    /// pixel conversion based on viewport zoom.
    /// </summary>
    /// <param name="WidthEmu">Width in EMUs.</param>
    /// <param name="HeightEmu">Height in EMUs.</param>
    public sealed record Canvas(
        int WidthEmu,
        int HeightEmu);
}
