/*
 * Records managed COM servers, each pairing one assembly with the COM classes it exposes.
 */
namespace BriviNia.Core.Models.Products;

public sealed record ManagedComClass(
    string Clsid,
    string ProgId,
    string Class,
    string Description,
    bool IsControl = false);

/// <summary>
/// Callers that omit runtime version or threading model get the defaults shown.
/// </summary>
public sealed record ManagedComServer(
    string AssemblyDll,
    IReadOnlyList<ManagedComClass> Classes,
    string RuntimeVersion = "v4.0.30319",
    string ThreadingModel = "Both");
