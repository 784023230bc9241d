using System.Drawing;

namespace Torsavan.Product.Core.Connectors;

/// <summary>
/// A stroke icon drawn during a live preview: which shape it belongs to, where it sits on the
/// slide (points), its SVG and its tint as <c>#RRGGBB</c>.
/// </summary>
public sealed record LiveIconPreview(string ShapeId, RectangleF SlideBounds, string Svg, string TintColorHex);
