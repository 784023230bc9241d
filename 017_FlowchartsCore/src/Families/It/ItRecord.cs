using System.Text.Json;
using System.Text.Json.Serialization;

namespace Flowcharts.Core.Families.It;

/// <summary>
/// The data behind an IT shape bay.
/// </summary>
public sealed record ItResourceRecord
{
    public static readonly int MaxDetails = 5;

    /// <summary>
    /// The resource's type, or null when it has none.
    /// </summary>
    public string? Type { get; init; }

    /// <summary>The record's prose; empty by default.</summary>
    public string Description { get; init; } = string.Empty;

    /// <summary>At most <see cref="MaxDetails"/> entries once normalised.</summary>
    public IReadOnlyList<ItDetail> Details { get; init; } = Array.Empty<ItDetail>();

    /// <summary>
    /// Whether the icon was picked by hand rather than derived from the name.
    /// </summary>
    public bool IconPickedByHand { get; init; }

    /// <summary>
    /// The record's own Type, or the icon name when there is no record or
    /// it has no type.
    /// </summary>
    public static string? ResolveType(ItResourceRecord? record, string iconName)
        => record?.Type ?? iconName;

    /// <summary>
    /// Null fields filled in, null details dropped and the details cut to the
    /// first <see cref="MaxDetails"/>, in order.
    /// </summary>
    public static ItResourceRecord Normalize(ItResourceRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        // Null entries are dropped before Take, so up to MaxDetails non-null details survive even
        // when nulls come first.
        var details = (record.Details ?? Array.Empty<ItDetail>())
            .Where(d => d is not null)
            .Take(MaxDetails)
            .Select(d => d with { Label = d.Label ?? string.Empty, Value = d.Value ?? string.Empty })
            .ToArray();

        return record with { Details = details, Description = record.Description ?? string.Empty };
    }

    /// <summary>
    /// Details compare by content in order, unlike the default record equality, which would compare
    /// the list reference.
    /// </summary>
    public bool Equals(ItResourceRecord? other)
        => other is not null
            && Type == other.Type && Description == other.Description
            && IconPickedByHand == other.IconPickedByHand
            && Details.SequenceEqual(other.Details);

    /// <summary>
    /// Only the detail count enters the hash, which stays consistent with Equals since equal lists
    /// have equal counts.
    /// </summary>
    public override int GetHashCode()
        => HashCode.Combine(Type, Description, IconPickedByHand, Details.Count);
}

/// <summary>
/// The per-zone record an IT lane band carries beside its icon.
/// </summary>
public sealed record ItZoneRecord
{
    public string? IconName { get; init; }

    public string Description { get; init; } = string.Empty;

    /// <summary>
    /// Same fill-in-what-is-null rule as <see cref="ItResourceRecord.Normalize"/>.
    /// </summary>
    public static ItZoneRecord Normalize(ItZoneRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        // Unlike resource records there is nothing else to fill in, so only the description
        // changes.
        return record with { Description = record.Description ?? string.Empty };
    }
}

public sealed record ItDetail(string Label, string Value);
