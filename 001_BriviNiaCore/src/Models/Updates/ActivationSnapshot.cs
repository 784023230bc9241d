/*
 * Records, per product id, whether that product is active, with the capture time.
 */
using System;
using System.Collections.Generic;

namespace BriviNia.Core.Models.Updates;

public sealed record ActivationSnapshot(
    IReadOnlyDictionary<string, bool> ProductActive,
    DateTimeOffset CapturedAtUtc)
{
    /// <summary>
    /// The shared empty snapshot uses case-insensitive keys and DateTimeOffset.MinValue as its
    /// capture time.
    /// </summary>
    public static readonly ActivationSnapshot Empty = new(
        new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase),
        DateTimeOffset.MinValue);
}
