/*
 * Immutable records describe one candidate layout of the "laned-fold/1" family: bands of nodes,
 * per-lane regions inside band sub-columns, rows within bands, and turns where an edge passes
 * between bands. LanedFoldChoice bundles the four arrays and reports whether they are fully
 * populated.
 */
using System.Collections.Immutable;
using Torsavan.Layout.Model.Identity;

namespace Torsavan.Layout.Candidate;

public sealed record LanedFoldBand(int Index, int Sign, string Form, ImmutableArray<NodeId> Nodes);

// Each lane's nodes in one sub-column of a folded band.
public sealed record LanedFoldRegion(LaneId Lane, int Band, int SubColumn, ImmutableArray<NodeId> Members);

// A row of nodes within a band.
public sealed record LanedFoldRow(int Band, int Row, ImmutableArray<NodeId> Members);

/// <summary>
/// FromBand and ToBand are plain integers, and Complete checks Shape only for null.
/// </summary>
public sealed record LanedFoldTurn(EdgeId Edge, int FromBand, int ToBand, string Shape);

// The lane-multiplex choice; family "laned-fold/1".
public sealed record LanedFoldChoice(
    ImmutableArray<LanedFoldBand> Bands,
    ImmutableArray<LanedFoldRegion> Regions,
    ImmutableArray<LanedFoldRow> Rows,
    ImmutableArray<LanedFoldTurn> Turns)
{
    public string Family => "laned-fold/1";

    /// <summary>
    /// Complete is false when any array is default, or when any record, string, lane or id inside
    /// it is null. Empty arrays still count as complete.
    /// </summary>
    public bool Complete =>
        !Bands.IsDefault && !Regions.IsDefault && !Rows.IsDefault && !Turns.IsDefault
        && Bands.All(f => f is not null && f.Form is not null && !f.Nodes.IsDefault && f.Nodes.All(n => n is not null))
        && Regions.All(r => r is not null && r.Lane is not null && !r.Members.IsDefault && r.Members.All(n => n is not null))
        && Rows.All(r => r is not null && !r.Members.IsDefault && r.Members.All(n => n is not null))
        && Turns.All(t => t is not null && t.Edge is not null && t.Shape is not null);
}
