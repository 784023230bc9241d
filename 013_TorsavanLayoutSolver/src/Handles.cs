using System.Globalization;

namespace Torsavan.Layout.Solver;

/// <summary>
/// An identity nobody else holds one of: the process-unique number a system stamps on its
/// handles, so a handle made by one system means nothing to another.
/// </summary>
internal sealed class SystemIdentity
{
    private static long s_next;

    private SystemIdentity(long number)
    {
        Number = number;
    }

    public long Number { get; }

    /// <summary>
    /// Interlocked gives concurrent systems distinct numbers, starting at 1.
    /// </summary>
    public static SystemIdentity Next() => new(Interlocked.Increment(ref s_next));

    public override string ToString() => "system #" + Number.ToString(CultureInfo.InvariantCulture);
}

/// <summary>
/// A solved quantity: its ordinal and the system that owns it.
/// Meaningful only with that system.
/// </summary>
public readonly record struct Variable : IEquatable<Variable>
{
    /// <summary>
    /// Owner is matched by reference, not by Number. A default Variable has a null owner and
    /// matches no system.
    /// </summary>
    internal Variable(int ordinal, SystemIdentity owner)
    {
        Ordinal = ordinal;
        Owner = owner;
    }

    /// <summary>
    /// Record equality includes Owner, so equal ordinals from different systems are unequal.
    /// </summary>
    public int Ordinal { get; }

    internal SystemIdentity Owner { get; }

    public override string ToString() => "v" + Ordinal.ToString(CultureInfo.InvariantCulture);
}

/// <summary>
/// A constraint's handle: its ordinal and the system that owns it. Meaningful only
/// with that system.
/// </summary>
public readonly record struct ConstraintHandle : IEquatable<ConstraintHandle>
{
    internal ConstraintHandle(int ordinal, SystemIdentity owner)
    {
        Ordinal = ordinal;
        Owner = owner;
    }

    public int Ordinal { get; }

    internal SystemIdentity Owner { get; }

    public override string ToString() => "c" + Ordinal.ToString(CultureInfo.InvariantCulture);
}
