using Torsavan.Product.Core.Ai.Models;
using Torsavan.Product.Core.Ai.Registries;

namespace Torsavan.Product.Core.Ai.Mcp;

/// <summary>
/// Validate must be called before use: the options are filled in after creation (by the
/// registration's configure callback), so the provenance and registries can still be unset or null.
/// </summary>
public sealed class TorsavanMcpServerOptions
{
    public string ProductId { get; set; } = string.Empty;
    public ClientProvenance ClientProvenance { get; set; }
    public TorsavanKindRegistry KindRegistry { get; set; }
    public TorsavanStyleRegistries StyleRegistries { get; set; }
    public Func<string>? IdFactory { get; set; }

    /// <summary>
    /// Fail fast on a partially-configured host. Needed because options can
    /// be constructed with an unset ProductId (the `= string.Empty` default)
    /// or null provenance/registries, which would otherwise surface later as
    /// a vague server/host error.
    /// </summary>
    internal void Validate()
    {
        // Whitespace counts as unset, so "  " fails just like the empty default.
        if (string.IsNullOrWhiteSpace(ProductId))
        {
            throw new InvalidOperationException(
                "TorsavanMcpServerOptions.ProductId must be set (e.g. \"flowcharts\").");
        }

        if (ClientProvenance is null)
        {
            throw new InvalidOperationException("TorsavanMcpServerOptions.ClientProvenance must be set.");
        }

        if (KindRegistry is null)
        {
            throw new InvalidOperationException("TorsavanMcpServerOptions.KindRegistry must be set.");
        }

        if (StyleRegistries is null)
        {
            throw new InvalidOperationException("TorsavanMcpServerOptions.StyleRegistries must be set.");
        }
    }
}
