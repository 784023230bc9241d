namespace Torsavan.Layout.Search;

/// <summary>
/// Picks the recovery's result: a cleanly read candidate, else the first one kept as the last resort.
/// </summary>
internal sealed class RecoverySelection<T> where T : class
{
    /// <summary>The candidate kept as the last resort.</summary>
    public T? Kept { get; private set; }

    /// <summary>The candidate read cleanly.</summary>
    public T? Chosen { get; private set; }

    /// <summary>The chosen candidate, or the kept one when none was chosen.</summary>
    public T? Final => Chosen ?? Kept;

    /// <summary>Whether a candidate with this verdict would be taken.</summary>
    public bool Wants(string? verdict) =>
        verdict is null
        || (string.Equals(verdict, RecoveryReading.LastResort, StringComparison.Ordinal) && Kept is null && Chosen is null);

    /// <summary>Offers a candidate; true only when it is chosen outright.</summary>
    public bool Offer(T candidate, string? verdict)
    {
        if (!Wants(verdict))
        {
            return false;
        }

        // A last-resort candidate is only kept, never chosen, so the caller keeps searching for a
        // clean one.
        if (verdict is not null)
        {
            Kept = candidate;
            return false;
        }

        Chosen = candidate;
        return true;
    }
}
