/*
 * Holds string identifiers for lane-fold rules and their member names, plus an enum that picks a
 * last-resort trunk form. The versioned identifiers end in a slash and a number, and the rest are
 * bare words. Because they are const, the strings are compiled into each caller, so callers must
 * be rebuilt after any change.
 */
using System.Collections.Immutable;
using Torsavan.Layout.Model;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Candidate;

public static class LaneFoldIdentity
{
    public const string LanedFold = "laned-fold/1";
    public const string LaneSerpentine = "lane-serpentine/1";
    public const string LaneColumns = "lane-columns/1";
    public const string LanePhase = "lane-phase/1";
    public const string LanedFoldMember = "lanedFold";
    public const string Serpentine = "serpentine";
    public const string Newspaper = "newspaper";
    public const string NoForm = "none";
    public const string StraightJoin = "straight-join";
    public const string EndAround = "end-around";
    public const string LanedJogs = "laned-jogs/1";
    public const string LanedStacks = "laned-stacks/1";
    public const string LooseClearanceScreen = "loose-clearance-screen/1";
    public const string LaneColumnsMember = "laneColumns";
    public const string ColumnEdge = "column";
    public const string ReturnEdge = "return";
    public const string HandOff = "handoff";
    public const string AcrossAlongAcross = "h-v-h";
    public const string Before = "before";
    public const string After = "after";
}

/// <summary>
/// None is first, so its value is 0 and an unset field of this type reads as None.
/// </summary>
public enum LaneTrunkLastResort
{
    None,
    UnevenColumn,
    LaneBus,
}
