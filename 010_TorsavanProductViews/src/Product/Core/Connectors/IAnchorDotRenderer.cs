namespace Torsavan.Product.Core.Connectors;

/// <summary>
/// The view that draws the anchor dots shown on a shape's edges while a connector is drawn or dropped. Core code calls none of its members yet, so it declares none.
/// </summary>
public interface IAnchorDotRenderer
{
}
