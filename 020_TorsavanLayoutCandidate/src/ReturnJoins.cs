using System.Collections.Immutable;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Scoring;

namespace Torsavan.Layout.Candidate;

/// <summary>
/// Tests whether one busy node can gather its loop-back edge ends on one side, under a work budget.
/// </summary>
public static class ReturnJoins
{
    /// <summary>True when some node has more than four edge ends, at least two of them returns,
    /// and its returns can share one side while every other end takes a side of its own; false
    /// when no node does, and null when the budget stops the walk.</summary>
    public static bool? Apply(DomainRequest request, StageBudget budget)
    {
        try
        {
            // With no analysis there are no returns, so no node can reach two returns and the
            // answer is false.
            var returns = request.Analysis?.Returns ?? ImmutableArray<NaturalReturn>.Empty;
            var returnEdges = InputSized.Set(budget, returns.Length, "ReturnJoins.Apply returns", StringComparer.Ordinal);
            foreach (var @return in returns) { budget.Step(); returnEdges.Add(@return.Edge.Value); }
            // Incoming counts every end touching the node, inbound and outbound alike, so it is
            // the node's end count.
            var counts = InputSized.Map<string, (int Incoming, int Returns)>(budget,
                request.Nodes.Length, "ReturnJoins.Apply counts", StringComparer.Ordinal);
            foreach (var edge in request.Edges)
            {
                budget.Step();
                // Self-loops are left out, both here and when sides are collected below, so they
                // never count as ends.
                if (edge.From == edge.To) continue;
                var inbound = counts.GetValueOrDefault(edge.To.Value);
                counts[edge.To.Value] = (inbound.Incoming + 1,
                    inbound.Returns + (returnEdges.Contains(edge.Id.Value) ? 1 : 0));
                var outbound = counts.GetValueOrDefault(edge.From.Value);
                counts[edge.From.Value] = (outbound.Incoming + 1, outbound.Returns);
            }
            foreach (var node in request.Nodes)
            {
                budget.Step();
                var value = counts.GetValueOrDefault(node.Id.Value);
                // The returns take one side together, so the node needs ends minus returns plus
                // one sides; more than four cannot fit. Example: 6 ends, 3 returns needs 4 sides
                // and passes; 6 ends, 2 returns needs 5 and is skipped.
                if (value.Incoming <= 4 || value.Returns < 2 || value.Incoming - value.Returns + 1 > 4)
                    continue;
                // Return ends are gathered apart from every other end of the node: the returns
                // must share one side, every other end needs a side of its own.
                var returnSides = InputSized.List<PhysicalPlace?>(budget, value.Returns,
                    "ReturnJoins.Apply return sides");
                var otherSides = InputSized.List<PhysicalPlace?>(budget, value.Incoming - value.Returns,
                    "ReturnJoins.Apply other sides");
                foreach (var edge in request.Edges)
                {
                    budget.Step();
                    if (edge.From == edge.To) continue;
                    if (edge.To == node.Id)
                    {
                        if (returnEdges.Contains(edge.Id.Value)) returnSides.Add(edge.ToSide);
                        else otherSides.Add(edge.ToSide);
                    }
                    // Outbound ends always count as other ends, even when the edge is itself a
                    // return.
                    if (edge.From == node.Id) otherSides.Add(edge.FromSide);
                }
                // The first node that fits ends the walk; later nodes are not examined.
                if (Eligible(value.Incoming, value.Returns, returnSides, otherSides)) return true;
            }
            return false;
        }
        catch (StageBudget.StopException) { return null; }
    }

    /// <summary>
    /// Repeats the count test, so direct callers get the same bounds as Apply.
    /// </summary>
    public static bool Eligible<TSide>(int ends, int returns,
        IReadOnlyList<TSide?> returnSides, IReadOnlyList<TSide?> otherSides)
        where TSide : struct, Enum
    {
        if (ends <= 4 || returns < 2 || ends - returns + 1 > 4) return false;
        TSide? side = null;
        foreach (var supplied in returnSides)
        {
            // An end with no side yet constrains nothing and is skipped.
            if (supplied is not { } value) continue;
            if (side is { } existing && !EqualityComparer<TSide>.Default.Equals(existing, value)) return false;
            side = value;
        }
        var used = new HashSet<TSide>();
        // The shared return side is claimed first, so no other end may take it.
        if (side is { } component) used.Add(component);
        foreach (var supplied in otherSides)
        {
            if (supplied is not { } value) continue;
            // Two other ends on one side, or one on the return side, make the node ineligible.
            if (!used.Add(value)) return false;
        }
        return true;
    }
}
