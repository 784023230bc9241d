using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Torsavan.Product.Core.Ai.Models.ChangeOps;

// One entry of 'setLayoutConstraints' (paire target-id + relation + anchor-id)
public sealed record SetLayoutConstraintEntry(string TargetId, string Relation, string AnchorId);

/// <summary>
/// <c>set_layout</c> — apply an automatic layout to the diagram.
/// All fields are optional: when omitted the server resolves them from the
/// visual profile (<c>Ai.VisualSystems</c>), using the first system matching the diagram type.
/// </summary>
/// <param name="Algorithm"><c>layered</c> (AI default), <c>mrtree</c>, <c>stress</c>, <c>force</c>.</param>
/// <param name="Direction"><c>LEFT</c>, <c>RIGHT</c>, <c>UP</c>, <c>DOWN</c> (+ diagonals). Ignored for force/stress.</param>
/// <param name="Spacing">Overall spacing multiplier (1.0 = Eclipse default).</param>
/// <param name="RepositionPinned">When <c>false</c> (default), pinned nodes keep their position.</param>
/// <param name="Constraints">Node-to-node constraints (alignment, distance, ranks...).</param>
/// <param name="Reason">Short explanation stored in the operation audit trail.</param>
public sealed record SetLayoutOp(
    string? Algorithm = null,
    string? Direction = null,
    [property: JsonIgnore] string? Spacing = null,
    [property: JsonIgnore] bool RepositionPinned = false,
    IReadOnlyList<SetLayoutConstraintEntry>? Constraints = null,
    string? Reason = null);

/// <summary>
/// <c>set_style</c> — override the style of one element. Values are GMF SVG
/// strings; the compiler maps them to EMF colors / line types / arrowheads.
/// </summary>
/// <param name="Target">Which element to style.</param>
/// <param name="Changes">Style dimensions to override (only these are applied).</param>
public sealed record SetStyleOp(
    StyleTarget Target,
    IReadOnlyList<StyleChange> Changes,
    string? Reason = null);

/// <summary>
/// The "dim" property selects the subtype on read and is written on serialize; JSON with a missing
/// or unknown "dim" value cannot be read as a StyleChange.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "dim")]
[JsonDerivedType(typeof(ColorChange), "color")]
[JsonDerivedType(typeof(LineChange), "line")]
[JsonDerivedType(typeof(ArrowheadChange), "arrowhead")]
public abstract record StyleChange(string Value);

/// <summary>
/// Each subtype only tags which style dimension Value belongs to; the value string itself is passed
/// through unchanged.
/// </summary>
public sealed record ColorChange(string Value) : StyleChange(Value);
public sealed record LineChange(string Value) : StyleChange(Value);
public sealed record ArrowheadChange(string Value) : StyleChange(Value);

/// <summary>
/// The "kind" property tells a node id from an edge id, since both carry only an Id and would
/// otherwise be indistinguishable in JSON.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "kind")]
[JsonDerivedType(typeof(NodeStyleTarget), "node")]
[JsonDerivedType(typeof(EdgeStyleTarget), "edge")]
public abstract record StyleTarget(string Id);

/// <summary>
/// Changing a discriminator string here or above breaks reading of any JSON already stored with the
/// old tag.
/// </summary>
public sealed record NodeStyleTarget(string Id) : StyleTarget(Id);
public sealed record EdgeStyleTarget(string Id) : StyleTarget(Id);
