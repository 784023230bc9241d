namespace Torsavan.Product.Core.Ai.Services;

/// <summary>
/// Parses a proxy base address.  Only https addresses and loopback http addresses are accepted, and only
/// when they have no query and no fragment.  The result always ends in a slash.  Any other input yields
/// <c>null</c>.
/// </summary>
public static class ProxyBaseAddress {

    public static Uri? TryCreate(string? baseUrl)
    {
        if (string.IsNullOrWhiteSpace(baseUrl)) {
            return null;
        }

        if (!Uri.TryCreate(baseUrl.Trim().TrimEnd('/') + "/", UriKind.Absolute, out var uri)) {
            return null;
        }

        // Plain http is allowed only when the host is loopback. Every other scheme is refused.
        if (uri.Scheme != Uri.UriSchemeHttps &&
            (uri.Scheme != Uri.UriSchemeHttp || !Relay.RelayWire.IsLoopbackHost(uri))) {
            return null;
        }

        return uri.Query.Length == 0 && uri.Fragment.Length == 0
            ? uri
            : null;
    }

}
