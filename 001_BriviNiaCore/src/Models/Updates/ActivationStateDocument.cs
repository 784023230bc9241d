/*
 * JSON shape for persisted activation state, mapped to camelCase property names; every named
 * property is nullable, so absent fields deserialize as null.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BriviNia.Core.Models.Updates;

public sealed class ActivationStateDocument
{
    [JsonPropertyName("schemaVersion")]
    public int? SchemaVersion { get; set; }

    [JsonPropertyName("productActive")]
    public IReadOnlyDictionary<string, bool>? ProductActive { get; set; }

    [JsonPropertyName("capturedAtUtc")]
    public System.DateTimeOffset? CapturedAtUtc { get; set; }

    /// <summary>
    /// System.Text.Json collects unmapped JSON properties here and writes them back when
    /// serializing.
    /// </summary>
    [JsonExtensionData]
    public IDictionary<string, JsonElement>? Extras { get; set; }
}
