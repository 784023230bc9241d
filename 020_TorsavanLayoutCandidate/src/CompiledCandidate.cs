namespace Torsavan.Layout.Candidate;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

using System.Security.Cryptography;
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Optimizer;
using Torsavan.Layout.Solver;

public sealed record CompiledConstraint(
    string Id, VarKey? From, VarKey? To, Dyadic Weight, Provenance Provenance);

/// <summary>One axis's compiled problem: each constraint reads
/// "to − from ≥ weight", and a missing endpoint names the origin.</summary>
public sealed class CompiledAxis
{
    /// <summary>The reserved variable id of the origin coordinate; it comes
    /// first in the kernel's variable list, ahead of <see cref="Order"/>.</summary>
    public const string OriginName = "origin";
    internal CompiledAxis(Axis axis, ImmutableArray<VarKey> order,
        ImmutableArray<long> coefficients, Dyadic objectiveConstant,
        ImmutableArray<CompiledConstraint> constraints)
    {
        Axis = axis; Order = order; Coefficients = coefficients;
        ObjectiveConstant = objectiveConstant; Constraints = constraints;
    }
    public Axis Axis { get; }
    /// <summary>Axis-local variables, listed after the origin in the kernel.</summary>
    public ImmutableArray<VarKey> Order { get; }
    /// <summary>Objective coefficients, one per variable of <see cref="Order"/>.</summary>
    public ImmutableArray<long> Coefficients { get; }
    /// <summary>Additive constant the solver drops; the realized length adds
    /// it back to the solver objective.</summary>
    public Dyadic ObjectiveConstant { get; }
    /// <summary>The realized drawing length of this axis: the solver objective
    /// plus <see cref="ObjectiveConstant"/>.</summary>
    public Dyadic RealizedLength(Dyadic kernelObjective)
    {
        // exactly representable sum in the conventional domain; a failed
        // addition (pathological magnitudes) cannot be certified and must
        // not silently produce a different figure.
        if (!Dyadic.TryAdd(kernelObjective, ObjectiveConstant, out var sum)) { throw new System.InvalidOperationException("the realized length leaves the Dyadic domain"); }
        return sum;
    }
    public ImmutableArray<CompiledConstraint> Constraints { get; }
    public Provenance ProvenanceOf(string constraintId)
        => Constraints.First(c => string.Equals(c.Id, constraintId, StringComparison.Ordinal)).Provenance;
    public KernelProblem ToKernel()
    {
        // The origin must come first, ahead of Order, so that the kernel's variable names line up
        // as origin followed by the axis-local variables.
        var names = new List<string> { OriginName };
        names.AddRange(Order.Select(v => v.Name));
        // Coefficients are copied into a fresh array, so the kernel problem gets its own copy and
        // never the immutable array's storage.
        var coeffs = Coefficients.AsSpan().ToArray();
        var cons = new List<KernelConstraint>();
        cons.AddRange(Constraints.Select(c => new KernelConstraint(
            c.Id, c.From?.Name ?? OriginName, c.To?.Name ?? OriginName, ToConstant(c.Weight))));
        return new KernelProblem(new ReadOnlyCollection<string>(names), new ReadOnlyCollection<long>(coeffs), new ReadOnlyCollection<KernelConstraint>(cons));
    }
    /// <summary>Deterministic text for identity.</summary>
    public string Serialize()
    {
        var sb = new System.Text.StringBuilder();
        sb.Append("axis ").Append(Axis).Append('\n');
        sb.Append("objective constant ").Append(ObjectiveConstant.ToFractionString()).Append('\n');
        // Order and Coefficients are indexed together, so they must have equal lengths.
        for (var i = 0; i < Order.Length; i++) { sb.Append("var ").Append(Order[i].Name).Append(' ').Append(Inv.S(Coefficients[i])).Append('\n'); }
        // each constraint line carries its provenance so the identity
        // payload names every constraint's origin.
        foreach (var c in Constraints) { sb.Append(c.Id).Append(' ').Append(c.To?.Name ?? OriginName).Append(" - ").Append(c.From?.Name ?? OriginName).Append(" >= ").Append(c.Weight.ToFractionString()).Append(" ; ").Append(c.Provenance).Append('\n'); }
        return sb.ToString();
    }

