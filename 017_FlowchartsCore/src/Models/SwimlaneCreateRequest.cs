/*
 * Immutable, value-compared set of inputs for creating one swimlane: identity, text, colors,
 * orientation, header position, a rectangle, and optional extras.
 */
using System.Diagnostics.CodeAnalysis;

namespace Flowcharts.Core.Models;

[ExcludeFromCodeCoverage(Justification = "Synthesized record operator equality is non-deterministic between coverage compile passes, producing phantom uncovered regions. Covered by tests at runtime.")]
public sealed record SwimlaneCreateRequest
{
    public required string Id { get; init; }
    /// <summary>
    /// Label and both color strings default to empty, never null, when the initializer omits them.
    /// </summary>
    public string Label { get; init; } = string.Empty;
    public string HeaderColor { get; init; } = string.Empty;
    public string BodyColor { get; init; } = string.Empty;
    public required SwimlaneOrient Orient { get; init; }
    public required SwimlaneHeaderPos HeaderPos { get; init; }
    /// <summary>
    /// All four geometry values are required, and the type itself places no range check on them.
    /// </summary>
    public required float X { get; init; }
    public required float Y { get; init; }
    public required float Width { get; init; }
    public required float Height { get; init; }
    /// <summary>
    /// These optional members stay null when not supplied.
    /// </summary>
    public int? AccentSlot { get; init; }
    public float? HeaderBandOverride { get; init; }
    public int? FillColorBgrOverride { get; init; }
    public int? BorderColorBgrOverride { get; init; }
    public int? TextColorBgrOverride { get; init; }
    public string? UnknownTokens { get; init; }
}
