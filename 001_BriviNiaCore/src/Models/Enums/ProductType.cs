/*
 * Lists kinds of product; IProductInstaller.SupportedType returns one of these.
 */
namespace BriviNia.Core.Models.Enums;

public enum ProductType
{
    OfficeAddin,
    WebApp,
    DesktopApp,
    Extension
}
