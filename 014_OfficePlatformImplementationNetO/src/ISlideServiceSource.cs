namespace OfficePlatform.Implementation.NetOffice
{
    /// <summary>
    /// Seam over the COM plumbing that <see cref="Handlers.SlideServiceHandler"/> normally drives
    /// via <c>Application.ActivePresentation</c> and <c>Application.ActiveWindow.View</c>:
    /// active-presentation presence, the current slide index, and the slide count.
    /// <para>
    /// Each accessor is scoped to exactly one COM read so <see cref="Handlers.SlideServiceHandler"/>
    /// can fail gracefully on a null active presentation rather than letting a COM exception
    /// propagate. Every value returned is the live PowerPoint state at call time — nothing is cached.
    /// </para>
    /// <para>
    /// The only production implementation lives in
    /// <c>PowerPointClientSource/SlideServiceHandler.cs</c>; the abstraction exists purely to let
    /// the handler be driven by a test fake without a live PowerPoint COM session.
    /// </para>
    /// </summary>
    internal interface ISlideServiceSource
    {
        /// <summary>Whether <c>Application.ActivePresentation</c> is non-null.</summary>
        bool HasActivePresentation { get; }

        /// <summary>
        /// The index of the current slide, read live from
        /// <c>Application.ActiveWindow.View.Slide.SlideIndex</c>.
        /// </summary>
        int ActiveSlideIndex { get; }

        /// <summary>
        /// The total number of slides, read live from
        /// <c>Application.ActivePresentation.Slides.Count</c>.
        /// </summary>
        int SlideCount { get; }

    }
}
