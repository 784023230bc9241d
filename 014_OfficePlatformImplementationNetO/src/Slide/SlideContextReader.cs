using System;
using OfficePlatform.Contracts.ValueObjects;
using OfficePlatform.Implementation.NetOffice.Helpers;
using NetOffice.PowerPointApi;

namespace OfficePlatform.Implementation.NetOffice.Slide;

/// <summary>
/// Production source — wraps a <see cref="global::NetOffice.PowerPointApi.Slide"/> COM proxy. Pure pass-through; the COM accessor chain (<c>slide.Parent.PageSetup</c>) lives here, kept out of <see cref="SlideContextReader"/> so the latter stays unit-testable on a mock.
/// </summary>
internal sealed class ComSlideContextSource : ISlideContextSource
{
    private readonly global::NetOffice.PowerPointApi.Slide _slide;

    public ComSlideContextSource(global::NetOffice.PowerPointApi.Slide slide)
    {
        // A null slide fails at construction, not on first property access.
        _slide = slide ?? throw new ArgumentNullException(nameof(slide));
    }

    /// <summary>
    /// PageSetup is re-read through Parent on every access; nothing is cached.
    /// </summary>
    private PageSetup PageSetup
        => ((Presentation)_slide.Parent).PageSetup;

    public int SlideIndex
        => _slide.SlideIndex;

    public float SlideWidth
        => PageSetup.SlideWidth;

    public float SlideHeight
        => PageSetup.SlideHeight;
}

/// <summary>
/// NetOffice-dependent reader kept internal.
/// Reads slide-context facts (index, width, height) from the underlying COM proxy.
///
/// Two ctors: the public one for the production COM boundary, and the internal
/// test ctor taking <see cref="ISlideContextSource"/> so unit tests can plug a plain mock implementation
/// (the same pattern used by <see cref="ShapeManager"/>, <see cref="FreeformBuilder"/>, and other
/// COM-aware helpers in this namespace).
/// </summary>
internal sealed class SlideContextReader
{
    private readonly ISlideContextSource? _source;

    /// <summary>
    /// A null slide does not throw; it produces a reader whose IsAvailable is false.
    /// </summary>
    public SlideContextReader(global::NetOffice.PowerPointApi.Slide slide)
        : this((ISlideContextSource?)(slide == null ? null : new ComSlideContextSource(slide)))
    {
    }

    /// <summary>Test seam — takes any <see cref="ISlideContextSource"/> implementation; a null source leaves the reader unavailable.</summary>
    internal SlideContextReader(ISlideContextSource source)
    {
        _source = source;
    }

    /// <inheritdoc cref="SlideState.IsAvailable" />
    public bool IsAvailable
        => _source is not null;

    /// <inheritdoc cref="SlideState.GetSlideIndex" />
    public int GetSlideIndex()
    {
        // Reads on an unavailable reader throw rather than return defaults.
        if (!IsAvailable)
        {
            throw new InvalidOperationException("Slide context is not available.");
        }
        return _source!.SlideIndex;
    }

    /// <inheritdoc cref="SlideState.GetSlideSize" />
    public SlideSize GetSlideSize()
    {
        if (!IsAvailable)
        {
            throw new InvalidOperationException("Slide context is not available.");
        }
        var source = _source!;
        // Width and height are two separate source reads.
        return new SlideSize(source.SlideWidth, source.SlideHeight);
    }
}
