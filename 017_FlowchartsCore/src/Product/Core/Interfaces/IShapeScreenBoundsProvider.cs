namespace Torsavan.Product.Core.Interfaces;

/// <summary>The host's part in where shapes sit on screen; one of the contracts the host adapter joins.</summary>
public interface IShapeScreenBoundsProvider
{
}
