namespace Torsavan.Product.Core.Connectors;

/// <summary>
/// The view that draws the snap guide lines drawn over the slide while a shape is dragged. Core code calls none of its members yet, so it declares none.
/// </summary>
public interface IGuideRenderer
{
}
