using System.Collections.Generic;

namespace Torsavan.Layout.Candidate;

/// <summary>A work tap that counts charges on every open tape, run-length encoded by unit size. The counts per base unit are the only output.</summary>
public sealed class ChargeTapes : IChargeRecorder
{
    /// <summary>The tap installed before this one; every charge is forwarded to it unchanged.</summary>
    public IChargeRecorder? Next { get; init; }

    public void Charged(long units)
    {
        // The next tap sees the charge before any tape records it, so a chain of taps counts every
        // charge once per tap.
        Next?.Charged(units);
        // A charge of the same size as the last run lengthens that run: charges of 3, 3, 5 leave
        // the tape as (2,3),(1,5).
        foreach (var b in _open)
            if (b.Count > 0 && b[b.Count - 1].Units == units) b[b.Count - 1] = (b[b.Count - 1].Count + 1, units);
            else b.Add((1, units));
    }

    /// <summary>A consumer opens a tape before visiting identities and stops it afterwards; tapes nest, and each charge is counted against every open one. Charged is the only entry into a tape, so nothing is counted outside one.</summary>
    internal List<(long Count, long Units)> Start()
    {
        var t = new List<(long, long)>();
        _open.Add(t);
        return t;
    }

    /// <summary>
    /// Removes by reference equality, so stopping a tape leaves other open tapes, even empty ones,
    /// untouched.
    /// </summary>
    internal void Stop(List<(long Count, long Units)> tape) => _open.Remove(tape);

    private readonly List<List<(long Count, long Units)>> _open = new();
}
