namespace Torsavan.Product.Core.Interfaces;

/// <summary>The host's part in reading shapes' colours; one of the contracts the host adapter joins.</summary>
public interface IShapeColorReader
{
}
