namespace Torsavan.Product.Core.Ai.Interfaces;

/// <summary>
/// Supplies the gateway bearer JWT for outbound <c>/ai/llm/*</c> calls.
/// </summary>
public interface IBearerTokenProvider
{
    /// <summary>
    /// Returns a usable bearer token. When <paramref name="forceRefresh"/> is true the
    /// cached token (if any) is discarded and a fresh one is fetched (e.g. after a 401).
    /// </summary>
    ValueTask<string> GetTokenAsync(bool forceRefresh, CancellationToken ct);

    /// <summary>Drop any cached token (e.g. after a 401 despite a token).</summary>
    void Invalidate();
}
