namespace Torsavan.Layout.Optimizer;

using Torsavan.Layout.Solver;

/// <summary>The kernel's input after it has been validated.</summary>
/// <remarks>
/// <para>
/// Admission is the kernel's first line of defence. It ends with a problem that is admitted
/// or a refusal, so nothing past it has to ask what it was handed. Indices are assigned in
/// the input order.
/// </para>
/// <para>
/// The coefficients are kept two ways. <c>C</c> covers every variable, with the origin's entry
/// balancing the sum of the others, and <c>CNonOrigin</c> holds the non-origin coefficients
/// alone. <c>From</c>, <c>To</c> and <c>W</c> describe the constraints.
/// </para>
/// <para>
/// The lists are also exposed behind a read-only facade. The admitted record does not leave
/// the kernel.
/// </para>
/// </remarks>
internal sealed record AdmittedProblem(string[] Ids, long[] C, long[] CNonOrigin, string[] ConstraintIds, int[] From, int[] To, Dyadic[] W, long Demand)
{
    /// <summary>The number of variables.</summary>
    public int N => Ids.Length;

    /// <summary>The number of constraints.</summary>
    public int M => From.Length;

    /// <summary>The N-1 non-origin coefficients.</summary>
    public FixedList<long> NonOriginCoefficients { get; } = new(CNonOrigin);

    /// <summary>The start of constraint j.</summary>
    public FixedList<int> FromList { get; } = new(From);

    /// <summary>The end of constraint j.</summary>
    public FixedList<int> ToList { get; } = new(To);

    /// <summary>The dyadic weight of constraint j.</summary>
    public FixedList<Dyadic> WeightList { get; } = new(W);
}
