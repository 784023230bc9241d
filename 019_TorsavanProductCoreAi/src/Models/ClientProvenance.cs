namespace Torsavan.Product.Core.Ai.Models;

/// <summary>Per-iteration client identity. Bounded by construction to
/// the three fields a client self-sets. ClientId is a per-installation
/// opaque identifier — never a user name, account handle, IP, or
/// anything that survives across installs.</summary>
public sealed record ClientProvenance(
    string? AppVersion,
    string? Platform,
    string? ClientId);
