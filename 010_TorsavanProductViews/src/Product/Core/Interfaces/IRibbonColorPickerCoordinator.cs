namespace Torsavan.Product.Core.Interfaces;

/// <summary>
/// The ribbon's colour picker: shows the picker for a colour type and routes the pick to the
/// caller. Core code calls none of its members yet, so it declares none.
/// </summary>
public interface IRibbonColorPickerCoordinator
{
}
