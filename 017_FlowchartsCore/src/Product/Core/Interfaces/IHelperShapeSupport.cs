namespace Torsavan.Product.Core.Interfaces;

/// <summary>The host's part in helper shapes the add-in draws for itself; one of the contracts the host adapter joins.</summary>
public interface IHelperShapeSupport
{
}
