/*
 * Holds the method names for Torsavan suite IPC, without the dotted area prefixes the BriviNia
 * names use.
 */
namespace BriviNia.Core.Ipc;

public static class TorsavanSuiteIpcProtocol
{
    public const string MethodOpenGallery   = "openGallery";
    
    public const string MethodShowProduct = "showProduct";
    
    public const string MethodRequestClose = "requestClose";
}
