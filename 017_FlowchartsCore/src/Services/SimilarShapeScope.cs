namespace Flowcharts.Core.Services;

using System;
using System.Collections.Generic;
using Flowcharts.Core.Models;

/// <summary>
/// Which shapes count as "similar" to a clicked node for the canvas "select all similar" action.
///
/// The scope of the set is decided by the clicked node's own state:
/// <list type="bullet">
/// <item><description><b>Grouped</b> (<see cref="FlowchartNodeScopeEntry.IsGrouped"/>): "similar" means <i>same type AND inside the same top-level group</i>. The match set is
/// every grouped node that shares the clicked node's <see cref="FlowchartNodeScopeEntry.TopLevelShapeId"/> and
/// <see cref="FlowchartNodeScopeEntry.ShapeType"/>. Clicking one of several sibling comment boxes inside a group selects all the comment boxes in that group.</description></item>
/// <item><description><b>Ungrouped</b>: "similar" means <i>same shape type AND not in any group</i>. Grouped shapes are excluded entirely, so clicking a
/// comment box outside any group selects only the other ungrouped comment boxes.</description></item>
/// </list>
///
/// <para><b>Disconnected copies count.</b> Shapes with no flow edges still match — the grouped/ungrouped scope and the shared shape type
/// are the only criteria.</para>
/// </summary>
public static class SimilarShapeScope
{
    /// <summary>
    /// Resolves the similar-shape match set for a clicked node. Returns <see langword="null"/> if the
    /// clicked name has no entry in <paramref name="entries"/> (e.g. it was removed from the drawing between hit-test
    /// and lookup) — callers should treat that the same as a no-op.
    ///
    /// <para>Matches are returned in the order of <paramref name="entries"/>, each name once.</para>
    /// </summary>
    public static SimilarShapeSelection? Resolve(
        IReadOnlyList<FlowchartNodeScopeEntry> entries,
        string clickedName)
    {
        var clicked = FindEntry(entries, clickedName);
        if (clicked == null)
        {
            return null;
        }

        var matchNames = new List<string>();
        var seenNames = new HashSet<string>(StringComparer.Ordinal);
        foreach (var entry in entries)
        {
            // Type is checked first because it is the cheaper test and applies in both scopes.
            if (entry.ShapeType != clicked.ShapeType)
            {
                continue;
            }

            // Grouped clicks match only within the same top-level group; ungrouped clicks match
            // only other ungrouped shapes, so the two scopes never mix.
            var inScope = clicked.IsGrouped
                ? entry.IsGrouped && entry.TopLevelShapeId == clicked.TopLevelShapeId
                : !entry.IsGrouped;

            if (!inScope)
            {
                continue;
            }

            // Duplicate names in entries would otherwise appear twice; the first occurrence fixes
            // the position, keeping entry order.
            if (seenNames.Add(entry.Name!))
            {
                matchNames.Add(entry.Name!);
            }
        }

        // The clicked node itself is always in the result, since it passes its own type and scope
        // tests.
        return new SimilarShapeSelection(clicked.ShapeType, clicked.IsGrouped, matchNames);
    }

    private static FlowchartNodeScopeEntry? FindEntry(IReadOnlyList<FlowchartNodeScopeEntry> entries, string nodeName)
    {
        foreach (var entry in entries)
        {
            // Ordinal comparison; the first entry with the name wins when names repeat.
            if (string.Equals(entry.Name, nodeName, StringComparison.Ordinal))
            {
                return entry;
            }
        }
        return null;
    }
}

/// <summary>
/// Result of a similar-shape lookup: the shape type that the user clicked plus the
/// flat list of matching node names (in entry order). <see cref="InGroup"/> mirrors the
/// clicked node's grouped state so callers can branch on it without re-deriving.
/// </summary>
public sealed record SimilarShapeSelection(FlowchartShapeType ShapeType, bool InGroup, IReadOnlyList<string> Names);
