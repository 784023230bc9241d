using System;
using System.Text.Json;

namespace Torsavan.Product.Core.Ai.Services;

/// <summary>
/// The outcome of a credential acquisition: the bearer token to attach and
/// when it stops being valid. A null <see cref="Token"/> or a null
/// <see cref="ExpiresAt"/> cannot be cached - the next request re-acquires.
/// </summary>
public readonly record struct BearerTokenResult(string? Token, DateTimeOffset? ExpiresAt);
