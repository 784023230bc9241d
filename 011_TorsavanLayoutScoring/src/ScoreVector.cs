using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Torsavan.Layout.Model;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Scoring;

/// <summary>
/// The L2.13 comparison atom: an integer, an exact dyadic or a text. Atoms order by kind, then integers by
/// value, dyadic atoms by exact rational value, and text by ordinal comparison; equality is value equality.
/// </summary>
internal readonly record struct CanonicalAtom
{
    private readonly byte kind;
    private readonly long atomInteger;
    private readonly Dyadic atomValue;
    private readonly string atomText;

    /// <summary>The kind discriminator of the comparison atom.</summary>
    public const byte IntegerKind = 0;
    /// <summary>The kind discriminator of the comparison atom.</summary>
    public const byte ValueKind = 1;
    /// <summary>The kind discriminator of the comparison atom.</summary>
    public const byte TextKind = 2;

    /// <summary>Construct a comparison atom from its components.</summary>
    public CanonicalAtom(byte Kind, long Integer, Dyadic Value, string Text)
    {
        kind = Kind;
        atomInteger = Integer;
        atomValue = Value;
        atomText = Text;
    }

    /// <summary>The kind discriminator of the comparison atom.</summary>
    public byte Kind { get => kind; init => kind = value; }
    /// <summary>The integer component of the comparison atom.</summary>
    public long Integer { get => atomInteger; init => atomInteger = value; }
    /// <summary>The exact dyadic component of the comparison atom.</summary>
    public Dyadic Value { get => atomValue; init => atomValue = value; }
    /// <summary>The text component of the comparison atom.</summary>
    public string Text { get => atomText; init => atomText = value; }

    /// <summary>Deconstruct the comparison atom into its components.</summary>
    public void Deconstruct(out byte Kind, out long Integer, out Dyadic Value, out string Text)
    {
        Kind = this.Kind;
        Integer = this.Integer;
        Value = this.Value;
        Text = this.Text;
    }

    /// <summary>Create an integer atom.</summary>
    public static CanonicalAtom Of(long i) => new(IntegerKind, i, Dyadic.Zero, default!);
    /// <summary>Create an exact dyadic atom.</summary>
    public static CanonicalAtom Of(Dyadic d) => new(ValueKind, 0, d, default!);
    /// <summary>Create an ordinal text atom.</summary>
    public static CanonicalAtom Of(string s) => new(TextKind, 0, Dyadic.Zero, s);

    /// <summary>Compare atoms by kind, then exact rational value or ordinal text.</summary>
    public static int Compare(CanonicalAtom a, CanonicalAtom b)
    {
        // Kind ranks first, so every integer atom sorts before every dyadic atom, and every dyadic
        // atom before every text atom, whatever their values.
        int ranked = a.Kind.CompareTo(b.Kind);
        if (ranked != 0)
        {
            return ranked;
        }

        return a.Kind switch
        {
            IntegerKind => a.Integer.CompareTo(b.Integer),
            ValueKind => Math.Sign(a.Value.CompareTo(b.Value)),
            _ => Math.Sign(string.CompareOrdinal(a.Text, b.Text)),
        };
    }

    /// <summary>Compare comparison atom sequences lexicographically and by length.</summary>
    public static int CompareSequences(ImmutableArray<CanonicalAtom> a, ImmutableArray<CanonicalAtom> b)
    {
        int shared = Math.Min(a.Length, b.Length);
        for (int i = 0; i < shared; ++i)
        {
            int ranked = Compare(a[i], b[i]);
            if (ranked != 0)
            {
                return ranked;
            }
        }

        // When one sequence is a prefix of the other, the shorter one sorts first. Two empty
        // sequences are equal.
        return a.Length.CompareTo(b.Length);
    }
}

