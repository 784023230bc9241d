using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Flowcharts.Core.Families.Org.Model;

/// <summary>
/// One person in an org chart, stored as the <c>torsavan.org.person</c> tag on the person's card
/// shape, whose name is <see cref="ShapeName"/>.
/// </summary>
public sealed record OrgPerson
{
    /// <summary>The tag the record lives under.</summary>
    public static readonly string TagKey = "torsavan.org.person";

    /// <summary>The wire schema this start understands.</summary>
    public static readonly int SchemaVersion = 1;

    /// <summary>
    /// Every text property starts empty rather than null, so a record built in code never carries
    /// null text. Normalized keeps the same rule after reading, when JSON may have set null
    /// explicitly.
    /// </summary>
    public OrgPerson()
    {
        // Stamps new records with the current schema, so ToJson's output passes FromJson's version
        // check.
        Version = SchemaVersion;
        // An empty Id still yields a shape name, the bare prefix, so two people with no id would
        // share one shape name.
        Id = "";
        Name = "";
        Title = "";
        Department = "";
        Location = "";
        Email = "";
        EmployeeId = "";
        Description = "";
    }

    /// <summary>The schema version the record was written with.</summary>
    [JsonPropertyName("v")]
    public int Version { get; init; }

    /// <summary>Their id, which the card shape's name is built from; <b>empty</b> when unknown.</summary>
    public string Id { get; init; }

    /// <summary>Their name, as shown on the card.</summary>
    public string Name { get; init; }

    /// <summary>Their job title, as shown on the card.</summary>
    public string Title { get; init; }

    /// <summary>
    /// Who they report to, by id. <b>None means they are a top of the chart</b> (see <see
    /// cref="IsTop"/>).
    /// </summary>
    public string? ManagerId { get; init; }

    /// <summary>Their department; <b>empty</b> when unknown.</summary>
    public string Department { get; init; }

    /// <summary>Their location; <b>empty</b> when unknown.</summary>
    public string Location { get; init; }

    /// <summary>Their email address; <b>empty</b> when unknown.</summary>
    public string Email { get; init; }

    /// <summary>The id their employer records them under; <b>empty</b> when unknown.</summary>
    public string EmployeeId { get; init; }

    /// <summary>Whether the role is vacant or to be filled.</summary>
    public bool OpenRole { get; init; }

    /// <summary>Freeform notes about them; <b>empty</b> when none.</summary>
    public string Description { get; init; }

    /// <summary>A pointer to their photo; <b>null</b> for a person with no photo.</summary>
    public string? Photo { get; init; }

    /// <summary>Whether this person's reports are collapsed.</summary>
    public bool Folded { get; init; }

    /// <summary>Their place among the people with the same <see cref="ManagerId"/>.</summary>
    public int Order { get; init; }

    /// <summary>The reports held off the board while this person is collapsed.</summary>
    public IReadOnlyList<OrgPerson>? Hidden { get; init; }

    /// <summary>Unrecognised fields, kept so a newer client's fields survive a round trip.</summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? UnknownFields { get; set; }

    /// <summary>The name of the shape this record rides on.</summary>
    [JsonIgnore]
    public string ShapeName => OrgPrefixes.Shape + Id;

    /// <summary>Whether they have no manager, which <see cref="ManagerId"/> says directly and this reads better at the call site.</summary>
    [JsonIgnore]
    public bool IsTop => string.IsNullOrEmpty(ManagerId);

    /// <summary>Serialises this record under <see cref="TagKey"/>'s schema.</summary>
    public string ToJson() => OrgRecordCodec.Write(this);

    /// <summary>Reads a record from its tag value; <b>null</b> when absent, malformed or foreign.</summary>
    public static OrgPerson? FromJson(string? json) =>
        OrgRecordCodec.TryRead<OrgPerson>(json, SchemaVersion, p => p.Normalized());

    /// <summary>
    /// Maps null text fields to empty, an empty <see cref="ManagerId"/> or <see cref="Photo"/> to
    /// null, and drops null entries from <see cref="Hidden"/>, normalizing the rest.
    /// </summary>
    internal OrgPerson Normalized() => this with
    {
        Id = Id ?? "",
        Name = Name ?? "",
        Title = Title ?? "",
        ManagerId = string.IsNullOrEmpty(ManagerId) ? null : ManagerId,
        Department = Department ?? "",
        Location = Location ?? "",
        Email = Email ?? "",
        EmployeeId = EmployeeId ?? "",
        Description = Description ?? "",
        Photo = string.IsNullOrEmpty(Photo) ? null : Photo,
        Hidden = Hidden is null
            ? null
            : Hidden.Where(h => h != null).Select(h => h.Normalized()).ToArray(),
    };
}
