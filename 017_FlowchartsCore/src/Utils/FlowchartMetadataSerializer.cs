/*
 * Converts flowchart shape metadata to and from compact JSON. One shared options instance is used,
 * so property names are camelCase and enums are written and read as their names. Reading returns
 * null rather than throwing.
 */
using System.Text.Json;
using Flowcharts.Core.Models;

namespace Flowcharts.Core.Utils;

/// <summary>
/// Flowcharts 形状元数据的 JSON 序列化（M1）。
/// 形状 Name 必须 ASCII + 非本地化，此处使用 System.Text.Json（.NET 内置、无额外依赖）。
/// </summary>
public static class FlowchartMetadataSerializer
{
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = false,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
    };

    public static string Serialize(FlowchartShapeMetadata metadata)
        => JsonSerializer.Serialize(metadata, Options);

    public static FlowchartShapeMetadata? TryDeserialize(string? json)
    {
        // Blank, whitespace-only or malformed JSON all yield null, so callers can treat the result
        // simply as no metadata.
        if (string.IsNullOrWhiteSpace(json))
            return null;
        try
        {
            return JsonSerializer.Deserialize<FlowchartShapeMetadata>(json, Options);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
