using System.Collections.Generic;
using System.ComponentModel;
using Torsavan.Product.Core.Ai.Models.ChangeOps;
using Microsoft.Extensions.DependencyInjection;
using ModelContextProtocol.Server;

namespace Torsavan.Product.Core.Ai.Mcp.Tools;

// MCP tool inputs. Each is just a record or value type; the attribute supplier
// derives the JSON-schema from the record fields and properties.

/// <summary>A single node to add via <c>createNodes</c>.</summary>
public sealed record AddNodeInput(
    [property: Description("Node kind token, one of the kinds this product's registry lists. An unlisted kind is rejected with the valid list.")]
    string Kind,
    [property: Description("Visible text on the node.")]
    string Label,
    [property: Description("Real id of an existing group OR an id returned by an earlier addGroups call in this turn.")]
    string? GroupId = null,
    [property: Description("Optional rationale; saved on the change event.")]
    string? Reason = null,
    [property: Description("Optional node icon, OFF by default: leave unset unless the user explicitly asks for icons (\"add icons\", \"with icons\", or names an icon for a step). Do not add icons on your own initiative. When the user asks, a lucide.dev name in kebab-case (e.g. \"user\", \"credit-card\", \"database\", \"check\", \"mail\") shown on the node; pick a meaningful icon per step and omit it on decision nodes. Any valid lucide name is accepted; unknown names are ignored.")]
    string? IconName = null);

/// <summary>One entry in the <c>createNodes</c> result.</summary>
public sealed record AddedNode(string Id, string Label);

/// <summary>Result for <c>createNodes</c>. <c>Added</c> is parallel to each input <see cref="AddNodeInput"/>.</summary>
public sealed record AddNodesResult(
    [property: Description("One entry per input node, in input order. Use the returned id in subsequent calls within this turn.")]
    IReadOnlyList<AddedNode> Added);

/// <summary>A single node to update via <c>updateNode</c>.</summary>
public sealed record UpdateNodeInput(
    [property: Description("Real id of the node to update.")]
    string Id,
    [property: Description("New label; omit to leave unchanged.")]
    string? Label = null,
    [property: Description("New kind token from this product's registry; omit to leave unchanged. An unlisted kind is rejected with the valid list.")]
    string? Kind = null,
    [property: Description("New group id; omit to leave unchanged.")]
    string? GroupId = null,
    string? Reason = null);

/// <summary>A pure-deletion call for <c>removeNodes</c> / <c>removeEdges</c>.</summary>
public sealed record RemoveEntityInput(
    [property: Description("Real id of the entity to remove. removeNodes cascades to dependent edges and orphan overrides.")]
    string Id,
    string? Reason = null);
