using System.Text.Json.Serialization;

namespace Torsavan.Product.Core.Ai.Models.Document;

/// <summary>
/// Dimensions de sortie (pour <c>RESIZE_SHAPE</c>).
/// Width et Height sont les valeurs cibles demandées ; les valeurs effectivement
/// appliquées peuvent différer légèrement après snap au rendu côté Product.Core.Host.
/// </summary>
public sealed record LayoutSize(float Width, float Height)
{
    /// <summary>
    /// Indique que la largeur et la hauteur sont toutes deux finies et strictement positives.
    /// </summary>
    [JsonIgnore]
    public bool IsUsable =>
        float.IsFinite(Width) && Width > 0 &&
        float.IsFinite(Height) && Height > 0;
}
