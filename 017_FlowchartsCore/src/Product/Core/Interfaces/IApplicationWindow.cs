namespace Torsavan.Product.Core.Interfaces;

/// <summary>The host's part in the window the add-in works in; one of the contracts the host adapter joins.</summary>
public interface IApplicationWindow
{
}
