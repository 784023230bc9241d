namespace Torsavan.Product.Core.Services;

/// <summary>
/// The host's slide events (selection and window changes). While a suppression is held the
/// events are not acted on, so a popup over the slide does not react to its own effects.
/// </summary>
public sealed class SlideEventService
{
    private int _suppressions;

    /// <summary>True while any suppression returned by <see cref="SuppressEvents"/> is undisposed.</summary>
    public bool IsSuppressed => Volatile.Read(ref _suppressions) > 0;

    /// <summary>Suppresses events until the returned handle is disposed; handles nest.</summary>
    public IDisposable SuppressEvents()
    {
        Interlocked.Increment(ref _suppressions);
        return new Suppression(this);
    }

    private sealed class Suppression(SlideEventService owner) : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            // A second Dispose must not release another holder's suppression.
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
                Interlocked.Decrement(ref owner._suppressions);
        }
    }
}
