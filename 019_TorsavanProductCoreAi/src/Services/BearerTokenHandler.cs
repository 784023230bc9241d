using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Torsavan.Product.Core.Ai.Interfaces;

namespace Torsavan.Product.Core.Ai.Services;

/// <summary>
/// Attaches the bearer <b>token</b> the <see cref="IBearerTokenProvider"/> produces, and recovers
/// once when the server answers 401: it asks the provider for a fresh token and resends the request
/// with it.
/// <para>
/// Every request's destination is checked against the given allow-list, both before the first send
/// and before the recovery resend; a missing, relative or untrusted address is refused.
/// </para>
/// <para>
/// The second send is a fresh request rather than the first re-sent, since a request cannot be sent
/// twice. Its body is buffered before the first send so that it can be bound again for the resend,
/// and its headers are copied minus Authorization, with the fresh token on top.
/// </para>
/// </summary>
public sealed class BearerTokenHandler : DelegatingHandler {
    private readonly IBearerTokenProvider? _provider;
    private readonly Func<Uri?, bool> _permitsDestination;

    public BearerTokenHandler(IBearerTokenProvider? provider, Func<Uri?, bool> permitsDestination) {
        _provider = provider;
        _permitsDestination = permitsDestination ?? throw new ArgumentNullException(nameof(permitsDestination));
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) {
        if (!Permits(request.RequestUri))
            throw Refused(request.RequestUri);

        byte[]? body = null;
        if (request.Content is not null) {
            // Reading the whole body up front lets the same bytes back both the first send and the
            // resend; the original content's headers are copied so content type and length
            // survive.
            body = await request.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
            var buffered = new ByteArrayContent(body);
            foreach (var h in request.Content.Headers)
                buffered.Headers.TryAddWithoutValidation(h.Key, h.Value);
            // The original content is disposed once its bytes and headers are copied, since the
            // buffered copy replaces it.
            request.Content.Dispose();
            request.Content = buffered;
        }

        // The provider is required here despite the nullable field; a null provider makes this
        // line throw.
        var token = await _provider!.GetTokenAsync(forceRefresh: false, cancellationToken).ConfigureAwait(false);
        ApplyToken(request, token);

        var response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
        if (response.StatusCode != HttpStatusCode.Unauthorized)
            return response;

        // Checked again before any token refresh, so a fresh credential is never requested for an
        // address the allow-list no longer permits.
        if (!Permits(request.RequestUri)) {
            response.Dispose();
            throw Refused(request.RequestUri);
        }

        string? refreshed;
        try {
            refreshed = await _provider!.GetTokenAsync(forceRefresh: true, cancellationToken).ConfigureAwait(false);
        } catch {
            // The 401 response is disposed before the provider's exception propagates, since the
            // caller never receives it.
            response.Dispose();
            throw;
        }

        // No fresh token, or the same one again: a resend would only be refused a second time, so
        // the 401 goes back to the caller.
        if (string.IsNullOrEmpty(refreshed) || string.Equals(refreshed, token, StringComparison.Ordinal))
            return response;

        // The 401 is disposed only once a resend is certain; on the paths above it is returned to
        // the caller instead.
        response.Dispose();

        // Buffered above, so this succeeds.
        var replay = Clone(request, body);
        ApplyToken(replay, refreshed);

        return await base.SendAsync(replay, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>A missing or relative address is never permitted.</summary>
    private bool Permits(Uri? destination) =>
        destination is not null && destination.IsAbsoluteUri && _permitsDestination(destination);

    private static HttpRequestException Refused(Uri? destination) {
        var target = destination is not null && destination.IsAbsoluteUri
            ? destination.Scheme + "://" + destination.Host
            : "a relative address";
        return new HttpRequestException(
            "Refused to send the AI request to " + target +
            ": not a host this build trusts.");
    }

    // An empty token sends no Authorization header rather than an empty bearer.
    private static void ApplyToken(HttpRequestMessage request, string token) =>
        request.Headers.Authorization = string.IsNullOrEmpty(token) ? null : new AuthenticationHeaderValue("Bearer", token);

    private static HttpRequestMessage Clone(HttpRequestMessage request, byte[]? body) {
        // The HTTP version is copied so the resend uses the same protocol version as the first
        // send.
        var replay = new HttpRequestMessage(request.Method, request.RequestUri) { Version = request.Version };
        foreach (var header in request.Headers) {
            // The old credential is left behind; the caller applies the fresh one.
            if (!string.Equals(header.Key, "Authorization", StringComparison.OrdinalIgnoreCase))
                replay.Headers.TryAddWithoutValidation(header.Key, header.Value);
        }

        // Request options are carried over so handlers downstream see the same ones.
        foreach (var option in request.Options)
            replay.Options.Set(new(option.Key), option.Value);

        // A request with no body is resent with no content, not with an empty body.
        if (body is not null) {
            var content = new ByteArrayContent(body);
            var headers = request.Content?.Headers;
            if (headers is not null) {
                foreach (var h in headers)
                    content.Headers.TryAddWithoutValidation(h.Key, h.Value);
            }
            replay.Content = content;
        }
        return replay;
    }
}
