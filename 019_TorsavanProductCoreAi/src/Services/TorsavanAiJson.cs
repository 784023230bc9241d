/*
 * Shared serializer settings: web defaults, with metadata properties accepted in any position.
 */
using System.Text.Json;

namespace Torsavan.Product.Core.Ai.Services;

public static class TorsavanAiJson
{
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        AllowOutOfOrderMetadataProperties = true
    };
}
