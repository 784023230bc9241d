namespace Torsavan.Product.Core.Interfaces;

/// <summary>The host's part in clearing the host's selection; one of the contracts the host adapter joins.</summary>
public interface ISelectionClearer
{
}