    internal static KernelConstant ToConstant(Dyadic d)
    {
        var m = d.Mantissa; var e = d.Exponent;
        // A negative exponent becomes the denominator 2^-e and a non-negative one scales the
        // mantissa, so mantissa 3 with exponent -2 gives 3/4, and mantissa 3 with exponent 2 gives
        // 12/1.
        return e < 0 ? new KernelConstant(m, BigInteger.One << -e) : new KernelConstant(m * (BigInteger.One << e), BigInteger.One);
    }
}

/// <summary>One closure atom: a variable, or constant content when no
/// variable is given.</summary>
public sealed record AtomRef(string What, VarKey? Variable)
{ public bool IsConstant => Variable is null; }

public sealed record ControlRestriction(NodeId Node, Axis Axis, Dyadic Value);

public sealed class CompileOutcome
{
    private CompileOutcome(CompiledCandidate? compiled, CompileRefusal? refusal, string detail)
    { Compiled = compiled; Refusal = refusal; Detail = detail; }
    public CompiledCandidate? Compiled { get; }
    public CompileRefusal? Refusal { get; }
    public string Detail { get; }
    /// <summary>
    /// Exactly one of Compiled and Refusal is set; a success carries an empty detail.
    /// </summary>
    internal static CompileOutcome Ok(CompiledCandidate c) => new(c, null, "");
    internal static CompileOutcome Refuse(CompileRefusal r, string detail) => new(null, r, detail);
}

public sealed class CompiledCandidate
{
    internal CompiledCandidate(Candidate candidate, CompiledAxis x, CompiledAxis y, ImmutableArray<PairEntry> pairs, ImmutableArray<AtomRef> atoms, AdmittedSizes sizes, FoldPlan? plan = null)
    { Plan = plan; Candidate = candidate; X = x; Y = y; Pairs = pairs; Atoms = atoms; Sizes = sizes; }
    public Candidate Candidate { get; }
    public FoldPlan? Plan { get; }
    public AdmittedSizes Sizes { get; }
    internal string AxisIdentity(Axis a, StageBudget budget)
    {
        var axis = Axis(a);
        // The charge counts one unit per variable, one per constraint and one for the axis header,
        // so an axis with 3 variables and 5 constraints costs 9.
        budget.Charge(axis.Order.Length + axis.Constraints.Length + 1);
        // The hashed text joins the sizes context, the departure length, the convention id when
        // one is known, and the serialized axis. A change to any of these, or to the fixed tags,
        // gives a different identity.
        return System.Convert.ToHexStringLower(SHA256.HashData(CodeUnitText.Canonical(
            "torsavan-solved-axis/a4\ncontext " + Sizes.ContextIdentity
            + "\nprofile drawing-convention-v4.5-r4\nD " + Candidate.DepartureLength.ToFractionString()
            + (ConventionProfiles.IdOf(Candidate.Profile) is string pid ? "\nconvention " + pid : "")
            + "\n" + axis.Serialize())));
    }
    public CompiledAxis X { get; }
    public CompiledAxis Y { get; }
    public ImmutableArray<PairEntry> Pairs { get; }
    public ImmutableArray<AtomRef> Atoms { get; }
    /// <summary>
    /// Only the default axis value maps to X; every other value, not just the second axis, maps to
    /// Y.
    /// </summary>
    public CompiledAxis Axis(Axis a) => a == default(Axis) ? X : Y;
    public IEnumerable<CompiledConstraint> AllConstraints => X.Constraints.Concat(Y.Constraints);
    public string Serialize() => X.Serialize() + Y.Serialize();
}

/// <summary>Drawing facts: node heights and widths, edge label font sizes
/// and lane header font sizes.</summary>
public sealed record DrawingFacts(
    ImmutableDictionary<NodeId, (Dyadic Height, long? Width)> Nodes,
    ImmutableDictionary<EdgeId, Dyadic> LabelFontPt,
    ImmutableDictionary<LaneId, Dyadic> HeaderFontPt)
{
    /// <summary>
    /// Every node is 12 high and 1 wide, labelled edges get 10pt and lanes with headers get 14pt.
    /// Edges without labels and lanes without headers get no entry.
    /// </summary>
    public static DrawingFacts TestDefaults(DomainRequest r) => new(
        r.Nodes.ToImmutableDictionary(n => n.Id, _ => (Height: Dyadic.FromInteger(12L), Width: (long?)1L)),
        r.Edges.Where(e => e.HasLabel).ToImmutableDictionary(e => e.Id, _ => Dyadic.FromInteger(10L)),
        r.Lanes.Where(l => l.HasHeader).ToImmutableDictionary(l => l.Id, _ => Dyadic.FromInteger(14L)));
}
