using System;
using System.Collections.Immutable;
using System.Text;
using Torsavan.Layout.Routing;

namespace Torsavan.Layout.Candidate;

/// <summary>Filling and freezing the charged builders, and the allocations charged to a router
/// meter: there a refused charge is no throw but a null, which the caller reads as a halt.</summary>
internal static partial class InputSized
{
    /// <summary>Adds within the capacity that was paid for; growing past it would be unpaid storage.</summary>
    public static void Append<T>(ImmutableArray<T>.Builder builder, T item)
    {
        if (builder.Count >= builder.Capacity)
            throw new InvalidOperationException($"builder at {builder.Count} of {builder.Capacity} paid");
        builder.Add(item);
    }

    /// <summary>The builder must be filled exactly to its paid size.</summary>
    public static ImmutableArray<T> Freeze<T>(ImmutableArray<T>.Builder builder) => builder.MoveToImmutable();

    public static ImmutableArray<T>.Builder? Builder<T>(IRouterMeter meter, int elements, string site) =>
        meter.TryCharge(elements) ? ImmutableArray.CreateBuilder<T>(elements) : null;

    public static T[]? Slots<T>(IRouterMeter meter, int elements, string site) =>
        meter.TryCharge(elements) ? new T[elements] : null;

    public static byte[]? Bytes(IRouterMeter meter, long length, string site) =>
        meter.TryCharge(length) ? new byte[length] : null;

    /// <summary>The lower-case hexadecimal text of the bytes, charged one unit per character.</summary>
    public static string? LowerHex(IRouterMeter meter, byte[] bytes, string site) =>
        meter.TryCharge(2L * bytes.Length) ? Convert.ToHexStringLower(bytes) : null;

    /// <summary>The UTF-8 bytes of the text, charged one unit per byte before they are made.</summary>
    public static byte[]? Utf8(IRouterMeter meter, string text, string site) =>
        meter.TryCharge(Encoding.UTF8.GetByteCount(text)) ? Encoding.UTF8.GetBytes(text) : null;
}
