using System;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Flowcharts.Core.Families.Org.Model;

/// <summary>
/// Reading and writing of the org chart's JSON tag payloads (<see cref="OrgDiagramSettings"/> and
/// <see cref="OrgPerson"/>).
/// </summary>
public static class OrgRecordCodec
{
    /// <summary>The version field every record carries for its own reader to check.</summary>
    private const string VersionField = "v";

    /// <summary>
    /// Camel-cased, null properties omitted, compact, with relaxed escaping so non-ASCII text is
    /// written as is.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = false,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>Serialises a record as its own compact JSON, for storing as that record's tag value.</summary>
    public static string Write<T>(T record) where T : class
    {
        // Rejects a null record instead of writing the JSON text "null", which TryRead would turn
        // back into null.
        ArgumentNullException.ThrowIfNull(record);
        return JsonSerializer.Serialize(record, Options);
    }

    /// <summary>
    /// Reads a record from a tag value, returning <b>null</b> when the value is absent,
    /// malformed, not an object, or carries a <c>v</c> other than <paramref name="schemaVersion"/>.
    /// </summary>
    public static T? TryRead<T>(string? json, int schemaVersion, Func<T, T> normalize) where T : class
    {
        // Checked up front, so a null callback fails at once even when the input is blank and
        // would have returned null anyway.
        ArgumentNullException.ThrowIfNull(normalize);
        // Blank or whitespace tag values count as absent rather than as a parse failure.
        if (string.IsNullOrWhiteSpace(json)) return null;

        try
        {
            // Parses once just to look at the root and version, before binding to T.
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // An array, string or number at the root is foreign data, not a record.
            if (root.ValueKind != JsonValueKind.Object) return null;
            // The version must be present, numeric and exactly equal. "v": "1", 1.5 or a missing v
            // are all rejected, so a record from another schema is never half-read.
            if (!root.TryGetProperty(VersionField, out var ver)
                || ver.ValueKind != JsonValueKind.Number || !ver.TryGetInt32(out var n)
                || n != schemaVersion)
            {
                return null;
            }

            // Parses the text a second time, now into T. Fields it doesn't recognise land in the
            // record's extension data.
            var record = JsonSerializer.Deserialize<T>(json, Options);
            return record is null ? null : normalize(record);
        }
        catch (JsonException)
        {
            // Malformed JSON, or a property of the wrong type during binding, gives null rather
            // than throwing to the caller.
            return null;
        }
    }
}
