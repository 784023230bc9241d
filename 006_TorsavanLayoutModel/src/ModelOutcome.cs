namespace Torsavan.Layout.Model;

/// <summary>A model construction result: an accepted value, or a precise rejection naming the failure and the rejected parameter.</summary>
public readonly struct ModelOutcome<T>
{
    /// <summary>
    /// Holds default(T) for a rejection and for a default-constructed outcome, so callers must
    /// check IsAccepted before trusting it.
    /// </summary>
    private readonly T _value;

    private ModelOutcome(T value, ModelRejection rejection, string? parameter, bool accepted)
    {
        _value = value;
        Rejection = rejection;
        Parameter = parameter;
        IsAccepted = accepted;
    }

    /// <summary>Whether the outcome is an accepted value.</summary>
    public bool IsAccepted { get; }

    /// <summary>The reason for rejection, or <see cref="ModelRejection.NoOutcome"/> for an accepted value.</summary>
    public ModelRejection Rejection { get; }

    /// <summary>The rejected constructor parameter, or <see langword="null"/> when no parameter was rejected.</summary>
    public string? Parameter { get; }

    /// <summary>
    /// Extracts the value, <see langword="false"/> (with the default value) for a rejection or a default-constructed instance; never throws.
    /// </summary>
    public bool TryGetValue(out T value)
    {
        // Assigned unconditionally so the out parameter is always set; a rejection yields
        // default(T), never throws.
        value = _value;
        return IsAccepted;
    }

    internal static ModelOutcome<T> Accept(T value) => new(value, ModelRejection.NoOutcome, null, true);

    /// <summary>
    /// The default! placeholder is never exposed as accepted, because TryGetValue pairs it with
    /// IsAccepted false.
    /// </summary>
    internal static ModelOutcome<T> Reject(ModelRejection rejection, string? field) => new(default!, rejection, field, false);
}
