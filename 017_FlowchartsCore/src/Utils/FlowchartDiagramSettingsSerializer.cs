/*
 * Converts diagram settings to and from compact JSON with System.Text.Json, and shares one options
 * instance so both directions use the same camelCase property names and enum strings. Blank input
 * or a JsonException yields null instead of settings.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Flowcharts.Core.Models;

namespace Flowcharts.Core.Utils;

/// <summary>
/// Pure JSON interchange for <see cref="FlowchartDiagramSettings"/>.
/// </summary>
public static class FlowchartDiagramSettingsSerializer
{
    /// <summary>
    /// Enums are written as camelCase names rather than numbers, so reading expects those names.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = false,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) }
    };

    /// <summary>Compact JSON payload.</summary>
    public static string Serialize(FlowchartDiagramSettings settings) =>
        JsonSerializer.Serialize(settings, Options);

    /// <summary>JSON → settings, or <c>null</c> when absent or malformed.</summary>
    public static FlowchartDiagramSettings? TryDeserialize(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            // A literal JSON null also comes back as null here.
            return JsonSerializer.Deserialize<FlowchartDiagramSettings>(json, Options);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
