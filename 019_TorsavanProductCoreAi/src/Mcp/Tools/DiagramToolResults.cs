/*
 * Result records for the edge-adding and group-adding tools, listing the ids of what was added.
 */
namespace Torsavan.Product.Core.Ai.Mcp.Tools;

public sealed record AddEdgesResult(System.Collections.Generic.IReadOnlyList<AddedEdge> Added);

public sealed record AddedEdge(string Id);

public sealed record AddGroupsResult(System.Collections.Generic.IReadOnlyList<AddedGroup> Added);

public sealed record AddedGroup(string Id, string Label);
