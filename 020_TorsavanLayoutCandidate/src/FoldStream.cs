using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Torsavan.Layout.Optimizer;

namespace Torsavan.Layout.Candidate;

/// <summary>
/// The candidates of one fold composition, offered one at a time. The stream walks the port
/// vectors (per boundary, side ports or, at a serpentine boundary, flow ports; vector 0 is all
/// side ports) and, under each, the band tuples: one retained band proposal per band, counted
/// from (0, ..., 0). A composed candidate is offered by <see cref="Next"/>; a caller that rejects
/// it calls <see cref="Rejected"/> and the last band's next proposal is tried. A band whose
/// retained proposals run out carries into the band before it, and band 0 running out ends the
/// port vector. A refused composition ends its port vector too. When nothing more is offered,
/// <see cref="Final"/> holds the last refusal.
/// </summary>
public sealed class FoldStream
{
    private readonly FoldUnit _unit;
    private readonly FoldComposition _c;
    private readonly int[] _picks;
    private int _vector;
    private int _place;
    private FoldComposed? _final;

    public FoldStream(FoldUnit unit, FoldComposition c)
    {
        ArgumentNullException.ThrowIfNull(unit);
        ArgumentNullException.ThrowIfNull(c);
        _unit = unit;
        _c = c;
        _picks = new int[c.K];
    }

    private int Vectors => 1 << (_c.K - 1);

    /// <summary>The port vector's flow flags, one per boundary.</summary>
    private bool[] Ports(int vector)
    {
        var ports = new bool[_c.K - 1];
        for (int j = 0; j < ports.Length; j++) ports[j] = (vector >> j & 1) != 0;
        return ports;
    }

    /// <summary>Flow ports join bands only end-around, which only a serpentine boundary has.</summary>
    private bool Offered(int vector)
    {
        var ports = Ports(vector);
        for (int j = 0; j < ports.Length; j++)
            if (ports[j] && _c.Forms[j] != FoldUnit.Serpentine) return false;
        return true;
    }

    private void NextVector()
    {
        _vector++;
        Array.Clear(_picks);
    }

    /// <summary>Names the first port vector and band tuple not yet tried.</summary>
    public string NextNotTried => _c + " port vector " + Inv.S(_vector) + ", band tuple (" + string.Join(",", _picks.Select(p => Inv.S(p))) + ")";

    /// <summary>The next composed candidate, or null when the stream has nothing more to offer or
    /// the budget stopped it; <see cref="Final"/> then tells which.</summary>
    public FoldComposed? Next(StageBudget b)
    {
        ArgumentNullException.ThrowIfNull(b);
        var diag = new SortedDictionary<string, string>(StringComparer.Ordinal);
        try
        {
            b.Enter(StagePhase.Factory);
            while (_vector < Vectors)
            {
                b.Step();
                if (!Offered(_vector)) { NextVector(); continue; }
                diag = new SortedDictionary<string, string>(StringComparer.Ordinal);
                var slot = _unit.SlotOf(_c, _place);
                var (composed, exhausted, outcome, detail) = _unit.Attempt(_c, slot, diag, b, Ports(_vector), _picks);
                if (composed is not null)
                {
                    _place++;
                    return composed;
                }
                if (exhausted >= 0)
                {
                    // The exhausted band starts over and the band before it moves on.
                    for (int i = exhausted; i < _picks.Length; i++) _picks[i] = 0;
                    if (exhausted == 0) NextVector();
                    else _picks[exhausted - 1]++;
                }
                else NextVector();
                _final = Refusal(slot, outcome!, detail, diag);
            }
            return null;
        }
        catch (StageBudget.StopException x)
        {
            _final = Refusal(_unit.SlotOf(_c, _place), "Interrupted", x.Phase + " " + x.Stop + "; first not tried " + NextNotTried, diag);
            return null;
        }
    }

    /// <summary>The caller rejected the candidate last offered: the last band's next proposal is
    /// tried next.</summary>
    public void Rejected() => _picks[^1]++;

    /// <summary>The stream's closing result: the last refusal, or the exhaustion of its port
    /// vectors when nothing was refused.</summary>
    public FoldComposed Final => _final ?? Refusal(_unit.SlotOf(_c, _place), "OfferedFoldPlansExhausted",
        "every port vector and band tuple of composition " + _c + " was offered", new SortedDictionary<string, string>(StringComparer.Ordinal));

    private FoldComposed Refusal(ProposalSlot slot, string outcome, string detail, SortedDictionary<string, string> diag) =>
        new(new StructuralProposal
        {
            Slot = slot, Outcome = outcome, Detail = "fold/2 composition " + _c + ": " + detail,
            Diagnostics = diag.ToImmutableSortedDictionary(StringComparer.Ordinal),
        }, null, _c.K);
}
