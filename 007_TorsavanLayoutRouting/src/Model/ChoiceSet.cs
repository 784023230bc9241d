/*
 * Stores one optional route-and-label choice per edge index and keeps two counters in step with
 * the array, so completeness needs no scan. ChosenCount tracks filled slots, and LabelsPending
 * tracks filled slots whose edge has a label but no placement yet. Each mutator adjusts both
 * counters only for the slot it changes, so choices can be undone in any order.
 */
using System.Collections.Immutable;

namespace Torsavan.Layout.Routing.Model;

/// <summary>The append-only/backtracking assignment of routes and labels.</summary>
internal sealed class ChoiceSet : IChoiceView
{
    private readonly EdgeChoice?[] _choices;
    private int _labelsPending;

    public ChoiceSet(int edgeCount) => _choices = new EdgeChoice?[edgeCount];

    public int EdgeCount => _choices.Length;
    public int ChosenCount { get; private set; }
    public int LabelsPending => _labelsPending; // labeled edges without a label

    public EdgeChoice? Get(int edgeIndex) => _choices[edgeIndex];

    public void Set(EdgeChoice choice)
    {
        ArgumentNullException.ThrowIfNull(choice);
        // Clearing first undoes the old slot's counts, so replacing an existing choice leaves
        // ChosenCount unchanged instead of counting the edge twice.
        Clear(choice.EdgeIndex);
        _choices[choice.EdgeIndex] = choice;
        ChosenCount++;
        if (IsPending(choice)) _labelsPending++;
    }

    public void SetRoute(RouteShape route) => Set(new EdgeChoice(route));

    public void SetLabel(LabelPlacement label)
    {
        ArgumentNullException.ThrowIfNull(label);
        // A label is only added on top of a decided route, and only once; replacing it needs
        // ClearLabel first.
        var current = _choices[label.EdgeIndex]
            ?? throw new InvalidOperationException("The edge's route is undecided.");
        if (current.Label is not null)
            throw new InvalidOperationException("The edge's label is already decided.");
        _choices[label.EdgeIndex] = new EdgeChoice(current.Route, label);
        _labelsPending--;
    }

    public void ClearLabel(int edgeIndex)
    {
        var current = _choices[edgeIndex];
        if (current?.Label is null) return;
        _choices[edgeIndex] = new EdgeChoice(current.Route);
        _labelsPending++;
    }

    public void Clear(int edgeIndex)
    {
        var current = _choices[edgeIndex];
        if (current is null) return;
        if (IsPending(current)) _labelsPending--;
        ChosenCount--;
        _choices[edgeIndex] = null;
    }

    public bool IsComplete => ChosenCount == _choices.Length && _labelsPending == 0;

    /// <summary>The complete assignment in edge order.</summary>
    public ImmutableArray<EdgeChoice> ToImmutableComplete()
    {
        if (!IsComplete)
            throw new InvalidOperationException("The assignment is incomplete.");
        var builder = ImmutableArray.CreateBuilder<EdgeChoice>(_choices.Length);
        foreach (var choice in _choices)
            builder.Add(choice!);
        return builder.MoveToImmutable();
    }

    private static bool IsPending(EdgeChoice choice) =>
        choice.Edge.HasLabel && choice.Label is null;
}
