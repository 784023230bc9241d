using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Flowcharts.Core.Families.Org.Model;

/// <summary>
/// Whole-diagram presentation for an org chart, stored as the <c>torsavan.org.diagram</c> tag: <see
/// cref="Avatars"/>, <see cref="Fields"/>, <see cref="Style"/> and <see cref="Colours"/> each
/// decide how an org is drawn.
/// </summary>
public sealed record OrgDiagramSettings
{
    /// <summary>The tag the record lives under.</summary>
    public static readonly string TagKey = "torsavan.org.diagram";

    /// <summary>The wire schema this start understands.</summary>
    public static readonly int SchemaVersion = 1;

    /// <summary>The schema version the record was written with.</summary>
    [JsonPropertyName("v")]
    public int Version { get; init; }

    /// <summary>What to show in a card's avatar. One of <see cref="AvatarModes"/>, or null.</summary>
    public string? Avatars { get; init; }

    /// <summary>Which of a person's fields to show, by one of <see cref="FieldNames"/>.</summary>
    public IReadOnlyList<string>? Fields { get; init; }

    /// <summary>Which card style to use. One of <see cref="Styles"/>, or null.</summary>
    public string? Style { get; init; }

    /// <summary>Which colours to use, or null.</summary>
    public string? Colours { get; init; }

    /// <summary>Unrecognised fields, kept so a newer client's fields survive a round trip.</summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? UnknownFields { get; set; }

    /// <summary>
    /// Fills the defaults that a JSON property missing from the input leaves in place, so a record
    /// built in code is already stamped with the current schema.
    /// </summary>
    public OrgDiagramSettings()
    {
        // Stamps new records with the schema this code writes, so a plain new instance passes
        // TryRead's version check on the way back in.
        Version = SchemaVersion;
        // Starts with an empty list, so a new record shows no fields. Normalized also maps a null
        // list to empty.
        Fields = System.Array.Empty<string>();
    }

    /// <summary>The wire names of the values <see cref="Avatars"/> takes.</summary>
    public static class AvatarModes
    {
        /// <summary>
        /// These strings are stored in tags, so renaming one would leave older records holding a
        /// value no longer recognised.
        /// </summary>
        public static readonly string Photos = "photos";
        public static readonly string Initials = "initials";
        public static readonly string None = "none";
    }

    /// <summary>The wire names of the card styles.</summary>
    public static class Styles
    {
        /// <summary>
        /// These are stored wire values, as with the avatar modes: changing one orphans records
        /// already written.
        /// </summary>
        public static readonly string Cards = "cards";
        public static readonly string Outline = "outline";
        public static readonly string Minimal = "minimal";
    }

    /// <summary>The wire names of the personal fields a card can show.</summary>
    public static class FieldNames
    {
        /// <summary>
        /// Shows compares these with an ordinal match, so case matters: "Department" would not
        /// match.
        /// </summary>
        public static readonly string Department = "department";
        public static readonly string Location = "location";
    }

    /// <summary>
    /// Whether a person's card should show the named field, a name being one of <see
    /// cref="FieldNames"/>. A null <see cref="Fields"/> shows nothing.
    /// </summary>
    public bool Shows(string field) => Fields?.Contains(field, System.StringComparer.Ordinal) ?? false;

    /// <summary>Serialises this record under <see cref="TagKey"/>'s schema.</summary>
    public string ToJson() => OrgRecordCodec.Write(this);

    /// <summary>Reads a record from its tag value; <b>null</b> when absent, malformed or foreign.</summary>
    public static OrgDiagramSettings? FromJson(string? json) =>
        OrgRecordCodec.TryRead<OrgDiagramSettings>(json, SchemaVersion, s => s.Normalized());

    /// <summary>
    /// Maps empty strings to null rather than storing them, so two spellings of isn't-set stay equal,
    /// and drops empty field names.
    /// </summary>
    internal OrgDiagramSettings Normalized() => this with
    {
        Avatars = string.IsNullOrEmpty(Avatars) ? null : Avatars,
        Fields = Fields is null
            ? System.Array.Empty<string>()
            : Fields.Where(f => !string.IsNullOrEmpty(f)).ToArray(),
        Style = string.IsNullOrEmpty(Style) ? null : Style,
        Colours = string.IsNullOrEmpty(Colours) ? null : Colours,
    };
}
