namespace OfficePlatform.Implementation.NetOffice.Slide;

/// <summary>
/// Production implementation of <see cref="ISlideExportComSource"/>.
/// Uses NetOffice first-class APIs: <c>Slide</c>.Export() and <c>Slide</c>.Copy().
/// </summary>
internal sealed class NetOfficeSlideExportComSource : ISlideExportComSource
{
    /// <summary>
    /// Export and Copy pass straight to the NetOffice slide, with no validation of the path, format
    /// or size.
    /// </summary>
    private readonly global::NetOffice.PowerPointApi.Slide _slide;

    /// <summary>
    /// Initializes the source from a NetOffice slide.
    /// </summary>
    internal NetOfficeSlideExportComSource(global::NetOffice.PowerPointApi.Slide slide)
    {
        _slide = slide ?? throw new ArgumentNullException(nameof(slide));
    }

    /// <inheritdoc />
    public void Export(string filePath, string format, int width, int height)
        => _slide.Export(filePath, format, width, height);

    /// <inheritdoc />
    public void Copy()
        => _slide.Copy();
}
