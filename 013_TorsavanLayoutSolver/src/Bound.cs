
namespace Torsavan.Layout.Solver;

/// <summary>
/// One side of a variable's feasible interval. The absence of a finite side means exactly
/// that — an unbounded side, never a magic sentinel value.
/// </summary>
public readonly record struct Bound : IEquatable<Bound>
{
    private readonly Dyadic _value;
    private readonly bool _isFinite;

    private Bound(Dyadic value, bool isFinite)
    {
        _value = value;
        _isFinite = isFinite;
    }

    /// <summary>
    /// default(Bound) has _isFinite false, so the default value is Unbounded.
    /// </summary>
    public static Bound Unbounded => default;

    public static Bound Finite(Dyadic value) => new(value, true);

    public bool IsFinite => _isFinite;

    public Dyadic Value => _isFinite
        ? _value
        : throw new InvalidOperationException("This side is unbounded and has no finite value.");

    public bool TryGetValue(out Dyadic value)
    {
        // On an unbounded side this yields default(Dyadic); only the return value says whether it
        // is meaningful.
        value = _value;
        return _isFinite;
    }
}
