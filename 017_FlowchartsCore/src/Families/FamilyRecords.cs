using System.Text.Json;
using System.Text.Json.Serialization;
using Serilog;

namespace Flowcharts.Core.Families;

/// <summary>
/// What one family records for itself.
///
/// Each family subclasses this with whatever its own type needs. Records are serialized as the
/// concrete runtime type, so a subclass round-trips its own fields and the base holds what every
/// family's restore can check.
/// </summary>
public abstract class FamilyShapeRecord
{
    /// <summary>
    /// The version at which this record's shape was written, for the reader's
    /// backwards-compatibility check and for migration. Unknown fields round-trip through
    /// <see cref="UnknownFields"/>, so fields written by a newer build survive this reader.
    /// </summary>
    public int SchemaVersion { get; set; }

    /// <summary>
    /// The lowest reader that may interpret this record, when a new build knows its shape has stopped
    /// meaning what the numbering says. Null is the ordinary answer: every reader old enough to hold
    /// <see cref="SchemaVersion"/> should interpret it, and where the version has also risen an older
    /// reader is stopped by the writer guard instead.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? MinReaderVersion { get; set; }

    /// <summary>
    /// Keys this build does not know, carried unchanged so a rewrite does not lose the fields a
    /// newer writer added.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? UnknownFields { get; set; }
}

/// <summary>The outcome of reading one shape tag, and its value when there is one.</summary>
public readonly record struct ShapeTagRead(ShapeTagReadStatus Status, string? Value)
{
    /// <summary>
    /// Found may hold an empty string; readers treat that the same as Absent.
    /// </summary>
    public static ShapeTagRead Found(string value) => new(ShapeTagReadStatus.Found, value);

    /// <summary>
    /// Absent and Failed are shared instances, and a struct is a value, so callers cannot change
    /// them.
    /// </summary>
    public static ShapeTagRead Absent { get; } = new(ShapeTagReadStatus.Absent, null);

    public static ShapeTagRead Failed { get; } = new(ShapeTagReadStatus.Failed, null);
}

/// <summary>The outcome of reading one family record, and the record when it was found.</summary>
public readonly record struct FamilyRecordRead<T>(FamilyRecordStatus Status, T? Record)
    where T : FamilyShapeRecord;