/// <summary>
/// L2.13's canonical geometry encoding as comparison atoms.
/// </summary>
internal static class CanonicalGeometry
{
    /// <summary>
    /// The plan's geometry as atoms: nodes, routes, labels and lanes, each in ordinal id order, each
    /// item its id then its exact coordinates (a route its point count first, a lane its header's
    /// presence before the header).
    /// </summary>
    public static ImmutableArray<CanonicalAtom> Of(PlanDrawing plan)
    {
        var a = new List<CanonicalAtom>();
        foreach (var node in plan.Nodes.Values.OrderBy(n => n.Id, Model.Identity.NodeId.Ordinal))
        {
            a.Add(CanonicalAtom.Of(node.Id.Value));
            AddRect(a, node.Box);
        }
        foreach (var route in plan.Routes.OrderBy(r => r.Id, Model.Identity.EdgeId.Ordinal))
        {
            a.Add(CanonicalAtom.Of(route.Id.Value));
            a.Add(CanonicalAtom.Of(route.Points.Count));
            foreach (var p in route.Points)
            {
                a.Add(CanonicalAtom.Of(p.X));
                a.Add(CanonicalAtom.Of(p.Y));
            }
        }
        foreach (var label in plan.Labels.OrderBy(l => l.Id, Model.Identity.EdgeId.Ordinal))
        {
            a.Add(CanonicalAtom.Of(label.Id.Value));
            AddRect(a, label.Box);
        }
        foreach (var lane in plan.Lanes.OrderBy(l => l.Id, Model.Identity.LaneId.Ordinal))
        {
            a.Add(CanonicalAtom.Of(lane.Id.Value));
            AddRect(a, lane.Bounds);
            a.Add(CanonicalAtom.Of(lane.Header is null ? 0 : 1));
            if (lane.Header is { } header) AddRect(a, header);
        }
        return [.. a];
    }

    private static void AddRect(List<CanonicalAtom> a, Rect<Plan> r)
    {
        a.Add(CanonicalAtom.Of(r.MinX));
        a.Add(CanonicalAtom.Of(r.MinY));
        a.Add(CanonicalAtom.Of(r.MaxX));
        a.Add(CanonicalAtom.Of(r.MaxY));
    }
}

