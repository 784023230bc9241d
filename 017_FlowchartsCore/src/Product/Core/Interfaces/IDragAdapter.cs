namespace Torsavan.Product.Core.Interfaces;

/// <summary>The host's part in drag gestures on the slide; one of the contracts the host adapter joins.</summary>
public interface IDragAdapter
{
}
