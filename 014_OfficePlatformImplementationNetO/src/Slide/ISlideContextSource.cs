namespace OfficePlatform.Implementation.NetOffice.Slide;

/// <summary>
/// Seam over the slide facts the context reader needs.
/// </summary>
internal interface ISlideContextSource
{
    int SlideIndex { get; }
    float SlideWidth { get; }
    float SlideHeight { get; }
}
