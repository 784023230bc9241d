namespace Torsavan.Product.Core.Connectors;

/// <summary>
/// The view that draws the live preview of connectors, their labels and icons while they are drawn. Core code calls none of its members yet, so it declares none.
/// </summary>
public interface IConnectorLivePreviewRenderer
{
}
