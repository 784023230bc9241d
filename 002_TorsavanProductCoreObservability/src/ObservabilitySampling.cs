using System;
using System.Collections.Generic;

namespace Torsavan.Product.Core.Observability;

/// <summary>
/// Per-transaction sample rates: a transaction named here gets its own rate, any other the configured one.
/// </summary>
internal static class ObservabilitySampling
{
    private static readonly Dictionary<string, double> RatesByName = new(StringComparer.Ordinal)
    {
        // A continuation exists only because a caller sent trace headers; sampling it again at
        // the local rate would cut the caller's trace in pieces.
        ["continued-trace"] = 1.0,
    };

    /// <summary>
    /// The rate for the transaction <paramref name="name"/>. Tracing that is off (no rate, or zero)
    /// stays off for every name.
    /// </summary>
    internal static double? ResolveTransactionSampleRate(string name, double? rate)
    {
        if (rate is not > 0)
        {
            return rate;
        }

        return RatesByName.TryGetValue(name, out var byName) ? byName : rate;
    }
}
