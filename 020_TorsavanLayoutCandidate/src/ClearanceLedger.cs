using System;
using System.Collections.Generic;
using System.Linq;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Candidate;

/// <summary>A sound requirement that two adjacent cells on one axis keep at least a given exact space: the successor's coordinate minus the predecessor's is at least Weight. Weight counts base units and may be fractional. From and To name the separation's two ends, null standing for the box edge; Axis keeps requirements on different axes apart even when their ends carry equal names.</summary>
public sealed record ClearanceDemand(Axis Axis, string? From, string? To, Dyadic Weight, string Why);

/// <summary>A generated requirement. SideFixedInRound is when its side became part of the ledger and never changes afterwards, and remains that round when the same separation is later reported with a larger weight. History records every weight the row has held, with its round and justification.</summary>
public sealed class ClearanceRow
{
    internal ClearanceRow(ClearanceDemand demand, int round)
    {
        Axis = demand.Axis; From = demand.From; To = demand.To; Weight = demand.Weight;
        // Strengthening never touches this round, so it always stays the round the side was first
        // fixed in.
        SideFixedInRound = round;
        // Wraps a one-element array as the first history entry; Strengthen appends to it without
        // mutating earlier snapshots.
        History = System.Runtime.InteropServices.ImmutableCollectionsMarshal.AsImmutableArray([(round, demand.Weight, demand.Why)]);
    }

    public Axis Axis { get; }
    public string? From { get; }
    public string? To { get; }
    public Dyadic Weight { get; private set; }
    public int SideFixedInRound { get; }
    public System.Collections.Immutable.ImmutableArray<(int Round, Dyadic Weight, string Why)> History { get; private set; }

    public string Identity => ClearanceLedger.IdentityOf(Axis, From, To);

    internal void Strengthen(Dyadic weight, int round, string why)
    {
        Weight = weight;
        History = History.Add((round, weight, why));
    }

    public override string ToString() =>
        Identity + " side " + (From ?? "O") + "<" + (To ?? "O") + " weight " + Weight.ToFractionString()
        + " fixed in round " + Inv.S(SideFixedInRound)
        + (History.Length > 1 ? " strengthened " + string.Join(",", History.Skip(1).Select(h => Inv.S(h.Round) + ":" + h.Weight.ToFractionString())) : "");
}

/// <summary>The per-identity weights a candidate stage has been shown. The side is fixed by the first demand for an identity and the weight is the maximum ever shown. This ledger only accepts a sound demand and reports what a round should do with it, so it is testable without ever asking a solver for a solution.</summary>
public sealed class ClearanceLedger
{
    public IReadOnlyList<ClearanceRow> Rows => _rows;
    public IEnumerable<ClearanceRow> On(Axis axis) => _rows.Where(r => r.Axis == axis);

    /// <summary>The identity of a separation: the axis and the two ends in ordinal order, a missing end written as O, so both orders of one pair share one identity.</summary>
    public static string IdentityOf(Axis axis, string? a, string? c)
    {
        var x = a ?? "O";
        var y = c ?? "O";
        // Ordinal ordering makes the identity independent of culture and of which end is reported
        // first: ("b","a") and ("a","b") both give X:a|b.
        if (string.CompareOrdinal(x, y) > 0) (x, y) = (y, x);
        return $"{axis}:{x}|{y}";
    }

    internal ClearanceOffer Offer(ClearanceDemand d, int round, StageBudget b)
    {
        // Every offer is charged, seeds included, so a long seed list can exhaust the budget
        // before the first solve.
        b.Step();
        var id = IdentityOf(d.Axis, d.From, d.To);
        if (!_byIdentity.TryGetValue(id, out var existing))
        {
            var row = new ClearanceRow(d, round);
            _rows.Add(row);
            _byIdentity[id] = row;
            return ClearanceOffer.Added;
        }
        // The identity is the same for both orders of a pair, so a differing From means the demand
        // asks for the opposite side of a fixed row.
        if (!string.Equals(existing.From, d.From, StringComparison.Ordinal))
            return ClearanceOffer.SideContradiction;
        // An equal weight counts as no progress, so weights only ever strictly increase and a
        // repeated demand ends the construction.
        if (d.Weight <= existing.Weight)
            return ClearanceOffer.NoProgress;
        existing.Strengthen(d.Weight, round, d.Why);
        return ClearanceOffer.Strengthened;
    }

    private readonly List<ClearanceRow> _rows = new();
    private readonly Dictionary<string, ClearanceRow> _byIdentity = new(StringComparer.Ordinal);
}
