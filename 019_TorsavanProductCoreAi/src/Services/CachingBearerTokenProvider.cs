using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Torsavan.Product.Core.Ai.Interfaces;

namespace Torsavan.Product.Core.Ai.Services;

/// <summary>
/// An <see cref="IBearerTokenProvider"/> that serves a cached token and
/// re-acquires it - single-flight - once it is within
/// <paramref name="expirySkew"/> of expiry.
/// </summary>
/// <param name="fetch">
/// Acquires the credential. Returns (null, null) when the site has no
/// credential configured - the empty result is not cached, so the call
/// re-runs on every request.
/// </param>
/// <param name="expirySkew">
/// How early a cached token counts as stale. Default 60 seconds: a read
/// inside the skew window re-acquires instead of racing the expiry.
/// </param>
/// <param name="now">Clock, injectable for tests. Default is the UTC system clock.</param>
public sealed class CachingBearerTokenProvider(
    CachingBearerTokenProvider.TokenFetch fetch,
    TimeSpan? expirySkew = null,
    Func<DateTimeOffset>? now = null
) : IBearerTokenProvider
{
    /// <summary>Acquires the credential, observing <paramref name="ct"/>.</summary>
    public delegate Task<BearerTokenResult> TokenFetch(CancellationToken ct);

    private readonly TokenFetch _fetch = fetch ?? throw new ArgumentNullException(nameof(fetch));
    private readonly TimeSpan _expirySkew = expirySkew ?? TimeSpan.FromSeconds(60);
    private readonly Func<DateTimeOffset> _now = now ?? (() => DateTimeOffset.UtcNow);
    /// <summary>
    /// One permit makes acquisition single-flight.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    // Written under _gate, read without it - volatile for a fresh instance on
    // the fast path. A record, not a tuple field: the cell is stored *inside*
    // another heap object, and a ValueTuple embeds its two slots there
    // inconsistently, so a concurrent reader could pair one publish's token
    // with another's expiry.
    private sealed record CacheEntry(string Token, DateTimeOffset ExpiresAt, int Generation);
    private volatile CacheEntry? _cache;
    private int _generation;

    /// <inheritdoc />
    public async ValueTask<string?> GetTokenAsync(bool forceRefresh, CancellationToken ct)
    {
        var cache = _cache;
        // Fast path without the gate; forceRefresh always falls through to a fetch.
        if (!forceRefresh && IsFresh(cache))
        {
            return cache!.Token;
        }

        // Cancellation while queued throws here, before the try, so Release runs only for a wait
        // that succeeded.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Re-check inside the gate: a caller that queued during another
            // acquisition finds it already published and never fetches.
            cache = _cache;
            if (!forceRefresh && IsFresh(cache))
            {
                return cache!.Token;
            }

            // Captured before the fetch so an Invalidate() during the await is detectable
            // afterwards.
            var generation = Volatile.Read(ref _generation);
            BearerTokenResult result;
            try
            {
                result = await _fetch(ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                // A failed credential read must not end in a cached empty:
                // the next request re-reads it.
                _cache = null;
                throw;
            }

            // A token with no expiry is stamped with MinValue, so it is handed to this caller but
            // never counts as fresh; a null token clears the cache.
            _cache =
                result.Token is { } token
                    ? new CacheEntry(token, result.ExpiresAt ?? DateTimeOffset.MinValue, generation)
                    : null;

            // An Invalidate() that landed mid-acquisition wins: this caller
            // gets no token, and the entry, stamped with the old generation,
            // never counts as fresh.
            return Volatile.Read(ref _generation) == generation ? result.Token : null;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <inheritdoc />
    public void Invalidate()
    {
        // Bump the generation before clearing, so an entry published by an in-flight fetch is
        // already stale when it lands.
        Interlocked.Increment(ref _generation);
        _cache = null;
    }

    /// <summary>
    /// Fresh only while now + skew is before expiry: with the 60-second default, a token expiring
    /// at 12:00:00 stops being served at 11:59:00.
    /// </summary>
    private bool IsFresh(CacheEntry? cache) =>
        cache is not null
        && cache.Generation == Volatile.Read(ref _generation)
        && _now() + _expirySkew < cache.ExpiresAt;
}
