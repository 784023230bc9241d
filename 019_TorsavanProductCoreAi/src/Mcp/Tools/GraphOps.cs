/*
 * Defines input and result records for the graph-editing tools. The Description attributes on
 * their properties supply the wording the tool schemas show for those fields.
 */
using Torsavan.Product.Core.Ai.Mcp;
using System.ComponentModel;

namespace Torsavan.Product.Core.Ai.Mcp.Tools;

/// <summary>
/// Only Id is required. Every other field defaults to null, and for Orient and HdrPos a null value
/// leaves the current setting as it is.
/// </summary>
public sealed record UpdateGroupInput(
    string Id,
    string? Label = null,
    string? Kind = null,
    string? ParentGroupId = null,
    string? Reason = null,
    [property: Description("Swimlane only. \"H\" (horizontal row) or \"V\" (vertical column). Omit to leave unchanged.")] string? Orient = null,
    [property: Description("Swimlane only. Header position: \"T\"/\"B\" for vertical lanes, \"L\"/\"R\" for horizontal. Omit to leave unchanged.")] string? HdrPos = null);

/// <summary>
/// Kind decides whether Id is looked up among nodes or among edges.
/// </summary>
public sealed record StyleTargetInput(
    [property: Description("Either \"node\" or \"edge\".")] string Kind,
    [property: Description("Real id of the target.")] string Id);

/// <summary>
/// Value is always a string, and which form it must take depends on Dim.
/// </summary>
public sealed record StyleChangeInput(
    [property: Description("Style dim: color | line | arrowhead.")] string Dim,
    [property: Description("For color: a value from the product's color vocabulary OR a hex literal (^#[0-9A-Fa-f]{6}$). For line / arrowhead: enum value from the per-product registry.")] string Value);

/// <summary>
/// Relation places TargetId relative to AnchorId. For example, rightOf puts the target to the right
/// of the anchor.
/// </summary>
public sealed record SetLayoutConstraintInput(
    string TargetId,
    [property: Description("rightOf | leftOf | above | below | sameRow | sameColumn.")] string Relation,
    string AnchorId);

/// <summary>
/// TransactionId and Reason are optional, so a result can report Undone alone.
/// </summary>
public sealed record UndoRedoResult(
    bool Undone,
    string? TransactionId = null,
    string? Reason = null);
