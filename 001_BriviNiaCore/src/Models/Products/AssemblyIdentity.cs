/*
 * Immutable record pairing an assembly's full name with its version, compared by value.
 */
namespace BriviNia.Core.Models.Products;

public sealed record AssemblyIdentity(string FullName, System.Version Version);