/// <summary>L2.13's comparison order: its ordered terms and its terminal identical result.</summary>
public static class ScoreOrder
{
    // A null input and an incomparable pair each reject, an unestablished semantic version admits no
    // ranked ordering, and true equality is reported as identical, never as a winner. The terms in order:
    // crossings, authored font loss, R1, R2, R3, then raw bends and R4 in the policy's order, actual
    // length, charged growth, joins, and the canonical geometry encoding last.
    /// <summary>Compare two score vectors by their ordered terms and exact identity.</summary>
    public static ComparisonOutcome Compare(ScoreVector a, ScoreVector b)
    {
        // Null is rejected before any term is read, so a null vector never wins or ties.
        if (a == null || b == null)
        {
            return ComparisonOutcome.Reject(ScoreRejection.NullInput, "a score vector is null");
        }

        // The contexts must agree on kind, basis, policy, versions and request identity, and each version
        // must be established; an absent version is not taken as equal.
        ComparisonContext ca = a.Context, cb = b.Context;
        if (ca.Kind != cb.Kind)
        {
            return ComparisonOutcome.Reject(ScoreRejection.IncomparableVectors, $"the context kinds differ: {ca.Kind} and {cb.Kind}");
        }
        if (ca.Basis != cb.Basis)
        {
            return ComparisonOutcome.Reject(ScoreRejection.IncomparableVectors, $"the measurement bases differ: {ca.Basis} and {cb.Basis}");
        }
        if (ca.Policy != cb.Policy || !string.Equals(ca.PolicyId, cb.PolicyId, StringComparison.Ordinal))
        {
            return ComparisonOutcome.Reject(
                ScoreRejection.IncomparableVectors, $"policies differ: '{ca.PolicyId}' and '{cb.PolicyId}'");
        }

        // Zip pairs versions by position and stops at the shorter list, so both contexts are
        // assumed to list their required versions in the same order.
        foreach (var ((name, va), (_, vb)) in ca.RequiredVersions().Zip(cb.RequiredVersions()))
        {
            if (va != vb)
            {
                return ComparisonOutcome.Reject(ScoreRejection.IncomparableVectors, $"the {name} differs: '{va}' and '{vb}'");
            }
        }
        // Identity is checked after the versions, so a version mismatch is reported first when
        // both differ.
        if (!string.Equals(ca.Identity, cb.Identity, StringComparison.Ordinal))
        {
            return ComparisonOutcome.Reject(ScoreRejection.IncomparableVectors, "the vectors score different requests");
        }

        // Establishment is checked only after the versions are shown to be equal, so checking one
        // side covers both.
        foreach ((string name, SemanticVersion v) in ca.RequiredVersions())
        {
            if (!v.IsEstablished)
            {
                return ComparisonOutcome.Reject(
                    ScoreRejection.UnestablishedSemanticVersion, $"the {name} is unestablished; an absent version is not taken as equal");
            }
        }

        int ranked;
        // Each term returns as soon as it differs, so a later term can decide only when all
        // earlier terms are equal. A negative result means a ranks before b.
        if ((ranked = a.Crossings.CompareTo(b.Crossings)) != 0)
        {
            return ComparisonOutcome.Of(ranked, DecidingTerm.Crossings);
        }
        if ((ranked = a.AuthoredFontLoss.CompareTo(b.AuthoredFontLoss)) != 0)
        {
            return ComparisonOutcome.Of(ranked, DecidingTerm.AuthoredFontLoss);
        }
        if ((ranked = a.R1.CompareTo(b.R1)) != 0)
        {
            return ComparisonOutcome.Of(ranked, DecidingTerm.R1);
        }
        if ((ranked = a.R2.CompareTo(b.R2)) != 0)
        {
            return ComparisonOutcome.Of(ranked, DecidingTerm.R2);
        }
        if ((ranked = a.R3.CompareTo(b.R3)) != 0)
        {
            return ComparisonOutcome.Of(ranked, DecidingTerm.R3);
        }

        // The two policies' orders differ only in this pair: raw bends before R4 under the
        // reading-forward DAG v2 policy, R4 before raw bends otherwise.
        if (ca.Policy == ComparisonPolicy.ReadingForwardDagV2)
        {
            if ((ranked = a.RawBends.CompareTo(b.RawBends)) != 0)
            {
                return ComparisonOutcome.Of(ranked, DecidingTerm.RawBends);
            }
            if ((ranked = a.R4.CompareTo(b.R4)) != 0)
            {
                return ComparisonOutcome.Of(ranked, DecidingTerm.R4);
            }
        }
        else
        {
            if ((ranked = a.R4.CompareTo(b.R4)) != 0)
            {
                return ComparisonOutcome.Of(ranked, DecidingTerm.R4);
            }
            if ((ranked = a.RawBends.CompareTo(b.RawBends)) != 0)
            {
                return ComparisonOutcome.Of(ranked, DecidingTerm.RawBends);
            }
        }

        if ((ranked = a.ActualLength.CompareTo(b.ActualLength)) != 0)
        {
            return ComparisonOutcome.Of(ranked, DecidingTerm.ActualLength);
        }
        if ((ranked = a.ChargedGrowth.CompareTo(b.ChargedGrowth)) != 0)
        {
            return ComparisonOutcome.Of(ranked, DecidingTerm.ChargedGrowth);
        }
        if ((ranked = a.Joins.CompareTo(b.Joins)) != 0)
        {
            return ComparisonOutcome.Of(ranked, DecidingTerm.Joins);
        }
        // Canonical geometry is the final tie-break, so only vectors whose geometry encodes
        // identically are reported as identical.
        if ((ranked = CanonicalAtom.CompareSequences(a.CanonicalGeometry, b.CanonicalGeometry)) != 0)
        {
            return ComparisonOutcome.Of(ranked, DecidingTerm.CanonicalGeometry);
        }

        return ComparisonOutcome.Of(0, DecidingTerm.Identical);
    }
}
