/*
 * Records a lane layout choice as columns (a lane, index, sign and member nodes) and edges
 * (construction, optional corridor, crossings), grouped under one choice whose Complete check
 * rejects any missing identifier.
 */
using System.Collections.Immutable;
using Torsavan.Layout.Model.Identity;

namespace Torsavan.Layout.Candidate;

/// <summary>Deterministic lane columns and their sequence choice recorded before corridor geometry reads.</summary>
public sealed record LaneColumnsColumn(LaneId? Lane, int Index, int Sign, ImmutableArray<NodeId?> Members);
public sealed record LaneColumnsCrossing(LaneId? Lane, int Column, int Gap);
public sealed record LaneColumnsCorridor(LaneId? Lane, int Column, string? Side);
public sealed record LaneColumnsEdge(EdgeId? Edge, string? Construction, LaneColumnsCorridor? Corridor, ImmutableArray<LaneColumnsCrossing?> Crossings);
public sealed record LaneColumnsChoice(ImmutableArray<LaneColumnsColumn?> Columns, ImmutableArray<LaneColumnsEdge?> Edges)
{
    public string Family => "lane-serpentine/1";
    /// <summary>True only when every column, edge, corridor and crossing is fully identified.</summary>
    public bool Complete
    {
        get
        {
            // A default ImmutableArray is treated as incomplete; testing IsDefault before the
            // loops keeps them from enumerating an uninitialized array, which throws.
            if (Columns.IsDefault || Edges.IsDefault) return false;
            foreach (var column in Columns)
            {
                if (column is null || column.Lane is null || column.Members.IsDefault || column.Members.Any(n => n is null))
                    return false;
            }
            foreach (var edge in Edges)
            {
                if (edge is null || edge.Edge is null || edge.Construction is null || edge.Crossings.IsDefault)
                    return false;
                // A null corridor is allowed; only a corridor that is present must carry both a
                // lane and a side.
                if (edge.Corridor is { } corridor && (corridor.Lane is null || corridor.Side is null))
                    return false;
                if (edge.Crossings.Any(x => x is null || x.Lane is null)) return false;
            }
            // Empty but initialized Columns and Edges pass every check, so such a choice counts as
            // complete.
            return true;
        }
    }
}
