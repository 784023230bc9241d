namespace Torsavan.Product.Core.Connectors;

/// <summary>
/// The view that draws the handles at a selected connector's ends and segment midpoints, or its highlight. Core code calls none of its members yet, so it declares none.
/// </summary>
public interface IConnectorEndpointHandleRenderer
{
}
