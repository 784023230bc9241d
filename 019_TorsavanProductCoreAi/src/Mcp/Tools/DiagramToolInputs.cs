/*
 * Input records for diagram tools that add edges, update edges and add groups. Constructor
 * parameters carry Description text for tool callers, and optional members default to null so
 * callers can omit them.
 */
using System.ComponentModel;
using System.Text.Json.Serialization;

namespace Torsavan.Product.Core.Ai.Mcp.Tools;

/// <summary>
/// Only From has a JSON name set explicitly on its property; the other members are named by the
/// serializer's settings.
/// </summary>
public sealed record AddEdgeInput(
    [Description("Real id of the source node.")][property: JsonPropertyName("from")] string From,
    [Description("Real id of the destination node.")] string To,
    [Description("Optional mid-edge label (e.g. yes / no on a decision branch).")] string Label = null,
    [Description("Optional anchor side on the source node.")] string FromAnchor = null,
    [Description("Optional anchor side on the destination node.")] string ToAnchor = null,
    string Reason = null);

/// <summary>
/// Only Id is required; every other member defaults to null, and no member carries Description
/// text.
/// </summary>
public sealed record UpdateEdgeInput(
    string Id,
    [property: JsonPropertyName("from")] string From = null,
    string To = null,
    string Label = null,
    string FromAnchor = null,
    string ToAnchor = null,
    string Reason = null);

public sealed record AddGroupInput(
    [Description("Visible name of the group (a swimlane's title).")] string Label,
    [Description("Group kind token from the product's registry.")] string Kind,
    [Description("Real id of the parent group, or omit for a top-level group.")] string ParentGroupId = null,
    string Reason = null,
    [Description("Swimlane only. \"H\" (horizontal row) or \"V\" (vertical column). Omit for the default.")] string Orient = null,
    [Description("Swimlane only. Header position: \"T\"/\"B\" for vertical lanes, \"L\"/\"R\" for horizontal. Omit for the default.")] string HdrPos = null);
