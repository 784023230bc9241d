using System.Text.Json;
using System.Text.Json.Serialization;
using Serilog;

namespace Flowcharts.Core.Families;

/// Reads and writes one family's records onto its shapes: serialized records on torsavan.{family}.*
/// keys.
///
/// <param name="family">The family whose keys this class owns.</param>
/// <param name="readTag">Shape name plus tag key to status and value.</param>
/// <param name="setTag">Shape name, tag key, and value (null removes the tag): success.</param>
public sealed class FamilyShapeData(
    DiagramFamily family,
    Func<string, string, ShapeTagRead> readTag,
    Func<string, string, string?, bool> setTag)
{
    /// The longest record this writes, measured in characters. A record over it is refused rather
    /// than written short.
    public static readonly int MaxRecordChars = 32000;

    /// <summary>
    /// One shared options instance: System.Text.Json caches type metadata per options object, and
    /// sharing it avoids rebuilding that cache on every call.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        // camelCase in, camelCase out, and the same in either case.
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        // The record is read back off the drawing, not served to a browser: the encoder the runtime
        // would otherwise apply escapes non-Latin text into \uXXXX, which makes the shape data
        // unreadable and spends the budget on escapes.
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// The family this class belongs to; Key keeps to its namespace.
    public DiagramFamily Family { get; } = family;

    /// The namespace every one of this family's keys sits in: "torsavan." plus the canned name.
    public string KeyPrefix { get; } = "torsavan." + DiagramFamilies.ToName(family) + ".";

    /// <summary>A name's key on a family shape. Names are case-insensitive: the keys are stored
    /// lower-cased, so a name typed as SampleOne still reaches a shape minted as sampleone.</summary>
    public string Key(string name) =>
        string.IsNullOrEmpty(name)
            ? throw new ArgumentException("A record needs a name.", nameof(name))
            : KeyPrefix + name.ToLowerInvariant();

    private readonly Func<string, string, ShapeTagRead> _readTag = readTag ?? throw new ArgumentNullException(nameof(readTag));
    private readonly Func<string, string, string?, bool> _setTag = setTag ?? throw new ArgumentNullException(nameof(setTag));

    /// <summary>
    /// A name's record on a shape. Null reads several ways the caller does not separate here: the key
    /// holds nothing, the record could not be read, or a newer reader is needed. Use
    /// <see cref="ReadWithStatus{T}"/> to tell them apart.
    /// </summary>
    public T? Read<T>(string shapeName, string key, int readerVersion)
        where T : FamilyShapeRecord, new() =>
        ReadWithStatus<T>(shapeName, key, readerVersion).Record;

    /// <summary>
    /// A name's record on a shape, with the status the caller needs to tell an absent tag from an
    /// unreadable record and from one a newer writer wrote.
    /// </summary>
    public FamilyRecordRead<T> ReadWithStatus<T>(string shapeName, string key, int readerVersion)
        where T : FamilyShapeRecord, new()
    {
        // The key is checked before the tag is read, so a key outside this family's namespace
        // throws instead of reading another family's data.
        RequireOwnKey(key);
        var tag = _readTag(shapeName, key);
        if (tag.Status == ShapeTagReadStatus.Failed)
        {
            return new FamilyRecordRead<T>(FamilyRecordStatus.Failed, null);
        }

        // An empty tag value is reported as Absent, not Unreadable, so a tag that was cleared to
        // empty reads as no record.
        if (tag.Status == ShapeTagReadStatus.Absent || string.IsNullOrEmpty(tag.Value))
        {
            return new FamilyRecordRead<T>(FamilyRecordStatus.Absent, null);
        }

        // A record that needs a newer reader than this one is not read.
        var readerNeeded = ReaderNeeded(tag.Value);
        // Example: a tag stamped schemaVersion 3 with no floor needs reader 3, so a build that
        // reads 2 stops here. A tag with minReaderVersion 1 and schemaVersion 3 needs only reader
        // 1 and goes on to be parsed.
        if (readerNeeded is { } needed && needed > readerVersion)
        {
            Log.Debug(
                "[Families] {Family} record {Key} on {Shape} needs reader {Needs}, this build reads {Reader}; treated as absent",
                Family,
                key,
                shapeName,
                needed,
                readerVersion);
            return new FamilyRecordRead<T>(FamilyRecordStatus.NeedsNewerReader, null);
        }

        // A null ReaderNeeded result also reaches this point: JSON that does not parse, has no
        // version, or has a floor above its version. Parse then reports it as Unreadable.
        var parsed = Parse(typeof(T), tag.Value, shapeName, key) as T;
        return parsed is null
            ? new FamilyRecordRead<T>(FamilyRecordStatus.Unreadable, null)
            : new FamilyRecordRead<T>(FamilyRecordStatus.Found, parsed);
    }

    /// <summary>
    /// Reads a serialized family record on behalf of a family that embeds the record in a larger
    /// serialized model. The same reader checks apply: a record this reader does not meet is not a
    /// record. <paramref name="cause"/> is null when the record was readable.
    /// </summary>
    public static FamilyRecordRead<T> ParseRecord<T>(string json, int readerVersion, out string? cause)
        where T : FamilyShapeRecord, new()
    {
        ArgumentNullException.ThrowIfNull(json);
        var readerNeeded = ReaderNeeded(json);
        if (readerNeeded is { } needed && needed > readerVersion)
        {
            cause = "it needs reader " + needed + ", this build reads " + readerVersion;
            return new FamilyRecordRead<T>(FamilyRecordStatus.NeedsNewerReader, null);
        }

        // The version gate has already passed, so a null here comes from malformed JSON, a missing
        // or non-positive version, or a floor outside 1..version.
        var record = ReadRecord(typeof(T), json, out var error, out var badFloor) as T;
        if (record is not null)
        {
            cause = null;
            return new FamilyRecordRead<T>(FamilyRecordStatus.Found, record);
        }

        cause = error?.Message
            ?? (badFloor is not null
                ? $"it names reader floor {badFloor.MinReaderVersion} for format {badFloor.SchemaVersion}"
                : "it carries no format version");
        return new FamilyRecordRead<T>(FamilyRecordStatus.Unreadable, null);
    }

    /// Serializes a record as its concrete runtime type, so a family's own fields round-trip.
    /// <param name="writerVersion">
    /// The highest format version the caller understands and will write. Stamped as
    /// <see cref="FamilyShapeRecord.SchemaVersion"/>; <see cref="Write{T}"/> also uses it to refuse
    /// overwriting a tag that needs a newer reader.
    /// </param>
    /// <param name="minReaderVersion">
    /// The lowest reader that may interpret the record, or null when every reader old enough to hold
    /// the version number should. This is only for a format that stops meaning what its number says,
    /// not for adding a field, which the version number is already for. Stamped as
    /// <see cref="FamilyShapeRecord.MinReaderVersion"/>; an ordinary record is serialized without it.
    /// </param>
    public static string ToJson<T>(T record, int writerVersion, int? minReaderVersion = null)
        where T : FamilyShapeRecord
    {
        ArgumentNullException.ThrowIfNull(record);
        RequireFormat(writerVersion, minReaderVersion);
        // This stamps both fields on the caller's record itself, so the passed object carries the
        // new version and floor after the call.
        record.SchemaVersion = writerVersion;
        record.MinReaderVersion = minReaderVersion;
        // Passing the runtime type makes the serializer write the subclass's properties;
        // serializing as T would drop every field T does not declare.
        return JsonSerializer.Serialize(record, record.GetType(), JsonOptions);
    }

    /// <summary>Writes a record under a key in the family's namespace; false on refusal or tag failure.</summary>
    /// <param name="writerVersion">See <see cref="ToJson{T}"/>.</param>
    /// <param name="minReaderVersion">See <see cref="ToJson{T}"/>.</param>
    public bool Write<T>(string shapeName, string key, T record, int writerVersion, int? minReaderVersion = null)
        where T : FamilyShapeRecord
    {
        RequireOwnKey(key);
        ArgumentNullException.ThrowIfNull(record);
        RequireFormat(writerVersion, minReaderVersion);

        // The tag is read before writing, so a shape whose tag read fails is never written
        // blindly.
        var tag = _readTag(shapeName, key);
        if (tag.Status == ShapeTagReadStatus.Failed)
        {
            // The existing tag could not be read, so a write would not know what it is replacing.
            Log.Warning(
                "[Families] Did not write {Family} record {Key} on {Shape}: its current tag could not be read",
                Family,
                key,
                shapeName);
            return false;
        }

        // A tag that needs a newer reader than this build writes is not overwritten. An older tag's
        // unknown fields are carried into the rewrite when the record holds none of its own.
        Dictionary<string, JsonElement>? carried = null;
        if (tag.Status == ShapeTagReadStatus.Found && !string.IsNullOrEmpty(tag.Value))
        {
            var readerNeeded = ReaderNeeded(tag.Value);
            // The guard compares against the writer's version: a build that writes 2 will not
            // overwrite a tag that needs reader 3, because that would throw away a format it
            // cannot see.
            if (readerNeeded is { } needed && needed > writerVersion)
            {
                Log.Warning(
                    "[Families] Did not write {Family} record {Key} on {Shape}: it needs reader {Needs}, this build writes {Writer}",
                    Family,
                    key,
                    shapeName,
                    needed,
                    writerVersion);
                return false;
            }

            // The old tag is parsed as the new record's own type. Its unknown fields are carried
            // only when the caller's record brings none, so a caller that set its own extras keeps
            // them and the old ones are dropped.
            if (Parse(record.GetType(), tag.Value, shapeName, key) is { } existing
                && (record.UnknownFields is null or { Count: 0 })
                && existing.UnknownFields is { Count: > 0 })
            {
                carried = existing.UnknownFields;
            }
        }

        var savedFields = record.UnknownFields;
        if (carried is not null)
        {
            record.UnknownFields = carried;
        }

        // The carried fields serve this serialization only; the caller's record is left as it was.
        string json;
        try
        {
            json = ToJson(record, writerVersion, minReaderVersion);
        }
        finally
        {
            // The original extension data is put back even when serialization throws, so the
            // caller never sees the carried fields. SchemaVersion and MinReaderVersion stay
            // stamped.
            record.UnknownFields = savedFields;
        }

        // The size is checked after serialization, carried fields included, so a record can fit on
        // its own and still be refused once an older tag's extras are added.
        if (json.Length > MaxRecordChars)
        {
            Log.Warning(
                "[Families] Refused a {Length}-char {Family} record {Key} for {Shape}; the limit is {Max}",
                json.Length,
                Family,
                key,
                shapeName,
                MaxRecordChars);
            return false;
        }

        // Only an ordinal match counts as unchanged: the same text skips the tag write and returns
        // true, while any difference in key order or spacing is written again.
        if (tag.Status == ShapeTagReadStatus.Found && string.Equals(tag.Value, json, StringComparison.Ordinal))
        {
            // Already what the tag holds; nothing to write.
            return true;
        }

        if (_setTag(shapeName, key, json))
        {
            return true;
        }

        Log.Warning("[Families] Writing {Family} record {Key} on {Shape} failed", Family, key, shapeName);
        return false;
    }

    /// Removes a record, leaving the rest of the shape's metadata in place.
    public bool Remove(string shapeName, string key)
    {
        RequireOwnKey(key);
        // A null value asks setTag to remove the tag; no version check is made, so this removes
        // even a record that needs a newer reader.
        return _setTag(shapeName, key, null);
    }

    /// Reads a record as the given type, logging why a record that was there could not be read.
    ///
    /// A record this reader cannot fully interpret is no record. Besides a version number the reader
    /// understands, a record may state the lowest reader it may be read by
    /// (<see cref="FamilyShapeRecord.MinReaderVersion"/>), and one whose floor lies outside its own
    /// format is reported rather than restored. A record that only adds fields needs no floor and
    /// still round-trips through <see cref="FamilyShapeRecord.UnknownFields"/>.
    private FamilyShapeRecord? Parse(Type type, string json, string shapeName, string key)
    {
        var record = ReadRecord(type, json, out var error, out var badFloor);
        if (error is not null)
        {
            Log.Warning(
                error,
                "[Families] {Family} record {Key} on {Shape} is not readable; treated as absent",
                Family,
                key,
                shapeName);
        }
        else if (badFloor is not null)
        {
            Log.Warning(
                "[Families] {Family} record {Key} on {Shape} names reader floor {Floor} for format {Format}; treated as absent",
                Family,
                key,
                shapeName,
                badFloor.MinReaderVersion,
                badFloor.SchemaVersion);
        }
        else if (record is null)
        {
            Log.Debug(
                "[Families] {Family} record {Key} on {Shape} carries no format version; treated as absent",
                Family,
                key,
                shapeName);
        }

        return record;
    }

    /// Deserializes one record and applies the version and reader-floor checks. A PARSE failure is
    /// returned rather than logged here, because the caller logs the shape and key as well.
    private static FamilyShapeRecord? ReadRecord(Type type, string json, out Exception? error, out FamilyShapeRecord? badFloor)
    {
        error = null;
        badFloor = null;
        FamilyShapeRecord? record;
        try
        {
            record = JsonSerializer.Deserialize(json, type, JsonOptions) as FamilyShapeRecord;
        }
        catch (Exception ex) when (ex is JsonException or ArgumentException)
        {
            error = ex;
            return null;
        }

        // A record with no schemaVersion deserializes to 0, so a missing version and an explicit 0
        // or negative value are both refused the same way.
        if (record is null || record.SchemaVersion <= 0)
        {
            return null;
        }

        if (record.MinReaderVersion is { } floor)
        {
            // The floor must lie in 1..SchemaVersion; ReaderNeeded does not check a floor of 0 or
            // less, so this is the only place that rejects it.
            if (floor <= 0 || floor > record.SchemaVersion)
            {
                badFloor = record;
                return null;
            }
        }

        return record;
    }

    /// <summary>A format version is a positive position in the family's schema history, and the
    /// reader's floor cannot lie in the future of the writer that stamped it.</summary>
    private static void RequireFormat(int writerVersion, int? minReaderVersion)
    {
        if (writerVersion <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(writerVersion), writerVersion, "A format version starts at 1.");
        }

        if (minReaderVersion is { } floor && (floor <= 0 || floor > writerVersion))
        {
            throw new ArgumentOutOfRangeException(
                nameof(minReaderVersion),
                minReaderVersion,
                "A reader floor lies between 1 and the writer's version.");
        }
    }

    /// <summary>
    /// The reader a serialized record needs: the floor it states, or its format version when it
    /// states none. Null when it carries no format version, states a floor above its format, or
    /// does not parse. A write is refused on the same measure a read is.
    ///
    /// Names are matched case-insensitively, which is how the deserializer reads a property name
    /// (<see cref="JsonOptions"/>).
    /// </summary>
    private static int? ReaderNeeded(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            int? schema = null;
            int? floor = null;
            foreach (var property in document.RootElement.EnumerateObject())
            {
                // Non-numeric values and numbers outside int range are skipped, so a string "3"
                // counts as no version at all.
                if (property.Value.ValueKind != JsonValueKind.Number || !property.Value.TryGetInt32(out var value))
                {
                    continue;
                }

                // If the same name appears more than once, the last one wins, matching how the
                // deserializer would bind it.
                if (string.Equals(property.Name, "schemaVersion", StringComparison.OrdinalIgnoreCase))
                {
                    schema = value;
                }
                else if (string.Equals(property.Name, "minReaderVersion", StringComparison.OrdinalIgnoreCase))
                {
                    floor = value;
                }
            }

            if (schema is not > 0)
            {
                return null;
            }

            // A floor of 0 or less is not taken out here, so it is returned as the reader needed;
            // ReadRecord refuses such a record afterwards.
            if (floor is > 0 and var f && f > schema)
            {
                return null;
            }

            return floor ?? schema;
        }
        catch (Exception ex) when (ex is JsonException or ArgumentException)
        {
            return null;
        }
    }

    private void RequireOwnKey(string key)
    {
        // The key must be longer than the prefix, so the bare prefix is rejected. The prefix match
        // ignores case, in keeping with Key lower-casing names.
        if (string.IsNullOrEmpty(key) || key.Length <= KeyPrefix.Length || !key.StartsWith(KeyPrefix, StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException(key + " is outside the " + KeyPrefix + " namespace.", nameof(key));
        }
    }
}
