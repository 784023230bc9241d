using System;
using System.Collections.Generic;

namespace Torsavan.Layout.Validation;

internal sealed partial class Run
{
    /// <summary>The root of a node's set in a parent map where a root is its own parent.</summary>
    private string Find(Dictionary<string, string> parent, string x) => LooseTwoCheck.Root(parent, x, _meter);

    /// <summary>Joins two sets; the ordinally smaller root becomes the parent, so a set's root is
    /// its least member whatever order the joins come in.</summary>
    private void Union(Dictionary<string, string> parent, string a, string b)
    {
        string ra = Find(parent, a), rb = Find(parent, b);
        if (string.Equals(ra, rb, StringComparison.Ordinal)) return;
        if (string.CompareOrdinal(ra, rb) < 0) parent[rb] = ra;
        else parent[ra] = rb;
    }

    /// <summary>A tree member's free end: a split member's target, a join member's source.</summary>
    private string FreeEnd(TreeInfo t, int i)
    {
        var request = _routes[t.Members[i]].Request;
        return t.Join ? request.From.Value : request.To.Value;
    }

    /// <summary>Whether a member leaves the tree's line free, that is, it is not the straight
    /// member continuing the trunk.</summary>
    private static bool Free(TreeInfo t, int i) => i != t.Straight;

    /// <summary>A loose-bands/1 family refusal found while the loose groups are split.</summary>
    private static void LooseReport(GrowthList<Violation> found, string detail, string[] objects) =>
        found.Add(new Violation(ValidationRule.LooseOutsideFamily, [.. objects], detail));

    /// <summary>Whether the route keeps every end and bend out of the crossing's square.</summary>
    private bool ClearOfSquare(RealizedCrossing c, string edge)
    {
        if (!_routes.TryGetValue(edge, out var route)) return true;
        var square = SquareAt(new P(X.F(c.X), X.F(c.Y)));
        foreach (var p in route.Points)
        {
            _meter.Charge(1);
            if (square.ContainsPoints([p])) return false;
        }
        return true;
    }

    /// <summary>Rebuilds one declared tree from its members' routes by its kind; a kind no rebuild
    /// reads is refused as a record this validator cannot check.</summary>
    private TreeInfo? Rebuild(DrawnTree t, bool twice) => t.Kind switch
    {
        "Fork" or "Join" => CombRebuild(t, twice),
        "Split" or "FanIn" => FamilyRebuild(t, twice),
        "Bus" => BusRebuild(t, twice),
        "IncomingGroup" => IncomingGroupRebuild(t, twice),
        "ProcessFork" => ProcessForkRebuild(t, twice),
        MultiwaySplitKind => MultiwayRebuild(t, twice),
        _ => Unrebuilt(t),
    };

    private TreeInfo? Unrebuilt(DrawnTree t)
    {
        Bad(ValidationRule.TreeRecord, "tree " + t.TreeId + " has kind " + t.Kind + ", which no rebuild of this validator reads", t.TreeId);
        return null;
    }
}
