namespace Torsavan.Layout.Model.Identity;

/// <summary>The model-wide identity base. Equality is record sealing-aware (exact runtime type and canonical fields); ordering is the model-wide total order.</summary>
#pragma warning disable CA1067 // ordering and record-sealing equality are deliberate closed-hierarchy semantics
public abstract record ModelIdentity : IComparable<ModelIdentity>, IEquatable<ModelIdentity>
{
    /// <summary>The identity's kind; the model-wide order compares kind first.</summary>
    public abstract IdentityKind Kind { get; }

    /// <summary>
    /// Must write exactly the fields CompareFields orders by, so equal encodings mean equal
    /// identities.
    /// </summary>
    internal abstract void WriteFields(CanonicalWriter writer);

    /// <summary>
    /// Called only after kinds compare equal, so the cast to the concrete type inside overrides is
    /// valid.
    /// </summary>
    internal abstract int CompareFields(ModelIdentity other);

    private protected ModelIdentity()
    {
    }

    /// <summary>The canonical encoding's length in bytes, computed with no allocation.</summary>
    public long CanonicalLength
    {
        get
        {
            // Counting pass: nested identities recurse through WriteIdentity, so length includes
            // every nested kind byte.
            var writer = new CanonicalWriter(null);
            writer.WriteIdentity(this);
            return writer.Position;
        }
    }

    /// <summary>The canonical encoding in an exact-size array, or the canonical-form-too-large rejection past the runtime bound.</summary>
    public ModelOutcome<byte[]> ToCanonicalBytes()
    {
        // Measures first so the array is allocated once at exact size, with no growth or trimming.
        var length = CanonicalLength;
        if (!CanonicalWriter.FitsInArray(length))
        {
            // Rejected rather than thrown, keeping the outcome pattern for oversized encodings.
            return ModelOutcome<byte[]>.Reject(ModelRejection.CanonicalFormTooLarge, nameof(CanonicalLength));
        }

        var bytes = new byte[length];
        var writer = new CanonicalWriter(bytes);
        writer.WriteIdentity(this);
        return ModelOutcome<byte[]>.Accept(bytes);
    }

    /// <summary>The model-wide total order: kind first, then the kind's own lexicographic fields; null orders first.</summary>
    public int CompareTo(ModelIdentity? other) => Order.Compare(this, other);

    /// <summary>The canonical field set (kind name and canonical form length), in record style.</summary>
    public override string ToString()
    {
        var builder = new System.Text.StringBuilder();
        builder.Append(nameof(ModelIdentity));
        builder.Append(" { ");
        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }

        builder.Append('}');
        return builder.ToString();
    }

    /// <summary>Appends the canonical field text — kind name and canonical form length — to the builder.</summary>
    protected virtual bool PrintMembers(System.Text.StringBuilder builder)
    {
        // PrintMembers computes CanonicalLength, which recurses through nested identities; this
        // guards deep nesting.
        System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
        builder.Append($"Kind = {Kind.ToString()}");
        builder.Append(", CanonicalLength = ");
        builder.Append(CanonicalLength.ToString());
        return true;
    }

    /// <summary>Hashes the runtime type: the base of the record equality and hashing contract.</summary>
    public override int GetHashCode() => System.Collections.Generic.EqualityComparer<Type>.Default.GetHashCode(EqualityContract);

    /// <summary>Value equality: same runtime type and equal canonical fields; a derived type never equals its base.</summary>
    public virtual bool Equals(ModelIdentity? other) => ReferenceEquals(this, other)
        || (other is not null && EqualityContract == other.EqualityContract);

    /// <summary>For derived records only: the copy constructor.</summary>
    protected ModelIdentity(ModelIdentity original)
    {
    }

    /// <summary>Comparer-shaped total order for model-wide sorting; equal to <see cref="IComparable{T}.CompareTo"/> reference-for-reference.</summary>
    public static System.Collections.Generic.IComparer<ModelIdentity> Order { get; } = new IdentityOrder();

    private sealed class IdentityOrder : System.Collections.Generic.IComparer<ModelIdentity>
    {
        public int Compare(ModelIdentity? a, ModelIdentity? b)
        {
            // Same reference, including both null, is equal before any null ordering applies.
            if (ReferenceEquals(a, b))
            {
                return 0;
            }

            if (a is null)
            {
                return -1;
            }

            if (b is null)
            {
                return 1;
            }

            // Kind compares as a byte, so reordering IdentityKind values changes the model-wide
            // sort order.
            var kind = ((byte)a.Kind).CompareTo((byte)b.Kind);
            // CompareFields relies on equal kinds meaning the same concrete type.
            return kind != 0 ? kind : a.CompareFields(b);
        }
    }
}
#pragma warning restore CA1067
