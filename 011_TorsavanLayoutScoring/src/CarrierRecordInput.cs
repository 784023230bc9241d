namespace Torsavan.Layout.Scoring;

using System.Collections.Generic;

/// <summary>Consumer-computed measurement and presentation facts for one semantic diagram node.</summary>
/// <remarks>
/// Text carriers set <see cref="Text"/>, <see cref="FontFamily"/>, <see cref="FontSizePt"/>,
/// <see cref="Measured"/>, and the retained-surface convention. Content-measured carriers set
/// <see cref="Width"/>, <see cref="Height"/>, and <see cref="Thickness"/>. Relational carriers set
/// <see cref="Kind"/>, <see cref="Id"/>, and <see cref="Weight"/> where ordering or flow participates.
/// </remarks>
public sealed record CarrierRecordInput {
    public required CarrierKind Kind { get; init; }
    public required string Id { get; init; }

    /// <summary>
    /// Null means the carrier is not content-measured; a set value is a consumer measurement, not a
    /// default.
    /// </summary>
    public float? Width { get; init; }
    public float? Height { get; init; }
    public float? Thickness { get; init; }
    public float? MinimumCrossExtent { get; init; }

    public string? Text { get; init; }
    public string? FontFamily { get; init; }
    /// <summary>
    /// Required for every kind, so content-measured and relational carriers must also give a font
    /// size.
    /// </summary>
    public required float FontSizePt { get; init; }
    public bool? Bold { get; init; }
    public bool? Italic { get; init; }
    public string? Alignment { get; init; }
    public string? Wrap { get; init; }
    public float? WrapWidth { get; init; }
    /// <summary>
    /// Required even though text fields are optional, so every carrier supplies a measured extent;
    /// non-text carriers still pass one.
    /// </summary>
    public required MeasuredText Measured { get; init; }
    public required string MeasurementConvention { get; init; }

    public required MeasurementBasis Basis { get; init; }
    public int? Weight { get; init; }
    /// <summary>
    /// Null and empty are distinct states; only this list carries rung measurements.
    /// </summary>
    public IReadOnlyList<RungMeasurementInput>? Rungs { get; init; }
}
