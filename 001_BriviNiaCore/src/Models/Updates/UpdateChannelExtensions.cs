using System;
namespace BriviNia.Core.Models.Updates;
/// <summary>
/// Channel string parser / formatter.  Accepts the
/// channel strings <c>stable</c>, <c>beta</c> and
/// <c>internal</c>.
/// </summary>
public static class UpdateChannelExtensions
{
    /// <summary>
    /// Parse the bare channel string into the
    /// <see cref="UpdateChannel"/> enum.  Recognises all three
    /// channel strings; anything else returns the supplied
    /// fallback.
    /// </summary>
    public static UpdateChannel ParseOrDefault(string? value, UpdateChannel fallback)
    {
        // Null, empty and whitespace-only input all take the fallback before trimming, so Trim
        // never runs on null.
        if (string.IsNullOrWhiteSpace(value))
            return fallback;

        // Trimming and lowering make " Beta " and "STABLE" parse; any other spelling yields the
        // fallback, not an exception.
        return value.Trim().ToLowerInvariant() switch
        {
            "stable" => UpdateChannel.Stable,
            "beta" => UpdateChannel.Beta,
            "internal" => UpdateChannel.Internal,
            _ => fallback,
        };
    }

    /// <summary>
    /// The stable wire-string spelling.  Unknown values map to
    /// <c>stable</c>.
    /// </summary>
    public static string ToWireString(this UpdateChannel channel)
    {
        // Out-of-range enum values, such as a cast integer, format as "stable", so ParseOrDefault
        // of the result gives Stable.
        return channel switch
        {
            UpdateChannel.Stable => "stable",
            UpdateChannel.Beta => "beta",
            UpdateChannel.Internal => "internal",
            _ => "stable",
        };
    }
}
