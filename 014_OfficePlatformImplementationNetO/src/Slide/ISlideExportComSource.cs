namespace OfficePlatform.Implementation.NetOffice.Slide;

/// <summary>
/// Seam over the slide's export and copy calls.
/// </summary>
internal interface ISlideExportComSource
{
    /// <summary>Writes the slide to filePath with the named graphics filter at the pixel size.</summary>
    void Export(string filePath, string format, int width, int height);
    void Copy();
}
